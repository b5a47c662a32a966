/*
 * Checks that Baslat.Rapor masks the user profile path, trims long values from the front and drops
 * a key without a value, and that Log rotates its file at 512 KB.
 */
using System;
using System.IO;
using Xunit;

public class RaporLogTestleri : Temel
{
    [Fact]
    public void Rapor_ProfilYoluMaskelenir_UzunAlanSonundanKesilir()
    {
        string ev = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), olay = "deneme-" + Guid.NewGuid().ToString("N");
        Assert.True(Baslat.Rapor(olay, true, "yol", ev + "/oyun.log", "uzun", "BAS" + new string('x', 8000) + "SON", "tek"));
        string j = Ortak.Rapor(olay, "\"yol\":\"%USERPROFILE%/oyun.log\"", "\"baslatici\":\"3.1\"");
        // The value of 8,006 characters keeps only its last 7,000: 6,997 x plus SON.
        Assert.Contains("\"uzun\":\"" + new string('x', 6997) + "SON\"", j);
        Assert.DoesNotContain("BAS", j); Assert.DoesNotContain("\"tek\"", j);
    }

    [Fact]
    public void Log_512KBdaDoner_LogSonuYedegiOnceOkur()
    {
        Directory.CreateDirectory(Baslat.Root);
        if (File.Exists(Baslat.LogYolu + ".1")) File.Delete(Baslat.LogYolu + ".1");
        File.WriteAllText(Baslat.LogYolu, new string('-', 512 * 1024) + "\neski son\n");
        // The old log moves to .1 and the new file holds one line; LogSonu reads the backup's tail
        // before it.
        Baslat.Log("yeni");
        Assert.EndsWith("eski son\n", File.ReadAllText(Baslat.LogYolu + ".1"));
        Assert.Single(File.ReadAllLines(Baslat.LogYolu));
        Assert.Matches(@"^eski son\n\d{4}-\d\d-\d\d \d\d:\d\d:\d\d yeni$", Baslat.LogSonu(2));
    }
}
