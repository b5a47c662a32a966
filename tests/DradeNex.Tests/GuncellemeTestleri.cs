/*
 * Exercises Baslat's update paths and checks what lands on disk. Game tests empty Surumler,
 * install through OyunGuncelle via Kur, then check the version folders, the reported messages and
 * progress, and SonSurum. Launcher tests first write a known body at KendiYolu, so the set-aside
 * DradeNex.eski*.exe copy can be recognized.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Windows.Forms;
using Xunit;

public class GuncellemeTestleri : Temel
{
    /// <summary>
    /// Collects every status text in yazilan and the first number of each progress call in
    /// ilerleme, then returns OyunGuncelle's result, which is true when a version was installed.
    /// </summary>
    static bool Kur(Dictionary<string, string> m, List<string> yazilan, List<long> ilerleme)
    {
        return Baslat.OyunGuncelle(m, delegate(string s) { yazilan.Add(s); }, delegate(long a, long t) { ilerleme.Add(a); });
    }

    /// <summary>
    /// Each case below differs from the good manifest only in the one field replaced here.
    /// </summary>
    static Dictionary<string, string> Degistir(string anahtar, string deger)
    {
        Dictionary<string, string> m = Ortak.Manifest(); m[anahtar] = deger; return m;
    }

    [Fact]
    public void Manifest_StandInImzasiniReddeder()
    {
        // Assert.Throws<Exception> matches the exact type only, so a derived exception type would
        // fail this test.
        Exception e = Assert.Throws<Exception>(delegate { Baslat.Manifest(); });
        Assert.Equal("güncelleme imzası geçersiz", e.Message);
    }

    [Fact]
    public void OyunGuncelle_PaketiKurar_KuralDisiniReddeder()
    {
        if (Directory.Exists(Baslat.Surumler)) Directory.Delete(Baslat.Surumler, true);
        List<string> yazilan = new List<string>(); List<long> ilerleme = new List<long>();
        Assert.True(Kur(Ortak.Manifest(), yazilan, ilerleme));
        string d = Path.Combine(Baslat.Surumler, "1.2.0");
        // The launcher, Main.swf and the runtime DLL must all be in the 1.2.0 folder, with no
        // other version folder beside it.
        Assert.True(File.Exists(Path.Combine(d, "DradeNex.exe")) && File.Exists(Path.Combine(d, "Main.swf")) && File.Exists(Path.Combine(d, "Adobe AIR/Versions/1.0/Adobe AIR.dll")));
        Assert.Equal(new[] { "1.2.0" }, Array.ConvertAll(Directory.GetDirectories(Baslat.Surumler), Path.GetFileName));
        Assert.Contains(-1L, ilerleme); Assert.Contains("Oyun indiriliyor 1.2.0…", yazilan);
        // The same version, also written longer, and an older one install nothing.
        Assert.False(Kur(Ortak.Manifest(), yazilan, ilerleme));
        Assert.False(Kur(Degistir("surum", "1.2"), yazilan, ilerleme));
        Assert.False(Kur(Degistir("surum", "1.1.9"), yazilan, ilerleme));
        // A version with a non-numeric part is rejected outright rather than skipped.
        Assert.Equal("bozuk sürüm", Assert.Throws<Exception>(delegate { Kur(Degistir("surum", "1.3-beta"), yazilan, ilerleme); }).Message);
        // Only the package address differs from an acceptable 1.3 manifest, so the refusal comes
        // from the address alone; the same holds for the digest case below.
        Dictionary<string, string> m = Degistir("surum", "1.3"); m["paket"] = "https://baska.example/client/guncelleme/DradeNex-1.2.0.zip";
        Assert.Equal("paket adresi kabul edilmedi", Assert.Throws<Exception>(delegate { Kur(m, yazilan, ilerleme); }).Message);
        m = Degistir("surum", "1.3"); m["sha256"] = new string('0', 64);
        Assert.Equal("paket doğrulanamadı", Assert.Throws<Exception>(delegate { Kur(m, yazilan, ilerleme); }).Message);
        Assert.Equal("1.2.0", Baslat.SonSurum());
    }

    [Fact]
    public void OyunGuncelle_KesilenIndirme_RangeIleSurer()
    {
        if (Directory.Exists(Baslat.Surumler)) Directory.Delete(Baslat.Surumler, true);
        // After the POST to /kes, the install must still succeed, but on a second attempt, which
        // the user sees as a resume message and the log records as attempt 1.
        using (WebClient w = new WebClient()) w.UploadString("https://launcher-host.example/kes", "");
        List<string> yazilan = new List<string>(); List<long> ilerleme = new List<long>();
        Assert.True(Kur(Ortak.Manifest(), yazilan, ilerleme));
        Assert.Contains("Bağlantı yavaş, indirme kaldığı yerden sürüyor… (2. deneme)", yazilan);
        Assert.Contains("indirme denemesi 1 (", Baslat.LogSonu(30));
        Assert.Equal("1.2.0", Baslat.SonSurum());
    }

    [Fact]
    public void BaslaticiGuncelle_Degistirir_EskisiniAyirir_EslesinceIndirmez()
    {
        Directory.CreateDirectory(Baslat.Root);
        File.WriteAllText(Baslat.KendiYolu, "eski baslatici");
        Dictionary<string, string> m = Ortak.Manifest();
        Assert.True(Baslat.BaslaticiGuncelle(m));
        Assert.Equal(m["baslatici_sha256"], Baslat.Sha256(File.ReadAllBytes(Baslat.KendiYolu)));
        // The old body survives under a DradeNex.eski*.exe name; with the hash now matching, the
        // next call returns false.
        Assert.Contains(Directory.GetFiles(Baslat.Root, "DradeNex.eski*.exe"), delegate(string f) { return File.ReadAllText(f) == "eski baslatici"; });
        Assert.False(Baslat.BaslaticiGuncelle(m));
    }

    [Fact]
    public void Temizle_IkiYeniyiTutar_SayisalSira()
    {
        // Temizle keeps the two highest versions by number: 1.10 beats 1.9 since 10 > 9, so 1.2.0
        // goes, where a text comparison would rank 1.9 first.
        Ortak.OyunKoy(true, "1.9", true); Ortak.OyunKoy(false, "1.10", true); Ortak.OyunKoy(false, "1.2.0", true);
        Baslat.Temizle();
        string[] kalan = Array.ConvertAll(Directory.GetDirectories(Baslat.Surumler), Path.GetFileName); Array.Sort(kalan);
        Assert.Equal(new[] { "1.10", "1.9" }, kalan);
        Assert.Equal("1.10", Baslat.SonSurum());
        // 1.2 and 1.2.0 compare equal, which is why the '1.2' manifest installed nothing.
        Assert.Equal(0, Baslat.Karsilastir("1.2", "1.2.0"));
    }

    [Fact]
    public void Kur_KendiniKopyalar_FarkliEskiyiAyirir_EskiZipleriSiler()
    {
        Directory.CreateDirectory(Baslat.Root);
        File.WriteAllText(Baslat.KendiYolu, "farkli");
        File.WriteAllText(Path.Combine(Baslat.Root, "DradeNex.eski-1.exe"), "artik");
        string eskiZip = Path.Combine(Path.GetTempPath(), "DradeNex-test-eski.zip"), yeniZip = Path.Combine(Path.GetTempPath(), "DradeNex-test-yeni.zip");
        // Of two empty temp zips, Kur must delete the one dated two hours back and keep the fresh
        // one.
        File.WriteAllText(eskiZip, ""); File.SetLastWriteTime(eskiZip, DateTime.Now.AddHours(-2)); File.WriteAllText(yeniZip, "");
        Baslat.Kur();
        Assert.Equal(Baslat.Sha256(File.ReadAllBytes(Application.ExecutablePath)), Baslat.Sha256(File.ReadAllBytes(Baslat.KendiYolu)));
        // The earlier 'artik' copy is gone, and only the replaced 'farkli' body is set aside.
        Assert.Equal(new[] { "farkli" }, Array.ConvertAll(Directory.GetFiles(Baslat.Root, "DradeNex.eski*.exe"), File.ReadAllText));
        Assert.False(File.Exists(eskiZip)); Assert.True(File.Exists(yeniZip)); File.Delete(yeniZip);
        Assert.Contains("kisayol olmadi", Baslat.LogSonu(10));
    }
}
