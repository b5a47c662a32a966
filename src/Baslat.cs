/*
 * Installs, updates and diagnoses a desktop game and this launcher itself. Main either runs a
 * one-shot helper mode selected by flags (preview render, cache audit, diagnostics dump) and
 * exits, or opens the main window. Manifest fetches a key=value list and checks its RSA signature;
 * OyunGuncelle uses that dictionary for a resumable, SHA-256-checked download that is unpacked
 * into a version-named folder under Surumler. Installed versions are found only by folder name, so
 * SonSurum, Temizle and Tani all derive from Kurulular. KaliciDenetle and PaketDenetle check two
 * cache folders against MD5 values and rewrite their index.txt files, sharing kaliciKilit and
 * keeping signature files so unchanged files are not rehashed. Log, Rapor and the diagnostic
 * helpers write a rotating local log and post JSON reports with user paths masked.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using System.Drawing;
using Microsoft.Win32;

static class Baslat
{
    /// <summary>
    /// SURUM is sent as the User-Agent suffix on every request and as a field in every report.
    /// </summary>
    public const string SURUM = "3.1";
    /// <summary>
    /// Manifest appends "manifest.txt" and "manifest.txt.sig" directly, so this must end with a
    /// slash.
    /// </summary>
    public const string BASE = "https://launcher-host.example/client/guncelleme/";
    /// <summary>
    /// Public RSA key in the XML form read by FromXmlString; Manifest uses it only to verify the
    /// manifest signature, so the server must sign with the matching private key.
    /// </summary>
    const string PUBKEY = "<RSAKeyValue><Modulus>2SUOI9zxOpe+vFCdI/y8BLJj35QP1HDb9di6CQ1Noga7e5A8Et4q+N5RqHW9Pb1f7j6IleW247qCcxfslRwYPU6Kl1P01zCCaM8HD7MslJsnN0jUZmokZvd44jehhtcRRq0x2zzTZii7wrQ8x0zCjKhKzgeX4Iv5ytmDu1SbOegH0EUSa0gE42HPrz1o7WKZwpp/r2c9BxWgB6p5Q5pc+Kr3a9VPXyOuQ9UJGtFLPSKGW7rDCY327/FFUYuM47kY7IOBEBqrX+xRp4cwLoSAw6mtjxOqCJYgxAYvmrjymOqonMS0JksNaOGLxXwiIGkCMqefYNDdUx+T2nXFEfoOCZhAb8mXgL957PZkPKsSgmeGi1oA35BCYZQyauN4fDpW84Py4LOSelnZM6SH5OQ5NSb+ZTRkkloq8u42Mi7xJ+UrMoTA9XbRG8Mui6JxlbzOjRB/rvAFoBNaMbpTq7At6VuSTZTM7IqvkjySPunbUCEFZLiEd06tUszdbps55dyJ</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";
    /// <summary>
    /// Per-user folder holding the launcher copy, its log, the identity file and the audit
    /// signature files.
    /// </summary>
    public static readonly string Root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DradeNex");
    public static readonly string Surumler = Path.Combine(Root, "surumler");
    /// <summary>
    /// Kur copies the running exe here, shortcuts point here, and BaslaticiGuncelle replaces this
    /// file.
    /// </summary>
    public static readonly string KendiYolu = Path.Combine(Root, "DradeNex.exe");
    /// <summary>
    /// The game's cache folder; PaketDenetle audits its index.txt, and Kalici below is a subfolder
    /// of it.
    /// </summary>
    public static readonly string Onbellek = Path.Combine(Path.Combine(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "online.melrilor.client"), "Local Store"), "harita");
    /// <summary>
    /// Log moves this file to a ".1" copy at 512 KB, and LogSonu reads both files.
    /// </summary>
    public static readonly string LogYolu = Path.Combine(Root, "baslatici.log");
    /// <summary>
    /// Serialises Log and LogSonu inside this process only; another launcher process is not
    /// excluded.
    /// </summary>
    static readonly object logKilit = new object();
    /// <summary>
    /// OyunLogSonu reads this with sharing flags because the game may still have it open.
    /// </summary>
    public static readonly string OyunLogYolu = Path.Combine(Path.Combine(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "online.melrilor.client"), "Local Store"), "melrilor-shell.log");
    public static readonly string Kalici = Path.Combine(Onbellek, "kalici");
    /// <summary>
    /// Signature cache for the Kalici audit, one "name TAB size TAB ticks" line per verified file.
    /// </summary>
    public static readonly string KaliciDenetimYolu = Path.Combine(Root, "kalici-denetim.txt");

    /// <summary>
    /// Matches names ending in "_" plus eight lowercase hex digits and an extension, e.g.
    /// "tile_1a2b3c4d.png"; the captured group is compared with a slice of the file's MD5.
    /// </summary>
    static readonly Regex KaliciAd = new Regex(@"_([0-9a-f]{8})\.[a-z0-9]+$");
    /// <summary>
    /// Matches partial writes whose name ends in ".yaz" followed by digits, e.g. "a.png.yaz3";
    /// KaliciDenetle deletes these as soon as it sees them.
    /// </summary>
    static readonly Regex KaliciGecici = new Regex(@"\.yaz[0-9]+$");

    /// <summary>
    /// Keeps KaliciDenetle and PaketDenetle from overlapping in this process, because both rewrite
    /// index and signature files.
    /// </summary>
    static readonly object kaliciKilit = new object();
    /// <summary>
    /// Set in UTC only when the no-argument KaliciDenetle finishes.
    /// </summary>
    public static DateTime SonKaliciDenetim = DateTime.MinValue;
    /// <summary>
    /// Onizle turns off Log, Rapor and the audits; YenidenBasladi only records that "--yeni" was
    /// passed.
    /// </summary>
    public static bool Onizle, YenidenBasladi;

    public static readonly string PaketDenetimYolu = Path.Combine(Root, "paket-denetim.txt");

    /// <summary>
    /// Used only by Tani to report physical memory.
    /// </summary>
    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Auto)]
    [return: MarshalAs(UnmanagedType.Bool)]
    static extern bool GlobalMemoryStatusEx([In, Out] MEMORYSTATUSEX m);
    /// <summary>
    /// The layout matches the native struct; dwLength must hold the struct size before the call,
    /// which the field initialiser provides.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
    class MEMORYSTATUSEX {
        public uint dwLength = (uint)Marshal.SizeOf(typeof(MEMORYSTATUSEX));
        public uint dwMemoryLoad;
        public ulong ullTotalPhys, ullAvailPhys, ullTotalPageFile, ullAvailPageFile, ullTotalVirtual, ullAvailVirtual, ullAvailExtendedVirtual;
    }

    /// <summary>
    /// WinForms and the COM shell object used by Kisayol both need a single-threaded apartment.
    /// </summary>
    [STAThread]
    static void Main(string[] args)
    {
        // If the runtime rejects TLS 1.3, fall back to TLS 1.2 alone.
        try { ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12 | SecurityProtocolType.Tls13; }
        catch { ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12; }
        // Raises the per-host connection limit to eight, and turning off Expect100Continue sends
        // POST bodies without waiting for an interim reply.
        ServicePointManager.DefaultConnectionLimit = 8;
        ServicePointManager.Expect100Continue = false;
        // resim, hazir and ayarlar are used only by the preview render further down.
        string resim = null; bool hazir = false, ayarlar = false;
        // Flags may appear in any order; a flag that needs a value but has none fails its length
        // guard, falls through and is ignored.
        for (int i = 0; i < args.Length; i++)
        {
            if (args[i] == "--onizle") Onizle = true;
            else if (args[i] == "--yeni") YenidenBasladi = true;
            else if (args[i] == "--resim" && i + 1 < args.Length) resim = args[++i];
            else if (args[i] == "--hazir") hazir = true;
            else if (args[i] == "--ayarlar") ayarlar = true;
            else if (args[i] == "--avresim" && i + 1 < args.Length)
            {
                // Visual styles are set here as well because this branch returns before the normal
                // setup below.
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                // The second value is optional and is passed as null when absent.
                AvYardim.Resim(args[++i], i + 1 < args.Length ? args[++i] : null);
                return;
            }
            else if (args[i] == "--kalici-denetle" && i + 3 < args.Length)
            {
                string dir = args[++i];
                string onbellekDosyasi = args[++i];
                KaliciSonuc s = KaliciDenetle(dir, onbellekDosyasi);
                // The package audit runs on the parent of the given folder, e.g.
                // "C:\x\harita\kalici\" trims to "C:\x\harita\kalici" and then yields
                // "C:\x\harita". It uses the signature path with ".paket" appended, just as Kalici
                // sits inside Onbellek.
                PaketDenetle(Path.GetDirectoryName(Path.GetFullPath(dir).TrimEnd(Path.DirectorySeparatorChar)), onbellekDosyasi + ".paket", s);
                // Writes both audits' counts as UTF-8 text; this path skips the Onizle and
                // open-game checks of the no-argument overload.
                File.WriteAllText(args[++i], s.ToString(), Encoding.UTF8);
                return;
            }
            else if (args[i] == "--tani" && i + 1 < args.Length)
            {
                // Diagnostics dump: system summary, the last 15 game-log lines, then seven days of
                // matching event-log entries, separated by blank lines.
                File.WriteAllText(args[++i], Tani() + "\n\n" + OyunLogSonu(15) + "\n\n" + OlayKaydi(DateTime.Now.AddDays(-7)), Encoding.UTF8);
                return;
            }
        }
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        // CatchException sends UI-thread exceptions to ThreadException, and the AppDomain handler
        // covers other threads; both end in Cokme, which exits.
        Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
        Application.ThreadException += delegate(object o, ThreadExceptionEventArgs e) { Cokme(e.Exception); };
        AppDomain.CurrentDomain.UnhandledException += delegate(object o, UnhandledExceptionEventArgs e) { Cokme(e.ExceptionObject as Exception); };
        AnaPencere f = new AnaPencere();
        // Preview needs both --resim and --onizle: the window is drawn into a 1024x683 bitmap and
        // saved as PNG without starting the message loop.
        if (resim != null && Onizle) { f.OnizleDurum(); f.OnizleSecenek(hazir, ayarlar); using (Bitmap b = new Bitmap(1024, 683)) { f.Ciz(Graphics.FromImage(b)); b.Save(resim, System.Drawing.Imaging.ImageFormat.Png); } return; }
        Application.Run(f);
    }

    public static void Log(string s)
    {
        // Preview runs write no log.
        if (Onizle) return;
        lock (logKilit)
        {
            try {
                // The folder is created on every call, so logging works even before Kur has run.
                Directory.CreateDirectory(Root);
                FileInfo dosya = new FileInfo(LogYolu);
                // Once the file passes 512 KB it becomes ".1", replacing any older backup, so this
                // code keeps at most two log files.
                if (dosya.Exists && dosya.Length > 512 * 1024) {
                    string yedek = LogYolu + ".1";
                    if (File.Exists(yedek)) File.Delete(yedek);
                    File.Move(LogYolu, yedek);
                }
                File.AppendAllText(LogYolu, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + s + Environment.NewLine);
            } catch { }
        }
    }

    static void Cokme(Exception e)
    {
        // The stack trace is flattened to one line with " | " separators, so a crash fits on one
        // log line and in one report field.
        string t = e == null ? "?" : e.GetType().Name + ": " + e.Message + " @ " + (e.StackTrace ?? "").Replace("\r", "").Replace("\n", " | ");
        Log("COKME " + t);
        // bekle is true, so the report thread gets up to 9 s before the Exit below ends the
        // process.
        Rapor("cokme", true, "hata", t);
        try { MessageBox.Show("Başlatıcıda beklenmeyen bir hata oldu. Tekrar açmayı dene.\n\n" + (e == null ? "" : e.Message), "DradeNex", MessageBoxButtons.OK, MessageBoxIcon.Error); } catch { }
        // Exits with code 1 after the message, so any exception reaching here ends the launcher.
        Environment.Exit(1);
    }

    /// <summary>
    /// Holds the id after the first Kimlik call for the rest of the process.
    /// </summary>
    static string kimlik;

    /// <summary>
    /// Returns a random 32-hex-digit id stored in Root so every report from one install carries the
    /// same value. A malformed stored value is replaced. If any file step fails, the id becomes "0"
    /// for the rest of the run, even after a Guid was generated.
    /// </summary>
    public static string Kimlik()
    {
        if (kimlik != null) return kimlik;
        string dosya = Path.Combine(Root, "baslatici-kimlik.txt");
        try
        {
            // Only an exact lowercase 32-hex-digit string is accepted, which is the Guid "N"
            // format written below.
            if (File.Exists(dosya)) { string s = File.ReadAllText(dosya).Trim(); if (Regex.IsMatch(s, "^[0-9a-f]{32}$")) return kimlik = s; }
            kimlik = Guid.NewGuid().ToString("N");
            Directory.CreateDirectory(Root);
            File.WriteAllText(dosya, kimlik);
        }
        catch { kimlik = "0"; }
        return kimlik;
    }

    public static string Temiz(string s)
    {
        if (s == null) return "";
        try {
            string ev = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            // The length check skips a profile path as short as a drive root, whose replacement
            // would mask every path.
            if (ev.Length > 3) s = s.Replace(ev, "%USERPROFILE%");
            // string.Replace is case-sensitive, so occurrences of the name in other casing stay
            // unchanged.
            s = s.Replace(Environment.UserName, "%USER%");
        } catch { }
        return s;
    }

    static string Json(string s)
    {
        StringBuilder b = new StringBuilder("\"");
        foreach (char c in s)
        {
            if (c == '"' || c == '\\') b.Append('\\').Append(c);
            else if (c < 32) b.Append("\\u").Append(((int)c).ToString("x4"));
            else b.Append(c);
        }
        return b.Append('"').ToString();
    }

    /// <summary>
    /// Posts one JSON object with fixed fields (event, id, launcher and game versions, Windows)
    /// plus name/value pairs from alanlar; an unpaired last name is ignored. With bekle false the
    /// call returns at once, so the result is normally false. It is true only when the server
    /// answered below 300 within the wait.
    /// </summary>
    public static bool Rapor(string olay, bool bekle, params string[] alanlar)
    {
        if (Onizle) return false;
        StringBuilder j = new StringBuilder("{");
        j.Append("\"olay\":").Append(Json(olay));
        j.Append(",\"kimlik\":").Append(Json(Kimlik()));
        j.Append(",\"baslatici\":").Append(Json(SURUM));
        // Sends an empty string when no game version is installed.
        j.Append(",\"oyun\":").Append(Json(SonSurum() ?? ""));
        j.Append(",\"windows\":").Append(Json(WinSurum()));
        for (int i = 0; i + 1 < alanlar.Length; i += 2)
        {
            string d = Temiz(alanlar[i + 1] ?? "");
            // Keeps the last 7000 characters, so long log excerpts keep their newest part.
            if (d.Length > 7000) d = d.Substring(d.Length - 7000);
            j.Append(',').Append(Json(alanlar[i])).Append(':').Append(Json(d));
        }
        byte[] ham = Encoding.UTF8.GetBytes(j.Append('}').ToString());
        bool tamam = false;
        // The post runs on its own thread so the caller can cap the total wait with Join, apart
        // from the request timeouts.
        Thread gonder = new Thread(delegate() {
            try {
                HttpWebRequest istek = (HttpWebRequest)WebRequest.Create("https://launcher-host.example/client-log");
                istek.Method = "POST";
                istek.ContentType = "application/json; charset=utf-8";
                istek.UserAgent = "DradeNex-Baslatici/" + SURUM;
                istek.Timeout = 8000; istek.ReadWriteTimeout = 8000;
                istek.ContentLength = ham.Length;
                using (Stream g = istek.GetRequestStream()) g.Write(ham, 0, ham.Length);
                // Any status below 300 counts as delivered; error statuses arrive as a
                // WebException from GetResponse and leave tamam false.
                using (HttpWebResponse cevap = (HttpWebResponse)istek.GetResponse()) tamam = ((int)cevap.StatusCode) < 300;
            } catch {
                /* rapor sessizce gider, hata bastırılıyor */
            }
        });
        // Reports that are not waited for use a background thread so they never keep the process
        // alive at exit.
        gonder.IsBackground = !bekle;
        gonder.Start();
        // Waits up to 9 s, a little longer than the 8 s request timeout; the thread may still be
        // running after that.
        if (bekle) gonder.Join(9000);
        return tamam;
    }

    /// <summary>
    /// Returns a registry value as text; a missing key, a missing value or an access error all give
    /// "".
    /// </summary>
    static string Reg(string anahtar, string ad)
    {
        try { object v = Registry.GetValue(anahtar, ad, null); return v == null ? "" : v.ToString(); } catch { return ""; }
    }

    /// <summary>
    /// On 64-bit Windows this is the SystemX86 (SysWOW64) folder where 32-bit processes get their
    /// system DLLs; on 32-bit Windows it is System32.
    /// </summary>
    static string Sistem32
    {
        get { return Environment.Is64BitOperatingSystem ? Environment.GetFolderPath(Environment.SpecialFolder.SystemX86) : Environment.SystemDirectory; }
    }

    /// <summary>
    /// Builds e.g. "10.0.19045.3803 x64"; systems without CurrentMajorVersionNumber fall back to
    /// CurrentVersion plus build, e.g. "6.1.7601 x86".
    /// </summary>
    public static string WinSurum()
    {
        const string w = @"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows NT\CurrentVersion";
        string maj = Reg(w, "CurrentMajorVersionNumber"), min = Reg(w, "CurrentMinorVersionNumber"), b = Reg(w, "CurrentBuild"), ubr = Reg(w, "UBR");
        string surum = maj.Length > 0 ? maj + "." + min + "." + b + (ubr.Length > 0 ? "." + ubr : "") : Reg(w, "CurrentVersion") + "." + b;
        return surum + (Environment.Is64BitOperatingSystem ? " x64" : " x86");
    }

    /// <summary>
    /// An exception counts as present, so a path that cannot be checked is never reported as
    /// absent.
    /// </summary>
    static bool Dll(string ad)
    {
        try { return File.Exists(Path.Combine(Sistem32, ad)); } catch { return true; }
    }

    /// <summary>
    /// Each entry is [description, help link or settings URI]; the link is empty for the OS-version
    /// check, and each check adds at most one entry.
    /// </summary>
    public static List<string[]> Eksikler()
    {
        List<string[]> e = new List<string[]>();
        Version v = Environment.OSVersion.Version;
        // Anything below version 6.1 fails, e.g. 6.0 or 5.1.
        if (v.Major < 6 || (v.Major == 6 && v.Minor < 1)) e.Add(new string[] { "Windows sürümü çok eski (en az Windows 7 SP1 gerekir)", "" });
        if (!Dll("ucrtbase.dll")) e.Add(new string[] { "Universal C Runtime (Windows güncellemesi KB2999226)", "https://support.microsoft.com/help/2999226" });
        if (!Dll("vcruntime140.dll")) e.Add(new string[] { "Microsoft Visual C++ 2015-2022 çalışma kitaplığı (x86)", "https://aka.ms/vs/17/release/vc_redist.x86.exe" });
        // A missing Direct2D or DirectWrite DLL produces a single shared entry.
        if (!Dll("d2d1.dll") || !Dll("dwrite.dll")) e.Add(new string[] { "Direct2D / DirectWrite (Windows 7 için Platform Güncellemesi KB2670838)", "https://support.microsoft.com/help/2670838" });
        if (!Dll("d3d9.dll")) e.Add(new string[] { "Direct3D 9", "https://www.microsoft.com/download/details.aspx?id=35" });
        if (!Dll("mfplat.dll")) e.Add(new string[] { "Medya Özellik Paketi (Windows N sürümlerinde yok)", "ms-settings:optionalfeatures" });
        return e;
    }

    /// <summary>
    /// Reads display names from the WMI SecurityCenter2 namespace; "-" means the query listed
    /// nothing and "?" means it failed.
    /// </summary>
    static string Antivirus()
    {
        try
        {
            List<string> a = new List<string>();
            using (System.Management.ManagementObjectSearcher s = new System.Management.ManagementObjectSearcher(@"root\SecurityCenter2", "SELECT displayName FROM AntiVirusProduct"))
                foreach (System.Management.ManagementBaseObject o in s.Get()) a.Add(Convert.ToString(o["displayName"]));
            return a.Count == 0 ? "-" : string.Join(", ", a.ToArray());
        }
        catch { return "?"; }
    }

    /// <summary>Ekran kartı sürücüleri, sürücü sınıfı anahtarından okunur.</summary>
    static string EkranKarti()
    {
        List<string> k = new List<string>();
        try
        {
            using (RegistryKey sinif = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\Class\{4d36e968-e325-11ce-bfc1-08002be10318}"))
            {
                if (sinif != null) foreach (string alt in sinif.GetSubKeyNames())
                {
                    // Only four-character subkeys such as "0000" are adapter instances; other
                    // subkeys are skipped.
                    if (alt.Length != 4) continue;
                    // Each adapter adds "description (version)"; a failure on one subkey does not
                    // stop the others.
                    try { using (RegistryKey a = sinif.OpenSubKey(alt)) { object d = a == null ? null : a.GetValue("DriverDesc"); if (d != null) k.Add(d + " (" + a.GetValue("DriverVersion") + ")"); } } catch { }
                }
            }
        }
        catch { }
        return k.Count == 0 ? "?" : string.Join("; ", k.ToArray());
    }

    /// <summary>
    /// Builds a multi-line plain-text system summary for the diagnostics file: Windows version,
    /// memory, disk, display adapters, screen, antivirus, runtime versions, DLL presence, game
    /// files and the Eksikler result. Each probe that can fail is wrapped on its own, so one
    /// failure drops only its line.
    /// </summary>
    public static string Tani()
    {
        StringBuilder s = new StringBuilder();
        const string w = @"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows NT\CurrentVersion";
        string surum = Reg(w, "DisplayVersion"); if (surum.Length == 0) surum = Reg(w, "ReleaseId");
        string b = Reg(w, "CurrentBuild");
        int bi; string adi = Reg(w, "ProductName");
        // e.g. build 22631 with a ProductName of "Windows 10 Pro" is shown as "Windows 11 Pro".
        if (Int32.TryParse(b, out bi) && bi >= 22000) adi = adi.Replace("Windows 10", "Windows 11"); // sürüm satırı sürüm adına uymuyordu
        s.Append("Windows: ").Append(adi).Append(' ').Append(surum).Append(" (derleme ").Append(b);
        string ubr = Reg(w, "UBR"); if (ubr.Length > 0) s.Append('.').Append(ubr);
        s.Append(", ").Append(Environment.Is64BitOperatingSystem ? "64" : "32").Append(" bit, ").Append(Reg(w, "EditionID")).Append(")\n");
        // Sizes are divided by 2^30, e.g. 8,589,934,592 bytes prints "8.0"; a total below 1 MiB
        // prints "?".
        try { MEMORYSTATUSEX m = new MEMORYSTATUSEX(); if (GlobalMemoryStatusEx(m)) s.Append("Bellek: ").Append(m.ullTotalPhys >= 1048576 ? (m.ullTotalPhys / 1073741824.0).ToString("0.0") : "?").Append(" GB, boş ").Append((m.ullAvailPhys / 1073741824.0).ToString("0.0")).Append(" GB\n"); } catch { }
        // Reports free space on the drive that holds Root.
        try { DriveInfo d = new DriveInfo(Path.GetPathRoot(Root)); s.Append("Disk ").Append(d.Name).Append(" boş: ").Append((d.AvailableFreeSpace / 1073741824.0).ToString("0.0")).Append(" GB\n"); } catch { }
        s.Append("Ekran kartı: ").Append(EkranKarti()).Append('\n');
        // The scale is DpiX*100/96 rounded, e.g. 144 DPI gives 150%.
        try { using (Graphics g = Graphics.FromHwnd(IntPtr.Zero)) s.Append("Ekran: ").Append(Screen.PrimaryScreen.Bounds.Width).Append('x').Append(Screen.PrimaryScreen.Bounds.Height).Append(", ölçek ").Append((int)Math.Round(g.DpiX * 100 / 96)).Append("%\n"); } catch { }
        s.Append("Antivirüs: ").Append(Antivirus()).Append('\n');
        s.Append("VC++ x86: ").Append(Reg(@"HKEY_LOCAL_MACHINE\SOFTWARE\WOW6432Node\Microsoft\VisualStudio\14.0\VC\Runtimes\X86", "Version"));
        s.Append(" · .NET: ").Append(Reg(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\NET Framework Setup\NDP\v4\Full", "Release")).Append('\n');
        // Names the folder that Dll actually checks.
        s.Append("Dosyalar (").Append(Sistem32.EndsWith("SysWOW64", StringComparison.OrdinalIgnoreCase) ? "SysWOW64" : "System32").Append("):");
        string[] dosyalar = { "ucrtbase.dll", "vcruntime140.dll", "msvcp140.dll", "d2d1.dll", "dwrite.dll", "d3d9.dll", "d3d11.dll", "mfplat.dll" };
        // Each DLL appears as its name without ".dll" followed by "+" or "-YOK", e.g. " d3d9+".
        foreach (string d in dosyalar) s.Append(' ').Append(d.Replace(".dll", "")).Append(Dll(d) ? "+" : "-YOK");
        s.Append('\n');
        // Only when a version is installed: checks the exe and two components it needs next to it.
        string exe = SonSurumExe();
        if (exe != null)
        {
            string d = Path.GetDirectoryName(exe);
            s.Append("Oyun dosyaları: exe ").Append(File.Exists(exe) ? "+" : "-YOK")
             .Append(", Adobe AIR.dll ").Append(File.Exists(Path.Combine(d, @"Adobe AIR\Versions\1.0\Adobe AIR.dll")) ? "+" : "-YOK")
             .Append(", Main.swf ").Append(File.Exists(Path.Combine(d, "Main.swf")) ? "+" : "-YOK").Append('\n');
        }
        List<string[]> eksik = Eksikler();
        // Lists only the description part of each Eksikler entry, joined with " | ".
        s.Append("Eksik: ").Append(eksik.Count == 0 ? "yok" : string.Join(" | ", eksik.ConvertAll(delegate(string[] e) { return e[0]; }).ToArray()));
        return s.ToString();
    }

    /// <summary>Windows Application günlüğünden son DradeNex çökme kayıtları (WER, faulting
    /// module ve teşhis kodlarıyla).</summary>
    public static string OlayKaydi(DateTime beri)
    {
        StringBuilder s = new StringBuilder();
        try
        {
            using (EventLog log = new EventLog("Application"))
            {
                int n = log.Entries.Count;
                // Walks from newest to oldest over at most 400 entries and stops at the first one
                // older than beri.
                for (int i = n - 1; i >= 0 && i >= n - 400; i--)
                {
                    EventLogEntry e = log.Entries[i];
                    if (e.TimeGenerated < beri) break;
                    string kaynak = e.Source ?? "";
                    // Only these four crash-related sources are considered.
                    if (kaynak != "Application Error" && kaynak != "Windows Error Reporting" && kaynak != "SideBySide" && kaynak != "Application Hang") continue;
                    string m = e.Message ?? "";
                    // The \b anchors keep longer file names that contain the exe name from
                    // matching.
                    if (!Regex.IsMatch(m, @"\bDradeNex\.exe\b", RegexOptions.IgnoreCase)) continue;
                    m = m.Replace("\r", "").Replace("\n", " ");
                    // InstanceId & 0xFFFF keeps the low 16 bits, the event ID number that Event
                    // Viewer shows; each message is cut to 700 characters.
                    s.Append(e.TimeGenerated.ToString("HH:mm:ss")).Append(' ').Append(kaynak).Append(" #").Append(e.InstanceId & 0xFFFF).Append(": ").Append(m.Substring(0, Math.Min(700, m.Length))).Append('\n');
                    // Stops once the text passes 3000 characters, so the result can exceed that by
                    // one entry.
                    if (s.Length > 3000) break;
                }
            }
        }
        catch (Exception ex) { s.Append("olay günlüğü okunamadı: ").Append(ex.Message); }
        return s.ToString();
    }

    /// <summary>Oyunun kendi günlüğünden son satırlar — çökme anında neler olduğu (ör. harita indirmesi).</summary>
    public static string OyunLogSonu(int satir)
    {
        try
        {
            if (!File.Exists(OyunLogYolu)) return "(oyun günlüğü yok)";
            string[] tum;
            // ReadWrite and Delete sharing let the read succeed while the game still has the log
            // open.
            using (FileStream fs = new FileStream(OyunLogYolu, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
            using (StreamReader r = new StreamReader(fs, Encoding.UTF8))
            {
                // Reads only the last 200,000 bytes; the first line read may be partial, but only
                // the last satir lines are returned.
                if (fs.Length > 200000) fs.Seek(-200000, SeekOrigin.End);
                tum = r.ReadToEnd().Replace("\r", "").TrimEnd('\n').Split('\n');
            }
            int bas = Math.Max(0, tum.Length - satir);
            // Any "?" and the run of characters after it up to whitespace or a quote becomes "?…",
            // so URL query strings do not reach reports.
            return Regex.Replace(string.Join("\n", tum, bas, tum.Length - bas), @"\?[^\s""']+", "?…"); // oturum parametrelerini yazma
        }
        catch (Exception ex) { return "(oyun günlüğü okunamadı: " + ex.Message + ")"; }
    }

    /// <summary>
    /// Maps a process exit code to a short message. The int is cast to uint so status values such
    /// as 0xC0000005, which are negative as int, match their cases; unknown codes give "".
    /// </summary>
    public static string CikisAciklama(int kod)
    {
        switch ((uint)kod)
        {
            case 0xC0000135: return "gerekli bir DLL bulunamadı";
            case 0xC000007B: return "bozuk ya da uyumsuz bir DLL (32/64 bit karışıklığı)";
            case 0xC0000142: return "bir DLL başlatılamadı";
            case 0xC0000005: return "bellek erişim hatası (çökme)";
            case 0xC0000409: return "güvenlik denetimi çökmesi";
            case 0xC0000022: return "erişim engellendi (antivirüs ya da izinler)";
            case 0xC000041D: return "kullanıcı arayüzü çökmesi";
            case 0xE0434352: return ".NET hatası";
            case 3: return "oyun dosyaları eksik (antivirüs karantinaya almış olabilir)";
            default: return "";
        }
    }

    /// <summary>Başlatıcı günlüğünün son N satırı.</summary>
    public static string LogSonu(int satir)
    {
        List<string> tum = new List<string>();
        lock (logKilit)
        {
            // The backup is read first so lines stay in time order, and the last satir lines are
            // taken across both files.
            try { if (File.Exists(LogYolu + ".1")) tum.AddRange(File.ReadAllLines(LogYolu + ".1")); } catch { }
            try { if (File.Exists(LogYolu)) tum.AddRange(File.ReadAllLines(LogYolu)); } catch { }
        }
        int bas = Math.Max(0, tum.Count - satir);
        return string.Join("\n", tum.GetRange(bas, tum.Count - bas).ToArray());
    }

    /// <summary>
    /// Returns a free path to move the current launcher copy aside: the fixed name if it could be
    /// deleted, otherwise a name stamped with ticks. A running executable can be renamed even when
    /// it cannot be deleted.
    /// </summary>
    static string EskiYolu()
    {
        string hedef = Path.Combine(Root, "DradeNex.eski.exe");
        try { if (File.Exists(hedef)) File.Delete(hedef); } catch { }
        if (!File.Exists(hedef)) return hedef;
        return Path.Combine(Root, "DradeNex.eski-" + DateTime.Now.Ticks + ".exe");
    }

    /// <summary>
    /// Removes copies moved aside by earlier updates; a copy still in use fails silently and is
    /// tried again on the next start.
    /// </summary>
    static void EskileriSil()
    {
        try
        {
            foreach (string dosya in Directory.GetFiles(Root, "DradeNex.eski*.exe")) { try { File.Delete(dosya); } catch { } }
        }
        catch { }
    }

    /// <summary>
    /// Copies the running launcher into KendiYolu when it was started from elsewhere, then creates
    /// any missing shortcuts and removes downloaded zips older than one hour.
    /// </summary>
    public static void Kur()
    {
        Directory.CreateDirectory(Root);
        string yol = Application.ExecutablePath;
        // Runs first so copies left by the last update are gone before another one may be moved
        // aside.
        EskileriSil();
        // Skipped when already running from KendiYolu, since the file cannot be copied onto
        // itself.
        if (!string.Equals(Path.GetFullPath(yol), Path.GetFullPath(KendiYolu), StringComparison.OrdinalIgnoreCase))
        {
            // The named mutex in the session namespace serialises launchers copying to the same
            // path; after the 30 s wait the copy goes ahead even if sahip is false.
            using (Mutex m = new Mutex(false, "Local\\DradeNex-BaslaticiKur"))
            {
                bool sahip = false;
                try {
                    // A mutex abandoned by an exited process belongs to the waiter, so it counts
                    // as acquired.
                    try { sahip = m.WaitOne(TimeSpan.FromSeconds(30)); } catch (AbandonedMutexException) { sahip = true; }
                    // Up to six tries on IOException, sleeping 700, 1400, … 3500 ms between them;
                    // after the sixth failure the launcher keeps running from its current
                    // location.
                    for (int d=1; ; d++) {
                        try {
                            // Copies only when no installed copy exists or its SHA-256 differs, so
                            // starting the same build again changes nothing.
                            if (!File.Exists(KendiYolu) || Sha256(File.ReadAllBytes(yol)) != Sha256(File.ReadAllBytes(KendiYolu))) {
                                // The installed copy may be running, so it is renamed aside first;
                                // if the rename fails, the Copy below tries to overwrite it.
                                if (File.Exists(KendiYolu)) { try { File.Move(KendiYolu, EskiYolu()); } catch { } }
                                File.Copy(yol, KendiYolu, true);
                                Log("baslatici kuruldu: " + KendiYolu);
                            }
                            break;
                        } catch (IOException ex) { if (d>=6) { Log("baslatici kopyalanamadi (devam ediliyor): "+ex.Message); break; } Thread.Sleep(700*d); }
                    }
                } finally { if (sahip) m.ReleaseMutex(); }
            }
        }
        // Shortcuts are created only when absent; existing ones are left as they are.
        string masaustu = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "DradeNex.lnk");
        string menu = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), "DradeNex.lnk");
        if (!File.Exists(masaustu)) Kisayol(masaustu);
        if (!File.Exists(menu)) Kisayol(menu);
        // Bir saatten eski zip indirmelerini sil.
        try { foreach (string f in Directory.GetFiles(Path.GetTempPath(), "DradeNex-*.zip")) if (DateTime.Now - File.GetLastWriteTime(f) > TimeSpan.FromHours(1)) { try { File.Delete(f); } catch { } } } catch { }
    }

    /// <summary>
    /// Creates a .lnk through late binding on the WScript.Shell COM object, targeting KendiYolu
    /// with Root as working directory and the exe's first icon. Failures are logged, never thrown.
    /// </summary>
    static void Kisayol(string lnk)
    {
        try
        {
            Type t = Type.GetTypeFromProgID("WScript.Shell");
            object sh = Activator.CreateInstance(t);
            object s = t.InvokeMember("CreateShortcut", System.Reflection.BindingFlags.InvokeMethod, null, sh, new object[] { lnk });
            Type st = s.GetType();
            st.InvokeMember("TargetPath", System.Reflection.BindingFlags.SetProperty, null, s, new object[] { KendiYolu });
            st.InvokeMember("WorkingDirectory", System.Reflection.BindingFlags.SetProperty, null, s, new object[] { Root });
            st.InvokeMember("IconLocation", System.Reflection.BindingFlags.SetProperty, null, s, new object[] { KendiYolu + ",0" });
            st.InvokeMember("Description", System.Reflection.BindingFlags.SetProperty, null, s, new object[] { "DradeNex" });
            st.InvokeMember("Save", System.Reflection.BindingFlags.InvokeMethod, null, s, null);
            Log("kisayol: " + lnk);
        }
        catch (Exception e) { Log("kisayol olmadi: " + e.Message); }
    }

    /// <summary>
    /// Downloads url fully into memory. An "r=&lt;ticks&gt;" parameter makes each request URL
    /// unique so a cached copy is not served; "&amp;" is used when the url already has a query.
    /// Throws once more than maxBytes have arrived.
    /// </summary>
    public static byte[] Indir(string url, int timeoutMs, int maxBytes)
    {
        HttpWebRequest istek = (HttpWebRequest)WebRequest.Create(url + (url.Contains("?") ? "&" : "?") + "r=" + DateTime.UtcNow.Ticks);
        istek.Timeout = timeoutMs;
        istek.ReadWriteTimeout = timeoutMs;
        istek.UserAgent = "DradeNex-Baslatici/" + SURUM;
        using (WebResponse cevap = istek.GetResponse())
        using (Stream s = cevap.GetResponseStream())
        using (MemoryStream m = new MemoryStream())
        {
            byte[] tampon = new byte[65536];
            int n;
            while ((n = s.Read(tampon, 0, tampon.Length)) > 0)
            {
                m.Write(tampon, 0, n);
                // Checked after each write, so at most one 64 KB buffer past maxBytes is held
                // before the throw.
                if (m.Length > maxBytes) throw new Exception("dosya beklenenden büyük");
            }
            return m.ToArray();
        }
    }

    /// <summary>
    /// Three tries with timeouts of 8, 15 and 25 s, pausing 1.5 s and then 3 s; only WebException
    /// is retried and the third one is rethrown. Other exceptions, such as the size limit,
    /// propagate at once.
    /// </summary>
    static byte[] IndirDene(string url, int maxBytes)
    {
        int[] zaman = { 8000, 15000, 25000 };
        for (int d=0; ; d++) { try { return Indir(url, zaman[d], maxBytes); } catch (WebException e) { if (d>=zaman.Length-1) throw; Log("baglanti denemesi "+(d+1)+" olmadi ("+e.Message+"), tekrar deneniyor"); Thread.Sleep(1500*(d+1)); } }
    }

    /// <summary>
    /// Downloads the manifest and a base64 signature file, verifies an RSA PKCS#1 v1.5 SHA-256
    /// signature with PUBKEY and throws on a mismatch, then parses "key=value" lines into a
    /// dictionary.
    /// </summary>
    public static Dictionary<string, string> Manifest()
    {
        byte[] veri = IndirDene(BASE + "manifest.txt", 65536);
        byte[] imza = Convert.FromBase64String(Encoding.ASCII.GetString(IndirDene(BASE + "manifest.txt.sig", 65536)).Trim());
        // CSP type 24 (PROV_RSA_AES) is used because it supports SHA-256 signatures.
        using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider(new CspParameters(24)))
        {
            // Keeps the imported public key from being saved in a key container.
            rsa.PersistKeyInCsp = false;
            rsa.FromXmlString(PUBKEY);
            if (!rsa.VerifyData(veri, "SHA256", imza)) throw new Exception("güncelleme imzası geçersiz");
        }
        Dictionary<string, string> m = new Dictionary<string, string>();
        string metin = Encoding.UTF8.GetString(veri);
        // Lines are split on '\n' and Trim removes any '\r'. Lines without '=' or starting with it
        // are skipped; a repeated key keeps its last value, and a value may contain '='. e.g.
        // "surum = 1.2.3" gives key "surum", value "1.2.3".
        foreach (string satir in metin.Split('\n'))
        {
            int i = satir.IndexOf('=');
            if (i > 0) m[satir.Substring(0, i).Trim()] = satir.Substring(i + 1).Trim();
        }
        return m;
    }

    /// <summary>
    /// Progress callback; OyunGuncelleIc passes -1 as alinan when hashing starts.
    /// </summary>
    public delegate void Ilerleme(long alinan, long toplam);

    /// <summary>Aynı anda başka bir başlatıcı (masaüstü kısayolu) varsa ikisi de aynı oyun klasörüne
    /// kurup birbirini yarıda kesemesin diye kurulum tekte tek.</summary>
    public static bool OyunGuncelle(Dictionary<string, string> m, Action<string> yaz, Ilerleme ilerle)
    {
        using (Mutex mut = new Mutex(false, "Local\\DradeNex-OyunKurulum"))
        {
            bool sahip = false;
            try {
                // First tries without waiting so the user can be told another launcher is
                // installing, then waits up to 15 minutes.
                sahip = mut.WaitOne(0);
                if (!sahip) { Log("baska bir baslatici kuruyor, bekleniyor"); yaz("Başka bir başlatıcı oyunu kuruyor, bekleniyor…"); sahip = mut.WaitOne(TimeSpan.FromMinutes(15)); }
            } catch (AbandonedMutexException) { sahip = true; }
            // Without the mutex the install is refused rather than run alongside the other one.
            if (!sahip) throw new Exception("başka bir başlatıcı kurulumu bitirmedi, başlatıcıyı yeniden aç");
            // Releasing in finally keeps a failed install from blocking the next launcher.
            try { return OyunGuncelleIc(m, yaz, ilerle); } finally { if (sahip) mut.ReleaseMutex(); }
        }
    }

    /// <summary>
    /// Returns false when the installed version is equal or newer, and true once the new version is
    /// in place; every failure throws. A manifest missing surum, paket, boyut or sha256 throws
    /// KeyNotFoundException.
    /// </summary>
    static bool OyunGuncelleIc(Dictionary<string, string> m, Action<string> yaz, Ilerleme ilerle)
    {
        string surum = m["surum"];
        // The version must be two to four dot-separated groups of one to three digits, e.g.
        // "1.12.3", so it can be used directly as a folder name.
        if (!Regex.IsMatch(surum, @"^\d{1,3}(\.\d{1,3}){1,3}$")) throw new Exception("bozuk sürüm");
        string mevcut = SonSurum();
        Log("sunucu " + surum + ", kurulu " + (mevcut ?? "-"));
        // Compared numerically, e.g. "1.10" is newer than "1.9".
        if (mevcut != null && Karsilastir(surum, mevcut) <= 0) return false;
        string url = m["paket"];
        // Only package URLs under the launcher's own host prefix are accepted.
        if (!url.StartsWith("https://launcher-host.example/")) throw new Exception("paket adresi kabul edilmedi");
        long boyut = Int64.Parse(m["boyut"]);
        string beklenen = m["sha256"].ToLowerInvariant();
        yaz((mevcut == null ? "Oyun indiriliyor " : "Yeni sürüm indiriliyor ") + surum + "…");
        ilerle(0, boyut);
        // A unique name in the temp folder; the finally below deletes it, and Kur removes any such
        // zip older than an hour.
        string zip = Path.Combine(Path.GetTempPath(), "DradeNex-" + surum + "-" + Guid.NewGuid().ToString("N") + ".zip");
        try
        {
            // Kesilen indirme Range isteğiyle kaldığı yerden sürdürülür.
            long alinan = 0;
            for (int d=1; ; d++) {
                try {
                    HttpWebRequest istek = (HttpWebRequest)WebRequest.Create(url);
                    istek.Timeout = 60000; istek.ReadWriteTimeout = 90000;
                    istek.UserAgent = "DradeNex-Baslatici/" + SURUM;
                    // On a retry, asks for the bytes from offset alinan onward.
                    if (alinan > 0) istek.AddRange(alinan);
                    using (HttpWebResponse cevap = (HttpWebResponse)istek.GetResponse())
                    using (Stream s = cevap.GetResponseStream()) {
                        // Appends only when the server answered 206; a 200 means the whole file is
                        // coming again, so the count resets and the file is recreated.
                        bool devam = alinan > 0 && cevap.StatusCode == HttpStatusCode.PartialContent;
                        if (!devam) alinan = 0;
                        using (FileStream f = new FileStream(zip, devam ? FileMode.Append : FileMode.Create, FileAccess.Write)) {
                            byte[] tampon = new byte[65536]; int n;
                            while ((n=s.Read(tampon,0,tampon.Length))>0) {
                                f.Write(tampon,0,n); alinan += n;
                                // More than boyut bytes aborts at once without a retry, since this
                                // exception is neither WebException nor IOException.
                                if (alinan>boyut) throw new Exception("paket beklenenden büyük");
                                ilerle(alinan, boyut);
                            }
                        }
                    }
                    // A stream that ends short throws IOException so it is retried like a dropped
                    // connection.
                    if (alinan>=boyut) break;
                    throw new IOException("indirme yarıda kesildi");
                } catch (Exception ex) {
                    // Only network and IO errors are retried, six tries in all, pausing 2, 4, … 10
                    // s; alinan carries over between tries.
                    if (!(ex is WebException || ex is IOException) || d>=6) throw;
                    Log("indirme denemesi "+d+" ("+alinan+"/"+boyut+"): "+ex.Message);
                    yaz("Bağlantı yavaş, indirme kaldığı yerden sürüyor… ("+(d+1)+". deneme)");
                    Thread.Sleep(2000*d);
                }
            }
            // Confirms the file on disk has exactly boyut bytes.
            if (new FileInfo(zip).Length != boyut) throw new Exception("paket eksik indi");
            yaz("Dosyalar doğrulanıyor…");
            // -1 tells the UI that verification has started rather than reporting download
            // progress.
            ilerle(-1, boyut);
            // Both sides are lowercase hex, since beklenen was lowercased and Sha256 returns
            // lowercase.
            if (Sha256(File.ReadAllBytes(zip)) != beklenen) throw new Exception("paket doğrulanamadı");
            yaz("Kuruluyor…");
            string hedef = Path.Combine(Surumler, surum);
            Directory.CreateDirectory(Surumler);
            // Önceki denemeden kalan yarım kurulumlar (çökme, antivirüs) disk doldurmasın.
            foreach (string artik in Directory.GetDirectories(Surumler, surum + ".kuruluyor*")) SilDene(artik, false);
            // Extraction goes to a uniquely named sibling folder that does not match the version
            // pattern, so Kurulular never treats a half-extracted package as installed.
            string gecici = hedef + ".kuruluyor-" + Guid.NewGuid().ToString("N");
            ZipFile.ExtractToDirectory(zip, gecici);
            // The package may wrap the game in subfolders. The first folder found depth-first that
            // holds DradeNex.exe is used.
            string oyun = OyunKlasoru(gecici);
            if (oyun == null) throw new Exception("pakette oyun yok");
            // Reaching here with hedef present means it had no exe, since otherwise SonSurum would
            // already be this version; zorunlu=true makes a failed delete abort the install.
            if (Directory.Exists(hedef)) SilDene(hedef, true);
            // The whole game folder appears under the version name in one move, or through the
            // copy fallback in TasiDene.
            TasiDene(oyun, hedef);
            // Removes what is left of the temporary folder, e.g. wrapper folders when the game was
            // nested.
            SilDene(gecici, false);
            Log("kuruldu: " + surum);
            return true;
        }
        finally { try { File.Delete(zip); } catch { } }
    }

    /// <summary>
    /// Replaces the installed launcher file when the manifest lists a different hash. Returns false
    /// when either key is missing, the URL prefix does not match, no installed copy exists, the
    /// hash already matches or the download fails verification. True means the new file is on disk;
    /// the running process is unchanged.
    /// </summary>
    public static bool BaslaticiGuncelle(Dictionary<string, string> m)
    {
        string url, beklenen;
        if (!m.TryGetValue("baslatici", out url) || !m.TryGetValue("baslatici_sha256", out beklenen)) return false;
        if (!url.StartsWith("https://launcher-host.example/") || !File.Exists(KendiYolu)) return false;
        if (Sha256(File.ReadAllBytes(KendiYolu)) == beklenen.ToLowerInvariant()) return false;
        // A single try with a 20 s timeout and a 50 MB cap; network errors propagate to the
        // caller.
        byte[] ham = Indir(url, 20000, 50 * 1024 * 1024);
        if (Sha256(ham) != beklenen.ToLowerInvariant()) { Log("baslatici dogrulanamadi"); return false; }
        // The current file may be running, so it is renamed aside first; EskileriSil removes it on
        // a later start.
        File.Move(KendiYolu, EskiYolu());
        File.WriteAllBytes(KendiYolu, ham);
        Log("baslatici guncellendi");
        return true;
    }

    /// <summary>
    /// Deletes a folder tree in up to eight tries, sleeping 500 ms times the try number; a folder
    /// that is already gone counts as success. After the last failure it logs, and rethrows only
    /// when zorunlu is set.
    /// </summary>
    public static void SilDene(string dir, bool zorunlu)
    {
        for (int d=1; ; d++) { try { if (Directory.Exists(dir)) Directory.Delete(dir, true); break; } catch (Exception e) { if (d>=8) { Log("silinemedi "+dir+": "+e.Message); if (zorunlu) throw; break; } Thread.Sleep(500*d); } }
    }

    /// <summary>
    /// Tries Directory.Move eight times with growing pauses, then falls back to a recursive copy
    /// that leaves the source in place for the caller to delete.
    /// </summary>
    static void TasiDene(string kaynak, string hedef)
    {
        for (int d = 1; d <= 8; d++)
        {
            try { Directory.Move(kaynak, hedef); if (d>1) Log("tasima "+d+". denemede oldu"); return; }
            catch (Exception e) { Log("tasima denemesi "+d+": "+e.Message); Thread.Sleep(500 * d); }
        }
        KlasorKopyala(kaynak, hedef);
        Log("tasima kopyalama ile yapildi");
    }

    /// <summary>
    /// Recursive copy that overwrites existing files; any exception propagates to the installer.
    /// </summary>
    static void KlasorKopyala(string kaynak, string hedef)
    {
        Directory.CreateDirectory(hedef);
        foreach (string f in Directory.GetFiles(kaynak)) File.Copy(f, Path.Combine(hedef, Path.GetFileName(f)), true);
        foreach (string d in Directory.GetDirectories(kaynak)) KlasorKopyala(d, Path.Combine(hedef, Path.GetFileName(d)));
    }

    /// <summary>
    /// The folder itself is checked before its subfolders; returns null when no folder holds the
    /// exe.
    /// </summary>
    static string OyunKlasoru(string dir)
    {
        if (File.Exists(Path.Combine(dir, "DradeNex.exe"))) return dir;
        foreach (string d in Directory.GetDirectories(dir))
        {
            string r = OyunKlasoru(d);
            if (r != null) return r;
        }
        return null;
    }

    /// <summary>
    /// Returns installed version names sorted by number, so the last item is the newest.
    /// </summary>
    static List<string> Kurulular()
    {
        List<string> v = new List<string>();
        if (!Directory.Exists(Surumler)) return v;
        foreach (string d in Directory.GetDirectories(Surumler))
        {
            string ad = Path.GetFileName(d);
            // ".kuruluyor" artıkları ve exe'si olmayan klasörler sayılmaz.
            if (Regex.IsMatch(ad, @"^\d{1,3}(\.\d{1,3}){1,3}$") && File.Exists(Path.Combine(d, "DradeNex.exe"))) v.Add(ad);
        }
        // Karsilastir as the comparison sorts "1.9" before "1.10", which a plain string sort would
        // not.
        v.Sort(Karsilastir);
        return v;
    }

    /// <summary>Bir sürüm klasöründe Main.swf var ama DradeNex.exe yoksa (ör. antivirüs silmiş) true.</summary>
    public static bool ExeSilinmis()
    {
        try
        {
            if (!Directory.Exists(Surumler)) return false;
            foreach (string d in Directory.GetDirectories(Surumler))
            {
                string ad = Path.GetFileName(d);
                // Uses the same name filter as Kurulular, so a folder flagged here is invisible to
                // SonSurum.
                if (Regex.IsMatch(ad, @"^\d{1,3}(\.\d{1,3}){1,3}$") && !File.Exists(Path.Combine(d, "DradeNex.exe")) && File.Exists(Path.Combine(d, "Main.swf"))) return true;
            }
        }
        catch { }
        return false;
    }

    /// <summary>DradeNex.exe var ama kurulumun geri kalanı yoksa (yarım indirme, antivirüs/disk
    /// hatası) oyun açılamıyor. İlk bulunan eksik bileşeni söyler.</summary>
    public static string EksikOyunDosyasi(string exe)
    {
        try
        {
            string d = Path.GetDirectoryName(exe);
            // Main.swf is checked first, so when both are absent only it is named.
            if (!File.Exists(Path.Combine(d, "Main.swf"))) return "Main.swf";
            if (!File.Exists(Path.Combine(d, @"Adobe AIR\Versions\1.0\Adobe AIR.dll"))) return "Adobe AIR.dll";
        }
        catch { }
        return null;
    }

    /// <summary>
    /// The newest installed version name, or null when none is installed.
    /// </summary>
    public static string SonSurum()
    {
        List<string> k = Kurulular();
        return k.Count > 0 ? k[k.Count - 1] : null;
    }

    /// <summary>
    /// Full path to the newest version's exe, or null when nothing is installed.
    /// </summary>
    public static string SonSurumExe()
    {
        string s = SonSurum();
        return s == null ? null : Path.Combine(Path.Combine(Surumler, s), "DradeNex.exe");
    }

    /// <summary>
    /// Keeps the two newest installed versions and deletes older ones, e.g. with 1.0, 1.1, 1.2 and
    /// 1.3 it deletes 1.0 and 1.1. Folders Kurulular does not list are left alone, and a folder
    /// that cannot be deleted is skipped.
    /// </summary>
    public static void Temizle()
    {
        List<string> k = Kurulular();
        for (int i = 0; i < k.Count - 2; i++) { try { Directory.Delete(Path.Combine(Surumler, k[i]), true); Log("silindi: " + k[i]); } catch { } }
    }

    /// <summary>Sürümler klasöründen çalışan açık oyunların sayısı.</summary>
    public static int AcikOyunlar()
    {
        int n = 0;
        // Counts only processes whose exe lies under Surumler; the launcher shares the process
        // name but runs from outside it. Processes whose MainModule cannot be read are skipped.
        foreach (Process p in Process.GetProcessesByName("DradeNex"))
            try { if (p.Id != Process.GetCurrentProcess().Id && p.MainModule.FileName.StartsWith(Surumler, StringComparison.OrdinalIgnoreCase)) n++; } catch { }
        return n;
    }

    /// <summary>
    /// Compares dotted versions part by part as integers, with absent parts counting as 0, so "1.2"
    /// equals "1.2.0" and "1.10" is greater than "1.9". Int32.Parse throws on non-numeric parts;
    /// the callers here pass names that already match the version pattern.
    /// </summary>
    public static int Karsilastir(string a, string b)
    {
        string[] x = a.Split('.'), y = b.Split('.');
        for (int i = 0; i < Math.Max(x.Length, y.Length); i++)
        {
            int px = i < x.Length ? Int32.Parse(x[i]) : 0, py = i < y.Length ? Int32.Parse(y[i]) : 0;
            if (px != py) return px.CompareTo(py);
        }
        return 0;
    }

    /// <summary>
    /// Returns 64 lowercase hex characters, the form the manifest hashes are compared against.
    /// </summary>
    public static string Sha256(byte[] data)
    {
        using (SHA256 h = SHA256.Create())
        {
            StringBuilder sb = new StringBuilder();
            foreach (byte v in h.ComputeHash(data)) sb.Append(v.ToString("x2"));
            return sb.ToString();
        }
    }

    /// <summary>
    /// Sums the sizes of all files below d; an unreadable file counts as 0, and a folder that
    /// cannot be listed gives 0.
    /// </summary>
    public static long KlasorBoyutu(string d)
    {
        long toplam = 0;
        try { foreach (string f in Directory.GetFiles(d, "*", SearchOption.AllDirectories)) { try { toplam += new FileInfo(f).Length; } catch { } } } catch { }
        return toplam;
    }

    /// <summary>Kalıcı önbellek ve harita paketi denetiminin sonucu.</summary>
    public class KaliciSonuc { public int Taranan, Hesaplanan, Silinen, IndexDusen, Gecici, PTaranan, PHesaplanan, PSilinen, PIndexDusen; public long Ms; public string Atlandi; public List<string> Silinenler = new List<string>(); public override string ToString() { return Atlandi != null ? "atlandi: " + Atlandi : "taranan " + Taranan + ", hesaplanan " + Hesaplanan + ", silinen " + Silinen + ", index'ten dusen " + IndexDusen + ", gecici " + Gecici + "; paket: taranan " + PTaranan + ", hesaplanan " + PHesaplanan + ", silinen " + PSilinen + ", index'ten dusen " + PIndexDusen + "; " + Ms + " ms" + (Silinenler.Count > 0 ? " [" + string.Join(" ", Silinenler.ToArray()) + "]" : ""); } }

    /// <summary>
    /// Skips both audits in preview mode or while a game from Surumler is running, returning a
    /// result with Atlandi set. Otherwise it audits Kalici and then Onbellek, logs the counts, and
    /// reports only when something was deleted or dropped from an index.
    /// </summary>
    public static KaliciSonuc KaliciDenetle()
    {
        if (Onizle) return new KaliciSonuc { Atlandi = "onizleme" };
        if (AcikOyunlar() > 0) return new KaliciSonuc { Atlandi = "oyun acik" };
        KaliciSonuc s = KaliciDenetle(Kalici, KaliciDenetimYolu);
        Stopwatch sw = Stopwatch.StartNew();
        PaketDenetle(Onbellek, PaketDenetimYolu, s);
        // The inner KaliciDenetle already set Ms for its own part; the package audit time is added
        // to it.
        s.Ms += sw.ElapsedMilliseconds;
        SonKaliciDenetim = DateTime.UtcNow;
        Log("kalici denetim: " + s);
        if (s.Silinen > 0 || s.IndexDusen > 0 || s.PSilinen > 0 || s.PIndexDusen > 0)
        {
            // At most the first ten deleted names go into the report.
            List<string> v = s.Silinenler.Count > 10 ? s.Silinenler.GetRange(0, 10) : s.Silinenler;
            Rapor("kalici-denetim", false, "taranan", s.Taranan.ToString(), "hesaplanan", s.Hesaplanan.ToString(), "silinen", s.Silinen.ToString(), "index", s.IndexDusen.ToString(), "gecici", s.Gecici.ToString(), "paket_silinen", s.PSilinen.ToString(), "paket_index", s.PIndexDusen.ToString(), "paket_hesaplanan", s.PHesaplanan.ToString(), "ms", s.Ms.ToString(), "dosyalar", string.Join(" ", v.ToArray()));
        }
        return s;
    }

    /// <summary>index.txt satırları "yol\tMD5". Her dosya MD5 ile karşılaştırılır; uymayan silinir
    /// ve index'ten düşer. Boyut, değişme zamanı ve etiket aynıysa yeniden hesaplanmaz.</summary>
    public static void PaketDenetle(string dir, string onbellekDosyasi, KaliciSonuc s)
    {
        // The whole body runs under kaliciKilit; an unexpected error is logged and leaves the
        // files as they were at that point.
        lock (kaliciKilit) { try {
            string index = Path.Combine(dir, "index.txt");
            if (!File.Exists(index)) return;
            Dictionary<string, string> onbellek = new Dictionary<string, string>();
            // Cache lines are "path TAB size TAB ticks TAB md5"; an unreadable cache is discarded,
            // so every file is rehashed.
            try { if (File.Exists(onbellekDosyasi)) foreach (string k in File.ReadAllLines(onbellekDosyasi, Encoding.UTF8)) { int i = k.IndexOf('\t'); if (i > 0) onbellek[k.Substring(0, i)] = k.Substring(i + 1); } } catch { onbellek.Clear(); }
            Dictionary<string, string> etiketler = new Dictionary<string, string>();
            List<string> yollar = new List<string>();
            int eskiSay = 0;
            // Collects unique paths in file order; a repeated path keeps its last tag and is
            // written once, and since eskiSay counts raw lines the index is then rewritten.
            foreach (string ham in File.ReadAllLines(index, Encoding.UTF8))
            {
                string satir = ham.TrimEnd('\r');
                int t = satir.IndexOf('\t');
                if (t <= 0) continue;
                eskiSay++;
                string yol = satir.Substring(0, t);
                if (!etiketler.ContainsKey(yol)) yollar.Add(yol);
                etiketler[yol] = satir.Substring(t + 1).Trim().ToLowerInvariant();
            }
            Dictionary<string, string> onbellekYeni = new Dictionary<string, string>();
            List<string> indexYeni = new List<string>();
            foreach (string yol in yollar)
            {
                string etiket = etiketler[yol];
                string dosya = Path.Combine(dir, yol.Replace('/', '\\'));
                bool saglam = false;
                try
                {
                    // Entries containing "..", with a tag that is not 32 hex digits, or with no
                    // file on disk are not counted as scanned and are dropped from the index
                    // below.
                    if (yol.Contains("..") || !Regex.IsMatch(etiket, "^[0-9a-f]{32}$") || !File.Exists(dosya)) { }
                    else
                    {
                        s.PTaranan++;
                        FileInfo fi = new FileInfo(dosya);
                        // The signature includes the expected MD5, so a changed tag in the index
                        // forces a rehash even if the file itself is unchanged.
                        string imza = fi.Length + "\t" + fi.LastWriteTimeUtc.Ticks + "\t" + etiket;
                        string eski;
                        if (onbellek.TryGetValue(yol, out eski) && eski == imza) saglam = true;
                        else
                        {
                            s.PHesaplanan++;
                            StringBuilder sb = new StringBuilder();
                            using (MD5 md5 = MD5.Create())
                            using (FileStream fs = new FileStream(dosya, FileMode.Open, FileAccess.Read, FileShare.Read, 65536))
                            {
                                foreach (byte b in md5.ComputeHash(fs)) sb.Append(b.ToString("x2"));
                            }
                            if (sb.ToString() == etiket) saglam = true;
                            else
                            {
                                // A mismatching file is deleted and listed with a "harita/"
                                // prefix.
                                File.Delete(dosya);
                                s.PSilinen++;
                                s.Silinenler.Add("harita/" + yol);
                            }
                        }
                        if (saglam) onbellekYeni[yol] = imza;
                    }
                }
                catch (Exception e) { Log("paket denetim " + yol + ": " + e.Message); }
                // An exception for one file leaves saglam false, so that entry is dropped as well,
                // but the loop goes on.
                if (saglam) indexYeni.Add(yol + "\t" + etiket); else s.PIndexDusen++;
            }
            // Rewritten only when lines were dropped or merged, e.g. ten lines with one bad file
            // leave nine, so the index is rewritten.
            if (indexYeni.Count != eskiSay)
            {
                // Written as UTF-8 without BOM, each line ending in a newline; when nothing is
                // kept the index becomes an empty file.
                string yaz = index + ".yeni";
                File.WriteAllText(yaz, indexYeni.Count > 0 ? string.Join("\n", indexYeni.ToArray()) + "\n" : "", new UTF8Encoding(false));
                File.Copy(yaz, index, true);
                File.Delete(yaz);
            }
            // The cache is rewritten on every run with only verified entries, so entries for
            // removed files drop out.
            try { List<string> o = new List<string>(); foreach (KeyValuePair<string, string> p in onbellekYeni) o.Add(p.Key + "\t" + p.Value); File.WriteAllLines(onbellekDosyasi, o.ToArray(), new UTF8Encoding(false)); } catch { }
        } catch (Exception e) { Log("paket denetim hatasi: " + e.Message); } }
    }

    /// <summary>Kalıcı önbellek dosyalarını adlarındaki MD5 parçasıyla denetler: uymayanları ve
    /// .yaz sonekli yarım yazılmış dosyaları siler, diskte olmayan ya da boyutu tutmayan
    /// kayıtları index.txt'den düşürür.</summary>
    public static KaliciSonuc KaliciDenetle(string dir, string onbellekDosyasi)
    {
        KaliciSonuc s = new KaliciSonuc();
        Stopwatch sw = Stopwatch.StartNew();
        lock (kaliciKilit) { try {
        // A missing folder returns at once with Atlandi set and Ms still 0; nothing is touched.
        if (!Directory.Exists(dir)) { s.Atlandi = "klasor yok"; return s; }
        // The trailing separator (a backslash on Windows) makes Substring(tam.Length) yield a path
        // relative to the folder.
        string tam = Path.GetFullPath(dir).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        // Her açılışta on binlerce dosya için tekrar MD5 denemektense ad+boyut+değişme zamanı
        // aynıysa içerik aynıdır; MD5 yalnız bu üçlü değişince hesaplanır.
        Dictionary<string, string> onbellek = new Dictionary<string, string>();
        // Same format as the package cache without the tag: "name TAB size TAB ticks".
        try { if (File.Exists(onbellekDosyasi)) foreach (string k in File.ReadAllLines(onbellekDosyasi, Encoding.UTF8)) { int i = k.IndexOf('\t'); if (i > 0) onbellek[k.Substring(0, i)] = k.Substring(i + 1); } } catch { onbellek.Clear(); }
        // boyutlar holds the size of every file kept, named or not, for the index check below.
        Dictionary<string, long> boyutlar = new Dictionary<string, long>();
        Dictionary<string, string> onbellekYeni = new Dictionary<string, string>();
        foreach (string dosya in Directory.GetFiles(tam, "*", SearchOption.AllDirectories))
        {
            // Names become relative, forward-slashed and lowercase, e.g.
            // "…\kalici\Sub\A_1a2b3c4d.PNG" becomes "sub/a_1a2b3c4d.png".
            string ad = dosya.Substring(tam.Length).Replace('\\', '/').ToLowerInvariant();
            if (ad == "index.txt") continue;
            // Yarıda kalmış index yazımının artığı.
            if (ad == "index.txt.yeni") { try { File.Delete(dosya); } catch { } continue; }
            try
            {
                // Checked before the hash pattern, so partial writes are deleted whatever their
                // name.
                if (KaliciGecici.IsMatch(ad)) { File.Delete(dosya); s.Gecici++; continue; }
                FileInfo fi = new FileInfo(dosya);
                Match m = KaliciAd.Match(ad);
                // Files without a hash suffix are not verified, but their sizes still count for
                // the index check.
                if (!m.Success) { boyutlar[ad] = fi.Length; continue; }
                s.Taranan++;
                string imza = fi.Length + "\t" + fi.LastWriteTimeUtc.Ticks;
                string eski;
                // When size and write time are unchanged, the earlier result is reused without
                // hashing.
                if (onbellek.TryGetValue(ad, out eski) && eski == imza) { boyutlar[ad] = fi.Length; onbellekYeni[ad] = imza; continue; }
                s.Hesaplanan++;
                string h;
                using (MD5 md5 = MD5.Create())
                using (FileStream fs = new FileStream(dosya, FileMode.Open, FileAccess.Read, FileShare.Read, 65536))
                {
                    StringBuilder sb = new StringBuilder();
                    foreach (byte b in md5.ComputeHash(fs)) sb.Append(b.ToString("x2"));
                    h = sb.ToString();
                }
                // The name carries hex characters 9 to 16 of the MD5 (Substring(8, 8)), e.g. an
                // MD5 starting "00112233aabbccdd" matches the suffix "_aabbccdd".
                if (h.Substring(8, 8) == m.Groups[1].Value) { boyutlar[ad] = fi.Length; onbellekYeni[ad] = imza; continue; }
                // A mismatching file is deleted and left out of boyutlar, so its index line is
                // dropped below.
                File.Delete(dosya);
                s.Silinen++;
                s.Silinenler.Add(ad);
            }
            catch (Exception e) { Log("kalici denetim " + ad + ": " + e.Message); }
        }
        // Index lines are "name TAB size"; a line is kept only if its file survived above with
        // exactly that size.
        string index = Path.Combine(tam, "index.txt");
        if (File.Exists(index))
        {
            List<string> tutulan = new List<string>();
            HashSet<string> gorulen = new HashSet<string>();
            bool degisti = false;
            foreach (string ham in File.ReadAllLines(index, Encoding.UTF8))
            {
                string satir = ham.TrimEnd('\r');
                int t = satir.IndexOf('\t');
                // Blank lines are skipped without a rewrite; any other line without a tab forces
                // one.
                if (t <= 0) { if (satir.Length > 0) degisti = true; continue; }
                string ad = satir.Substring(0, t);
                long boyut;
                long gBoyut;
                // e.g. "a_1a2b3c4d.png\t500" is dropped when the file is 480 bytes, missing, or
                // was deleted above; names are looked up exactly against the lowercase keys.
                if (!Int64.TryParse(satir.Substring(t + 1), out boyut) || !boyutlar.TryGetValue(ad, out gBoyut) || gBoyut != boyut)
                {
                    s.IndexDusen++;
                    degisti = true;
                    continue;
                }
                // A repeated name keeps only its first line and is not counted in IndexDusen.
                if (!gorulen.Add(ad)) { degisti = true; continue; }
                tutulan.Add(satir);
            }
            // Written to ".yeni" and then copied over the index; a ".yeni" left by an interrupted
            // run is deleted by the scan above on the next call.
            if (degisti)
            {
                string yaz = index + ".yeni";
                File.WriteAllText(yaz, tutulan.Count > 0 ? string.Join("\n", tutulan.ToArray()) + "\n" : "", new UTF8Encoding(false));
                File.Copy(yaz, index, true);
                File.Delete(yaz);
            }
        }
        // The signature file may sit outside the audited folder, so its directory is created; only
        // verified entries are written.
        try { Directory.CreateDirectory(Path.GetDirectoryName(onbellekDosyasi)); List<string> o = new List<string>(); foreach (KeyValuePair<string, string> p in onbellekYeni) o.Add(p.Key + "\t" + p.Value); File.WriteAllLines(onbellekDosyasi, o.ToArray(), new UTF8Encoding(false)); } catch { }
        } catch (Exception e) { s.Atlandi = "hata: " + e.Message; Log("kalici denetim hatasi: " + e.Message); } }
        // Set after the lock is released, so the time includes any wait for kaliciKilit.
        s.Ms = sw.ElapsedMilliseconds;
        return s;
    }
}
