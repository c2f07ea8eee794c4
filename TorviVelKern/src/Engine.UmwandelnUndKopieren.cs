using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using static TorviVel.Kern.Werkzeuge;

namespace TorviVel.Kern;

public static partial class Engine
{
    /* Vom Master-Boot-Record auf die GUID-Partitionstabelle.
     *
     * Die erste Partition muss hinter dem Kopf und dem Eintragsfeld
     * beginnen, die letzte vor dem Feld und dem Kopf der Kopie am Ende
     * der Platte enden. Danach bekommt der MBR einen einzigen
     * schützenden Eintrag. */
    public static JsonObject MbrNachGpt(IGeraet g)
    {
        var t = Lesen(g);
        if (t.Stil != "MBR") throw new Exception("Die Platte ist schon GPT.");
        int s = g.Sektor; long gross = g.Groesse / s;
        var liste = t.Eintraege.Where(x => !x.Erweitert).OrderBy(x => x.Start).ToList();
        // The entry array is 128 entries of 128 bytes = 16384 bytes. That is 32 sectors at 512
        // bytes and 4 at 4096.
        int m = 16 * 1024 / s;          // Sektoren des Eintragsfelds
        // LBA 0 holds the MBR, LBA 1 the header, then m sectors of entries. The backup header sits
        // at gross-1 with its array just before it. At 512-byte sectors: erste = 34, letzte =
        // gross - 34.
        long erste = 2 + m, letzte = gross - 2 - m;
        // The header declares exactly 128 entries.
        if (liste.Count > 128) throw new Exception("Zu viele Partitionen für GPT.");
        if (liste.Count > 0 && liste[0].Start < erste)
            throw new Exception("Die erste Partition beginnt zu weit vorn. Für GPT müssen die ersten 17 KB frei sein.");
        if (liste.Count > 0 && liste[^1].Ende > letzte)
            throw new Exception("Am Ende der Platte fehlt Platz für die Kopie der GPT. Bitte die letzte Partition um 1 MB verkleinern.");

        var feld = new byte[16384];
        for (int y = 0; y < liste.Count; y++)
        {
            var x = liste[y]; var v = feld.AsSpan(y * 128, 128);
            var (guid, attr, name) = x.MbrTyp switch
            {
                0x27 => (GWieder, 0x8000000000000001UL, "Wiederherstellung"),
                0xEF => (GEfi,    0UL, "EFI system partition"),
                0x83 => (GLinux,  0UL, "Linux"),
                0x82 => (GSwap,   0UL, "Linux swap"),
                0x17 or 0x1B or 0x1C or 0x1E => (GDaten, 0x4000000000000000UL, "Basic data partition"),
                _    => (GDaten, 0UL, "Basic data partition"),
            };
            guid.TryWriteBytes(v[..16]);
            Guid.NewGuid().TryWriteBytes(v.Slice(16, 16));   // neu je Partition
            BinaryPrimitives.WriteUInt64LittleEndian(v[32..],  (ulong)x.Start);
            BinaryPrimitives.WriteUInt64LittleEndian(v[40..],  (ulong)x.Ende);
            BinaryPrimitives.WriteUInt64LittleEndian(v[48..],  attr);
            // The name is UTF-16LE. The field has room for 72 bytes (36 characters).
            Encoding.Unicode.GetBytes(name).CopyTo(v[56..]);
        }
        uint feldCrc = Crc32(feld);
        var platte = Guid.NewGuid();

        // The parameters are this header's LBA, the other header's LBA and the LBA of this copy's
        // array.
        byte[] Kopf(long mein, long ander, long feldLba)
            => GptKopf(s, mein, ander, erste, letzte, platte, feldLba, 128, 128, feldCrc);

        var feldDatei = new byte[m * s]; feld.CopyTo(feldDatei, 0);
        Schreib(g,               (gross - 1 - m) * s, feldDatei);
        Schreib(g,               (gross - 1) * s, Kopf(gross - 1, 1, gross - 1 - m));
        Schreib(g,               2 * (long)s,     feldDatei);
        Schreib(g,               s,               Kopf(1, gross - 1, 2));
        g.Sichern();

        var mbr = t.Mbr.ToArray();
        // Only the four entries are cleared. Boot code and the disk signature stay.
        mbr.AsSpan(446, 64).Clear();
        var k0 = mbr.AsSpan(446, 16);
        k0[1] = 0; k0[2] = 0x02; k0[3] = 0x00;        // HEAD 0, SECTOR 2, CYLINDER 0
        k0[4] = 0xEE; k0[5] = k0[6] = k0[7] = 0xFF;   // PMBR
        BinaryPrimitives.WriteUInt32LittleEndian(k0[8..], 1);
        // The length is capped at 0xFFFFFFFF for disks beyond 32-bit sector counts.
        BinaryPrimitives.WriteUInt32LittleEndian(k0[12..], (uint)Math.Min(gross - 1, 0xFFFFFFFFL));
        Schreib(g, 0, mbr);
        g.Sichern();
        return new JsonObject { ["partitionen"] = liste.Count,
                                ["logische"]    = liste.Count(x => x.Logisch), ["platte"] = platte.ToString() };
    }

    /* Von der GUID- auf die Mastertabelle.
     *
     * Die reservierte Partition (MSR) fällt weg; übrig bleiben dürfen
     * höchstens vier Partitionen, alle innerhalb von 2 TB. Danach werden
     * beide GPT-Köpfe genullt. */
    public static JsonObject GptNachMbr(IGeraet g)
    {
        var t = Lesen(g);
        if (t.Stil != "GPT") throw new Exception("Die Platte ist schon MBR.");
        int s = g.Sektor; long gross = g.Groesse / s;
        var liste = t.Eintraege.Where(x => x.TypGuid != GMsr).OrderBy(x => x.Start).ToList();
        if (liste.Count > 4)
            throw new Exception("Für MBR höchstens 4 Partitionen (ohne die reservierte). Bitte erst Partitionen löschen oder zusammenführen.");
        // MBR holds start and length as 32-bit sector counts.
        if (liste.Any(x => x.Ende > 0xFFFFFFFFL || x.Laenge > 0xFFFFFFFFL))
            throw new Exception("Bei MBR geht das nur bis 2 TB.");

        var mbr = t.Mbr.ToArray();
        mbr.AsSpan(446, 64).Clear();
        // A zero disk signature at byte 440 is replaced by a random nonzero one.
        if (BinaryPrimitives.ReadUInt32LittleEndian(mbr.AsSpan(440)) == 0)
            BinaryPrimitives.WriteUInt32LittleEndian(mbr.AsSpan(440), (uint)Random.Shared.Next(1, int.MaxValue));
        for (int y = 0; y < liste.Count; y++)
        {
            var x = liste[y]; var k = mbr.AsSpan(446 + 16 * y, 16);
            string dateisystem = SerienOrt(Lies(g, x.Start * s, s)).Item1;
            k[4] = x.TypGuid == GWieder ? (byte)0x27 : x.TypGuid == GEfi ? (byte)0xEF :
                   x.TypGuid == GLinux  ? (byte)0x83 : x.TypGuid == GSwap ? (byte)0x82 :
                   dateisystem == "FAT32" ? (byte)0x0C : dateisystem == "FAT" ? (byte)0x0E : (byte)0x07;
            // GPT attribute bit 62 sets the 0x10 flag on data types: 0x07, 0x0C and 0x0E become
            // 0x17, 0x1C and 0x1E. This undoes the mapping to bit 62 in MbrNachGpt.
            if ((x.Attribute & 0x4000000000000000) != 0 && k[4] is 0x07 or 0x0C or 0x0E) k[4] |= 0x10;
            BinaryPrimitives.WriteUInt32LittleEndian(k[8..], (uint)x.Start);
            BinaryPrimitives.WriteUInt32LittleEndian(k[12..], (uint)x.Laenge);
            Chs(k.Slice(1, 3), x.Start, s); Chs(k.Slice(5, 3), x.Ende, s);
        }
        Schreib(g, 0, mbr); g.Sichern();
        var nullen = new byte[s];
        // Only the two header sectors are zeroed.
        Schreib(g, s, nullen); Schreib(g, (gross - 1) * s, nullen);
        g.Sichern();
        return new JsonObject { ["partitionen"] = liste.Count, ["msrEntfernt"] = t.Eintraege.Count - liste.Count };
    }

    // Typ einer einzelnen Partition zwischen MBR und GPT übersetzen.
    static (Guid guid, ulong attr, string name) GptTypAusMbr(byte t) => t switch
    {
        0x27 => (GWieder, 0x8000000000000001UL, "Wiederherstellung"),
        0xEF => (GEfi,    0UL, "EFI system partition"),
        0x83 => (GLinux,  0UL, "Linux"),
        0x82 => (GSwap,   0UL, "Linux swap"),
        0x17 or 0x1B or 0x1C or 0x1E => (GDaten, 0x4000000000000000UL, "Basic data partition"),
        _    => (GDaten, 0UL, "Basic data partition"),
    };
    static byte MbrTypAusGpt(IGeraet g, Eintrag x)
    {
        string dateisystem = SerienOrt(Lies(g, x.Start * g.Sektor, g.Sektor)).Item1;
        byte mbrTyp = x.TypGuid == GWieder ? (byte)0x27 : x.TypGuid == GEfi ? (byte)0xEF :
            x.TypGuid == GLinux ? (byte)0x83 : x.TypGuid == GSwap ? (byte)0x82 :
            dateisystem == "FAT32" ? (byte)0x0C : dateisystem == "FAT" ? (byte)0x0E : (byte)0x07;
        if ((x.Attribute & 0x4000000000000000) != 0 && mbrTyp is 0x07 or 0x0C or 0x0E) mbrTyp |= 0x10;
        return mbrTyp;
    }

    // --- Kopieren von Laufwerk zu Laufwerk -----------------------------

    // |off| ist in Bytes. Was im Bereich einer Ersatzplatte liegt, wird
    // aus dieser gelesen, alles andere aus der Quelle.
    static void LeseQuelle(IGeraet q, IReadOnlyList<Ersatz>? ersatz, long off, Span<byte> z)
    {
        // Splits the read so each piece comes from a single device. Example: off 0, 1000 bytes,
        // one Ersatz at byte 600 of size 200. That gives 600 bytes from q, 200 from the Ersatz at
        // its offset 0, then 200 from q at 800. Where Ersatz ranges overlap, the earlier list
        // entry wins.
        while (z.Length > 0)
        {
            // Bis ans Ende dessen lesen, was hier herrscht.
            int c = z.Length; IGeraet geraet = q; long co = off;
            if (ersatz != null)
            {
                foreach (var e in ersatz)
                {
                    long ende = e.StartByte + e.Geraet.Groesse;
                    if (off >= e.StartByte && off < ende) { geraet = e.Geraet; co = off - e.StartByte;
                        c = (int)Math.Min(c, ende - off); break; }
                    // An Ersatz that starts later cuts this piece off at its start.
                    if (e.StartByte > off) c = (int)Math.Min(c, e.StartByte - off);
                }
            }
            geraet.Lesen(co, z[..c]); z = z[c..]; off += c;
        }
    }

    static void Bereich(IGeraet q, IReadOnlyList<Ersatz>? ersatz, long von, IGeraet z, long nach,
        long bytes, Melder melden, CancellationToken abbruch, ref long erledigt, long gesamt)
    {
        int s = z.Sektor;
        // The block is a whole number of sectors, at most 8 MiB and at least one sector. bytes =
        // 1,000,000 with s = 512 gives 999,936. bytes = 100 gives 512.
        int blk = (int)Math.Max(s, Math.Min(Block, bytes) / s * s);
        using var puf = new Ausgerichtet(blk);
        for (long y = 0; y < bytes;)
        {
            abbruch.ThrowIfCancellationRequested();
            int c = (int)Math.Min(blk, bytes - y);
            var v = puf.Memory.Span[..c];
            LeseQuelle(q, ersatz, von + y, v);
            z.Schreiben(nach + y, v);
            y += c; erledigt += c;
            // Flushes and reports after every 8th full block (64 MiB at 8 MiB blocks) and after
            // the last one.
            if (y == bytes || y / blk % 8 == 0) { z.Sichern(); melden("kopieren", erledigt, gesamt); }
        }
    }

    static void Pruefe(bool ok, string text) { if (!ok) throw new Exception(text); }

    /* Eine Partition von Laufwerk zu Laufwerk kopieren -
     * mit allem, was mitmuss: Inhalt, Tabelleneintrag, Typ, Name.
     *
     * Das Ziel muss im nutzbaren Bereich der Zielplatte liegen und darf
     * keine vorhandene Partition überdecken. Der Eintrag wird in der
     * Tabelle der Zielplatte in deren Stil geschrieben. */
    public static JsonObject PartitionKopieren(IGeraet q, long qStart, IGeraet z, long zStart,
        bool gleichePlatte, bool neueSerie, IReadOnlyList<Ersatz>? ersatz, Melder melden, CancellationToken abbruch)
    {
        var t = Lesen(q);
        int s = q.Sektor;
        // Sector-based positions from the source table are reused on the target, so both drives
        // must use the same sector size.
        Pruefe(z.Sektor == s, "Quelle und Ziel haben verschiedene Sektorgrößen. Das Kopieren geht nur bei gleicher Sektorgröße.");
        var x = t.Eintraege.FirstOrDefault(e => e.Start == qStart)
            ?? throw new Exception("Die Partition steht nicht mehr an dieser Stelle. Bitte neu einlesen.");
        Pruefe(!x.Erweitert, "Eine erweiterte Partition lässt sich nicht als Ganzes kopieren. Bitte die logischen Laufwerke einzeln kopieren.");

        // Das Ziel prüfen.
        var a = gleichePlatte ? t : Lesen(z);
        // This is the last target LBA, inclusive. zStart 2048 with Laenge 1000 gives 3047.
        long ziel = zStart + x.Laenge - 1;
        Pruefe(zStart >= a.ErsteLba && ziel <= a.LetzteLba, "Das Ziel liegt außerhalb des nutzbaren Bereichs der Platte.");
        // On the same drive, a is the source table, so the target range also may not overlap the
        // source partition itself.
        foreach (var y in a.Eintraege)
            Pruefe(y.Start > ziel || zStart > y.Ende, "Am Ziel liegt schon eine Partition.");
        int platz = FreierPlatz(a, ziel, x.Laenge);

        long erledigt = 0, bytes = x.Laenge * s;
        Bereich(q, ersatz, x.Start * s, z, zStart * s, bytes, melden, abbruch, ref erledigt, bytes);

        // Den Startsektor der Kopie an die neue Stelle anpassen; zurück
        // kommt das erkannte Dateisystem.
        string fs = StartsektorAnpassen(z, zStart, x.Laenge, s);

        // Auf Wunsch bekommt die Kopie eine neue Seriennummer, damit sie
        // nicht mit der Quelle verwechselt wird.
        string serieNeu = "";
        if (neueSerie && fs != "")
        {
            // NTFS gets a 64-bit serial and other file systems a 32-bit one. Both are never zero.
            ulong neu = (ulong)(fs == "NTFS" ? Random.Shared.NextInt64(1, long.MaxValue)
                                             : Random.Shared.Next(1, int.MaxValue));
            SeriennummerSetzen(z, zStart, x.Laenge, neu);
            serieNeu = StartsektorInfo(z, zStart)["seriennummer"]?.ToString() ?? "";
        }
        z.Sichern();

        (Guid guid, ulong attr, string name) = t.Stil == "GPT"
            ? (x.TypGuid, x.Attribute, x.Name)
            : GptTypAusMbr(x.MbrTyp);
        // A GPT source typed for an MBR target is probed on the source's first sector. For a GPT
        // target, the MBR byte is passed as 0.
        byte mbrTyp = a.Stil == "MBR"
            ? (t.Stil == "MBR" ? x.MbrTyp : MbrTypAusGpt(q, x))
            : (byte)0;
        // The entry goes in only after the data, boot sector and serial are written. A
        // cancellation or read failure in Bereich throws before this line, so a half-copied
        // partition never appears in the target table.
        EintragSchreiben(z, a, platz, zStart, ziel, mbrTyp, guid, attr, name);
        z.Sichern();
        return new JsonObject { ["kopiert"] = bytes, ["start"] = zStart, ["fs"] = fs, ["seriennummer"] = serieNeu };
    }

    /// Wo die Seriennummer im Startsektor steht: Dateisystem, Stelle und Breite in Bytes.
    static (string fs, int ort, int laenge) SerienOrt(byte[] vbr)
    {
        if (Encoding.ASCII.GetString(vbr, 3, 8) == "NTFS    ") return ("NTFS", 72, 8);
        if (Encoding.ASCII.GetString(vbr, 3, 8) == "EXFAT   ") return ("exFAT", 100, 4);
        if (Encoding.ASCII.GetString(vbr, 82, 5) == "FAT32") return ("FAT32", 67, 4);
        if (Encoding.ASCII.GetString(vbr, 54, 3) == "FAT") return ("FAT", 39, 4);
        return ("", 0, 0);
    }

    /// Schreibt eine neue Seriennummer in den Startsektor und seine Kopien.
    /// NTFS nimmt alle 64 Bits, die anderen Dateisysteme die unteren 32.
    public static string SeriennummerSetzen(IGeraet g, long start, long laenge, ulong neu)
    {
        int s = g.Sektor;
        var vbr = Lies(g, start * s, s);
        var (fs, ort, breite) = SerienOrt(vbr);
        Pruefe(fs != "", "Auf der Partition ist kein bekanntes Dateisystem.");
        void Setzen(byte[] b)
        {
            if (breite == 8) BinaryPrimitives.WriteUInt64LittleEndian(b.AsSpan(ort), neu);
            else BinaryPrimitives.WriteUInt32LittleEndian(b.AsSpan(ort), (uint)neu);
        }
        if (fs == "exFAT")
        {
            // Main and backup boot region; the serial is covered by the region checksum.
            foreach (long bereich in new long[] { 0, 12 })
            {
                var rumpf = Lies(g, (start + bereich) * s, 12 * s);
                if (Encoding.ASCII.GetString(rumpf, 3, 8) != "EXFAT   ") continue;
                Setzen(rumpf);
                ExfatPruefsumme(rumpf, s);
                Schreib(g, (start + bereich) * s, rumpf);
            }
            g.Sichern();
            return fs;
        }
        Setzen(vbr);
        Schreib(g, start * s, vbr);
        // NTFS keeps its copy in the last sector, FAT32 at the sector that BPB offset 50 names.
        long kopie = fs == "NTFS" ? start + laenge - 1
            : fs == "FAT32" && BinaryPrimitives.ReadUInt16LittleEndian(vbr.AsSpan(50)) is > 0 and < 32 and var k ? start + k : -1;
        if (kopie >= 0)
        {
            var hinten = Lies(g, kopie * s, s);
            if (SerienOrt(hinten).fs == fs)
            {
                Setzen(hinten);
                Schreib(g, kopie * s, hinten);
            }
        }
        g.Sichern();
        return fs;
    }

    /// Dateisystem, Länge, Seriennummer und Bezeichnung des Startsektors; leer, wenn er unbekannt ist.
    static JsonObject StartsektorInfo(IGeraet g, long start)
    {
        if (Startsektor(Lies(g, start * g.Sektor, g.Sektor), g.Sektor) is not { } x) return new JsonObject();
        return new JsonObject { ["fs"] = x.fs, ["laenge"] = x.laenge, ["seriennummer"] = x.serial, ["name"] = x.name };
    }
}
