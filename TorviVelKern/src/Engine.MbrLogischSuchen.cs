/*
 * Rebuilds and reshapes the MBR of a disk reached through IGeraet, where Lies and Schreib take
 * byte offsets, so sector n sits at n * s. MbrNeuAufbauen writes either a protective MBR or the
 * existing table with new boot code. PrimaerLogisch moves a partition into or out of the extended
 * partition; Ebr and KetteSchreiben build the EBR chain and patch only the in-memory t.Mbr, which
 * the caller then writes to sector 0. PartitionenSuchen scans unallocated gaps with Startsektor
 * and returns finds, whose start and length PartitionWiederherstellen can enter into the table.
 */
using System.Buffers.Binary;
using System.Text;
using System.Text.Json.Nodes;

namespace TorviVel.Kern;

public static partial class Engine
{
    /// Eigener MBR-Startcode, übersetzt aus Startcode.asm (nasm -f bin): lädt den ersten Sektor
    /// der aktiven Partition und springt hin.
    private static readonly byte[] LanvedorStartcode = Convert.FromHexString(
        "FA31C08ED0BC007C8ED88EC0FBFCBE007CBF0006B90001F3A5EA1E0600008816B606BEBE07B90400803C80740A83C610"
        + "E2F6BEB706EB5EB441BBAA55CD13722881FB55AA7522F6C101741D8B4408A3AE068B440AA3B00656BEA6068A16B606B4"
        + "42CD135E7227EB148A16B6068A74018B4C02BB007CB80102CD137211813EFE7D55AA750E8A16B606EA007C0000BED106"
        + "EB03BEF406AC84C07409B40EBB0700CD10EBF2F4EBFD10000100007C00000000000000000000804B65696E6520616B74"
        + "69766520506172746974696F6E2E0D0A004665686C6572206265696D204C6164656E2064657220506172746974696F6E"
        + "2E0D0A0044696520616B7469766520506172746974696F6E20697374206E696368742073746172746261722E0D0A00");

    /// <summary>
    /// Baut den MBR neu auf.
    ///
    /// Steht ein GPT-Kopf auf der Platte und ist der MBR leer oder schützend, wird ein
    /// schützender MBR mit dem eigenen Startcode geschrieben.
    ///
    /// Sonst bleibt die vorhandene Partitionstabelle stehen: nur der Startcode wird ersetzt,
    /// eine fehlende Datenträgersignatur wird gesetzt, und Reste einer alten GPT werden entfernt.
    /// </summary>
    public static JsonObject MbrNeuAufbauen(IGeraet g)
    {
        // Sector size in bytes; every LBA below is multiplied by it before reading or writing.
        int s = g.Sektor;
        byte[] mbr = Lies(g, 0, s);
        // A GPT header is recognised only by the eight-byte signature at the start of LBA 1.
        bool gptKopf = Encoding.ASCII.GetString(Lies(g, s, s), 0, 8) == "EFI PART";

        // The type byte sits at offset 4 of each of the four 16-byte entries starting at 446; a
        // zero type marks an empty slot.
        List<byte> typen = Enumerable.Range(0, 4).Select(i => mbr[446 + i * 16 + 4]).Where(t => t != 0).ToList();
        // GPT counts as authoritative only when the MBR is empty or holds a 0xEE entry; any other
        // MBR with a GPT header keeps its own table and goes to the else branch.
        bool massgaeblich = gptKopf && (typen.Count == 0 || typen.Contains(0xEE));

        JsonObject ergebnis = new();
        if (massgaeblich)
        {
            // The new sector starts zeroed, so old table entries are dropped and only the fields
            // set below carry values.
            byte[] neu = new byte[s];
            LanvedorStartcode.CopyTo(neu, 0);
            // The status byte e[0] stays 0, so the protective entry is not marked active.
            Span<byte> e = neu.AsSpan(446, 16);
            // Start CHS is head 0, sector 2, cylinder 0, which is LBA 1 in CHS terms; the end CHS
            // below is set to all 0xFF.
            e[1] = 0x00;
            e[2] = 0x02;
            e[3] = 0x00;
            e[4] = 0xEE;
            e[5] = e[6] = e[7] = 0xFF;
            // The protective entry starts at LBA 1, where the GPT header lies.
            BinaryPrimitives.WriteUInt32LittleEndian(e[8..], 1);
            // Length covers every sector after LBA 0 and is capped at 32 bits: a 512-byte-sector
            // disk of 1,953,525,168 sectors gives 1,953,525,167, and anything past 0xFFFFFFFF
            // sectors is written as 0xFFFFFFFF.
            BinaryPrimitives.WriteUInt32LittleEndian(e[12..], (uint)Math.Min(g.Groesse / s - 1, uint.MaxValue));
            neu[510] = 0x55;
            neu[511] = 0xAA;
            Schreib(g, 0, neu);
            ergebnis["stil"] = "GPT";
        }
        else
        {
            // Copies of the non-empty entries, kept for the checks and for the GPT cleanup after
            // the write.
            List<byte[]> vorhanden = Enumerable.Range(0, 4).Select(i => mbr.AsSpan(446 + i * 16, 16).ToArray()).Where(e => e[4] != 0).ToList();
            Pruefe(vorhanden.Count > 0, "Auf der Platte steht keine Partitionstabelle. Eine leere Platte bitte initialisieren.");
            long sektoren = g.Groesse / s;
            // Each entry must start after LBA 0, end within the disk and have status 0 or 0x80;
            // the cast to long keeps start plus length from wrapping in uint.
            Pruefe(vorhanden.All(e => BinaryPrimitives.ReadUInt32LittleEndian(e.AsSpan(8)) > 0
                && (long)BinaryPrimitives.ReadUInt32LittleEndian(e.AsSpan(8)) + BinaryPrimitives.ReadUInt32LittleEndian(e.AsSpan(12)) <= sektoren
                && (e[0] == 0 || e[0] == 0x80)),
                "Die Partitionstabelle im MBR ist beschädigt. Bitte erst mit \"Partitionen wiederherstellen\" die Partitionen suchen.");

            // The clone keeps the partition table at 446 and the disk signature at 440; only bytes
            // 0 to 439 are cleared, so no old boot code remains behind the new one.
            byte[] neu = (byte[])mbr.Clone();
            Array.Clear(neu, 0, 440);
            LanvedorStartcode.CopyTo(neu, 0);
            if (BinaryPrimitives.ReadUInt32LittleEndian(neu.AsSpan(440)) == 0)
            {
                // Random.Next excludes its upper bound, so the new signature is between 1 and
                // int.MaxValue - 1 and never zero.
                BinaryPrimitives.WriteUInt32LittleEndian(neu.AsSpan(440), (uint)Random.Shared.Next(1, int.MaxValue));
                ergebnis["neueSignatur"] = true;
            }
            neu[510] = 0x55;
            neu[511] = 0xAA;
            Schreib(g, 0, neu);
            ergebnis["stil"] = "MBR";

            // Reste einer alten GPT entfernen
            if (gptKopf)
            {
                // The primary GPT header sector is only zeroed when no partition starts at LBA 1;
                // otherwise that sector belongs to partition data.
                if (vorhanden.All(e => BinaryPrimitives.ReadUInt32LittleEndian(e.AsSpan(8)) > 1))
                {
                    Schreib(g, s, new byte[s]);
                    ergebnis["alteGptEntfernt"] = true;
                }
            }
            // The backup GPT header is expected in the last sector; it is only zeroed when it
            // carries the signature and no partition reaches that sector.
            long letzter = sektoren - 1;
            if (vorhanden.All(e => (long)BinaryPrimitives.ReadUInt32LittleEndian(e.AsSpan(8))
                + BinaryPrimitives.ReadUInt32LittleEndian(e.AsSpan(12)) <= letzter)
                && Encoding.ASCII.GetString(Lies(g, letzter * s, s), 0, 8) == "EFI PART")
            {
                Schreib(g, letzter * s, new byte[s]);
                ergebnis["alteGptEntfernt"] = true;
            }
            if (!vorhanden.Any(e => e[0] == 0x80))
            {
                ergebnis["hinweis"] = "Keine Partition ist als aktiv markiert. Von dieser Platte startet der PC erst, wenn eine aktiv ist.";
            }
        }
        // Called once after the writes of either branch.
        g.Sichern();
        return ergebnis;
    }

    /// <summary>Baut den EBR-Sektor eines logischen Laufwerks in der Kette.</summary>
    private static byte[] Ebr(long ebr, byte typ, long start, long laenge, long naechsterEbr, long naechsteLaenge, long erwStart, int s)
    {
        // The first entry at 446 describes the logical partition; the second at 462 links to the
        // next EBR.
        byte[] e = new byte[s];
        Span<byte> a = e.AsSpan(446, 16);
        a[4] = typ;
        // The logical partition's start is stored relative to this EBR: an EBR at 2048 and a
        // partition at 4096 give 2048.
        BinaryPrimitives.WriteUInt32LittleEndian(a[8..], (uint)(start - ebr));
        BinaryPrimitives.WriteUInt32LittleEndian(a[12..], (uint)laenge);
        // Chs receives the first and last sector of the partition for the three-byte fields at
        // offsets 1 and 5.
        Chs(a.Slice(1, 3), start, s);
        Chs(a.Slice(5, 3), start + laenge - 1, s);
        // A zero naechsterEbr leaves the link entry empty, which ends the chain.
        if (naechsterEbr > 0)
        {
            Span<byte> f = e.AsSpan(462, 16);
            f[4] = 0x05;
            // Unlike the first entry, the link's start is relative to the extended partition's
            // start: erwStart 2048 and a next EBR at 10240 give 8192.
            BinaryPrimitives.WriteUInt32LittleEndian(f[8..], (uint)(naechsterEbr - erwStart));
            BinaryPrimitives.WriteUInt32LittleEndian(f[12..], (uint)naechsteLaenge);
            Chs(f.Slice(1, 3), naechsterEbr, s);
            Chs(f.Slice(5, 3), naechsterEbr + naechsteLaenge - 1, s);
        }
        e[510] = 0x55;
        e[511] = 0xAA;
        return e;
    }

    /// <summary>Schreibt die Kette der logischen Laufwerke; die Einträge werden vom letzten an geschrieben.</summary>
    private static void KetteSchreiben(IGeraet g, Tabelle t, int erwPlatz, byte erwTyp, long erwStart, long erwEnde, List<(long ebr, byte typ, long start, long laenge)> kette)
    {
        int s = t.Sektor;
        // The extended partition always starts at the chain's first EBR, whatever erwStart was
        // passed in.
        erwStart = kette[0].ebr;
        // MBR start and length fields are 32-bit, so an extended partition ending beyond
        // uint.MaxValue is rejected before anything is written.
        Pruefe(erwEnde <= uint.MaxValue, "Bei MBR geht das nur bis 2 TB.");
        // Writing from the back means every EBR's link points at an EBR that is already on disk.
        for (int i = kette.Count - 1; i >= 0; i--)
        {
            var (ebr, typ, start, laenge) = kette[i];
            long naechsterEbr = i + 1 < kette.Count ? kette[i + 1].ebr : 0;
            // The link's length runs from the next EBR to the end of its partition: EBR 10240,
            // start 12288, length 2048 give 4096.
            long naechsteLaenge = i + 1 < kette.Count ? kette[i + 1].start + kette[i + 1].laenge - kette[i + 1].ebr : 0;
            Schreib(g, ebr * s, Ebr(ebr, typ, start, laenge, naechsterEbr, naechsteLaenge, erwStart, s));
        }
        // The chain is saved before the MBR entry changes; that entry is only edited in t.Mbr and
        // reaches the disk when the caller writes sector 0.
        g.Sichern();
        Span<byte> f = t.Mbr.AsSpan(446 + erwPlatz * 16, 16);
        f.Clear();
        f[4] = erwTyp;
        BinaryPrimitives.WriteUInt32LittleEndian(f[8..], (uint)erwStart);
        // Length is inclusive of both ends: 2048 to 10239 gives 8192.
        BinaryPrimitives.WriteUInt32LittleEndian(f[12..], (uint)(erwEnde - erwStart + 1));
        Chs(f.Slice(1, 3), erwStart, s);
        Chs(f.Slice(5, 3), erwEnde, s);
    }

    /// <summary>
    /// Eine Partition von primär nach logisch bzw. umgekehrt umformen.
    ///
    /// Nur das erste oder das letzte logische Laufwerk lässt sich in eine primäre
    /// Partition umwandeln; die aktive Partition bleibt primär.
    /// </summary>
    public static JsonObject PrimaerLogisch(IGeraet g, long start, bool zuLogisch)
    {
        Tabelle t = Lesen(g);
        int s = t.Sektor;
        Pruefe(t.Stil == "MBR", "Primär und logisch gibt es nur bei MBR-Platten.");

        // The partition is found by its start; the extended container itself is excluded.
        Eintrag p = t.Eintraege.FirstOrDefault(x => x.Start == start && !x.Erweitert)
            ?? throw new Exception("Die Partition steht nicht mehr an dieser Stelle. Bitte neu einlesen.");
        Eintrag? erw = t.Eintraege.FirstOrDefault(x => x.Erweitert);
        List<Eintrag> logische = t.Eintraege.Where(x => x.Logisch).OrderBy(x => x.Start).ToList();
        // The chain is ordered by partition start, matching the order of EBRs on disk.
        var kette = logische.Select(x => (ebr: x.EbrLba, typ: x.MbrTyp, start: x.Start, laenge: x.Laenge)).ToList();

        // die Partition selbst bleibt, wo sie ist
        int ausrichtung = 1024 * 1024 / s;
        StartsektorAnpassen(g, p.Start, p.Laenge, s);

        if (!zuLogisch)
        {
            // Converting to primary needs a logical partition inside an existing extended one.
            Pruefe(p.Logisch && erw != null, "Die Partition ist schon primär.");
            int i = logische.IndexOf(p);
            // Only an end of the chain may leave, so the extended partition stays one contiguous
            // range.
            Pruefe(i == 0 || i == logische.Count - 1, "Nur das erste oder das letzte logische Laufwerk lässt sich in primär umwandeln.");
            int freie = Enumerable.Range(0, 4).Count(k => t.Mbr[446 + k * 16 + 4] == 0);
            // A free MBR slot is needed unless this is the only logical drive, in which case the
            // extended entry's slot is freed below.
            Pruefe(logische.Count == 1 || freie > 0, "Für eine weitere primäre Partition ist kein Platz im MBR (höchstens 4).");

            kette.RemoveAt(i);
            if (kette.Count == 0)
            {
                // With no logical drives left, the extended entry is cleared in memory and the
                // removed partition's EBR sector is zeroed.
                Span<byte> f = t.Mbr.AsSpan(446 + erw!.Platz * 16, 16);
                f.Clear();
                Schreib(g, p.EbrLba * s, new byte[s]);
            }
            else
            {
                // Removing the first drive moves the extended start to the next EBR and keeps its
                // end; removing the last keeps the start and ends the extended partition just
                // before the removed drive's EBR.
                long erwStart = (i == 0 ? kette[0].ebr : erw!.Start);
                long erwEnde = (i == 0 ? erw!.Ende : p.EbrLba - 1);
                KetteSchreiben(g, t, erw!.Platz, erw.MbrTyp, erwStart, erwEnde, kette);
                if (i == 0)
                {
                    // der EBR der Partition wird nicht mehr gebraucht
                    Schreib(g, p.EbrLba * s, new byte[s]);
                }
            }
            // First throws when no slot is free; the checks above and the cleared extended slot
            // rule that out.
            int neu = Enumerable.Range(0, 4).First(k => t.Mbr[446 + k * 16 + 4] == 0);
            // The partition keeps its existing range and MBR type in the new primary slot.
            EintragSchreiben(g, t, neu, p.Start, p.Ende, p.MbrTyp, GDaten, 0, "");
        }
        else
        {
            Pruefe(!p.Logisch, "Die Partition ist schon logisch.");
            // The active partition must stay in the MBR's own table to be found at boot.
            Pruefe(!p.Aktiv, "Die aktive Partition muss primär bleiben, sonst startet der PC nicht mehr.");

            // die Stelle für den EBR: hinter der vorigen Partition bzw. dem letzten logischen Laufwerk
            long ende0 = t.Eintraege.Where(x => !x.Logisch && !x.Erweitert && !ReferenceEquals(x, p) && x.Ende < p.Start)
                .Select(x => x.Ende).DefaultIfEmpty(0).Max();
            if (erw != null && erw.Ende < p.Start)
            {
                // When the extended partition lies before p, the EBR must also follow its last
                // logical drive, or its start if it has none.
                ende0 = Math.Max(ende0, logische.Count > 0 ? logische[^1].Ende : erw.Start);
            }
            // First sector that may hold the EBR; it has to lie before p.Start.
            long ebr = ende0 + 1;
            Pruefe(ebr < p.Start, "Direkt vor der Partition fehlt ein freier Sektor für den EBR. Bitte die Partition erst etwas nach hinten verschieben.");
            // The EBR goes on the last 1 MiB boundary before p, or directly before p if that
            // boundary is too early: with p.Start 4096 and 2048-sector alignment, 2048 is used,
            // but if ebr is 3000 then 4095.
            long neuStart = (p.Start - 1) / ausrichtung * ausrichtung;
            if (neuStart < ebr)
            {
                neuStart = p.Start - 1;
            }
            if (erw == null)
            {
                kette = new() { (neuStart, p.MbrTyp, p.Start, p.Laenge) };
                // Without an extended partition, p's own slot becomes a new one of type 0x0F
                // spanning from the EBR to p's end.
                KetteSchreiben(g, t, p.Platz, 0x0F, neuStart, p.Ende, kette);
            }
            else if (erw.Start > p.Ende)
            {
                Pruefe(!t.Eintraege.Any(x => !x.Logisch && !ReferenceEquals(x, p) && !ReferenceEquals(x, erw) && x.Start > p.Ende && x.Start < erw.Start), "Zwischen der Partition und der erweiterten Partition liegt eine andere Partition.");
                // p lies before the extended partition, becomes the first logical drive, and the
                // extended start moves back to its EBR.
                kette.Insert(0, (neuStart, p.MbrTyp, p.Start, p.Laenge));
                Span<byte> f = t.Mbr.AsSpan(446 + p.Platz * 16, 16);
                f.Clear();
                KetteSchreiben(g, t, erw.Platz, erw.MbrTyp, neuStart, erw.Ende, kette);
            }
            else
            {
                Pruefe(!t.Eintraege.Any(x => !x.Logisch && !ReferenceEquals(x, p) && !ReferenceEquals(x, erw) && x.Start > erw.Ende && x.Start < p.Start), "Zwischen der erweiterten Partition und der Partition liegt eine andere Partition.");
                // p lies after the extended partition, becomes the last logical drive, and the
                // extended end moves out to p's end.
                kette.Add((neuStart, p.MbrTyp, p.Start, p.Laenge));
                t.Mbr.AsSpan(446 + p.Platz * 16, 16).Clear();
                KetteSchreiben(g, t, erw.Platz, erw.MbrTyp, erw.Start, p.Ende, kette);
            }
        }
        // The MBR with every in-memory change is written only after the chain.
        Schreib(g, 0, t.Mbr);
        g.Sichern();
        return new JsonObject { ["start"] = p.Start, ["logisch"] = zuLogisch };
    }

    /// <summary>
    /// Feststellen, ob der Sektor der Startsektor eines Dateisystems (exFAT, NTFS, FAT32, FAT) ist.
    /// Liefert das Dateisystem, seine Länge in Sektoren, die Seriennummer und die Bezeichnung.
    /// </summary>
    internal static (string fs, long laenge, string serial, string name)? Startsektor(ReadOnlySpan<byte> b, int s)
    {
        // Without the 0x55AA boot signature no file system is reported.
        if (b[510] != 0x55 || b[511] != 0xAA)
        {
            return null;
        }
        ushort bytesProSektor = BinaryPrimitives.ReadUInt16LittleEndian(b[11..]);
        // The OEM name occupies bytes 3 to 10.
        string oem = Encoding.ASCII.GetString(b.Slice(3, 8));
        if (oem == "EXFAT   ")
        {
            long groesse = (long)BinaryPrimitives.ReadUInt64LittleEndian(b[72..]);
            // exFAT stores the bytes-per-sector shift at 108; 9 to 12 means 512 to 4096 bytes.
            byte potenz = b[108];
            if (potenz < 9 || potenz > 12 || groesse <= 0)
            {
                return null;
            }
            // Volume length is converted to device sectors: 1,000,000 sectors with shift 12 on a
            // 512-byte device give 8,000,000.
            return ("exFAT", groesse * (1L << potenz) / s, BinaryPrimitives.ReadUInt32LittleEndian(b[100..]).ToString("X8"), "");
        }
        // NTFS and FAT need a standard sector size that divides or is divided by the device's
        // sector size.
        if (bytesProSektor is not (512 or 1024 or 2048 or 4096)
            || (bytesProSektor % s != 0 && s % bytesProSektor != 0))
        {
            return null;
        }
        byte pro = b[13];
        // Sectors per cluster must be a nonzero power of two.
        if (pro == 0 || (pro & (pro - 1)) != 0)
        {
            return null;
        }
        if (oem == "NTFS    ")
        {
            long sektoren = (long)BinaryPrimitives.ReadUInt64LittleEndian(b[40..]);
            if (sektoren <= 0)
            {
                return null;
            }
            // The NTFS sector count leaves out the backup boot sector at the end, hence the +1:
            // 2,097,151 gives 2,097,152 at equal sector sizes.
            return ("NTFS", (sektoren + 1) * bytesProSektor / s, BinaryPrimitives.ReadUInt64LittleEndian(b[72..]).ToString("X16"), "");
        }
        ushort rsvd = BinaryPrimitives.ReadUInt16LittleEndian(b[14..]);
        byte kopien = b[16];
        // Reserved sectors at 14 must be nonzero, and the FAT count at 16 must be 1 or 2.
        if (rsvd == 0 || kopien is < 1 or > 2)
        {
            return null;
        }
        // A zero 16-bit total at 19 means the 32-bit total at 32 applies.
        long laenge = BinaryPrimitives.ReadUInt16LittleEndian(b[19..]);
        if (laenge == 0)
        {
            laenge = BinaryPrimitives.ReadUInt32LittleEndian(b[32..]);
        }
        if (laenge <= 0)
        {
            return null;
        }
        long groesse0 = laenge * bytesProSektor / s;
        // FAT32 keeps its type string at 82, serial at 67 and label at 71; FAT12/16 use 54, 39 and
        // 43.
        if (Encoding.ASCII.GetString(b.Slice(82, 5)) == "FAT32")
        {
            return ("FAT32", groesse0, BinaryPrimitives.ReadUInt32LittleEndian(b[67..]).ToString("X8"), Encoding.ASCII.GetString(b.Slice(71, 11)).Trim());
        }
        if (Encoding.ASCII.GetString(b.Slice(54, 3)) == "FAT")
        {
            return ("FAT", groesse0, BinaryPrimitives.ReadUInt32LittleEndian(b[39..]).ToString("X8"), Encoding.ASCII.GetString(b.Slice(43, 11)).Trim());
        }
        return null;
    }

    /// <summary>Auf der Platte nach Partitionen suchen, die im MBR fehlen.</summary>
    public static List<Fund> PartitionenSuchen(IGeraet g, bool gruendlich, Melder melden, CancellationToken abbruch)
    {
        Tabelle t = Lesen(g);
        int s = g.Sektor;
        // Only primary and extended entries are counted, since logical drives lie inside the
        // extended range.
        var belegt = t.Eintraege.Where(x => !x.Logisch).Select(x => (x.Start, x.Ende)).OrderBy(x => x.Start).ToList();

        // Die Lücken
        var luecken = new List<(long von, long bis)>();
        // Gaps between occupied ranges: first usable 2048, entries 2048–4095 and 8192–9999, last
        // 20000 give (4096, 8191) and (10000, 20000); Math.Max keeps overlapping entries from
        // moving the cursor backwards.
        long sektor = t.ErsteLba;
        foreach (var (start, ende) in belegt)
        {
            if (start > sektor)
            {
                luecken.Add((sektor, start - 1));
            }
            sektor = Math.Max(sektor, ende + 1);
        }
        if (sektor <= t.LetzteLba)
        {
            luecken.Add((sektor, t.LetzteLba));
        }
        long gesamt = luecken.Sum(x => x.bis - x.von + 1);
        long gelesen = 0;
        var funde = new List<Fund>();

        int lese = Block / s;       // in Sektoren

        using var puffer = new Werkzeuge.Ausgerichtet(Block);
        using var probe = new Werkzeuge.Ausgerichtet(s);
        int schritt = 1024 * 1024 / s;
        foreach (var (von, bis) in luecken)
        {
            long akt = von;
            while (akt <= bis)
            {
                abbruch.ThrowIfCancellationRequested();
                int vorwaerts = (int)Math.Min(lese, bis - akt + 1);
                var block = puffer.Memory.Span[..(vorwaerts * s)];
                g.Lesen(akt * s, block);
                long weiter = akt + vorwaerts;

                for (int i = 0; i < vorwaerts; i++)
                {
                    long pos = akt + i;
                    // The quick search only tests sectors on 1 MiB boundaries or on multiples of
                    // 63.
                    if (!gruendlich && pos % schritt != 0 && pos % 63 != 0)
                    {
                        continue;
                    }
                    var sp = Startsektor(block.Slice(i * s, s), s);
                    if (sp == null)
                    {
                        continue;
                    }
                    var (fs, laenge, serial, name) = sp.Value;
                    long start = pos;
                    bool rueckwaerts = false;
                    if (fs == "NTFS")
                    {
                        bool kopieVorhanden = false;
                        if (pos + laenge - 1 <= bis)
                        {
                            g.Lesen((pos + laenge - 1) * s, probe.Memory.Span);
                            var probeSp = Startsektor(probe.Memory.Span, s);
                            kopieVorhanden = probeSp != null && probeSp.Value.fs == "NTFS" && probeSp.Value.serial == serial;
                        }
                        if (!kopieVorhanden && pos + 1 - laenge >= von)
                        {
                            start = pos + 1 - laenge;
                            rueckwaerts = true;
                        }
                    }
                    long ende = start + laenge - 1;
                    // Finds outside the gap, shorter than 64 sectors, or overlapping an earlier
                    // find are skipped.
                    if (start < von || ende > bis || laenge < 64
                        || funde.Any(z => z.Start <= ende && start <= z.Start + z.Laenge - 1))
                    {
                        continue;
                    }
                    funde.Add(new Fund(start, laenge, fs, serial, name, rueckwaerts));
                    melden("fund", gelesen + (pos - akt), gesamt);
                    // Only forward finds skip their own area; a backward find's area has already
                    // been scanned.
                    if (!rueckwaerts)
                    {
                        // den Bereich der gefundenen Partition überspringen
                        if (ende + 1 > akt + vorwaerts)
                        {
                            weiter = ende + 1;
                            break;
                        }
                        // The for loop's i++ then continues at the first sector after the
                        // partition.
                        i = (int)Math.Min(vorwaerts - 1, ende - akt);
                    }
                }
                // weiter may lie past the gap's end, so progress counts only up to bis + 1.
                gelesen += Math.Min(weiter, bis + 1) - akt;
                akt = weiter;
                melden("suchen", gelesen, gesamt);
            }
        }
        return funde;
    }

    /// <summary>Einen gefundenen Partitionsanfang in der Tabelle eintragen.</summary>
    public static JsonObject PartitionWiederherstellen(IGeraet g, long start, long laenge)
    {
        Tabelle t = Lesen(g);
        int s = g.Sektor;
        long ende = start + laenge - 1;
        Pruefe(start >= t.ErsteLba && ende <= t.LetzteLba, "Die Partition liegt außerhalb des nutzbaren Bereichs der Platte.");
        foreach (var z in t.Eintraege)
        {
            // The overlap test covers every entry, including logical and extended ones.
            Pruefe(z.Start > ende || start > z.Ende, "Dort liegt inzwischen eine andere Partition.");
        }
        // If no boot sector is left at the start, the NTFS backup at the end is accepted when it
        // reports the same length, and copied to the start.
        var sp = Startsektor(Lies(g, start * s, s), s);
        if (sp == null)
        {
            // NTFS hat am Ende eine Kopie des Startsektors
            byte[] kopie = Lies(g, ende * s, s);
            var probe = Startsektor(kopie, s);
            Pruefe(probe != null && probe.Value.fs == "NTFS" && probe.Value.laenge == laenge,
                "An dieser Stelle ist kein Dateisystem mehr zu erkennen.");
            Schreib(g, start * s, kopie);
            sp = Startsektor(kopie, s);
        }
        Pruefe(sp!.Value.laenge == laenge, "Die Größe des Dateisystems passt nicht mehr.");
        int platz = FreierPlatz(t, ende, laenge);
        // FAT32 gets 0x0C, FAT gets 0x0E, and NTFS or exFAT get 0x07.
        byte typ = sp.Value.fs switch { "FAT32" => 0x0C, "FAT" => 0x0E, _ => 0x07 };
        EintragSchreiben(g, t, platz, start, ende, typ, GDaten, 0, "Basic data partition");
        // The table entry is saved before StartsektorAnpassen runs, and saved again afterwards.
        g.Sichern();
        StartsektorAnpassen(g, start, laenge, s);
        g.Sichern();
        return new JsonObject { ["start"] = start, ["laenge"] = laenge, ["fs"] = sp.Value.fs };
    }
}
