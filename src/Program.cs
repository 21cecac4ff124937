/*
 * Parses the command line, turns on DPI awareness and visual styles, then picks a mode. The
 * self-test and screenshot modes return their own exit code. Otherwise the loader form runs on the
 * UI thread.
 */
using System;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using System.Collections.Generic;

internal static class Program {
    [STAThread]
    static int Main(string[] args) {
        // CLI: --hub <origin> (test ของ hub), --user <uid>
        string user = "";
        var rest = new List<string>();
        // Options that take a value consume the next argument through ++i. A trailing `--hub` or
        // `--user` with no value falls through into rest as an ordinary argument.
        for (int i = 0; i < args.Length; i++) {
            if (args[i] == "--hub" && i + 1 < args.Length) Hub.Base = args[++i].TrimEnd('/');
            else if (args[i] == "--user" && i + 1 < args.Length) { user = args[++i]; }
            else rest.Add(args[i]);
        }
        try { SetProcessDPIAware(); } catch { }
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        // A mode runs only when exactly two arguments are left over. For example, `--hub X
        // --selftest out.txt` leaves rest = [--selftest, out.txt].
        if (rest.Count == 2 && rest[0] == "--selftest") return Tests.Run(rest[1]);
        if (rest.Count == 2 && rest[0] == "--shots") return LoaderForm.Shots(rest[1]);
        Application.ThreadException += (s, e) => MessageBox.Show("เกิดข้อผิดพลาด: " + e.Exception.Message, "LazyTrader Setup", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        // v1331fix: embedded exe never auto-registers — user must login first.
        Application.Run(new LoaderForm { UserId = user });
        return 0;
    }

    [DllImport("user32.dll")] static extern bool SetProcessDPIAware();
}
