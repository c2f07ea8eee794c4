/*
 * Carries out whole-disk and whole-volume rebuilds from JSON requests: copying one disk's
 * partitions to another, restoring a partition, switching a partition between primary and logical,
 * and changing a volume's file system. The raw-sector operations lock the affected volumes, open
 * the disk through Engine.PlattenGeraet, and hand the sector work to Engine. They then release the
 * locks and build a PowerShell script, starting with Kopf, which Ps runs so Windows rescans the
 * disk and drive letters are checked. The file-system change instead copies every file out with
 * robocopy, formats, copies everything back, and compares file counts and byte totals through
 * Belegung after each copy.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading;

namespace TorviVel.Kern;

/// <summary>
/// Die Vorgänge, die ganze Platten oder Partitionen umbauen.
/// </summary>
public static partial class Vorgaenge
{
    /// <summary>
    /// Kopiert die Partitionen einer Platte auf eine andere. Während des Kopierens
    /// sind die Volumes der Zielplatte gesperrt.
    /// 
    /// Danach wird der Start auf der Zielplatte neu eingerichtet und auf Wunsch
    /// die letzte Partition vergrößert.
    /// </summary>

    public static JsonObject PlatteKopieren(JsonObject o, Engine.Melder melden)
    {
        // Source and target disk numbers; copying a disk onto itself is refused before anything is
        // opened.
        uint von = Zahl(o, "p"), nach = Zahl(o, "ziel");
        if (von == nach) throw new Exception("Quelle und Ziel sind dieselbe Platte.");
        bool kennungen = (bool?)o["kennungenBehalten"] == true;
        bool vergroessern = (bool?)o["vergroessern"] == true;
        // Adjusting the target layout is only possible when the copy gets new identifiers; with
        // kennungenBehalten set, anpassen is ignored.
        bool zielAnpassen = !kennungen && (bool?)o["anpassen"] == true;
        // Optional filter of partition byte offsets; null means every source partition is copied.
        var nur = (o["nur"] as JsonArray)?.Select(x => Ganz(x)).ToHashSet();

        var q = Platte(von);
        var z = Platte(nach);
        if (z.System) throw new Exception("Auf die Windows-Platte wird nichts kopiert.");
        if (z.Gesperrt) throw new Exception("Die Zielplatte ist schreibgeschützt oder offline.");
        // The engine receives sector positions computed with the source's sector size, so both
        // disks must use the same size.
        if (q.Sektor != z.Sektor)
            throw new Exception("Quelle und Ziel haben verschiedene Sektorgrößen. Das Kopieren geht nur bei gleicher Sektorgröße.");
        int s = q.Sektor;
        var teile = q.Teile.Where(x => nur == null || nur.Contains(x.Offset)).ToList();

        // These lists are filled step by step, so the finally block can release whatever was
        // acquired even when a later step throws.
        var sperren = new List<IDisposable>();
        var hilfsmittel = new List<Engine.Ersatz>();
        var schatten = new List<string>();
        JsonObject erg;
        try
        {
            // Only target volumes with a \\?\ volume path are locked; partitions without one are
            // left unlocked.
            foreach (var x in z.Teile)
                if (x.Vol.StartsWith(@"\\?\")) sperren.Add(new Engine.VolumeSperre(x.Vol));

            // May add further locks, Engine.Ersatz entries and strings to the three lists, which
            // Freigeben releases afterwards.
            QuelleVorbereiten(teile, s, sperren, hilfsmittel, schatten);

            using var src = new Engine.PlattenGeraet(von, s);
            using var dst = new Engine.PlattenGeraet(nach, s);
            // The byte offsets in nur become start sectors, e.g. offset 1048576 with 512-byte
            // sectors gives sector 2048.
            erg = Engine.PlatteKopieren(src, dst,
                nur == null ? null : nur.Select(x => (long)(x / (ulong)s)).ToHashSet(),
                kennungen, hilfsmittel, melden, CancellationToken.None, zielAnpassen);
        }
        finally { Freigeben(sperren, schatten); }

        // Platte neu einlesen lassen
        var sb = new StringBuilder($"{Kopf}Update-Disk -Number {nach}; Start-Sleep -Milliseconds 2000\n");
        // With identical identifiers the script only runs Update-Disk: no boot setup, no resizing
        // and no letter checks.
        if (kennungen)
            erg["hinweis"] = "Die Kopie hat dieselben Kennungen wie die Quelle. Windows lässt sie offline, bis die alte Platte ausgebaut ist.";
        else
        {
            // Boot- und Systempartition der Quelle, die tatsächlich kopiert wurden.
            var boot = q.Teile.FirstOrDefault(x => x.Boot && teile.Contains(x));
            var sys = q.Teile.FirstOrDefault(x => x.Sys && teile.Contains(x)) ??
                      (q.Stil == "MBR" ? q.Teile.FirstOrDefault(x => x.Aktiv && teile.Contains(x)) : null);
            // bcdboot richtet den Start auf der Zielplatte neu ein. Fehlende Laufwerksbuchstaben
            // werden dafür kurz vergeben und danach wieder entfernt.
            if (boot != null && sys != null)
            {
                // Finds the target partitions at the same offsets as the source ones and takes
                // free letters from D to Z for partitions that lack one. The system partition gets
                // its letter through a diskpart script. bcdboot targets UEFI for GPT sources and
                // BIOS otherwise. Its exit code is saved before the temporary letters are removed,
                // so that cleanup happens even when bcdboot fails.
                sb.Append($@"$w = Teil {nach} {Inv(boot.Offset)}; $e = Teil {nach} {Inv(sys.Offset)}; $frei = [char[]](68..90) | Where-Object {{ -not (Test-Path ""$($_):\"") }}
$lw = $w.DriveLetter; $tw = $false; if(-not $lw -or $lw -eq [char]0){{ $lw = $frei[0]; $tw = $true; Set-Partition -InputObject $w -NewDriveLetter $lw }}
$le = $e.DriveLetter; $te = $false; if(-not $le -or $le -eq [char]0){{ $le = ($frei | Where-Object {{ $_ -ne $lw }})[0]; $te = $true; $dp = ""select disk $($e.DiskNumber)`r`nselect partition $($e.PartitionNumber)`r`nassign letter=$le`r`n""; $f = [IO.Path]::GetTempFileName(); [IO.File]::WriteAllText($f, $dp); diskpart /s $f | Out-Null; Remove-Item $f; Start-Sleep -Milliseconds 1500 }}
$r = & bcdboot ""$($lw):\Windows"" /s ""$($le):"" /f {(q.Stil == "GPT" ? "UEFI" : "BIOS")} 2>&1; $bc = $LASTEXITCODE
if($te){{ $dp = ""select disk $($e.DiskNumber)`r`nselect partition $($e.PartitionNumber)`r`nremove letter=$le`r`n""; $f = [IO.Path]::GetTempFileName(); [IO.File]::WriteAllText($f, $dp); diskpart /s $f | Out-Null; Remove-Item $f }}
if($tw){{ Remove-PartitionAccessPath -InputObject (Neu $w) -AccessPath ""$($lw):\"" -ErrorAction SilentlyContinue }}
if($bc -ne 0){{ throw ('bcdboot: ' + (($r | Select-Object -Last 2) -join ' ')) }}
");
                // On MBR the system partition is also marked active so the BIOS can start from it.
                if (q.Stil == "MBR")
                    sb.Append("Set-Partition -InputObject (Neu $e) -IsActive $true -ErrorAction SilentlyContinue\n");
            }
            // Beim Anpassen nennt die Engine die Partitionen, die wachsen sollen. Sonst wird
            // die letzte NTFS- oder ReFS-Partition bis zum größten möglichen Wert vergrößert.
            if (zielAnpassen && erg["wachsen"] is JsonArray wachsen)
                foreach (JsonNode w in wachsen)
                    sb.Append($"try {{ $p = Teil {nach} {Inv((ulong)(long)w["von"] * (ulong)s)}; if($p.Size -lt {Inv((ulong)(long)w["sektoren"] * (ulong)s)}){{ Resize-Partition -InputObject $p -Size {Inv((ulong)(long)w["sektoren"] * (ulong)s)} }} }} catch {{ $global:wachsFehler = $_.Exception.Message }}\n");
            // Also used as a fallback when anpassen was requested but the engine named no
            // partition to grow. The last partition grows only if it is NTFS or ReFS and can gain
            // more than 1 MB.
            if (vergroessern || (zielAnpassen && ((erg["wachsen"] as JsonArray)?.Count ?? 0) == 0))
                sb.Append($"try {{ $l = Get-Partition -DiskNumber {nach} | Sort-Object Offset | Select-Object -Last 1; $fsl = (Get-Volume -Partition $l -ErrorAction SilentlyContinue).FileSystem; if($fsl -in 'NTFS','ReFS'){{ $m = ($l | Get-PartitionSupportedSize -ErrorAction Stop).SizeMax; if($m -gt $l.Size + 1MB){{ Resize-Partition -InputObject $l -Size $m -ErrorAction Stop }} }} }} catch {{ $global:wachsFehler = $_.Exception.Message }}\n");
            // Runs LwPruefen on every lettered target partition; its output ends up in lwDiag.
            sb.Append($"Get-Partition -DiskNumber {nach} -ErrorAction SilentlyContinue | Where-Object {{ $_.DriveLetter -and $_.DriveLetter -ne [char]0 }} | ForEach-Object {{ LwPruefen $_ | Out-Null }}\n");
        }
        // Resize errors are reported through a line starting with W| in the script output.
        sb.Append("if($global:wachsFehler){ [Console]::Out.WriteLine('W|' + $global:wachsFehler) }\n");
        var (c, a1, f1) = Ps(sb.ToString(), 1800);
        erg["lwDiag"] = Diag(a1);
        // The data is already on the target, so a failed follow-up step becomes a warning on the
        // result rather than an exception.
        if (c != 0) erg["warnung"] = "Die Daten sind kopiert, aber der Nachschritt ging nicht: " + f1;
        else if (a1.Split('\n').FirstOrDefault(x => x.StartsWith("W|")) is { } w)
            erg["warnung"] = "Die Daten sind kopiert, aber eine Partition ließ sich nicht vergrößern: " +
                             w[2..].Trim();
        return erg;
    }

    // -------------------------------------------------------------------
    // Partition schreiben
    // -------------------------------------------------------------------

    public static JsonObject Wiederherstellen(JsonObject o)
    {
        // Offset and size arrive in bytes.
        uint p = Zahl(o, "p");
        ulong start = Gross(o, "offset"), groesse = Gross(o, "groesse");
        string buchstabe = Buchstabe(o, "buchstabe");
        var pl = Platte(p);
        if (pl.Gesperrt) throw new Exception("Die Platte ist schreibgeschützt oder offline.");
        ulong s = (ulong)pl.Sektor;
        // Both must be whole multiples of the sector size. For example, with 4096-byte sectors a
        // start of 1048576 is accepted (sector 256), while 1000 is rejected.
        if (start % s != 0 || groesse % s != 0)
            throw new Exception("Start oder Größe passen nicht zur Sektorgröße.");

        JsonObject erg;
        // The device is disposed before the script runs, so Windows rescans a disk that is no
        // longer held open.
        using (var dst = new Engine.PlattenGeraet(p, pl.Sektor))
            erg = Engine.PartitionWiederherstellen(dst, (long)(start / s), (long)(groesse / s));

        // Looks up the restored partition at its byte offset. A letter is assigned only if it has
        // none, using the requested letter or any free one. The last line reports the letter
        // checked by LwPruefen as L|letter.
        string ps = Kopf + $"Update-Disk -Number {p}; Start-Sleep -Milliseconds 1500; $p = Teil {p} {Inv(start)}\n" +
            "if(-not $p.DriveLetter -or $p.DriveLetter -eq [char]0){ " +
            (buchstabe != null
                ? $"Set-Partition -InputObject $p -NewDriveLetter {buchstabe} -ErrorAction SilentlyContinue"
                : "Add-PartitionAccessPath -InputObject $p -AssignDriveLetter -ErrorAction SilentlyContinue") +
            " }\n$l = LwPruefen $p; \"L|$l\"";
        // The exit code is ignored; only the output is passed on to lwDiag.
        var (_, a, _) = Ps(ps, 240);
        erg["lwDiag"] = Diag(a);
        return erg;
    }

    // -------------------------------------------------------------------
    // Primär ⇄ logisch
    // -------------------------------------------------------------------

    public static JsonObject PrimaerLogisch(JsonObject o)
    {
        uint p = Zahl(o, "p");
        ulong offset = Gross(o, "offset");
        bool logisch = (bool?)o["logisch"] == true;
        // EnginePruefen validates disk and offset and supplies the sector size; the message is for
        // the case of the Windows disk.
        int sektor = EnginePruefen(p, offset,
            "Auf der Platte mit Windows geht das im laufenden Windows nicht.").Sektor;
        // Locks every volume on the disk and remembers their letters in alt, which
        // BuchstabenZurueck restores after the locks are released.
        var (sperren, alt) = AlleSperren(p);
        JsonObject erg;
        try
        {
            using var dst = new Engine.PlattenGeraet(p, sektor);
            // The byte offset becomes a sector number, e.g. 1048576 / 512 = 2048.
            erg = Engine.PrimaerLogisch(dst, (long)offset / sektor, logisch);
        }
        finally { foreach (var x in sperren) x.Dispose(); }
        BuchstabenZurueck(p, alt, 1500);
        return erg;
    }

    // -------------------------------------------------------------------
    // Laufwerk umbauen
    // -------------------------------------------------------------------

    public static JsonObject FsWechsel(JsonObject o, Engine.Melder melden)
    {
        uint p = Zahl(o, "p");
        ulong offset = Gross(o, "offset");
        string neuFs = Fs(o);                 // "NTFS" / "FAT32" / "exFAT"
        uint cluster = Clu(o);
        string buchstabe = Buchstabe(o, "buchstabe") ?? throw new Exception("Braucht einen Laufwerksbuchstaben.");
        string laufwerk = buchstabe + ":\\";
        // The folder for the temporary copy must not lie on the volume being rebuilt; the check
        // compares the drive prefix case-insensitively.
        string zwischen = Path.GetFullPath((string)o["zwischen"] ?? "");
        if (zwischen.StartsWith(buchstabe + ":", StringComparison.OrdinalIgnoreCase))
            throw new Exception("Die Zwischenkopie muss auf einem anderen Laufwerk liegen.");

        // Prüfen, ob der Buchstabe noch zur Partition gehört, und Dateisystem, Name
        // und belegten Platz lesen.
        var (c0, a0, f0) = Ps(Kopf +
            $"$p = Teil {p} {Inv(offset)}; if($p.IsSystem -or $p.IsBoot){{ throw 'Diese Partition braucht Windows zum Starten.' }}\n" +
            $"if($p.DriveLetter -ne '{buchstabe}'){{ throw 'Der Laufwerksbuchstabe passt nicht mehr zur Partition. Bitte neu einlesen.' }}\n" +
            $"$v = Get-Volume -DriveLetter {buchstabe}; \"$($v.FileSystem)|$($v.FileSystemLabel)|$($v.Size - $v.SizeRemaining)\"", 120);
        if (c0 != 0) throw new Exception(f0 != "" ? f0 : "Die Partition ließ sich nicht prüfen.");
        // Missing fields fall back to an empty label and zero used bytes.
        var v0 = a0.Split('\n').Last().Trim().Split('|');
        string altFs = v0[0];
        string alterName = v0.Length > 1 ? v0[1] : "";
        long belegt = v0.Length > 2 && long.TryParse(v0[2], out var b) ? b : 0;

        if (altFs is not ("NTFS" or "FAT32" or "exFAT" or "FAT"))
            throw new Exception("Das geht bei NTFS, FAT32 und exFAT.");

        melden?.Invoke("zaehlen", 0, 100);
        var (n, gesamt, groesste) = Belegung(laufwerk);
        // FAT32 cannot hold files of 4 GiB (1 << 32 = 4294967296 bytes) or larger, so the largest
        // file counted by Belegung decides this.
        if (neuFs == "FAT32" && groesste >= 1L << 32)
            throw new Exception("Auf der Partition liegt eine Datei mit 4 GB oder mehr. FAT32 kann solche Dateien nicht speichern, bitte exFAT oder NTFS wählen.");

        // Zuerst alles weg, dann formatieren, dann zurück. Dabei geht im Fehlerfall
        // nichts verloren, das Skript endet vor dem Formatieren
        Directory.CreateDirectory(zwischen);
        var frei = new DriveInfo(Path.GetPathRoot(zwischen)).AvailableFreeSpace;
        // Needs the larger of the counted file bytes and half the used space, plus 256 MiB. For
        // example, 10 GiB of files on a volume with 12 GiB used needs 10 GiB + 256 MiB free.
        if (frei < Math.Max(gesamt, belegt / 2) + (256L << 20))
            throw new Exception($"Für die Zwischenkopie ist auf {Path.GetPathRoot(zwischen)} zu wenig Platz frei. Gebraucht werden etwa {gesamt / 1048576 + 256} MB.");
        // The letter and a timestamp in the folder name keep separate runs from writing into the
        // same folder.
        string sicher = Path.Combine(zwischen, "LANVEDOR-Umbau-" + buchstabe + "-" + DateTime.Now.ToString("yyyyMMdd-HHmmss"));
        Directory.CreateDirectory(sicher);

        // NTFS-Rechte (S) gehen nur von NTFS nach NTFS mit.
        string rechte = altFs == "NTFS" && neuFs == "NTFS" ? "DATS" : "DAT";
        // Single quotes are doubled for PowerShell literal strings. Robocopy exit codes of 8 and
        // above mean failure. Junctions and the two system folders are skipped, and LASTEXITCODE
        // is reset so success codes 1 to 7 are not left behind.
        string Robo(string von, string nach) =>
            $"$r = & robocopy.exe '{von.Replace("'", "''")}' '{nach.Replace("'", "''")}' /E /COPY:{rechte} /DCOPY:DAT " +
            "/R:1 /W:1 /XJ /NP /NFL /NDL /XD 'System Volume Information' '$RECYCLE.BIN'; " +
            "if($LASTEXITCODE -ge 8){ throw ('Kopieren fehlgeschlagen: ' + (($r | Select-Object -Last 4) -join ' ')) }; $global:LASTEXITCODE = 0\n";

        // 1. Alles rüber
        melden?.Invoke("hin", 5, 100);
        var (rc, _, f) = Ps(Kopf + Robo(laufwerk, sicher), 86400);
        if (rc != 0) throw new Exception(f + " Auf der Partition wurde noch nichts verändert.");
        // Count and total bytes of the copy must match the originals before anything is formatted.
        var (n2, g2, _) = Belegung(sicher);
        if (n2 != n || g2 != gesamt)
            throw new Exception($"Die Zwischenkopie ist nicht vollständig ({n2} von {n} Dateien). Auf der Partition wurde noch nichts verändert. Die Zwischenkopie liegt in {sicher}.");

        // 2. Formatieren
        melden?.Invoke("format", 45, 100);
        // Formatting request that keeps the old volume label and passes on the requested cluster
        // size and size.
        var fo = new JsonObject { ["art"] = "formatieren", ["p"] = p, ["offset"] = offset, ["fs"] = neuFs,
            ["name"] = alterName, ["cluster"] = cluster, ["groesse"] = o["groesse"]?.DeepClone() };
        try
        {
            // Large FAT32 volumes take their own formatting path; all other cases run the
            // generated format script.
            if (GrossesFat32(fo)) Fat32Gross(fo, (_, _, _) => { });
            else { var (rc2, _, f2) = Ps(Skript(fo), 3600); if (rc2 != 0) throw new Exception(f2); }
        }
        catch (Exception e)
        {
            throw new Exception("Das Formatieren ging nicht: " + e.Message + " Alle Dateien liegen sicher in " + sicher + ".");
        }

        Thread.Sleep(1500);

        // 3. Zurück
        melden?.Invoke("zurueck", 55, 100);
        // A failed copy back leaves the temporary copy in place and names its folder in the error.
        var (rc3, _, f3) = Ps(Kopf + Robo(sicher, laufwerk), 86400);
        if (rc3 != 0) throw new Exception(f3 + " Alle Dateien liegen sicher in " + sicher + ".");
        var (n3, g3, _) = Belegung(laufwerk);
        if (n3 != n || g3 != gesamt)
            throw new Exception($"Es sind nicht alle Dateien zurück ({n3} von {n}). Die Zwischenkopie bleibt in {sicher}.");

        // 4. Putzen
        melden?.Invoke("aufraeumen", 95, 100);
        var erg = new JsonObject { ["dateien"] = n, ["bytes"] = gesamt, ["fs"] = neuFs };
        // A failed delete does not fail the operation; the files are already back, so it only adds
        // a note.
        try { Directory.Delete(sicher, true); }
        catch { erg["hinweis"] = "Alle Dateien sind zurück. Die Zwischenkopie ließ sich nicht ganz löschen: " + sicher; }
        melden?.Invoke("fertig", 100, 100);
        return erg;
    }
}
