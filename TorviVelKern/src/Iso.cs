/*
 * Builds a bootable ISO image in one pass. The given files are first put into a tree by their path
 * on the medium, and every node gets two identifiers: ISO 9660 level 2 and Joliet. Every block
 * position is fixed before anything is written. Volume descriptors, boot catalog, path tables and
 * directory records are then assembled in one in-memory array that covers every block before the
 * first file data. The file contents are copied in behind that array at their computed blocks, and
 * both name spaces point at the same data blocks.
 */
using System.Buffers.Binary;
using System.Globalization;
using System.Text;

namespace TorviVel.Kern;

/// <summary>Schreibt ein startfähiges ISO-Abbild: ISO 9660 (Stufe 2) mit Joliet-Namen und El-Torito-Katalog.</summary>
public static class Iso
{
    private const int Block = 2048;

    /// <summary>
    /// A node of the medium's tree; a node without Quelle is a directory. Children are keyed
    /// case-insensitively, so paths that differ only in case end in the same node, and a later file
    /// with the same path replaces the earlier one.
    /// </summary>
    private sealed class Knoten
    {
        public string Name = "";
        public string? Quelle;
        public long Groesse;
        public Dictionary<string, Knoten> Kinder = new(StringComparer.OrdinalIgnoreCase);
        public Knoten? Eltern;
        public bool Ordner => Quelle == null;
        // je Namensraum (0 = ISO 9660, 1 = Joliet): Lage und Größe des Verzeichnisses, Nummer in der Pfadtabelle
        public long[] Lage = new long[2];
        public long[] Laenge = new long[2];
        public int[] Nummer = new int[2];
    }

    /// <summary>Schreibt die Dateien (Pfad im Medium, Quelle) als ISO nach <paramref name="datei"/>; die Startabbilder sind Pfade im Medium.</summary>
    public static void Schreiben(string datei, string name, List<(string imMedium, string quelle)> dateien, string? biosBild, string? efiBild,
        Action<long, long> fortschritt, CancellationToken abbruch)
    {
        var wurzel = new Knoten();
        foreach (var (imMedium, quelle) in dateien)
        {
            var k = wurzel;
            // Both separators are accepted and empty parts are dropped, so "boot//x" and "boot\x"
            // reach the same node.
            var teile = imMedium.Split('/', '\\', StringSplitOptions.RemoveEmptyEntries);
            for (int i = 0; i < teile.Length; i++)
            {
                if (i == teile.Length - 1)
                    k.Kinder[teile[i]] = new Knoten { Name = teile[i], Quelle = quelle, Groesse = new FileInfo(quelle).Length, Eltern = k };
                else
                {
                    if (!k.Kinder.TryGetValue(teile[i], out var o)) k.Kinder[teile[i]] = o = new Knoten { Name = teile[i], Eltern = k };
                    k = o;
                }
            }
        }
        // Splits without dropping empty parts and throws KeyNotFoundException when a boot image
        // path is not among the given files.
        Knoten Finden(string pfad) => pfad.Split('/', '\\').Aggregate(wurzel, (k, t) => k.Kinder[t]);
        var bilder = new List<(byte Plattform, Knoten Datei)>();
        // 0 and 0xEF are the El Torito platform IDs for BIOS and EFI; the BIOS image, when
        // present, always comes first and so becomes the default entry.
        if (biosBild != null) bilder.Add((0, Finden(biosBild)));
        if (efiBild != null) bilder.Add((0xEF, Finden(efiBild)));

        // Verzeichnisse je Namensraum in Pfadtabellen-Reihenfolge: Ebene, Eltern-Nummer, Name.
        var ordner = new List<Knoten>[2];
        for (int j = 0; j < 2; j++)
        {
            ordner[j] = [wurzel];
            // The list grows while it is walked, which gives breadth-first order. Each directory's
            // subdirectories are appended in identifier order and numbered i + 1, so the root is
            // number 1 and a parent always has a lower number than its children.
            for (int i = 0; i < ordner[j].Count; i++)
            {
                ordner[j][i].Nummer[j] = i + 1;
                ordner[j].AddRange(Sortiert(ordner[j][i], j).Where(k => k.Ordner));
            }
        }
        var zeit = DateTime.UtcNow;
        // Hier nur für die Längen; geschrieben werden die Tabellen unten mit den Lagen der Verzeichnisse.
        var pfadtabellen = new byte[2][];
        // At this point every Lage is still zero, but a table's length depends only on the
        // identifiers, so it is already final.
        for (int j = 0; j < 2; j++) pfadtabellen[j] = Pfadtabelle(ordner[j], j, false);

        // Aufteilung: 16 leere Blöcke, Deskriptoren, Katalog, Pfadtabellen (L und M je Namensraum), Verzeichnisse, Dateidaten.
        long lage = 16 + (bilder.Count > 0 ? 4 : 3);
        long katalog = bilder.Count > 0 ? lage++ : 0;
        var tabelle = new long[2, 2];
        for (int j = 0; j < 2; j++)
            for (int m = 0; m < 2; m++) { tabelle[j, m] = lage; lage += Bloecke(pfadtabellen[j].Length); }
        for (int j = 0; j < 2; j++)
            foreach (var o in ordner[j]) { o.Laenge[j] = Verzeichnis(null, 0, o, j, zeit); o.Lage[j] = lage; lage += o.Laenge[j] / Block; }
        long anfang = lage, gesamt = 0;
        // Data follows the ISO name space's directory order and sorted child order; the Joliet
        // records later point to the same blocks because both Lage entries are set alike.
        var daten = ordner[0].SelectMany(o => Sortiert(o, 0).Where(k => !k.Ordner)).ToList();
        foreach (var k in daten)
        {
            // ISO 9660 stores a file's size in a 32-bit field.
            if (k.Groesse > uint.MaxValue) throw new Exception($"Die Datei {k.Name} ist für ein ISO-Abbild zu groß (über 4 GB).");
            k.Lage[0] = k.Lage[1] = lage;
            // Every file starts on a fresh block. A 2049-byte file takes two blocks, and an empty
            // file takes none and shares its position with the next file.
            lage += Bloecke(k.Groesse);
            gesamt += k.Groesse;
        }

        // Holds every block before the first file data; the first 16 blocks stay zero.
        var kopf = new byte[anfang * Block];
        int s = 16;
        // Each call advances s, so the calls set the block order: primary, boot record, Joliet,
        // terminator. Deskriptor must run after the file loop because it writes the final lage as
        // the volume size.
        Deskriptor(0);
        if (bilder.Count > 0)
        {
            // El-Torito-Startdeskriptor mit der Lage des Katalogs
            Kopf(s * Block, 0);
            Ascii(kopf, s * Block + 7, "EL TORITO SPECIFICATION");
            // The boot record carries the catalog's block number, little endian, at offset 71.
            BinaryPrimitives.WriteUInt32LittleEndian(kopf.AsSpan(s++ * Block + 71), (uint)katalog);
        }
        Deskriptor(1);
        // Type 255 ends the descriptor set.
        Kopf(s * Block, 255);

        // Typ, Kennung und Version eines Deskriptors
        void Kopf(int o, byte typ)
        {
            kopf[o] = typ;
            Ascii(kopf, o + 1, "CD001");
            kopf[o + 6] = 1;
        }

        void Deskriptor(int j)
        {
            int o = s++ * Block;
            Kopf(o, (byte)(j + 1));
            // Offset and length pairs of the descriptor's text fields. Only the volume identifier
            // at offset 40 gets the name: upper-cased and reduced to A–Z, 0–9 and _ for ISO, and
            // unchanged for Joliet, where Text cuts it to 16 characters.
            foreach (var (f, l) in new[] { (8, 32), (40, 32), (190, 128), (318, 128), (446, 128), (574, 128), (702, 37), (739, 37), (776, 37) })
                Text(kopf, o + f, l, f != 40 ? "" : j == 1 ? name : new string(name.ToUpperInvariant().Select(DZeichen).ToArray()), j);
            // lage has already passed the last file here, so this is the total block count of the
            // image.
            Beide32(kopf, o + 80, lage);
            // Joliet: UCS-2 Stufe 3
            if (j == 1) Ascii(kopf, o + 88, "%/E");
            Beide16(kopf, o + 120, 1);
            Beide16(kopf, o + 124, 1);
            Beide16(kopf, o + 128, Block);
            Beide32(kopf, o + 132, pfadtabellen[j].Length);
            BinaryPrimitives.WriteUInt32LittleEndian(kopf.AsSpan(o + 140), (uint)tabelle[j, 0]);
            BinaryPrimitives.WriteUInt32BigEndian(kopf.AsSpan(o + 148), (uint)tabelle[j, 1]);
            // The root directory record sits inside the descriptor and uses the one-byte
            // identifier 0.
            Eintrag(kopf, o + 156, wurzel.Lage[j], wurzel.Laenge[j], true, [0], zeit);
            // Erstellt, geändert (UTC), Ablauf und Gültigkeit leer
            var datum = zeit.ToString("yyyyMMddHHmmss", CultureInfo.InvariantCulture) + "00\0";
            Ascii(kopf, o + 813, datum + datum + new string('0', 16) + "\0" + new string('0', 16));
            kopf[o + 881] = 1;
        }

        if (bilder.Count > 0)
        {
            // Katalog: Prüfeintrag, Standardeintrag für das erste Abbild, je weiteres ein Abschnittskopf mit Eintrag.
            int c = (int)katalog * Block;
            kopf[c] = 1;
            kopf[c + 1] = bilder[0].Plattform;
            kopf[c + 30] = 0x55;
            kopf[c + 31] = 0xAA;
            int summe = 0;
            // The 16 little-endian words of the entry are summed while the checksum field is still
            // zero, and the negation is stored, so the entry sums to zero modulo 65536. For
            // example, words summing to 0x1234 give 0xEDCC, and 0x1234 + 0xEDCC = 0x10000.
            for (int i = 0; i < 32; i += 2) summe += BinaryPrimitives.ReadUInt16LittleEndian(kopf.AsSpan(c + i));
            BinaryPrimitives.WriteUInt16LittleEndian(kopf.AsSpan(c + 28), (ushort)-summe);
            for (int i = 0; i < bilder.Count; i++)
            {
                // Image 0 is the default entry at byte 32. Each further image needs a 32-byte
                // section header followed by its entry, so image 1 has its header at 64 and its
                // entry at 96.
                int e = c + 32 + 64 * i;
                if (i > 0)
                {
                    // El Torito marks the final section header with 0x91 and the others with 0x90;
                    // each header here announces exactly one entry.
                    kopf[e - 32] = (byte)(i == bilder.Count - 1 ? 0x91 : 0x90);
                    kopf[e - 31] = bilder[i].Plattform;
                    kopf[e - 30] = 1;
                }
                // startfähig, ohne Emulation; geladen wird das ganze Abbild in 512-Byte-Sektoren
                kopf[e] = 0x88;
                // A 1,474,560-byte image gives (1,474,560 + 511) / 512 = 2880 sectors. The count
                // is capped at 0xFFFF, about 32 MiB.
                BinaryPrimitives.WriteUInt16LittleEndian(kopf.AsSpan(e + 6), (ushort)Math.Min((bilder[i].Datei.Groesse + 511) / 512, 0xFFFF));
                // The image's first block number; the ISO position is used, and it equals the
                // Joliet one.
                BinaryPrimitives.WriteUInt32LittleEndian(kopf.AsSpan(e + 8), (uint)bilder[i].Datei.Lage[0]);
            }
        }

        for (int j = 0; j < 2; j++)
        {
            // Second pass, now with the real directory positions; the lengths match the first
            // pass, so every table still fits its reserved blocks.
            Pfadtabelle(ordner[j], j, false).CopyTo(kopf, tabelle[j, 0] * Block);
            Pfadtabelle(ordner[j], j, true).CopyTo(kopf, tabelle[j, 1] * Block);
            // Writes each directory's records into its reserved blocks in the header array.
            foreach (var o in ordner[j]) Verzeichnis(kopf, (int)o.Lage[j] * Block, o, j, zeit);
        }

        using var ziel = new FileStream(datei, FileMode.Create, FileAccess.Write, FileShare.None, 1024 * 1024);
        // After the header, the stream jumps to each file's block. Bytes between the end of one
        // file and the next block are never written, so the file system fills them with zeros.
        ziel.Write(kopf);
        var puffer = new byte[4 * 1024 * 1024];
        long erledigt = 0;
        foreach (var k in daten)
        {
            using var quelle = new FileStream(k.Quelle!, FileMode.Open, FileAccess.Read, FileShare.Read, 1024 * 1024);
            ziel.Position = k.Lage[0] * Block;
            long rest = k.Groesse;
            int n;
            // Asks for at most rest bytes. A source that grew since its size was taken is cut at
            // that size, and one that shrank ends early and leaves its remaining blocks zero.
            while ((n = quelle.Read(puffer, 0, (int)Math.Min(puffer.Length, rest))) > 0)
            {
                // Cancellation is checked once per 4 MiB chunk; the partly written image stays on
                // disk.
                abbruch.ThrowIfCancellationRequested();
                ziel.Write(puffer, 0, n);
                rest -= n;
                erledigt += n;
                fortschritt(erledigt, gesamt);
            }
        }
        // Pads the last file's final block so the file length matches the block count in the
        // descriptors.
        ziel.SetLength(lage * Block);
    }

    /// <summary>
    /// Ceiling division: 2049 bytes give 2 blocks, and 0 bytes give 0.
    /// </summary>
    private static long Bloecke(long bytes) => (bytes + Block - 1) / Block;

    /// <summary>
    /// Sorts by the encoded identifier bytes, compared ordinally, so the directory records and path
    /// tables of a name space share one order. Joliet identifiers are big-endian UCS-2, so their
    /// byte order follows character code order.
    /// </summary>
    private static IEnumerable<Knoten> Sortiert(Knoten o, int j) =>
        o.Kinder.Values.OrderBy(k => Kennung(k, j), Comparer<byte[]>.Create((a, b) => a.AsSpan().SequenceCompareTo(b)));

    /// <summary>
    /// Only ASCII capitals and digits stay; dots, spaces and any other character become _. Callers
    /// upper-case the name first.
    /// </summary>
    private static char DZeichen(char c) => c is >= 'A' and <= 'Z' or >= '0' and <= '9' ? c : '_';

    /// <summary>Der Name im Namensraum: ISO 9660 Stufe 2 (Großbuchstaben, Ziffern, _; Dateien mit ;1) oder Joliet (UCS-2, bis 64 Zeichen).</summary>
    private static byte[] Kennung(Knoten k, int j)
    {
        // 64 UCS-2 characters are 128 bytes.
        if (j == 1) return Encoding.BigEndianUnicode.GetBytes(k.Name.Length > 64 ? k.Name[..64] : k.Name);
        var n = new string(k.Name.ToUpperInvariant().Select(DZeichen).ToArray());
        // Directory identifiers have up to 31 characters and no version suffix.
        if (k.Ordner) return Encoding.ASCII.GetBytes(n.Length > 31 ? n[..31] : n);
        // p is taken from the raw name. ToUpperInvariant keeps the length, so p also indexes n.
        // "readme.txt" becomes "README_TXT", p = 6, stem "README" and extension "TXT", which gives
        // "README.TXT;1".
        int p = k.Name.LastIndexOf('.');
        var (stamm, endung) = p < 0 ? (n, "") : (n[..p], n[(p + 1)..]);
        // Name und Endung zusammen höchstens 30 Zeichen
        stamm = stamm[..Math.Min(stamm.Length, Math.Max(0, 30 - endung.Length))];
        return Encoding.ASCII.GetBytes(stamm + "." + endung + ";1");
    }

    /// <summary>Die Einträge eines Verzeichnisses (., .., Kinder) ab <paramref name="o"/>; ohne Puffer nur die Größe in ganzen Blöcken.</summary>
    private static long Verzeichnis(byte[]? b, int o, Knoten d, int j, DateTime zeit)
    {
        // The root is its own parent, so its ".." entry points back to the root.
        var eltern = d.Eltern ?? d;
        var eintraege = new List<(long Lage, long Laenge, bool Ordner, byte[] Kennung)>
        {
            (d.Lage[j], d.Laenge[j], true, [0]),
            (eltern.Lage[j], eltern.Laenge[j], true, [1]),
        };
        eintraege.AddRange(Sortiert(d, j).Select(k => (k.Lage[j], k.Ordner ? k.Laenge[j] : k.Groesse, k.Ordner, Kennung(k, j))));
        int pos = 0;
        foreach (var (lage, laenge, ordner, kennung) in eintraege)
        {
            // Einträge reichen nicht über eine Blockgrenze.
            int l = Eintrag(null, 0, 0, 0, false, kennung, zeit);
            // At pos 2030, a 46-byte entry would end at 2076, past 2048. pos then jumps to 2048,
            // and the rest of the first block stays zero.
            if (pos % Block + l > Block) pos = (pos / Block + 1) * Block;
            if (b != null) Eintrag(b, o + pos, lage, laenge, ordner, kennung, zeit);
            pos += l;
        }
        // Both passes give the same size because record lengths depend only on the identifiers.
        return Bloecke(pos) * Block;
    }

    /// <summary>Ein Verzeichniseintrag; gibt seine Länge zurück.</summary>
    private static int Eintrag(byte[]? b, int o, long lage, long laenge, bool ordner, byte[] kennung, DateTime zeit)
    {
        // 33 fixed bytes plus the identifier plus a pad byte when the identifier length is even,
        // so every record has an even length. "README.TXT;1" (12 bytes) gives 46.
        int l = 33 + kennung.Length + (kennung.Length % 2 == 0 ? 1 : 0);
        if (b == null) return l;
        b[o] = (byte)l;
        Beide32(b, o + 2, lage);
        Beide32(b, o + 10, laenge);
        // Years since 1900. The GMT offset byte at 24 stays zero, which matches the UTC time
        // passed in.
        b[o + 18] = (byte)(zeit.Year - 1900);
        b[o + 19] = (byte)zeit.Month;
        b[o + 20] = (byte)zeit.Day;
        b[o + 21] = (byte)zeit.Hour;
        b[o + 22] = (byte)zeit.Minute;
        b[o + 23] = (byte)zeit.Second;
        // Flag 2 marks a directory.
        b[o + 25] = (byte)(ordner ? 2 : 0);
        Beide16(b, o + 28, 1);
        b[o + 32] = (byte)kennung.Length;
        kennung.CopyTo(b, o + 33);
        return l;
    }

    /// <summary>Eine Pfadtabelle, Zahlen little endian (L) oder big endian (M).</summary>
    private static byte[] Pfadtabelle(List<Knoten> ordner, int j, bool msb)
    {
        var t = new List<byte>();
        foreach (var o in ordner)
        {
            var kennung = o.Eltern == null ? new byte[] { 0 } : Kennung(o, j);
            // An 8-byte fixed part plus the identifier plus a pad byte when the length is odd:
            // "BOOT" and "EFI" both take 12 bytes.
            var r = new byte[8 + kennung.Length + kennung.Length % 2];
            r[0] = (byte)kennung.Length;
            if (msb) BinaryPrimitives.WriteUInt32BigEndian(r.AsSpan(2), (uint)o.Lage[j]);
            else BinaryPrimitives.WriteUInt32LittleEndian(r.AsSpan(2), (uint)o.Lage[j]);
            // The root has no parent and records its own number, 1.
            var eltern = (ushort)(o.Eltern ?? o).Nummer[j];
            if (msb) BinaryPrimitives.WriteUInt16BigEndian(r.AsSpan(6), eltern);
            else BinaryPrimitives.WriteUInt16LittleEndian(r.AsSpan(6), eltern);
            kennung.CopyTo(r, 8);
            t.AddRange(r);
        }
        return t.ToArray();
    }

    /// <summary>
    /// A both-byte-order field: the little-endian copy first, then the big-endian copy right after
    /// it.
    /// </summary>
    private static void Beide16(byte[] b, int o, int v)
    {
        BinaryPrimitives.WriteUInt16LittleEndian(b.AsSpan(o), (ushort)v);
        BinaryPrimitives.WriteUInt16BigEndian(b.AsSpan(o + 2), (ushort)v);
    }

    /// <summary>
    /// For example, 20 becomes 14 00 00 00 00 00 00 14.
    /// </summary>
    private static void Beide32(byte[] b, int o, long v)
    {
        BinaryPrimitives.WriteUInt32LittleEndian(b.AsSpan(o), (uint)v);
        BinaryPrimitives.WriteUInt32BigEndian(b.AsSpan(o + 4), (uint)v);
    }

    private static void Ascii(byte[] b, int o, string s) => Encoding.ASCII.GetBytes(s, 0, s.Length, b, o);

    /// <summary>Ein Textfeld eines Deskriptors, mit Leerzeichen aufgefüllt (Joliet: UCS-2 big endian).</summary>
    private static void Text(byte[] b, int o, int l, string s, int j)
    {
        // Joliet pads to l/2 characters, which encode to l bytes. For odd fields like 37 that is
        // 18 characters (36 bytes), and the last byte stays zero. Longer text is cut at l bytes.
        var t = j == 1 ? Encoding.BigEndianUnicode.GetBytes(s.PadRight(l / 2)) : Encoding.ASCII.GetBytes(s.PadRight(l));
        Array.Copy(t, 0, b, o, Math.Min(l, t.Length));
    }
}
