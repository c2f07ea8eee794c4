/*
 * Converts a dynamic disk back to a basic one and writes fresh FAT32 or exFAT file systems
 * straight onto a partition's sectors. Each public method first re-reads the partition table with
 * Lesen and checks that the caller's view still matches the disk. It then builds the needed
 * structures as byte arrays, writes them through Schreib or g.Schreiben, and flushes with
 * g.Sichern at fixed points. Both formatters zero the metadata area in 4 MiB chunks, report
 * progress through melden, and honour cancellation. They write the main boot sector last, and on
 * MBR disks they then set the partition's type byte.
 */
using System.Buffers.Binary;
using System.Numerics;
using System.Text;
using System.Text.Json.Nodes;

namespace TorviVel.Kern;

public static partial class Engine
{
    // ---------------- Dynamisch zu Basis -------------------------------

    /// <summary>
    /// Wandelt eine dynamische Platte (MBR oder GPT-LDM) in eine Basisplatte um: jedes Volume wird eine Partition.
    /// </summary>
    public static JsonObject DynamischZuBasis(IGeraet g, IReadOnlyList<(long, long)> volumes)
    {
        // s is the sector size from the parsed table, and every LBA in this method is multiplied
        // by it to get a byte offset.
        var t = Lesen(g);
        int s = t.Sektor;
        long sektoren = g.Groesse / s;
        // LDM entries are MBR type 0x42 on MBR disks, or on GPT disks either of the two LDM type
        // GUIDs (metadata and data).
        var ldm = t.Eintraege.Where(x => t.Stil == "MBR" ? x.MbrTyp == 0x42
            : x.TypGuid == GLdmMeta || x.TypGuid == GLdmDaten).ToList();
        Pruefe(ldm.Count > 0, "Die Platte ist nicht dynamisch.");

        // Sorting by start lets the overlap test compare each volume only with the end of the one
        // before it.
        var liste = volumes.OrderBy(v => v.Item1).ToList();
        long letzt = -1;
        // Example: volumes (100, 50) and (140, 10) give letzt = 149 after the first, so 140 > 149
        // fails and the call is rejected.
        foreach (var (vs, vl) in liste)
        {
            Pruefe(vs > 0 && vl > 0 && vs + vl <= sektoren,
                "Ein Volume liegt außerhalb der Platte.");
            Pruefe(vs > letzt, "Zwei Volumes überschneiden sich. Bitte neu einlesen.");
            letzt = vs + vl - 1;
        }
        // Only entries that survive the conversion are checked, so LDM entries and logical
        // partitions are left out of the overlap test.
        var normal = t.Eintraege.Where(x => !ldm.Contains(x) && !x.Logisch).ToList();
        // Two ranges are disjoint when one ends before the other starts, with both end sectors
        // inclusive.
        foreach (var (vs, vl) in liste)
            foreach (var x in normal)
                Pruefe(x.Start > vs + vl - 1 || vs > x.Ende,
                    "Ein Volume überschneidet sich mit einer anderen Partition.");

        // Dateisystem am Startsektor jedes Volumes erkennen
        var bef = new List<(long Start, long Laenge, string Typ)>();
        foreach (var (vs, vl) in liste)
        {
            // The first sector of each volume is read before any table is changed; an unknown file
            // system becomes an empty type string, which later selects the default partition type.
            var roh = Lies(g, vs * s, s);
            bef.Add((vs, vl, Startsektor(roh, s)?.Item1 ?? ""));
        }

        if (t.Stil == "MBR")
        {
            // The surviving primary entries plus one new entry per volume must fit in the four MBR
            // slots.
            Pruefe(normal.Count + liste.Count <= 4,
                "Auf eine MBR-Basisplatte passen höchstens 4 primäre Partitionen. " +
                "Bitte erst Volumes löschen oder zusammenlegen.");
            // MBR start and length fields are 32-bit, so every volume's last sector must stay
            // within uint range.
            Pruefe(liste.All(v => v.Item1 + v.Item2 - 1 <= uint.MaxValue),
                "Bei MBR geht das nur bis 2 TB.");
            // The LDM slots are cleared first so the slot search below can reuse them.
            foreach (var x in ldm)
                t.Mbr.AsSpan(446 + x.Platz * 16, 16).Clear();
            foreach (var (vs, vl, typ) in bef)
            {
                // A slot counts as free when its type byte is zero; First throws if no such slot
                // is left.
                int platz = Enumerable.Range(0, 4).First(i => t.Mbr[446 + i * 16 + 4] == 0);
                var e = t.Mbr.AsSpan(446 + platz * 16, 16);
                e.Clear();
                // 0x0C is FAT32 with LBA, 0x0E is FAT16 with LBA, and 0x07 is the default for any
                // other or unknown type.
                e[4] = typ == "FAT32" ? (byte)0x0C : typ == "FAT" ? (byte)0x0E : (byte)0x07;
                // The LBA start goes at entry offset 8 and the sector count at offset 12; the
                // range check above keeps both within 32 bits.
                BinaryPrimitives.WriteUInt32LittleEndian(e[8..], (uint)vs);
                BinaryPrimitives.WriteUInt32LittleEndian(e[12..], (uint)vl);
                // Chs fills in the three-byte CHS address for the first and the last sector of the
                // volume.
                Chs(e.Slice(1, 3), vs, s);
                Chs(e.Slice(5, 3), vs + vl - 1, s);
            }
            // den LDM-Kopf (PRIVHEAD) in Sektor 6 löschen
            var pb = Lies(g, 6L * s, s);
            // Sector 6 is cleared only if it carries the PRIVHEAD signature, so other data there
            // is left alone.
            if (Encoding.ASCII.GetString(pb, 0, 8) == "PRIVHEAD") Schreib(g, 6L * s, new byte[s]);
            // The MBR is written as a whole after all entries have been built in memory.
            Schreib(g, 0, t.Mbr);
        }
        else
        {
            // On GPT every volume must lie between the first and last usable LBA from the header.
            foreach (var (vs, vl) in liste)
                Pruefe(vs >= t.ErsteLba && vs + vl - 1 <= t.LetzteLba,
                    "Ein Volume liegt außerhalb des nutzbaren GPT-Bereichs.");
            foreach (var x in ldm)
            {
                // On GPT the PRIVHEAD copy sits in the last sector of the LDM metadata partition.
                if (x.TypGuid == GLdmMeta) // PRIVHEAD am Ende der LDM-Metadatenpartition löschen
                {
                    var k = Lies(g, x.Ende * s, s);
                    if (Encoding.ASCII.GetString(k, 0, 8) == "PRIVHEAD") Schreib(g, x.Ende * s, new byte[s]);
                }
                // Zeroing the whole entry makes its type GUID empty, which the slot search below
                // treats as free.
                t.Feld.AsSpan(x.Platz * t.EintragGroesse, t.EintragGroesse).Clear();
            }
            foreach (var (vs, vl, typ) in bef)
            {
                // A slot is free when its first 16 bytes (the type GUID) parse as Guid.Empty;
                // First throws if the array is full.
                int platz = Enumerable.Range(0, t.Anzahl).First(i =>
                    new Guid(t.Feld.AsSpan(i * t.EintragGroesse, 16)) == Guid.Empty);
                var e = t.Feld.AsSpan(platz * t.EintragGroesse, t.EintragGroesse);
                e.Clear();
                // The entry gets the basic-data type GUID, a new unique GUID, the first LBA, the
                // inclusive last LBA at offset 40, and a UTF-16 name at offset 56.
                GDaten.TryWriteBytes(e.Slice(0, 16));
                Guid.NewGuid().TryWriteBytes(e.Slice(16, 16));
                BinaryPrimitives.WriteUInt64LittleEndian(e[32..], (ulong)vs);
                BinaryPrimitives.WriteUInt64LittleEndian(e[40..], (ulong)(vs + vl - 1));
                Encoding.Unicode.GetBytes("Basic data partition").CopyTo(e[56..]);
            }
            // GptFeldSchreiben writes the changed entry array from t back to disk.
            GptFeldSchreiben(g, t);
        }
        // The table is flushed before StartsektorAnpassen reads the new partitions back.
        g.Sichern();
        // Startsektoren der frischen Partitionen lesen und, falls nötig, berichtigen
        foreach (var (vs, vl, typ) in bef)
            StartsektorAnpassen(g, vs, vl, s);
        g.Sichern();
        // The result reports how many partitions were created and which table style was used.
        return new JsonObject { ["partitionen"] = bef.Count, ["stil"] = t.Stil };
    }

    // ---------------- FAT32 --------------------------------------------

    /// <summary>Cluster-Größe wie Windows sie nimmt.</summary>
    public static int Fat32Cluster(long bytes) => bytes switch
    {
        <= 67_108_864L => 512,
        <= 134_217_728L => 1024,
        <= 268_435_456L => 2048,
        <= 8_589_934_592L => 4096,
        <= 17_179_869_184L => 8192,
        <= 34_359_738_368L => 16384,
        _ => 32768,
    };

    /// Startcode eines FAT32-Datenträgers ab Offset 90, übersetzt aus Fat32Startcode.asm
    /// (nasm -f bin): meldet "nicht startbar" und gibt an das nächste Startgerät ab.
    private static readonly byte[] Fat32Startcode = Convert.FromHexString(
        "FA31C08ED88ED0BC007CFBFCBE7F7CAC84C07409B40EBB0700CD10EBF230E4CD16CD18CD194469657365722044617465"
        + "6E74728467657220697374206E696368742073746172746261722E0D0A576569746572206D69742065696E6572205461"
        + "7374652E0D0A00");

    /// <summary>Legt auf der Partition ein FAT32-Dateisystem an.</summary>
    public static JsonObject Fat32Formatieren(IGeraet g, long start, int cluster, string name,
        Melder? melden = null, CancellationToken ct = default)
    {
        var t = Lesen(g);
        int s = t.Sektor;
        // The partition is looked up by its start sector again; if it has moved or is an extended
        // container, the call fails instead of formatting the wrong area.
        var eintrag = t.Eintraege.FirstOrDefault(x => x.Start == start && !x.Erweitert)
            ?? throw new Exception("Die Partition steht nicht mehr an dieser Stelle. Bitte neu einlesen.");
        long n = eintrag.Laenge;
        // The boot sector's total sector count is 32-bit, so longer partitions are rejected.
        Pruefe(n <= uint.MaxValue, "FAT32 geht höchstens bis 2 TB (bei 512-Byte-Sektoren).");
        // With no cluster size given, one is chosen from the byte size; for example a 16 GiB
        // partition (17,179,869,184 bytes) gets 8192.
        if (cluster <= 0) cluster = Fat32Cluster(n * s);
        // The cluster must be a power of two between the sector size and 64 KiB, and it may span
        // at most 128 sectors.
        Pruefe(cluster >= s && cluster <= 65536 && (cluster & (cluster - 1)) == 0,
            "Diese Clustergröße geht bei FAT32 nicht.");
        int spc = cluster / s;
        Pruefe(spc <= 128, "Diese Clustergröße geht bei FAT32 nicht.");

        // FAT-Größe aus der Clusteranzahl rechnen
        long fat = 1, anzahl = 0;
        // FAT size and cluster count depend on each other, so the loop repeats until the FAT needs
        // no more sectors. Example: n = 2,097,152, s = 512, spc = 8. The first pass gives 262,139
        // clusters and fat = 2048; the second gives 261,628 clusters, which need 2044 sectors, so
        // the loop stops at 2048.
        for (int i = 0; i < 20; i++)
        {
            anzahl = (n - 32 - 2 * fat) / spc;
            long soll = ((anzahl + 2) * 4 + s - 1) / s;
            if (soll <= fat) break;
            fat = soll;
        }
        anzahl = (n - 32 - 2 * fat) / spc;
        // Fewer than 65,525 clusters would make the volume count as FAT16, so FAT32 refuses it.
        Pruefe(anzahl >= 65525,
            "Die Partition ist für FAT32 mit dieser Clustergröße zu klein. " +
            "Bitte eine kleinere Clustergröße oder FAT/exFAT wählen.");
        Pruefe(anzahl <= 0x0FFFFFF5,
            "Für so viele Cluster ist FAT32 nicht gemacht. Bitte eine größere Clustergröße wählen.");

        long basis = start * s;
        // The volume serial is random and never zero.
        uint serie = (uint)Random.Shared.NextInt64(1, uint.MaxValue);
        // The label is uppercased, any character that is not printable ASCII or is in the
        // forbidden set becomes '_', and the result is padded or cut to 11 bytes; a blank name
        // becomes "NO NAME".
        var kurz = Encoding.ASCII.GetBytes(
            (string.IsNullOrWhiteSpace(name) ? "NO NAME" : new string(
                name.ToUpperInvariant().Select(c => c >= 32 && c < 127 && !"\"*+,./:;<=>?[\\]|".Contains(c) ? c : '_').ToArray()))
            .PadRight(11)[..11]);

        // The boot sector holds the FAT32 BPB: 32 reserved sectors, two FATs, media byte 0xF8,
        // 63/255 geometry, root cluster 2, FSInfo in sector 1, and the backup boot sector in
        // sector 6.
        var boot = new byte[s];
        boot[0] = 0xEB; boot[1] = 0x58; boot[2] = 0x90;
        Encoding.ASCII.GetBytes("MSWIN4.1").CopyTo(boot, 3);
        BinaryPrimitives.WriteUInt16LittleEndian(boot.AsSpan(11), (ushort)s);
        boot[13] = (byte)spc;
        BinaryPrimitives.WriteUInt16LittleEndian(boot.AsSpan(14), 32);
        boot[16] = 2;
        boot[21] = 0xF8;
        BinaryPrimitives.WriteUInt16LittleEndian(boot.AsSpan(24), 63);
        BinaryPrimitives.WriteUInt16LittleEndian(boot.AsSpan(26), 255);
        // The hidden-sector field is 32-bit, so larger start LBAs are clamped to uint.MaxValue.
        BinaryPrimitives.WriteUInt32LittleEndian(boot.AsSpan(28), (uint)Math.Min(start, uint.MaxValue));
        BinaryPrimitives.WriteUInt32LittleEndian(boot.AsSpan(32), (uint)n);
        BinaryPrimitives.WriteUInt32LittleEndian(boot.AsSpan(36), (uint)fat);
        BinaryPrimitives.WriteUInt32LittleEndian(boot.AsSpan(44), 2);
        BinaryPrimitives.WriteUInt16LittleEndian(boot.AsSpan(48), 1);
        BinaryPrimitives.WriteUInt16LittleEndian(boot.AsSpan(50), 6);
        boot[64] = 0x80; boot[66] = 0x29;
        BinaryPrimitives.WriteUInt32LittleEndian(boot.AsSpan(67), serie);
        kurz.CopyTo(boot, 71);
        Encoding.ASCII.GetBytes("FAT32   ").CopyTo(boot, 82);
        Fat32Startcode.CopyTo(boot, 90);
        boot[510] = 0x55; boot[511] = 0xAA;

        // FSInfo carries its two signatures, a free count of anzahl - 1 because the root takes
        // cluster 2, and a next-free hint of 3.
        var fsinfo = new byte[s];
        BinaryPrimitives.WriteUInt32LittleEndian(fsinfo.AsSpan(0), 0x41615252);
        BinaryPrimitives.WriteUInt32LittleEndian(fsinfo.AsSpan(484), 0x61417272);
        BinaryPrimitives.WriteUInt32LittleEndian(fsinfo.AsSpan(488), (uint)(anzahl - 1));
        BinaryPrimitives.WriteUInt32LittleEndian(fsinfo.AsSpan(492), 3);
        BinaryPrimitives.WriteUInt32LittleEndian(fsinfo.AsSpan(508), 0xAA550000);
        // endsig is the third sector of the boot region, which is empty except for the 0x55AA end
        // marker.
        var endsig = new byte[s];
        endsig[510] = 0x55; endsig[511] = 0xAA;

        // reservierte Sektoren, beide FATs und den Wurzel-Cluster nullen, gestreamt
        long bloecke = (32 + 2 * fat + spc) * s;
        using (var puffer = new Werkzeuge.Ausgerichtet(4 * 1024 * 1024))
        {
            puffer.Memory.Span.Clear();
            for (long pos = 0; pos < bloecke; pos += 4 * 1024 * 1024)
            {
                ct.ThrowIfCancellationRequested();
                int stueck = (int)Math.Min(4 * 1024 * 1024, bloecke - pos);
                g.Schreiben(basis + pos, puffer.Memory.Span[..stueck]);
                melden?.Invoke("fat32", pos + stueck, bloecke);
            }
        }
        var fattab = new byte[s];
        // FAT entries 0 and 1 are reserved, and entry 2 marks the one-cluster root directory as
        // end of chain; this sector goes to the start of each FAT copy.
        BinaryPrimitives.WriteUInt32LittleEndian(fattab.AsSpan(0), 0x0FFFFFF8);
        BinaryPrimitives.WriteUInt32LittleEndian(fattab.AsSpan(4), 0x0FFFFFFF);
        BinaryPrimitives.WriteUInt32LittleEndian(fattab.AsSpan(8), 0x0FFFFFFF);
        for (int k = 0; k < 2; k++) Schreib(g, basis + (32 + k * fat) * s, fattab);
        // The root directory starts with a volume-label entry, which has attribute 0x08.
        var wurzel = new byte[s];
        kurz.CopyTo(wurzel, 0);
        wurzel[11] = 0x08;
        Schreib(g, basis + (32 + 2 * fat) * s, wurzel);

        // Sectors 1 and 2 hold the primary FSInfo and end marker, and sectors 6 to 8 their
        // backups; the backup boot sector is flushed before the primary one.
        Schreib(g, basis + s, fsinfo);
        Schreib(g, basis + 2 * s, endsig);
        Schreib(g, basis + 7 * s, fsinfo);
        Schreib(g, basis + 8 * s, endsig);
        Schreib(g, basis + 6 * s, boot);
        g.Sichern();

        // den Bootsektor zuletzt schreiben, erst dann gilt das Dateisystem als vorhanden
        Schreib(g, basis, boot);
        g.Sichern();

        // On MBR the type byte becomes 0x0C. A logical partition's type is set in its EBR at
        // offset 450, the type byte of the EBR's first entry.
        if (t.Stil == "MBR" && eintrag.MbrTyp != 0x0C)
        {
            if (eintrag.Logisch)
            {
                var ebr = Lies(g, eintrag.EbrLba * s, s);
                ebr[450] = 0x0C;
                Schreib(g, eintrag.EbrLba * s, ebr);
            }
            else
            {
                t.Mbr[446 + eintrag.Platz * 16 + 4] = 0x0C;
                Schreib(g, 0, t.Mbr);
            }
            g.Sichern();
        }
        return new JsonObject
        {
            ["cluster"] = cluster,
            ["cluster_anzahl"] = anzahl,
            ["fatSektoren"] = fat,
            ["seriennummer"] = serie.ToString("X8"),
        };
    }

    // ---------------- exFAT --------------------------------------------

    /// <summary>Cluster-Größe wie Windows sie nimmt.</summary>
    public static int ExFatCluster(long bytes) => bytes switch
    {
        <= 268_435_456L => 4096,
        <= 34_359_738_368L => 32768,
        _ => 131072,
    };

    // Die Großschreibtabelle von exFAT, wie sie auf der Platte steht: UTF-16 little-endian,
    // Läufe ohne Änderung zusammengefasst als 0xFFFF und ihre Länge.
    private static readonly byte[] ExFatUpcase = ExFatUpcaseBauen();

    /// <summary>
    /// Walks every 16-bit code unit. A run of more than two characters that uppercase to themselves
    /// is stored as 0xFFFF followed by the run length; any other character is stored as its
    /// uppercase form. A run of one or two unchanged characters is therefore written out one by
    /// one.
    /// </summary>
    private static byte[] ExFatUpcaseBauen()
    {
        var w = new List<ushort>();
        for (int c = 0; c < 0x10000;)
        {
            int n = 0;
            while (c + n < 0x10000 && char.ToUpperInvariant((char)(c + n)) == c + n) n++;
            if (n > 2) { w.Add(0xFFFF); w.Add((ushort)n); c += n; continue; }
            w.Add(char.ToUpperInvariant((char)c)); c++;
        }
        var b = new byte[w.Count * 2];
        for (int i = 0; i < w.Count; i++) BinaryPrimitives.WriteUInt16LittleEndian(b.AsSpan(2 * i), w[i]);
        return b;
    }

    // Prüfsumme über den Eintragssätzen (exFAT-Spezifikation)
    private static uint ExSumme(uint c, byte b) =>
        ((c & 1) != 0 ? 0x80000000u : 0) + (c >> 1) + b;

    /// <summary>Legt auf der Partition ein exFAT-Dateisystem an.</summary>
    public static JsonObject ExFatFormatieren(IGeraet g, long start, int cluster, string name,
        Melder? melden = null, CancellationToken ct = default)
    {
        var t = Lesen(g);
        int s = t.Sektor;
        var eintrag = t.Eintraege.FirstOrDefault(x => x.Start == start && !x.Erweitert)
            ?? throw new Exception("Die Partition steht nicht mehr an dieser Stelle. Bitte neu einlesen.");
        long n = eintrag.Laenge;
        // With no cluster size given, one is chosen from the byte size, for example 32768 for
        // partitions from 256 MiB up to 32 GiB.
        if (cluster <= 0) cluster = ExFatCluster(n * s);
        // exFAT allows power-of-two clusters from one sector up to 32 MiB.
        Pruefe(cluster >= s && cluster <= 32 * 1024 * 1024 && (cluster & (cluster - 1)) == 0,
            "Diese Clustergröße geht bei exFAT nicht.");
        int spc = cluster / s;

        // The boot sector stores sector size and sectors per cluster as base-2 exponents; for
        // example 512 bytes gives 9.
        int sektorPotenz = BitOperations.Log2((uint)s), clusterPotenz = BitOperations.Log2((uint)spc);
        // The FAT starts at 1 MiB into the partition, or at sector 24 if that is later. The loop
        // matches FAT size to cluster count as in FAT32, with the cluster heap rounded up to a
        // cluster boundary.
        long fatOff = Math.Max(24, 1024 * 1024 / s), fatSek = 1, heap = 0, zahl = 0;
        for (int i = 0; i < 20; i++)
        {
            heap = (fatOff + fatSek + spc - 1) / spc * spc;
            zahl = (n - heap) / spc;
            long soll = ((zahl + 2) * 4 + s - 1) / s;
            if (soll <= fatSek) break;
            fatSek = soll;
        }
        heap = (fatOff + fatSek + spc - 1) / spc * spc;
        // The cluster count is capped at the largest value exFAT allows.
        zahl = Math.Min((n - heap) / spc, 0xFFFFFFF3L);
        Pruefe(zahl >= 16, "Die Partition ist für exFAT zu klein.");
        Pruefe(n <= uint.MaxValue * spc + heap,
            "Die Partition ist für diese Clustergröße zu groß.");
        long basis = start * s;
        uint serie = (uint)Random.Shared.NextInt64(1, uint.MaxValue);

        // The allocation bitmap takes cluster 2, the upcase table follows it, and the root
        // directory takes one cluster after that; gesetzt counts all clusters in use.
        long bitmapByte = (zahl + 7) / 8;
        long bitmapCl = (bitmapByte + cluster - 1) / cluster;
        long upcaseCl = (ExFatUpcase.Length + cluster - 1) / cluster;
        uint clBitmap = 2, clUpcase = (uint)(2 + bitmapCl), clWurzel = (uint)(2 + bitmapCl + upcaseCl);
        long gesetzt = bitmapCl + upcaseCl + 1;
        Pruefe(gesetzt < zahl, "Die Partition ist für exFAT zu klein.");

        // The boot sector holds partition offset, volume length, FAT offset and length, heap
        // offset, cluster count, root cluster, serial, revision 1.00, the two exponents, one FAT
        // and drive 0x80; the boot code area is filled with 0xF4.
        var boot = new byte[s];
        boot[0] = 0xEB; boot[1] = 0x76; boot[2] = 0x90;
        Encoding.ASCII.GetBytes("EXFAT   ").CopyTo(boot, 3);
        BinaryPrimitives.WriteUInt64LittleEndian(boot.AsSpan(64), (ulong)start);
        BinaryPrimitives.WriteUInt64LittleEndian(boot.AsSpan(72), (ulong)n);
        BinaryPrimitives.WriteUInt32LittleEndian(boot.AsSpan(80), (uint)fatOff);
        BinaryPrimitives.WriteUInt32LittleEndian(boot.AsSpan(84), (uint)fatSek);
        BinaryPrimitives.WriteUInt32LittleEndian(boot.AsSpan(88), (uint)heap);
        BinaryPrimitives.WriteUInt32LittleEndian(boot.AsSpan(92), (uint)zahl);
        BinaryPrimitives.WriteUInt32LittleEndian(boot.AsSpan(96), clWurzel);
        BinaryPrimitives.WriteUInt32LittleEndian(boot.AsSpan(100), serie);
        BinaryPrimitives.WriteUInt16LittleEndian(boot.AsSpan(104), 0x100);
        boot[108] = (byte)sektorPotenz; boot[109] = (byte)clusterPotenz;
        boot[110] = 1; boot[111] = 0x80; boot[112] = 0xFF;
        for (int i = 120; i < 510; i++) boot[i] = 0xF4;
        boot[510] = 0x55; boot[511] = 0xAA;
        // The eight extended boot sectors carry only the end marker in their last two bytes, and
        // two empty sectors follow them.
        var hilf = new byte[s];
        hilf[s - 2] = 0x55; hilf[s - 1] = 0xAA;
        var leer = new byte[s];

        var boote = new List<byte[]> { boot };
        for (int i = 0; i < 8; i++) boote.Add(hilf);
        boote.Add(leer); boote.Add(leer);
        uint summe = 0;
        // The checksum runs over the first 11 sectors and skips the volume flags (bytes 106 and
        // 107) and the percent-in-use byte (112) of the boot sector, so those fields can change
        // without breaking the checksum.
        for (int k = 0; k < 11; k++)
        {
            var puffer = boote[k];
            for (int i = 0; i < s; i++)
            {
                if (k == 0 && (i == 106 || i == 107 || i == 112)) continue;
                summe = ExSumme(summe, puffer[i]);
            }
        }
        // The checksum sector repeats the 32-bit sum across the whole sector and becomes the
        // twelfth sector of the set.
        var sumSek = new byte[s];
        for (int i = 0; i < s; i += 4) BinaryPrimitives.WriteUInt32LittleEndian(sumSek.AsSpan(i), summe);
        boote.Add(sumSek);

        // Everything up to the heap plus the in-use clusters is zeroed.
        long bloecke = (heap + gesetzt * spc) * s;
        using (var puffer = new Werkzeuge.Ausgerichtet(4 * 1024 * 1024))
        {
            puffer.Memory.Span.Clear();
            for (long pos = 0; pos < bloecke; pos += 4 * 1024 * 1024)
            {
                ct.ThrowIfCancellationRequested();
                int stueck = (int)Math.Min(4 * 1024 * 1024, bloecke - pos);
                g.Schreiben(basis + pos, puffer.Memory.Span[..stueck]);
                melden?.Invoke("exfat", pos + stueck, bloecke);
            }
        }

        // The FAT buffer covers only entries 0 through gesetzt + 1, rounded up to whole sectors,
        // which is just enough for the chains set here.
        var fat = new byte[((gesetzt + 2) * 4 + s - 1) / s * s];
        BinaryPrimitives.WriteUInt32LittleEndian(fat.AsSpan(0), 0xFFFFFFF8);
        BinaryPrimitives.WriteUInt32LittleEndian(fat.AsSpan(4), 0xFFFFFFFF);
        KetteSetzen(clBitmap, bitmapCl); KetteSetzen(clUpcase, upcaseCl); KetteSetzen(clWurzel, 1);
        Schreib(g, basis + fatOff * s, fat);           // die eine FAT

        // Bit b of the bitmap stands for cluster b + 2, so the first gesetzt bits mark the bitmap,
        // upcase and root clusters as used.
        var bitmap = new byte[((gesetzt + 7) / 8 + s - 1) / s * s];
        for (long b = 0; b < gesetzt; b++) bitmap[b / 8] |= (byte)(1 << (int)(b % 8));
        Schreib(g, ClusterAdresse(clBitmap), bitmap);

        var upcase = new byte[((ExFatUpcase.Length + s - 1) / s) * s];
        ExFatUpcase.CopyTo(upcase, 0);
        Schreib(g, ClusterAdresse(clUpcase), upcase);

        // The upcase checksum is taken over the table bytes and stored in the upcase directory
        // entry.
        uint summeU = 0;
        foreach (byte b in ExFatUpcase) summeU = ExSumme(summeU, b);

        var wurzel = new byte[s];
        // A label is at most 11 UTF-16 characters and uses entry type 0x83; with no label, type
        // 0x03 is written instead.
        string kurz = (name ?? "").Trim();
        if (kurz.Length > 11) kurz = kurz[..11];
        if (kurz != "")
        {
            wurzel[0] = 0x83; wurzel[1] = (byte)kurz.Length;
            Encoding.Unicode.GetBytes(kurz).CopyTo(wurzel, 2);
        }
        else wurzel[0] = 0x03;
        // The root also gets the bitmap entry (0x81) with its first cluster and byte length, and
        // the upcase entry (0x82) with checksum, first cluster and length.
        wurzel[32] = 0x81;
        BinaryPrimitives.WriteUInt32LittleEndian(wurzel.AsSpan(52), clBitmap);
        BinaryPrimitives.WriteUInt64LittleEndian(wurzel.AsSpan(56), (ulong)bitmapByte);
        wurzel[64] = 0x82;
        BinaryPrimitives.WriteUInt32LittleEndian(wurzel.AsSpan(68), summeU);
        BinaryPrimitives.WriteUInt32LittleEndian(wurzel.AsSpan(84), clUpcase);
        BinaryPrimitives.WriteUInt64LittleEndian(wurzel.AsSpan(88), (ulong)ExFatUpcase.Length);
        Schreib(g, ClusterAdresse(clWurzel), wurzel);

        // The backup set goes to sectors 12 to 23 first; the main set is then written in reverse
        // so that sector 0 comes last.
        for (int i = 0; i < 12; i++) Schreib(g, basis + (12 + i) * s, boote[i]);
        g.Sichern();
        // den Hauptbereich rückwärts schreiben, damit der Bootsektor mit der Kennung zuletzt kommt
        for (int i = 11; i >= 0; i--) Schreib(g, basis + (long)i * s, boote[i]);
        g.Sichern();

        // On MBR the type byte becomes 0x07, in the EBR for a logical partition or in the MBR
        // otherwise.
        if (t.Stil == "MBR" && eintrag.MbrTyp != 0x07)
        {
            if (eintrag.Logisch)
            {
                var ebr = Lies(g, eintrag.EbrLba * s, s);
                ebr[450] = 0x07;
                Schreib(g, eintrag.EbrLba * s, ebr);
            }
            else
            {
                t.Mbr[446 + eintrag.Platz * 16 + 4] = 0x07;
                Schreib(g, 0, t.Mbr);
            }
            g.Sichern();
        }
        return new JsonObject
        {
            ["cluster"] = cluster,
            ["cluster_anzahl"] = zahl,
            ["seriennummer"] = serie.ToString("X8"),
        };

        // trägt eine zusammenhängende Cluster-Kette in die FAT ein
        void KetteSetzen(uint erster, long laenge)
        {
            // Each entry points to the next cluster and the last holds the end mark; for example
            // erster = 2 and laenge = 3 give 2→3, 3→4, 4→0xFFFFFFFF.
            for (long c = 0; c < laenge; c++)
            {
                uint nr = (uint)(erster + c);
                BinaryPrimitives.WriteUInt32LittleEndian(fat.AsSpan((int)nr * 4),
                    c == laenge - 1 ? 0xFFFFFFFFu : nr + 1);
            }
        }

        // Byte-Adresse eines Clusters auf dem Gerät
        long ClusterAdresse(uint nr) => basis + (heap + (nr - 2L) * spc) * s;
    }
}
