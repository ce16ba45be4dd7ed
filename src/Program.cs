using System;
using System.Collections;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace JaldaNo
{
    // Entry point, and the settings and helpers that MainForm shares.
    internal static class Program
    {
        public const string Home = "https://zenviren.com/";

#if DEBUG
        public const bool Dev = true;
#else
        public const bool Dev = false;
#endif

        [STAThread]
        private static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new MainForm());
        }

        // LocalApplicationData\jaldaNo, created when first used.
        public static string DataDir
        {
            get
            {
                string d = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "jaldaNo");
                Directory.CreateDirectory(d);
                return d;
            }
        }

        private static bool HostIs(Uri u, string domain) => u.Host == domain || u.Host.EndsWith("." + domain);

        public static bool IsOwnHost(Uri u) => HostIs(u, "zenviren.com");

        // The payment pages open inside the window.
        public static bool IsPayment(Uri u) => HostIs(u, "stripe.com") || HostIs(u, "paypal.com");

        // Explorer opens an address in the default browser.
        public static void OpenExternal(string url)
        {
            try { Process.Start("explorer.exe", "\"" + url + "\""); }
            catch { }
        }

        [DllImport("dwmapi.dll")]
        private static extern int DwmSetWindowAttribute(IntPtr hwnd, int attr, ref int value, int size);

        public static void DarkTitleBar(IntPtr hwnd)
        {
            // DWMWA_USE_IMMERSIVE_DARK_MODE; an older Windows without it, or no dwmapi, leaves the title bar as it is.
            int on = 1;
            try { DwmSetWindowAttribute(hwnd, 20, ref on, sizeof(int)); }
            catch { }
        }

        // Writes the embedded WebView2Loader.dll for this process's architecture into DataDir\<arch>
        // unless the same file is already there, and returns that folder.
        public static string ExtractLoader()
        {
            string arch = RuntimeInformation.ProcessArchitecture.ToString().ToLowerInvariant();
            string dir = Path.Combine(DataDir, arch), dll = Path.Combine(dir, "WebView2Loader.dll");
            byte[] data;
            using (Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream("win-" + arch + "/WebView2Loader.dll"))
            {
                if (s == null) throw new PlatformNotSupportedException("No WebView2 loader for " + arch + ".");
                var m = new MemoryStream();
                s.CopyTo(m);
                data = m.ToArray();
            }
            Directory.CreateDirectory(dir);
            if (!File.Exists(dll) || !StructuralComparisons.StructuralEqualityComparer.Equals(File.ReadAllBytes(dll), data))
                File.WriteAllBytes(dll, data);
            return dir;
        }
    }
}
