/*
 * Builds a temporary root and served folder, starts the stub server on a free port and points the
 * launcher at it through HTLD_SERVER. The form runs on its own STA thread, and each Bridge job is
 * followed by waiting for the private busy flag to return to 0. The failure count is the exit
 * code.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using HuyenThoaiLauncher;

// Runs MainForm as Program.Main does and calls its Bridge as the page does, against stubs/server.py.
static class Tests
{
    static int passed, failed;
    static void Check(string name, bool ok) { if (ok) passed++; else failed++; Console.WriteLine((ok ? "ok   " : "FAIL ") + name); }
    /// <summary>
    /// Polls up to 300 times at 100 ms, about 30 seconds, and returns the final state.
    /// </summary>
    static bool Wait(Func<bool> done) { for (int i = 0; i < 300 && !done(); i++) Thread.Sleep(100); return done(); }

    static int Main()
    {
        string tmp = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString()), served = tmp + "/served/", got = tmp + "/Game/Data/x.bmd", record = tmp + "/launcher_cache.json";
        Directory.CreateDirectory(served + "Data");
        File.WriteAllText(served + "Data/x.bmd", "terrain");
        File.Copy(AppDomain.CurrentDomain.BaseDirectory + "main.exe", served + "main.exe");
        // Port 0 lets the system pick a free port, which is released before the server binds it.
        var free = new TcpListener(IPAddress.Loopback, 0); free.Start(); int port = ((IPEndPoint)free.LocalEndpoint).Port; free.Stop();
        var server = Process.Start("python3", "stubs/server.py " + served + " " + port);
        Environment.SetEnvironmentVariable("HTLD_SERVER", "http://127.0.0.1:" + port + "/");

        MainForm m = null;
        var ui = new Thread(delegate () { m = new MainForm { Root = tmp }; Application.Run(m); });
        ui.SetApartmentState(ApartmentState.STA);
        ui.Start();
        Check("window opens", Wait(() => m != null && m.Visible));
        Wait(() => File.Exists(served + "manifest.json"));
        var b = (Bridge)((WebBrowser)m.Controls[0]).ObjectForScripting;
        FieldInfo busy = typeof(MainForm).GetField("busy", BindingFlags.NonPublic | BindingFlags.Instance);
        Action<Action> check = delegate (Action job) { job(); Wait(() => (int)busy.GetValue(m) == 0); };

        check(b.Ready);
        Check("Ready downloads and records", File.ReadAllText(got) == "terrain" && File.Exists(record));
        b.Play();
        Check("Play starts main.exe", Wait(() => File.Exists(tmp + "/Game/played.txt")));
        // Same length as the served text, so only an md5 comparison can tell them apart: Ready
        // keeps it and Repair restores it.
        File.WriteAllText(got, "TERRAIN");
        check(b.Ready);
        bool trusted = File.ReadAllText(got) == "TERRAIN";
        check(b.Repair);
        Check("Ready trusts the record, Repair does not", trusted && File.ReadAllText(got) == "terrain");
        // With the record gone and the served bytes changed, the check expects the download to
        // fail its md5 and no record to be written.
        File.Delete(record); File.Delete(got); File.WriteAllText(served + "Data/x.bmd", "changed");
        check(b.Ready);
        Check("a bad md5 writes no record", !File.Exists(record));

        string options = "{\"Resolution\":3,\"WindowMode\":1}";
        // Clears earlier values; false avoids an exception when the key is absent.
        Registry.CurrentUser.DeleteSubKeyTree(@"Software\Webzen\Mu\Config", false);
        b.SaveSettings(options);
        // Exact string equality depends on the serializer following OPTIONS order.
        Check("options are saved", b.GetSettings() == options
            && (int)Registry.GetValue(@"HKEY_CURRENT_USER\Software\Webzen\Mu\Config", "WindowMode", 0) == 1);
        b.SetLang("en"); string en = b.GetLang(); b.SetLang("vi");
        Check("language switches", en == "en" && b.GetLang() == "vi");

        b.Quit();
        Check("Quit closes it", ui.Join(10000));
        server.Kill();
        Directory.Delete(tmp, true);
        Console.WriteLine(passed + " passed, " + failed + " failed");
        // Zero exit code only when every check passed.
        return failed;
    }
}
