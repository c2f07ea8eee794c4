/*
 * The method checks a partition and removes it with one PowerShell script, then overwrites the
 * byte range it used on the raw disk. The script prints one S| line with sector size, offset and
 * size, read before the partition is removed, and one R| line for each remaining non-extended
 * partition. Both are parsed and checked for overlap before anything is written, and the disk is
 * refreshed at the end.
 */
using System; using System.Collections.Generic; using System.Linq; using System.Text; using System.Text.Json.Nodes;
namespace TorviVel.Kern;
public static partial class Vorgaenge
{
    // Löscht die Partition und überschreibt danach ihren Bereich mit dem gewählten Verfahren.
    public static JsonObject SicherLoeschen(JsonObject o, Engine.Melder melden)
    {
        uint platte = Zahl(o, "p");
        ulong offset = Gross(o, "offset");
        var verfahren = Verfahren(o);

        // Bereich und Sektorgröße kommen von der Platte selbst, nicht aus der Oberfläche.
        var (rc, aus, fehler) = Ps(Kopf + $"$k = Get-Disk -Number {platte}; if($k.IsReadOnly -or $k.IsOffline){{ throw 'Die Platte ist schreibgeschützt oder offline.' }}\n" +
                                              $"$p = Teil {platte} {Inv(offset)}; if($p.IsSystem -or $p.IsBoot){{ throw 'Diese Partition braucht Windows zum Starten.' }}\n" +
                                              "if($p.Type -eq 'Extended' -or $p.MbrType -in 5,15){ throw 'Die erweiterte Partition wird nicht überschrieben. Bitte die logischen Laufwerke einzeln löschen.' }\n" +
                                              "if($p.GptType -in '{c12a7328-f81f-11d2-ba4b-00a0c93ec93b}','{de94bba4-06d1-4d40-a16a-bfd50179d6ac}','{e3c9e316-0b5c-4db8-817d-f92df00215ae}'){ throw 'Diese Partition braucht Windows zum Starten.' }\n" +
                                              "$a = \"S|$($k.LogicalSectorSize)|$($p.Offset)|$($p.Size)\"; $p | Remove-Partition -Confirm:$false -ErrorAction Stop; Start-Sleep -Milliseconds 800; $a\n" +
                                              $"Get-Partition -DiskNumber {platte} -ErrorAction SilentlyContinue | Where-Object {{ $_.Type -ne 'Extended' -and $_.MbrType -notin 5,15 }} | ForEach-Object {{ \"R|$($_.Offset)|$($_.Size)\" }}", 300);
        // A nonzero exit code stops everything before any overwrite, and the script's own error
        // text is shown in place of the generic message.
        if (rc != 0) throw new Exception(fehler != "" ? fehler : "Die Partition ließ sich nicht löschen.");
        var zeilen = aus.Split('\n').Select(x => x.Trim()).ToList();
        // First throws if no S| line came back, so a missing summary ends the call before the disk
        // is touched.
        var s = zeilen.First(x => x.StartsWith("S|")).Split('|');
        // Parsing with the invariant culture keeps the result the same whatever the machine's
        // locale is.
        var sektor = int.Parse(s[1], System.Globalization.CultureInfo.InvariantCulture);
        var offset2 = ulong.Parse(s[2], System.Globalization.CultureInfo.InvariantCulture);
        var groesse = ulong.Parse(s[3], System.Globalization.CultureInfo.InvariantCulture);
        // Der Bereich darf sich mit keiner der verbliebenen Partitionen überschneiden.
        foreach (var a in zeilen.Where(x => x.StartsWith("R|")).Select(x => x.Split('|')))
        {
            var andererAnfang = ulong.Parse(a[1], System.Globalization.CultureInfo.InvariantCulture);
            var andereGroesse = ulong.Parse(a[2], System.Globalization.CultureInfo.InvariantCulture);
            // The ranges are treated as half-open: a partition at 1048576 with size 1048576 ends
            // at 2097152 and so does not overlap one that starts at 2097152.
            if (andererAnfang < offset2 + groesse && offset2 < andererAnfang + andereGroesse)
                throw new Exception("Der Bereich überschneidet sich mit einer anderen Partition. Es wurde nichts überschrieben.");
        }
        // With 512-byte sectors, a size of 1049000 leaves 424 over and becomes 1048576.
        groesse -= groesse % (ulong)sektor;          // auf volle Sektoren runden
        using var dev = new Engine.PlattenGeraet(platte, sektor);
        var erg = Engine.Ueberschreiben(dev, (long)offset2, (long)groesse, verfahren, melden, System.Threading.CancellationToken.None);
        // The exit code is ignored here, because the overwrite has already finished.
        Ps(Kopf + $"Update-Disk -Number {platte} -ErrorAction SilentlyContinue", 60);
        return erg;
    }
}
