/*
 * Runs launcher commands through Ortak.Calistir and checks their exit code 0 and their output
 * files; a crash run goes through a separate Mono process. The cache-check test builds a folder
 * whose file names carry an MD5 fragment of their contents. It then runs the check twice with the
 * same cache file and compares the summary line and the rewritten index files.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Xunit;

public class KomutTestleri : Temel
{
    /// <summary>
    /// Returns the lowercase hex MD5 of the UTF-8 text; characters 8 to 15 of it end the file names
    /// below.
    /// </summary>
    static string Md5(string s)
    {
        using (MD5 m = MD5.Create()) return BitConverter.ToString(m.ComputeHash(Encoding.UTF8.GetBytes(s))).Replace("-", "").ToLowerInvariant();
    }

    [Fact]
    public void KaliciDenetle_Komutu_SilerIndexleriYazar_IkinciTurdaHesaplamaz()
    {
        string ust = Path.Combine(Ortak.Profil, "harita-" + Guid.NewGuid().ToString("N")), dir = Path.Combine(ust, "kalici");
        Directory.CreateDirectory(Path.Combine(dir, "alt"));
        string iyi = "alt/iyi_" + Md5("iyi").Substring(8, 8) + ".png", boy = "boy_" + Md5("boy").Substring(8, 8) + ".png";
        File.WriteAllText(Path.Combine(dir, iyi), "iyi"); File.WriteAllText(Path.Combine(dir, boy), "boy");
        // iyi and boy end in the fragment of their own content and are kept, while kotu does not
        // and is expected to be deleted; the .yaz123 leftover counts only as gecici.
        File.WriteAllText(Path.Combine(dir, "kotu_00000000.png"), "kotu");
        File.WriteAllText(Path.Combine(dir, "yarim.png.yaz123"), "y");
        // Of three index lines, yok names no file and boy's number 99 differs from the three bytes
        // written, so only iyi's line must remain, giving "index'ten dusen 2".
        File.WriteAllText(Path.Combine(dir, "index.txt"), iyi + "\t3\nyok_12345678.png\t4\n" + boy + "\t99\n");
        File.WriteAllText(Path.Combine(ust, "p1.bin"), "p1"); File.WriteAllText(Path.Combine(ust, "p2.bin"), "p2");
        // The package index gives p2.bin the MD5 of other text, so p2.bin is deleted and its line
        // dropped while p1 stays.
        File.WriteAllText(Path.Combine(ust, "index.txt"), "p1.bin\t" + Md5("p1") + "\np2.bin\t" + Md5("yanlis") + "\n");
        string sonuc = Path.Combine(ust, "sonuc.txt"), onbellek = Path.Combine(ust, "onbellek.txt");
        // The folder is given with a trailing separator, as a user may type it.
        Assert.Equal(0, Ortak.Calistir(false, "--kalici-denetle", dir + "/", onbellek, sonuc));
        // taranan counts only the three .png files, and the bracket lists what was deleted.
        Assert.Matches(@"^taranan 3, hesaplanan 3, silinen 1, index'ten dusen 2, gecici 1; paket: taranan 2, hesaplanan 2, silinen 1, index'ten dusen 1; \d+ ms \[kotu_00000000.png harita/p2.bin\]$", File.ReadAllText(sonuc).Trim('\uFEFF'));
        Assert.False(File.Exists(Path.Combine(dir, "kotu_00000000.png")) || File.Exists(Path.Combine(dir, "yarim.png.yaz123")) || File.Exists(Path.Combine(ust, "p2.bin")));
        Assert.True(File.Exists(Path.Combine(dir, iyi)) && File.Exists(Path.Combine(dir, boy)));
        Assert.Equal(iyi + "\t3\n", File.ReadAllText(Path.Combine(dir, "index.txt")));
        Assert.Equal("p1.bin\t" + Md5("p1") + "\n", File.ReadAllText(Path.Combine(ust, "index.txt")));
        // The second run uses the same cache file, so nothing is hashed again and only the
        // surviving files are scanned.
        Assert.Equal(0, Ortak.Calistir(false, "--kalici-denetle", dir, onbellek, sonuc));
        Assert.StartsWith("taranan 2, hesaplanan 0, silinen 0, index'ten dusen 0, gecici 0; paket: taranan 1, hesaplanan 0,", File.ReadAllText(sonuc).Trim('\uFEFF'));
    }

    [Fact]
    public void Tani_Komutu_SistemSatirlariVeMaskeliSon15OyunSatiri()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Baslat.OyunLogYolu));
        StringBuilder log = new StringBuilder();
        // Writes twenty CRLF lines, each ending in a URL with a query.
        for (int i = 1; i <= 20; i++) log.Append("satir " + i + " https://oyun.example/harita?oturum=" + i + "\r\n");
        File.WriteAllText(Baslat.OyunLogYolu, log.ToString());
        string cikti = Path.Combine(Ortak.Profil, "tani.txt");
        Assert.Equal(0, Ortak.Calistir(false, "--tani", cikti));
        string t = File.ReadAllText(cikti);
        Assert.Contains("Windows: ", t); Assert.Contains("Ekran kartı: ", t); Assert.Contains("\nEksik: ", t);
        // Only the last 15 lines appear, each cut after the '?' with an ellipsis and ending in \n,
        // so the query value never reaches the output.
        Assert.Contains("satir 6 https://oyun.example/harita?…\n", t); Assert.Contains("satir 20 https://oyun.example/harita?…", t);
        Assert.DoesNotContain("satir 5 ", t); Assert.DoesNotContain("oturum=", t);
    }

    [Fact]
    public void AvResim_Komutu_UrunluVeUrunsuzPencereBoyundaPng()
    {
        int[] boy = new int[2];
        for (int i = 0; i < 2; i++)
        {
            string png = Path.Combine(Ortak.Profil, "av" + i + ".png");
            // The second run passes an extra argument, and its image height is compared with the
            // first below.
            Assert.Equal(0, i == 0 ? Ortak.Calistir(true, "--avresim", png) : Ortak.Calistir(true, "--avresim", png, "eset"));
            using (Bitmap b = new Bitmap(png)) { Assert.InRange(b.Width, 580, 600); Assert.InRange(b.Height, 300, 700); boy[i] = b.Height; }
        }
        // ESET's own steps are longer than the generic ones, so its window is taller.
        Assert.True(boy[1] > boy[0]);
    }

    [Fact]
    public void Cokme_ArayuzdekiHata_LogRaporMesajVeCikisKodu1()
    {
        // Mono's C# shell starts the launcher's Main on a thread; a timer of that thread throws once the window
        // runs, and another answers the crash message, as a user would.
        string betik = Path.Combine(Ortak.Profil, "cokme.csx"), hata = "deneme-" + Guid.NewGuid().ToString("N");
        // The script loads the launcher assembly from the test folder and calls its non-public
        // static Main through reflection with no arguments.
        File.WriteAllText(betik, "LoadAssembly(\"System.Windows.Forms\"); LoadAssembly(\"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "DradeNex.exe") + "\");\n" +
            "using System.Windows.Forms;\nvar t = new System.Threading.Thread(delegate() {\n" +
            "  var z = new Timer { Interval = 2000 }; z.Tick += delegate { z.Stop(); throw new Exception(\"" + hata + "\"); }; z.Start();\n" +
            "  var k = new Timer { Interval = 200 }; k.Tick += delegate { foreach (Form f in Application.OpenForms) if (f.Modal) { Console.WriteLine(\"mesaj: \" + f.Text); f.DialogResult = DialogResult.OK; } }; k.Start();\n" +
            "  ((Action<string[]>)Delegate.CreateDelegate(typeof(Action<string[]>), Type.GetType(\"Baslat, DradeNex\").GetMethod(\"Main\", System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic)))(new string[0]); });\n" +
            "t.Start(); t.Join();\n");
        ProcessStartInfo p = new ProcessStartInfo("csharp", "\"" + betik + "\""); p.UseShellExecute = false; p.RedirectStandardOutput = true;
        // MONO_IOMAP=all lets Mono resolve paths regardless of letter case or separator style.
        p.EnvironmentVariables["MONO_IOMAP"] = "all";
        using (Process c = Process.Start(p))
        {
            // Standard output is read to the end before waiting, so a full pipe cannot stall the
            // child.
            string cikti = c.StandardOutput.ReadToEnd();
            // The crash must end the process with code 1 within 90 s, after a modal dialog whose
            // title starts with DradeNex has appeared.
            Assert.True(c.WaitForExit(90000));
            Assert.Equal(1, c.ExitCode);
            Assert.Contains("mesaj: DradeNex", cikti);
        }
        // The unique message ties the COKME log line and the cokme report to this run.
        Assert.Contains("COKME Exception: " + hata + " @ ", Baslat.LogSonu(50));
        Ortak.Rapor("cokme", hata);
    }
}
