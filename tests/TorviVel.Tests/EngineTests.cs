/*
 * Runs engine commands on image files that stand in for disks and checks the results with the
 * Linux tools. MbrPlatte builds each image with one partition, the engine rewrites it through a
 * PlattenGeraet, and sfdisk, fsck or blkid read it back.
 */
using TorviVel.Kern;
using Xunit;

namespace TorviVel.Tests;

/// Engine-Aufträge auf Plattenabbildern, nachgeprüft mit sfdisk, fsck und blkid.
public class EngineTests
{
    const long MiB = 1 << 20;

    /// Ein Abbild mit MBR und einer Partition nach sfdisk-Skript.
    static (uint Nummer, string Pfad) MbrPlatte(long bytes, string partition)
    {
        var (n, pfad) = Hilfe.Platte(bytes);
        // The partition line goes after "label: dos", so sfdisk writes an MBR table with that one
        // partition.
        var r = Hilfe.Aufruf("sh", $"-c \"printf 'label: dos\\n{partition}\\n' | sfdisk -q '{pfad}'\"");
        Assert.True(r.Code == 0, r.Ausgabe);
        return (n, pfad);
    }

    [Fact]
    public void MbrNachGptUndZurueck()
    {
        var (n, pfad) = MbrPlatte(64 * MiB, "start=2048, size=100000, type=c");
        // mkfs.vfat counts in 1 KiB blocks, so 50000 blocks fill the 100000-sector partition that
        // starts at sector 2048.
        Assert.Equal(0, Hilfe.Aufruf("mkfs.vfat", $"-F 32 -s 1 --offset 2048 \"{pfad}\" 50000").Code);
        using (var g = new Engine.PlattenGeraet(n, 512))
        {
            Engine.MbrNachGpt(g);
            var e = Assert.Single(Engine.Lesen(g).Eintraege);
            // The end is inclusive: 2048 + 100000 − 1 = 102047.
            Assert.Equal((2048L, 2048L + 100000 - 1, "0x07"), (e.Start, e.Ende, e.Typ));
        }
        var v = Hilfe.Aufruf("sfdisk", $"--verify \"{pfad}\"");
        Assert.True(v.Code == 0 && v.Ausgabe.Contains("No errors detected"), v.Ausgabe);
        var t = Hilfe.Sfdisk(pfad);
        // The converted entry must keep start 2048 and carry the basic data type GUID.
        Assert.Equal(("gpt", 2048, "EBD0A0A2-B9E5-4433-87C0-68B6B72699C7"),
            ((string)t["label"]!, (int)t["partitions"]![0]!["start"]!, (string)t["partitions"]![0]!["type"]!));

        // Zurück nach MBR: der Typ kommt aus dem FAT32-Startsektor.
        using (var g = new Engine.PlattenGeraet(n, 512)) Engine.GptNachMbr(g);
        t = Hilfe.Sfdisk(pfad);
        Assert.Equal(("dos", "c"), ((string)t["label"]!, (string)t["partitions"]![0]!["type"]!));
    }

    [Theory]
    [InlineData("exFAT", "7")]
    [InlineData("FAT32", "c")]
    public void FormatierenUndSeriennummer(string fs, string typ)
    {
        var (n, pfad) = MbrPlatte(64 * MiB, $"start=2048, size=120000, type={typ}");
        string teil = Path.Combine(Hilfe.NeuerOrdner(), "teil.img");
        void Pruefen()
        {
            // fsck only reads whole volumes, so the 120000 partition sectors are copied out to
            // their own file first.
            Hilfe.Aufruf("dd", $"if=\"{pfad}\" of=\"{teil}\" bs=512 skip=2048 count=120000");
            var r = Hilfe.Aufruf(fs == "exFAT" ? "fsck.exfat" : "fsck.vfat", $"-n \"{teil}\"");
            Assert.True(r.Code == 0, r.Ausgabe);
        }
        using (var g = new Engine.PlattenGeraet(n, 512))
            if (fs == "exFAT") Engine.ExFatFormatieren(g, 2048, 0, "TORVIVEL");
            else Engine.Fat32Formatieren(g, 2048, 0, "TORVIVEL");   // Clustergröße wie Windows: 512 Bytes bis 64 MB
        Pruefen();

        using (var g = new Engine.PlattenGeraet(n, 512))
            Assert.Equal(fs, Engine.SeriennummerSetzen(g, 2048, 120000, 0x1234ABCD));
        Pruefen();
        // Serial 0x1234ABCD must show up as volume ID 1234-ABCD, on one line with the label.
        Assert.Equal("TORVIVEL 1234-ABCD", Hilfe.Aufruf("blkid", $"-o value -s UUID -s LABEL \"{teil}\"").Ausgabe.Trim().Replace('\n', ' '));
    }
}
