/*
 * Formats NTFS in a partition of an image file with the engine's own code and checks the result
 * with the ntfs-3g tools, including copying a file in and reading it back out. It also checks the
 * cluster size chosen from the volume size.
 */
using TorviVel.Kern;
using Xunit;

namespace TorviVel.Tests;

public class NtfsTests
{
    /// Das eigene NTFS auf einer Abbildplatte: ntfs-3g nimmt es an, mit Bezeichnung, und eine Datei geht hinein und heraus.
    [Theory]
    [InlineData(0, 4096)]
    [InlineData(512, 512)]
    [InlineData(65536, 65536)]
    public void FormatiertesVolumeTaugtFuerNtfs3g(int cluster, int erwartet)
    {
        var o = Hilfe.NeuerOrdner();
        var bild = Path.Combine(o, "platte.img");
        Assert.Equal(0, Hilfe.Aufruf("truncate", $"-s 64M {bild}").Code);
        Assert.Equal(0, Hilfe.Aufruf("sh", $"-c \"echo 'start=2048, type=83' | sfdisk {bild}\"").Code);
        // Cluster 0 lets the engine choose: 4096 for this 64 MiB partition. Any other value is
        // used as given, and the chosen size comes back under "cluster".
        using (var g = Hilfe.Platte(bild)) Assert.Equal(erwartet, (int)Engine.NtfsFormatieren(g, 2048, cluster, "Torvi Test")["cluster"]!);
        // Die ntfs-Werkzeuge lesen nur ganze Volumes: die Partition herausschneiden.
        Assert.Equal(0, Hilfe.Aufruf("dd", $"if={bild} of=teil bs=1M skip=1", o).Code);

        // With -n, ntfsfix only checks and changes nothing.
        var fix = Hilfe.Aufruf("ntfsfix", "-n teil", o);
        Assert.True(fix.Code == 0, fix.Ausgabe);
        var info = Hilfe.Aufruf("ntfsinfo", "-m teil", o);
        Assert.Contains("Volume Name: Torvi Test", info.Ausgabe);
        Assert.Contains($"Cluster Size: {erwartet}", info.Ausgabe);
        File.WriteAllText(Path.Combine(o, "quelle"), "Hallo NTFS");
        var cp = Hilfe.Aufruf("ntfscp", "teil quelle gruss.txt", o);
        Assert.True(cp.Code == 0, cp.Ausgabe);
        Assert.Contains("gruss.txt", Hilfe.Aufruf("ntfsls", "teil", o).Ausgabe);
        Assert.Equal("Hallo NTFS", Hilfe.Aufruf("ntfscat", "teil gruss.txt", o).Ausgabe);
        Directory.Delete(o, true);
    }

    [Fact]
    public void ClusterWieWindows()
    {
        Assert.Equal(4096, Engine.NtfsCluster(64L << 20));
        // 200 TiB, given as 200 << 40 bytes, gets the largest cluster size, 65536.
        Assert.Equal(65536, Engine.NtfsCluster(200L << 40));
    }
}
