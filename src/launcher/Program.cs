/*
 * Entry point of a WinForms game launcher that first sets process-wide HTTP defaults, then lets
 * Setup decide whether to install or relaunch a per-user copy, and otherwise runs MainForm as a
 * single instance. Setup copies the running executable into a folder under LocalApplicationData,
 * adds Desktop and Programs-menu shortcuts through late-bound WScript.Shell, and starts that copy
 * so this process can exit. Bridge is a COM-visible object whose methods forward to MainForm,
 * queuing the window-changing ones onto the form's thread with BeginInvoke.
 */
using System;
using System.IO;
using System.Net;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;

namespace HuyenThoaiLauncher
{
    static class Program
    {
        [STAThread]
        static void Main()
        {
            // Each setting has its own try so one failure does not skip the others; turning off
            // Expect100Continue stops requests with a body from waiting for a 100 Continue reply
            // first.
            try { ServicePointManager.Expect100Continue = false; } catch { }
            try { ServicePointManager.DefaultConnectionLimit = 16; } catch { }
            // OR-ing keeps any protocols already enabled; if adding Tls13 throws, the catch adds
            // only Tls12.
            try { ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12 | SecurityProtocolType.Tls13; }
            catch { try { ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12; } catch { } }

            // True means this process should exit, because a copy was started or the user
            // cancelled; an exception counts as false, so the launcher still runs from where it
            // is.
            try { if (Setup.Run()) return; } catch { }
            bool first;
            // The mutex is created already owned, and first is false when another process holds
            // the same name, so a second launcher shows a notice and returns.
            var mu = new Mutex(true, "HuyenThoaiLucDiaMU_Launcher", out first);
            if (!first) { MessageBox.Show("Launcher Huyền Thoại Lục Địa MU đang mở rồi.", "Huyền Thoại Lục Địa MU"); return; }

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.ThreadException += (s, e) => MainForm.Fatal(e.Exception);
            AppDomain.CurrentDomain.UnhandledException += (s, e) => MainForm.Fatal(e.ExceptionObject as Exception);
            Application.Run(new MainForm());
            // Keeps the mutex referenced until Application.Run returns; without it the mutex could
            // be collected and released early, letting a second instance start.
            GC.KeepAlive(mu);
        }
    }

    // First run: per-user install dir, desktop icon, then run that copy.
    static class Setup
    {
        const string NAME = "HuyenThoaiLucDia.exe";
        static bool Vi { get { return true; } }
        public static string Dir
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "HuyenThoaiLucDiaMU"); }
        }
        /// <summary>
        /// Both paths are made absolute and lose trailing backslashes before a case-insensitive
        /// compare, so "C:\X\" and "c:\x" match.
        /// </summary>
        static bool Same(string a, string b)
        {
            string A = Path.GetFullPath(a).TrimEnd('\\'), B = Path.GetFullPath(b).TrimEnd('\\');
            return string.Equals(A, B, StringComparison.OrdinalIgnoreCase);
        }
        public static bool Run()
        {
            string me = Application.ExecutablePath, here = Path.GetDirectoryName(me);
            // A Game folder or launcher_cache.json next to the executable marks a folder already
            // in use, so it runs in place without prompting.
            if (Directory.Exists(Path.Combine(here, "Game")) || File.Exists(Path.Combine(here, "launcher_cache.json"))) return false;
            if (Same(here, Dir)) return false;
            string installed = Path.Combine(Dir, NAME);
            // An existing installed copy is started and Main is told to exit, with no prompt.
            if (File.Exists(installed))
            {
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(installed) { WorkingDirectory = Dir, UseShellExecute = true });
                return true;
            }
            // -1 means the free space is unknown and drops the free-space note; the integer
            // division truncates, so 5,000,000,000 bytes shows as 4 GB.
            long free = -1;
            try { free = new DriveInfo(Path.GetPathRoot(Dir)).AvailableFreeSpace; } catch { }
            string msg = Vi
                ? "Cài Huyền Thoại Lục Địa MU vào máy?\n\nThư mục: " + Dir + "\nCần trống khoảng 4 GB" + (free >= 0 ? " (ổ này còn " + (free / (1024L*1024*1024)) + " GB)" : "") + ".\nSẽ tạo lối tắt trên Desktop, sau đó launcher tự tải game.\n\nCó = cài vào thư mục trên (nên chọn)\nKhông = tải game ngay tại thư mục đang chứa file này\nHủy = thoát"
                : "Install Huyen Thoai Luc Dia MU?\n\nFolder: " + Dir + "\nAbout 4 GB of free space needed" + (free >= 0 ? " (" + (free / (1024L*1024*1024)) + " GB free)" : "") + ".\nA Desktop shortcut will be created, then the launcher downloads the game.\n\nYes = install there (recommended)\nNo = download the game into the folder containing this file\nCancel = exit";
            DialogResult r = MessageBox.Show(msg, "Huyền Thoại Lục Địa", MessageBoxButtons.YesNoCancel, MessageBoxIcon.Question, MessageBoxDefaultButton.Button1);
            // Cancel returns true so Main exits, No returns false so the launcher runs from the
            // current folder, and Yes falls through to install.
            if (r == DialogResult.Cancel) return true;
            if (r == DialogResult.No) return false;
            try
            {
                Directory.CreateDirectory(Dir);
                File.Copy(me, installed, true);
                Shortcut(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "Huyền Thoại Lục Địa MU.lnk"), installed);
                // All Programs -> Huyền Thoại Lục Địa MU
                string sm = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), "Huyền Thoại Lục Địa MU");
                Directory.CreateDirectory(sm);
                Shortcut(Path.Combine(sm, "Huyền Thoại Lục Địa MU.lnk"), installed);
                // The working directory is the install folder, so relative paths in the started
                // copy resolve there.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(installed) { WorkingDirectory = Dir, UseShellExecute = true });
                return true;
            }
            catch (Exception ex)
            {
                MessageBox.Show((Vi ? "Không cài được vào " + Dir + ": " : "Could not install to " + Dir + ": ") + ex.Message
                    + (Vi ? "\nSẽ tải game ngay tại thư mục hiện tại." : "\nThe game will be downloaded into the current folder."), "Huyền Thoại Lục Địa MU");
                // After an install error the launcher runs from the current folder instead.
                return false;
            }
        }
        /// <summary>
        /// Any failure, including WScript.Shell being unavailable, is swallowed and leaves no
        /// shortcut; IconLocation with ",0" takes the first icon in the target executable.
        /// </summary>
        static void Shortcut(string lnk, string target)
        {
            // WScript.Shell via late binding (no COM reference needed).
            try
            {
                Type t = Type.GetTypeFromProgID("WScript.Shell");
                if (t == null) return;
                object o = Activator.CreateInstance(t);
                object sc = t.InvokeMember("CreateShortcut", System.Reflection.BindingFlags.InvokeMethod, null, o, new object[] { lnk });
                Type s = sc.GetType();
                s.InvokeMember("TargetPath", System.Reflection.BindingFlags.SetProperty, null, sc, new object[] { target });
                s.InvokeMember("WorkingDirectory", System.Reflection.BindingFlags.SetProperty, null, sc, new object[] { Path.GetDirectoryName(target) });
                s.InvokeMember("IconLocation", System.Reflection.BindingFlags.SetProperty, null, sc, new object[] { target + ",0" });
                s.InvokeMember("Description", System.Reflection.BindingFlags.SetProperty, null, sc, new object[] { "Huyền Thoại Lục Địa MU" });
                s.InvokeMember("Save", System.Reflection.BindingFlags.InvokeMethod, null, sc, null);
                Marshal.FinalReleaseComObject(sc);
                Marshal.FinalReleaseComObject(o);
            }
            catch { }
        }
    }

    /// <summary>
    /// Methods that change the window use BeginInvoke, which queues the work on the form's thread
    /// and returns at once; Drag, Ready, Repair and the settings methods call MainForm directly on
    /// the caller's thread.
    /// </summary>
    [ComVisible(true)]
    public class Bridge
    {
        private readonly MainForm m;
        public Bridge(MainForm m) { this.m = m; }

        public void Drag() { m.BeginDrag(); }
        public void Min() { m.BeginInvoke(new Action(delegate { m.WindowState = FormWindowState.Minimized; })); }
        public void Quit() { m.BeginInvoke(new Action(delegate { m.Close(); })); }
        public void Ready() { m.UiReady(); }
        public void Play() { m.BeginInvoke(new Action(delegate { m.Play(); })); }
        public void Repair() { m.Repair(); }
        /// <summary>
        /// The folder is quoted so that a path containing spaces reaches explorer as a single
        /// argument.
        /// </summary>
        public void OpenDir() { try { System.Diagnostics.Process.Start("explorer.exe", "\"" + m.Root + "\""); } catch { } }
        public void OpenUrl(string u) { if (u != null && (u.StartsWith("http://") || u.StartsWith("https://"))) { try { System.Diagnostics.Process.Start(u); } catch { } } }
        public string GetSettings() { return m.SettingsJson(); }
        public string GetLang() { return m.GetLang(); }
        public void SetLang(string l) { m.SetLang(l); }
        public void SaveSettings(string j) { m.SaveSettings(j); }
    }
}
