using System.IO.Compression;
using System.Windows.Forms;
using Microsoft.Win32;

internal class Haber {
    /// <summary>
    /// Fields start as empty strings, not null, until assigned.
    /// </summary>
    public string Tur = "", Baslik = "", Tarih = "", Link = "";
}

internal class Kivilcim {
    public float X, Y, Vx, Vy, Omur, Yas, Boy;
}
