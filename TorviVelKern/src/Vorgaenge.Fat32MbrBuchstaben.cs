/*
 * Carries out partition and disk operations for a front end that passes its parameters as JSON,
 * and returns each result as JSON. Most operations follow the same sequence. First they ask
 * Windows through PowerShell (Ps, with Kopf prepended) for the sector size and the volume path.
 * They parse the last output line by splitting it on '|'. Then they lock the volume, open the raw
 * disk as a PlattenGeraet and hand the write to Engine. Finally they run Update-Disk so Windows
 * rescans. The drive-letter inventory combines DriveInfo with QueryDosDeviceW, so mappings that
 * DriveInfo does not report still count as taken.
 */
using System.Globalization;
using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace TorviVel.Kern;

// Die Vorgänge auf der Platte.
public static partial class Vorgaenge
{
        // FAT32 auch über 32 GB: Windows formatiert das nicht selbst, darum schreibt die Engine das
        // Dateisystem direkt auf die Platte.
        public static JsonObject Fat32Gross(JsonObject o, Engine.Melder melden)
        {
            uint disk = Zahl(o, "p");
            ulong off = Gross(o, "offset");
            uint cluster = Clu(o);

            // Soll die Partition erst angelegt werden, entsteht sie zuerst ohne Dateisystem; das FAT32
            // kommt im zweiten Schritt.
            if ((string)o["art"] == "erstellen")
            {
                // The copy with an empty "fs" lets Skript create the partition without a file
                // system. The original object stays unchanged for the rest of the method.
                JsonObject nur = (JsonObject)o.DeepClone(); nur["fs"] = "";
                (int zc, _, string fehler) = Ps(Skript(nur), 600);
                if (zc != 0) throw new Exception(fehler != "" ? fehler : "Die Partition ließ sich nicht anlegen.");
                Thread.Sleep(1500);
            }

            // Alle drei Fragen in einer Sitzung.
            (int geoCode, string geout, string geoErr) = Ps(Kopf +
                $"$k = Get-Disk -Number {disk}; if($k.IsReadOnly -or $k.IsOffline){{ throw 'Die Platte ist schreibgeschützt oder offline.' }}\n" +
                $"$p = Teil {disk} {Inv(off)}; if($p.IsSystem -or $p.IsBoot){{ throw 'Diese Partition braucht Windows zum Starten.' }}\n" +
                "\"$($k.LogicalSectorSize)|$($p.DriveLetter)|\" + (($p.AccessPaths | Where-Object { $_ -like '\\\\?\\Volume*' }) -join '|')", 120);
            if (geoCode != 0) throw new Exception(geoErr != "" ? geoErr : "Die Partition ließ sich nicht prüfen.");
            // Only the last output line is parsed, so earlier lines from the session do not affect
            // the result. Because the volume paths are joined with '|' as well, index 2 holds only
            // the first of them.
            string[] geoTeil = geout.Split('\n').Last().Trim().Split('|');
            int sektor = int.Parse(geoTeil[0], CultureInfo.InvariantCulture);
            // The letter is kept only when it is exactly one letter, so an empty or missing
            // DriveLetter turns into "" and the FAT32 check below is skipped.
            string alterBuchstabe = geoTeil.Length > 1 && geoTeil[1].Length == 1 && char.IsLetter(geoTeil[1][0]) ? geoTeil[1] : "";
            // Der Datenträgerpfad der Partition, falls sie einen hat: über ihn wird sie gesperrt.
            string alterVol = geoTeil.Length > 2 ? geoTeil[2] : "";
            string name = Name((string)o["name"]);
            // Drops the first and last character and turns doubled apostrophes into single ones.
            // This undoes a single-quoted literal that Name appears to return, leaving the plain
            // label text.
            name = name.Substring(1, name.Length - 2).Replace("''", "'");

            JsonObject ergebnis;
            // A null resource in using is allowed and simply not disposed, so a partition without
            // a volume path is formatted without a lock. The lock is released before Update-Disk
            // runs.
            using (alterVol != "" ? new Engine.VolumeSperre(alterVol) : null)
            using (Engine.PlattenGeraet platte = new Engine.PlattenGeraet(disk, sektor))
                ergebnis = Engine.Fat32Formatieren(platte,
                    (long)off / sektor, (int)cluster, name, melden);

            // Windows liest die Platte neu ein. Hatte die Partition einen Buchstaben, wird geprüft, ob
            // Windows sie schon als FAT32 sieht.
            Ps(Kopf + $"Update-Disk -Number {disk}; Start-Sleep -Milliseconds 1500", 120);
            if (alterBuchstabe != "")
            {
                (int zc, string zout, _) = Ps(Kopf + $"(Get-Volume -DriveLetter {alterBuchstabe} -ErrorAction SilentlyContinue).FileSystem", 60);
                // A failed query counts the same as a non-FAT32 answer. Either way, only a warning
                // is added, because the format itself has already succeeded.
                if (zc != 0 || !zout.Trim().EndsWith("FAT32", StringComparison.OrdinalIgnoreCase))
                    ergebnis["warnung"] = "Die Partition ist als FAT32 formatiert, Windows zeigt sie aber noch nicht an. Bitte neu einlesen oder den PC neu starten.";
            }
            // A requested full format is not carried out here. The result only gains a note saying
            // the format was quick.
            if (o["voll"]?.GetValue<bool>() == true)
                ergebnis["hinweis"] = "FAT32 über 32 GB wird schnell formatiert, ohne alle Sektoren mit Nullen zu überschreiben.";
            return ergebnis;
        }

        public static JsonObject MbrNeu(JsonObject o)
        {
            uint disk = Zahl(o, "p");

            PlattenInfo platte = Platte(disk);
            if (platte.Gesperrt) throw new Exception("Die Platte ist schreibgeschützt oder offline.");
            // Außer auf der Systemplatte werden alle Datenträger gesperrt und ihre Buchstaben gemerkt,
            // damit sie danach zurückgegeben werden können.
            List<Engine.VolumeSperre> sperren;
            List<(ulong off, string buchstabe)> buchstaben;
            (sperren, buchstaben) = platte.System ? (new(), new()) : AlleSperren(disk);
            JsonObject ergebnis;
            try
            {
                using (Engine.PlattenGeraet geraet = new Engine.PlattenGeraet(disk, platte.Sektor))
                    ergebnis = Engine.MbrNeuAufbauen(geraet);
            }
            finally
            {
                // The locks are released in finally, so a failed MBR rebuild does not leave the
                // volumes locked.
                foreach (Engine.VolumeSperre v in sperren) v.Dispose();
            }
            // Recorded letters are handed back through BuchstabenZurueck. When there are none,
            // only a rescan is requested.
            if (buchstaben.Count > 0) BuchstabenZurueck(disk, buchstaben, 800);
            else Ps(Kopf + $"Update-Disk -Number {disk}", 60);
            return ergebnis;
        }

        // Eine neue Seriennummer schreiben. Die Eingabe wird hier selbst geprüft: 1 bis 16 Hexziffern.
        public static JsonObject Seriennummer(JsonObject o)
        {
            uint disk = Zahl(o, "p");
            ulong off = Gross(o, "offset");
            // The new serial number is validated before anything touches the disk, so bad input
            // never opens a lock.
            ulong bits = SerienZahl((string)o["neu"]);

            // Liefert die Sektorgröße und den Datenträgerpfad für die Sperre.
            (int sektor, _, string zugriff) = EnginePruefen(disk, off,
                "Die Seriennummer der Windows-Partition lässt sich im laufenden Windows nicht ändern.");
            using (zugriff != "" ? new Engine.VolumeSperre(zugriff) : null)
            using (Engine.PlattenGeraet geraet = new Engine.PlattenGeraet(disk, sektor))
            {
                var g = Engine.Lesen(geraet);
                // Die Partition in der frisch gelesenen Tabelle suchen.
                var p = g.Eintraege.FirstOrDefault(x => x.Start * sektor == (long)off)
                        ?? throw new Exception("Die Partition steht nicht mehr an dieser Stelle. Bitte neu einlesen.");
                string was = Engine.SeriennummerSetzen(geraet, p.Start, p.Laenge, bits);
                return new JsonObject { ["fs"] = was };
            }
        }

        /// <summary>
        /// Converts the entered text to a number. For example, "1A2B-3C4D" loses its dash, becomes
        /// "1A2B3C4D" and is read as hex 0x1A2B3C4D. Sixteen hex digits are the most that fit into
        /// a ulong, hence the upper limit.
        /// </summary>
        private static ulong SerienZahl(string? s)
        {
            string roh = (s ?? "").Replace("-", "").Replace(" ", "").Trim();
            if (roh.Length < 1 || roh.Length > 16 || !ulong.TryParse(roh, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out ulong zahl))
                throw new Exception("Die Seriennummer besteht aus 1 bis 16 Zeichen 0–9 und A–F.");
            return zahl;
        }

        // Ein abgebrochenes Verschieben an dem Schritt fortsetzen, den die Engine für diese Platte festgehalten hat.
        public static JsonObject Fortsetzen(uint d, Engine.Melder melden)
        {
            (int code, string ausgabe, _) = Ps(Kopf + $"$k = Get-Disk -Number {d}; \"$($k.LogicalSectorSize)\"", 60);
            // If the query fails or its output is not a number, the method assumes 512-byte
            // sectors.
            int sektor = code == 0 && int.TryParse(ausgabe.Split('\n').Last().Trim(), out int sk) ? sk : 512;

            using (Engine.PlattenGeraet geraet = new Engine.PlattenGeraet(d, sektor))
            {
                string kennung = Engine.Kennung(geraet);
                // The saved state is looked up by the disk's identifier. Without an interrupted
                // move for that identifier, nothing is resumed.
                JsonObject unterbrochen = Engine.Unterbrochen(kennung)
                    ?? throw new Exception("Auf dieser Platte ist kein Verschieben unterbrochen.");

                (int pc, string pausgabe, _) = Ps(Kopf + $"$p = Get-Partition -DiskNumber {d} | Where-Object {{ $_.Offset -eq {Inv((ulong)(long)unterbrochen["alt"] * (ulong)sektor)} }}; if($p){{ ($p.AccessPaths | Where-Object {{ $_ -like '\\\\?\\Volume*' }}) -join '|' }}", 60);
                string zugriff = pc == 0 ? pausgabe.Split('\n').Last().Trim().Split('|')[0] : "";

                JsonObject ergebnis;
                // The lock is taken only for a path of the form \\?\Volume…, so an empty or failed
                // lookup resumes without a lock. No cancellation token is passed, so the resumed
                // move runs to the end.
                using (zugriff.StartsWith(@"\\?\") ? new Engine.VolumeSperre(zugriff) : null)
                    ergebnis = Engine.Fortsetzen(geraet, kennung, melden, CancellationToken.None);
                Ps(Kopf + $"Update-Disk -Number {d}", 60);
                return ergebnis;
            }
        }

        public static JsonObject Grenzen(uint d, ulong offset)
        {
            (int code, string ausgabe, string fehler) = Ps(Kopf +
                $"$g = Teil {d} {Inv(offset)} | Get-PartitionSupportedSize; \"$($g.SizeMin)|$($g.SizeMax)\"", 120);
            if (code != 0) throw new Exception(fehler != "" ? fehler : "Die Grenzen ließen sich nicht ermitteln.");
            string[] teil = ausgabe.Split('\n').Last().Trim().Split('|');
            // Returns the smallest and largest size the partition can be resized to, both in bytes
            // as reported by Get-PartitionSupportedSize.
            return new JsonObject { ["min"] = ulong.Parse(teil[0], CultureInfo.InvariantCulture), ["max"] = ulong.Parse(teil[1], CultureInfo.InvariantCulture) };
        }

        public static JsonArray FreieBuchstaben()
        {
            JsonArray frei = new JsonArray();
            // A letter is free only when neither DriveInfo nor QueryDosDeviceW reports anything
            // for it.
            foreach ((string buchstabe, string? wer) in Buchstaben())
                if (wer == null) frei.Add(buchstabe);
            return frei;
        }

        public static List<(string buchstabe, string? wer)> Buchstaben()
        {
        // Was Windows selbst als Laufwerk meldet.
        Dictionary<char, string> belegt = new();
        try
        {
            // Failures while listing drives are swallowed. In that case the DOS device check below
            // is the only source of information.
            foreach (DriveInfo datenträger in DriveInfo.GetDrives())
                belegt[char.ToUpperInvariant(datenträger.Name[0])] =
                    datenträger.DriveType switch
                    {
                        DriveType.Network => "Netzlaufwerk",
                        DriveType.CDRom => "CD/DVD-Laufwerk",
                        DriveType.Removable => "Wechseldatenträger",
                        DriveType.Fixed => "Laufwerk",
                        DriveType.NoRootDirectory => "getrennt",
                        _ => "belegt"
                    };
        }
        catch { }

        List<(string buchstabe, string? wer)> liste = new();
        char[] puffer = new char[1024];
        // Only C to Z are offered, so A and B never appear in the list.
        for (char b = 'C'; b <= 'Z'; b++)
        {
            // Ein Buchstabe ist belegt, sobald Windows ein Laufwerk dafür meldet.
            string? wer = belegt.TryGetValue(b, out string? x) ? x : null;

            // Was wirklich hinter dem Buchstaben hängt: Netzlaufwerke und subst-Laufwerke bekommen ihr
            // Ziel als Erklärung.
            try
            {
                int laenge = QueryDosDeviceW(b + ":", puffer, puffer.Length);
                if (laenge > 0)
                {
                    // The buffer may hold several null-terminated strings. Only the text up to the
                    // first null is used, provided that null lies inside the returned length.
                    string pfad = new(puffer, 0, Array.IndexOf(puffer, '\0') is >= 0 and var n && n < laenge ? n : laenge);
                    // Recognises redirected network targets and captures the share path after an
                    // optional ";…" segment. For example, \Device\Mup\server\share gives
                    // "Netzlaufwerk \\server\share".
                    Match netz = Regex.Match(pfad, @"\\Device\\(?:LanmanRedirector|Mup)\\(?:;[^\\]*\\)?(.+)$", RegexOptions.IgnoreCase);
                    if (netz.Success) wer = @"Netzlaufwerk \\" + netz.Groups[1].Value;
                    else if (pfad.StartsWith(@"\??\", StringComparison.Ordinal)) wer = "subst " + pfad[4..];
                    // Jede andere Zuordnung macht den Buchstaben unbrauchbar, auch wenn Windows kein
                    // Laufwerk dafür meldet.
                    else if (wer == null) wer = "belegt";
                }
            }
            catch { }

            liste.Add((b.ToString(), wer));
        }
        return liste;
        }

        public static JsonObject Pruefen(string b, bool reparieren)
        {
            // The letter must be one character, because it is inserted directly into the
            // Repair-Volume command.
            if (b.Length != 1 || !char.IsLetter(b[0]))
                throw new Exception("Diese Partition hat keinen Laufwerksbuchstaben.");
            // -Scan only reports problems. -OfflineScanAndFix repairs them and may take the volume
            // offline while it runs.
            string art = reparieren ? "-OfflineScanAndFix" : "-Scan";

            (int code, string ausgabe, string fehler) = Ps(Kopf +
                $"$r = Repair-Volume -DriveLetter {b.ToUpperInvariant()} {art}; \"$r\"", 7200);

            if (code != 0) throw new Exception(fehler != "" ? fehler : "Die Prüfung ist fehlgeschlagen.");

            // Repair-Volume liefert einen Ergebniswert wie NoErrorsFound. Die letzte Zeile
            // reicht für die Meldung.
            return new JsonObject { ["ergebnis"] = ausgabe.Split('\n').Last().Trim() };
        }
}
