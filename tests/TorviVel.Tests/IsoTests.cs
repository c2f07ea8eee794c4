/*
 * Writes a bootable ISO image with Iso.Schreiben and reads it back with xorriso and by hand. The
 * test checks names, contents, El Torito entries, the volume ID, the path tables, a UEFI-only
 * image and cancellation.
 */
using System.Buffers.Binary;
using TorviVel.Kern;
using Xunit;

namespace TorviVel.Tests;

public class IsoTests
{
    /// Ein Medium mit verschachtelten Ordnern, langen kleingeschriebenen Namen und beiden Startabbildern, mit xorriso zurückgelesen.
    [Fact]
    public void SchreibenLiestXorrisoMitJolietNamenUndStarteintraegen()
    {
        var o = Hilfe.NeuerOrdner();
        // A fixed seed makes the random file contents the same on every run.
        var zufall = new Random(8);
        var medium = new Dictionary<string, byte[]>
        {
            ["bootmgr"] = new byte[0],
            ["boot/etfsboot.com"] = new byte[4096],
            ["efi/microsoft/boot/efisys.bin"] = new byte[5000],
            ["efi/microsoft/boot/fonts/segoe_slboot.ttf"] = new byte[1234],
            ["efi/microsoft/boot/eine-recht-lange-datei.mit.punkten.txt"] = new byte[2048],
            ["sources/boot.wim"] = new byte[3 * 1024 * 1024 + 17],
        };
        var dateien = new List<(string, string)>();
        foreach (var (pfad, inhalt) in medium)
        {
            zufall.NextBytes(inhalt);
            var quelle = Path.Combine(o, "quelle", pfad);
            Directory.CreateDirectory(Path.GetDirectoryName(quelle)!);
            File.WriteAllBytes(quelle, inhalt);
            dateien.Add((pfad, quelle));
        }
        var iso = Path.Combine(o, "medium.iso");
        long zuletzt = 0, gesamt = 0;
        // The progress callback keeps only its last pair of values. Both must end at the total
        // size of all files.
        Iso.Schreiben(iso, "LANVEDOR Notfall", dateien, "boot/etfsboot.com", "efi/microsoft/boot/efisys.bin", (e, g) => (zuletzt, gesamt) = (e, g), CancellationToken.None);
        Assert.Equal(medium.Values.Sum(b => (long)b.Length), gesamt);
        Assert.Equal(gesamt, zuletzt);

        var (code, aus) = Hilfe.Aufruf("xorriso", $"-indev {iso} -find / -type f -- -report_el_torito plain -pvd_info -osirrox on -extract / {o}/aus");
        Assert.True(code == 0, aus);
        // The volume name comes back in upper case with the space turned into an underscore.
        Assert.Contains("Volume Id    : LANVEDOR_NOTFALL", aus);
        foreach (var (pfad, inhalt) in medium)
        {
            Assert.Contains($"'/{pfad}'", aus);
            Assert.Equal(inhalt, File.ReadAllBytes(Path.Combine(o, "aus", pfad)));
        }
        Assert.Matches(@"El Torito boot img :\s+1\s+BIOS\s+y\s+none\s+0x0000\s+0x00\s+8\s+\d+", aus);
        Assert.Matches(@"El Torito boot img :\s+2\s+UEFI\s+y\s+none\s+0x0000\s+0x00\s+10\s+\d+", aus);
        // Die Pfadtabellen L und M nennen die Wurzel an derselben Lage wie der Deskriptor (ISO 9660 und Joliet).
        var bild = File.ReadAllBytes(iso);
        // Sector 16 holds the ISO 9660 primary descriptor and sector 18 the Joliet one, each 2048
        // bytes.
        foreach (int d in new[] { 16 * 2048, 18 * 2048 })
        {
            // Offset 158 is the extent location of the root directory record, which starts at 156.
            // Offsets 140 and 148 point to the L table (little-endian) and the M table
            // (big-endian), and the first entry of each table has its extent at +2.
            int wurzel = BinaryPrimitives.ReadInt32LittleEndian(bild.AsSpan(d + 158));
            Assert.Equal(wurzel, BinaryPrimitives.ReadInt32LittleEndian(bild.AsSpan(BinaryPrimitives.ReadInt32LittleEndian(bild.AsSpan(d + 140)) * 2048 + 2)));
            Assert.Equal(wurzel, BinaryPrimitives.ReadInt32BigEndian(bild.AsSpan(BinaryPrimitives.ReadInt32BigEndian(bild.AsSpan(d + 148)) * 2048 + 2)));
        }

        // nur UEFI: das EFI-Abbild wird der Standardeintrag; Abbruch vor den Daten
        Iso.Schreiben(iso, "x", dateien, null, "efi/microsoft/boot/efisys.bin", (e, g) => { }, CancellationToken.None);
        aus = Hilfe.Aufruf("xorriso", $"-indev {iso} -report_el_torito plain").Ausgabe;
        // With no BIOS image, the UEFI image becomes entry 1 and there is no second entry.
        Assert.Matches(@"El Torito boot img :\s+1\s+UEFI\s+y\s+none", aus);
        Assert.DoesNotContain("boot img :   2", aus);
        // A token that is already cancelled must stop the write and throw.
        Assert.Throws<OperationCanceledException>(() => Iso.Schreiben(iso, "x", dateien, null, null, (e, g) => { }, new CancellationToken(true)));
        Directory.Delete(o, true);
    }
}
