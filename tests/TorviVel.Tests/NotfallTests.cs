using TorviVel.Kern;
using Xunit;

namespace TorviVel.Tests;

public class NotfallTests
{
    /// Nach der Testzeit sind Medium und Starteintrag gesperrt; Prüfen, Stand und Entfernen bleiben frei.
    [Fact]
    public async Task MediumBrauchtNachDerTestzeitEineLizenz()
    {
        var (d, _, ordner) = Hilfe.NeuerDienst();
        File.WriteAllText(Path.Combine(ordner, "lizenz.json"), "{\"testBeginn\":\"" + DateTimeOffset.UtcNow.AddDays(-15).ToString("o") + "\"}");
        foreach (var m in new[] { "notfall.iso", "notfall.usb", "notfall.startEintragErstellen" })
            Assert.Contains("Testzeit ist abgelaufen", (string)(await d.Rufen(m, new { ziel = "x.iso", platte = 1, laufwerk = "D" }))["fehler"]!);
        foreach (var m in new[] { "notfall.pruefen", "notfall.startEintragStatus", "notfall.startEintragEntfernen" })
            Assert.True((bool)(await d.Rufen(m))["ok"]!);
    }

    /// Windows' Pfade sind hier leer, Systemordner und Startbereich liegen also im aktuellen Ordner. Ohne Windows RE meldet
    /// Prüfen den Fehler; mit einer Winre.wim und den BIOS-Startdateien kopiert die ISO-Erstellung sie und hält beim
    /// Einbinden an DISM, ohne Reste.
    [Fact]
    public async Task IsoLaeuftBisDism()
    {
        var (d, _, ordner) = Hilfe.NeuerDienst();
        var ereignisse = new List<string>();
        d.Ereignis += ereignisse.Add;
        string[] windows = { "Recovery/Winre.wim", "Boot/DVD/PCAT/etfsboot.com", "Boot/PCAT/bootmgr", "Boot/DVD/PCAT/boot.sdi" };
        try
        {
            Assert.Contains("Winre.wim", (string)(await d.Rufen("notfall.pruefen"))["d"]!["fehler"]!);
            foreach (var f in windows) { Directory.CreateDirectory(Path.GetDirectoryName(f)!); File.WriteAllBytes(f, new byte[5000]); }
            var pruefen = (await d.Rufen("notfall.pruefen"))["d"]!;
            Assert.Equal("Recovery/Winre.wim", (string)pruefen["winre"]!);
            Assert.True((bool)pruefen["bios"]!);
            Assert.False((bool)pruefen["uefi"]!);

            var ziel = Path.Combine(ordner, "notfall.iso");
            var a = await d.Rufen("notfall.iso", new { ziel });
            Assert.Contains("dism.exe", (string)a["fehler"]!);
            Assert.Contains(ereignisse, e => e.Contains("\"auftrag\":\"notfall.iso\",\"phase\":\"kopieren\",\"erledigt\":5000"));
            Assert.Contains(ereignisse, e => e.Contains("\"phase\":\"einbinden\""));
            Assert.False(File.Exists(ziel) || File.Exists(ziel + ".teil"));
        }
        finally
        {
            // Auch Reste eines abgebrochenen Laufs; andere Tests nutzen diese Namen im Arbeitsordner nicht.
            foreach (var o in new[] { "Recovery", "Boot" }) if (Directory.Exists(o)) Directory.Delete(o, true);
        }
    }
}
