/*
 * Hosts a web app in a WebView2 control and bridges its pages to the local file system. Pages post
 * JSON messages with a "cmd" and an optional "id". OnMessage runs the command, records granted
 * paths in the Access list and creates read-only file system handles, and Post sends the reply
 * with those handles attached, each referenced from the JSON by an "i" index. A timer woken by
 * device-change messages compares a key of attached external drives and pushes a "drives" event
 * when it changes, while FindFiles re-finds moved tracks by filename with a bounded breadth-first
 * scan. Window bounds and maximized state are written to a text file on close and read back at
 * startup.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Text;
using System.Windows.Forms;
using System.Web.Script.Serialization;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace JaldaNo {
  /// <summary>
  /// The main window owns the WebView2 control, its environment, and all native services the page
  /// can call.
  /// </summary>
  class MainForm : Form {
    WebView2 web;
    CoreWebView2Environment env;
    /// <summary>
    /// Holds "x,y,width,height,max|normal", written by SaveWindow and parsed by RestoreWindow.
    /// </summary>
    readonly string stateFile;
    readonly JavaScriptSerializer json;
    /// <summary>
    /// Paths the page may ask for handles to. Picks, drops and relinks add to it, and dirHandles,
    /// fileHandles and reveal check against it.
    /// </summary>
    readonly Access access;

    // Hot-plug detection: WM_DEVICECHANGE wakes a short timer, which then
    // checks which drives appeared or disappeared since the last push.
    readonly Timer driveTimer;
    /// <summary>
    /// Holds the DriveKey last sent to the page. Starting at "" means that with no external drives
    /// the first tick finds an equal key and posts nothing.
    /// </summary>
    string lastDrives;

    /// <summary>
    /// True while the window is borderless fullscreen; prevState and prevBorder hold what to return
    /// to.
    /// </summary>
    bool full;
    FormWindowState prevState;
    FormBorderStyle prevBorder;

    /// <summary>
    /// Lowercase extensions; FindFiles lowercases a requested name's extension before comparing, so
    /// "A.MP3" qualifies.
    /// </summary>
    static readonly string[] MusicExt = { ".mp3", ".wav", ".flac", ".m4a", ".ogg", ".aac", ".aif", ".aiff" };

    public MainForm() {
      stateFile = Path.Combine(Program.DataDir, "window.txt");
      // The serializer's default length limit is raised to 16 MiB so large page messages and
      // replies still (de)serialize.
      json = new JavaScriptSerializer { MaxJsonLength = 16 * 1024 * 1024 };
      access = new Access(Path.Combine(Program.DataDir, "allowed.txt"));
      driveTimer = new Timer();
      lastDrives = "";
      Text = "jaldaNo";
      // If icon extraction fails, the form keeps its default icon.
      try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }
      BackColor = Color.FromArgb(15, 13, 21);
      MinimumSize = new Size(1024, 640);
      StartPosition = FormStartPosition.Manual;
      // Sets size, location and state before the browser control is added and before the form is
      // shown.
      RestoreWindow();
      web = new WebView2 { Dock = DockStyle.Fill, DefaultBackgroundColor = BackColor };
      Controls.Add(web);
      driveTimer.Interval = 10000;
      // Each tick restores the 10-second poll that WndProc may have shortened, then posts drives
      // only if the set changed.
      driveTimer.Tick += delegate { driveTimer.Interval = 10000; PushDrives(false); };
      // The order matters: the loader folder must be set before CreateAsync, handlers are attached
      // in Setup before the first Navigate, and the drive timer starts only once the core exists.
      Load += async delegate {
        try {
          CoreWebView2Environment.SetLoaderDllFolderPath(Program.ExtractLoader());
          // Chromium flags let media autoplay without a click and stop timers and rendering being
          // slowed while the window is in the background.
          var opts = new CoreWebView2EnvironmentOptions("--autoplay-policy=no-user-gesture-required --disable-background-timer-throttling --disable-renderer-backgrounding");
          // The try keeps a runtime that rejects this setting from aborting startup.
          try { opts.ScrollBarStyle = CoreWebView2ScrollbarStyle.FluentOverlay; } catch { }
          env = await CoreWebView2Environment.CreateAsync(null, Path.Combine(Program.DataDir, "WebView2"), opts);
          await web.EnsureCoreWebView2Async(env);
          Setup(web.CoreWebView2);
          web.CoreWebView2.Navigate(Program.Home);
          driveTimer.Start();
        } catch (WebView2RuntimeNotFoundException) {
          // Without the runtime, the user is offered the download page and the window then closes.
          if (MessageBox.Show(this,
              "jaldaNo needs the Microsoft Edge WebView2 Runtime.\n\nOpen the download page?",
              "jaldaNo", MessageBoxButtons.YesNo, MessageBoxIcon.Information) == DialogResult.Yes) {
            Program.OpenExternal("https://go.microsoft.com/fwlink/p/?LinkId=2124703");
          }
          Close();
        } catch (Exception ex) {
          // Any other startup failure shows its message and closes the window.
          MessageBox.Show(this, "jaldaNo could not start:\n\n" + ex.Message, "jaldaNo", MessageBoxButtons.OK, MessageBoxIcon.Error);
          Close();
        }
      };
      // Applied whenever a window handle is created, so the title bar is themed from the start.
      HandleCreated += delegate { Program.DarkTitleBar(Handle); };
      FormClosing += delegate { SaveWindow(); };
      KeyPreview = true;
      // KeyPreview lets the form see F11 ahead of its child controls.
      KeyDown += delegate(object s, KeyEventArgs e) { if (e.KeyCode == Keys.F11) ToggleFullscreen(); };
    }

    /// <summary>
    /// Configures the browser core once and wires every event that keeps navigation, permissions,
    /// fullscreen and messaging inside this window.
    /// </summary>
    void Setup(CoreWebView2 core) {
      core.Settings.IsStatusBarEnabled = false;
      core.Settings.AreDevToolsEnabled = Program.Dev;
      core.Settings.IsZoomControlEnabled = false;
      // DevTools and browser shortcuts such as reload are available only in dev builds.
      core.Settings.AreBrowserAcceleratorKeysEnabled = Program.Dev;
      // The version suffix lets the site identify requests coming from this host.
      core.Settings.UserAgent = core.Settings.UserAgent + " jaldaNo/1.0.2";

      core.DocumentTitleChanged += delegate {
        string t = core.DocumentTitle;
        // Empty titles and titles that are just a URL (starting with "http") fall back to the app
        // name.
        Text = string.IsNullOrEmpty(t) || t.StartsWith("http") ? "jaldaNo" : t;
      };

      // No tabs, no popup windows: anything that is not the app itself opens
      // in the user's real browser.
      core.NavigationStarting += delegate(object s, CoreWebView2NavigationStartingEventArgs e) {
        Uri u;
        // Unparseable URIs are left to proceed; own-host and payment pages stay in the app;
        // everything else is cancelled and handed to the system browser.
        if (!Uri.TryCreate(e.Uri, UriKind.Absolute, out u)) return;
        if (Program.IsOwnHost(u) || Program.IsPayment(u)) return;
        e.Cancel = true;
        Program.OpenExternal(e.Uri);
      };
      core.NewWindowRequested += delegate(object s, CoreWebView2NewWindowRequestedEventArgs e) {
        Uri u;
        Uri.TryCreate(e.Uri, UriKind.Absolute, out u);
        // Own-host and payment popups are not marked handled, so WebView2's default popup
        // behaviour applies; others are suppressed and opened externally if the URI parsed.
        if (u != null && (Program.IsOwnHost(u) || Program.IsPayment(u))) return;
        e.Handled = true;
        if (u != null) Program.OpenExternal(e.Uri);
      };

      core.NavigationCompleted += delegate(object s, CoreWebView2NavigationCompletedEventArgs e) {
        // OperationCanceled is excluded so navigations cancelled above, for external links, do not
        // replace the page with the offline screen.
        if (e.IsSuccess || e.WebErrorStatus == CoreWebView2WebErrorStatus.OperationCanceled) return;
        // The offline page's "Try again" link navigates back to Program.Home.
        core.NavigateToString(OfflinePage());
      };

      core.PermissionRequested += delegate(object s, CoreWebView2PermissionRequestedEventArgs e) {
        // Only the app's own pages get these permissions granted without
        // asking; everything else is prompted normally.
        Uri u;
        // Requests from other origins return untouched, keeping the default prompt.
        if (!Uri.TryCreate(e.Uri, UriKind.Absolute, out u) || !Program.IsOwnHost(u)) return;
        switch (e.PermissionKind) {
          case CoreWebView2PermissionKind.Microphone:
          case CoreWebView2PermissionKind.Camera:
          case CoreWebView2PermissionKind.MultipleAutomaticDownloads:
          case CoreWebView2PermissionKind.FileReadWrite:
          case CoreWebView2PermissionKind.Autoplay:
          case CoreWebView2PermissionKind.MidiSystemExclusiveMessages:
          case CoreWebView2PermissionKind.WindowManagement:
            e.State = CoreWebView2PermissionState.Allow;
            // SavesInProfile makes the grant persist in the WebView2 profile under DataDir.
            e.SavesInProfile = true;
            break;
        }
      };

      // A page element entering or leaving fullscreen turns the whole window borderless-maximized
      // or back.
      core.ContainsFullScreenElementChanged += delegate { SetFullscreen(core.ContainsFullScreenElement); };
      core.WebMessageReceived += OnMessage;
      core.WindowCloseRequested += delegate { Close(); };
    }

    /// <summary>
    /// The background #0F0D15 matches the form's BackColor (15, 13, 21), so switching to this page
    /// does not flash.
    /// </summary>
    static string OfflinePage() {
      return "<!doctype html><html><head><meta charset='utf-8'><style>"
        + "body{margin:0;height:100vh;display:grid;place-items:center;background:#0F0D15;color:#F2EDF8;font-family:Segoe UI,sans-serif;text-align:center}"
        + "a{display:inline-block;margin-top:18px;padding:12px 26px;border-radius:999px;background:#F2EDF8;color:#0F0D15;font-weight:700;text-decoration:none}"
        + "p{color:#9A92AA}</style></head><body><div><h2>No connection</h2>"
        + "<p>jaldaNo could not reach zenviren.com. Check your internet connection.</p>"
        + "<a href='" + Program.Home + "'>Try again</a></div></body></html>";
    }

    /// <summary>
    /// Each reply carries "re" = the request id plus "ok", and either results or "err". Handles
    /// travel as additional objects, and each "i" is the index its handle got in objs, so a row
    /// takes objs.Count just before the Add. Messages from other hosts, or from about: or data:
    /// pages such as the offline page, are ignored.
    /// </summary>
    void OnMessage(object sender, CoreWebView2WebMessageReceivedEventArgs e) {
      Uri from;
      if (!Uri.TryCreate(e.Source, UriKind.Absolute, out from) || !Program.IsOwnHost(from) || from.Scheme == "about" || from.Scheme == "data") return;
      Dictionary<string, object> m;
      try { m = json.Deserialize<Dictionary<string, object>>(e.WebMessageAsJson); }
      catch { return; }
      if (m == null) return;

      // The id can be any JSON value and is echoed back unchanged.
      object id = m.ContainsKey("id") ? m["id"] : null;
      string cmd = m.ContainsKey("cmd") ? m["cmd"] as string : null;
      var res = new Dictionary<string, object>();
      var objs = new List<object>();
      res["re"] = id;
      try {
        switch (cmd) {
          case "hello":
            res["version"] = "1.0.2";
            // Tells the page whether this runtime can create file system handles at all.
            res["handles"] = CanMakeHandles();
            break;

          case "pickFolder": {
            // A null path means the dialog was cancelled.
            string p = FolderPicker.Pick(Handle, "Choose a music folder for jaldaNo");
            if (p == null) { res["cancel"] = true; break; }
            // Allowed before replying so a later dirHandles call can reopen the same folder.
            access.Allow(p);
            res["path"] = p;
            res["name"] = FolderName(p);
            objs.Add(env.CreateWebFileSystemDirectoryHandle(p, CoreWebView2FileSystemHandlePermission.ReadOnly));
            break;
          }

          case "pickFiles": {
            using (OpenFileDialog d = new OpenFileDialog()) {
              d.Title = "Add music files to jaldaNo";
              d.Multiselect = true;
              d.Filter = "Music|*.mp3;*.wav;*.flac;*.m4a;*.ogg;*.aac;*.aif;*.aiff|All files|*.*";
              if (d.ShowDialog(this) != DialogResult.OK) { res["cancel"] = true; break; }
              var files = new List<object>();
              foreach (string p in d.FileNames) {
                access.Allow(p);
                var fi = new FileInfo(p);
                // Files picked in one dialog get i = 0, 1, 2 and so on, matching the order of
                // their handles.
                files.Add(new Dictionary<string, object> { { "path", p }, { "name", fi.Name }, { "size", fi.Length }, { "i", objs.Count } });
                objs.Add(env.CreateWebFileSystemFileHandle(p, CoreWebView2FileSystemHandlePermission.ReadOnly));
              }
              res["files"] = files;
            }
            break;
          }

          case "dirHandles":
          case "fileHandles": {
            bool dirs = cmd == "dirHandles";
            var items = new List<object>();
            foreach (object o in AsList(m, "paths")) {
              string p = o as string;
              var row = new Dictionary<string, object> { { "path", p } };
              // A path needs a grant or must lie on a currently attached external drive, and it
              // must exist as the requested kind; otherwise the row is marked missing.
              bool ok = p != null && access.IsAllowed(p, ExternalRoots()) && (dirs ? Directory.Exists(p) : File.Exists(p));
              if (ok) {
                row["i"] = objs.Count;
                objs.Add(dirs ? env.CreateWebFileSystemDirectoryHandle(p, CoreWebView2FileSystemHandlePermission.ReadOnly)
                              : env.CreateWebFileSystemFileHandle(p, CoreWebView2FileSystemHandlePermission.ReadOnly));
              } else row["missing"] = true;
              items.Add(row);
            }
            res["items"] = items;
            break;
          }

          case "droppedPaths": {
            // Existing folders and files get a handle; anything else is marked missing.
            var items = new List<object>();
            // Dropped items arrive as the message's additional objects; entries that are not
            // CoreWebView2File have no path and end up missing.
            var add = e.AdditionalObjects;
            int n = add == null ? 0 : add.Count;
            for (int j = 0; j < n; j++) {
              var it = add[j] as CoreWebView2File;
              string p = it == null ? null : it.Path;
              var row = new Dictionary<string, object> { { "path", p } };
              bool dir = p != null && Directory.Exists(p);
              bool file = p != null && File.Exists(p);
              if (dir || file) {
                access.Allow(p);
                row["dir"] = dir;
                row["name"] = dir ? FolderName(p) : Path.GetFileName(p);
                row["i"] = objs.Count;
                objs.Add(dir ? env.CreateWebFileSystemDirectoryHandle(p, CoreWebView2FileSystemHandlePermission.ReadOnly)
                             : env.CreateWebFileSystemFileHandle(p, CoreWebView2FileSystemHandlePermission.ReadOnly));
              } else row["missing"] = true;
              items.Add(row);
            }
            res["items"] = items;
            break;
          }

          case "findFiles": {
            // Relink: locate moved tracks by bare filename.
            var want = new List<Dictionary<string, object>>();
            foreach (object o in AsList(m, "items")) {
              var it = o as Dictionary<string, object>;
              if (it != null) want.Add(it);
            }
            // The result is parallel to want: found[k] is the path for want[k], or null.
            var found = FindFiles(want);
            var items = new List<object>();
            for (int k = 0; k < want.Count; k++) {
              var row = new Dictionary<string, object>();
              string p = found[k];
              if (p != null) {
                access.Allow(p);
                row["path"] = p;
                row["i"] = objs.Count;
                objs.Add(env.CreateWebFileSystemFileHandle(p, CoreWebView2FileSystemHandlePermission.ReadOnly));
              } else row["missing"] = true;
              items.Add(row);
            }
            res["items"] = items;
            break;
          }

          case "drives":
            res["drives"] = DriveList(objs);
            // Recording the key here stops the next timer tick from pushing the same drive list
            // again.
            lastDrives = DriveKey();
            break;

          case "reveal": {
            string p = m.ContainsKey("path") ? m["path"] as string : null;
            // Throwing yields ok=false with err "not allowed".
            if (p == null || !access.IsAllowed(p, ExternalRoots())) throw new Exception("not allowed");
            // For a file, Explorer opens its folder with the file selected; for a folder, Explorer
            // opens the folder itself.
            if (File.Exists(p)) Process.Start("explorer.exe", "/select,\"" + p + "\"");
            else if (Directory.Exists(p)) Process.Start("explorer.exe", "\"" + p + "\"");
            break;
          }

          case "fullscreen":
            ToggleFullscreen();
            // The reply reports the state after toggling.
            res["on"] = full;
            break;

          case "exit":
            // BeginInvoke defers Close until this handler has returned and posted its reply.
            BeginInvoke(new Action(Close));
            break;

          default:
            throw new Exception("unknown command");
        }
        // Reached only if the command did not throw.
        res["ok"] = true;
      } catch (Exception ex) {
        res["ok"] = false;
        res["err"] = ex.Message;
        // On failure, handles created before the error are not sent, so no "i" can point at them.
        objs.Clear();
      }
      // Requests without an id are fire-and-forget and get no reply.
      if (id == null) return;
      Post(res, objs);
    }

    /// <summary>
    /// Errors while serializing or posting are swallowed, so a failed reply never reaches the
    /// caller.
    /// </summary>
    void Post(Dictionary<string, object> msg, List<object> objs) {
      try {
        string text = json.Serialize(msg);
        if (objs.Count > 0) web.CoreWebView2.PostWebMessageAsJson(text, objs);
        else web.CoreWebView2.PostWebMessageAsJson(text);
      } catch {
      }
    }

    /// <summary>
    /// Probes handle creation on DataDir; any exception reports false.
    /// </summary>
    bool CanMakeHandles() {
      try {
        env.CreateWebFileSystemDirectoryHandle(Program.DataDir, CoreWebView2FileSystemHandlePermission.ReadOnly);
        return true;
      } catch { return false; }
    }

    /// <summary>
    /// Yields the elements of an array value. A missing key or a non-enumerable value yields
    /// nothing, and so does a string, which is enumerable as characters.
    /// </summary>
    static IEnumerable<object> AsList(Dictionary<string, object> m, string key) {
      object v;
      if (!m.TryGetValue(key, out v)) yield break;
      var en = v as System.Collections.IEnumerable;
      if (en == null || v is string) yield break;
      foreach (object o in en) yield return o;
    }

    static string FolderName(string p) {
      // Trimming lets "C:\Music\" give "Music"; for a root like "E:\" the name is empty, so the
      // full path is returned.
      string n = Path.GetFileName(p.TrimEnd('\\'));
      return string.IsNullOrEmpty(n) ? p : n;
    }

    // --- drive hot-plug ---------------------------------------------------

    protected override void WndProc(ref Message m) {
      // Messages can arrive before the timer exists; ignore device changes
      // until then.
      if (m.Msg == 0x0219 && driveTimer != null) { driveTimer.Stop(); driveTimer.Interval = 900; driveTimer.Start(); }
      // Each device-change message restarts a 900 ms countdown, so a burst of them yields one
      // tick; every message still reaches the default handler.
      base.WndProc(ref m);
    }

    /// <summary>
    /// With force false, it posts only when the drive key differs from the last one sent. The
    /// message carries "evt" instead of "re", so the page can tell it from replies.
    /// </summary>
    void PushDrives(bool force) {
      if (web == null || web.CoreWebView2 == null) return;
      string key = DriveKey();
      if (!force && key == lastDrives) return;
      lastDrives = key;
      var objs = new List<object>();
      var msg = new Dictionary<string, object> { { "evt", "drives" } };
      try { msg["drives"] = DriveList(objs); } catch { return; }
      Post(msg, objs);
    }

    /// <summary>
    /// Builds one "root|serial;" segment per external drive, so the same letter on a different
    /// drive, or a drive moving letters, changes the key.
    /// </summary>
    static string DriveKey() {
      var sb = new StringBuilder();
      foreach (Drives.Info d in Drives.External()) sb.Append(d.Root).Append('|').Append(d.Serial).Append(';');
      return sb.ToString();
    }

    // --- drive-letter drift rescue ----------------------------------------
    // Windows reassigns a removable drive's letter every time it is
    // unplugged, so a track library saved with "F:\Music\a.mp3" breaks the
    // next time the very same drive comes back as G:. Each request names a
    // file only by its basename; we look the basename up in known folders
    // and on attached external media and hand back a fresh handle.
    string[] FindFiles(List<Dictionary<string, object>> want) {
      // Entries stay null for requests that were skipped or not found.
      var found = new string[want.Count];
      // basename -> request indexes, case-insensitive
      var byName = new Dictionary<string, List<int>>(StringComparer.OrdinalIgnoreCase);
      for (int i = 0; i < want.Count; i++) {
        string name = want[i].ContainsKey("name") ? want[i]["name"] as string : null;
        // Names with invalid filename characters, including path separators, and non-music
        // extensions are never searched for.
        if (string.IsNullOrEmpty(name) || name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0) continue;
        if (Array.IndexOf(MusicExt, Path.GetExtension(name).ToLowerInvariant()) < 0) continue;
        List<int> l;
        // Requests with the same filename share one list, so one file found can satisfy several.
        if (!byName.TryGetValue(name, out l)) byName[name] = l = new List<int>();
        l.Add(i);
      }
      if (byName.Count == 0) return found;

      var dirs = new List<string>();
      Action<string> add = delegate(string d) {
        // Adds a folder only if it exists and is not already listed, comparing case-insensitively.
        try { if (!string.IsNullOrEmpty(d) && Directory.Exists(d) && !dirs.Exists(delegate(string x) { return string.Equals(x, d, StringComparison.OrdinalIgnoreCase); })) dirs.Add(d); }
        catch { }
      };
      // Places the user already granted come first, so a match is likely.
      foreach (string p in access.Roots) add(File.Exists(p) ? Path.GetDirectoryName(p) : p);
      // After the granted locations come the user's common folders, then the roots of external
      // drives.
      string profile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
      add(Environment.GetFolderPath(Environment.SpecialFolder.MyMusic));
      add(Path.Combine(profile, "Downloads"));
      add(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory));
      add(Environment.GetFolderPath(Environment.SpecialFolder.Personal));
      add(Environment.GetEnvironmentVariable("OneDrive"));
      foreach (string root in ExternalRoots()) add(root);

      var timer = Stopwatch.StartNew();
      int scanned = 0;
      var q = new Queue<KeyValuePair<string, int>>();
      foreach (string d in dirs) q.Enqueue(new KeyValuePair<string, int>(d, 0));
      var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
      // The scan stops when every name is resolved, after 8 seconds, or after 200000 files,
      // whichever comes first.
      while (q.Count > 0 && byName.Count > 0 && timer.ElapsedMilliseconds < 8000 && scanned < 200000) {
        var cur = q.Dequeue();
        // A folder reachable both as a starting root and as a subfolder is scanned once.
        if (!seen.Add(cur.Key)) continue;
        try {
          foreach (string f in Directory.EnumerateFiles(cur.Key)) {
            scanned++;
            string name = Path.GetFileName(f);
            List<int> ids;
            if (!byName.TryGetValue(name, out ids)) continue;
            long len = -1;
            try { len = new FileInfo(f).Length; } catch { }
            // The loop runs backwards so that RemoveAt does not shift entries still to be visited.
            for (int j = ids.Count - 1; j >= 0; j--) {
              // A saved size that differs means a different recording sharing
              // the name, not a drive drift.
              object ss = want[ids[j]].ContainsKey("size") ? want[ids[j]]["size"] : null;
              long sz = -1;
              try { sz = Convert.ToInt64(ss); } catch { }
              // An unknown or non-positive saved size matches any file. A saved size of 5000
              // matches a 5000-byte file and skips a 4999-byte one.
              if (sz > 0 && sz != len) continue;
              found[ids[j]] = f;
              ids.RemoveAt(j);
            }
            // Dropping a fully matched name shrinks byName toward the loop's stop condition.
            if (ids.Count == 0) byName.Remove(name);
          }
          // Only folders up to six levels below each root are searched.
          if (cur.Value < 6) {
            foreach (string sub in Directory.EnumerateDirectories(cur.Key)) {
              // Hidden and system folders are skipped, as are folders whose attributes cannot be
              // read.
              try { if ((new DirectoryInfo(sub).Attributes & (FileAttributes.System | FileAttributes.Hidden)) != 0) continue; } catch { continue; }
              q.Enqueue(new KeyValuePair<string, int>(sub, cur.Value + 1));
            }
          }
        } catch { }
      }
      return found;
    }

    /// <summary>
    /// Reads the drive list fresh on each call, so the result reflects only drives attached right
    /// now.
    /// </summary>
    List<string> ExternalRoots() {
      var roots = new List<string>();
      foreach (Drives.Info d in Drives.External()) roots.Add(d.Root);
      return roots;
    }

    /// <summary>
    /// Adds one row per external drive with its root, label, serial and size. A drive whose handle
    /// cannot be created is marked missing instead of getting an "i".
    /// </summary>
    List<object> DriveList(List<object> objs) {
      var drives = new List<object>();
      foreach (Drives.Info d in Drives.External()) {
        var row = new Dictionary<string, object> {
          { "root", d.Root }, { "label", d.Label }, { "serial", d.Serial }, { "size", d.Size }
        };
        try {
          objs.Add(env.CreateWebFileSystemDirectoryHandle(d.Root, CoreWebView2FileSystemHandlePermission.ReadOnly));
          row["i"] = objs.Count - 1;
        } catch { row["missing"] = true; }
        drives.Add(row);
      }
      return drives;
    }

    // --- fullscreen, window memory ----------------------------------------

    void ToggleFullscreen() { SetFullscreen(!full); }

    /// <summary>
    /// Does nothing when already in the requested state, so prevState and prevBorder are not
    /// overwritten.
    /// </summary>
    void SetFullscreen(bool on) {
      if (on == full) return;
      full = on;
      if (on) {
        prevState = WindowState;
        prevBorder = FormBorderStyle;
        FormBorderStyle = FormBorderStyle.None;
        WindowState = FormWindowState.Normal;
        // Passing through Normal forces the maximize to be reapplied with no border, even if the
        // window was already maximized.
        WindowState = FormWindowState.Maximized;
      } else {
        FormBorderStyle = prevBorder;
        WindowState = prevState;
      }
    }

    void RestoreWindow() {
      Rectangle wa = Screen.PrimaryScreen.WorkingArea;
      // Defaults to 1600x940 capped to the working area and centred. On a 1920x1040 area, for
      // example, that gives offsets of 160 and 50 from its top-left.
      Size = new Size(Math.Min(1600, wa.Width), Math.Min(940, wa.Height));
      Location = new Point(wa.Left + Math.Max(0, (wa.Width - Width) / 2), wa.Top + Math.Max(0, (wa.Height - Height) / 2));
      WindowState = FormWindowState.Maximized;
      try {
        if (!File.Exists(stateFile)) return;
        string[] p = File.ReadAllText(stateFile).Split(',');
        Rectangle r = new Rectangle(int.Parse(p[0]), int.Parse(p[1]), int.Parse(p[2]), int.Parse(p[3]));
        bool onScreen = false;
        foreach (Screen sc in Screen.AllScreens) if (sc.WorkingArea.IntersectsWith(r)) onScreen = true;
        // A saved rectangle is used only if it overlaps some screen's working area and is not
        // below MinimumSize; any parse error keeps the defaults.
        if (onScreen && r.Width >= MinimumSize.Width && r.Height >= MinimumSize.Height) { Location = r.Location; Size = r.Size; }
        WindowState = p.Length > 4 && p[4] == "normal" ? FormWindowState.Normal : FormWindowState.Maximized;
      } catch { }
    }

    void SaveWindow() {
      try {
        // Leaving fullscreen first means the saved state and border are the real window's, not the
        // borderless-maximized ones.
        if (full) SetFullscreen(false);
        // RestoreBounds supplies the normal-state rectangle while the window is maximized.
        Rectangle r = WindowState == FormWindowState.Normal ? Bounds : RestoreBounds;
        File.WriteAllText(stateFile, r.X + "," + r.Y + "," + r.Width + "," + r.Height + "," +
                                     (WindowState == FormWindowState.Maximized ? "max" : "normal"));
      } catch { }
    }
  }
}
