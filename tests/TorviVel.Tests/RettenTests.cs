using TorviVel.Kern;
using Xunit;

namespace TorviVel.Tests;

/// Gelöschte Dateien finden und zurückholen, wie das Programm es tut.
public class RettenTests
{
    const long MiB = 1 << 20;

    [Theory]
    [InlineData(16, 4)]
    [InlineData(32, 1)]
    public void GeloeschteFatDateiKommtZurueck(int fat, int cluster)
    {
        var (n, pfad) = Hilfe.Platte(64 * MiB);
        string ordner = Path.GetDirectoryName(pfad)!;
        var inhalt = new byte[10000];
        new Random(5).NextBytes(inhalt);
        File.WriteAllBytes(Path.Combine(ordner, "quelle.bin"), inhalt);
        foreach (var (prog, arg) in new[] {
            ("sh", $"-c \"printf 'label: dos\\nstart=2048, size=100000, type=c\\n' | sfdisk -q platte.img\""),
            ("mkfs.vfat", $"-F {fat} -s {cluster} --offset 2048 platte.img 50000"),
            ("mmd", "-i platte.img@@1M ::/Ordner"),
            ("mcopy", "-i platte.img@@1M quelle.bin \"::/Ordner/Lange Notiz 2026.bin\""),
            ("mdel", "-i platte.img@@1M \"::/Ordner/Lange Notiz 2026.bin\"") })
        {
            var r = Hilfe.Aufruf(prog, arg, ordner);
            Assert.True(r.Code == 0, prog + ": " + r.Ausgabe);
        }

        using var v = new Engine.VolumeLeser(Werkzeuge.Geraet(n), 512);
        var f = Assert.Single(Retten.Suchen(v, MiB, (_, _, _) => { }, CancellationToken.None), x => x.Name == "Lange Notiz 2026.bin");
        Assert.Equal(("Ordner", "gut", 10000L), (f.Pfad, f.Zustand, f.Groesse));
        string ziel = Hilfe.NeuerOrdner();
        var erg = Retten.Holen(v, MiB, new[] { f.Nr }, new Dictionary<long, string>(), ziel, (_, _, _) => { }, CancellationToken.None);
        Assert.Equal(1, (int)erg["dateien"]!);
        Assert.Equal(inhalt, File.ReadAllBytes(Path.Combine(ziel, "Ordner", "Lange Notiz 2026.bin")));
    }
}
