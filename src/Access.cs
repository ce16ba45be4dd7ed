using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace JaldaNo
{
    // Decides which paths the library may read. The approved roots file holds one
    // full path per line. A path is readable when it lies under one of those roots,
    // or under one of the extra folders the caller passes in.
    internal class Access
    {
        private readonly string file;
        private readonly List<string> roots = new List<string>();

        public Access(string file)
        {
            this.file = file;
            try
            {
                // A missing or unreadable file leaves the root list empty; blank lines are dropped
                // and the others trimmed.
                if (!File.Exists(file)) return;
                foreach (string l in File.ReadAllLines(file, Encoding.UTF8))
                    if (l.Trim().Length > 0) roots.Add(l.Trim());
            }
            catch { }
        }

        // The approved roots as they stand, read-only to callers.
        public IReadOnlyList<string> Roots => roots.AsReadOnly();

        /// <summary>
        /// Appending a trailing directory separator (a backslash on Windows) makes the prefix test in
        /// IsAllowed match whole folder names, so a root of C:\Music does not admit C:\Music2\a.mp3.
        /// </summary>
        private static string Norm(string p) => Path.GetFullPath(p).EndsWith(Path.DirectorySeparatorChar.ToString()) ? Path.GetFullPath(p) : Path.GetFullPath(p) + Path.DirectorySeparatorChar;

        // Records a confirmed root so the next launch reads it without asking.
        public void Allow(string p)
        {
            string full = Path.GetFullPath(p);
            // Roots compare case-insensitively, as Windows paths do, so the file never holds the
            // same root twice.
            foreach (string r in roots) if (string.Equals(r, full, StringComparison.OrdinalIgnoreCase)) return;
            roots.Add(full);
            // The whole list is rewritten each time; a failed write keeps the root for this
            // session only.
            try { File.WriteAllLines(file, roots.ToArray(), Encoding.UTF8); } catch { }
        }

        public bool IsAllowed(string p, List<string> extra)
        {
            // An embedded NUL is refused before any path parsing.
            if (string.IsNullOrEmpty(p) || p.IndexOf('\0') >= 0) return false;
            string full;
            // GetFullPath on a malformed or device-namespace path throws; treat it
            // as not allowed rather than letting the API surface an exception.
            try { full = Norm(p); } catch { return false; }
            // A double backslash prefix covers both network shares and \\.\ or \\?\ device paths;
            // none of these is ever readable, even when it lies under an approved root.
            if (full.StartsWith("\\\\")) return false;      // UNC / device namespace

            // Saved roots are normalized again on every check, so a line that was hand-edited or
            // stored without a trailing backslash still compares as a whole folder; a line that is
            // no valid path admits nothing.
            foreach (string r in roots)
                try { if (full.StartsWith(Norm(r), StringComparison.OrdinalIgnoreCase)) return true; } catch { }

            // The caller's extra folders. Positive listing only -- anything outside
            // the approved roots and these folders is refused.
            foreach (string e in extra)
                try { if (full.StartsWith(Norm(e), StringComparison.OrdinalIgnoreCase)) return true; } catch { }
            return false;
        }
    }

    // Finds external drives by asking which bus the drive sits on, not just its
    // drive type.
    internal static class Drives
    {
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
        private static extern bool GetVolumeInformation(string root, StringBuilder name, int nameLen,
            out uint serial, out uint maxComp, out uint flags, StringBuilder fs, int fsLen);

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern IntPtr CreateFile(string name, uint access, uint share,
            IntPtr sec, uint disp, uint flags, IntPtr tmpl);
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool DeviceIoControl(IntPtr h, uint code, byte[] inBuf, int inLen,
            byte[] outBuf, int outLen, out int ret, IntPtr ov);
        [DllImport("kernel32.dll")] private static extern bool CloseHandle(IntPtr h);

        // Bus type per drive root and volume serial, so each volume is queried once.
        private static readonly Dictionary<string, int> busCache = new Dictionary<string, int>();

        // IOCTL_STORAGE_QUERY_PROPERTY -> STORAGE_BUS_TYPE.
        private static int BusType(string letter)
        {
            // Zero access rights are enough for a storage property query and do not require the
            // volume to be openable for reading.
            IntPtr h = CreateFile("\\\\.\\" + letter + ":", 0, 3, IntPtr.Zero, 3, 0, IntPtr.Zero);
            if (h == new IntPtr(-1)) return -1;
            try
            {
                byte[] inBuf = new byte[12];          // StorageDeviceProperty query
                byte[] outBuf = new byte[1024];
                int ret;
                // Succeeds only when at least 32 bytes came back, so the read at offset 28 stays
                // inside the returned descriptor; failure or a short reply gives -1, which matches
                // no external bus.
                if (!DeviceIoControl(h, 0x2D1400, inBuf, inBuf.Length, outBuf, outBuf.Length, out ret, IntPtr.Zero) || ret < 32) return -1;
                // STORAGE_DEVICE_DESCRIPTOR.BusType
                return BitConverter.ToInt32(outBuf, 28);
            }
            finally { CloseHandle(h); }
        }

        public class Info
        {
            public string Root;
            public string Label;
            public string Serial;
            public long Size;
        }

        // All ready removable/fixed drives other than the OS volume. Fixed is
        // included because an external SSD over USB reports Fixed while the bus is
        // 7 (USB).
        public static List<Info> External()
        {
            List<Info> list = new List<Info>();
            foreach (DriveInfo d in DriveInfo.GetDrives())
            {
                try
                {
                    // The OS volume is excluded even when it sits on a USB bus, so the system
                    // drive is never offered as a portable collection.
                    if (string.Equals(d.Name, Path.GetPathRoot(Environment.SystemDirectory), StringComparison.OrdinalIgnoreCase)) continue;
                    if (d.DriveType != DriveType.Removable && d.DriveType != DriveType.Fixed) continue;
                    if (!d.IsReady) continue;
                    StringBuilder lbl = new StringBuilder(261), fs = new StringBuilder(261);
                    uint serial, maxc, flags;
                    // A drive whose volume information cannot be read is skipped, because the
                    // serial is needed for the cache key and the Serial field.
                    if (!GetVolumeInformation(d.Name, lbl, lbl.Capacity, out serial, out maxc, out flags, fs, fs.Capacity)) continue;
                    // Root + volume serial, so a different volume under the same
                    // letter does not reuse a cached answer.
                    string key = d.Name + serial.ToString("X8");
                    // A failed query is cached as -1 too, so an unreadable drive is not queried
                    // again until its serial or letter changes.
                    if (!busCache.TryGetValue(key, out int bus))
                    {
                        bus = BusType(d.Name.Substring(0, 1));
                        busCache[key] = bus;
                    }
                    // Removable media, or a drive on the USB, SD or MMC bus.
                    bool isExt = d.DriveType == DriveType.Removable || bus == 7 || bus == 12 || bus == 13;
                    if (!isExt) continue;
                    list.Add(new Info { Root = d.Name, Label = lbl.ToString(), Serial = serial.ToString("X8"), Size = d.TotalSize });
                }
                catch { }
            }
            return list;
        }
    }

    // Folder picker built on the shell's IFileOpenDialog.
    internal static class FolderPicker
    {
        [ComImport, Guid("DC1C5A9C-E88A-4DDE-A5A1-60F82A20AEF7")]
        private class FileOpenDialogCo { }

        [ComImport, Guid("42f85136-db7e-439c-85f1-e4075d135fc8"),
         InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        private interface IFileOpenDialog
        {
            [PreserveSig] int Show(IntPtr parent);
            void SetFileTypes(uint c, IntPtr f); void SetFileTypeIndex(uint i); void GetFileTypeIndex(out uint i);
            void Advise(IntPtr p, out uint c); void Unadvise(uint c); void SetOptions(uint fos); void GetOptions(out uint fos);
            void SetDefaultFolder(IShellItem si); void SetFolder(IShellItem si); void GetFolder(out IShellItem si);
            void GetCurrentSelection(out IShellItem si); void SetFileName([MarshalAs(UnmanagedType.LPWStr)] string n);
            void GetFileName([MarshalAs(UnmanagedType.LPWStr)] out string n);
            void SetTitle([MarshalAs(UnmanagedType.LPWStr)] string t); void SetOkButtonLabel([MarshalAs(UnmanagedType.LPWStr)] string t);
            void SetFileNameLabel([MarshalAs(UnmanagedType.LPWStr)] string t); void GetResult(out IShellItem si);
            void AddPlace(IShellItem si, int fdap); void SetDefaultExtension([MarshalAs(UnmanagedType.LPWStr)] string e);
            void Close(int hr); void SetClientGuid(ref Guid g); void ClearClientData(); void SetFilter(IntPtr f);
            void GetResults(out IntPtr arr); void GetSelectedItems(out IntPtr arr);
        }

        [ComImport, Guid("43826D1E-E718-42EE-BC55-A1E261C37BFE"),
         InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        private interface IShellItem
        {
            void BindToHandler(IntPtr pbc, ref Guid bhid, ref Guid riid, out IntPtr ppv);
            void GetParent(out IShellItem si);
            void GetDisplayName(uint sigdn, [MarshalAs(UnmanagedType.LPWStr)] out string name);
            void GetAttributes(uint mask, out uint attr); void Compare(IShellItem si, uint hint, out int order);
        }

        public static string Pick(IntPtr owner, string title)
        {
            IFileOpenDialog dlg = (IFileOpenDialog)new FileOpenDialogCo();
            try
            {
                uint o; dlg.GetOptions(out o);
                // The flags are ORed onto the dialog's defaults so its other options stay as they
                // are.
                dlg.SetOptions(o | 0x20 | 0x40 | 0x800);   // FOS_PICKFOLDERS|FOS_FORCEFILESYSTEM|FOS_PATHMUSTEXIST
                dlg.SetTitle(title);
                dlg.SetOkButtonLabel("Link folder");
                // Fixed client GUID: the dialog keeps its own remembered folder.
                Guid client = new Guid("6B1E8C2A-4F7D-4C2B-9E1A-1D7A2C9B3E51");
                dlg.SetClientGuid(ref client);
                // Show returns a nonzero HRESULT on cancel or error, and both give null.
                if (dlg.Show(owner) != 0) return null;     // cancelled
                IShellItem item; dlg.GetResult(out item);
                string path; item.GetDisplayName(0x80058000, out path);   // SIGDN_FILESYSPATH
                // The item is released only on the success path.
                Marshal.ReleaseComObject(item);
                // An empty path is returned as null, so callers test for null alone.
                return string.IsNullOrEmpty(path) ? null : path;
            }
            finally { Marshal.ReleaseComObject(dlg); }
        }
    }
}
