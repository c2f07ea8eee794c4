/*
 * Formats an Ext3 partition in an image file and checks that e2fsck, blkid and sfdisk accept the
 * result, and that the engine reads its own label back.
 */
using TorviVel.Kern;
using Xunit;

namespace TorviVel.Tests;

public class ExtTests
{
    // Ext3 mit Journal über (doppelt) indirekte Blöcke; Ext4 und Swap prüft PlattenTests über den Dienst.
    [Fact]
    public void Ext3_legt_an_was_Linux_liest()
    {
        var bild = Path.Combine(Hilfe.NeuerOrdner(), "platte.img");
        Hilfe.Aufruf("truncate", $"-s 200M {bild}");
        Hilfe.Aufruf("sh", $"-c \"echo 'start=2048, type=7' | sfdisk -q {bild}\"");
        using (var g = Hilfe.Platte(bild)) Engine.LinuxFormatieren(g, 2048, "Ext3", "Daten-Ü");

        // 1048576 is the partition start, 2048 sectors × 512 bytes.
        var (code, aus) = Hilfe.Aufruf("e2fsck", $"-fn {bild}?offset=1048576");
        Assert.True(code == 0, aus);
        Assert.Equal("Daten-Ü\next3\n", Hilfe.Aufruf("blkid", $"-p -O 1048576 -o value -s LABEL -s TYPE {bild}").Ausgabe);
        // The partition was created as type 7, so formatting must also set the type to 83.
        Assert.Equal("83", Hilfe.Aufruf("sfdisk", $"--part-type {bild} 1").Ausgabe.Trim());
        var kopf = new byte[8192];
        using (var f = File.OpenRead(bild)) { f.Position = 1048576; f.ReadExactly(kopf); }
        // LinuxKennung gets only the first 8192 bytes of the partition and must find the type and
        // the label with the umlaut in them.
        Assert.Equal(("Ext3", "Daten-Ü"), Engine.LinuxKennung(kopf));
    }
}
