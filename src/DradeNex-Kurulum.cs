/*
 * A game launcher window. When it is first shown, a background thread runs the install and update
 * steps through Baslat and posts the results back to the UI thread through Ui. A 33 ms timer moves
 * the sparks and repaints. Ciz draws everything from the shared state fields and rebuilds the
 * clickable rectangles, which Tikla then hit-tests. The flags mesgul, hazir, tekrarDene and
 * oyunAcik decide whether the main button starts the game, retries, or does nothing. Oyna starts
 * the game and a watcher thread waits for it to exit.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;

/// <summary>
/// One news row. Every field starts as "", so Ciz can test Length without checking for null.
/// </summary>
internal class Haber {
    public string Tur = "", Baslik = "", Tarih = "", Link = "";
}

/// <summary>
/// One spark particle. Vx and Vy are pixels moved per tick, and Yas counts ticks up to Omur, after
/// which the spark is replaced. Boy is its diameter.
/// </summary>
internal class Kivilcim {
    public float X, Y, Vx, Vy, Omur, Yas, Boy;
}

/// <summary>
/// Ana pencere: açılışta kurulum ve güncellemeyi arka planda yürütür, haberleri, durumu ve
/// kıvılcımları çizer; OYNA oyunu başlatır, Ayarlar paneli açıp kapatır.
/// </summary>
sealed class AnaPencere : Form
{
    static readonly Color Zemin = Color.FromArgb(24, 19, 16), Kart = Color.FromArgb(38, 30, 25), Cizgi = Color.FromArgb(80, 62, 48),
        Altin = Color.FromArgb(232, 180, 90), Koz = Color.FromArgb(214, 90, 38), Yazi = Color.FromArgb(236, 227, 216), Soluk = Color.FromArgb(168, 153, 138);
    // Ciz saniyede otuz kez çalışır; yazı tipleri bir kez yapılır.
    static readonly Font Buyuk = new Font("Segoe UI Semibold", 34f), Orta = new Font("Segoe UI Semibold", 12f), Kucuk = new Font("Segoe UI", 9.5f), DugmeYazi = new Font("Segoe UI Semibold", 20f);

    /// <summary>
    /// Used only by the constructor, the timer Tick and YeniKivilcim, so it is only touched on the
    /// UI thread.
    /// </summary>
    readonly Random rnd = new Random();
    readonly List<Kivilcim> kivilcimlar = new List<Kivilcim>();
    /// <summary>
    /// This is a WinForms timer, so Tick runs on the UI thread and can change kivilcimlar while Ciz
    /// reads it without locking.
    /// </summary>
    readonly System.Windows.Forms.Timer zamanlayici = new System.Windows.Forms.Timer();
    // Ciz'in çizdiği tıklanabilir alanlar: haberlerin ve eksik bileşenlerin bağlantıları.
    readonly List<KeyValuePair<Rectangle, string>> baglantilar = new List<KeyValuePair<Rectangle, string>>();
    /// <summary>
    /// These client-area rectangles are used both for drawing and for hit-testing in Tikla.
    /// </summary>
    internal static readonly Rectangle anaDugme = new Rectangle(784, 566, 200, 72), ayarDugme = new Rectangle(890, 30, 104, 34);
    internal List<Haber> haberler = new List<Haber>();
    /// <summary>
    /// Each entry is a label at index 0 and a link or "" at index 1, as Ciz reads them.
    /// </summary>
    internal List<string[]> eksikler = new List<string[]>();
    internal string durum = "Hazırlanıyor…", kurulu;
    internal string[] ayarlar;                       // açık ayar panelinin satırları, kapalıyken null
    /// <summary>
    /// mesgul starts true, so the main button stays disabled until the first run of Is finishes.
    /// </summary>
    internal bool mesgul = true, hazir, tekrarDene, oyunAcik;
    long alinan, toplam;                             // toplam 0: ilerleme çubuğu yok; alinan -1: doğrulanıyor

    public AnaPencere()
    {
        Text = "DradeNex"; ClientSize = new Size(1024, 683); FormBorderStyle = FormBorderStyle.FixedSingle; MaximizeBox = false;
        StartPosition = FormStartPosition.CenterScreen; BackColor = Zemin; DoubleBuffered = true;
        // Kıvılcımlar pencereye yayılmış ve farklı yaşlarda başlar, önizleme de onları yerinde çizer.
        for (int i = 0; i < 40; i++) { Kivilcim k = YeniKivilcim(); k.Y = rnd.Next(683); k.Yas = (float)rnd.NextDouble() * k.Omur; kivilcimlar.Add(k); }
        // A 33 ms interval gives roughly 30 frames per second.
        zamanlayici.Interval = 33;
        zamanlayici.Tick += delegate
        {
            // An expired spark is replaced at the same index, so the list always holds 40.
            for (int i = 0; i < kivilcimlar.Count; i++) { Kivilcim k = kivilcimlar[i]; k.X += k.Vx; k.Y += k.Vy; k.Yas++; if (k.Yas >= k.Omur) kivilcimlar[i] = YeniKivilcim(); }
            Invalidate();
        };
        // This runs on Shown rather than in the constructor because the window handle exists by
        // then, so Ui does not drop the worker's updates.
        Shown += delegate { zamanlayici.Start(); if (Baslat.YenidenBasladi) durum = "Başlatıcı güncellendi (" + Baslat.SURUM + ")."; Hazirla(false); };
        FormClosed += delegate { zamanlayici.Stop(); };
    }

    Kivilcim YeniKivilcim()
    {
        // Alttan yükselir: rastgele yön, hız, ömür ve boy.
        Kivilcim k = new Kivilcim(); k.X = rnd.Next(1024); k.Y = 683 + rnd.Next(20);
        // Vy is between -0.6 and -2.2 px per tick, always upward. Omur is 90 to 269 ticks, about 3
        // to 9 seconds.
        k.Vx = (float)(rnd.NextDouble() - 0.5) * 0.8f; k.Vy = -0.6f - (float)rnd.NextDouble() * 1.6f;
        k.Omur = 90 + rnd.Next(180); k.Boy = 1.5f + (float)rnd.NextDouble() * 2.5f;
        return k;
    }

    /// <summary>
    /// Calls made before the handle exists or after the form is disposed are dropped, so a worker
    /// can finish without touching a closed window.
    /// </summary>
    void Ui(MethodInvoker m) { try { if (IsHandleCreated && !IsDisposed) BeginInvoke(m); } catch { } }
    void Yaz(string s) { Ui(delegate { durum = s; Invalidate(); }); }

    /// <summary>Açılış işi arka planda; oyna true ise hazır olunca oyun da başlar (onarımdan sonra).</summary>
    void Hazirla(bool oyna)
    {
        // The flags are reset before the thread starts, so the button turns grey at once and Tikla
        // ignores repeated clicks.
        mesgul = true; hazir = false; tekrarDene = false; Invalidate();
        // A background thread does not keep the process alive after the window closes.
        Thread t = new Thread(delegate() { Is(oyna); }); t.IsBackground = true; t.Start();
    }

    void Is(bool oyna)
    {
        // Stays null on success; otherwise it holds the message of the exception that stopped the
        // steps.
        string hata = null;
        try
        {
            // The steps run in a fixed order, and an exception at any step skips all the later
            // ones.
            Baslat.Kur();
            Yaz("Güncellemeler denetleniyor…");
            Dictionary<string, string> m = Baslat.Manifest();
            // Yeni başlatıcı indirildiyse o --yeni ile açılır, bu pencere kapanır.
            if (Baslat.BaslaticiGuncelle(m)) { Process.Start(Baslat.KendiYolu, "--yeni"); Ui(delegate { Close(); }); return; }
            // The progress callback copies the bytes done and the total onto the UI thread for the
            // progress bar.
            Baslat.OyunGuncelle(m, Yaz, delegate(long a, long t) { Ui(delegate { alinan = a; toplam = t; Invalidate(); }); });
            Baslat.Temizle();
            Baslat.KaliciDenetle();
        }
        catch (Exception e) { hata = e.Message; Baslat.Log("hazirlik hatasi: " + e.Message); }
        // Haberler ve eksikler hata olsa da yüklenir; kurulu bir oyun varsa pencere yine hazır olur.
        List<Haber> h = Haberler();
        List<string[]> ek = Baslat.Eksikler();
        string s = Baslat.SonSurum();
        Ui(delegate
        {
            // hazir depends only on whether an installed version is found, not on hata, and
            // tekrarDene is its opposite. Setting toplam to 0 hides the progress bar.
            haberler = h; eksikler = ek; kurulu = s; toplam = 0; mesgul = false; hazir = s != null; tekrarDene = !hazir;
            // There are three messages: success, a failure with an installed version still
            // playable, and a failure with nothing to play.
            durum = hata == null ? "Hazır — sürüm " + s : hazir ? "Güncellenemedi (" + hata + "), kurulu sürüm " + s + " ile oynayabilirsin" : "Olmadı: " + hata;
            Invalidate();
            // oyna is true only on the repair path, so the game starts again automatically after
            // repair.
            if (oyna && hazir) Oyna();
        });
    }

    static List<Haber> Haberler()
    {
        // Any download or decoding failure gives an empty list, so a missing news file never
        // blocks the window.
        try { return HaberleriAyir(Encoding.UTF8.GetString(Baslat.Indir(Baslat.BASE + "haberler.txt", 10000, 1024 * 1024))); }
        catch (Exception e) { Baslat.Log("haberler alinamadi: " + e.Message); return new List<Haber>(); }
    }

    /// <summary>Satırlar sekmeyle ayrılmış tür, başlık, tarih ve bağlantıdır; eksik alanlar "" kalır.</summary>
    internal static List<Haber> HaberleriAyir(string metin)
    {
        List<Haber> l = new List<Haber>();
        // CR characters are removed so CRLF and LF input both work. For example, "duyuru\tYama
        // notları" gives Tur "duyuru", Baslik "Yama notları", and Tarih and Link "".
        foreach (string satir in metin.Replace("\r", "").Split('\n'))
        {
            if (satir.Trim().Length == 0) continue;
            string[] p = satir.Split('\t');
            // p[0] always exists because Split returns at least one element.
            Haber h = new Haber(); h.Tur = p[0].Trim();
            if (p.Length > 1) h.Baslik = p[1].Trim();
            if (p.Length > 2) h.Tarih = p[2].Trim();
            if (p.Length > 3) h.Link = p[3].Trim();
            l.Add(h);
        }
        return l;
    }

    void Oyna()
    {
        string exe = Baslat.SonSurumExe();
        // Exe'si silinmiş ya da bir parçası eksik sürüm açılmaz: antivirüs yardımı açılır.
        string eksik = exe == null ? (Baslat.ExeSilinmis() ? "DradeNex.exe" : null) : Baslat.EksikOyunDosyasi(exe);
        if (eksik != null) { Yardim("Oyun dosyası eksik: " + eksik + ". Antivirüs programın onu silmiş ya da karantinaya almış olabilir."); return; }
        if (exe == null) return;
        Process p;
        // The working directory is the version folder, and the file is started directly instead of
        // through the shell.
        ProcessStartInfo bilgi = new ProcessStartInfo(exe); bilgi.WorkingDirectory = Path.GetDirectoryName(exe); bilgi.UseShellExecute = false;
        try { p = Process.Start(bilgi); }
        catch (Exception e) { Baslat.Log("oyun baslatilamadi: " + e.Message); Yardim("Oyun başlatılamadı: " + e.Message); return; }
        // The start time is passed to OlayKaydi when a crash report is built.
        DateTime basladi = DateTime.Now;
        Baslat.Log("oyun baslatildi: " + Path.GetFileName(bilgi.WorkingDirectory));
        oyunAcik = true; durum = "Oyun açık — sürüm " + kurulu; Invalidate();
        // The watcher thread blocks on WaitForExit so the UI stays responsive. oyunAcik keeps the
        // main button disabled until it finishes.
        Thread t = new Thread(delegate()
        {
            p.WaitForExit();
            int kod = p.ExitCode;
            Baslat.Log("oyun kapandi, kod " + kod);
            string aciklama = Baslat.CikisAciklama(kod);
            // Only nonzero exit codes are reported. X8 prints the two's-complement hex, so
            // -1073741790 becomes C0000022.
            if (kod != 0) Baslat.Rapor("oyun-cikis", false, "kod", "0x" + kod.ToString("X8"), "aciklama", aciklama, "oyun_log", Baslat.OyunLogSonu(40),
                "olaylar", Baslat.OlayKaydi(basladi), "tani", Baslat.Tani(), "baslatici_log", Baslat.LogSonu(40));
            Ui(delegate
            {
                oyunAcik = false;
                durum = kod == 0 ? "Hazır — sürüm " + kurulu : "Oyun kapandı, kod 0x" + kod.ToString("X8") + (aciklama.Length > 0 ? ": " + aciklama : "");
                Invalidate();
                // Antivirüsün engellediği çıkışlar (3 ve 0xC0000022) yardımı açar.
                if (kod == 3 || (uint)kod == 0xC0000022) Yardim("Oyun kapandı: " + aciklama + ".");
            });
        });
        t.IsBackground = true; t.Start();
    }

    void Yardim(string neden)
    {
        // Nothing happens unless Goster returns true.
        if (!AvYardim.Goster(this, "Oyun açılamadı", neden, "Oyunu onar")) return;
        // Onarım: en yeni numaralı sürüm klasörü (exe'li ya da exe'siz) silinir, açılış işi oyunu yeniden kurar ve başlatır.
        string en = null;
        // Accepts names of two to four dot-separated parts with up to three digits each, such as
        // "1.4.12". Karsilastir picks the newest. If listing fails, en stays null and only the
        // rerun happens.
        try { foreach (string d in Directory.GetDirectories(Baslat.Surumler)) { string ad = Path.GetFileName(d); if (Regex.IsMatch(ad, @"^\d{1,3}(\.\d{1,3}){1,3}$") && (en == null || Baslat.Karsilastir(ad, en) > 0)) en = ad; } } catch { }
        if (en != null) { Baslat.Log("onarim: " + en + " siliniyor"); Baslat.SilDene(Path.Combine(Baslat.Surumler, en), false); }
        // Runs the whole startup again and, if it succeeds, starts the game.
        Hazirla(true);
    }

    void AyarlarAc()
    {
        // Boyutlar panel açılırken okunur.
        DateTime son = Baslat.SonKaliciDenetim;
        // These rows are a snapshot. The panel does not refresh while open, and reopening it
        // recalculates them.
        ayarlar = new string[] {
            "Başlatıcı sürümü: " + Baslat.SURUM, "Oyun sürümü: " + (Baslat.SonSurum() ?? "-"),
            "Başlatıcı klasörü: " + Baslat.Root + " (" + Mb(Baslat.KlasorBoyutu(Baslat.Root)) + ")",
            "Harita önbelleği: " + Baslat.Onbellek + " (" + Mb(Baslat.KlasorBoyutu(Baslat.Onbellek)) + ")",
            "Son önbellek denetimi: " + (son == DateTime.MinValue ? "-" : son.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss")) };
    }

    /// <summary>
    /// Divides by 1048576, so 5242880 bytes shows as "5.0". The decimal separator follows the
    /// current culture.
    /// </summary>
    static string Mb(long b) { return (b / 1048576.0).ToString("0.0") + " MB"; }

    /// <summary>Önizleme: açılış işinin dolduracağı gibi doldurur, ama hiçbir şey kurmaz ya da güncellemez.</summary>
    public void OnizleDurum() { kurulu = Baslat.SonSurum(); haberler = Haberler(); durum = "Güncellemeler denetleniyor…"; }

    /// <summary>
    /// Sets the flags directly so Ciz can be rendered in the ready or busy state, with or without
    /// the settings panel.
    /// </summary>
    public void OnizleSecenek(bool hazirCiz, bool ayarlarAcik)
    {
        mesgul = !hazirCiz; hazir = hazirCiz;
        if (hazirCiz) { eksikler = Baslat.Eksikler(); durum = "Hazır — sürüm " + (kurulu ?? "-"); }
        if (ayarlarAcik) AyarlarAc();
    }

    protected override void OnPaint(PaintEventArgs e) { Ciz(e.Graphics); }
    protected override void OnMouseClick(MouseEventArgs e) { base.OnMouseClick(e); Tikla(e.Location); }

    /// <summary>
    /// Checks in priority order: the settings button toggles the panel; while the panel is open
    /// every other click is ignored; then the main button; then the links recorded by the last Ciz.
    /// </summary>
    internal void Tikla(Point p)
    {
        if (ayarDugme.Contains(p)) { if (ayarlar == null) AyarlarAc(); else ayarlar = null; Invalidate(); return; }
        if (ayarlar != null) return;
        // When retrying, Hazirla(false) runs the startup again without starting the game.
        if (anaDugme.Contains(p)) { if (mesgul || oyunAcik) return; if (hazir) Oyna(); else if (tekrarDene) Hazirla(false); return; }
        foreach (KeyValuePair<Rectangle, string> b in baglantilar)
            if (b.Key.Contains(p)) { try { Process.Start(b.Value); } catch (Exception e) { Baslat.Log("baglanti acilamadi: " + e.Message); } return; }
    }

    public void Ciz(Graphics g)
    {
        g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        g.Clear(Zemin);
        // Kıvılcım közden sarıya, ömrünün sonuna doğru söner.
        foreach (Kivilcim k in kivilcimlar)
            using (SolidBrush b = new SolidBrush(Color.FromArgb((int)(230 * Math.Max(0f, 1 - k.Yas / k.Omur)), 255, 140, 50))) g.FillEllipse(b, k.X - k.Boy / 2, k.Y - k.Boy / 2, k.Boy, k.Boy);
        // The link list is rebuilt on every paint, so only cards actually drawn are clickable.
        baglantilar.Clear();
        Metin(g, "DradeNex", Buyuk, Altin, 40, 22, 500, false);
        Metin(g, "Başlatıcı " + Baslat.SURUM + "   ·   Oyun " + (kurulu ?? "-"), Kucuk, Soluk, 46, 90, 500, false);
        Dugme(g, ayarDugme, "Ayarlar", ayarlar != null ? Koz : Kart, Cizgi, Kucuk);
        Metin(g, "Haberler", Orta, Altin, 40, 136, 600, false);
        int y = 166;
        foreach (Haber h in haberler)
        {
            // Cards are 54 px high on a 60 px step from y = 166. The top positions 166, 226, 286,
            // 346, 406 and 466 fit, and 526 would pass 545, so at most six are shown.
            if (y + 58 > 545) break;
            Rectangle r = new Rectangle(40, y, 600, 54); Kutu(g, r, Kart, Cizgi);
            Metin(g, h.Tur.ToUpperInvariant() + (h.Tarih.Length > 0 ? "   ·   " + h.Tarih : ""), Kucuk, Koz, r.X + 12, r.Y + 6, r.Width - 24, false);
            Metin(g, h.Baslik, Orta, Yazi, r.X + 12, r.Y + 25, r.Width - 24, false);
            if (h.Link.Length > 0) baglantilar.Add(new KeyValuePair<Rectangle, string>(r, h.Link));
            y += 60;
        }
        if (eksikler.Count > 0)
        {
            Metin(g, "Eksik sistem bileşenleri", Orta, Altin, 680, 136, 304, false);
            y = 166;
            foreach (string[] e in eksikler)
            {
                if (y + 58 > 545) break;
                Rectangle r = new Rectangle(680, y, 304, 54); Kutu(g, r, Kart, Cizgi);
                // A component with no link is drawn faded and gets no click area.
                Metin(g, e[0], Kucuk, e[1].Length > 0 ? Yazi : Soluk, r.X + 10, r.Y + 5, r.Width - 20, true);
                if (e[1].Length > 0) baglantilar.Add(new KeyValuePair<Rectangle, string>(r, e[1]));
                y += 60;
            }
        }
        Metin(g, durum, Orta, Yazi, 40, 570, 720, false);
        if (toplam > 0)
        {
            Kutu(g, new Rectangle(40, 600, 720, 12), Kart, Cizgi);
            // alinan of -1 fills the whole bar. Otherwise the ratio is capped at 1, so 30 MB of
            // 120 MB fills 180 px.
            int dolu = alinan < 0 ? 720 : (int)(720 * Math.Min(1.0, (double)alinan / toplam));
            using (SolidBrush b = new SolidBrush(Koz)) g.FillRectangle(b, 40, 600, dolu, 12);
            Metin(g, alinan < 0 ? "Dosyalar doğrulanıyor…" : Mb(alinan) + " / " + Mb(toplam), Kucuk, Soluk, 40, 616, 720, false);
        }
        // Uses the same conditions Tikla checks before acting on the main button.
        bool canli = !mesgul && !oyunAcik && (hazir || tekrarDene);
        Dugme(g, anaDugme, tekrarDene ? "Tekrar dene" : "OYNA", canli ? Koz : Cizgi, canli ? Altin : Cizgi, DugmeYazi);
        if (ayarlar != null)
        {
            // The panel is drawn last so it covers the cards, with rows 50 px apart and up to two
            // lines each.
            Rectangle r = new Rectangle(212, 130, 600, 320); Kutu(g, r, Kart, Altin);
            Metin(g, "Ayarlar", Orta, Altin, r.X + 20, r.Y + 16, r.Width - 40, false);
            for (int i = 0; i < ayarlar.Length; i++) Metin(g, ayarlar[i], Kucuk, Yazi, r.X + 20, r.Y + 56 + i * 50, r.Width - 40, true);
        }
    }

    static void Kutu(Graphics g, Rectangle r, Color ic, Color kenar)
    {
        using (SolidBrush b = new SolidBrush(ic)) g.FillRectangle(b, r);
        using (Pen p = new Pen(kenar)) g.DrawRectangle(p, r);
    }

    static void Dugme(Graphics g, Rectangle r, string s, Color ic, Color kenar, Font f)
    {
        Kutu(g, r, ic, kenar);
        using (StringFormat sf = new StringFormat()) { sf.Alignment = StringAlignment.Center; sf.LineAlignment = StringAlignment.Center; g.DrawString(s, f, Brushes.White, r, sf); }
    }

    /// <summary>
    /// The box height is one or two font line heights plus 2 px, and text that overflows is cut at
    /// the box edge with an ellipsis.
    /// </summary>
    static void Metin(Graphics g, string s, Font f, Color c, int x, int y, int gen, bool sar)
    {
        // Sığmayan tek satır üç noktayla kısalır; sar true ise iki satıra kadar kırılır.
        using (StringFormat sf = new StringFormat(sar ? 0 : StringFormatFlags.NoWrap)) using (SolidBrush b = new SolidBrush(c))
        { sf.Trimming = StringTrimming.EllipsisCharacter; g.DrawString(s, f, b, new RectangleF(x, y, gen, (sar ? 2 : 1) * f.GetHeight(g) + 2), sf); }
    }
}
