/*
 * Builds a JSON inventory of the disks that the Windows storage WMI provider reports, and answers
 * SMART queries for a single disk. Lesen first loads all volumes, physical disks and partitions
 * into lookup tables. It then walks each disk in number order, joins its partitions to volumes by
 * device path, and classifies them by MBR or GPT type. For dynamic disks, the partition rows come
 * from volume extents read through DeviceIoControl rather than from the partition table, and
 * FreieBereiche then derives the gaps from the finished list. When TORVIVEL_PROBE names an
 * existing file, both Lesen and Gesundheitswerte answer from that JSON file instead of WMI.
 */
using System.Management;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Text.Json.Nodes;
using Microsoft.Win32.SafeHandles;

namespace TorviVel.Kern;

/// <summary>
/// Fragt die Windows-Speicherverwaltung ab (WMI, Namensraum <c>root\Microsoft\Windows\Storage</c>) und
/// baut daraus ein JSON-Inventar: jede Platte mit Eigenschaften und Partitionen, dazu die freien
/// Bereiche. Ist die Umgebungsvariable <c>TORVIVEL_PROBE</c> gesetzt, liest der Kern statt WMI die
/// dortige JSON-Datei — so testbar, ohne die Platten zu verändern.
/// </summary>
[SupportedOSPlatform("windows")]
public static class Platten
{
    /// <summary>
    /// Every WQL query in Abfrage runs against this namespace, so the MSFT_* classes used below
    /// must exist there.
    /// </summary>
    private const string Namensraum = @"root\Microsoft\Windows\Storage";
    /// <summary>
    /// One mebibyte is the smallest gap FreieBereiche reports and also the start of the area it
    /// scans, since the first MiB of a disk is never reported as free.
    /// </summary>
    private const long MiB = 1048576L;

    /// <summary>
    /// Used only by Ausdehnung to open a volume device handle without data access.
    /// </summary>
    [DllImport("kernel32.dll", EntryPoint = "CreateFile", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern SafeFileHandle CreateFile(string name, uint zugriff, uint teilen, nint sa, uint art, uint flags, nint vorlage);

    /// <summary>
    /// Used only by Ausdehnung to read the disk extents of a volume into a byte buffer.
    /// </summary>
    [DllImport("kernel32.dll", EntryPoint = "DeviceIoControl", SetLastError = true)]
    private static extern bool DeviceIoControl(SafeFileHandle h, uint code, nint ein, uint einL, byte[] aus, uint ausL, out uint n, nint ov);

    /// <summary>
    /// Collects the whole inventory; failures of individual WMI queries are recorded as text in the
    /// "fehler" array instead of aborting, so a partial inventory is still returned.
    /// </summary>
    public static JsonObject Lesen()
    {
        // Probe mode returns the file content unchanged, with no WMI access at all.
        var probe = Environment.GetEnvironmentVariable("TORVIVEL_PROBE");
        // A missing or empty variable, or a path that does not exist, falls through to the real
        // WMI queries; JSON that parses to a non-object yields an empty object.
        if (!string.IsNullOrEmpty(probe) && File.Exists(probe))
            return JsonNode.Parse(File.ReadAllText(probe)) as JsonObject ?? new JsonObject();

        var platten = new JsonArray();
        var fehler = new JsonArray();

        // The key is the volume device path, compared case-insensitively, because partitions find
        // their volume through their access paths later on.
        var volumesByPath = new Dictionary<string, ManagementBaseObject>(StringComparer.OrdinalIgnoreCase);
        // The key is the physical disk's DeviceId as text, and it is looked up with the logical
        // disk number as text, so the join assumes both numbers agree.
        var physByNumber = new Dictionary<string, ManagementObject>();
        // Each of these loading steps has its own try, so a failed volume query only leaves the
        // file system fields empty and does not stop the disk loop.
        try { foreach (ManagementObject v in Abfrage("SELECT * FROM MSFT_Volume")) if (v["Path"] is string p) volumesByPath[p] = v; }
        catch (Exception e) { fehler.Add("Volumes: " + e.Message); }
        try { foreach (ManagementObject p in Abfrage("SELECT * FROM MSFT_PhysicalDisk")) if (p["DeviceId"] is string did) physByNumber[did] = p; }
        catch (Exception e) { fehler.Add("Physische Platten: " + e.Message); }

        // Partitions are grouped by DiskNumber; a missing or unreadable number becomes 0 through
        // U32.
        var partsByDisk = new Dictionary<uint, List<ManagementObject>>();
        try
        {
            foreach (ManagementObject part in Abfrage("SELECT * FROM MSFT_Partition"))
            {
                var nr = U32(part["DiskNumber"]);
                // Creates the list the first time a disk number is seen; the out variable and the
                // dictionary entry then refer to the same list.
                if (!partsByDisk.TryGetValue(nr, out var liste)) partsByDisk[nr] = liste = [];
                liste.Add(part);
            }
        }
        catch (Exception e) { fehler.Add("Partitionen: " + e.Message); }

        // An exception inside this loop stops it, but disks already added stay in the result and
        // the message goes into "fehler".
        try
        {
            // Disks are sorted by Number and materialized first, so the output order does not
            // depend on WMI enumeration order.
            foreach (ManagementObject disk in Abfrage("SELECT * FROM MSFT_Disk")
                                              .Cast<ManagementObject>().OrderBy(d => U32(d["Number"])).ToList())
            {
                var nr = U32(disk["Number"]);
                var groesse = U64(disk["Size"]);
                // PartitionStyle 1 and 2 map to MBR and GPT; any other value is treated as RAW,
                // and FreieBereiche then reports the whole disk as free.
                var stil = U16(disk["PartitionStyle"]) switch { 1 => "MBR", 2 => "GPT", _ => "RAW" };

                var platte = new JsonObject
                {
                    ["nr"] = nr,
                    ["name"] = Txt(disk["FriendlyName"]),
                    ["modell"] = Txt(disk["Model"]),
                    ["hersteller"] = Txt(disk["Manufacturer"]),
                    ["seriennummer"] = Txt(disk["SerialNumber"]).Trim(),
                    ["firmware"] = Txt(disk["FirmwareVersion"]),
                    ["groesse"] = groesse,
                    // Summe der Bereiche, die die Tabelle als belegt ausweist.
                    ["belegtTabelle"] = U64(disk["AllocatedSize"]),
                    ["stil"] = stil,
                    ["bus"] = Bus(U16(disk["BusType"])),
                    ["offline"] = Bool(disk["IsOffline"]),
                    ["schreibgeschuetzt"] = Bool(disk["IsReadOnly"]),
                    ["system"] = Bool(disk["IsSystem"]),
                    ["boot"] = Bool(disk["IsBoot"]),
                    ["sektorLogisch"] = U32(disk["LogicalSectorSize"]),
                    ["sektorPhysisch"] = U32(disk["PhysicalSectorSize"]),
                    ["gesundheit"] = Gesundheit(U16(disk["HealthStatus"])),
                    ["pfad"] = Txt(disk["Path"]),
                    ["ort"] = Txt(disk["Location"]),
                    ["guid"] = Txt(disk["Guid"]),
                    ["signatur"] = disk["Signature"] != null ? U32(disk["Signature"]).ToString("X8") : ""
                };

                // Physische Eigenschaften (Spindel, Medium) — nicht auf jedem System verfügbar.
                if (physByNumber.TryGetValue(nr.ToString(), out var phys))
                {
                    // MediaType 3, 4 and 5 map to HDD, SSD and SCM; other values give an empty
                    // string.
                    platte["medium"] = U16(phys["MediaType"]) switch { 3 => "HDD", 4 => "SSD", 5 => "SCM", _ => "" };
                    var drehzahl = U32(phys["SpindleSpeed"]);
                    // Spindle speeds outside 1 to 99999 are reported as 0, so only plausible
                    // speeds reach the output.
                    platte["drehzahl"] = drehzahl > 0 && drehzahl < 100000 ? (int)drehzahl : 0;
                    platte["physischGesundheit"] = Gesundheit(U16(phys["HealthStatus"]));
                }

                // Stays empty for disks that have no partitions in partsByDisk.
                var parts = new JsonArray();
                if (partsByDisk.TryGetValue(nr, out var liste))
                {
                    // Erweiterte Partitionen (MBR); logische liegen in ihrem Bereich.
                    var erweitert = liste
                        .Where(p => U16(p["MbrType"]) is 5 or 0x0F)
                        .Select(p => (Von: U64(p["Offset"]), Bis: U64(p["Offset"]) + U64(p["Size"]))).ToList();

                    // Partitions are processed in offset order, which fixes the order of the
                    // "partitionen" array for non-dynamic disks.
                    foreach (var p in liste.OrderBy(p => U64(p["Offset"])))
                    {
                        var off = U64(p["Offset"]);
                        var eGroesse = U64(p["Size"]);
                        var mbrTyp = U16(p["MbrType"]);
                        // GptType is normalized to a lowercase GUID without braces because GptArt
                        // compares against exactly that form.
                        var gptTyp = Txt(p["GptType"]).Trim('{', '}').ToLowerInvariant();
                        var istErweitert = mbrTyp is 5 or 0x0F;
                        // A partition counts as logical only on MBR disks, when its offset falls
                        // inside some extended range; for example, with an extended range of [100
                        // MiB, 150 MiB), a partition at 101 MiB is logical.
                        var istLogisch = !istErweitert && stil == "MBR" &&
                                         erweitert.Any(e => off >= e.Von && off < e.Bis);
                        // For extended partitions the "art" computed here is replaced by
                        // "erweitert" below, because MbrArt maps types 5 and 0x0F to "unbekannt".
                        var art = stil == "GPT" ? GptArt(gptTyp) : MbrArt(mbrTyp);

                        var o = new JsonObject
                        {
                            ["nr"] = U32(p["PartitionNumber"]),
                            ["offset"] = off,
                            ["groesse"] = eGroesse,
                            ["buchstabe"] = Buchstabe(p["DriveLetter"]),
                            ["mbrTyp"] = mbrTyp,
                            ["gptTyp"] = gptTyp,
                            ["art"] = istErweitert ? "erweitert" : art,
                            ["typ"] = stil == "GPT" ? "GPT" : istErweitert ? "Erweitert" : istLogisch ? "Logisch" : "Primär",
                            ["aktiv"] = Bool(p["IsActive"]),
                            ["versteckt"] = Bool(p["IsHidden"]),
                            ["system"] = Bool(p["IsSystem"]),
                            ["boot"] = Bool(p["IsBoot"]),
                            ["offline"] = Bool(p["IsOffline"]),
                            ["schreibgeschuetzt"] = Bool(p["IsReadOnly"]),
                            ["guid"] = Txt(p["Guid"]).Trim('{', '}'),
                            ["erweitert"] = istErweitert,
                            ["logisch"] = istLogisch
                        };

                        // Einhängepfade.
                        if (p["AccessPaths"] is string[] wege)
                        {
                            // Each path becomes a separate JSON string value so that "wege" is a
                            // plain string array.
                            o["wege"] = new JsonArray(wege.Select(w => (JsonNode)JsonValue.Create(w)!).ToArray());
                            // Über den Gerätepfad werden die Volume-Eigenschaften geholt
                            // (das Dateisystem-Label und die freie Kapazität).
                            var volPfad = wege.FirstOrDefault(w => w.StartsWith(@"\\?\Volume", StringComparison.OrdinalIgnoreCase));
                            // Partitions without a \\?\Volume access path, or whose volume was not
                            // loaded, get no file system fields at all.
                            if (volPfad != null && volumesByPath.TryGetValue(volPfad, out var v))
                            {
                                var g = U64(v["Size"]);
                                var frei = U64(v["SizeRemaining"]);
                                o["dateisystem"] = Txt(v["FileSystem"]);
                                o["name"] = Txt(v["FileSystemLabel"]);
                                o["volGroesse"] = g;
                                o["frei"] = frei;
                                // Used space is clamped to 0 when the reported free space exceeds
                                // the size, which avoids an unsigned wrap-around.
                                o["belegt"] = g >= frei ? g - frei : 0;
                                o["volPfad"] = volPfad;
                                o["volGesundheit"] = Gesundheit(U16(v["HealthStatus"]));
                                o["volTyp"] = U32(v["DriveType"]);
                                o["clustergroesse"] = U32(v["AllocationUnitSize"]);
                            }
                        }

                        // Linux-Dateisysteme an ihrer Kennung auf der Platte erkennen.
                        if (o["dateisystem"] == null && !istErweitert
                            && (string)o["art"]! is "linux" or "linux-swap" or "unbekannt" or "daten"
                            && Engine.LinuxKennung(nr, off) is var linux && linux is not null)
                        { o["dateisystem"] = linux.Value.Item1; o["name"] = linux.Value.Item2; o["linux"] = true; }

                        // Non-dynamic disks keep these rows; for dynamic disks the LDM data row is
                        // removed further below.
                        parts.Add(o);
                    }
                }

                // Dynamischer Datenträger: Die Partitionstabelle beschreibt ihn nicht ordentlich.
                // Die echten Bereiche kommen von den Volumes — je Bereich eine eigene Zeile;
                // das Ende des LDM-Bereichs begrenzt die freien Bereiche.
                var ldm = parts.Select(x => x!.AsObject()).FirstOrDefault(x => (string?)x["art"] == "ldm-daten");
                // By default the usable end for the gap search is the disk size; a dynamic disk
                // replaces it with the end of its LDM area.
                var ende = groesse;
                if (ldm != null)
                {
                    platte["dynamisch"] = true;
                    // Casting a JsonNode to ulong requires the value to be stored as a number; the
                    // partition rows above store offset and groesse as ulong.
                    ende = (ulong)ldm["offset"]! + (ulong)ldm["groesse"]!;
                    // On MBR dynamic disks the end is additionally capped one MiB before the disk
                    // size.
                    if (stil == "MBR") ende = Math.Min(ende, groesse - MiB);
                    platte["dynEnde"] = ende;
                    // The single LDM data row is replaced by the volume extents below, so it is
                    // not listed twice.
                    parts.Remove(ldm);
                    // Synthetic rows are numbered from 9000 upward, which keeps them apart from
                    // real partition numbers.
                    var nummer = 9000;
                    foreach (var (pfad, row) in volumesByPath)
                    {
                        // Every known volume is queried for its extents, and only the extents on
                        // this disk become rows; volumes that cannot be opened return no extents
                        // and are skipped.
                        var alle = Ausdehnung(pfad);
                        var teile = alle.Where(x => x.nr == nr).ToList();
                        if (teile.Count == 0) continue;
                        var g = U64(row["Size"]);
                        var frei = U64(row["SizeRemaining"]);
                        // A volume spread over several extents gets one row per extent on this
                        // disk, with "teile" counting its extents on all disks and "teilNr"
                        // numbering them from 1.
                        for (int i = 0; i < teile.Count; i++)
                            parts.Add(new JsonObject
                            {
                                ["nr"] = nummer++,
                                ["offset"] = teile[i].offset,
                                ["groesse"] = teile[i].groesse,
                                ["buchstabe"] = Buchstabe(row["DriveLetter"]),
                                ["art"] = "dynamisch",
                                ["typ"] = alle.Count == 1 ? "Einfach" : "Mehrteilig",
                                ["dynamisch"] = true,
                                ["teile"] = alle.Count,
                                ["teilNr"] = i + 1,
                                ["dateisystem"] = Txt(row["FileSystem"]),
                                ["name"] = Txt(row["FileSystemLabel"]),
                                ["volGroesse"] = g,
                                ["frei"] = frei,
                                ["belegt"] = g >= frei ? g - frei : 0,
                                ["volPfad"] = pfad,
                                ["volGesundheit"] = Gesundheit(U16(row["HealthStatus"])),
                                ["clustergroesse"] = U32(row["AllocationUnitSize"]),
                                ["mbrTyp"] = 0, ["gptTyp"] = "", ["erweitert"] = false, ["logisch"] = false
                            });
                    }
                    // The nodes already belong to the old array, and a JsonNode can have only one
                    // parent, so detached deep copies are sorted by offset into a new array.
                    parts = new JsonArray(parts.Select(x => x!.DeepClone()).OrderBy(x => (ulong)x["offset"]!).ToArray());
                }
                platte["partitionen"] = parts;
                // The gap search runs on the final list, including synthetic dynamic rows, and is
                // bounded by ende rather than always by the disk size.
                platte["frei"] = FreieBereiche(parts, ende, stil);
                platten.Add(platte);
            }
        }
        catch (Exception e) { fehler.Add("Platten: " + e.Message); }

        // "zeit" uses the round-trip "o" format, so the local time keeps its UTC offset.
        return new JsonObject
        {
            ["platten"] = platten,
            ["fehler"] = fehler,
            ["zeit"] = DateTimeOffset.Now.ToString("o"),
            ["windowsHome"] = WindowsHome()
        };
    }

    /// <summary>Erkennt Home-Ausgaben von Windows (EditionID beginnt mit „Core“).</summary>
    public static bool WindowsHome()
    {
        // Any registry failure, as well as a missing or non-string value, results in false.
        try
        {
            var was = Microsoft.Win32.Registry.GetValue(
                @"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows NT\CurrentVersion", "EditionID", "") as string ?? "";
            return was.StartsWith("Core", StringComparison.OrdinalIgnoreCase);
        }
        catch { return false; }
    }

    /// <summary>
    /// Bereiche eines Volumes auf den Platten (IOCTL_VOLUME_GET_VOLUME_DISK_EXTENTS):
    /// je Bereich Plattennummer, Anfang und Länge.
    /// </summary>
    public static List<(uint nr, ulong offset, ulong groesse)> Ausdehnung(string volPfad)
    {
        // Returns an empty list on any failure, so callers simply skip volumes without readable
        // extents.
        var rohe = new List<(uint nr, ulong offset, ulong groesse)>();
        try
        {
            // ohne Datenzugriff öffnen
            using var h = CreateFile(volPfad.TrimEnd('\\'), 0, 3, nint.Zero, 3, 0, nint.Zero);
            if (h.IsInvalid) return rohe;
            // The buffer holds an 8-byte header, whose first four bytes are the extent count,
            // followed by room for 64 extents of 24 bytes each.
            const int n = 8 + 64 * 24;
            var puffer = new byte[n];
            // If more extents exist than fit, the call fails and the volume is reported without
            // extents.
            if (!DeviceIoControl(h, 0x00560000, nint.Zero, 0, puffer, n, out _, nint.Zero))
                return rohe;
            var anzahl = BitConverter.ToUInt32(puffer, 0);
            // Each 24-byte extent holds the disk number at offset 0, the start at offset 8 and the
            // length at offset 16; the loop never reads past 64 entries.
            for (int i = 0; i < anzahl && i < 64; i++)
                rohe.Add((BitConverter.ToUInt32(puffer, 8 + i * 24),
                          BitConverter.ToUInt64(puffer, 16 + i * 24), BitConverter.ToUInt64(puffer, 24 + i * 24)));
        }
        catch { /* diese Volumes werden nicht angezeigt */ }
        return rohe;
    }

    /// <summary>Freie Bereiche einer Platte: nur in der Lücke wäre eine Partition anlegbar — also alle Lücken ab 1 MiB.</summary>
    internal static JsonArray FreieBereiche(JsonArray parts, ulong groesse, string stil)
    {
        // Each gap is reported as an offset and a size in bytes.
        var frei = new JsonArray();
        if (stil == "RAW") // keine Tabelle: die gesamte Platte
        {
            if (groesse > 0) frei.Add(new JsonObject { ["offset"] = 0ul, ["groesse"] = groesse });
            return frei;
        }
        // Logical partitions are left out because they lie inside the extended partition, which is
        // added back as a whole; as a result, free space inside an extended partition is never
        // reported.
        var belegt = parts.Select(p => p!.AsObject()).Where(p => (bool?)p["erweitert"] != true && (bool?)p["logisch"] != true)
                          .Select(p => ((ulong)p["offset"]!, (ulong)p["offset"]! + (ulong)p["groesse"]!)).ToList();
        foreach (var p in parts.Select(p => p!.AsObject()).Where(p => (bool?)p["erweitert"] == true))
            belegt.Add(((ulong)p["offset"]!, (ulong)p["offset"]! + (ulong)p["groesse"]!));
        // Tuples sort by start and then by end, which the single forward sweep below relies on.
        belegt.Sort();
        // The sweep starts at one MiB, so the first MiB of the disk is never reported; for
        // example, on a 100 MiB disk with ranges [1, 51) and [60, 80) MiB, the gaps are 9 MiB at
        // 51 MiB and 20 MiB at 80 MiB.
        ulong cursor = MiB, ende = groesse;
        foreach (var (von, bis) in belegt)
        {
            if (von > cursor && von - cursor >= MiB) frei.Add(new JsonObject { ["offset"] = cursor, ["groesse"] = von - cursor });
            // Taking the maximum keeps the cursor from moving backwards when ranges overlap or
            // nest.
            cursor = Math.Max(cursor, bis);
        }
        // The space after the last range up to ende is reported only if it is at least one MiB.
        if (ende > cursor && ende - cursor >= MiB) frei.Add(new JsonObject { ["offset"] = cursor, ["groesse"] = ende - cursor });
        return frei;
    }

    /// <summary>Health auf der physischen Ebene: SMART-Zähler, Betriebsstunden, Betriebszustand.</summary>
    public static JsonObject Gesundheitswerte(uint nr)
    {
        // Probe mode reads "smart" from the probe file, keyed by the disk number as text; a deep
        // copy detaches the values from the parsed document.
        var probe = Environment.GetEnvironmentVariable("TORVIVEL_PROBE");
        if (!string.IsNullOrEmpty(probe) && File.Exists(probe))
        {
            var werte = (JsonNode.Parse(File.ReadAllText(probe)) as JsonObject)?["smart"]?[nr.ToString()]?.DeepClone()
                      as JsonObject;
            return werte ?? new JsonObject { ["fehler"] = "Keine Probewerte." };
        }

        var ergebnis = new JsonObject();
        try
        {
            // The disk number is used as the physical DeviceId, just as in the join inside Lesen.
            var phys = Abfrage($"SELECT * FROM MSFT_PhysicalDisk WHERE DeviceId = '{nr}'")
                       .Cast<ManagementObject>().FirstOrDefault();
            if (phys == null) { ergebnis["fehler"] = "Für diese Platte liefert Windows keine Gesundheitswerte (z. B. virtuelle Platte oder USB-Stick)."; return ergebnis; }
            ergebnis["gesundheit"] = Gesundheit(U16(phys["HealthStatus"]));
            ergebnis["medium"] = U16(phys["MediaType"]) switch { 3 => "HDD", 4 => "SSD", 5 => "SCM", _ => "" };
            // OperationalStatus is an array, and each code is translated by Betrieb and joined
            // with commas.
            ergebnis["status"] = phys["OperationalStatus"] is ushort[] b ? string.Join(", ", b.Select(Betrieb)) : "";

            using var verwandt = phys.GetRelated("MSFT_StorageReliabilityCounter");
            var smart = verwandt.Cast<ManagementObject>().FirstOrDefault();
            if (smart == null) { ergebnis["fehler"] = "Die Platte meldet keine SMART-Zähler."; return ergebnis; }
            // Each counter has its own try, so a missing or unconvertible counter only omits its
            // key; a repeated entry just writes the same key again.
            foreach (var (feld, schluessel) in new[]
            {
                ("Temperature", "temperatur"), ("TemperatureMax", "temperaturMax"),
                ("PowerOnHours", "betriebsstunden"), ("Wear", "verschleiss"),
                ("ReadErrorsTotal", "lesefehler"), ("ReadErrorsUncorrected", "lesefehlerOffen"),
                ("WriteErrorsTotal", "schreibfehler"), ("WriteErrorsUncorrected", "schreibfehlerOffen"),
                ("StartStopCycleCount", "startStopp"), ("LoadUnloadCycleCount", "parkvorgaenge"),
                ("ReadLatencyMax", "leseLatenzMax"), ("WriteLatencyMax", "schreibLatenzMax"),
                ("PowerOnHours", "betriebsstunden")
            })
                try { if (smart[feld] != null) ergebnis[schluessel] = Convert.ToUInt64(smart[feld]); } catch { }
        }
        catch (ManagementException e) when ((uint)e.ErrorCode == 0x80041003)
        { ergebnis["fehler"] = "Für die SMART-Werte braucht TorviVel Administratorrechte."; }
        catch (Exception e) { ergebnis["fehler"] = e.Message; }
        // The result contains either the collected values, an error text, or both, when values
        // were written before the failure.
        return ergebnis;
    }

    private static List<ManagementObject> Abfrage(string wql)
    {
        // Searcher and collection hold COM objects and are released here; the objects read stay usable.
        using var suche = new ManagementObjectSearcher(Namensraum, wql);
        using var treffer = suche.Get();
        return treffer.Cast<ManagementObject>().ToList();
    }

    /// <summary>
    /// Null becomes an empty string, so the JSON fields are never null.
    /// </summary>
    private static string Txt(object? o) => o?.ToString() ?? "";

    /// <summary>
    /// Only a real boolean true gives true; null or any other type gives false.
    /// </summary>
    private static bool Bool(object? o) => o is bool b && b;

    /// <summary>
    /// Null, values that cannot be converted and values that overflow the type all become 0; the
    /// same rule applies in U16 and U64.
    /// </summary>
    private static uint U32(object? o)
    {
        try { return o == null ? 0u : Convert.ToUInt32(o); }
        catch { return 0u; }
    }

    private static ushort U16(object? o)
    {
        try { return o == null ? (ushort)0 : Convert.ToUInt16(o); }
        catch { return 0; }
    }

    private static ulong U64(object? o)
    {
        try { return o == null ? 0ul : Convert.ToUInt64(o); }
        catch { return 0ul; }
    }

    /// <summary>
    /// Accepts the letter as a char or as a numeric code above 64; for example, 67 gives "C", while
    /// 0 or a non-letter char gives an empty string.
    /// </summary>
    private static string Buchstabe(object? o) => o switch
    {
        char c when char.IsLetter(c) => c.ToString(),
        ushort u when u > 64 => ((char)u).ToString(),
        _ => ""
    };

    /// <summary>
    /// HealthStatus 0 to 2 map to good, warning and bad; every other value is reported as unknown.
    /// </summary>
    private static string Gesundheit(ushort h) => h switch
    {
        0 => "gut",
        1 => "warnung",
        2 => "schlecht",
        _ => "unbekannt"
    };

    /// <summary>
    /// Codes not listed here are returned as their decimal number, so no status is lost.
    /// </summary>
    private static string Betrieb(ushort s) => s switch
    {
        2 => "OK",
        3 => "Beeinträchtigt",
        5 => "Vorhersage: Ausfall",
        10 => "Angehalten",
        11 => "In Arbeit",
        0xD010 => "Online",
        0xD011 => "Nicht bereit",
        0xD012 => "Kein Medium",
        0xD013 => "Offline",
        0xD014 => "Ausgefallen",
        _ => s.ToString()
    };

    /// <summary>
    /// Bus type codes 1 to 19 map to their bus names; any other code, including 0, gives
    /// "Unbekannt".
    /// </summary>
    private static string Bus(ushort b) => b switch
    {
        1 => "SCSI",
        2 => "ATAPI",
        3 => "ATA",
        4 => "IEEE 1394",
        5 => "SSA",
        6 => "Fibre Channel",
        7 => "USB",
        8 => "RAID",
        9 => "iSCSI",
        10 => "SAS",
        11 => "SATA",
        12 => "SD",
        13 => "MMC",
        14 => "Virtuell",
        15 => "Virtuell (VHD)",
        16 => "Speicherplätze",
        17 => "NVMe",
        18 => "SCM",
        19 => "UFS",
        _ => "Unbekannt"
    };

    /// <summary>
    /// Expects the lowercase GUID without braces that Lesen produces, and maps unknown types to
    /// "unbekannt".
    /// </summary>
    internal static string GptArt(string g) => g switch
    {
        "c12a7328-f81f-11d2-ba4b-00a0c93ec93b" => "efi",
        "e3c9e316-0b5c-4db8-817d-f92df00215ae" => "msr",
        "ebd0a0a2-b9e5-4433-87c0-68b6b72699c7" => "daten",
        "de94bba4-06d1-4d40-a16a-bfd50179d6ac" => "wiederherstellung",
        "5808c8aa-7e8f-42e0-85d2-e1e90434cfb3" => "ldm-metadaten",
        "af9b60a0-1431-4f62-bc68-3311714a69ad" => "ldm-daten",
        "0fc63daf-8483-4772-8e79-3d69d8477de4" => "linux",
        "0657fd6d-a4ab-43c4-84e5-0933c84b4f4f" => "linux-swap",
        "e75caf8f-f680-4cee-afa3-b001e56efc2d" => "speicherplaetze",
        _ => "unbekannt"
    };

    /// <summary>
    /// Extended types 5 and 0x0F are not listed here, because Lesen handles them separately; 0x42
    /// gives "ldm-daten", which is the value that marks a dynamic disk.
    /// </summary>
    internal static string MbrArt(ushort t) => t switch
    {
        1 or 4 or 6 or 7 or 0x0B or 0x0C or 0x0E => "daten",
        0x27 => "wiederherstellung",
        0xEF => "efi",
        0x83 => "linux",
        0x82 => "linux-swap",
        0x42 => "ldm-daten",
        0xEE => "gpt-schutz",
        _ => "unbekannt"
    };
}
