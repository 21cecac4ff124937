/*
 * Runs a small installer loader: the window walks through a sign-in screen, an item list, a
 * download screen and an error screen, and the static Hub class does the real work. StartDownload
 * sends Hub.Flow to a thread-pool thread, which fetches the latest-release JSON from Base, checks
 * its RSA signature, streams the installer into the temp folder, compares its SHA256 and hands the
 * path to Runner. Progress and status reach the window only through BeginInvoke. Base, PubKey and
 * Runner are writable statics, so the whole flow can run without the window or with another host,
 * key or launcher. UiFonts loads embedded fonts once for every control, and Shots draws each
 * screen to a PNG.
 */
using System;
using System.Drawing.Text;
using System.Security.Cryptography;
using System.Text;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Net;
using System.Runtime.InteropServices;
using System.Diagnostics;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;

/// <summary>lt-loader + www วงจรทั้งหมด ไม่พึ่ง Desktop เพื่อเทสได้เองใน CI.</summary>
internal static class Hub
{
    /// <summary>
    /// Default host; Flow appends "/loader/latest" to Base, which starts as this value.
    /// </summary>
    public const string HubDefault = "https://api.loader.example";
    /// <summary>
    /// Sent in the User-Agent of every request made by Req.
    /// </summary>
    public const string LoaderVer  = "1.0.13.1";
    public const string WebUrl     = "https://site.loader.example";
    public const string LineUrl    = "https://line.me/R/ti/p/@example_oa";
    /// <summary>
    /// User-facing messages. Flow puts exactly one of them into Result.Error, and only ErrNet comes
    /// with Retry set.
    /// </summary>
    public const string ErrGen  = "เกิดข้อผิดพลาดบางอย่าง กรุณาลองใหม่อีกครั้ง หรือติดต่อทีมงาน AI Agent";
    public const string ErrNet  = "ติดต่อเซิร์ฟเวอร์ไม่ได้ กรุณาตรวจอินเทอร์เน็ตแล้วกดลองใหม่";
    public const string ErrSha  = "ไฟล์ที่ดาวน์โหลดไม่ตรงกับต้นฉบับ (SHA256 ไม่ตรง) หยุดเพื่อความปลอดภัย ไม่เปิดไฟล์นี้";
    public const string ErrJson = "ข้อมูลจากเซิร์ฟเวอร์อ่านไม่ได้ กรุณาลองใหม่ภายหลัง";
    public const string ErrSig  = "ลายเซ็นของไฟล์ไม่ถูกต้อง ( อาจถูกปลอมแปลง ) หยุดเพื่อความปลอดภัย ไม่เปิดไฟล์นี้ กรุณาติดต่อทีมงาน";

    /// <summary>
    /// Writable, so a run can target another server without changing the endpoint path built in
    /// Flow.
    /// </summary>
    public static string Base = HubDefault;

    /// <summary>
    /// Filled by ParseLatest. Sig may be null after parsing, but VerifySig then returns false.
    /// </summary>
    public class Latest { public string Version, Url, Sha256, Sig; }

    /// <summary>pubkey RSA 3072 ของ publisher</summary>
    public const string PubKeyXml = "<RSAKeyValue><Modulus>4BH3MNypmdXnu/M8XyJA7roMnyQzb7ykYRkBeXDkWyvR9KDKRST7LqiQyP6LIUNYukV6OYuNeIYClFPIk2UOWuvOJi8zVLmruOZiJ/VW4k6zd5oRp3A9Qd+Yl92+faaJV4FGb5PngzQ9AQyRQwxpMoVi69Wfzg8hsGINPtLZWIGEvQC7a6Uzxum9OozjfH3v0D921fvFO9FxhCmEA65/ZGnWQf9qVzh0tweQ5ae32y+aGD6K0Cts8+S7e6iXINgf0MLFPd1C0yVkas4/7h3zREW/fjl8mBbIsf06Iuwqzvjf+kfAIo/vAkLKJGcyzEIE6+ZsZiBs3bKSMcQ7AkEOL/0ASF2HIC0KKyrnU6XnqSXvebwTD1fNm2cxgBB8gfHazG7I79u89k0na+u9K0UJpRHvqs4VJ1HvvCsLsoWQeuXAgVuRm9Pa7rv2SsfPE4Tjr6Jao/VdP2VE0RbfQ2diiajPgu2QT7TIZ2pmcCpWedd0z6jokWNs7rswkY4MFizJ</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";
    /// <summary>
    /// VerifySig reads this field rather than the constant, so the key can be swapped at runtime.
    /// </summary>
    public static string PubKey = PubKeyXml;

    /// <summary>ข้อความเดียวกับ signer ถ้า server สับเอง ลายทางนี้ล้มทันที</summary>
    public static string SigMessage(Latest l) =>
        "LT-LOADER-v1\n" + l.Version + "\n" + l.Url + "\n" + (l.Sha256 ?? "").Trim().ToLowerInvariant();

    /// <summary>
    /// Returns false instead of throwing on a null record, a missing signature, bad Base64 or an
    /// unreadable key XML. Otherwise it checks a PKCS#1 SHA-256 signature over the UTF-8 bytes of
    /// SigMessage, so changing version, url or sha256 breaks the check.
    /// </summary>
    public static bool VerifySig(Latest l)
    {
        if (l == null || string.IsNullOrEmpty(l.Sig)) return false;
        try
        {
            byte[] sig = Convert.FromBase64String(l.Sig.Trim());
            using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider())
            {
                // Keeps the imported public key out of any persisted key container.
                rsa.PersistKeyInCsp = false;
                rsa.FromXmlString(PubKey);
                // The hash inside SigMessage is trimmed and lowercased, so " ABC " and "abc" yield
                // the same signed text.
                return rsa.VerifyData(Encoding.UTF8.GetBytes(SigMessage(l)), "SHA256", sig);
            }
        }
        catch { return false; }
    }

    /// <summary>
    /// Runs before first use of any Hub member. If setting TLS 1.2 plus 1.3 throws, it falls back
    /// to TLS 1.2 alone.
    /// </summary>
    static Hub() { try { ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12 | SecurityProtocolType.Tls13; } catch { ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12; } }

    /// <summary>
    /// Pulls the first "key": "string" pair anywhere in the text, nested objects included, without
    /// real JSON parsing. Numbers, booleans and missing keys give null.
    /// </summary>
    public static string J(string json, string key)
    {
        if (json == null) return null;
        // The value group accepts any non-quote, non-backslash character or any escaped pair, so
        // "a\"b" matches whole and Regex.Unescape turns it into a"b.
        Match m = Regex.Match(json, "\"" + Regex.Escape(key) + "\"\\s*:\\s*\"((?:[^\"\\\\]|\\\\.)*)\"");
        return m.Success ? Regex.Unescape(m.Groups[1].Value) : null;
    }

    /// <summary>
    /// Requires version, url and sha256. A missing field throws a plain Exception, which Flow's
    /// outer handler turns into ErrGen with no retry.
    /// </summary>
    public static Latest ParseLatest(string json)
    {
        Latest l = new Latest { Version = J(json, "version"), Url = J(json, "url"), Sha256 = J(json, "sha256"), Sig = J(json, "sig") };
        if (l.Version == null || l.Url == null || l.Sha256 == null) throw new Exception(ErrJson);
        if (!l.Url.StartsWith("http://") && !l.Url.StartsWith("https://")) throw new Exception(ErrJson + " (url)");
        return l;
    }

    /// <summary>
    /// Lowercase hex, the same form SigMessage uses for the signed hash.
    /// </summary>
    public static string Sha256Bytes(byte[] d)
    { using (SHA256 s = SHA256.Create()) return Hex(s.ComputeHash(d)); }

    public static string Sha256File(string p)
    { using (SHA256 s = SHA256.Create())
      using (FileStream f = File.OpenRead(p)) return Hex(s.ComputeHash(f)); }

    /// <summary>
    /// Two lowercase hex digits per byte, so a 32-byte SHA-256 becomes 64 characters.
    /// </summary>
    static string Hex(byte[] h) { StringBuilder sb = new StringBuilder(); foreach (byte b in h) sb.Append(b.ToString("x2")); return sb.ToString(); }

    static HttpWebRequest Req(string url, string method)
    {
        HttpWebRequest r = (HttpWebRequest)WebRequest.Create(url);
        // Downloads raise the timeout to 60 seconds after this; every other call keeps 20 seconds.
        r.Method = method; r.Timeout = 20000; r.UserAgent = "GarmeRa-Loader/" + LoaderVer;
        return r;
    }

    /// <summary>
    /// GetResponse throws WebException on error statuses, timeouts and connection failures, and
    /// Flow treats all of these as retryable.
    /// </summary>
    public static string Get(string url)
    {
        using (WebResponse resp = Req(url, "GET").GetResponse())
        using (StreamReader sr = new StreamReader(resp.GetResponseStream(), Encoding.UTF8)) return sr.ReadToEnd();
    }

    public class Reg { public string PcId, PcToken; }

    /// <summary>
    /// ContentLength is the UTF-8 byte count, not the character count: a Thai character takes three
    /// bytes, so a 10-character Thai body sends 30 bytes.
    /// </summary>
    public static string Post(string url, string json)
    {
        HttpWebRequest r = Req(url, "POST");
        r.ContentType = "application/json";
        byte[] b = Encoding.UTF8.GetBytes(json);
        r.ContentLength = b.Length;
        using (Stream s = r.GetRequestStream()) s.Write(b, 0, b.Length);
        using (WebResponse resp = r.GetResponse())
        using (StreamReader sr = new StreamReader(resp.GetResponseStream(), Encoding.UTF8)) return sr.ReadToEnd();
    }

    /// <summary>
    /// Backslashes are doubled before quotes are escaped, so the backslash added for a quote is not
    /// doubled again: a"b\ becomes a\"b\\.
    /// </summary>
    static string Esc(string s) { return (s ?? "").Replace("\\", "\\\\").Replace("\"", "\\\""); }

    /// <summary>stream ไฟล์ + progress %.</summary>
    public static void Download(string url, string dest, Action<int> prog)
    {
        HttpWebRequest r = Req(url, "GET"); r.Timeout = 60000;
        using (WebResponse resp = r.GetResponse())
        using (Stream src = resp.GetResponseStream())
        using (FileStream fs = File.Create(dest))
        {
            // ContentLength is -1 when the server sends no length, and progress then stays at 0
            // until the closing 100. last starts at -1 so the first chunk always reports.
            long total = resp.ContentLength, got = 0; byte[] buf = new byte[65536]; int n, last = -1;
            while ((n = src.Read(buf, 0, buf.Length)) > 0)
            {
                fs.Write(buf, 0, n); got += n;
                // Multiplication is done in long, so large files do not overflow. Example: 65,536
                // of 2,000,000 bytes gives 6,553,600 / 2,000,000 = 3 percent.
                int p = total > 0 ? (int)(got * 100 / total) : 0;
                // Reports only when the whole percent changes, so a file read in many chunks does
                // not flood the window with updates.
                if (p != last) { if (prog != null) prog(p); last = p; }
            }
            // Makes sure the bar ends at 100 when the length was unknown.
            if (prog != null && last != 100) prog(100);
        }
    }

    /// <summary>กางเต็ม flow: latest ยืนยันลาย download เทียบ sha256 รันตัวติดตั้ง รันเอง = test ก่อน ship.</summary>
    public static Result Flow(string dir, Action<int> prog, Action<string> status)
    {
        // Never throws; every outcome comes back in Result. Ok is set only after the signature,
        // download and hash all pass and Runner returns.
        Result res = new Result();
        string dest = null;
        try
        {
            if (status != null) status("กำลังตรวจเวอร์ชันล่าสุด...");
            Latest l;
            // Only WebException is caught here; parse failures fall through to the outer handler.
            try { l = ParseLatest(Get(Base + "/loader/latest")); }
            catch (WebException) { res.Error = ErrNet; res.Retry = true; return res; }
            // The signature is checked before anything is downloaded, so an unsigned URL is never
            // fetched.
            if (!VerifySig(l)) { res.Error = ErrSig; return res; }
            res.Version = l.Version;
            string file = Path.GetFileName(new Uri(l.Url).AbsolutePath);
            if (string.IsNullOrEmpty(file) || !file.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
                file = "GarmeRa_MT5_Setup_v" + l.Version + ".exe";
            dest = Path.Combine(dir, file);
            if (status != null) status("กำลังดาวน์โหลดตัวติดตั้ง v" + l.Version + "...");
            // A partial file left by a network failure is deleted so it cannot be opened later.
            try { Download(l.Url, dest, prog); }
            catch (WebException) { res.Error = ErrNet; res.Retry = true; TryDel(dest); return res; }
            if (status != null) status("กำลังตรวจสอบไฟล์...");
            // Hashes the whole written file and compares it case-insensitively with the trimmed,
            // signed hash. On a mismatch the file is deleted and no retry is offered.
            if (!string.Equals(Sha256File(dest), l.Sha256.Trim(), StringComparison.OrdinalIgnoreCase))
            { res.Error = ErrSha; TryDel(dest); return res; }
            // The return value of Runner is ignored. If Runner throws, the outer handler deletes
            // the verified file.
            Runner(dest);
            res.Path = dest; res.Ok = true;
            return res;
        }
        catch (Exception ex) { res.Error = ex is WebException ? ErrNet : ErrGen; res.Retry = ex is WebException; TryDel(dest); return res; }
    }

    /// <summary>
    /// Accepts null and swallows delete failures, so cleanup never masks the first error.
    /// </summary>
    static void TryDel(string f) { try { if (f != null && File.Exists(f)) File.Delete(f); } catch { } }

    public class Result { public bool Ok, Retry; public string Error, Path, Version; }

    /// <summary>
    /// Swappable launcher, also used by the window's open button. Replacing it lets Flow run end to
    /// end without starting a process.
    /// </summary>
    public static Func<string, bool> Runner = p => { Process.Start(p); return true; };
}

internal static class UiFonts
{
    /// <summary>
    /// Holds the embedded fonts for the life of the process, and every Font built by Get draws from
    /// it.
    /// </summary>
    static readonly PrivateFontCollection pfc = new PrivateFontCollection();

    [DllImport("gdi32.dll", CharSet = CharSet.Unicode)]
    static extern IntPtr AddFontMemResourceEx(IntPtr pbFont, uint cbFont, IntPtr pdv, ref uint pcFonts);

    /// <summary>
    /// Each manifest resource whose name starts with "fonts/" is copied into unmanaged memory. It
    /// is added both to the private collection for Font objects and to GDI for the process. Any
    /// failure is swallowed, and Get then uses the named system fallback.
    /// </summary>
    static UiFonts()
    {
        try
        {
            Assembly asm = Assembly.GetExecutingAssembly();
            foreach (var nm in asm.GetManifestResourceNames())
            {
                if (!nm.StartsWith("fonts/")) continue;
                byte[] d;
                using (var s = asm.GetManifestResourceStream(nm)) using (var m = new MemoryStream()) { s.CopyTo(m); d = m.ToArray(); }
                IntPtr p = Marshal.AllocCoTaskMem(d.Length);
                Marshal.Copy(d, 0, p, d.Length);
                pfc.AddMemoryFont(p, d.Length);
                uint n = 0; AddFontMemResourceEx(p, (uint)d.Length, IntPtr.Zero, ref n);
            }
        }
        catch { }
    }

    /// <summary>
    /// Finds the embedded family by exact name. If the asked style is missing it uses Regular, so
    /// Body(11, Bold) over a font with no bold gives regular weight. With no match at all it builds
    /// the fallback family.
    /// </summary>
    static Font Get(string fam, float size, FontStyle st, string fb)
    {
        foreach (FontFamily ff in pfc.Families)
            if (ff.Name == fam) { try { return new Font(ff, size, ff.IsStyleAvailable(st) ? st : FontStyle.Regular); } catch { } }
        return new Font(fb, size, st);
    }

    /// <summary>โลโก้ + ตัวไทย ฝังในไฟล์เดียว คอมพิวเตอร์เครื่องไหนก็เห็นแม้ไม่มีฟอนต์นั้น</summary>
    public static Font Marker(float s) { return Get("Permanent Marker", s, FontStyle.Regular, "Segoe UI"); }
    /// <summary>
    /// Sarabun is asked for by name, with Tahoma as the system fallback.
    /// </summary>
    public static Font Body(float s, FontStyle st = FontStyle.Regular) { return Get("Sarabun", s, st, "Tahoma"); }
}

internal class LoaderForm : Form
{
    /// <summary>
    /// Shared palette; LogoBox and Chip read Logo and Gold from here.
    /// </summary>
    public static readonly Color Bg = Hex("#161b22"), Bg2 = Hex("#1c2230"), Line = Hex("#30363d"),
        Sub = Hex("#c9d1d9"), Blue = Hex("#1f6feb"), Green = Hex("#2ea043"), Red = Hex("#da3633"),
        Gold = Hex("#e3b341"), Logo = Hex("#FFC83D"), Grey = Hex("#8b949e"), Dark = Hex("#0b0f14");
    static Color Hex(string h) { return ColorTranslator.FromHtml(h); }

    /// <summary>
    /// Exactly one of the four panels is visible at a time, and Show controls which.
    /// </summary>
    Panel p1, p2, p3, pe;
    Label lStatus, lErr, lDone;
    ProgBar prog;
    Button bOpen, bRetry;
    string installerPath;
    /// <summary>
    /// Shown on step 2 when set; otherwise the machine name is shown.
    /// </summary>
    public string UserId = "";

    public LoaderForm()
    {
        Text = "GarmeRa Setup";
        BackColor = Bg;
        ForeColor = Color.White;
        ClientSize = new Size(420, 316);
        FormBorderStyle = FormBorderStyle.FixedSingle;
        MaximizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        AutoScaleMode = AutoScaleMode.None;
        // Set before the panels are built, because Step1 passes this Font to its label.
        Font = UiFonts.Body(11, FontStyle.Regular);          // ตัวล็อคทั้งแอป ภาษาไทย+ละติน อ่านง่าย

        // Step3 and StepErr assign prog, lStatus, lDone, bOpen, lErr and bRetry, so all four must
        // be built before StartDownload, ShowError or Shots use them.
        p1 = Step1(); p2 = Step2(); p3 = Step3(); pe = StepErr();
        Controls.AddRange(new Control[] { p1, p2, p3, pe });
        Show(p1);
    }

    /// <summary>แผ่นแต่ละขั้น: Dock Fill เต็มฟอร์ม ไม่คำนวณพิกัดเอง.</summary>
    Panel NewPanel() { return new Panel { Dock = DockStyle.Fill, BackColor = Bg, Visible = false }; }

    void Show(Panel p)
    {
        // Compares by reference; passing a panel that is not one of the four hides all of them.
        foreach (Panel x in new[] { p1, p2, p3, pe }) x.Visible = (x == p);
    }

    /// <summary>
    /// A left of 18 and a width of 384 centre the label in the 420-pixel client area (18 + 384 +
    /// 18).
    /// </summary>
    Label Lbl(Control host, string t, int y, Color c, Font f, int h)
    {
        Label l = new Label { Text = t, ForeColor = c, Font = f, AutoSize = false, TextAlign = ContentAlignment.MiddleCenter,
                              Left = 18, Width = 384, Top = y, Height = h, BackColor = Color.Transparent };
        host.Controls.Add(l); return l;
    }

    /// <summary>
    /// Height defaults to 36; callers such as Step1 change it afterwards.
    /// </summary>
    Button Btn(Control host, string t, int x, int y, int w, Color back, Color fore, Color border, EventHandler click)
    {
        Button b = new Button { Text = t, Left = x, Top = y, Width = w, Height = 36, FlatStyle = FlatStyle.Flat,
                                BackColor = back, ForeColor = fore, Font = UiFonts.Body(10.5f, FontStyle.Regular), Cursor = Cursors.Hand };
        b.FlatAppearance.BorderColor = border; b.FlatAppearance.BorderSize = 1;
        if (click != null) b.Click += click;
        host.Controls.Add(b); return b;
    }

    void Links(Control host, int y)
    {
        Btn(host, "▶ เว็บไซต์ LazyTrader", 60, y, 180, Color.Transparent, Gold, Gold, (s, a) => Open(Hub.WebUrl));
        Btn(host, "▶ LINE OA", 248, y, 112, Color.Transparent, Gold, Gold, (s, a) => Open(Hub.LineUrl));
    }

    /// <summary>
    /// Hands the URL to the shell's default handler and ignores any failure.
    /// </summary>
    static void Open(string u) { try { Process.Start(u); } catch { } }

    // ===== ขั้น 1: ล็อกอินด้วย Gmail แล้วไป ขั้น 2 =====
    Panel Step1()
    {
        Panel p = NewPanel();
        LogoBox lg = new LogoBox { Left = 18, Top = 26, Width = 384, Height = 44 };
        p.Controls.Add(lg);
        Lbl(p, "ขั้น 1/3 · เข้าสู่ระบบเพื่อดูสิทธิ์ของคุณ", 76, Sub, Font, 28);
        Button b = Btn(p, "   ล็อกอินด้วย Gmail", 100, 122, 220, Color.White, Hex("#1f1f1f"), Hex("#747775"), (s, a) => Login());
        b.Height = 40;
        b.Image = GIcon();                                              // โลโก้ G แบบทาง Google ในปุ่ม
        b.ImageAlign = ContentAlignment.MiddleLeft;
        b.TextImageRelation = TextImageRelation.ImageBeforeText;
        b.Padding = new Padding(10, 0, 0, 0);                           // เว้นโลโก้ไม่ทับตัวอักษร
        Links(p, 186);
        return p;
    }

    /// <summary>
    /// Any number other than 1 to 3 shows the error panel, so GoStep(4) shows pe.
    /// </summary>
    public void GoStep(int n)
    {
        Show(n == 1 ? p1 : (n == 2 ? p2 : (n == 3 ? p3 : pe)));
    }

    public bool FindText(string t)
    {
        return Find(this, t);
    }

    /// <summary>
    /// Searches depth-first through all child controls using case-sensitive Contains. An empty t
    /// matches the first control found.
    /// </summary>
    static bool Find(Control c, string t)
    {
        foreach (Control x in c.Controls) if ((x.Text ?? "").Contains(t) || Find(x, t)) return true;
        return false;
    }

    /// <summary>
    /// Finds the label Step2 named "email". No network call is made here; it fills the label and
    /// moves to step 2.
    /// </summary>
    void Login()
    {
        Control em = p2.Controls["email"];
        if (em != null) em.Text = string.IsNullOrEmpty(UserId) ? "เครื่อง: " + Environment.MachineName : UserId;
        Show(p2);
    }

    /// <summary>
    /// Runs on the UI thread: resets step 3, then runs Flow on a pool thread with the temp folder
    /// as target. Flow's callbacks fire on that worker, so each one marshals back with BeginInvoke.
    /// </summary>
    void StartDownload()
    {
        Show(p3);
        prog.Value = 0; lDone.Visible = false; bOpen.Enabled = false;
        lStatus.Text = "กำลังตรวจเวอร์ชันล่าสุด...";
        ThreadPool.QueueUserWorkItem(delegate
        {
            Hub.Result r = Hub.Flow(Path.GetTempPath(),
                p => BeginInvoke(new Action(() => prog.Value = p)),
                s => BeginInvoke(new Action(() => lStatus.Text = s)));
            // Queued after every progress and status BeginInvoke, so it runs after them on the UI
            // thread.
            BeginInvoke(new Action(() =>
            {
                // A failure switches to the error panel, where retry leads back to step 1.
                if (!r.Ok) { ShowError(r.Error); bRetry.Visible = true; return; }
                installerPath = r.Path;
                prog.Value = 100;
                lStatus.Text = "v" + r.Version + " ตรวจสอบ SHA256 ผ่าน";
                lDone.Visible = true; bOpen.Enabled = true;
            }));
        });
    }

    public void ShowError(string msg)
    {
        lErr.Text = msg;
        Show(pe);
    }

    // โลโก้ G สี่สีแบบ Google วาดเอง ไม่ต้องใช้ไฟล์ภาพ
    static Bitmap GIcon()
    {
        // Draws four coloured arcs in an 18-pixel square. GDI+ angles run clockwise from the
        // positive x-axis, and the blue bar runs from the centre (9,9) to the right edge.
        Bitmap b = new Bitmap(18, 18);
        using (Graphics g = Graphics.FromImage(b))
        {
            g.SmoothingMode = SmoothingMode.AntiAlias;
            Rectangle r = new Rectangle(1, 1, 16, 16);
            using (Pen p = new Pen(Hex("#EA4335"), 3.2f)) g.DrawArc(p, r, 200, 90);
            using (Pen p = new Pen(Hex("#FBBC05"), 3.2f)) g.DrawArc(p, r, 150, 55);
            using (Pen p = new Pen(Hex("#34A853"), 3.2f)) g.DrawArc(p, r, 60, 95);
            using (Pen p = new Pen(Hex("#4285F4"), 3.2f)) { g.DrawArc(p, r, -10, 70); g.DrawLine(p, 9, 9, 16, 9); }
        }
        return b;
    }

    // =================================================================
    //  ขั้น 2: รายการที่คุณโหลดได้ กดดาวน์โหลดแล้วไป ขั้น 3
    // =================================================================
    Panel Step2()
    {
        Panel p = NewPanel();
        Lbl(p, "ขั้น 2/3 · ของที่คุณโหลดได้", 14, Color.White, UiFonts.Body(11, FontStyle.Bold), 26);

        // Static rank text; Name lets other code find the control with Controls["chip"].
        Chip chip = new Chip { Text = "แรงค์ 0 ( ฟรี )", Left = 160, Top = 42, Width = 100, Height = 22 };
        p.Controls.Add(chip); chip.Name = "chip";
        Label em = Lbl(p, "", 66, Sub, UiFonts.Body(9.5f, FontStyle.Regular), 20); em.Name = "email";

        Item item1 = new Item(this, "ตัวติดตั้ง MT5 + EA ( ออโต้ )", "ทุกคนโหลดได้ ข้างในแยกตามแรงค์ของคุณให้เอง", false) { Top = 92 };
        p.Controls.Add(item1);
        item1.Btn1 = Btn(item1, "ดาวน์โหลด", 122, 60, 140, Blue, Color.White, Blue, (s, a) => StartDownload());

        Item item2 = new Item(this, "ตัวติดตั้งออปติไมซ์ ( แยกเดี่ยว )", "ต้องปลดล็อกแรงค์ 3 ( Optimize AI )", true) { Top = 200 };
        p.Controls.Add(item2);
        item2.Btn1 = Btn(item2, "ปลดล็อก",       88, 60, 90,  Blue, Color.White, Blue, (s, a) => Open(Hub.WebUrl));
        item2.Btn2 = Btn(item2, "ดูรายละเอียด", 186, 60, 140, Color.Transparent, Color.White, Grey, (s, a) => Open(Hub.WebUrl));
        return p;
    }

    // =================================================================
    //  ขั้น 3: ดาวน์โหลด ตรวจสอบ แล้วเปิดตัวติดตั้ง
    // =================================================================
    Panel Step3()
    {
        Panel p = NewPanel();
        Lbl(p, "ขั้น 3/3", 18, Color.White, UiFonts.Body(11, FontStyle.Bold), 26);
        prog = new ProgBar { Left = 18, Top = 54, Width = 384, Height = 10 };
        p.Controls.Add(prog);
        lStatus = Lbl(p, "กำลังดาวน์โหลด...", 70, Sub, UiFonts.Body(9.5f, FontStyle.Regular), 22);
        lDone = Lbl(p, "ดาวน์โหลดเสร็จ", 98, Color.White, UiFonts.Body(12f, FontStyle.Regular), 28);
        lDone.Visible = false;
        // Launches the installer again through Runner, using the path stored after a successful
        // Flow.
        bOpen = Btn(p, "เปิดตัวติดตั้ง", 130, 140, 160, Blue, Color.White, Blue, (s, a) => { if (installerPath != null) Hub.Runner(installerPath); });
        bOpen.Enabled = false;
        Links(p, 196);
        return p;
    }

    // =================================================================
    //  ขั้น Error: กล่องข้อความ + ปุ่มลองใหม่
    // =================================================================
    Panel StepErr()
    {
        Panel p = NewPanel();
        Lbl(p, "เกิดข้อผิดพลาด", 18, Color.White, UiFonts.Body(11, FontStyle.Bold), 26);
        ErrBox box = new ErrBox { Left = 18, Top = 54, Width = 384, Height = 74 };
        p.Controls.Add(box);
        // Placed inside the error box with its own left of 6 and width of 372 (6 + 372 + 6 = 384).
        lErr = Lbl(box, "", 6, Color.White, UiFonts.Body(9.5f, FontStyle.Regular), 62);
        lErr.Left = 6; lErr.Width = 372;
        // Retry returns to step 1 and does not start the download directly.
        bRetry = Btn(p, "ลองใหม่", 130, 144, 160, Blue, Color.White, Blue, (s, a) => Show(p1));
        Links(p, 196);
        return p;
    }

    /// <summary>screenshot ทุกขั้น.</summary>
    public static int Shots(string dir)
    {
        // Builds a window off-screen at (-5000, -5000) and calls DoEvents so it lays out and
        // paints. It then draws steps 1 to 4 into loader_step1.png through loader_step4.png,
        // filling step 3 with a finished-download state. Always returns 0.
        Directory.CreateDirectory(dir);
        LoaderForm f = new LoaderForm();
        f.StartPosition = FormStartPosition.Manual;
        f.Location = new Point(-5000, -5000);
        f.Show();
        Application.DoEvents();
        for (int n = 1; n <= 4; n++)
        {
            if (n == 4) f.ShowError(Hub.ErrNet);
            else f.GoStep(n);
            if (n == 3) { f.prog.Value = 100; f.lDone.Visible = true; f.bOpen.Enabled = true; f.lStatus.Text = "v1.0.13 ตรวจสอบ SHA256 ผ่าน"; }
            Application.DoEvents();
            using (Bitmap bmp = new Bitmap(f.Width, f.Height))
            {
                f.DrawToBitmap(bmp, new Rectangle(0, 0, f.Width, f.Height));
                bmp.Save(Path.Combine(dir, "loader_step" + n + ".png"), System.Drawing.Imaging.ImageFormat.Png);
            }
        }
        f.Close();
        return 0;
    }
}

/// <summary>โลโก้ฟอนต์มาร์คเกอร์: Lazy สีทอง + Trader สีขาว.</summary>
internal class LogoBox : Control
{
    protected override void OnPaint(PaintEventArgs e)
    {
        Graphics g = e.Graphics;
        // Needs a parent, because it clears with the parent's colour.
        g.Clear(Parent.BackColor);
        g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;
        using (Font f = UiFonts.Marker(20))
        {
            // Typographic format leaves out extra padding, so "Trader" starts exactly where "Lazy"
            // ends.
            StringFormat sf = StringFormat.GenericTypographic;
            float w1 = g.MeasureString("Lazy", f, PointF.Empty, sf).Width;
            float w2 = g.MeasureString("Trader", f, PointF.Empty, sf).Width;
            // Centres both words together: width 384, w1 60 and w2 90 give x = 117.
            float x = (Width - w1 - w2) / 2f;
            float y = (Height - f.GetHeight(g)) / 2f;
            using (Brush b1 = new SolidBrush(LoaderForm.Logo))
                g.DrawString("Lazy", f, b1, x, y, sf);
            g.DrawString("Trader", f, Brushes.White, x + w1, y, sf);
        }
    }
}

internal class Chip : Control
{
    /// <summary>
    /// Draws a gold pill outline with a corner radius of half the height, then gold text centred
    /// with TextRenderer.
    /// </summary>
    protected override void OnPaint(PaintEventArgs e)
    {
        Graphics g = e.Graphics;
        g.Clear(Parent.BackColor);
        g.SmoothingMode = SmoothingMode.AntiAlias;
        using (Pen pen = new Pen(LoaderForm.Gold))
        using (GraphicsPath gp = Rounded(0, 0, Width - 1, Height - 1, Height / 2))
            g.DrawPath(pen, gp);
        g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;
        using (Font f = UiFonts.Body(8.5f, FontStyle.Regular))
            TextRenderer.DrawText(g, Text, f,
                new Rectangle(0, 0, Width, Height), LoaderForm.Gold,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
    }

    /// <summary>
    /// Adds four quarter arcs of diameter 2r clockwise from top-left; CloseFigure joins them with
    /// straight edges. With r equal to half the height the arcs meet as round ends.
    /// </summary>
    public static GraphicsPath Rounded(int x, int y, int w, int h, int r)
    {
        GraphicsPath p = new GraphicsPath();
        int d = r * 2;
        p.AddArc(x, y, d, d, 180, 90); p.AddArc(x + w - d, y, d, d, 270, 90);
        p.AddArc(x + w - d, y + h - d, d, d, 0, 90); p.AddArc(x, y + h - d, d, d, 90, 90);
        p.CloseFigure(); return p;
    }
}
