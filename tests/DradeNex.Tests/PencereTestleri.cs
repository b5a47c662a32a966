/*
 * Tests the main window: start-up without and with an installed game, the news parser, the
 * rendered preview PNGs and the settings panel. Window tests run inside Ortak.Pencerede and wait
 * on the public mesgul, hazir and tekrarDene flags rather than on timing.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using Xunit;

public class PencereTestleri : Temel
{
    /// <summary>
    /// Finds the centre of the rectangle using integer halves.
    /// </summary>
    static Point Orta(Rectangle r) { return new Point(r.X + r.Width / 2, r.Y + r.Height / 2); }

    [Fact]
    public void Acilis_StandInSunucusunda_OyunsuzTekrarDene_OyunlaHazir()
    {
        if (Directory.Exists(Baslat.Surumler)) Directory.Delete(Baslat.Surumler, true);
        Ortak.Pencerede(delegate(AnaPencere f)
        {
            Ortak.Bekle(delegate { return !f.mesgul; });
            // Even though the manifest fails, start-up has installed the running executable at
            // KendiYolu and still loaded the news and missing-components lists.
            Assert.Equal(Baslat.Sha256(File.ReadAllBytes(Application.ExecutablePath)), Baslat.Sha256(File.ReadAllBytes(Baslat.KendiYolu)));
            Assert.Contains("güncelleme imzası geçersiz", f.durum);
            Assert.True(f.tekrarDene); Assert.False(f.hazir);
            Assert.Equal(4, f.haberler.Count);
            Assert.Equal("https://oyun.example/haberler/kis.html", f.haberler[0].Link);
            Assert.NotEmpty(f.eksikler);
            // "Tekrar dene" runs the start-up work again, which now finds an installed game.
            Ortak.OyunKoy(true, "1.2.0", true);
            f.Tikla(Orta(AnaPencere.anaDugme));
            // The click starts the work at once, so the window is busy right after it returns.
            Assert.True(f.mesgul);
            Ortak.Bekle(delegate { return !f.mesgul; });
            Assert.True(f.hazir); Assert.False(f.tekrarDene);
            Assert.Contains("kurulu sürüm 1.2.0", f.durum);
        });
    }

    [Fact]
    public void Haberler_KisaSatirinAlanlariBosKalir_BosSatirAtlanir()
    {
        // Both \r\n and \n end a line, the empty line yields no item, and fields a line lacks come
        // back as empty strings rather than null.
        List<Haber> h = AnaPencere.HaberleriAyir("Duyuru\tBaşlık\r\n\r\nBakım\n");
        Assert.Equal(2, h.Count);
        Assert.Equal("Başlık", h[0].Baslik); Assert.Equal("", h[0].Tarih); Assert.Equal("", h[0].Link);
        Assert.Equal("Bakım", h[1].Tur); Assert.Equal("", h[1].Baslik);
    }

    [Fact]
    public void Onizleme_PngCizer_HazirVeAyarlar()
    {
        Color koz = Color.FromArgb(214, 90, 38), gri = Color.FromArgb(80, 62, 48), kart = Color.FromArgb(38, 30, 25);
        // No flags, --hazir alone, and --hazir with --ayarlar: three window states, each drawn to
        // a 1024×683 PNG.
        string[][] secenekler = { new string[0], new[] { "--hazir" }, new[] { "--hazir", "--ayarlar" } };
        for (int i = 0; i < 3; i++)
        {
            string png = Path.Combine(Ortak.Profil, "onizleme" + i + ".png");
            List<string> a = new List<string> { "--onizle", "--resim", png }; a.AddRange(secenekler[i]);
            Assert.Equal(0, Ortak.Calistir(true, a.ToArray()));
            using (Bitmap b = new Bitmap(png))
            {
                Assert.Equal(new Size(1024, 683), b.Size);
                // The main button is live only in the ready window; the settings panel covers the news.
                Assert.Equal((i > 0 ? koz : gri).ToArgb(), b.GetPixel(790, 572).ToArgb());
                Assert.Equal(i == 2, b.GetPixel(216, 134).ToArgb() == kart.ToArgb());
            }
        }
    }

    [Fact]
    public void Ayarlar_DenetimdenSonra_BoyutlarVeZaman()
    {
        Ortak.Pencerede(delegate(AnaPencere f)
        {
            Ortak.Bekle(delegate { return !f.mesgul; });
            // Root and Onbellek are emptied only after start-up work ends, so the sizes shown are
            // exactly those of the filler files.
            foreach (string d in new[] { Baslat.Root, Baslat.Onbellek }) if (Directory.Exists(d)) Directory.Delete(d, true);
            Directory.CreateDirectory(Baslat.Kalici); Directory.CreateDirectory(Baslat.Root);
            // The 3 and 2 MiB fillers show as 3.0 and 2.0 MB; ToString uses the current culture,
            // as the window's text must.
            File.WriteAllBytes(Path.Combine(Baslat.Root, "dolgu.bin"), new byte[3 * 1048576]);
            File.WriteAllBytes(Path.Combine(Baslat.Onbellek, "dolgu.bin"), new byte[2 * 1048576]);
            File.WriteAllText(Path.Combine(Baslat.Kalici, "bozuk_00000000.png"), "x");
            // The cache check in the window deletes the bad file and reports it.
            Baslat.KaliciSonuc s = Baslat.KaliciDenetle();
            Assert.Equal(1, s.Silinen);
            Ortak.Rapor("kalici-denetim", "bozuk_00000000.png");
            // The settings button toggles: the first click fills ayarlar, and the second sets it
            // to null.
            f.Tikla(new Point(AnaPencere.ayarDugme.X + 5, AnaPencere.ayarDugme.Y + 5));
            Assert.NotNull(f.ayarlar);
            string metin = string.Join("\n", f.ayarlar);
            Assert.Contains("Başlatıcı sürümü: 3.1", metin);
            Assert.Contains("Oyun sürümü: ", metin);
            Assert.Contains(Baslat.Root + " (" + 3.0.ToString("0.0") + " MB)", metin);
            Assert.Contains(Baslat.Onbellek + " (" + 2.0.ToString("0.0") + " MB)", metin);
            // The last cache check time is shown in local time.
            Assert.Contains(Baslat.SonKaliciDenetim.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss"), metin);
            f.Tikla(new Point(AnaPencere.ayarDugme.X + 5, AnaPencere.ayarDugme.Y + 5));
            Assert.Null(f.ayarlar);
        });
    }
}
