// Stand-in for the game: the Adobe AIR program DradeNex.exe, which cannot be had here.
// Started, it appends a line to the game's log (Baslat.OyunLogYolu) and exits with the code in
// the environment variable OYUN_KOD (0 when unset).
using System;
using System.IO;

static class Oyun
{
    static int Main(string[] args)
    {
        string klasor = Path.Combine(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "online.melrilor.client"), "Local Store");
        Directory.CreateDirectory(klasor);
        int kod; if (!int.TryParse(Environment.GetEnvironmentVariable("OYUN_KOD"), out kod)) kod = 0;
        File.AppendAllText(Path.Combine(klasor, "melrilor-shell.log"), DateTime.Now.ToString("HH:mm:ss") + " oyun acildi https://oyun.example/giris?oturum=gizli " + Environment.CurrentDirectory + ", cikis " + kod + Environment.NewLine);
        return kod;
    }
}
