/*
 * Finds the installed antivirus through the Windows Security Center WMI namespace and shows a
 * dark-themed modal dialog with two steps for that product: restore the quarantined file, then
 * exclude the install folder. Bul runs the query once and caches the chosen row. Goster and Resim
 * both call Bul, so the query happens before either builds a Pencere. Goster returns whether the
 * user chose the retry button. Resim renders the same dialog off-screen to a PNG for the help
 * page, optionally for a fixed product key. Pencere stacks its controls top to bottom with a
 * running y coordinate and sizes itself to the final y.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Management;
using System.Threading;
using System.Windows.Forms;

/// <summary>
/// Antivirus algılama + etkileşimli "hariç tut" yardım penceresi.
/// </summary>
static class AvYardim
{
    /// <summary>
    /// Base address of the help page; Pencere appends "#" plus a product key, or "#genel", to jump
    /// to a section.
    /// </summary>
    public const string YARDIM = "https://oyun.example/client/yardim.html";

    // Tespit: ad + koruma durumu (WSC productState (>>12)&0xF == 1 → aktif).
    static string[] bulunan; static bool arandi;
    /// <summary>
    /// Rows are matched in order, so an earlier row wins when a name contains fragments of several
    /// rows. The defender row is last and only matches when nothing earlier does.
    /// </summary>
    static readonly string[][] Urunler = {
        // { anahtar, eşleşen ad parçaları, görünen ad, karantina adımı, istisna adımı }
        new[]{"avast","avast|avg","Avast / AVG","Menü → Karantina → dosyayı seç → Geri yükle ve istisnalara ekle","Menü → Ayarlar → Genel → İstisnalar → İstisna ekle → klasörü seç"},
        new[]{"norton","norton|symantec","Norton","Güvenlik → Geçmiş → Karantina → dosya → Seçenekler → Geri yükle","Ayarlar → Antivirüs → Taramalar ve Riskler → Hariç Tutulacak Öğeler → Yapılandır → klasörü ekle"},
        new[]{"mcafee","mcafee","McAfee","Benim Korumam → Karantinaya alınan öğeler → dosya → Geri yükle","Benim Korumam → Gerçek Zamanlı Tarama → Hariç tutulan dosyalar → Dosya ekle"},
        new[]{"kaspersky","kaspersky","Kaspersky","Menü → Daha fazla araç → Karantina → dosya → Geri yükle","Ayarlar → Güvenlik ayarları → Tehditler ve İstisnalar → İstisnaları yönet → Ekle"},
        new[]{"eset","eset","ESET","Araçlar → Karantina → dosyaya sağ tık → Geri yükle ve taramadan hariç tut","Kurulum → Gelişmiş kurulum (F5) → Algılama motoru → Dışlamalar → Performans dışlamaları → Düzenle"},
        new[]{"bitdefender","bitdefender","Bitdefender","Koruma → Antivirüs → Karantinayı yönet → dosya → Geri yükle","Koruma → Antivirüs → Ayarlar → İstisnaları yönet → İstisna ekle"},
        new[]{"malwarebytes","malwarebytes","Malwarebytes","Tespit Geçmişi → Karantina → dosya → Geri yükle","Tespit Geçmişi → İzin Listesi → Ekle → Bir dosya veya klasöre izin ver"},
        new[]{"defender","defender|windows güvenliği|windows security","Windows Defender","Windows Güvenliği → Virüs ve tehdit koruması → Koruma geçmişi → DradeNex kaydı → Eylemler → Geri yükle","Virüs ve tehdit koruması → Ayarları yönet → Dışlamalar → Dışlama ekle → Klasör"}
    };

    /// <summary>
    /// Expects an already lower-cased name. Returns the first row where any '|'-separated fragment
    /// is a substring, e.g. "avg internet security" hits "avg" in the first row. Returns null for
    /// an unknown product.
    /// </summary>
    static string[] Eslestir(string ad)
    {
        foreach (string[] u in Urunler)
            foreach (string parca in u[1].Split('|')) if (ad.Contains(parca)) return u;
        return null;
    }

    /// <summary>Kayıtlı antivirüsü bulur (bir kez arar).</summary>
    public static string[] Bul()
    {
        // Only the first call queries; the result, including null, is reused.
        if (arandi) return bulunan;
        arandi = true;
        List<string[]> adlar = new List<string[]>();
        // The WMI query runs on a background thread so a slow or hanging provider cannot block the
        // caller past the Join timeout.
        Thread th = new Thread(delegate()
        {
            try
            {
                using (ManagementObjectSearcher q = new ManagementObjectSearcher(@"root\SecurityCenter2",
                    "SELECT displayName, productState FROM AntiVirusProduct"))
                    foreach (ManagementObject o in q.Get())
                    {
                        // A missing or non-numeric productState stays 0, which counts as inactive.
                        int st = 0; try { st = Convert.ToInt32(o["productState"]); } catch { }
                        // Stores {raw name, "1"/"0"}: e.g. a state of 0x1000 gives
                        // (0x1000>>12)&0xF = 1 → "1"; 0x0000 gives "0".
                        lock (adlar) adlar.Add(new string[] { Convert.ToString(o["displayName"]), ((st >> 12) & 0xF) == 1 ? "1" : "0" });
                    }
            }
            catch { }
        });
        // Waits at most 4 seconds. Rows the thread adds after that are ignored, because selection
        // below uses only what is in the list at that point.
        th.IsBackground = true; th.Start(); th.Join(4000);
        // Three candidates in falling priority: an active known product, then the first inactive
        // known product, then the first defender row.
        string[] defender = null, secilen = null, eslesen = null;
        lock (adlar) foreach (string[] x in adlar)
        {
            string[] u = Eslestir((x[0] ?? "").ToLowerInvariant());
            // An active unknown product becomes a placeholder row with no step texts, so Pencere
            // falls back to generic steps and the help anchor becomes "#diger". Only the first
            // such product is kept.
            if (u == null) { if (x[1] == "1" && secilen == null) secilen = new[] { "diger", x[0], null, null, x[0] }; continue; }
            // Output row layout used everywhere else: [0] key, [1] display name, [2] quarantine
            // step, [3] exclusion step, [4] raw WMI name.
            string[] sat = new[] { u[0], u[2], u[3], u[4], x[0] };          // anahtar, ad, karantina, istisna, ham
            // A defender match never competes as active. It is only the last fallback, so any
            // other known product is preferred even if inactive.
            if (u[0] == "defender") { if (defender == null) defender = sat; }
            else if (x[1] == "1") { if (secilen == null || secilen[0] == "diger") secilen = sat; }   // aktif olan KAZANIR
            else if (eslesen == null) eslesen = sat;                                                   // aktif değil → yedek
        }
        // With no rows, or with only inactive unknown products, every candidate is null and Bul
        // returns null.
        bulunan = secilen ?? eslesen ?? defender;
        Baslat.Log("antivirus: " + (bulunan == null ? "bulunamadi" : bulunan[4]));
        return bulunan;
    }

    /// <summary>Yardım penceresi. true dönerse çağıran ANINDA tekrar dener.</summary>
    public static bool Goster(IWin32Window sahip, string baslik, string neden, string ekDugme)
    {
        // May block up to 4 seconds on the first call because of the WMI wait.
        string[] av = Bul();
        Baslat.Rapor("av-yardim", false, "baslik", baslik, "antivirus", av == null ? "-" : av[4]);
        // Yes is only produced by the retry button, which exists only when ekDugme is non-null.
        // Kapat, Escape and closing the window all yield false.
        using (Pencere p = new Pencere(baslik, neden, av, ekDugme))
            return p.ShowDialog(sahip) == DialogResult.Yes;
    }

    /// <summary>Yardım sayfası görseli: pencereyi ekran dışında açıp PNG olarak kaydeder.</summary>
    public static void Resim(string png, string urun)
    {
        string[] av = Bul();
        // A matching key replaces the detected row and uses the display name as the raw name. An
        // unknown key leaves the detected row in place.
        if (urun != null) foreach (string[] u in Urunler) if (u[0] == urun) av = new[] { u[0], u[2], u[3], u[4], u[2] };
        using (Pencere p = new Pencere("Oyun açılamadı",
            "Antivirüs programın oyun dosyasını virüs sanıp engelledi. Oyun yeni ve henüz dijital imzası olmadığı için bazı antivirüsler onu yanlışlıkla şüpheli görüyor.",
            av, "Oyunu onar"))
        {
            // Shown far off-screen so a real window with created controls exists without appearing
            // to the user.
            p.StartPosition = FormStartPosition.Manual; p.Location = new Point(-5000, -5000); p.Show();
            // Lets pending layout and paint messages run before capture, so DrawToBitmap sees
            // finished controls.
            Application.DoEvents();
            using (Bitmap b = new Bitmap(p.Width, p.Height)) { p.DrawToBitmap(b, new Rectangle(0, 0, p.Width, p.Height)); b.Save(png, System.Drawing.Imaging.ImageFormat.Png); }
            p.Close();
        }
    }

    sealed class Pencere : Form
    {
        /// <summary>
        /// Shared palette. Koz fills the primary button, Kart fills step cards and secondary
        /// buttons, and Cizgi is the secondary button border.
        /// </summary>
        static readonly Color Zemin = Color.FromArgb(24, 19, 16), Kart = Color.FromArgb(38, 30, 25), Cizgi = Color.FromArgb(80, 62, 48),
            Altin = Color.FromArgb(232, 180, 90), Koz = Color.FromArgb(214, 90, 38), Yazi = Color.FromArgb(236, 227, 216), Soluk = Color.FromArgb(168, 153, 138);

        public Pencere(string baslik, string neden, string[] av, string ekDugme)
        {
            Text = "DradeNex – " + baslik; FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = false; MinimizeBox = false;
            StartPosition = FormStartPosition.CenterParent; BackColor = Zemin; ForeColor = Yazi;
            Font = new Font("Segoe UI", 10f);
            ShowInTaskbar = false;
            // gen is the client width and kenar the side margin. Every helper returns the bottom
            // edge of what it added, and the gap is added on top.
            int gen = 580, kenar = 22, y = 18;
            y = Etiket(baslik, new Font("Segoe UI Semibold", 15f), Altin, kenar, y, gen - 2 * kenar) + 6;
            y = Etiket(neden, Font, Yazi, kenar, y, gen - 2 * kenar) + 12;
            string ad = av == null ? null : av[1];
            y = Etiket(ad == null ? "Bilgisayarındaki antivirüs programında şu iki adımı uygula:"
                                  : "Bilgisayarında bulunan antivirüs: " + ad + "\nŞu iki adımı uygula:",
                       Font, Soluk, kenar, y, gen - 2 * kenar) + 8;
            // Null step texts (no detection, or the "diger" placeholder) fall back to generic
            // instructions.
            string geri = av != null && av[2] != null ? av[2] : "Antivirüs programında Karantina (Kasa / Geçmiş) bölümünü aç → DradeNex dosyasını geri yükle";
            string haric = av != null && av[3] != null ? av[3] : "İstisnalar (Dışlamalar / İzin listesi) bölümüne aşağıdaki klasörü ekle";
            y = Adim("1", "Geri yükle", geri, kenar, y, gen - 2 * kenar) + 8;
            y = Adim("2", "İstisna ekle (bu klasör)", haric, kenar, y, gen - 2 * kenar) + 10;

            TextBox yol = new TextBox();
            yol.Text = Baslat.Root; yol.ReadOnly = true; yol.BackColor = Color.Black; yol.ForeColor = Altin;
            yol.BorderStyle = BorderStyle.FixedSingle; yol.Font = new Font("Consolas", 10f);
            // The text box leaves 110 px on the right for the 100 px copy button and a 10 px gap.
            yol.SetBounds(kenar, y + 2, gen - 2 * kenar - 110, 26); Controls.Add(yol);
            Button kop = Dugme("Kopyala", false); kop.SetBounds(gen - kenar - 100, y, 100, 30);
            // Clipboard access can throw when another process holds it, so failure only changes
            // the button caption.
            kop.Click += delegate { try { Clipboard.SetText(Baslat.Root); kop.Text = "Kopyalandı"; } catch { kop.Text = "Olmadı"; } };
            Controls.Add(kop);
            y += 40;
            y = Etiket("Antivirüsü tamamen kapatma, sadece istisna ekle. Sonra " + (ekDugme ?? "TEKRAR DENE") + " ile devam et.",
                       new Font("Segoe UI", 9f), Soluk, kenar, y, gen - 2 * kenar) + 14;

            // Buttons are laid out right to left from the right margin. Kapat sits at x =
            // 580-22-90 = 468, and the retry button sits left of it with a 10 px gap.
            int buton = gen - kenar;
            Button kapat = Dugme("Kapat", false); kapat.DialogResult = DialogResult.Cancel;
            buton -= 90; kapat.SetBounds(buton, y, 90, 34); Controls.Add(kapat); CancelButton = kapat;
            if (ekDugme != null)
            {
                Button tekrar = Dugme(ekDugme, true); tekrar.DialogResult = DialogResult.Yes;
                // Width is the measured caption plus 30, but at least 120. For an 80 px caption,
                // en = 120 and the button starts at 468-130 = 338.
                int en = Math.Max(120, TextRenderer.MeasureText(ekDugme, Font).Width + 30); buton -= en + 10;
                tekrar.SetBounds(buton, y, en, 34); Controls.Add(tekrar); AcceptButton = tekrar;
            }
            string capa = av == null ? "#genel" : "#" + av[0];
            Button yardim = Dugme("Resimli yardım sayfası", false);
            yardim.SetBounds(kenar, y, 190, 34);
            yardim.Click += delegate { try { Process.Start(YARDIM + capa); } catch { } };
            Controls.Add(yardim);
            y += 52;
            // Height comes from the accumulated y, so longer texts make a taller window without
            // any fixed height.
            ClientSize = new Size(gen, y);
            // Focus goes to the retry button when it exists, otherwise to Kapat, so Enter triggers
            // the intended action.
            yol.TabStop = false; ActiveControl = AcceptButton as Control ?? kapat;
            // Clears the text selection that focusing the read-only path box would otherwise show.
            Shown += delegate { yol.SelectionLength = 0; };
        }

        int Etiket(string s, Font f, Color c, int x, int y, int gen)
        {
            Label l = new Label(); l.Text = s; l.Font = f; l.ForeColor = c; l.BackColor = Color.Transparent; l.MaximumSize = new Size(gen, 0); l.AutoSize = true; l.Location = new Point(x, y);
            Controls.Add(l);
            // Takes the larger of the label's preferred height and a word-wrapped measurement, so
            // wrapped text is not clipped in the layout.
            return y + Math.Max(l.PreferredHeight, TextRenderer.MeasureText(s, f, new Size(gen, 0), TextFormatFlags.WordBreak).Height);
        }
        int Adim(string no, string baslik, string metin, int x, int y, int gen)
        {
            Panel p = new Panel(); p.BackColor = Kart; p.Location = new Point(x, y);
            Label rozet = new Label(); rozet.Text = no; rozet.Font = new Font("Segoe UI", 10f, FontStyle.Bold); rozet.ForeColor = Color.Black; rozet.BackColor = Altin;
            rozet.TextAlign = ContentAlignment.MiddleCenter; rozet.SetBounds(12, 10, 24, 24); p.Controls.Add(rozet);
            Label bas = new Label(); bas.Text = baslik; bas.Font = new Font("Segoe UI Semibold", 10.5f); bas.ForeColor = Color.White; bas.AutoSize = true; bas.Location = new Point(46, 10);
            p.Controls.Add(bas);
            Label m = new Label(); m.Text = metin; m.Font = Font; m.ForeColor = Yazi; m.AutoSize = true; m.MaximumSize = new Size(gen - 60, 0); m.Location = new Point(46, 34);
            p.Controls.Add(m);
            // The body is measured at the card width minus its 46 px left inset and some padding.
            // The card height is 34 for the header, plus the text height, plus 12 bottom padding.
            int h = TextRenderer.MeasureText(metin, Font, new Size(gen - 60, 0), TextFormatFlags.WordBreak).Height;
            p.Size = new Size(gen, 34 + Math.Max(h, m.PreferredHeight) + 12); Controls.Add(p);
            return y + p.Height;
        }
        Button Dugme(string s, bool ana)
        {
            // ana marks the primary action: it is filled with Koz, while other buttons use the
            // card color with a muted border.
            Button b = new Button(); b.Text = s; b.FlatStyle = FlatStyle.Flat; b.FlatAppearance.BorderColor = ana ? Koz : Cizgi;
            b.BackColor = ana ? Koz : Kart; b.ForeColor = Color.White; b.Cursor = Cursors.Hand; b.UseVisualStyleBackColor = false;
            return b;
        }
    }
}
