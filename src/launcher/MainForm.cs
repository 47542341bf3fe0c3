/*
 * Hosts the launcher's HTML page in a borderless window and exposes the form's public methods to
 * the page through a Bridge object. A check downloads manifest.json, compares each listed file
 * under Root/Game with its size and md5, and downloads any that differ. It then saves the manifest
 * as a local record so later checks can skip hashing unchanged files. Progress goes back to the
 * page through its status script, marshalled onto the UI thread. Language and game options are
 * kept in the current user's registry.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Win32;

namespace HuyenThoaiLauncher
{
    public class MainForm : Form
    {
        /// <summary>
        /// Base address for manifest.json and for every manifest path, which are appended directly,
        /// so it must end with a slash; Update prefers HTLD_SERVER when that variable is set.
        /// </summary>
        const string SERVER = "https://download.huyenthoailucdia.vn/";
        const string LANG_KEY = @"HKEY_CURRENT_USER\Software\HuyenThoaiLucDiaMU", MU_KEY = @"HKEY_CURRENT_USER\Software\Webzen\Mu\Config";
        /// <summary>
        /// Only these value names are read by SettingsJson and written by SaveSettings; others in
        /// the page's JSON are ignored.
        /// </summary>
        static readonly string[] OPTIONS = { "Resolution", "WindowMode" };

        /// <summary>
        /// A path is relative to Root/Game, a size is in bytes, and an md5 is lowercase hex to
        /// match Md5; Manifest describes both the server file and the saved record.
        /// </summary>
        class Entry { public string path; public long size; public string md5; }
        class Manifest { public List<Entry> files; }

        readonly WebBrowser web;
        /// <summary>
        /// Is 1 while a check runs and 0 otherwise; the tests read it by reflection to know when a
        /// check has ended.
        /// </summary>
        int busy;
        public string Root { get; set; }

        public MainForm()
        {
            Root = Application.StartupPath;
            Text = "Huyền Thoại Lục Địa MU";
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.CenterScreen;
            ClientSize = new Size(900, 560);
            web = new WebBrowser { Dock = DockStyle.Fill, ObjectForScripting = new Bridge(this) };
            Controls.Add(web);
            web.DocumentStream = GetType().Assembly.GetManifestResourceStream("ui.html");
        }

        public static void Fatal(Exception e)
        {
            MessageBox.Show("Lỗi / Error: " + (e == null ? "?" : e.Message), "Huyền Thoại Lục Địa MU");
        }

        // The window follows the cursor while the left button stays down.
        public void BeginDrag()
        {
            // Offset of the cursor inside the window: cursor (500,300) over a window at (400,250)
            // gives (100,50), so a cursor at (600,320) moves the window to (500,270).
            Size grip = new Size(Cursor.Position.X - Left, Cursor.Position.Y - Top);
            var t = new System.Windows.Forms.Timer { Interval = 10 };
            t.Tick += delegate { if (MouseButtons != MouseButtons.Left) t.Dispose(); else Location = Cursor.Position - grip; };
            t.Start();
        }

        void Status(string text, int percent, bool ready)
        {
            // Status is called from the worker thread, so the page call is posted to the UI
            // thread, and skipped until the window handle exists.
            if (IsHandleCreated) BeginInvoke(new Action(delegate { if (web.Document != null) web.Document.InvokeScript("status", new object[] { text, percent, ready }); }));
        }

        string T(string vi, string en) { return GetLang() == "en" ? en : vi; }

        public void UiReady() { Check(false); }
        public void Repair() { Check(true); }

        // One check at a time, in the background; Repair trusts no record and hashes every file.
        void Check(bool all)
        {
            // Exchange returns the old value, so a second request while one runs is dropped, not
            // queued.
            if (Interlocked.Exchange(ref busy, 1) == 1) return;
            new Thread(delegate ()
            {
                try { Update(all); }
                catch (Exception e) { Status(T("Lỗi: ", "Error: ") + e.Message, 0, false); }
                finally { busy = 0; }
            }) { IsBackground = true }.Start();
        }

        void Update(bool all)
        {
            Status(T("Đang kiểm tra...", "Checking..."), 0, false);
            string server = Environment.GetEnvironmentVariable("HTLD_SERVER") ?? SERVER, cache = Path.Combine(Root, "launcher_cache.json");
            var json = new JavaScriptSerializer();
            var client = new WebClient();
            string manifest = client.DownloadString(server + "manifest.json");
            List<Entry> files = json.Deserialize<Manifest>(manifest).files;
            var known = new Dictionary<string, string>();
            // Maps path to md5 from the last complete check; Repair leaves it empty so every file
            // is hashed.
            if (!all && File.Exists(cache)) foreach (Entry e in json.Deserialize<Manifest>(File.ReadAllText(cache)).files) known[e.path] = e.md5;
            for (int i = 0; i < files.Count; i++)
            {
                Entry f = files[i];
                string path = Path.Combine(Root, "Game", f.path), had;
                // A file is kept when it exists, has the listed size, and either the record
                // already lists the same md5 or its hash matches; a recorded match skips hashing,
                // so a same-size local edit survives an ordinary check.
                if (File.Exists(path) && new FileInfo(path).Length == f.size && (known.TryGetValue(f.path, out had) && had == f.md5 || Md5(path) == f.md5)) continue;
                // Percent is the index before the download: file 3 of 12 reports 25.
                Status(T("Đang tải ", "Downloading ") + f.path, i * 100 / files.Count, false);
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                client.DownloadFile(server + f.path, path);
                // Throwing stops the loop before the record is written, so the next check cannot
                // trust this file.
                if (Md5(path) != f.md5) throw new Exception(T("Tệp tải về bị sai: ", "Downloaded file is corrupt: ") + f.path);
            }
            // Written only after every file matched or was verified.
            File.WriteAllText(cache, manifest);
            Status(T("Sẵn sàng", "Ready"), 100, true);
        }

        static string Md5(string path)
        {
            // Gives 32 lowercase hex digits with the dashes removed, the form manifests are
            // compared in.
            using (var md5 = MD5.Create()) using (var s = File.OpenRead(path)) return BitConverter.ToString(md5.ComputeHash(s)).Replace("-", "").ToLowerInvariant();
        }

        public void Play()
        {
            string game = Path.Combine(Root, "Game");
            // Starts main.exe in the Game folder, so relative paths it uses resolve there.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(Path.Combine(game, "main.exe")) { WorkingDirectory = game });
        }

        public string SettingsJson()
        {
            var d = new Dictionary<string, object>();
            // GetValue gives null when the key is missing and 0 when only the value is, so each
            // option reads as 0 until saved.
            foreach (string n in OPTIONS) d[n] = Registry.GetValue(MU_KEY, n, 0) ?? 0;
            return new JavaScriptSerializer().Serialize(d);
        }

        public void SaveSettings(string j)
        {
            var d = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(j);
            // Options absent from the JSON keep their stored values; numbers are stored as DWORDs.
            foreach (string n in OPTIONS) if (d.ContainsKey(n)) Registry.SetValue(MU_KEY, n, Convert.ToInt32(d[n]), RegistryValueKind.DWord);
        }

        /// <summary>
        /// A missing or other value means Vietnamese, and SetLang stores only "en" or "vi".
        /// </summary>
        public string GetLang() { return "en".Equals(Registry.GetValue(LANG_KEY, "Lang", null)) ? "en" : "vi"; }
        public void SetLang(string l) { Registry.SetValue(LANG_KEY, "Lang", l == "en" ? "en" : "vi"); }
    }
}
