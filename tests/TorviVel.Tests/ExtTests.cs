using TorviVel.Kern;
using Xunit;

namespace TorviVel.Tests;

public class ExtTests
{
    // Ext4 mit Extents und Journal-Inode 8; Ext3 mit Journal über (doppelt) indirekte Blöcke.
    [Theory]
    [InlineData("Ext4", "ext4", "83")]
    [InlineData("Ext3", "ext3", "83")]
    [InlineData("Linux-Swap", "swap", "82")]
    public void LinuxFormatieren_legt_an_was_Linux_liest(string fs, string typ, string partTyp)
    {
        var bild = Path.Combine(Hilfe.NeuerOrdner(), "platte.img");
        Hilfe.Aufruf("truncate", $"-s 200M {bild}");
        Hilfe.Aufruf("sh", $"-c \"echo 'start=2048, type=7' | sfdisk -q {bild}\"");
        using (var g = Hilfe.Platte(bild)) Engine.LinuxFormatieren(g, 2048, fs, "Daten-Ü");

        if (fs != "Linux-Swap")
        {
            var (code, aus) = Hilfe.Aufruf("e2fsck", $"-fn {bild}?offset=1048576");
            Assert.True(code == 0, aus);
        }
        Assert.Equal($"Daten-Ü\n{typ}\n", Hilfe.Aufruf("blkid", $"-p -O 1048576 -o value -s LABEL -s TYPE {bild}").Ausgabe);
        Assert.Equal(partTyp, Hilfe.Aufruf("sfdisk", $"--part-type {bild} 1").Ausgabe.Trim());
        var kopf = new byte[8192];
        using (var f = File.OpenRead(bild)) { f.Position = 1048576; f.ReadExactly(kopf); }
        Assert.Equal((fs, "Daten-Ü"), Engine.LinuxKennung(kopf));
    }
}
