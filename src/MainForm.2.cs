/*
 * Hosts one WebView2 page in a Windows Forms window and answers the JSON commands it posts,
 * replying with JSON plus read-only file system handles for folders, files and external drives.
 * Start-up runs in order: the constructor restores saved geometry, Load runs InitAsync, and
 * InitAsync builds the shared environment env before it wires events and starts driveTimer.
 * OnMessage and PushDrives both send through Post, which attaches a list of handles that the JSON
 * refers to by position through "i" fields. Drive changes reach the page as unrequested "drives"
 * events, deduplicated by the lastDrives key. SaveWindow writes the geometry that RestoreWindow
 * reads at the next start.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using System.Web.Script.Serialization;

namespace JaldaNo
{
    // The whole app is one window around one WebView2 control. This class sets up the window, hands the
    // site read-only handles to the folders, files and drives the user allows, and remembers the window state.
    internal class MainForm : Form
    {
        private WebView2 web;
        /// <summary>
        /// Created in InitAsync, and every file system handle is made from it, so it is null until
        /// the browser is up.
        /// </summary>
        private CoreWebView2Environment env;
        private readonly string stateFile;
        private readonly JavaScriptSerializer json;
        private readonly Access access;
        /// <summary>
        /// Polls external drives every 10 s; WndProc shortens it to 900 ms after a device
        /// notification, and the Tick handler sets it back.
        /// </summary>
        private readonly Timer driveTimer;
        /// <summary>
        /// DriveKey value of the drive set the page last received; with no external drives the key
        /// is also empty, so the first tick sends nothing.
        /// </summary>
        private string lastDrives;

        /// <summary>
        /// Holds the fullscreen flag; prevState and prevBorder below only mean something while it
        /// is true.
        /// </summary>
        private bool full;
        private FormWindowState prevState;
        private FormBorderStyle prevBorder;

        public MainForm()
        {
            stateFile = Path.Combine(Program.DataDir, "window.txt");
            // The limit is 16 * 1024 * 1024 = 16,777,216 characters, so long messages and replies
            // don't throw.
            json = new JavaScriptSerializer { MaxJsonLength = 16 * 1024 * 1024 };
            access = new Access(Path.Combine(Program.DataDir, "allowed.txt"));
            driveTimer = new Timer();
            lastDrives = "";

            Text = "jaldaNo";
            // If the icon can't be taken from the executable, the form keeps its default icon.
            try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }
            BackColor = Color.FromArgb(0x0F, 0x0D, 0x15);
            MinimumSize = new Size(1024, 640);
            // Manual positioning lets RestoreWindow place the window itself, before the WebView2
            // control exists.
            StartPosition = FormStartPosition.Manual;
            RestoreWindow();

            web = new WebView2();
            web.Dock = DockStyle.Fill;
            web.DefaultBackgroundColor = BackColor;
            Controls.Add(web);

            driveTimer.Interval = 10000;
            // Each tick resets the interval to 10 s, undoing the short delay WndProc sets, and
            // PushDrives posts only if the drive set changed.
            driveTimer.Tick += (s, e) =>
            {
                driveTimer.Interval = 10000;
                PushDrives(false);
            };

            // The constructor returns before any browser exists; setup continues asynchronously
            // once the form loads.
            Load += async (s, e) => await InitAsync();
            // Runs again on every handle creation, not just the first.
            HandleCreated += (s, e) => Program.DarkTitleBar(Handle);
            FormClosing += (s, e) => SaveWindow();
            // KeyPreview lets the form's KeyDown handler see F11.
            KeyPreview = true;
            KeyDown += (s, e) =>
            {
                if (e.KeyCode == Keys.F11) ToggleFullscreen();
            };
        }

        private async Task InitAsync()
        {
            try
            {
                // The loader folder has to be set before any environment is created.
                CoreWebView2Environment.SetLoaderDllFolderPath(Program.ExtractLoader());

                // Lets media play without a user gesture and keeps timers and rendering running
                // while the window is in the background.
                var opts = new CoreWebView2EnvironmentOptions(
                    "--autoplay-policy=no-user-gesture-required --disable-background-timer-throttling --disable-renderer-backgrounding");
                // If setting the scrollbar style throws, the default style is kept.
                try { opts.ScrollBarStyle = CoreWebView2ScrollbarStyle.FluentOverlay; } catch { }

                // Profile data, including permissions saved by PermissionRequested, lives under
                // DataDir\WebView2; null selects the installed runtime.
                env = await CoreWebView2Environment.CreateAsync(null, Path.Combine(Program.DataDir, "WebView2"), opts);
                await web.EnsureCoreWebView2Async(env);
                Setup(web.CoreWebView2);
                web.CoreWebView2.Navigate(Program.Home);
                driveTimer.Start();
            }
            catch (WebView2RuntimeNotFoundException)
            {
                // A missing runtime gets its own prompt offering the download page; the window
                // closes whichever button is pressed.
                if (MessageBox.Show(this, "jaldaNo needs the Microsoft Edge WebView2 Runtime.\n\nOpen the download page?",
                    "jaldaNo", MessageBoxButtons.YesNo, MessageBoxIcon.Information) == DialogResult.Yes)
                    Program.OpenExternal("https://go.microsoft.com/fwlink/p/?LinkId=2124703");
                Close();
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, "jaldaNo could not start:\n\n" + ex.Message,
                    "jaldaNo", MessageBoxButtons.OK, MessageBoxIcon.Error);
                Close();
            }
        }

        // ---------------------------------------------------------------- WebView2 wiring

        private void Setup(CoreWebView2 core)
        {
            // Developer tools and browser shortcut keys are on only when Program.Dev is set; zoom
            // and the status bar are always off.
            var s = core.Settings;
            s.IsStatusBarEnabled = false;
            s.AreDevToolsEnabled = Program.Dev;
            s.IsZoomControlEnabled = false;
            s.AreBrowserAcceleratorKeysEnabled = Program.Dev;
            s.UserAgent = s.UserAgent + " jaldaNo/1.0.0";

            core.DocumentTitleChanged += (sender, e) =>
            {
                string t = core.DocumentTitle;
                // An empty title, or one starting with "http" such as a raw URL, falls back to the
                // app name.
                Text = string.IsNullOrEmpty(t) || t.StartsWith("http") ? "jaldaNo" : t;
            };

            // Only the site itself and its payment pages are navigated. Anything else opens in the normal
            // browser, so this window never turns into a general web browser.
            core.NavigationStarting += (sender, e) =>
            {
                Uri u;
                if (!Uri.TryCreate(e.Uri, UriKind.Absolute, out u)) return;
                if (Program.IsOwnHost(u) || Program.IsPayment(u)) return;
                e.Cancel = true;
                Program.OpenExternal(e.Uri);
            };
            core.NewWindowRequested += (sender, e) =>
            {
                Uri u;
                // An unparsable URI leaves u null, so the popup is suppressed and nothing opens
                // externally.
                Uri.TryCreate(e.Uri, UriKind.Absolute, out u);
                if (u != null && (Program.IsOwnHost(u) || Program.IsPayment(u))) return;
                e.Handled = true;
                if (u != null) Program.OpenExternal(e.Uri);
            };

            core.NavigationCompleted += (sender, e) =>
            {
                // Cancelled navigations, including those NavigationStarting cancels to open
                // externally, don't replace the page with the offline message.
                if (!e.IsSuccess && e.WebErrorStatus != CoreWebView2WebErrorStatus.OperationCanceled)
                    core.NavigateToString(OfflinePage());
            };

            core.PermissionRequested += (sender, e) =>
            {
                Uri u;
                // Requests from other hosts are left untouched and get default handling.
                if (!Uri.TryCreate(e.Uri, UriKind.Absolute, out u) || !Program.IsOwnHost(u)) return;
                switch (e.PermissionKind)
                {
                    case CoreWebView2PermissionKind.Microphone:
                    case CoreWebView2PermissionKind.Camera:
                    case CoreWebView2PermissionKind.MultipleAutomaticDownloads:
                    case CoreWebView2PermissionKind.FileReadWrite:
                    case CoreWebView2PermissionKind.Autoplay:
                    case CoreWebView2PermissionKind.MidiSystemExclusiveMessages:
                    case CoreWebView2PermissionKind.WindowManagement:
                        // The listed kinds are granted without a prompt and saved in the profile;
                        // every other kind keeps default handling.
                        e.State = CoreWebView2PermissionState.Allow;
                        e.SavesInProfile = true;
                        break;
                }
            };

            // The page's own fullscreen requests go through the same SetFullscreen that F11 uses.
            core.ContainsFullScreenElementChanged += (sender, e) => SetFullscreen(core.ContainsFullScreenElement);

            core.WebMessageReceived += OnMessage;
            core.WindowCloseRequested += (sender, e) => Close();
        }

        private static string OfflinePage()
        {
            return "<!doctype html><html><head><meta charset='utf-8'><style>" +
                "body{margin:0;height:100vh;display:grid;place-items:center;background:#0F0D15;color:#F2EDF8;font-family:Segoe UI,sans-serif;text-align:center}" +
                "a{display:inline-block;margin-top:18px;padding:12px 26px;border-radius:999px;background:#F2EDF8;color:#0F0D15;font-weight:700;text-decoration:none}" +
                "p{color:#9A92AA}</style></head><body><div><h2>No connection</h2><p>jaldaNo could not reach zenviren.com. " +
                "Check your internet connection.</p><a href='" + Program.Home + "'>Try again</a></div></body></html>";
        }

        // ---------------------------------------------------------------- the handles bridge

        private void OnMessage(object sender, CoreWebView2WebMessageReceivedEventArgs e)
        {
            Uri src;
            // Only absolute sources that Program.IsOwnHost accepts and that are not about: or
            // data: documents are answered; anything else is dropped with no reply.
            if (!Uri.TryCreate(e.Source, UriKind.Absolute, out src) || !Program.IsOwnHost(src)
                || src.Scheme == "about" || src.Scheme == "data") return;

            Dictionary<string, object> msg;
            // Input that is not a JSON object is dropped silently; a literal null is caught by the
            // check below.
            try { msg = json.Deserialize<Dictionary<string, object>>(e.WebMessageAsJson); }
            catch { return; }
            if (msg == null) return;

            // The id is echoed back as "re" so the page can match replies to requests.
            object id = msg.ContainsKey("id") ? msg["id"] : null;
            string cmd = msg.ContainsKey("cmd") ? msg["cmd"] as string : null;

            var reply = new Dictionary<string, object>();
            var objs = new List<object>();
            reply["re"] = id;

            try
            {
                switch (cmd)
                {
                    case "hello":
                        reply["version"] = "1.0.0";
                        // Tells the page whether this runtime can create handles at all, via the
                        // CanMakeHandles probe.
                        reply["handles"] = CanMakeHandles();
                        break;

                    case "pickFolder":
                    {
                        string p = FolderPicker.Pick(Handle, "Choose a music folder for jaldaNo");
                        // A cancelled picker still replies ok, with cancel set.
                        if (p == null) { reply["cancel"] = true; break; }
                        // The folder goes to access.Allow, the same object whose IsAllowed gates
                        // dirHandles, fileHandles and reveal.
                        access.Allow(p);
                        reply["path"] = p;
                        reply["name"] = FolderName(p);
                        objs.Add(env.CreateWebFileSystemDirectoryHandle(p, CoreWebView2FileSystemHandlePermission.ReadOnly));
                        break;
                    }

                    case "pickFiles":
                    {
                        using (var d = new OpenFileDialog())
                        {
                            d.Title = "Add music files to jaldaNo";
                            d.Multiselect = true;
                            d.Filter = "Music|*.mp3;*.wav;*.flac;*.m4a;*.ogg;*.aac;*.aif;*.aiff|All files|*.*";
                            if (d.ShowDialog(this) != DialogResult.OK) { reply["cancel"] = true; break; }

                            var files = new List<object>();
                            foreach (string p in d.FileNames)
                            {
                                access.Allow(p);
                                var fi = new FileInfo(p);
                                files.Add(new Dictionary<string, object> {
                                    { "path", p }, { "name", fi.Name }, { "size", fi.Length }, { "i", objs.Count }
                                });
                                objs.Add(env.CreateWebFileSystemFileHandle(p, CoreWebView2FileSystemHandlePermission.ReadOnly));
                            }
                            reply["files"] = files;
                        }
                        break;
                    }

                    case "dirHandles":
                    case "fileHandles":
                    {
                        // Re-issued for folders and files the site already remembers. Only paths this app
                        // opened itself, or an external drive, are handed back.
                        bool dir = cmd == "dirHandles";
                        var results = new List<object>();
                        foreach (object raw in AsList(msg, "paths"))
                        {
                            string p = raw as string;
                            var res = new Dictionary<string, object> { { "path", p } };
                            // A path passes only if it is a string, IsAllowed accepts it with the
                            // current drive roots, and it exists as the requested kind; e.g. a
                            // folder sent under fileHandles fails File.Exists and comes back
                            // missing.
                            bool ok = p != null && access.IsAllowed(p, ExternalRoots()) &&
                                (dir ? Directory.Exists(p) : File.Exists(p));
                            if (ok)
                            {
                                res["i"] = objs.Count;
                                objs.Add(dir
                                    ? env.CreateWebFileSystemDirectoryHandle(p, CoreWebView2FileSystemHandlePermission.ReadOnly)
                                    : env.CreateWebFileSystemFileHandle(p, CoreWebView2FileSystemHandlePermission.ReadOnly));
                            }
                            else res["missing"] = true;
                            results.Add(res);
                        }
                        reply["items"] = results;
                        break;
                    }

                    case "drives":
                        // Recording the key here stops the next timer tick from re-sending the
                        // list the page just asked for.
                        reply["drives"] = DriveList(objs);
                        lastDrives = DriveKey();
                        break;

                    case "reveal":
                    {
                        string p = msg.ContainsKey("path") ? msg["path"] as string : null;
                        // A refused path throws, so the reply carries ok false and "not allowed".
                        if (p == null || !access.IsAllowed(p, ExternalRoots())) throw new Exception("not allowed");
                        // A file opens Explorer with it selected, a folder opens the folder
                        // itself; a path that exists as neither does nothing but still replies ok.
                        if (File.Exists(p)) Process.Start("explorer.exe", "/select,\"" + p + "\"");
                        else if (Directory.Exists(p)) Process.Start("explorer.exe", "\"" + p + "\"");
                        break;
                    }

                    case "fullscreen":
                        ToggleFullscreen();
                        reply["on"] = full;
                        break;

                    case "exit":
                        // Close is queued with BeginInvoke so this handler returns before the form
                        // is torn down.
                        BeginInvoke(new Action(Close));
                        break;

                    default:
                        throw new Exception("unknown command");
                }
                reply["ok"] = true;
            }
            catch (Exception ex)
            {
                // Handles gathered before the failure are dropped, so an error reply never carries
                // objects.
                reply["ok"] = false;
                reply["err"] = ex.Message;
                objs.Clear();
            }

            if (id == null) return; // an event, there is nothing to answer
            Post(reply, objs);
        }

        private void Post(Dictionary<string, object> msg, List<object> objs)
        {
            // Handles travel as additional objects next to the JSON, in list order; the plain
            // overload is used when there are none, and any posting failure is swallowed.
            try
            {
                string j = json.Serialize(msg);
                if (objs.Count > 0) web.CoreWebView2.PostWebMessageAsJson(j, objs);
                else web.CoreWebView2.PostWebMessageAsJson(j);
            }
            catch { }
        }

        private bool CanMakeHandles()
        {
            try
            {
                // Creates a throwaway handle to the data folder; any exception means false.
                env.CreateWebFileSystemDirectoryHandle(Program.DataDir, CoreWebView2FileSystemHandlePermission.ReadOnly);
                return true;
            }
            catch { return false; }
        }

        private static IEnumerable<object> AsList(Dictionary<string, object> m, string key)
        {
            object v;
            // Strings are excluded because they also enumerate as characters; a missing key or a
            // non-list value yields an empty sequence.
            if (m.TryGetValue(key, out v) && v is System.Collections.IEnumerable && !(v is string))
                foreach (var x in (System.Collections.IEnumerable)v) yield return x;
        }

        private static string FolderName(string p)
        {
            // Trailing backslashes are trimmed so "D:\Music\" gives "Music"; a root "D:\" trims to
            // "D:", whose name is empty, so the whole path is returned.
            string n = Path.GetFileName(p.TrimEnd('\\'));
            return string.IsNullOrEmpty(n) ? p : n;
        }

        // ---------------------------------------------------------------- drives being plugged in

        protected override void WndProc(ref Message m)
        {
            // Windows sends this when a drive arrives or leaves. Timer, not an instant reaction: the new
            // drive letter is not mounted yet at the first notification and a WebView2 handle cannot wait.
            if (m.Msg == 0x0219 && driveTimer != null)
            {
                // Each notification restarts the countdown, so a burst of them yields one push
                // about 900 ms after the last.
                driveTimer.Stop();
                driveTimer.Interval = 900;
                driveTimer.Start();
            }
            base.WndProc(ref m);
        }

        private void PushDrives(bool force)
        {
            // WndProc can start the timer before InitAsync finishes, so ticks return here until
            // CoreWebView2 exists.
            if (web == null || web.CoreWebView2 == null) return;
            string key = DriveKey();
            // With force false an unchanged key sends nothing; true skips that check.
            if (!force && key == lastDrives) return;
            lastDrives = key;

            var objs = new List<object>();
            var evt = new Dictionary<string, object> { { "evt", "drives" } };
            // If listing the drives throws, no event is posted.
            try { evt["drives"] = DriveList(objs); }
            catch { return; }
            Post(evt, objs);
        }

        private static string DriveKey()
        {
            var sb = new StringBuilder();
            // One root|serial pair per drive, e.g. "E:\|S1;F:\|S2;", so a different drive on the
            // same letter still changes the key.
            foreach (var d in Drives.External()) sb.Append(d.Root).Append('|').Append(d.Serial).Append(';');
            return sb.ToString();
        }

        private List<string> ExternalRoots()
        {
            var roots = new List<string>();
            // Current external roots are passed to access.IsAllowed along with each path.
            foreach (var d in Drives.External()) roots.Add(d.Root);
            return roots;
        }

        private List<object> DriveList(List<object> objs)
        {
            var list = new List<object>();
            foreach (var d in Drives.External())
            {
                var item = new Dictionary<string, object> {
                    { "root", d.Root }, { "label", d.Label }, { "serial", d.Serial }, { "size", d.Size }
                };
                try
                {
                    objs.Add(env.CreateWebFileSystemDirectoryHandle(d.Root, CoreWebView2FileSystemHandlePermission.ReadOnly));
                    // The index is read after the Add, so it is the new handle's position; a drive
                    // whose handle fails gets missing and no i.
                    item["i"] = objs.Count - 1;
                }
                catch { item["missing"] = true; }
                list.Add(item);
            }
            return list;
        }

        // ---------------------------------------------------------------- fullscreen and window state

        private void ToggleFullscreen() { SetFullscreen(!full); }

        private void SetFullscreen(bool on)
        {
            // Repeated calls with the same value are ignored, so prevState and prevBorder are
            // never overwritten with fullscreen values.
            if (on == full) return;
            full = on;
            if (on)
            {
                prevState = WindowState;
                prevBorder = FormBorderStyle;
                FormBorderStyle = FormBorderStyle.None;
                // Going through Normal first makes the maximize apply again with the border
                // removed, even if the window was already maximized.
                WindowState = FormWindowState.Normal;
                WindowState = FormWindowState.Maximized;
            }
            else
            {
                FormBorderStyle = prevBorder;
                WindowState = prevState;
            }
        }

        private void RestoreWindow()
        {
            // Defaults come first: 1600x940, or the working area if smaller, centred and
            // maximized; e.g. a 1366x728 area clamps to 1366x728 at the area's origin.
            Rectangle wa = Screen.PrimaryScreen.WorkingArea;
            Size = new Size(Math.Min(1600, wa.Width), Math.Min(940, wa.Height));
            Location = new Point(wa.Left + Math.Max(0, (wa.Width - Width) / 2),
                                 wa.Top + Math.Max(0, (wa.Height - Height) / 2));
            WindowState = FormWindowState.Maximized;
            try
            {
                if (!File.Exists(stateFile)) return;
                // Format is X,Y,Width,Height,max|normal as SaveWindow writes it; any read or parse
                // error keeps the defaults.
                var p = File.ReadAllText(stateFile).Split(',');
                var r = new Rectangle(int.Parse(p[0]), int.Parse(p[1]), int.Parse(p[2]), int.Parse(p[3]));
                bool inside = false;
                // Saved bounds are used only if they touch some screen's working area and meet
                // MinimumSize, so bounds on a screen that is gone fall back to the default place.
                foreach (Screen sc in Screen.AllScreens) if (sc.WorkingArea.IntersectsWith(r)) inside = true;
                if (inside && r.Width >= MinimumSize.Width && r.Height >= MinimumSize.Height)
                { Location = r.Location; Size = r.Size; }
                // Only an explicit "normal" un-maximizes; a file with four fields opens maximized.
                WindowState = p.Length > 4 && p[4] == "normal" ? FormWindowState.Normal : FormWindowState.Maximized;
            }
            catch { }
        }

        private void SaveWindow()
        {
            try
            {
                // Leaving fullscreen first means the state before fullscreen is saved, not the
                // borderless maximized one.
                if (full) SetFullscreen(false);
                // When the window is not Normal, RestoreBounds holds its normal-size rectangle, so
                // that is what the next start restores.
                Rectangle r = WindowState == FormWindowState.Normal ? Bounds : RestoreBounds;
                File.WriteAllText(stateFile, r.X + "," + r.Y + "," + r.Width + "," + r.Height + "," +
                                              (WindowState == FormWindowState.Maximized ? "max" : "normal"));
            }
            catch { }
        }
    }
}
