/*
 * Drives the Play button of a live AnaPencere over an installed game and checks the status text,
 * logs, help dialogs and reports after the game exits. OYUN_KOD selects the game's exit code and
 * is cleared in finally, so later tests start clean.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using Xunit;

public class OynaTestleri : Temel
{
    /// <summary>
    /// Clicks 10 px inside the top-left corner of the main button.
    /// </summary>
    static void Oyna(AnaPencere f) { f.Tikla(new Point(AnaPencere.anaDugme.X + 10, AnaPencere.anaDugme.Y + 10)); }

    [Fact]
    public void Oyna_TemizCikis_SonraKod3AciklanirRaporlanirYardimAcilir()
    {
        Ortak.OyunKoy(true, "1.2.0", true);
        if (File.Exists(Baslat.OyunLogYolu)) File.Delete(Baslat.OyunLogYolu);
        Ortak.Pencerede(delegate(AnaPencere f)
        {
            Ortak.Bekle(delegate { return f.hazir && !f.mesgul; });
            // With OYUN_KOD cleared, the game exits with 0, which the log records next to the
            // version folder.
            Environment.SetEnvironmentVariable("OYUN_KOD", null);
            Oyna(f);
            Assert.True(f.oyunAcik);
            Ortak.Bekle(delegate { return !f.oyunAcik; });
            Assert.StartsWith("Hazır", f.durum);
            Assert.Contains("/surumler/1.2.0, cikis 0", File.ReadAllText(Baslat.OyunLogYolu));
            Environment.SetEnvironmentVariable("OYUN_KOD", "3");
            try
            {
                // The help dialog is answered with Cancel, so only its texts are collected.
                List<string> yardim = Ortak.YardimCevapla(DialogResult.Cancel);
                Oyna(f);
                Ortak.Bekle(delegate { return yardim.Count > 0; });
                Assert.Contains("Oyun kapandı: oyun dosyaları eksik (antivirüs karantinaya almış olabilir).", yardim);
                Assert.Contains("kod 0x00000003: oyun dosyaları eksik", f.durum);
            }
            finally { Environment.SetEnvironmentVariable("OYUN_KOD", null); }
        });
        // The report carries the code in hex and the log's URL masked after the '?'.
        Ortak.Rapor("oyun-cikis", "\"kod\":\"0x00000003\"", "cikis 3", "giris?…");
        Assert.Contains("oyun kapandi, kod 3", Baslat.LogSonu(20));
    }

    [Fact]
    public void Oyna_MainSwfYok_YardimAcilir_OnarSurumuSilipYenidenHazirlar()
    {
        // The version is placed without Main.swf, so Play must open the help instead of the game.
        string surum = Ortak.OyunKoy(true, "1.2.0", false);
        Ortak.Pencerede(delegate(AnaPencere f)
        {
            Ortak.Bekle(delegate { return f.hazir && !f.mesgul; });
            // Answering Yes chooses the repair.
            List<string> yardim = Ortak.YardimCevapla(DialogResult.Yes);
            Oyna(f);
            Assert.Contains("DradeNex – Oyun açılamadı", yardim);
            Assert.Contains(yardim, delegate(string s) { return s.StartsWith("Oyun dosyası eksik: Main.swf."); });
            // No antivirus is found here, so the generic steps show, with the folder to exclude.
            Assert.Contains("Bilgisayarındaki antivirüs programında şu iki adımı uygula:", yardim);
            Assert.Contains(Baslat.Root, yardim);
            // "Oyunu onar" removed the broken version and ran the start-up work again.
            Assert.False(Directory.Exists(surum));
            Ortak.Bekle(delegate { return !f.mesgul; });
            Assert.True(f.tekrarDene);
        });
        Ortak.Rapor("av-yardim", "\"baslik\":\"Oyun açılamadı\"");
    }
}
