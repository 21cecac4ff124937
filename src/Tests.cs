/*
 * Self-test harness that records PASS/FAIL lines in a shared buffer, checks the hub client against
 * a local HTTP stub and builds the loader form. It then writes a summary file and returns 0 only
 * when no check failed. Run and ManifestSig swap Hub.Base, Hub.Runner and Hub.PubKey for the stub
 * address, a spy runner that records installer paths, and a throwaway test key. They restore all
 * three in finally blocks. FakeHub signs its manifests with that same lazily created test key, so
 * signatures verify until the embedded key is put back.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Windows.Forms;

// Self-test: `LazyTrader_Loader.exe --selftest <outfile>`  (stubbed locally)
static class Tests {
    static StringBuilder sb = new StringBuilder();
    static int fail, total;
    /// <summary>
    /// Every check increments total and each failure increments fail. The buffer and counters are
    /// never reset, so a second Run in the same process would carry over earlier counts.
    /// </summary>
    static void T(string name, bool ok) { total++; sb.AppendLine((ok ? "PASS " : "FAIL ") + name); if (!ok) fail++; }

    static RSACryptoServiceProvider testKey;
    static RSACryptoServiceProvider TestKey {
        get {
            // Created once on first access and shared by the signing helpers and every FakeHub.
            // Because PersistKeyInCsp is false, the 3072-bit key is not kept in the key store once
            // disposed.
            if (testKey == null) { testKey = new RSACryptoServiceProvider(3072); testKey.PersistKeyInCsp = false; }
            return testKey;
        }
    }
    static string Sig(string v, string u, string sha, RSACryptoServiceProvider k) {
        // Canonical message: a fixed prefix, then version, url and the lowercased sha, each
        // separated by a newline. It is UTF-8 encoded and signed with SHA-256.
        byte[] msg = Encoding.UTF8.GetBytes("LT-LOADER-v1\n" + v + "\n" + u + "\n" + sha.ToLowerInvariant());
        return Convert.ToBase64String(k.SignData(msg, "SHA256"));
    }
    static string Signed(string v, string u, string sha, RSACryptoServiceProvider k) {
        // Builds manifest JSON by plain concatenation with no escaping, so values must not contain
        // quotes or backslashes. The sig covers exactly the three values written here.
        return "{\"version\":\"" + v + "\",\"url\":\"" + u + "\",\"sha256\":\"" + sha + "\",\"sig\":\"" + Sig(v, u, sha, k) + "\"}";
    }

    // v1331: manifest signature verification, key rejection
    // (PRODUCTION key = test key in sandbox), strict signature errors before download.
    static void ManifestSig() {
        bool keyOk = false;
        try {
            using (var pk = new RSACryptoServiceProvider()) {
                pk.PersistKeyInCsp = false;
                pk.FromXmlString(Hub.PubKeyXml);
                // keyOk stays false if the embedded XML fails to parse or the key is under 3072
                // bits. The next check also rejects XML that carries private-key elements such as
                // D or P.
                keyOk = pk.KeySize >= 3072 && pk.PublicOnly;
            }
        } catch { }
        T("v1331 embedded public key RSA>=3072, public only (no private part in exe)", keyOk && !Hub.PubKeyXml.Contains("<D>") && !Hub.PubKeyXml.Contains("<P>"));
        // The mixed-case "AB12" must come out lowercased as "ab12" at the end of the message.
        T("v1331 sig message canonical", Hub.SigMessage(new Hub.Latest { Version = "1.2", Url = "https://h/a.exe", Sha256 = "AB12" }) == "LT-LOADER-v1\n1.2\nhttps://h/a.exe\nab12");
        T("v1331 thai sig error", Hub.ErrSig.Contains("ลายเซ็น") && Hub.ErrSig.Contains("ไม่เปิด"));
        // These globals are restored in the finally below, so later checks in Run see the original
        // hub, runner and key.
        string savedPub = Hub.PubKey, save = Hub.Base; Func<string, bool> saveR = Hub.Runner;
        try {
            Hub.PubKey = TestKey.ToXmlString(false); // sandbox stands in as "production" key
            using (var h = new FakeHub()) {
                Hub.Base = h.Base; var ran = new List<string>();
                Hub.Runner = p => { ran.Add(p); return true; };
                string tmp1 = Path.Combine(Path.GetTempPath(), "lt_loader_sig_" + Guid.NewGuid().ToString("N")); Directory.CreateDirectory(tmp1);
                string good = h.Base + "/dl/LazyTrader_MT5_Setup_v1.0.13.1.exe";
                h.LatestJson = Signed("1.0.13.1", good, h.Sha, h.Key);
                // With a valid manifest, Flow downloads into tmp1 and hands the saved path to the
                // spy runner exactly once.
                var ok = Hub.Flow(tmp1, null, null);
                T("v1331 good sig : runs", ok.Ok && ran.Count == 1);
                // Empties tmp1 so each refusal below can assert that no .exe was written.
                foreach (string f in Directory.GetFiles(tmp1)) File.Delete(f);
                // every tampered manifest -> strict thai sig error, no download, no run
                Action<string, string> deny = (name, json) => {
                    // Records the download counter first, so an unchanged count proves Flow
                    // refused before fetching anything under /dl/.
                    ran.Clear(); int dl = h.Downloads; h.LatestJson = json;
                    var r = Hub.Flow(tmp1, null, null);
                    T("v1331 " + name + " : refused, thai sig error, never ran, no download",
                        !r.Ok && r.Error == Hub.ErrSig && ran.Count == 0 && h.Downloads == dl && Directory.GetFiles(tmp1, "*.exe").Length == 0);
                };
                deny("missing sig", "{\"version\":\"1.0.13.1\",\"url\":\"" + good + "\",\"sha256\":\"" + h.Sha + "\"}");
                deny("junk sig", "{\"version\":\"1.0.13.1\",\"url\":\"" + good + "\",\"sha256\":\"" + h.Sha + "\",\"sig\":\"bm90IGEgc2ln\"}");
                deny("tampered url", Signed("1.0.13.1", good, h.Sha, h.Key).Replace(good, h.Base + "/dl/evil.exe"));
                deny("tampered sha", Signed("1.0.13.1", good, h.Sha, h.Key).Replace("\"" + h.Sha + "\"", "\"" + new string('0', 64) + "\""));
                deny("tampered version", Signed("1.0.13.1", good, h.Sha, h.Key).Replace("\"1.0.13.1\"", "\"9.9.9\""));
                using (var other = new RSACryptoServiceProvider(3072)) { // not actual embedded key
                    other.PersistKeyInCsp = false;
                    deny("signed by other key", Signed("1.0.13.1", good, h.Sha, other));
                }
                // verified sig but downloaded bytes don't match the signed sha
                ran.Clear();
                // The signature is valid, but the signed hash differs from the served file's hash.
                // Flow must therefore fail with ErrSha rather than ErrSig, and must not run the
                // file.
                h.LatestJson = Signed("1.0.13.1", good, new string('0', 64), h.Key);
                var mis = Hub.Flow(tmp1, null, null);
                T("v1331 good sig + file hash mismatch : refused (SHA256 error), never ran", !mis.Ok && mis.Error == Hub.ErrSha && ran.Count == 0);
                // With the embedded key back in place, a manifest signed by the test key must be
                // refused. This proves the two keys differ.
                Hub.PubKey = savedPub;
                ran.Clear();
                h.LatestJson = Signed("1.0.13.1", good, h.Sha, h.Key);
                var wrongKey = Hub.Flow(tmp1, null, null);
                T("v1331 embedded key rejects test-key manifest", !wrongKey.Ok && wrongKey.Error == Hub.ErrSig && ran.Count == 0);
                try { Directory.Delete(tmp1, true); } catch { }
            }
        } finally { Hub.PubKey = savedPub; Hub.Base = save; Hub.Runner = saveR; }
    }

    public static int Run(string outFile) {
        string save = Hub.Base; Func<string, bool> saveR = Hub.Runner; string savedPub = Hub.PubKey;
        try {
            // The inner catch turns any unexpected exception into a single FAIL line, so the
            // summary file is still written. The outer finally restores the globals.
            try {
                // ---- TLS ----
                T("tls 1.2+ enabled", (ServicePointManager.SecurityProtocol & SecurityProtocolType.Tls12) != 0);
                // ---- hub host ----
                T("hub default https", Hub.HubDefault.StartsWith("https://"));
                // ---- uid / identity ----
                T("v1331fix no guest Uid/Register in loader", typeof(Hub).GetMethod("Uid") == null && typeof(Hub).GetMethod("Register") == null);
                T("no drive url", Hub.HubDefault.IndexOf("drive.google", StringComparison.OrdinalIgnoreCase) < 0 && Hub.HubDefault.IndexOf("docs.google", StringComparison.OrdinalIgnoreCase) < 0);
                ManifestSig();
                // ---- JSON helpers ----
                T("json parse ok", Hub.J("{\"version\":\"1.0.13\", \"url\" : \"http://x/y.exe\",\"sha256\":\"AB\"}", "url") == "http://x/y.exe");
                T("json parse missing = null", Hub.J("{\"version\":\"1.0.13\"}", "sha256") == null);
                var lt = Hub.ParseLatest("{\"version\":\"1.0.13\",\"url\":\"https://h/a.exe\",\"sha256\":\"ab12\"}");
                T("latest parse", lt != null && lt.Version == "1.0.13" && lt.Url == "https://h/a.exe" && lt.Sha256 == "ab12");
                // ParseLatest reports unparseable input by throwing. The check asserts the message
                // contains the expected Thai phrase.
                string perr = null; try { Hub.ParseLatest("not json at all"); } catch (Exception ex) { perr = ex.Message; }
                T("latest parse junk = thai error", perr != null && perr.Contains("ข้อมูลจากเซิร์ฟเวอร์"));
                // An ftp URL must make ParseLatest throw; only http and https are accepted.
                perr = null; try { Hub.ParseLatest("{\"version\":\"1.0.13\",\"url\":\"ftp://h/a.exe\",\"sha256\":\"ab\"}"); } catch (Exception ex) { perr = ex.Message; }
                T("latest url must be http(s)", perr != null);
                // ---- sha256 of known bytes ----
                byte[] abc = Encoding.ASCII.GetBytes("abc");
                // Standard SHA-256 test vector for "abc", compared as lowercase hex.
                T("sha256 abc", Hub.Sha256Bytes(abc) == "ba7816bf8f01cfea414140de5dae2223b00361a396177a9cb410ff61f20015ad");
                // ---- Flow against stubbed hub ----
                Hub.PubKey = TestKey.ToXmlString(false);
                using (var h = new FakeHub()) {
                    Hub.Base = h.Base;
                    var ran = new List<string>();
                    Hub.Runner = p => { ran.Add(p); return true; };
                    var prog = new List<int>();
                    string tmp = Path.Combine(Path.GetTempPath(), "lt_loader_test_" + Guid.NewGuid().ToString("N"));
                    Directory.CreateDirectory(tmp);
                    // The progress callback records each reported percentage, and the last one
                    // must be exactly 100.
                    var ok = Hub.Flow(tmp, p => prog.Add(p), null);
                    T("good sha : ok", ok.Ok && ok.Error == null);
                    T("good sha : installer ran once", ran.Count == 1 && File.Exists(ran[0]) && ran[0].StartsWith(tmp));
                    T("good sha : file bytes match", ran.Count == 1 && new FileInfo(ran[0]).Length == h.Exe.Length);
                    T("progress reaches 100", prog.Count > 0 && prog[prog.Count - 1] == 100);
                    // The saved file name is taken from the last segment of the manifest URL.
                    T("downloaded name from url", ran.Count == 1 && Path.GetFileName(ran[0]) == "LazyTrader_MT5_Setup_v1.0.13.exe");
                    // v1331fix login flow: /api/pc/register must never be called
                    // (Registers counter stays 0).
                    int prevDl = h.Downloads;
                    // Forces the window handle to exist before the private Login method is invoked
                    // through reflection.
                    var f = new LoaderForm(); f.CreateControl(); var _h = f.Handle;
                    typeof(LoaderForm).GetMethod("Login", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic).Invoke(f, null);
                    // A fixed wait, then DoEvents, lets messages queued by Login run before the
                    // form's text is checked.
                    Thread.Sleep(1500); Application.DoEvents();
                    var after = Hub.Flow(tmp, null, null);
                    // The stub's Registers counter must stay 0, while a later Flow still
                    // downloads, with no register call needed.
                    T("v1331fix login -> download with no register", h.Registers == 0 && after.Ok && h.Downloads > prevDl);
                    T("v1331fix login shows step 2 (pc name)", f.FindText("เครื่อง: " + Environment.MachineName));
                    f.Dispose();
                    // download button: Flow on a worker, result handed back to step 3
                    ran.Clear();
                    var df = new LoaderForm(); df.CreateControl(); var _dh = df.Handle;
                    // StartDownload is private and is reached through reflection. The loop below
                    // polls up to 100 times at 100 ms (about 10 s), pumping messages until step
                    // 3's SHA256 text appears.
                    typeof(LoaderForm).GetMethod("StartDownload", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(df, null);
                    for (int i = 0; i < 100 && !df.FindText("ตรวจสอบ SHA256 ผ่าน"); i++) { Thread.Sleep(100); Application.DoEvents(); }
                    T("download button : step 3 shows SHA256 ok, installer ran once", df.FindText("ตรวจสอบ SHA256 ผ่าน") && ran.Count == 1);
                    foreach (string p in ran) File.Delete(p);
                    df.Dispose();
                    // installer won't start (elevation declined) -> error, not success
                    Hub.Runner = p => { throw new System.ComponentModel.Win32Exception(1223); };
                    var norun = Hub.Flow(tmp, null, null);
                    T("installer start fails : not ok, thai error", !norun.Ok && norun.Error == Hub.ErrGen);
                    Hub.Runner = p => { ran.Add(p); return true; };
                    // sha mismatch -> hard thai error, NOT ran, file removed
                    ran.Clear();
                    // Serves a manifest signed over a hash the downloaded bytes cannot match. Flow
                    // must refuse, skip the runner and delete the downloaded .exe.
                    h.LatestJson = Signed("1.0.13", h.Base + "/dl/LazyTrader_MT5_Setup_v1.0.13.exe", new string('0', 64), h.Key);
                    var bad = Hub.Flow(tmp, null, null);
                    T("bad sha : not ok", !bad.Ok);
                    T("bad sha : thai error mentions SHA256", bad.Error != null && bad.Error.Contains("SHA256") && bad.Error.Contains("ไม่"));
                    T("bad sha : never ran", ran.Count == 0);
                    T("bad sha : file removed", Directory.GetFiles(tmp, "*.exe").Length == 0);
                    // hub down for latest -> hard error state
                    h.LatestJson = null;
                    // Prefixing the path makes the stub answer 404 for the manifest request.
                    Hub.Base = h.Base + "/nothere";
                    var down = Hub.Flow(tmp, null, null);
                    T("hub 404 : error state", !down.Ok && down.Error != null && down.Error.Length > 0);
                    try { Directory.Delete(tmp, true); } catch { }
                }
                // Nothing answers on port 1, so the connection fails outright. Flow must return a
                // server error with Retry set.
                Hub.Base = "http://127.0.0.1:1"; // nothing listening
                var dead = Hub.Flow(Path.GetTempPath(), null, null);
                T("hub down : error", !dead.Ok && dead.Error != null && dead.Error.Contains("เซิร์ฟเวอร์") && dead.Retry);
                Hub.Base = save;
                // ---- UI construction ----
                Hub.PubKey = savedPub; // real UI: real key only, no self-test door
                var lf = new LoaderForm(); lf.CreateControl();
                T("ui step1 has gmail button", lf.FindText("ล็อกอินด้วย Gmail"));
                T("ui step1 has web + line links", lf.FindText("เว็บไซต์ LazyTrader") && lf.FindText("LINE OA"));
                T("ui step2 shows items", lf.FindText("ตัวติดตั้ง MT5 + EA") && lf.FindText("ตัวติดตั้งออปติไมซ์"));
                T("ui step3 open button", lf.FindText("เปิดตัวติดตั้ง"));
                T("ui width 420", lf.ClientSize.Width == 420);
                // Switching the form into its error state must add the retry button.
                lf.ShowError("x");
                T("ui error has retry", lf.FindText("ลองใหม่"));
                // v1331fix: loader has NO prices/purchase/assets/referral/profit
                T("v1331fix ui no ราคา/ซื้อ/คอร์ส/IB/กำไร", !lf.FindText("ราคา") && !lf.FindText("ซื้อ") && !lf.FindText("คอร์ส") && !lf.FindText("IB") && !lf.FindText("กำไร") && lf.FindText("ปลดล็อก"));
                lf.Dispose();
                string shots = Path.Combine(Path.GetTempPath(), "lt_loader_shots_" + Guid.NewGuid().ToString("N"));
                bool shotsOk = LoaderForm.Shots(shots) == 0;
                // Shots must produce exactly the files loader_step1.png through loader_step4.png.
                for (int n = 1; n <= 4; n++) shotsOk &= File.Exists(Path.Combine(shots, "loader_step" + n + ".png"));
                T("shots : loader_step1..4.png", shotsOk);
                try { Directory.Delete(shots, true); } catch { }
            } catch (Exception ex) { T("unhandled " + ex.Message, false); }
        } finally { Hub.Base = save; Hub.Runner = saveR; Hub.PubKey = savedPub; }
        // For example, 3 failures out of 60 checks writes "FAIL 3 / 60" and returns exit code 1.
        sb.AppendLine(fail == 0 ? "ALL PASS " + total : "FAIL " + fail + " / " + total);
        // UTF8Encoding(true) writes a byte-order mark, so the Thai text is read back correctly.
        File.WriteAllText(outFile, sb.ToString(), new UTF8Encoding(true));
        return fail == 0 ? 0 : 1;
    }

    class FakeHub : IDisposable {
        public HttpListener L; public string Base; public byte[] Exe; public string Sha;
        public string LatestJson; public int Registers; public int Downloads;
        public RSACryptoServiceProvider Key;
        Thread th;
        public FakeHub() {
            // The random suffix gives each instance different bytes, and therefore a different
            // Sha.
            Exe = Encoding.ASCII.GetBytes("MZ dummy installer " + Guid.NewGuid().ToString("N"));
            Sha = Hub.Sha256Bytes(Exe);
            // Random.Next(1000) yields 0–999, so the port lies in 47000–47999.
            int port = 47000 + new Random().Next(1000);
            Base = "http://127.0.0.1:" + port;
            L = new HttpListener(); L.Prefixes.Add(Base + "/"); L.Start();
            Key = Tests.TestKey; // signs every manifest this fake hub serves
            // By default the stub serves a manifest whose signature and sha both match Exe.
            LatestJson = Tests.Signed("1.0.13", Base + "/dl/LazyTrader_MT5_Setup_v1.0.13.exe", Sha, Key);
            th = new Thread(Loop); th.IsBackground = true; th.Start();
        }
        void Loop() {
            // GetContext blocks until a request arrives. Once Dispose stops the listener it
            // throws, and the loop exits.
            while (L.IsListening) {
                HttpListenerContext c;
                try { c = L.GetContext(); } catch { break; }
                try {
                    string p = c.Request.Url.AbsolutePath;
                    c.Response.StatusCode = 200;
                    byte[] b;
                    if (p == "/loader/latest") {
                        b = Encoding.UTF8.GetBytes(LatestJson);
                    } else if (p == "/api/pc/register" && c.Request.HttpMethod == "POST") {
                        Registers++;
                        string body = new System.IO.StreamReader(c.Request.InputStream).ReadToEnd();
                        b = Encoding.UTF8.GetBytes(body.Contains("pc_name") ? "{\"pc_id\":\"pc_1\",\"pc_token\":\"tok_1\"}" : "{\"error\":\"bad\"}");
                        if (!body.Contains("pc_name")) c.Response.StatusCode = 400;
                    } else if (p.StartsWith("/dl/")) {
                        Downloads++;
                        b = Exe;
                    } else { c.Response.StatusCode = 404; b = new byte[0]; }
                    // Content-Length is set before the body is written, then Close sends the
                    // response.
                    c.Response.ContentLength64 = b.Length;
                    c.Response.OutputStream.Write(b, 0, b.Length);
                    c.Response.Close();
                } catch { }
            }
        }
        public void Dispose() { try { L.Stop(); L.Close(); } catch { } }
    }
}
