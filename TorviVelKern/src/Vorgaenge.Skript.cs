/*
 * Turns one JSON operation record into the text of a PowerShell script. The record's "art" field
 * picks a case; each case checks the fields it needs, throws an Exception with a German message
 * when one is missing or out of range, and otherwise appends command lines between the fixed Kopf
 * and Schluss texts. Offsets and sizes arrive in bytes and are converted for each tool: whole MiB
 * for New-Partition and Resize-Partition, MB and KB for diskpart. Several cases only check their
 * fields and append a marker comment naming the operation. Checks that depend on the live machine,
 * such as whether a disk holds Windows, are written into the script and run only when it runs.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;

namespace TorviVel.Kern;

/// <summary>
/// Übersetzt einen Vorgang aus dem Notiz-Buch in ein kleines PowerShell-Skript.
/// </summary>
public static partial class Vorgaenge
{
    public static string Skript(JsonObject o)
    {
        // A missing or JSON-null "art" becomes the empty string, which matches no case and ends in
        // the default branch's exception.
        string art = (string)o["art"] ?? "";
        // The disk number is read from "p" before the switch, so it is read for every operation,
        // including those that never use it.
        uint disk = Zahl(o, "p");

        // The builder starts with the Kopf text, so every command appended below comes after it;
        // Schluss is added only after the switch completes without throwing.
        var skript = new System.Text.StringBuilder(Kopf);

        switch (art)
        {
            case "erstellen":
                {
                    ulong offset = Gross(o, "offset");
                    ulong groesse = Gross(o, "groesse");
                    // A start of 1048576 passes because 1048576 % 4096 is 0, while 1049600 is
                    // rejected because the remainder is 1024.
                    if (offset % 4096 != 0)
                        throw new Exception("Der Start der Partition muss auf 4 KB ausgerichtet sein.");

                    string buchstabe = Buchstabe(o, "buchstabe");
                    string fs = (string)o["fs"] ?? "";
                    // A missing "logisch" counts as false and selects the New-Partition branch.
                    bool logisch = (bool?)o["logisch"] ?? false;

                    if (logisch)
                    {
                        // Eine leere Platte hat keine erweiterte Partition. New-Partition
                        // -IsLogical legt die dann selbst als MBR-Erweiterte an und
                        // überlappt dabei das logische Laufwerk: SCSI-Fehler.
                        // diskpart legt beides sauber an.
                        skript.Append($"$alt = @(Get-Partition -DiskNumber {disk} | ForEach-Object {{ $_.Offset }})\n");
                        // diskpart reads its commands from standard input, and the backtick-n
                        // sequences become the line breaks between them. Its size is given in MB
                        // and its offset in KB, both by integer division: groesse 2147483648 and
                        // offset 1048576 give size=2048 offset=1024. A nonzero exit code stops the
                        // script with diskpart's output joined into one message.
                        skript.Append($"$s = \"select disk {disk}`ncreate partition logical size={groesse / 1048576} offset={offset / 1024}`n\"; $r = $s | diskpart.exe; if($LASTEXITCODE -ne 0){{ throw ($r -join ' ') }}\n");
                        // The new logical drive is found as the partition whose offset was not in
                        // the snapshot taken before diskpart ran and that is not the extended
                        // partition (MBR type 5 or 15) diskpart may have added with it. If there is
                        // none, the script stops.
                        skript.Append($"$p = Get-Partition -DiskNumber {disk} | Where-Object {{ $alt -notcontains $_.Offset -and @(5, 15) -notcontains $_.MbrType }} | Select-Object -First 1; if(-not $p){{ throw 'Das logische Laufwerk wurde nicht angelegt.' }}\n");
                    }
                    else
                    {
                        // ?? binds tighter than ?:, so a missing "max" counts as false. Otherwise
                        // the size is rounded down to whole MiB, for example 10485761 bytes
                        // becomes -Size 10485760.
                        string umfang = (bool?)o["max"] ?? false
                            ? "-UseMaximumSize"
                            : "-Size " + Inv((groesse / 1048576) * 1048576);

                        // The MBR type stays empty for any style other than exactly "MBR", so GPT
                        // partitions get no -MbrType argument.
                        string typ = "";
                        if ((string)o["stil"] == "MBR")
                        {
                            // The comparison ignores case: "fat32" gives FAT32, "Fat" gives Huge,
                            // and any other value, including an empty fs, gives IFS.
                            typ = fs.Equals("FAT32", StringComparison.OrdinalIgnoreCase) ? " -MbrType FAT32"
                                : fs.Equals("FAT",   StringComparison.OrdinalIgnoreCase) ? " -MbrType Huge"
                                :                                                          " -MbrType IFS";
                        }
                        // Both branches leave the new partition in $p, which the letter, format
                        // and active steps below rely on.
                        skript.Append($"$p = New-Partition -DiskNumber {disk} -Offset {Inv(offset)} {umfang}{typ}\n");
                    }

                    // A null letter skips this step, so the partition gets no drive letter.
                    if (buchstabe != null)
                        skript.Append($"Set-Partition -DiskNumber {disk} -PartitionNumber $p.PartitionNumber -NewDriveLetter {buchstabe}\n");

                    // An empty fs skips formatting and leaves the partition unformatted.
                    if (fs != "")
                        skript.Append(FormatBefehl("$p", o, false) + "\n");

                    // Only an explicit JSON true marks the partition active; missing, null or
                    // false values leave it unchanged.
                    if ((bool?)o["aktiv"] == true)
                        skript.Append($"Set-Partition -DiskNumber {disk} -PartitionNumber $p.PartitionNumber -IsActive $true\n");
                    break;
                }

            case "loeschen":
                // The partition is found at run time from the disk number and byte offset, then
                // removed without a confirmation prompt.
                skript.Append($"Teil {disk} {Inv(Gross(o, "offset"))} | Remove-Partition -Confirm:$false\n");
                break;

            // This case, like the other marker-only cases below, appends no commands, only a
            // comment line naming the operation.
            case "sicherLoeschen":
                Gross(o, "offset");
                Verfahren(o);
                skript.Append("# Engine: sicherLoeschen\n");
                break;

            case "dynSicherLoeschen":
                VolPfad(o);
                Verfahren(o);
                skript.Append("# Engine: dynSicherLoeschen\n");
                break;

            case "formatieren":
                // The partition object is kept in $p because the text from FormatBefehl refers to
                // it by that name.
                skript.Append($"$p = Teil {disk} {Inv(Gross(o, "offset"))}\n");
                skript.Append(FormatBefehl("$p", o, false) + "\n");
                break;

            case "buchstabe":
                {
                    string neu = Buchstabe(o, "neu");
                    skript.Append($"$p = Teil {disk} {Inv(Gross(o, "offset"))}\n");
                    // A non-null letter replaces the current one; a null letter takes the other
                    // branch.
                    if (neu != null)
                    {
                        skript.Append($"Set-Partition -InputObject $p -NewDriveLetter {neu}\n");
                    }
                    else
                    {
                        // Leer ist erlaubt.
                        skript.Append("if($p.DriveLetter -and $p.DriveLetter -ne [char]0){ Remove-PartitionAccessPath -InputObject $p -AccessPath (\"$($p.DriveLetter):\\\") }\n");
                    }
                    break;
                }

            case "bezeichnung":
                skript.Append($"Teil {disk} {Inv(Gross(o, "offset"))} | Get-Volume | Set-Volume -NewFileSystemLabel {Name((string)o["name"])}\n");
                break;

            case "groesse":
                {
                    ulong neu = Gross(o, "neu");
                    // Sizes under 1 MiB are refused before rounding, so the rounding below never
                    // produces zero.
                    if (neu < 1048576)
                        throw new Exception("Die neue Größe ist zu klein.");

                    // The new size is rounded down to whole MiB: 1572864 bytes becomes -Size
                    // 1048576.
                    skript.Append($"Teil {disk} {Inv(Gross(o, "offset"))} | Resize-Partition -Size {Inv((neu / 1048576) * 1048576)}\n");
                    break;
                }

            case "verschieben":
                {
                    ulong neu = Gross(o, "neuOffset");
                    Gross(o, "offset");
                    // Both conditions must hold: 524288 passes, while 520192 is refused even
                    // though it is a multiple of 4096 (it is below 524288), and so is 528384 (it
                    // is not a multiple of 4096).
                    if (neu % 4096 != 0 || neu < 524288)
                        throw new Exception("Der neue Start muss auf 4 KB ausgerichtet sein.");

                    skript.Append("# Engine: verschieben\n");
                    break;
                }

            case "kopieren":
                {
                    Zahl(o, "p");
                    Zahl(o, "ziel");
                    Gross(o, "offset");
                    ulong offsetZiel = Gross(o, "zielOffset");
                    if (offsetZiel % 4096 != 0)
                        throw new Exception("Der Start am Ziel muss auf 4 KB ausgerichtet sein.");

                    Buchstabe(o, "buchstabe");

                    skript.Append("# Engine: kopieren\n");
                    break;
                }

            case "platteKopieren":
                {
                    uint quelle = Zahl(o, "p");
                    uint ziel = Zahl(o, "ziel");
                    // Copying a disk onto itself is refused before any other field is looked at.
                    if (quelle == ziel)
                        throw new Exception("Quelle und Ziel sind dieselbe Platte.");

                    JsonNode anpassen = o["anpassen"];
                    // "anpassen" may be missing, JSON null or a boolean; a string or number
                    // throws.
                    if (anpassen != null && anpassen.GetValueKind() != System.Text.Json.JsonValueKind.True
                                         && anpassen.GetValueKind() != System.Text.Json.JsonValueKind.False)
                        throw new Exception("Ungültige Auswahl.");

                    // When "nur" is an array, each element goes through Ganz, and a JSON null
                    // element throws. A "nur" that is not an array is skipped.
                    if (o["nur"] is JsonArray nur)
                        foreach (JsonNode n in nur)
                            Ganz(n ?? throw new Exception("Ungültige Auswahl."));

                    skript.Append("# Engine: platteKopieren\n");
                    break;
                }

            case "wiederherstellen":
                {
                    Zahl(o, "p");
                    Gross(o, "offset");
                    Gross(o, "groesse");
                    Buchstabe(o, "buchstabe");
                    skript.Append($"# Engine: wiederherstellen\n");
                    break;
                }

            case "primaerLogisch":
                Zahl(o, "p");
                Gross(o, "offset");
                // "logisch" must be a plain JSON value; a missing entry, a null, an object or an
                // array throws.
                if (!(o["logisch"] is JsonValue))
                    throw new Exception("Ungültige Auswahl.");

                skript.Append("# Engine: primaerLogisch\n");
                break;

            case "fsWechsel":
                {
                    Zahl(o, "p");
                    Gross(o, "offset");
                    Fs(o);
                    Clu(o);
                    // The letter check comes after the file system and cluster checks, so a record
                    // with several faults reports the first one in that order.
                    if (Buchstabe(o, "buchstabe") == null)
                        throw new Exception("Braucht einen Laufwerksbuchstaben.");
                    string zw = (string)o["zwischen"] ?? "";
                    // The folder needs at least three characters and a fully qualified path. "D:\"
                    // passes, while "D:" and "Daten" do not.
                    if (zw.Length < 3 || !Path.IsPathFullyQualified(zw))
                        throw new Exception("Bitte einen Ordner für die Zwischenkopie wählen.");
                    skript.Append("# Engine: fsWechsel\n");
                    break;
                }

            case "nachDynamisch":
            {
                // The system-disk check is written into the script because it needs the live disk.
                // It is appended before the edition check below, and that check, if it throws,
                // discards the builder along with it.
                skript.Append($"$k = Get-Disk -Number {disk}; if($k.IsSystem -or $k.IsBoot){{ throw 'Die Windows-Platte bleibt eine Basisplatte.' }}\n");

                if (Platten.WindowsHome())
                    throw new Exception("Windows Home kann keine dynamischen Platten anlegen. Das geht erst ab Windows Pro.");

                skript.Append($"Dp \"select disk {disk}`r`nconvert dynamic`r`n\"\n");
                break;
            }

            case "nachBasis":
                skript.Append("# Engine: nachBasis\n");
                break;

            case "dynErstellen":
                {
                    // The size is cut down to whole MB before the minimum is checked, so 8388607
                    // bytes gives 7 and is refused.
                    ulong mb = Gross(o, "groesse") / 1048576;
                    if (mb < 8)
                        throw new Exception("Das Volume muss mindestens 8 MB groß sein.");

                    string buchstabe = Buchstabe(o, "buchstabe");
                    string fs = (string)o["fs"] ?? "";
                    uint clu = Clu(o);
                    // Fs is called here only when a file system was given, so an empty fs creates
                    // the volume without a format step.
                    if (fs != "")
                        Fs(o);

                    // The volume paths are recorded before diskpart runs. Afterwards the new
                    // volume is the first path not in that list, and the 1.5 second pause gives it
                    // time to appear.
                    skript.Append("$vor = @(Get-Volume | ForEach-Object { $_.Path })\n");
                    skript.Append($"Dp \"select disk {disk}`r`ncreate volume simple size={mb} disk={disk}`r`n\"; Start-Sleep -Milliseconds 1500\n");
                    skript.Append("$v = Get-Volume | Where-Object { $vor -notcontains $_.Path } | Select-Object -First 1; if(-not $v){ throw 'Das neue Volume wurde nicht gefunden.' }\n");

                    // The cluster size is compared with 0 inside the script. A value of 0 keeps
                    // AllocationUnitSize out of the Format-Volume arguments, so the default is
                    // used.
                    if (fs != "")
                        skript.Append($"$a = @{{ Path = $v.Path; FileSystem = '{Fs(o)}'; NewFileSystemLabel = {Name((string)o["name"])}; Force = $true; Confirm = $false }}; if({clu} -gt 0){{ $a.AllocationUnitSize = {clu} }}; Format-Volume @a | Out-Null\n");

                    // mountvol binds the letter to the volume path found above.
                    if (buchstabe != null)
                        skript.Append($"mountvol.exe '{buchstabe}:' $v.Path | Out-Null\n");
                    break;
                }

            case "dynLoeschen":
                // VolL is given the volume path, and its result $l is what diskpart selects by
                // number.
                skript.Append($"$l = VolL '{VolPfad(o)}'; Dp \"select volume=$l`r`ndelete volume`r`n\"\n");
                break;

            case "dynBuchstabe":
                {
                    string pfad = VolPfad(o);
                    string alt = Buchstabe(o, "alt");
                    string neu = Buchstabe(o, "neu");
                    // The old letter is unmounted first so that the same letter can be given
                    // again. Only the new mount stops the script on a nonzero exit code.
                    if (alt != null) skript.Append($"mountvol.exe '{alt}:' /D | Out-Null\n");
                    if (neu != null) skript.Append($"mountvol.exe '{neu}:' '{pfad}' | Out-Null; if($LASTEXITCODE -ne 0){{ throw 'Der Laufwerksbuchstabe ließ sich nicht setzen.' }}\n");
                    break;
                }

            case "dynFormatieren":
                {
                    uint clu = Clu(o);
                    skript.Append($"$a = @{{ Path = '{VolPfad(o)}'; FileSystem = '{Fs(o)}'; NewFileSystemLabel = {Name((string)o["name"])}; Force = $true; Confirm = $false }}; if({clu} -gt 0){{ $a.AllocationUnitSize = {clu} }}; Format-Volume @a | Out-Null\n");
                    break;
                }

            case "dynName":
                skript.Append($"Set-Volume -Path '{VolPfad(o)}' -NewFileSystemLabel {Name((string)o["name"])}\n");
                break;

            case "dynGroesse":
                {
                    // Both sizes are cut to whole MB before comparing, so 10 MiB and 10.5 MiB
                    // count as equal and throw.
                    ulong alt = Gross(o, "alt") / 1048576;
                    ulong neu = Gross(o, "neu") / 1048576;
                    if (neu == alt)
                        throw new Exception("Die Größe ist gleich geblieben.");

                    // The difference becomes extend or shrink: alt 10240 and neu 15360 give
                    // "extend size=5120 disk=n", and the reverse gives "shrink desired=5120".
                    string aktion = neu > alt ? $"extend size={neu - alt} disk={disk}" : $"shrink desired={alt - neu}";
                    skript.Append($"$l = VolL '{VolPfad(o)}'; Dp \"select volume=$l`r`n{aktion}`r`n\"\n");
                    break;
                }

            case "mbrNeu":
                Zahl(o, "p");
                skript.Append("# Engine: mbrNeu\n");
                break;

            case "seriennummer":
                SerienZahl((string)o["neu"]);
                Gross(o, "offset");
                skript.Append("# Engine: Seriennummer\n");
                break;

            case "typ":
            {
                string off = Inv(Gross(o, "offset"));
                // The trimmed text is tried as a GUID first; anything else must be a one-byte hex
                // MBR type.
                string typ = ((string)o["typ"] ?? "").Trim();

                // Eine GUID ist die Typkennung einer echten GPT-Partition.
                if (Guid.TryParse(typ, out var guid))
                {
                    // The all-zero GUID is refused as a type.
                    if (guid == Guid.Empty)
                        throw new Exception("Ungültige Typ-ID.");

                    // The triple braces produce the GUID wrapped in one pair of literal braces in
                    // the script.
                    skript.Append($"$p = Teil {disk} {off}; if($p.IsSystem -or $p.IsBoot){{ throw 'Diese Partition braucht Windows zum Starten.' }}; Set-Partition -InputObject $p -GptType '{{{guid}}}'\n");
                }
                else
                {
                    // Every "0x" is removed before parsing, so "0x1C" and "1C" both give 28. Zero
                    // and the listed bytes are refused, including 5 and 15, which the
                    // logical-drive step treats as extended partitions.
                    bool zahl = byte.TryParse(typ.Replace("0x", ""), System.Globalization.NumberStyles.HexNumber,
                        System.Globalization.CultureInfo.InvariantCulture, out byte b)
                        && b != 0 && b != 0x05 && b != 0x0F && b != 0x85 && b != 0xEE && b != 0xEF;
                    if (!zahl)
                        throw new Exception("Ungültige Typ-ID.");

                    // The byte is written in decimal, so "07" becomes -MbrType 7.
                    skript.Append($"$p = Teil {disk} {off}; if($p.IsSystem -or $p.IsBoot){{ throw 'Diese Partition braucht Windows zum Starten.' }}; Set-Partition -InputObject $p -MbrType {b}\n");
                }
                break;
            }

            case "zusammenfuehren":
                {
                    string buchstabeA = Buchstabe(o, "buchstabeA") ?? throw new Exception("Die erste Partition braucht einen Laufwerksbuchstaben.");
                    string buchstabeB = Buchstabe(o, "buchstabeB") ?? throw new Exception("Die zweite Partition braucht einen Laufwerksbuchstaben.");
                    // Characters that are invalid in folder names are dropped and leading or
                    // trailing dots and spaces are trimmed. The length check then applies to what
                    // Name returns, and the fallback is written as a quoted PowerShell literal.
                    string ordner = Name(new string(((string)o["ordner"] ?? "").Where(c => !"\\/:*?<>|".Contains(c)).ToArray()).Trim('.', ' '));
                    if (ordner.Length < 3) ordner = "'Zusammengefuehrt'";
                    skript.Append($"$a = Teil {disk} {Inv(Gross(o, "offset"))}; $b = Teil {disk} {Inv(Gross(o, "offsetB"))}\n");
                    // The run-time checks refuse the merge if the first partition is a system
                    // partition or the second one is a system or boot partition.
                    skript.Append("if($a.IsSystem -or $b.IsSystem -or $b.IsBoot){ throw 'Diese Partition braucht Windows zum Starten.' }\n");
                    // The drive letters are compared again at run time, so a plan built from stale
                    // disk data stops before anything is copied.
                    skript.Append($"if($a.DriveLetter -ne '{buchstabeA}' -or $b.DriveLetter -ne '{buchstabeB}'){{ throw 'Die Laufwerksbuchstaben haben sich geändert. Bitte neu einlesen.' }}\n");
                    // The used space on B must fit into A's free space with 64 MB to spare. For
                    // example, 10 GB used on B against 10.05 GB free on A is refused, because 10
                    // is more than 9.9875.
                    skript.Append($"$va = Get-Volume -DriveLetter {buchstabeA}; $vb = Get-Volume -DriveLetter {buchstabeB}; if(($vb.Size - $vb.SizeRemaining) -gt ($va.SizeRemaining - 64MB)){{ throw 'Auf der ersten Partition ist nicht genug Platz für die Daten der zweiten.' }}\n");
                    skript.Append($"$z = Join-Path '{buchstabeA}:\\' {ordner}; New-Item -ItemType Directory -Path $z -Force | Out-Null\n");
                    // robocopy exit codes below 8 mean success, so only 8 and above stop the
                    // script. $LASTEXITCODE is then reset to 0 so that a success code such as 1 is
                    // not left behind for later lines.
                    skript.Append($"$r = & robocopy.exe '{buchstabeB}:\\' $z /E /COPY:DAT /DCOPY:T /R:1 /W:1 /NP /NFL /NDL /XD 'System Volume Information' '$RECYCLE.BIN'; if($LASTEXITCODE -ge 8){{ throw ('Kopieren fehlgeschlagen: ' + (($r | Select-Object -Last 4) -join ' ')) }}; $global:LASTEXITCODE = 0\n");
                    // B is removed only after a successful copy. The pause gives the freed space
                    // time to show up before A is resized.
                    skript.Append("Remove-Partition -InputObject $b -Confirm:$false; Start-Sleep -Milliseconds 800\n");
                    // A is looked up again after the removal, and its largest supported size is
                    // requested from that fresh object.
                    skript.Append($"$a = Teil {disk} {Inv(Gross(o, "offset"))}; $g = Get-PartitionSupportedSize -InputObject $a; Resize-Partition -InputObject $a -Size $g.SizeMax\n");
                    break;
                }

            case "aktiv":
                // The interpolation writes a literal $ followed by true or false, and only an
                // explicit JSON true in "an" gives $true.
                skript.Append($"$p = Teil {disk} {Inv(Gross(o, "offset"))}; Set-Partition -InputObject $p -IsActive ${((bool?)o["an"] == true ? "true" : "false")}\n");
                break;

            case "versteckt":
                skript.Append($"$p = Teil {disk} {Inv(Gross(o, "offset"))}; Set-Partition -InputObject $p -IsHidden ${((bool?)o["an"] == true ? "true" : "false")}\n");
                break;

            case "bereinigen":
            {
                // The disk is read at run time, and the script stops if it holds the running
                // system or its boot files.
                skript.Append($"$k = Get-Disk -Number {disk}; if($k.IsSystem -or $k.IsBoot){{ throw 'Die Platte mit Windows darf nicht bereinigt werden.' }}\n");

                // A RAW disk has no partition table to clear, so Clear-Disk runs only on disks
                // that already have a style.
                skript.Append($"if($k.PartitionStyle -ne 'RAW'){{ Clear-Disk -Number {disk} -RemoveData -RemoveOEM -Confirm:$false }}\n");

                // Any style other than exactly "GPT" or "MBR" leaves the cleaned disk
                // uninitialized.
                if ((string)o["stil"] is "GPT" or "MBR")
                    skript.Append($"Initialize-Disk -Number {disk} -PartitionStyle {(string)o["stil"]}\n");
                break;
            }


            case "sicherLeeren":
                // Only the method "nullen" produces commands; every other method gets the marker
                // line.
                if (Verfahren(o) != "nullen")
                    skript.Append("# Engine: sicherLeeren\n");
                else
                {
                    skript.Append($"$k = Get-Disk -Number {disk}; if($k.IsSystem -or $k.IsBoot){{ throw 'Die Platte mit Windows darf nicht gelöscht werden.' }}\n");
                    // diskpart first brings the disk online and clears its read-only flag, with
                    // noerr so that either step can fail without stopping it. Then clean all
                    // writes over the whole disk.
                    skript.Append($"$r = \"select disk {disk}`nonline disk noerr`nattributes disk clear readonly noerr`nclean all`n\" | diskpart.exe; if($LASTEXITCODE -ne 0){{ throw ($r -join ' ') }}\n");
                }
                break;

            case "initialisieren":
            {
                // Every value other than exactly "MBR", including a missing one, selects GPT.
                string stil = (string)o["stil"] == "MBR" ? "MBR" : "GPT";
                skript.Append($"Initialize-Disk -Number {disk} -PartitionStyle {stil}\n");
                break;
            }


            case "umwandeln":
            {
                string stil = (string)o["stil"] == "MBR" ? "MBR" : "GPT";
                if ((bool?)o["system"] == true)
                {
                    // The system disk is converted only from MBR to GPT, and mbr2gpt must pass
                    // /validate before /convert runs. Each step stops the script with its output
                    // on a nonzero exit code.
                    if (stil != "GPT") throw new Exception("Die Platte mit Windows kann nur von MBR nach GPT umgewandelt werden.");
                    skript.Append($"$v = & mbr2gpt.exe /validate /disk:{disk} /allowFullOS 2>&1; if($LASTEXITCODE -ne 0){{ throw ('Prüfung von mbr2gpt: ' + ($v -join ' ')) }}\n");
                    skript.Append($"$r = & mbr2gpt.exe /convert /disk:{disk} /allowFullOS 2>&1; if($LASTEXITCODE -ne 0){{ throw ('mbr2gpt: ' + ($r -join ' ')) }}\n");
                }
                else if ((bool?)o["daten"] == true)
                {
                    skript.Append("# Engine: umwandeln mit Daten\n");
                }
                else
                {
                    // Converting without data requires an empty disk. The error that Get-Partition
                    // records for a disk with no partitions is suppressed and then cleared from
                    // $Error.
                    skript.Append($"if(@(Get-Partition -DiskNumber {disk} -ErrorAction SilentlyContinue).Count -gt 0){{ throw 'Zum Umwandeln muss die Platte leer sein. Erst alle Partitionen löschen.' }}; $Error.Clear()\n");
                    skript.Append($"Set-Disk -Number {disk} -PartitionStyle {stil}\n");
                }
                break;
            }


            case "nachNtfs":
            {
                string buchstabe = Buchstabe(o, "buchstabe") ?? throw new Exception("Zum Umwandeln braucht die Partition einen Laufwerksbuchstaben.");
                // Only volumes whose file system starts with FAT are accepted at run time.
                skript.Append($"$v = Get-Volume -DriveLetter {buchstabe}; if($v.FileSystem -notlike 'FAT*'){{ throw 'Umwandeln nach NTFS geht nur bei FAT und FAT32.' }}\n");
                // convert.exe asks for the current volume label, and piping the label in answers
                // that prompt. /X forces the volume to dismount first.
                skript.Append($"$r = $v.FileSystemLabel | convert.exe {buchstabe}: /FS:NTFS /X /NoSecurity 2>&1; if($LASTEXITCODE -ne 0){{ throw ($r -join ' ') }}\n");
                break;
            }

            case "offline":
                // As with the partition flags, only an explicit JSON true in "an" takes the disk
                // offline; anything else brings it online.
                skript.Append($"Set-Disk -Number {disk} -IsOffline ${((bool?)o["an"] == true ? "true" : "false")}\n");
                break;

            case "schreibschutz":
                skript.Append($"Set-Disk -Number {disk} -IsReadOnly ${((bool?)o["an"] == true ? "true" : "false")}\n");
                break;

            default:
                // Unknown or empty operation names throw, so no script is produced for them.
                throw new Exception("Unbekannter Vorgang: " + art);
        }

        // Schluss closes every script that passes the switch, and the whole text is returned as
        // one string.
        skript.Append(Schluss);
        return skript.ToString();
    }
}
