/*
 * Reads a disk's MBR or GPT partition table from raw sectors and moves a partition's sectors to a
 * new start. The move is driven by a journal (Protokoll) saved in the common application-data
 * folder: Verschieben validates the target and saves a journal in phase "kopieren", then
 * Ausfuehren copies blocks while recording progress in it. Ausfuehren then switches the journal to
 * "tabelle", rewrites the table entry through Setzen, patches the file system's boot sector via
 * StartsektorAnpassen, and deletes the journal. Fortsetzen reloads a journal and runs the same
 * Ausfuehren, so an interrupted move resumes from the last saved byte count.
 */
using System.Buffers.Binary;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using static TorviVel.Kern.Werkzeuge;

namespace TorviVel.Kern;

/// Der Kern von TorviVel: die Partitionstabelle und das Verschieben.
///
///   Tabelle lesen    – MBR oder GPT, aus den echten Sektoren der Platte
///   Verschieben      – mit Protokoll, auf Absturz und Abbruch vorbereitet
///
/// Das Verschieben ist der gefährliche Teil. Ein Absturz mitten im Lauf muss
/// sich fortsetzen lassen. Deshalb sind zwei Phasen streng getrennt:
///
///   1. kopieren – alle Sektoren, zeitweise mit Sicherung
///   2. tabelle  – die Partitionstabelle auf die neue Stelle und der
///                 Startsektor des Dateisystems
///
/// Das Protokoll liegt im gemeinsamen Anwendungsdatenordner, nicht auf der
/// Platte selbst. Fällt die Platte aus, fehlt mit ihr sonst der Zeiger auf
/// den letzten Stand.
///
/// Die Partition wird in der Tabelle auf der Platte gefunden, nicht über eine
/// Laufwerksbuchstaben-Zuordnung.

public static partial class Engine
{
    /// <summary>
    /// Copy block size of 8 MiB (8,388,608 bytes, i.e. 16,384 sectors of 512 bytes); Ausfuehren
    /// lowers it to the partition size and rounds it down to whole sectors.
    /// </summary>
    private const int Block = 8 * 1024 * 1024;

    static (List<NtRec> recs, Dictionary<int, byte[]> blobs)? ntVorlage;

    // GPT-Partitionstypen
    private static readonly Guid GMsr = new("E3C9E316-0B5C-4DB8-817D-F92DF00215AE");
    private static readonly Guid GWieder = new("DE94BBA4-06D1-4D40-A16A-BFD50179D6AC");
    private static readonly Guid GEfi = new("C12A7328-F81F-11D2-BA4B-00A0C93EC93B");
    private static readonly Guid GLinux = new("0FC63DAF-8483-4772-8E79-3D69D8477DE4");
    private static readonly Guid GSwap = new("0657FD6D-A4AB-43C4-84E5-0933C84B4F4F");
    private static readonly Guid GDaten = new("EBD0A0A2-B9E5-4433-87C0-68B6B72699C7");
    private static readonly Guid GLdmMeta = new("5808C8AA-7E8F-42E0-85D2-E1E90434CFB3");
    private static readonly Guid GLdmDaten = new("AF9B60A0-1431-4F62-BC68-3311714A69AD");

    /// Die Löschverfahren, die Durchgaenge kennt.
    public static readonly string[] Loeschverfahren = { "nullen", "einsen", "zufall", "dod", "gutmann" };

    /// Datei schreiben und erst zurückkehren, wenn sie auf der Platte steht.
    private static void SicherSchreiben(string pfad, byte[] daten)
    {
        // FileMode.Create truncates any earlier backup. WriteThrough together with Flush(true)
        // makes sure the block backup is on disk before the journal records that a backup exists.
        using var f = new FileStream(pfad, FileMode.Create, FileAccess.Write, FileShare.None, 4096, FileOptions.WriteThrough);
        f.Write(daten);
        f.Flush(true);
    }

    /// Prüfsumme eines exFAT-Bootbereichs (12 Sektoren) neu berechnen und in Sektor 11 eintragen.
    private static void ExfatPruefsumme(byte[] rumpf, int s)
    {
        // The checksum covers the first 11 sectors of the boot region, i.e. boot sector, extended
        // boot sectors, OEM and reserved sectors, and each byte is fed through ExSumme.
        uint summe = 0;
        for (int i = 0; i < 11 * s; i++)
        {
            // Bytes 106, 107 and 112 of the boot sector are the volume flags and percent-in-use
            // fields, which the exFAT checksum leaves out.
            if (i == 106 || i == 107 || i == 112) continue;
            summe = ExSumme(summe, rumpf[i]);
        }
        // Sector 11 is filled entirely with the 32-bit sum repeated, e.g. 128 copies for 512-byte
        // sectors.
        for (int i = 11 * s; i < 12 * s; i += 4) BinaryPrimitives.WriteUInt32LittleEndian(rumpf.AsSpan(i), summe);
    }

    // ============================================================ Sektoren

    /// DeviceIoControl, um die echte Länge einer Platte oder Partition zu holen.
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool DeviceIoControl(Microsoft.Win32.SafeHandles.SafeFileHandle h, uint code,
        nint ein, uint einL, nint aus, uint ausL, out uint n, nint ov);

    /// <summary>
    /// Asks the device through DeviceIoControl for its length in bytes and falls back to
    /// RandomAccess.GetLength when that is not possible.
    /// </summary>
    private static unsafe long Laenge(Microsoft.Win32.SafeHandles.SafeFileHandle h)
    {
        long groesse = 0;
        // The IOCTL is tried only on Windows; if it fails, groesse is discarded and the fallback
        // is used.
        if (OperatingSystem.IsWindows()
            && DeviceIoControl(h, 0x7405C, nint.Zero, 0, (nint)(&groesse), sizeof(long), out _, nint.Zero))
            return groesse;
        return RandomAccess.GetLength(h);   // sonst: die gemeldete Länge
    }

    /// Tabelle (MBR oder GPT) aus den echten Sektoren der Platte lesen.
    public static Tabelle Lesen(IGeraet g)
    {
        // The sector size from the device drives every offset below; GPT structures are addressed
        // in LBA multiplied by this size.
        int sektor = g.Sektor;
        var t = new Tabelle { Sektor = sektor, Mbr = Lies(g, 0, sektor) };
        // Without the 0x55 0xAA signature at bytes 510 and 511 there is neither a usable MBR nor a
        // protective MBR, so reading stops here.
        if (t.Mbr[510] != 0x55 || t.Mbr[511] != 0xAA)
            throw new Exception("Die Platte hat keine Partitionstabelle.");

        // A type byte of 0xEE in any of the four MBR slots marks a protective MBR, so the GPT
        // header at LBA 1 is read instead.
        bool gpt = Enumerable.Range(0, 4).Any(i => t.Mbr[446 + i * 16 + 4] == 0xEE);
        if (gpt)
        {
            t.Stil = "GPT";
            t.Kopf = Lies(g, sektor, sektor);
            if (Encoding.ASCII.GetString(t.Kopf, 0, 8) != "EFI PART")
                throw new Exception("Der GPT-Kopf fehlt oder ist beschädigt.");
            // The header size bounds the CRC range; less than 92 bytes or more than one sector
            // cannot be checked and is rejected.
            int kopfGroesse = (int)BinaryPrimitives.ReadUInt32LittleEndian(t.Kopf.AsSpan(12));
            if (kopfGroesse < 92 || kopfGroesse > sektor)
                throw new Exception("Der GPT-Kopf ist ungültig.");
            // The header CRC is computed with its own field at offset 16 set to zero, so a copy is
            // zeroed and the stored value in t.Kopf is left intact.
            var ohneCrc = t.Kopf.AsSpan(0, kopfGroesse).ToArray();
            BinaryPrimitives.WriteUInt32LittleEndian(ohneCrc.AsSpan(16), 0);
            if (Crc32(ohneCrc) != BinaryPrimitives.ReadUInt32LittleEndian(t.Kopf.AsSpan(16)))
                throw new Exception("Die Prüfsumme des GPT-Kopfes stimmt nicht. TorviVel schreibt nicht auf diese Platte.");

            // Header fields: backup header LBA at 32, first and last usable LBA at 40 and 48,
            // entry array LBA at 72, entry count at 80, entry size at 84; the array CRC is at 88.
            t.ZweitKopfLba = (long)BinaryPrimitives.ReadUInt64LittleEndian(t.Kopf.AsSpan(32));
            t.ErsteLba     = (long)BinaryPrimitives.ReadUInt64LittleEndian(t.Kopf.AsSpan(40));
            t.LetzteLba    = (long)BinaryPrimitives.ReadUInt64LittleEndian(t.Kopf.AsSpan(48));
            t.FeldLba      = (long)BinaryPrimitives.ReadUInt64LittleEndian(t.Kopf.AsSpan(72));
            t.Anzahl       = (int)BinaryPrimitives.ReadUInt32LittleEndian(t.Kopf.AsSpan(80));
            t.EintragGroesse = (int)BinaryPrimitives.ReadUInt32LittleEndian(t.Kopf.AsSpan(84));
            if (t.EintragGroesse < 128 || t.Anzahl < 1 || t.Anzahl > 1024)
                throw new Exception("Das GPT-Eintragsfeld ist ungültig.");

            // The array is read rounded up to whole sectors, but only the first felderBytes are
            // checksummed. Example: 128 entries of 128 bytes give 16,384 bytes, i.e. 32 sectors of
            // 512.
            int felderBytes = t.Anzahl * t.EintragGroesse;
            t.Feld = Lies(g, t.FeldLba * sektor, (felderBytes + sektor - 1) / sektor * sektor);
            if (Crc32(t.Feld.AsSpan(0, felderBytes)) != BinaryPrimitives.ReadUInt32LittleEndian(t.Kopf.AsSpan(88)))
                throw new Exception("Die Prüfsumme der GPT-Einträge stimmt nicht. TorviVel schreibt nicht auf diese Platte.");

            for (int i = 0; i < t.Anzahl; i++)
            {
                var e = t.Feld.AsSpan(i * t.EintragGroesse, t.EintragGroesse);
                var typ = new Guid(e.Slice(0, 16));
                // Empty slots are skipped, yet Platz keeps the slot index, so Setzen later writes
                // back into the same slot.
                if (typ == Guid.Empty)
                    continue;   // leerer Platz
                t.Eintraege.Add(new Eintrag
                {
                    Platz = i, TypGuid = typ, Id = new Guid(e.Slice(16, 16)),
                    Start = (long)BinaryPrimitives.ReadUInt64LittleEndian(e[32..]),
                    Ende = (long)BinaryPrimitives.ReadUInt64LittleEndian(e[40..]),
                    Attribute = BinaryPrimitives.ReadUInt64LittleEndian(e[48..]),
                    Name = Encoding.Unicode.GetString(e.Slice(56, 72)).TrimEnd('\0'),
                });
            }
        }
        else
        {
            t.Stil = "MBR";
            // MBR has no usable-range fields, so everything from LBA 1 to the last sector of the
            // device counts as usable.
            t.ErsteLba = 1;
            t.LetzteLba = g.Groesse / sektor - 1;

            for (int i = 0; i < 4; i++)
            {
                var e = t.Mbr.AsSpan(446 + i * 16, 16);
                // Type byte 0 marks an unused slot. Start and length are 32-bit values, and Ende
                // is inclusive: start 2048 with 4096 sectors gives Ende 6143.
                if (e[4] == 0)
                    continue;
                var part = new Eintrag
                {
                    Platz = i, MbrTyp = e[4], Aktiv = e[0] == 0x80,
                    Start = BinaryPrimitives.ReadUInt32LittleEndian(e[8..]),
                };
                part.Ende = part.Start + BinaryPrimitives.ReadUInt32LittleEndian(e[12..]) - 1;
                if (part.Erweitert)
                    t.HatLogische = true;
                t.Eintraege.Add(part);
            }

            // Logische Laufwerke in der ersten erweiterten Partition
            var erweitert = t.Eintraege.FirstOrDefault(x => x.Erweitert);
            if (erweitert != null)
            {
                // Walks the EBR chain: each EBR holds at most one logical drive, whose start is
                // relative to that EBR, plus a link to the next EBR, which is relative to the
                // start of the extended partition.
                long ebr = erweitert.Start;
                var gesehen = new HashSet<long>();
                // The loop stops after 128 EBRs, or when an EBR address repeats, so a looping
                // chain cannot hang reading.
                for (int runde = 0; runde < 128 && gesehen.Add(ebr); runde++)
                {
                    var sektorDaten = Lies(g, ebr * sektor, sektor);
                    if (sektorDaten[510] != 0x55 || sektorDaten[511] != 0xAA)
                        break;
                    var einer = sektorDaten.AsSpan(446, 16);
                    var naechster = sektorDaten.AsSpan(462, 16);
                    if (einer[4] != 0)
                    {
                        long start = ebr + BinaryPrimitives.ReadUInt32LittleEndian(einer[8..]);
                        t.Eintraege.Add(new Eintrag
                        {
                            Platz = -1, Logisch = true, EbrLba = ebr, MbrTyp = einer[4],
                            Start = start, Ende = start + BinaryPrimitives.ReadUInt32LittleEndian(einer[12..]) - 1,
                        });
                    }
                    if (naechster[4] == 0)
                        break;
                    // Unlike the logical drive's own start, the link is added to the extended
                    // partition start and not to the current EBR.
                    ebr = erweitert.Start + BinaryPrimitives.ReadUInt32LittleEndian(naechster[8..]);
                }
            }
        }

        // Logical drives were appended after the primary slots, so sorting by start restores disk
        // order for callers and JSON output.
        t.Eintraege.Sort((a, b) => a.Start.CompareTo(b.Start));
        return t;
    }

    /// Startsektor und Endsektor einer Partition in der Tabelle setzen und
    /// über die geschützte Schicht auf die Platte schreiben.
    public static void Setzen(IGeraet g, Tabelle t, Eintrag e, long start, long ende)
    {
        int s = t.Sektor;
        if (e.Logisch)
            throw new Exception("Logische Laufwerke lassen sich noch nicht verschieben.");

        if (t.Stil == "MBR")
        {
            // MBR stores start and sector count as 32-bit values, so a start or length above
            // 0xFFFFFFFF cannot be recorded.
            if (start > 0xFFFFFFFF || ende - start + 1 > 0xFFFFFFFF)
                throw new Exception("Bei MBR geht das nur bis 2 TB.");
            // Only the in-memory copy of sector 0 is changed and then written out whole, so the
            // other three slots keep what Lesen read.
            var z = t.Mbr.AsSpan(446 + e.Platz * 16, 16);
            BinaryPrimitives.WriteUInt32LittleEndian(z[8..], (uint)start);
            BinaryPrimitives.WriteUInt32LittleEndian(z[12..], (uint)(ende - start + 1));
            // CHS fields are recomputed from the new start and end so they agree with the new LBA
            // values.
            Chs(z.Slice(1, 3), start, s);
            Chs(z.Slice(5, 3), ende, s);
            Schreib(g, 0, t.Mbr);
        }
        else
        {
            // For GPT only the starting and ending LBA of the entry change; type, id, attributes
            // and name stay as they were.
            var ez = t.Feld.AsSpan(e.Platz * t.EintragGroesse);
            BinaryPrimitives.WriteUInt64LittleEndian(ez[32..], (ulong)start);
            BinaryPrimitives.WriteUInt64LittleEndian(ez[40..], (ulong)ende);
            GptFeldSchreiben(g, t);
        }
        // The Eintrag object is updated only after the write succeeded, so on an exception it
        // still shows the old location.
        e.Start = start;
        e.Ende = ende;
        g.Sichern();
    }

    /// Das GPT-Eintragsfeld samt Sicherungskopf und den Prüfsummen schreiben.
    private static void GptFeldSchreiben(IGeraet g, Tabelle t)
    {
        int s = t.Sektor;
        int felderBytes = t.Anzahl * t.EintragGroesse;
        uint crc = Crc32(t.Feld.AsSpan(0, felderBytes));

        // Erst den Sicherungskopf mit seiner eigenen Liste …
        var zweit = Lies(g, t.ZweitKopfLba * s, s);
        // If the backup header lacks its signature, the backup is left alone and only the primary
        // array and header are rewritten.
        if (Encoding.ASCII.GetString(zweit, 0, 8) == "EFI PART")
        {
            // The backup array is written where the backup header itself points, not at an address
            // derived from the primary header.
            long zweitListe = (long)BinaryPrimitives.ReadUInt64LittleEndian(zweit.AsSpan(72));
            Schreib(g, zweitListe * s, t.Feld);
            BinaryPrimitives.WriteUInt32LittleEndian(zweit.AsSpan(88), crc);
            KopfCrc(zweit);
            Schreib(g, t.ZweitKopfLba * s, zweit);
            g.Sichern();
        }
        // … dann die Liste im Haupt-Kopf und der Haupt-Kopf zuletzt.
        Schreib(g, t.FeldLba * s, t.Feld);
        BinaryPrimitives.WriteUInt32LittleEndian(t.Kopf.AsSpan(88), crc);
        KopfCrc(t.Kopf);
        Schreib(g, s, t.Kopf);
    }

    private static void KopfCrc(byte[] k)
    {
        int groesse = (int)BinaryPrimitives.ReadUInt32LittleEndian(k.AsSpan(12));
        // Zeroing the CRC field first is required, because the checksum is defined over the header
        // with that field set to 0.
        BinaryPrimitives.WriteUInt32LittleEndian(k.AsSpan(16), 0);
        BinaryPrimitives.WriteUInt32LittleEndian(k.AsSpan(16), Crc32(k.AsSpan(0, groesse)));
    }

    private static void Chs(Span<byte> z, long lba, int s)
    {
        // Uses a geometry of 255 heads and 63 sectors per track. Example: LBA 2048 gives cylinder
        // 0, head 32 and sector 33.
        long cyl = lba / 63 / 255;
        // Beyond cylinder 1023 or with sectors other than 512 bytes, the field is set to FE FF FF,
        // which tells readers to use the LBA values.
        if (cyl > 1023 || s != 512)
        {
            z[0] = 0xFE; z[1] = 0xFF; z[2] = 0xFF;
            return;
        }
        long kopf = (lba / 63) % 255;
        long sektor = (lba % 63) + 1;
        z[0] = (byte)kopf;
        // Cylinder bits 8 and 9 go into the top two bits of the sector byte; the low eight bits go
        // into the third byte.
        z[1] = (byte)(sektor | ((cyl >> 2) & 0xC0));
        z[2] = (byte)(cyl & 0xFF);
    }

    private static byte[] Lies(IGeraet g, long o, int n)
    {
        using var puffer = new Ausgerichtet(n);
        g.Lesen(o, puffer.Memory.Span);
        // Reads through a separate Ausgerichtet buffer and returns a copy, so the result outlives
        // the disposed buffer.
        return puffer.Memory.Span.ToArray();
    }

    private static void Schreib(IGeraet g, long o, ReadOnlySpan<byte> d)
    {
        using var puffer = new Ausgerichtet(d.Length);
        d.CopyTo(puffer.Memory.Span);
        g.Schreiben(o, puffer.Memory.Span);
    }

    // CRC-32 nach IEEE 802.3, Polynom 0xEDB88320 (gespiegelt)
    private static readonly uint[] CrcTab = Enumerable.Range(0, 256).Select(n =>
    {
        // Builds the table for the reflected CRC-32 used by GPT; Crc32 of the ASCII text
        // "123456789" is 0xCBF43926.
        uint c = (uint)n;
        for (int k = 0; k < 8; k++) c = (c & 1) != 0 ? 0xEDB88320 ^ (c >> 1) : c >> 1;
        return c;
    }).ToArray();

    public static uint Crc32(ReadOnlySpan<byte> d)
    {
        // Starts with all ones and inverts at the end, as the standard CRC-32 does; an empty span
        // gives 0.
        uint crc = 0xFFFFFFFF;
        foreach (var b in d)
            crc = CrcTab[(crc ^ b) & 0xFF] ^ (crc >> 8);
        return ~crc;
    }

    /// Eine Kennung der Platte: bei GPT die Datenträger-GUID aus dem Kopf,
    /// bei MBR die Datenträgersignatur. Nach ihr wird das Protokoll benannt.
    public static string Kennung(IGeraet g)
    {
        Tabelle t = Lesen(g);
        if (t.Stil == "GPT")
            return "gpt-" + new Guid(t.Kopf.AsSpan(56, 16)).ToString("N");
        // The MBR disk signature at offset 440 is written as eight lowercase hex digits, e.g.
        // "mbr-0a1b2c3d".
        return "mbr-" + BinaryPrimitives.ReadUInt32LittleEndian(t.Mbr.AsSpan(440)).ToString("x8");
    }

    /// Alle offenen Protokolle auf diesem Rechner, eines je unterbrochenem Verschieben.
    public static List<JsonObject> OffeneProtokolle()
    {
        var liste = new List<JsonObject>();
        if (!Directory.Exists(ProtokollOrdner))
            return liste;
        foreach (var datei in Directory.GetFiles(ProtokollOrdner, "verschieben-*.json"))
        {
            // The disk id is taken from the file name after the "verschieben-" prefix and passed
            // to Protokoll.Laden.
            string kennung = Path.GetFileNameWithoutExtension(datei)["verschieben-".Length..];
            // A journal that fails to load is skipped without a message, so one damaged file does
            // not hide the others.
            try { if (Protokoll.Laden(kennung) is Protokoll p) liste.Add(p.AlsJson()); }
            catch { }
        }
        return liste;
    }

    public static JsonObject AlsJson(Tabelle t) => new()
    {
        ["stil"] = t.Stil, ["sektor"] = t.Sektor,
        ["ersteLba"] = t.ErsteLba, ["letzteLba"] = t.LetzteLba,
        ["eintraege"] = new JsonArray(t.Eintraege.Select(e => (JsonNode)new JsonObject
        {
            // Type is the GUID string for GPT and two uppercase hex digits for MBR, e.g. type 7
            // becomes "07".
            ["platz"] = e.Platz, ["start"] = e.Start, ["ende"] = e.Ende,
            ["typ"] = t.Stil == "GPT" ? e.TypGuid.ToString() : e.MbrTyp.ToString("X2"),
            ["name"] = e.Name,
        }).ToArray()),
    };

    // ============================================================ Verschieben

    public static string ProtokollOrdner
        => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                        "TorviVel", "Engine");

    /// Die Partition von alterStart nach neuerStart verschieben.
    public static JsonObject Verschieben(IGeraet g, long alterStart, long neuerStart,
        string kennung, Melder melden, CancellationToken abbruch)
    {
        Tabelle t = Lesen(g);
        // Im Protokoll steht, wohin es geht. Gefunden wird die Partition auf
        // ihrer jetzigen Stelle, nicht über den Laufwerksbuchstaben.
        var e = t.Eintraege.FirstOrDefault(x => x.Start == alterStart)
                ?? throw new Exception("Die Partition steht nicht mehr an dieser Stelle. Bitte neu einlesen.");
        if (e.Erweitert)
            throw new Exception("Eine erweiterte Partition lässt sich noch nicht verschieben.");
        // Setzen refuses these only in the table phase, after every sector has been copied.
        if (e.Logisch)
            throw new Exception("Logische Laufwerke lassen sich noch nicht verschieben.");
        // Moving to the same start returns 0 without creating a journal or writing anything.
        if (neuerStart == alterStart)
            return new JsonObject { ["verschoben"] = 0 };
        long laenge = e.Laenge;
        long ende = neuerStart + laenge - 1;
        // Ende is inclusive, so the whole range from neuerStart to ende must lie within the usable
        // LBAs of the table read just above.
        if (neuerStart < t.ErsteLba || ende > t.LetzteLba)
            throw new Exception("Das Ziel liegt außerhalb des nutzbaren Bereichs der Platte.");
        // Setzen checks the same 32-bit limit of MBR, but only after the copy.
        if (t.Stil == "MBR" && neuerStart > 0xFFFFFFFF)
            throw new Exception("Bei MBR geht das nur bis 2 TB.");
        // Inclusive overlap test: another partition at 1000 to 1999 collides with a target range
        // of 1999 to 2998.
        foreach (var anderer in t.Eintraege)
            if (!ReferenceEquals(anderer, e) && anderer.Start <= ende && neuerStart <= anderer.Ende)
                throw new Exception("Am Ziel liegt schon eine andere Partition.");
        // Only one move per disk id may be open, because a second journal would share the name and
        // the backup file.
        if (Protokoll.Laden(kennung) != null)
            throw new Exception("Auf dieser Platte wurde ein Verschieben unterbrochen. Bitte zuerst fortsetzen.");

        // The journal is saved before the first sector is written, so even a crash during the
        // first block leaves a record to resume from.
        var j = new Protokoll { Kennung = kennung, Alt = alterStart, Neu = neuerStart, Laenge = laenge, Sektor = t.Sektor, Phase = "kopieren" };
        j.Speichern();
        return Ausfuehren(g, j, melden, abbruch);
    }

    /// Ein unterbrochenes Verschieben auf dieser Platte fortsetzen.
    public static JsonObject Fortsetzen(IGeraet g, string kennung, Melder melden, CancellationToken abbruch)
    {
        Protokoll j = Protokoll.Laden(kennung)
            ?? throw new Exception("Es gibt kein unterbrochenes Verschieben.");
        return Ausfuehren(g, j, melden, abbruch);
    }

    public static JsonObject Unterbrochen(string kennung) => Protokoll.Laden(kennung)?.AlsJson();

    private static JsonObject Ausfuehren(IGeraet g, Protokoll p, Melder melden, CancellationToken abbruch)
    {
        int s = p.Sektor;
        long gesamt = p.Laenge * s;
        long abstand = Math.Abs(p.Neu - p.Alt) * s;
        // The block size is capped by the partition size and rounded down to whole sectors, e.g. a
        // 3 MiB partition is copied in one 3 MiB block.
        int n = (int)Math.Min(Block, gesamt);
        n = n / s * s;
        // When moving toward lower sectors, copying starts at the front; otherwise it starts at
        // the end. This way no source block is overwritten before it has been read.
        bool rueckwaerts = p.Neu < p.Alt;
        // If the shift is smaller than one block, a block's destination overlaps its own source.
        // Example: an 8 MiB block moved by 1 MiB rewrites 7 MiB of its own source, so the block
        // goes to the backup file first.
        bool mitSicherung = abstand < n;   // Teile überlappen sich

        using var puffer = new Ausgerichtet(n);
        Memory<byte> speicher = puffer.Memory;

        if (p.Phase == "kopieren")
        {
            // Eine offene Sicherung vom letzten Mal zurückschreiben
            if (p.Sicherung >= 0 && File.Exists(p.DatenDatei))
            {
                // The backup file starts with the 64-bit block offset followed by the block data;
                // an offset that differs from the journal marks the file as stale, and then it is
                // not used.
                var dateiInhalt = File.ReadAllBytes(p.DatenDatei);
                if (dateiInhalt.Length > 8 && BinaryPrimitives.ReadInt64LittleEndian(dateiInhalt) == p.Sicherung)
                {
                    Schreib(g, p.Neu * s + p.Sicherung, dateiInhalt.AsSpan(8));
                    g.Sichern();
                    // The restored block counts as done, because the journal recorded the backup
                    // before Erledigt was advanced for that block.
                    p.Erledigt += dateiInhalt.Length - 8;
                }
                p.Sicherung = -1;
                p.Speichern();
            }

            // Erledigt is a byte count, and both direction and offset are computed from it, so a
            // resumed run picks the same next block as the interrupted one.
            while (p.Erledigt < gesamt)
            {
                abbruch.ThrowIfCancellationRequested();
                int m = (int)Math.Min(n, gesamt - p.Erledigt);
                // Example moving right with gesamt 20 MiB and n 8 MiB: offsets 12 MiB, 4 MiB, then
                // 0 with a final block of 4 MiB.
                long versatz = rueckwaerts ? p.Erledigt : gesamt - p.Erledigt - m;
                var stelle = speicher.Span.Slice(0, m);
                g.Lesen(p.Alt * s + versatz, stelle);
                // Backup, then journal with the offset, then the write to the destination: after a
                // crash the data for a partly written block always still exists in the file.
                if (mitSicherung)
                {
                    var inhalt = new byte[8 + m];
                    BinaryPrimitives.WriteInt64LittleEndian(inhalt, versatz);
                    stelle.CopyTo(inhalt.AsSpan(8));
                    SicherSchreiben(p.DatenDatei, inhalt);
                    p.Sicherung = versatz;
                    p.Speichern();
                }
                // The destination write is not flushed here; flushing happens at the same points
                // where the journal is saved, below.
                g.Schreiben(p.Neu * s + versatz, stelle);
                p.Erledigt += m;
                p.Sicherung = -1;
                // With a shift under four blocks, a block overwrites the source of an earlier block,
                // so progress is saved after every block. Otherwise it is saved only every fourth
                // full block and at the end. Example: with n = 8 MiB that is at 32 MiB, 64 MiB and
                // so on. A crash copies the blocks since then again.
                if (abstand < 4 * n || p.Erledigt == gesamt || p.Erledigt / n % 4 == 0)
                {
                    g.Sichern();
                    p.Speichern();
                }
                melden("kopieren", p.Erledigt, gesamt);
            }
            g.Sichern();
            p.Phase = "tabelle";
            p.Speichern();
        }

        if (p.Phase == "tabelle")
        {
            Tabelle t = Lesen(g);
            // After a crash in this phase the table may already show the new start, so the entry
            // is looked up at the old start first and then at the new one.
            var e = t.Eintraege.FirstOrDefault(x => x.Start == p.Alt)
                    ?? t.Eintraege.FirstOrDefault(x => x.Start == p.Neu)
                    ?? throw new Exception("Die Partition ist in der Tabelle nicht mehr zu finden.");
            // Setzen runs only when the table still shows the old start; StartsektorAnpassen then
            // runs in either case and writes only the fields that differ.
            if (e.Start != p.Neu)
                Setzen(g, t, e, p.Neu, p.Neu + p.Laenge - 1);
            StartsektorAnpassen(g, p.Neu, p.Laenge, s);
            g.Sichern();
            melden("tabelle", gesamt, gesamt);
        }

        // The journal is removed only after both phases have finished; any exception before this
        // leaves it in place for Fortsetzen.
        p.Loeschen();
        return new JsonObject { ["verschoben"] = gesamt, ["von"] = p.Alt, ["nach"] = p.Neu };
    }

    /// Den Startsektor des Dateisystems in der VBR der neuen Stelle nachtragen.
    public static string StartsektorAnpassen(IGeraet g, long start, long laenge, int s)
    {
        var vbr = Lies(g, start * s, s);
        // Without a boot-sector signature the file system is not recognized, nothing is written
        // and an empty string is returned.
        if (vbr[510] != 0x55 || vbr[511] != 0xAA)
            return "";
        string kennung = Encoding.ASCII.GetString(vbr, 3, 8);
        // The 32-bit hidden-sectors field cannot hold starts above 0xFFFFFFFF, so the value is
        // capped there.
        uint lba32 = (uint)Math.Min(start, 0xFFFFFFFF);

        if (kennung == "NTFS    ")
        {
            // The hidden-sectors field at offset 28 holds the partition's starting LBA; it is
            // written only if it differs, so repeated calls change nothing.
            if (BinaryPrimitives.ReadUInt32LittleEndian(vbr.AsSpan(28)) != lba32)
            {
                BinaryPrimitives.WriteUInt32LittleEndian(vbr.AsSpan(28), lba32);
                Schreib(g, start * s, vbr);
            }
            // The NTFS backup boot sector is the last sector of the partition; it is patched only
            // if it carries the NTFS id.
            long sicherung = (start + laenge - 1) * s;
            var hinten = Lies(g, sicherung, s);
            if (Encoding.ASCII.GetString(hinten, 3, 8) == "NTFS    " &&
                BinaryPrimitives.ReadUInt32LittleEndian(hinten.AsSpan(28)) != lba32)
            {
                BinaryPrimitives.WriteUInt32LittleEndian(hinten.AsSpan(28), lba32);
                Schreib(g, sicherung, hinten);
            }
            return "NTFS";
        }

        if (kennung == "EXFAT   ")
        {
            // exFAT has a main boot region at sector 0 and a backup at sector 12, each 12 sectors
            // long; the 64-bit partition offset is at byte 64 of each.
            foreach (long bereich in new long[] { 0, 12 })
            {
                var rumpf = Lies(g, (start + bereich) * s, 12 * s);
                if (Encoding.ASCII.GetString(rumpf, 3, 8) == "EXFAT   " &&
                    (long)BinaryPrimitives.ReadUInt64LittleEndian(rumpf.AsSpan(64)) != start)
                {
                    // Changing the offset invalidates the region checksum, so it is recomputed
                    // over the modified region before the region is written back.
                    BinaryPrimitives.WriteUInt64LittleEndian(rumpf.AsSpan(64), (ulong)start);
                    ExfatPruefsumme(rumpf, s);
                    Schreib(g, (start + bereich) * s, rumpf);
                }
            }
            return "exFAT";
        }

        // FAT: versteckte Sektoren im BPB
        bool fat32 = Encoding.ASCII.GetString(vbr, 82, 5) == "FAT32";
        // FAT12 and FAT16 carry their type text at offset 54 and FAT32 at 82; anything else
        // returns an empty string unchanged.
        if (!fat32 && Encoding.ASCII.GetString(vbr, 54, 3) != "FAT")
            return "";
        if (BinaryPrimitives.ReadUInt32LittleEndian(vbr.AsSpan(28)) != lba32)
        {
            BinaryPrimitives.WriteUInt32LittleEndian(vbr.AsSpan(28), lba32);
            Schreib(g, start * s, vbr);
        }
        if (fat32)
        {
            // The FAT32 boot sector names its backup sector at offset 50; only values from 1 to 31
            // inside the reserved area are used.
            ushort sicherungSektor = BinaryPrimitives.ReadUInt16LittleEndian(vbr.AsSpan(50));
            if (sicherungSektor > 0 && sicherungSektor < 32)
            {
                var sicherung = Lies(g, (start + sicherungSektor) * s, s);
                if (Encoding.ASCII.GetString(sicherung, 82, 5) == "FAT32" &&
                    BinaryPrimitives.ReadUInt32LittleEndian(sicherung.AsSpan(28)) != lba32)
                {
                    BinaryPrimitives.WriteUInt32LittleEndian(sicherung.AsSpan(28), lba32);
                    Schreib(g, (start + sicherungSektor) * s, sicherung);
                }
            }
            return "FAT32";
        }
        return "FAT";
    }
}
