using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.ExceptionServices;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Xunit;

// Tests share Baslat's static folders, mutexes and the stand-in server, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>Every test class derives from this, so the temporary profile is set before Baslat's folders are read.</summary>
public abstract class Temel
{
    protected Temel() { Ortak.Hazirla(); }
}

static class Ortak
{
    public static readonly string Profil = Path.Combine(Path.GetTempPath(), "dradenex-test-" + Guid.NewGuid().ToString("N"));
    public static string Stubs, Oyun;

    public static void Hazirla()
    {
        if (Stubs != null) return;
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Profil, "data"));
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Profil, "config"));
        string d = AppDomain.CurrentDomain.BaseDirectory;
        while (!Directory.Exists(Path.Combine(d, "stubs"))) d = Path.GetDirectoryName(d.TrimEnd('/'));
        Stubs = Path.Combine(d, "stubs");
        Oyun = Path.Combine(Stubs, "uretilen/paket/DradeNex/DradeNex.exe");
    }

    /// <summary>The stand-in's manifest read into a dictionary of the test's own (its signature is rightly refused).</summary>
    public static Dictionary<string, string> Manifest()
    {
        Dictionary<string, string> m = new Dictionary<string, string>();
        foreach (string s in File.ReadAllLines(Path.Combine(Stubs, "www/client/guncelleme/manifest.txt"))) { int i = s.IndexOf('='); if (i > 0) m[s.Substring(0, i)] = s.Substring(i + 1); }
        return m;
    }

    /// <summary>Puts a version of the stand-in game under Surumler, after removing every other.</summary>
    public static string OyunKoy(bool tek, string surum, bool mainSwf)
    {
        if (tek && Directory.Exists(Baslat.Surumler)) Directory.Delete(Baslat.Surumler, true);
        string d = Path.Combine(Baslat.Surumler, surum);
        Directory.CreateDirectory(Path.Combine(d, "Adobe AIR/Versions/1.0"));
        File.Copy(Oyun, Path.Combine(d, "DradeNex.exe"), true);
        File.WriteAllText(Path.Combine(d, "Adobe AIR/Versions/1.0/Adobe AIR.dll"), "");
        if (mainSwf) File.WriteAllText(Path.Combine(d, "Main.swf"), "");
        return d;
    }

    /// <summary>The launcher as its users start it: mono DradeNex.exe with the test's profile.</summary>
    public static int Calistir(bool ekran, params string[] args)
    {
        ProcessStartInfo p = new ProcessStartInfo("mono", "\"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "DradeNex.exe") + "\" " + string.Join(" ", Array.ConvertAll(args, delegate(string a) { return "\"" + a + "\""; })));
        p.UseShellExecute = false;
        p.EnvironmentVariables["MONO_IOMAP"] = "all";
        if (!ekran) p.EnvironmentVariables.Remove("DISPLAY");
        using (Process c = Process.Start(p)) { Assert.True(c.WaitForExit(90000), "DradeNex.exe did not end"); return c.ExitCode; }
    }

    /// <summary>Waits for the stand-in server to have received a report of this kind holding every piece.</summary>
    public static string Rapor(string olay, params string[] parcalar)
    {
        for (int i = 0; i < 300; i++)
        {
            using (StreamReader r = new StreamReader(new FileStream(Path.Combine(Stubs, "uretilen/raporlar.jsonl"), FileMode.Open, FileAccess.Read, FileShare.ReadWrite), Encoding.UTF8))
                foreach (string s in r.ReadToEnd().Split('\n'))
                    if (s.Contains("\"olay\":\"" + olay + "\"") && Array.TrueForAll(parcalar, delegate(string p) { return s.Contains(p); })) return s;
            Thread.Sleep(50);
        }
        throw new Exception("no report " + olay + " with " + string.Join(", ", parcalar));
    }

    /// <summary>Runs the main window on an STA thread of its own, as Main does, and closes it afterwards.</summary>
    public static void Pencerede(Action<AnaPencere> is_)
    {
        Exception hata = null;
        Thread t = new Thread(delegate()
        {
            try { using (AnaPencere f = new AnaPencere()) { f.Show(); try { is_(f); } finally { f.Close(); } } }
            catch (Exception e) { hata = e; }
        });
        t.SetApartmentState(ApartmentState.STA); t.Start(); t.Join();
        if (hata != null) ExceptionDispatchInfo.Capture(hata).Throw();
    }

    /// <summary>Pumps the window's messages until the condition holds.</summary>
    public static void Bekle(Func<bool> kosul)
    {
        DateTime son = DateTime.Now.AddSeconds(90);
        while (!kosul()) { if (DateTime.Now > son) throw new TimeoutException(); Application.DoEvents(); Thread.Sleep(20); }
    }

    /// <summary>When the antivirus help opens, gathers its texts and answers it with the given result.</summary>
    public static List<string> YardimCevapla(DialogResult sonuc)
    {
        List<string> metinler = new List<string>();
        System.Windows.Forms.Timer z = new System.Windows.Forms.Timer(); z.Interval = 100;
        z.Tick += delegate
        {
            foreach (Form f in Application.OpenForms)
                if (f.Modal && f.Text.StartsWith("DradeNex – ")) { z.Stop(); metinler.Add(f.Text); Topla(f, metinler); f.DialogResult = sonuc; return; }
        };
        z.Start();
        return metinler;
    }

    static void Topla(Control c, List<string> l) { foreach (Control a in c.Controls) { l.Add(a.Text); Topla(a, l); } }
}
