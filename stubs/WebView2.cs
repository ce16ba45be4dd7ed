// Stand-in for the WebView2 runtime and its WinForms control (the Microsoft.Web.WebView2 package), which
// exist on Windows only; src/jaldaNo.csproj compiles this file in their place elsewhere. It holds only the
// types and members that src/MainForm.cs uses, under the package's names and signatures. No browser runs
// and no site is loaded: standard input plays the page, one line at a time (see README), and standard
// output is what the page receives.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Microsoft.Web.WebView2.Core
{
    public class WebView2RuntimeNotFoundException : Exception
    {
    }

    public enum CoreWebView2ScrollbarStyle { Default, FluentOverlay }

    public enum CoreWebView2FileSystemHandlePermission { ReadOnly, ReadWrite }

    public enum CoreWebView2FileSystemHandleKind { File, Directory }

    public enum CoreWebView2PermissionState { Default, Allow, Deny }

    public enum CoreWebView2WebErrorStatus { Unknown, Disconnected, OperationCanceled }

    public enum CoreWebView2PermissionKind
    {
        UnknownPermission, Microphone, Camera, Geolocation, Notifications, OtherSensors, ClipboardRead,
        MultipleAutomaticDownloads, FileReadWrite, Autoplay, LocalFonts, MidiSystemExclusiveMessages, WindowManagement
    }

    public class CoreWebView2EnvironmentOptions
    {
        /// <summary>
        /// The additionalBrowserArguments value is dropped in this stub, while the real options
        /// object keeps it in AdditionalBrowserArguments and passes it to the browser it starts.
        /// </summary>
        public CoreWebView2EnvironmentOptions(string additionalBrowserArguments = null)
        {
        }

        public CoreWebView2ScrollbarStyle ScrollBarStyle { get; set; }
    }

    public class CoreWebView2Environment
    {
        private static string loaderFolder;

        public static void SetLoaderDllFolderPath(string folderPath)
        {
            loaderFolder = folderPath;
        }

        public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder = null,
            string userDataFolder = null, CoreWebView2EnvironmentOptions options = null)
        {
            // The real environment fails in the same way when it cannot load its loader.
            if (loaderFolder == null || !File.Exists(Path.Combine(loaderFolder, "WebView2Loader.dll")))
                throw new DllNotFoundException("WebView2Loader.dll is not in " + loaderFolder);
            // A null userDataFolder makes this stub throw ArgumentNullException, while the real
            // environment then picks a default user data folder of its own.
            Directory.CreateDirectory(userDataFolder);
            return Task.FromResult(new CoreWebView2Environment());
        }

        public CoreWebView2FileSystemHandle CreateWebFileSystemFileHandle(string path, CoreWebView2FileSystemHandlePermission permission)
        {
            return new CoreWebView2FileSystemHandle(CoreWebView2FileSystemHandleKind.File, path, permission);
        }

        public CoreWebView2FileSystemHandle CreateWebFileSystemDirectoryHandle(string path, CoreWebView2FileSystemHandlePermission permission)
        {
            return new CoreWebView2FileSystemHandle(CoreWebView2FileSystemHandleKind.Directory, path, permission);
        }
    }

    public class CoreWebView2FileSystemHandle
    {
        internal CoreWebView2FileSystemHandle(CoreWebView2FileSystemHandleKind kind, string path, CoreWebView2FileSystemHandlePermission permission)
        {
            Kind = kind;
            Path = path;
            Permission = permission;
        }

        public CoreWebView2FileSystemHandleKind Kind { get; }
        public string Path { get; }
        public CoreWebView2FileSystemHandlePermission Permission { get; }
    }

    // An item dropped on the page.
    public class CoreWebView2File
    {
        internal CoreWebView2File(string path)
        {
            Path = path;
        }

        public string Path { get; }
    }

    public class CoreWebView2Settings
    {
        public bool IsStatusBarEnabled { get; set; } = true;
        public bool AreDevToolsEnabled { get; set; } = true;
        public bool IsZoomControlEnabled { get; set; } = true;
        public bool AreBrowserAcceleratorKeysEnabled { get; set; } = true;
        /// <summary>
        /// The user agent is a fixed short string here, while the real settings report the
        /// browser's full user agent string.
        /// </summary>
        public string UserAgent { get; set; } = "Mozilla/5.0";
    }

    public class CoreWebView2NavigationStartingEventArgs : EventArgs
    {
        internal CoreWebView2NavigationStartingEventArgs(string uri)
        {
            Uri = uri;
        }

        public string Uri { get; }
        public bool Cancel { get; set; }
    }

    public class CoreWebView2NavigationCompletedEventArgs : EventArgs
    {
        internal CoreWebView2NavigationCompletedEventArgs(bool isSuccess, CoreWebView2WebErrorStatus webErrorStatus)
        {
            IsSuccess = isSuccess;
            WebErrorStatus = webErrorStatus;
        }

        public bool IsSuccess { get; }
        public CoreWebView2WebErrorStatus WebErrorStatus { get; }
    }

    public class CoreWebView2NewWindowRequestedEventArgs : EventArgs
    {
        internal CoreWebView2NewWindowRequestedEventArgs(string uri)
        {
            Uri = uri;
        }

        public string Uri { get; }
        public bool Handled { get; set; }
    }

    public class CoreWebView2PermissionRequestedEventArgs : EventArgs
    {
        internal CoreWebView2PermissionRequestedEventArgs(string uri, CoreWebView2PermissionKind permissionKind)
        {
            Uri = uri;
            PermissionKind = permissionKind;
        }

        public string Uri { get; }
        public CoreWebView2PermissionKind PermissionKind { get; }
        public CoreWebView2PermissionState State { get; set; }
        public bool SavesInProfile { get; set; }
    }

    public class CoreWebView2WebMessageReceivedEventArgs : EventArgs
    {
        internal CoreWebView2WebMessageReceivedEventArgs(string source, string webMessageAsJson, IReadOnlyList<object> additionalObjects)
        {
            Source = source;
            WebMessageAsJson = webMessageAsJson;
            AdditionalObjects = additionalObjects;
        }

        public string Source { get; }
        public string WebMessageAsJson { get; }
        public IReadOnlyList<object> AdditionalObjects { get; }
    }

    public class CoreWebView2
    {
        private readonly Control view;

        internal CoreWebView2(Control view)
        {
            this.view = view;
        }

        public CoreWebView2Settings Settings { get; } = new CoreWebView2Settings();
        public string Source { get; private set; } = "about:blank";
        public string DocumentTitle { get; private set; } = "";
        public bool ContainsFullScreenElement { get; private set; }

        public event EventHandler<object> DocumentTitleChanged;
        public event EventHandler<CoreWebView2NavigationStartingEventArgs> NavigationStarting;
        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested;
        public event EventHandler<CoreWebView2NavigationCompletedEventArgs> NavigationCompleted;
        public event EventHandler<CoreWebView2PermissionRequestedEventArgs> PermissionRequested;
        public event EventHandler<object> ContainsFullScreenElementChanged;
        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs> WebMessageReceived;
        public event EventHandler<object> WindowCloseRequested;

        public void Navigate(string uri)
        {
            Go(uri, true);
        }

        public void NavigateToString(string htmlContent)
        {
            Show("about:blank", htmlContent);
        }

        public void PostWebMessageAsJson(string webMessageAsJson)
        {
            PostWebMessageAsJson(webMessageAsJson, new List<object>());
        }

        public void PostWebMessageAsJson(string webMessageAsJson, List<object> additionalObjects)
        {
            var line = new StringBuilder(webMessageAsJson);
            foreach (CoreWebView2FileSystemHandle h in additionalObjects)
                line.Append(h.Kind == CoreWebView2FileSystemHandleKind.Directory ? "\tdir:" : "\tfile:").Append(h.Path);
            Console.WriteLine(line);
        }

        // Handles one line of the page script (see README).
        internal void Page(string line)
        {
            if (line.StartsWith("{"))
            {
                string[] parts = line.Split('\t');
                var dropped = new List<object>();
                for (int i = 1; i < parts.Length; i++) dropped.Add(new CoreWebView2File(parts[i]));
                WebMessageReceived?.Invoke(this, new CoreWebView2WebMessageReceivedEventArgs(Source, parts[0], dropped));
                return;
            }
            string[] words = line.Split(new[] { ' ' }, 2);
            string arg = words.Length > 1 ? words[1] : "";
            switch (words[0])
            {
                case "go":
                    Go(arg, true);
                    break;
                case "fail":
                    Go(arg, false);
                    break;
                case "open":
                    var popup = new CoreWebView2NewWindowRequestedEventArgs(arg);
                    NewWindowRequested?.Invoke(this, popup);
                    if (!popup.Handled) Console.WriteLine("popup " + arg);
                    break;
                case "title":
                    DocumentTitle = arg;
                    DocumentTitleChanged?.Invoke(this, null);
                    break;
                case "fullscreen":
                    ContainsFullScreenElement = !ContainsFullScreenElement;
                    ContainsFullScreenElementChanged?.Invoke(this, null);
                    break;
                case "ask":
                    var ask = new CoreWebView2PermissionRequestedEventArgs(Source, (CoreWebView2PermissionKind)Enum.Parse(typeof(CoreWebView2PermissionKind), arg));
                    PermissionRequested?.Invoke(this, ask);
                    Console.WriteLine("permission " + ask.PermissionKind + " " + ask.State);
                    break;
                case "close":
                    WindowCloseRequested?.Invoke(this, null);
                    break;
                default:
                    if (line.Trim().Length > 0) Console.Error.WriteLine("not a page line: " + line);
                    break;
            }
        }

        // A navigation the page or the program starts; a failed one is a load without a connection.
        private void Go(string uri, bool connected)
        {
            var start = new CoreWebView2NavigationStartingEventArgs(uri);
            NavigationStarting?.Invoke(this, start);
            if (!start.Cancel && connected) Show(uri, "page " + uri);
            NavigationCompleted?.Invoke(this, new CoreWebView2NavigationCompletedEventArgs(!start.Cancel && connected,
                start.Cancel ? CoreWebView2WebErrorStatus.OperationCanceled : CoreWebView2WebErrorStatus.Disconnected));
        }

        private void Show(string source, string printed)
        {
            Source = source;
            view.Text = source;
            view.Invalidate();
            Console.WriteLine(printed);
        }
    }
}

namespace Microsoft.Web.WebView2.WinForms
{
    using Microsoft.Web.WebView2.Core;

    // Shows the current page's address in place of the page.
    public class WebView2 : Control
    {
        public CoreWebView2 CoreWebView2 { get; private set; }

        public Color DefaultBackgroundColor
        {
            get { return BackColor; }
            set { BackColor = value; }
        }

        public Task EnsureCoreWebView2Async(CoreWebView2Environment environment = null)
        {
            // The environment argument is ignored here, while the real control builds its
            // CoreWebView2 from that environment.
            if (CoreWebView2 != null) return Task.FromResult(0);
            CoreWebView2 = new CoreWebView2(this);
            // Standard input plays the page; each line is handled on the UI thread.
            var reader = new Thread(delegate ()
            {
                string line;
                while ((line = Console.In.ReadLine()) != null)
                {
                    string l = line;
                    try { BeginInvoke(new Action(delegate { CoreWebView2.Page(l); })); }
                    catch (InvalidOperationException) { return; }   // the window is gone
                }
            });
            reader.IsBackground = true;
            reader.Start();
            return Task.FromResult(0);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            // The control shows only its Text, the address that Show set, with nothing of the page
            // drawn.
            TextRenderer.DrawText(e.Graphics, Text, Font, ClientRectangle, Color.Gainsboro,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
        }
    }
}
