using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace JaldaNo.Tests
{
    // jaldaNo's window, started as Program starts it but with a data folder of its own, and the page
    // played through the WebView2 stand-in's line handler. Explorer is a script that logs its arguments.
    internal sealed class Page : IDisposable
    {
        private static readonly string bin = Folder();
        private static readonly JavaScriptSerializer json = new JavaScriptSerializer();

        public readonly string Data;
        public readonly MainForm Form;
        private readonly StringWriter output = new StringWriter();
        private readonly TextWriter console = Console.Out;
        private int read;

        static Page()
        {
            File.WriteAllText(Path.Combine(bin, "explorer.exe"), "#!/bin/sh\necho \"$@\" >> \"$0.log\"\n");
            Process.Start("chmod", "+x " + Path.Combine(bin, "explorer.exe")).WaitForExit();
            Environment.SetEnvironmentVariable("PATH", bin + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
        }

        public Page(string data = null)
        {
            Data = data ?? Folder();
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Data);
            Console.SetOut(output);
            Form = new MainForm();
            Form.Show();
            Say("");   // what the start printed
        }

        // Program.DataDir of this window.
        public string Dir => Path.Combine(Data, "jaldaNo");

        public CoreWebView2 Core => ((WebView2)Form.Controls[0]).CoreWebView2;

        public static string Folder(params string[] parts)
        {
            string d = Path.Combine(Path.GetTempPath(), "jaldaNo.Tests", Guid.NewGuid().ToString("N"), Path.Combine(parts));
            Directory.CreateDirectory(d);
            return d;
        }

        public static string Write(string folder, string name, int size = 3)
        {
            string f = Path.Combine(folder, name);
            File.WriteAllBytes(f, new byte[size]);
            return f;
        }

        // Plays one line of the page and returns what the page received meanwhile.
        public string Say(string line)
        {
            Core.Page(line);
            Application.DoEvents();
            string all = output.ToString();
            string got = all.Substring(read);
            read = all.Length;
            return got;
        }

        // Sends a message, with items dropped on the page, and returns the reply; "sent" holds the
        // handles that came with it.
        public Dictionary<string, object> Ask(string message, params string[] dropped)
        {
            string[] parts = Say(message + string.Concat(dropped.Select(d => "\t" + d))).Trim().Split('\t');
            var reply = json.Deserialize<Dictionary<string, object>>(parts[0]);
            reply["sent"] = parts.Skip(1).ToArray();
            return reply;
        }

        public static string Json(object o) => json.Serialize(o);

        // Whether Explorer was given these arguments within a few seconds.
        public static bool Explorer(string args)
        {
            string log = Path.Combine(bin, "explorer.exe.log");
            for (int i = 0; i < 50; i++, Thread.Sleep(100))
                if (File.Exists(log) && File.ReadAllLines(log).Contains(args)) return true;
            return false;
        }

        // Answers the next modal file dialog as a person would: each entry is typed into its file name
        // box and Open is clicked; with no entries, Cancel is clicked.
        public static void Answer(params string[] entries)
        {
            var timer = new System.Windows.Forms.Timer { Interval = 200 };
            timer.Tick += delegate
            {
                Form dialog = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Modal);
                if (dialog == null) return;
                timer.Dispose();
                foreach (string entry in entries)
                {
                    dialog.Controls.OfType<ComboBox>().First(c => c.DropDownStyle == ComboBoxStyle.DropDown).Text = entry;
                    dialog.Controls.OfType<Button>().First(b => b.Text == "Open").PerformClick();
                }
                if (entries.Length == 0) dialog.Controls.OfType<Button>().First(b => b.Text == "Cancel").PerformClick();
            };
            timer.Start();
        }

        public void Dispose()
        {
            if (!Form.IsDisposed) Form.Close();
            Application.DoEvents();
            Console.SetOut(console);
        }
    }
}
