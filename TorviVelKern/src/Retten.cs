/*
 * Recovers deleted files from a partition on an Engine.IGeraet, where every offset is relative to
 * the partition start basis. Erkennen reads the boot sector and picks NTFS, FAT or exFAT. Suchen
 * then scans the file system's metadata and returns Fund entries graded "gut", "teilweise" or
 * "ueberschrieben". Holen writes selected finds under a target folder. For FAT and exFAT, Suchen
 * stores its finds in the shared letzte map, and Holen reads names and times back from it, so
 * Suchen must run first on the same partition. NTFS re-reads the record by number instead.
 */
using System.Buffers.Binary;
using System.Text;
using System.Text.Json.Nodes;

namespace TorviVel.Kern;

/// <summary>Dateien wiederherstellen. NTFS, FAT12, FAT16, FAT32 und exFAT.</summary>
public static partial class Retten
{
    /// <summary>
    /// Nr is the MFT record number on NTFS, but the partition-relative byte offset of the directory
    /// entry on FAT and exFAT. Holen passes it back to the matching reader. Zustand holds one of
    /// the three grade strings.
    /// </summary>
    public sealed record Fund(long Nr, string Name, string Pfad, long Groesse, DateTime Geaendert, string Zustand);
    /// <summary>
    /// Shared between calls and guarded by lock. Each FAT or exFAT search replaces its whole
    /// contents. NTFS searches leave it untouched, and the NTFS branch of Holen does not read it.
    /// </summary>
    static readonly Dictionary<long, Fund> letzte = new();

    private enum Art { Ntfs, Fat, ExFat, Unbekannt }

    /// <summary>
    /// ft is a Windows FILETIME in 100-ns ticks from 1601 UTC. Zero, negative or out-of-range
    /// values give DateTime.MinValue, which both branches of Holen treat as "no time to set".
    /// </summary>
    static DateTime Zeit(long ft)
    {
        try { return ft <= 0 ? DateTime.MinValue : DateTime.FromFileTimeUtc(ft).ToLocalTime(); }
        catch { return DateTime.MinValue; }
    }

    /// <summary>
    /// One NTFS data run: Vcn is the file-relative start cluster, Lcn the absolute cluster or -1
    /// for a sparse run, and Laenge the length in clusters.
    /// </summary>
    sealed class Lauf { public long Vcn, Lcn, Laenge; }
    /// <summary>
    /// Fields gathered from one MFT record by Parsen. Namensraum -1 means no file name attribute
    /// has been taken yet.
    /// </summary>
    sealed class Satz
    {
        public string Name = ""; public int Namensraum = -1;
        public long Eltern = -1, Groesse;
        public DateTime Geaendert;
        public bool InGebrauch, Ordner, Erweiterung, HatListe, HatDaten, Resident;
        public byte[]? Inhalt; public List<Lauf> Laeufe = new();
    }

    /// <summary>
    /// Decodes an NTFS mapping-pairs list. Each header byte gives the size of the length field (low
    /// nibble) and of the offset field (high nibble). The offset is a signed delta to the previous
    /// LCN. Decoding stops at a zero header, at malformed sizes, at the end of the span, or after
    /// 4096 runs. Example: bytes 21 10 00 20 give lb=1, ob=2, length 16 clusters and LCN 0x2000 =
    /// 8192, so the run is VCN 0, LCN 8192, 16 clusters. The next run starts at VCN 16.
    /// </summary>
    static List<Lauf> Laeufe(ReadOnlySpan<byte> d)
    {
        var l = new List<Lauf>(); long lcn = 0, vcn = 0;
        int p = 0;
        while (p < d.Length && d[p] != 0 && l.Count < 4096)
        {
            int lb = d[p] & 0xF, ob = d[p] >> 4; p++;
            if (lb == 0 || lb > 8 || ob > 8 || p + lb + ob > d.Length) break;
            long len = 0; for (int i = 0; i < lb; i++) len |= (long)d[p + i] << (8 * i);
            p += lb;
            // An offset field of zero bytes marks a sparse run. lcn stays unchanged, so the next
            // delta is still taken from the last real run.
            if (ob == 0) l.Add(new Lauf { Vcn = vcn, Lcn = -1, Laenge = len });   // dünn
            else
            {
                long off = 0; for (int i = 0; i < ob; i++) off |= (long)d[p + i] << (8 * i);
                // Sign extension of the offset. With ob=1 and byte 0xF0 the delta is -16, so the
                // run starts 16 clusters before the previous one.
                if ((d[p + ob - 1] & 0x80) != 0) off |= -1L << (8 * ob);
                p += ob; lcn += off;
                l.Add(new Lauf { Vcn = vcn, Lcn = lcn, Laenge = len });
            }
            vcn += len;
        }
        return l;
    }

    // ------------------------------------------------------------------ 1. Nachsehen

    sealed class Ntfs
    {
        /// <summary>
        /// Basis is the partition start on the device. Every offset given to Lies is added to it.
        /// </summary>
        public readonly Engine.IGeraet G; public readonly long Basis;
        /// <summary>
        /// Bps is bytes per sector, Cluster is bytes per cluster and Satzgroesse is bytes per MFT
        /// record.
        /// </summary>
        public int Bps, Cluster, Satzgroesse;
        public long Cluster0Mft;
        /// <summary>
        /// Number of MFT records, taken from the $MFT data size divided by the record size. A
        /// partial record at the end is dropped.
        /// </summary>
        public long Saetze;
        public List<Lauf> Mft = new();

        /// <summary>
        /// Validates the boot sector, then parses MFT record 0 to learn the run list of the MFT
        /// itself. SatzLage depends on that list. Any inconsistency throws an exception with a
        /// German message.
        /// </summary>
        public Ntfs(Engine.IGeraet g, long basis)
        {
            G = g; Basis = basis;
            var boot = Lies(0, g.Sektor);
            if (Encoding.ASCII.GetString(boot, 3, 8) != "NTFS    ")
                throw new Exception("Auf dieser Partition ist kein NTFS. Dateien retten geht zurzeit nur bei NTFS.");
            Bps = BinaryPrimitives.ReadUInt16LittleEndian(boot.AsSpan(11));
            // Byte 13 is sectors per cluster, so for example 512 × 8 gives 4096-byte clusters.
            Cluster = Bps * boot[13];
            if (Bps is not (512 or 1024 or 2048 or 4096) || Cluster <= 0) throw new Exception("Der NTFS-Startsektor ist beschädigt.");
            Cluster0Mft = BinaryPrimitives.ReadInt64LittleEndian(boot.AsSpan(48));
            sbyte k = (sbyte)boot[64];
            // Byte 64 is signed. A positive value counts clusters per record; a negative k means
            // 2^-k bytes. Example: 0xF6 is -10, giving 1024 bytes.
            Satzgroesse = k > 0 ? k * Cluster : 1 << -k;
            if (Satzgroesse is < 512 or > 65536) throw new Exception("Der NTFS-Startsektor ist beschädigt.");

            // Satz 0 liefert die Lage der MFT selbst
            var mftSatz = Parsen(LiesAusgerichtet(Cluster0Mft * Cluster, Satzgroesse), 0)
                     ?? throw new Exception("Die MFT ist beschädigt.");
            if (!mftSatz.HatDaten || mftSatz.Resident) throw new Exception("Die MFT ist beschädigt.");
            Mft = mftSatz.Laeufe; Saetze = mftSatz.Groesse / Satzgroesse;
        }

        public byte[] Lies(long o, int n) { var b = new byte[n]; G.Lesen(Basis + o, b); return b; }

        /// <summary>Wie <see cref="Lies"/>, nur am Sektorgitter ausgerichtet und danach zurecht geschnitten.</summary>
        public byte[] LiesAusgerichtet(long o, int n)
        {
            int s = G.Sektor;
            // Rounds the range out to whole sectors, then cuts the wanted bytes out. Example:
            // o=1536, n=1024, s=4096 gives a=0 and e=4096. One sector is read and bytes 1536 to
            // 2559 are returned.
            long a = o / s * s, e = (o + n + s - 1) / s * s;
            return Lies(a, (int)(e - a)).AsSpan((int)(o - a), n).ToArray();
        }

        /// <summary>Der Plattenplatz eines MFT-Satzes. Satze liegen nicht immer am Anfang ihres Clusters.</summary>
        public long SatzLage(long nr)
        {
            // Maps a record number to a disk offset through the MFT runs. Example: Satzgroesse
            // 1024 and Cluster 4096 put record 10 at byte 10240 into the MFT. In a run with VCN 0
            // and LCN 786432 that is 786432 × 4096 + 10240. A position outside every run, or in a
            // sparse run, gives -1.
            long off = nr * Satzgroesse;
            foreach (var l in Mft)
            {
                long va = l.Vcn * Cluster, ve = (l.Vcn + l.Laenge) * Cluster;
                if (off >= va && off < ve) return l.Lcn < 0 ? -1 : l.Lcn * Cluster + (off - va);
            }
            return -1;
        }

        /// <summary>Fixups, Namen, Daten, Attributliste.</summary>
        public Satz? Parsen(byte[] r, long nr)
        {
            // Returns null for buffers that are too short or lack the FILE signature. Callers skip
            // such records.
            if (r.Length < 48 || Encoding.ASCII.GetString(r, 0, 4) != "FILE") return null;
            // Offset and entry count of the update sequence array, which the fixup loop below
            // uses.
            int ao = BinaryPrimitives.ReadUInt16LittleEndian(r.AsSpan(4));
            int fixupAnzahl = BinaryPrimitives.ReadUInt16LittleEndian(r.AsSpan(6));
            // fixupAnzahl counts the sequence number itself plus one entry per stride, so fewer than 2
            // leaves nothing to check.
            if (ao + fixupAnzahl * 2 > r.Length || fixupAnzahl < 2) return null;
            // Fixups prüfen und zurückschreiben; passt einer nicht, ist der Satz unbrauchbar
            ushort usn = BinaryPrimitives.ReadUInt16LittleEndian(r.AsSpan(ao));
            for (int i = 1; i < fixupAnzahl; i++)
            {
                // The last two bytes of every 512-byte stride must equal the update sequence
                // number. The real bytes from the array at ao are then written back. For a
                // 1024-byte record with fixupAnzahl = 3, positions 510 and 1022 are checked and restored.
                int end = i * 512 - 2;
                // Stops instead of reading past a buffer that is shorter than the fixup count
                // suggests.
                if (end + 2 > r.Length) break;
                if (BinaryPrimitives.ReadUInt16LittleEndian(r.AsSpan(end)) != usn) return null;
                // Restores the bytes in place, so the caller's buffer r is changed.
                r[end] = r[ao + i * 2]; r[end + 1] = r[ao + i * 2 + 1];
            }
            // Flag bit 0 marks a record in use and bit 1 a directory.
            ushort fl = BinaryPrimitives.ReadUInt16LittleEndian(r.AsSpan(22));
            var s = new Satz
            {
                InGebrauch = (fl & 1) != 0, Ordner = (fl & 2) != 0,
                Erweiterung = BinaryPrimitives.ReadUInt64LittleEndian(r.AsSpan(32)) != 0,
            };
            // Attributes start at the offset stored at 20 and are walked one by one. At most 64
            // are read. The walk stops at the 0xFFFFFFFF end marker or at a length that is too
            // small or runs past the record.
            int off = BinaryPrimitives.ReadUInt16LittleEndian(r.AsSpan(20));
            for (int g = 0; g < 64 && off + 16 <= r.Length; g++)
            {
                uint typ = BinaryPrimitives.ReadUInt32LittleEndian(r.AsSpan(off));
                if (typ == 0xFFFFFFFF) break;
                int len = (int)BinaryPrimitives.ReadUInt32LittleEndian(r.AsSpan(off + 4));
                if (len < 16 || off + len > r.Length) break;
                // Byte 8 is the non-resident flag, where 0 means resident. nl is the attribute
                // name length, used below to take only the unnamed $DATA stream.
                bool res = r[off + 8] == 0;
                byte nl = r[off + 9];
                var at = r.AsSpan(off, len);

                switch (typ)
                {
                    case 0x10 when res:     // Standardinformation → Änderungszeit
                        // The first eight bytes of standard information hold the creation time;
                        // the next eight, at content offset 8, hold the modification time.
                        var inhS = Inhalt(r, off, at); if (inhS.Length >= 16) s.Geaendert = Zeit(BinaryPrimitives.ReadInt64LittleEndian(inhS[8..]));
                        break;
                    case 0x20:              // Attributliste
                        s.HatListe = true;
                        break;
                    case 0x30 when res:     // Dateiname; einen DOS-Namen ersetzt ein anderer
                        var inh = Inhalt(r, off, at);
                        if (inh.Length < 66) break;
                        int namensLaenge = inh[64], namensraum = inh[65];
                        if (66 + namensLaenge * 2 > inh.Length) break;
                        // The first name found is kept. A later one replaces it only when the kept
                        // name is in namespace 2, the DOS short name, and the new one is not.
                        // Example: a DOS "REPORT~1.DOC" followed by a Win32 "report final.doc"
                        // ends with the long name.
                        if (s.Namensraum < 0 || (s.Namensraum == 2 && namensraum != 2))
                        {
                            s.Namensraum = namensraum;
                            s.Name = Encoding.Unicode.GetString(inh.Slice(66, namensLaenge * 2));
                            // Only the low 48 bits of the parent reference are kept, which is the
                            // record number. The 16-bit sequence number is dropped.
                            s.Eltern = (long)BinaryPrimitives.ReadUInt64LittleEndian(inh) & 0xFFFFFFFFFFFF;
                        }
                        break;
                    case 0x80 when nl == 0:   // $DATA. Ohne Namen
                        s.HatDaten = true;
                        if (res)
                        {
                            s.Resident = true;
                            s.Inhalt = Inhalt(r, off, at).ToArray();
                            s.Groesse = s.Inhalt.Length;
                        }
                        else if (BinaryPrimitives.ReadInt64LittleEndian(at[16..]) == 0)   // erstes Stück (VCN 0)
                        {
                            s.Groesse = BinaryPrimitives.ReadInt64LittleEndian(at[48..]);
                            int ro = BinaryPrimitives.ReadUInt16LittleEndian(at[32..]);
                            s.Laeufe = Laeufe(at[ro..]);
                        }
                        break;
                }
                off += len;
            }
            return s;
        }

        /// <summary>Die Nutzlast eines residenten Attributs. Abgeschnittene Sätze kommen vor.</summary>
        static ReadOnlySpan<byte> Inhalt(byte[] r, int off, Span<byte> at)
        {
            // Content length is at offset 16 and content offset at 20. A truncated attribute
            // yields an empty span instead of throwing.
            int n = (int)BinaryPrimitives.ReadUInt32LittleEndian(at[16..]);
            int io = BinaryPrimitives.ReadUInt16LittleEndian(at[20..]);
            return io + n <= at.Length ? at.Slice(io, n) : ReadOnlySpan<byte>.Empty;
        }
    }

    /// <summary>Die Daten eines Satzes Lauf für Lauf lesen, höchstens <paramref name="max"/> Bytes.</summary>
    static byte[] DatenLesen(Ntfs f, Satz s, long max)
    {
        // Resident data is returned as stored. Otherwise runs are concatenated up to max bytes,
        // with sparse runs as zeros. Example: max 10000, clusters of 4096, runs of 2 and 3
        // clusters: the first run gives 8192 bytes and the second min(12288, 1808) = 1808.
        if (s.Resident) return s.Inhalt ?? Array.Empty<byte>();
        var ms = new MemoryStream();
        foreach (var l in s.Laeufe)
        {
            int n = (int)Math.Min(l.Laenge * f.Cluster, max - ms.Length);
            if (n <= 0) break;
            ms.Write(l.Lcn < 0 ? new byte[n] : f.LiesAusgerichtet(l.Lcn * f.Cluster, n));
        }
        return ms.ToArray();
    }

    /// <summary>
    /// FAT and exFAT are delegated and their finds cached in letzte. For NTFS, one pass over all
    /// records collects folder names and deleted-file candidates (at most grenze). $Bitmap is read
    /// next. Each candidate is then graded and given a path. Progress is reported as ("mft", done,
    /// total).
    /// </summary>
    public static List<Fund> Suchen(Engine.IGeraet g, long basis, Engine.Melder melden, CancellationToken abbruch, int grenze = 200_000)
    {
        var art = Erkennen(g, basis);
        if (art is Art.Fat or Art.ExFat)
        {
            var f = art == Art.Fat ? FatSuchen(g, basis, melden, abbruch, grenze) : ExfatSuchen(g, basis, melden, abbruch, grenze);
            lock (letzte) { letzte.Clear(); foreach (var x in f) letzte[x.Nr] = x; }
            return f;
        }
        if (art != Art.Ntfs) throw new Exception("Auf dieser Partition ist kein NTFS, FAT oder exFAT. Dateien retten geht bei diesen Dateisystemen.");
        var f2 = new Ntfs(g, basis);

        // Ordnernamen aus den Ordnersätzen
        var ordner = new Dictionary<long, (string Name, long Eltern)>();
        // Builds a path by following parent links up to 64 levels until record 5, the root. A
        // parent never seen as a folder adds "?" and stops the walk. Example: parent 40 "Bilder"
        // whose parent is 30 "Urlaub" under the root gives "Urlaub\Bilder". The path is built only
        // after the full pass, so folders stored later in the MFT are already known.
        string Pfad(long eltern)
        {
            var teile = new List<string>();
            for (int t = 0; t < 64 && eltern != 5; t++)        // 5 ist die Wurzel
            {
                if (!ordner.TryGetValue(eltern, out var o)) { teile.Add("?"); break; }
                teile.Add(o.Name); eltern = o.Eltern;
            }
            teile.Reverse();
            return string.Join("\\", teile);
        }

        var kandidaten = new List<(long Nr, Satz S)>();
        // Records per batch of about 4 MiB. 1024-byte records give 4096 per batch.
        int chunk = Math.Max(1, 4 * 1024 * 1024 / f2.Satzgroesse);
        for (long nr = 0; nr < f2.Saetze; nr += chunk)            // ein Durchlauf durch alle Sätze genügt
        {
            abbruch.ThrowIfCancellationRequested();
            int n = (int)Math.Min(chunk, f2.Saetze - nr);
            long erst = f2.SatzLage(nr);
            // The batch is read in one piece only if the last record lies exactly where a
            // contiguous layout from the first would put it. Otherwise each record is located and
            // read on its own.
            var datei = erst >= 0 && f2.SatzLage(nr + n - 1) == erst + (long)(n - 1) * f2.Satzgroesse
                ? f2.LiesAusgerichtet(erst, n * f2.Satzgroesse) : null;
            for (int i = 0; i < n; i++)
            {
                byte[] roh;
                if (datei != null) roh = datei.AsSpan(i * f2.Satzgroesse, f2.Satzgroesse).ToArray();
                else
                {
                    long lage = f2.SatzLage(nr + i);
                    if (lage < 0) continue;
                    roh = f2.LiesAusgerichtet(lage, f2.Satzgroesse);
                }
                var s = f2.Parsen(roh, nr + i);
                // Skips unreadable records, extension records and records without a file name
                // attribute.
                if (s == null || s.Erweiterung || s.Name == "") continue;
                // Folders are remembered even when deleted, so deleted files in them still get a
                // path. A folder never becomes a candidate.
                if (s.Ordner) { ordner[nr + i] = (s.Name, s.Eltern); continue; }
                // Only records no longer in use that have an unnamed $DATA attribute become
                // candidates. Once grenze is reached, folders are still collected but no more
                // files are added.
                if (s.InGebrauch || !s.HatDaten || kandidaten.Count >= grenze) continue;
                kandidaten.Add((nr + i, s));
            }
            melden("mft", Math.Min(nr + n, f2.Saetze), f2.Saetze);
        }

        // Die Belegungskarte ($Bitmap, Satz 6) zeigt, welche Cluster inzwischen wieder belegt sind.
        byte[]? karte = null;
        try
        {
            // Record 6 is $Bitmap. Maps of 512 MiB or more are not loaded, and any failure leaves
            // karte null.
            long l = f2.SatzLage(6);
            var s = l < 0 ? null : f2.Parsen(f2.LiesAusgerichtet(l, f2.Satzgroesse), 6);
            if (s != null && s.HatDaten && !s.Resident && s.Groesse < 512L << 20)
                karte = DatenLesen(f2, s, s.Groesse);
        }
        catch { karte = null; }   // ohne Karte bleibt es bei "gut" oder "teilweise"

        var funde = new List<Fund>();
        foreach (var (nr, s) in kandidaten)
        {
            // Resident data counts as intact. A file with an attribute list, or with a size but no
            // runs, counts as "teilweise". Otherwise, if the bitmap loaded, any run that reaches a
            // cluster now in use marks the file "ueberschrieben".
            string zust = "gut";
            if (s.Resident) zust = "gut";                     // Daten stehen in der MFT selbst
            else if (s.HatListe || (s.Laeufe.Count == 0 && s.Groesse > 0))
                zust = "teilweise";                          // nicht alle Datenläufe bekannt
            else if (karte != null)
                foreach (var l in s.Laeufe)
                    if (l.Lcn >= 0)
                    {
                        bool bel = false;
                        // Checks at most the first 2^20 clusters of each run. Cluster c is bit c%8
                        // of byte c/8, so cluster 1000 is bit 0 of byte 125. Clusters beyond the
                        // map count as free.
                        for (long c = l.Lcn; c < l.Lcn + Math.Min(l.Laenge, 1 << 20) && !bel; c++)
                            bel = c / 8 < karte.Length && (karte[c / 8] & (1 << (int)(c % 8))) != 0;
                        if (bel) { zust = "ueberschrieben"; break; }
                    }
            funde.Add(new Fund(nr, s.Name, Pfad(s.Eltern), s.Groesse, s.Geaendert, zust));
        }
        return funde;
    }

    // ------------------------------------------------------------------ 2. Holen

    /// <summary>Einen Namen als Windows-Datei- oder Ordnernamen tauglich machen.</summary>
    static string Sauber(string n)
    {
        var s = new StringBuilder();
        foreach (char z in n) s.Append(Path.GetInvalidFileNameChars().Contains(z) || z < ' ' ? '_' : z);
        var r = s.ToString().Trim().TrimEnd('.');
        return r is "" or "." or ".." ? "_" : r;
    }

    /// <summary>Die von <see cref="Suchen"/> gefundenen Dateien in <paramref name="ziel"/> ablegen. Gibt es eine Datei schon, bekommt die neue eine Nummer angehängt.</summary>
    public static JsonObject Holen(Engine.IGeraet g, long basis, IReadOnlyList<long> nummern,
        IReadOnlyDictionary<long, string> pfade, string ziel, Engine.Melder melden, CancellationToken abbruch)
    {
        var art = Erkennen(g, basis);
        if (art is Art.Fat or Art.ExFat)
        {
            Directory.CreateDirectory(ziel);
            int gut = 0; var fehler = new JsonArray(); long bytes = 0;
            for (int i = 0; i < nummern.Count; i++)
            {
                abbruch.ThrowIfCancellationRequested();
                long nr = nummern[i];
                try
                {
                    // Name, path and time come from the cached find. Without a prior Suchen for
                    // this partition the name falls back to "Datei-{nr}" and the path to pfade or
                    // empty.
                    Fund? fu; lock (letzte) letzte.TryGetValue(nr, out fu);
                    string pfad = pfade.TryGetValue(nr, out var p) ? p : fu?.Pfad ?? "";
                    // The backslash-separated path is split, each part is passed through Sauber,
                    // and the parts are joined under ziel.
                    string zweig = Path.Combine(new[] { ziel }.Concat(pfad.Split('\\', StringSplitOptions.RemoveEmptyEntries).Select(Sauber)).ToArray());
                    Directory.CreateDirectory(zweig);
                    string name = Sauber(fu?.Name ?? $"Datei-{nr}")!;
                    string ziel2 = Path.Combine(zweig, name);
                    // Appends a counter until the name is free. "a.txt" becomes "a (2).txt", then
                    // "a (3).txt".
                    for (int b = 2; File.Exists(ziel2); b++) ziel2 = Path.Combine(zweig, Path.GetFileNameWithoutExtension(name) + $" ({b})" + Path.GetExtension(name));
                    long g0;
                    // CreateNew makes a file that appears after the existence check fail, and that
                    // failure is recorded for this number.
                    using (var aus = new FileStream(ziel2, FileMode.CreateNew, FileAccess.Write))
                    {
                        if (art == Art.Fat) FatHolen(g, basis, nr, aus, out g0);
                        else ExfatHolen(g, basis, nr, aus, out g0);
                    }
                    // Failures to set the timestamp are ignored; the file still counts as
                    // recovered.
                    if (fu != null && fu.Geaendert > DateTime.MinValue) try { File.SetLastWriteTime(ziel2, fu.Geaendert); } catch { }
                    gut++; bytes += g0;
                }
                catch (Exception ex) { fehler.Add($"{nr}: {ex.Message}"); }
                melden("retten", i + 1, nummern.Count);
            }
            return new JsonObject { ["dateien"] = gut, ["bytes"] = bytes, ["fehler"] = fehler, ["fehlerAnzahl"] = fehler.Count, ["ziel"] = ziel };
        }
        var f = new Ntfs(g, basis);
        Directory.CreateDirectory(ziel);
        int gutZ = 0; var fehlerZ = new JsonArray(); long bytesZ = 0;
        for (int i = 0; i < nummern.Count; i++)
        {
            abbruch.ThrowIfCancellationRequested();
            long nr = nummern[i];
            try
            {
                // The record is read and parsed again at this point, so the checks below use the
                // current disk state, not the state seen by Suchen.
                long lage = f.SatzLage(nr);
                var s = lage < 0 ? null : f.Parsen(f.LiesAusgerichtet(lage, f.Satzgroesse), nr);
                if (s == null || !s.HatDaten || s.Name == "") throw new Exception("Der Eintrag in der MFT ist nicht mehr lesbar.");
                // A record back in use means its slot now belongs to another file. Writing its
                // data would give the wrong file.
                if (s.InGebrauch) throw new Exception("Der Platz in der MFT wurde inzwischen neu vergeben.");
                string pfad = pfade.TryGetValue(nr, out var p) ? p : "";

                string zweig = Path.Combine(new[] { ziel }.Concat(pfad.Split('\\', StringSplitOptions.RemoveEmptyEntries)
                    .Select(x => x == "?" ? "Unbekannter Ordner" : Sauber(x)!)).ToArray());
                Directory.CreateDirectory(zweig);
                string name = Sauber(s.Name)!;
                string zieldatei = Path.Combine(zweig, name);
                for (int b = 2; File.Exists(zieldatei); b++)
                    zieldatei = Path.Combine(zweig, Path.GetFileNameWithoutExtension(name) + $" ({b})" + Path.GetExtension(name));

                using (var aus = new FileStream(zieldatei, FileMode.CreateNew, FileAccess.Write))
                {
                    if (s.Resident)
                        aus.Write(s.Inhalt);
                    else
                    {
                        // Reads at most 256 clusters at a time, clipped to the bytes still owed.
                        // Example: 4096-byte clusters, a 300-cluster run and size 1000000: the
                        // first piece is min(1048576, 1000000), after which rest is 0 and the
                        // loops end.
                        long rest = s.Groesse;
                        foreach (var l in s.Laeufe)
                            for (long x = 0; x < l.Laenge && rest > 0; x += 256)
                            {
                                int n = (int)Math.Min(Math.Min(256L, l.Laenge - x) * f.Cluster, rest);
                                byte[] st = l.Lcn < 0 ? new byte[n] : f.LiesAusgerichtet((l.Lcn + x) * f.Cluster, n);
                                aus.Write(st);   // dünne Bereiche kommen als Nullen
                                rest -= n;
                            }
                        // Pads with zeros so the output file length always equals the recorded
                        // size.
                        if (rest > 0) aus.Write(new byte[rest]);  // von den Läufen nicht abgedeckter Rest
                    }
                }
                if (s.Geaendert > DateTime.MinValue) try { File.SetLastWriteTime(zieldatei, s.Geaendert); } catch { }
                gutZ++; bytesZ += s.Groesse;
            }
            catch (Exception ex) { fehlerZ.Add($"{nr}: {ex.Message}"); }
            melden("retten", i + 1, nummern.Count);
        }
        return new JsonObject { ["dateien"] = gutZ, ["bytes"] = bytesZ, ["fehler"] = fehlerZ, ["fehlerAnzahl"] = fehlerZ.Count, ["ziel"] = ziel };
    }

    // ------------------------------------------------------------------ FAT und exFAT

    static Art Erkennen(Engine.IGeraet g, long basis)
    {
        // Reads one sector at the partition start. The OEM name at offset 3 identifies NTFS and
        // exFAT; FAT is recognised by the field checks below.
        var b = new byte[g.Sektor];
        g.Lesen(basis, b);
        string oem = Encoding.ASCII.GetString(b, 3, 8);
        if (oem == "NTFS    ") return Art.Ntfs;
        if (oem == "EXFAT   ") return Art.ExFat;
        ushort bps = BinaryPrimitives.ReadUInt16LittleEndian(b.AsSpan(11));
        byte spc = b[13];
        ushort reserviert = BinaryPrimitives.ReadUInt16LittleEndian(b.AsSpan(14));
        bool ende = b[510] == 0x55 && b[511] == 0xAA && b[0] is 0xEB or 0xE9;
        // FAT: Startsignatur und Sprungbefehl, übliche Sektorgröße, Cluster als Zweierpotenz, reservierte Sektoren, ein oder zwei FATs, Medienbyte.
        if (ende && bps is 512 or 1024 or 2048 or 4096 && spc != 0 && (spc & (spc - 1)) == 0 && reserviert > 0
            && b[16] is 1 or 2 && b[21] >= 0xF0)
            return Art.Fat;
        return Art.Unbekannt;
    }

    /// <summary>Zeit und Datum eines Verzeichniseintrags im DOS-Format.</summary>
    static DateTime DosZeit(ushort d, ushort t)
    {
        // DOS date packs year-1980 in bits 9–15, month in 5–8 and day in 0–4. Time packs hours in
        // 11–15, minutes in 5–10 and seconds/2 in 0–4. Month and day 0 become 1, seconds are
        // capped at 59, and any remaining invalid value gives MinValue.
        try { return new DateTime(1980 + (d >> 9), Math.Max(1, (d >> 5) & 0xF), Math.Max(1, d & 0x1F), t >> 11, (t >> 5) & 0x3F, Math.Min(59, (t & 0x1F) * 2)); }
        catch { return DateTime.MinValue; }
    }

    /// <summary>
    /// Read cache for FAT and exFAT, keyed by 1-MiB block index. When more than 64 blocks are
    /// cached, the whole cache is dropped. Block parts past the end of the device stay zero.
    /// </summary>
    sealed class Leser
    {
        public readonly Engine.IGeraet G; public readonly long Basis;
        readonly Dictionary<long, byte[]> puffer = new();
        public Leser(Engine.IGeraet g, long basis) { G = g; Basis = basis; }
        /// <summary>Wie G.Lesen, nur über 1-MiB-Blöcke gepuffert. FAT-Zugriffe liegen eng beisammen.</summary>
        public byte[] Lies(long o, int n)
        {
            var buf = new byte[n];
            for (int got = 0; got < n;)
            {
                // k is the block index and c the offset inside it. Example: o=0x180000 gives k=1
                // and c=0x80000.
                long k = (o + got) >> 20, c = (o + got) & ((1 << 20) - 1);
                if (!puffer.TryGetValue(k, out var d))
                {
                    if (puffer.Count > 64) puffer.Clear();
                    d = new byte[1 << 20];
                    // Bytes of this block that lie on the device, clamped to 0 to 1 MiB and
                    // rounded down to whole sectors.
                    int vorhanden = (int)Math.Min(d.Length, Math.Max(0, G.Groesse - Basis - (k << 20)));
                    vorhanden -= vorhanden % G.Sektor;
                    if (vorhanden > 0) G.Lesen(Basis + (k << 20), d.AsSpan(0, vorhanden));
                    puffer[k] = d;
                }
                // Copies at most up to the block end, so a read crossing a block boundary takes
                // two rounds.
                int m = (int)Math.Min(n - got, (1 << 20) - c);
                Array.Copy(d, c, buf, got, m); got += m;
            }
            return buf;
        }
    }

    /// <summary>
    /// Boot sector parameters and derived layout for FAT12/16/32, all in sectors unless named
    /// otherwise. CB is bytes per cluster.
    /// </summary>
    sealed class Fat
    {
        public readonly Leser L;
        public int Bps, Spc, Typ;
        public long Res, NFat, RootEnt, FatSz, TotSec, RootSec, FirstData, ClCount, CB;
        public uint RootClus;
        public Fat(Leser l)
        {
            L = l; var b = l.Lies(0, 512);
            Bps = BinaryPrimitives.ReadUInt16LittleEndian(b.AsSpan(11)); Spc = b[13];
            Res = BinaryPrimitives.ReadUInt16LittleEndian(b.AsSpan(14)); NFat = b[16];
            RootEnt = BinaryPrimitives.ReadUInt16LittleEndian(b.AsSpan(17));
            TotSec = BinaryPrimitives.ReadUInt16LittleEndian(b.AsSpan(19));
            if (TotSec == 0) TotSec = BinaryPrimitives.ReadUInt32LittleEndian(b.AsSpan(32));
            FatSz = BinaryPrimitives.ReadUInt16LittleEndian(b.AsSpan(22));
            if (FatSz == 0) FatSz = BinaryPrimitives.ReadUInt32LittleEndian(b.AsSpan(36));  // FAT32
            if (Bps == 0 || Spc == 0 || FatSz == 0) throw new Exception("Der FAT-Startsektor ist beschädigt.");
            // Sectors of the fixed root directory. 512 entries × 32 bytes = 16384 bytes = 32
            // sectors of 512. FAT32 has 0 entries, so 0 sectors.
            long rdS = (RootEnt * 32 + Bps - 1) / Bps;
            // The root area follows the reserved sectors and all FAT copies, and the data area
            // follows the root area.
            RootSec = Res + NFat * FatSz; FirstData = RootSec + rdS;
            ClCount = (TotSec - FirstData) / Spc;
            CB = (long)Bps * Spc;
            // The FAT width is chosen from the cluster count alone: below 4085 is FAT12, below
            // 65525 is FAT16, otherwise FAT32.
            Typ = ClCount < 4085 ? 12 : ClCount < 65525 ? 16 : 32;
            RootClus = Typ == 32 ? BinaryPrimitives.ReadUInt32LittleEndian(b.AsSpan(44)) : 0;
        }
        public uint Eintrag(long c)
        {
            // Reads only the first FAT copy. FAT32 entries keep their low 28 bits.
            long o = Res * Bps;
            if (Typ == 32) return BinaryPrimitives.ReadUInt32LittleEndian(L.Lies(o + c * 4, 4)) & 0x0FFFFFFF;
            if (Typ == 16) return BinaryPrimitives.ReadUInt16LittleEndian(L.Lies(o + c * 2, 2));
            // FAT12: 12 Bit, zwei Einträge liegen auf 3 Byte
            ushort v = BinaryPrimitives.ReadUInt16LittleEndian(L.Lies(o + c * 3 / 2, 2));
            return (c & 1) == 0 ? (uint)(v & 0xFFF) : (uint)(v >> 4);
        }
        public bool Ende(uint v) => Typ switch { 12 => v >= 0xFF8, 16 => v >= 0xFFF8, _ => v >= 0x0FFFFFF8 };
        /// <summary>
        /// Cluster 2 is the first data cluster, hence c-2.
        /// </summary>
        public long Lage(long c) => (FirstData + (c - 2) * Spc) * Bps;
        /// <summary>Die Clusterkette ab <paramref name="c"/>, ohne Schleifen und höchstens <paramref name="max"/> Cluster.</summary>
        public List<long> Kette(long c, long max = 1 << 16)
        {
            // Follows the chain until a value below 2 (free or reserved), an end mark, a cluster
            // out of range, a repeat, or max clusters.
            var k = new List<long>(); var vis = new HashSet<long>();
            while (c >= 2 && c < ClCount + 2 && k.Count < max && vis.Add(c))
            {
                k.Add(c);
                uint n = Eintrag(c);
                if (n < 2 || Ende(n)) break;
                c = n;
            }
            return k;
        }
    }

    /// <summary>
    /// Reads whole clusters until at least max bytes are gathered, so the result can exceed max by
    /// up to one cluster less a byte.
    /// </summary>
    static byte[] Lesen(Fat f, List<long> kette, int max)
    {
        var ms = new MemoryStream();
        foreach (var c in kette)
        {
            if (ms.Length >= max) break;
            ms.Write(f.L.Lies(f.Lage(c), (int)f.CB));
        }
        return ms.ToArray();
    }

    /// <summary>FAT12, FAT16 und FAT32.</summary>
    static List<Fund> FatSuchen(Engine.IGeraet g, long basis, Engine.Melder melden, CancellationToken abbruch, int grenze)
    {
        var f = new Fat(new Leser(g, basis));
        var funde = new List<Fund>();
        var besucht = new HashSet<long>();
        long ordnerZahl = 0;

        // lagen are the disk offsets of the folder's clusters in order, used to turn a buffer
        // offset into an entry position. imGeloeschten marks a deleted folder, for which only one
        // cluster was read.
        void Durchsuchen(List<long> lagen, byte[] d, string pfad, int tiefe, bool imGeloeschten)
        {
            abbruch.ThrowIfCancellationRequested();
            if (tiefe > 40) return;
            // The total is sent as 0 because the number of folders is not known in advance.
            melden("ordner", ++ordnerZahl, 0);
            // Long-name pieces seen before the next short entry, each with the checksum stored at
            // byte 13.
            var lfn = new List<(byte Nr, string T)>();
            for (int off = 0; off + 32 <= d.Length; off += 32)
            {
                var e = d.AsSpan(off, 32);
                byte erst = e[0], attr = e[11];
                if (erst == 0) break;                                    // Ende des Ordners
                // A long-name entry holds 13 UTF-16 characters at offsets 1 (5 chars), 14 (6) and
                // 28 (2). Reading stops at 0 or 0xFFFF.
                if (attr == 0x0F) { var t = new StringBuilder(); bool fertig = false; foreach (var (o2, n) in new[] { (1, 5), (14, 6), (28, 2) }) for (int i = 0; i < n && !fertig; i++) { ushort z = BinaryPrimitives.ReadUInt16LittleEndian(e[(o2 + i * 2)..]); if (z == 0 || z == 0xFFFF) fertig = true; else t.Append((char)z); } lfn.Add((e[13], t.ToString())); continue; }
                bool geloescht = erst == 0xE5;
                if ((attr & 0x08) != 0) { lfn.Clear(); continue; }       // Laufwerksname
                string nameKurz = Encoding.Latin1.GetString(e[..8]).TrimEnd();
                string erw = Encoding.Latin1.GetString(e[8..11]).TrimEnd();
                // A deleted entry's first byte is lost and shown as "_". 0x05 stands for a real
                // first byte 0xE5, which is "å" in Latin-1.
                if (geloescht) nameKurz = "_" + nameKurz[1..];
                else if (erst == 0x05) nameKurz = "å" + nameKurz[1..];
                byte quer = 0;
                // Short-name checksum: rotate right by one bit, then add the next of the 11 name
                // bytes.
                for (int i = 0; i < 11; i++) quer = (byte)(((quer & 1) << 7) + (quer >> 1) + e[i]);
                // Byte 12 flags 0x08 and 0x10 request a lowercase base name and extension.
                if ((e[12] & 0x08) != 0) nameKurz = nameKurz.ToLowerInvariant();
                if ((e[12] & 0x10) != 0) erw = erw.ToLowerInvariant();
                string name = nameKurz + (erw != "" ? "." + erw : "");
                // The long name is used when all pieces share one checksum and it matches the
                // short entry. A deleted entry skips the match, since its changed first byte no
                // longer fits the checksum. Pieces come last-first and are reversed.
                if (lfn.Count > 0 && lfn.All(x => x.Nr == lfn[0].Nr) && (geloescht || lfn[0].Nr == quer))
                    name = string.Concat(lfn.Select(x => x.T).Reverse());
                lfn.Clear();
                if (name is "." or ".." || nameKurz is "." or "..") continue;

                ushort clHi = BinaryPrimitives.ReadUInt16LittleEndian(e[20..]);
                ushort clLo = BinaryPrimitives.ReadUInt16LittleEndian(e[26..]);
                // The high cluster word counts only on FAT32.
                long cl = clLo | (f.Typ == 32 ? (long)clHi << 16 : 0);
                long g2 = BinaryPrimitives.ReadUInt32LittleEndian(e[28..]);
                // This offset becomes Fund.Nr and is where FatHolen later reads the entry back.
                long satz = EintragLage(f, lagen, off);

                if ((attr & 0x10) != 0)     // Unterordner: auch im Gelöschten, sonst gingen die Kinder verloren
                {
                    if (cl < 2 || cl >= f.ClCount + 2 || !besucht.Add(cl)) continue;  // Kreuz- oder Doppelverbindung
                    // A live folder is read through its chain, up to 2 MiB. A deleted folder gets
                    // only its first cluster, read directly.
                    if (!geloescht && !imGeloeschten)
                    {
                        var kette = f.Kette(cl);
                        var inh = Lesen(f, kette, 1 << 21);   // 2 MiB reichen für fast alle
                        Durchsuchen(kette.Select(f.Lage).ToList(), inh, pfad == "" ? name : pfad + "\\" + name, tiefe + 1, false);
                    }
                    else Durchsuchen(new() { f.Lage(cl) }, f.L.Lies(f.Lage(cl), (int)f.CB), pfad == "" ? name : pfad + "\\" + name, tiefe + 1, true);
                    continue;
                }
                // Live entries in live folders are not recovery targets.
                if (!geloescht && !imGeloeschten) continue;
                if (g2 <= 0 || cl < 2 || cl >= f.ClCount + 2 || funde.Count >= grenze) continue;

                // Ist der erste Cluster wieder vergeben, ist die Datei überschrieben; vergebene Folgecluster heißen teilweise
                long cn = (g2 + f.CB - 1) / f.CB;
                string zust = f.Eintrag(cl) == 0 ? "gut" : "ueberschrieben";
                if (zust == "gut") for (long x = cl + 1; x < Math.Min(cl + cn, f.ClCount + 2); x++)
                    if (f.Eintrag(x) != 0) { zust = "teilweise"; break; }
                funde.Add(new Fund(satz, name, pfad, g2, DosZeit(BinaryPrimitives.ReadUInt16LittleEndian(e[24..]), BinaryPrimitives.ReadUInt16LittleEndian(e[22..])), zust));
            }
        }

        // FAT32 keeps its root in a cluster chain. FAT12/16 use the fixed area of RootEnt×32 bytes
        // at RootSec.
        if (f.Typ == 32) { var k = f.Kette(f.RootClus, 1 << 16); Durchsuchen(k.Select(f.Lage).ToList(), Lesen(f, k, 2 << 20), "", 0, false); }
        else Durchsuchen(new() { f.RootSec * f.Bps }, f.L.Lies(f.RootSec * f.Bps, (int)(f.RootEnt * 32)), "", 0, false);
        return funde;
    }

    /// <summary>Die Plattenlage eines Verzeichniseintrags aus den Clusterlagen seines Ordners.</summary>
    static long EintragLage(Fat f, List<long> lagen, int i)
        => lagen.Count == 1 ? lagen[0] + i : lagen[Math.Min(lagen.Count - 1, i / (int)f.CB)] + i % (int)f.CB;

    /// <summary>Eine FAT-Datei anhand ihres kurzen Ordnereintrags an der Plattenlage <paramref name="nr"/> nach <paramref name="aus"/> schreiben.</summary>
    static void FatHolen(Engine.IGeraet g, long basis, long nr, Stream aus, out long groesse)
    {
        var f = new Fat(new Leser(g, basis));
        var e = f.L.Lies(nr, 32);
        // First cluster from the low word at 26, with the high word at 20 on FAT32 only.
        long erster = BinaryPrimitives.ReadUInt16LittleEndian(e.AsSpan(26)) | (f.Typ == 32 ? (long)BinaryPrimitives.ReadUInt16LittleEndian(e.AsSpan(20)) << 16 : 0);
        // The entry at nr is checked again: no end mark, long name, label or folder, and a valid
        // first cluster.
        if (e[0] == 0 || (e[11] & 0x18) != 0 || erster < 2 || erster >= f.ClCount + 2)
            throw new Exception("Der Ordnereintrag wurde inzwischen neu vergeben.");
        groesse = BinaryPrimitives.ReadUInt32LittleEndian(e.AsSpan(28));
        // Clusters needed for the recorded size, used both as the chain limit and as the length of
        // the fallback range.
        long cn = (groesse + f.CB - 1) / f.CB;
        // A deleted file's chain is zeroed, so its clusters are read as consecutive. A live file
        // inside a deleted folder keeps its chain when that is whole.
        var k = e[0] == 0xE5 ? new List<long>() : f.Kette(erster, cn);
        // When the chain does not supply exactly cn clusters, consecutive clusters from the first
        // are used instead, stopping at the last cluster.
        if (k.Count != cn) { k.Clear(); for (long c = erster; c < erster + cn && c < f.ClCount + 2; c++) k.Add(c); }
        long übrig = groesse;
        foreach (long c in k)
        {
            // Every cluster is read in full except the last, which is cut to the remaining size.
            int m = (int)Math.Min(f.CB, übrig);
            aus.Write(f.L.Lies(f.Lage(c), m));
            übrig -= m;
        }
        if (übrig > 0) aus.Write(new byte[übrig]);   // kann am Rand des Dateisystems passieren
    }

    // ------------------------------------------------------------------ exFAT

    sealed class ExFat
    {
        /// <summary>
        /// Karte holds the allocation bitmap bytes, filled by ExfatSuchen. While it is empty,
        /// Belegt returns false for every cluster.
        /// </summary>
        public readonly Leser L;
        public int Bps, Spc;
        public long FatOff, HeapOff, ClCount, CB;
        public uint RootClus;
        public byte[] Karte = Array.Empty<byte>();
        public ExFat(Leser l)
        {
            L = l; var b = l.Lies(0, 512);
            // Sector and cluster sizes are stored as powers of two. Shifts of 9 and 3 give
            // 512-byte sectors and 4096-byte clusters.
            Bps = 1 << b[108]; Spc = 1 << b[109];
            // FatOff and HeapOff are in sectors, which Eintrag and Lage multiply by Bps.
            FatOff = BinaryPrimitives.ReadUInt32LittleEndian(b.AsSpan(80));
            HeapOff = BinaryPrimitives.ReadUInt32LittleEndian(b.AsSpan(88));
            ClCount = BinaryPrimitives.ReadUInt32LittleEndian(b.AsSpan(92));
            RootClus = BinaryPrimitives.ReadUInt32LittleEndian(b.AsSpan(96));
            CB = (long)Bps * Spc;
            if (Bps is < 512 or > 4096 || CB > 32 << 20) throw new Exception("Der exFAT-Startsektor ist beschädigt.");
        }
        public uint Eintrag(long c) => BinaryPrimitives.ReadUInt32LittleEndian(L.Lies(FatOff * Bps + c * 4, 4));
        public long Lage(long c) => (HeapOff + (c - 2) * Spc) * Bps;
        /// <summary>Ist der Cluster laut Belegungskarte vergeben?</summary>
        public bool Belegt(long c)
        {
            // The bitmap starts at cluster 2, so cluster 2 is bit 0 of byte 0.
            long i = c - 2;
            return i >= 0 && i / 8 < Karte.Length && (Karte[i / 8] & (1 << (int)(i % 8))) != 0;
        }
        /// <summary>Die Cluster einer Datei: über die Kette, oder am Stück, wenn es keine Kette gibt oder sie nicht reicht.</summary>
        public List<long> Cluster(long erster, long laenge, bool ohneKette)
        {
            // At least one cluster, even for length 0. The FAT chain is accepted only if it yields
            // exactly cn clusters; otherwise clusters are taken consecutively, clipped at the last
            // cluster.
            long cn = Math.Max(1, (laenge + CB - 1) / CB);
            if (!ohneKette) { var k = Kette(erster, cn); if (k.Count == cn) return k; }
            var l = new List<long>();
            for (long c = erster; c < erster + cn && c < ClCount + 2; c++) l.Add(c);
            return l;
        }
        /// <summary>Die Clusterkette ab <paramref name="c"/>, ohne Schleifen und höchstens <paramref name="max"/> Cluster.</summary>
        public List<long> Kette(long c, long max)
        {
            var k = new List<long>(); var vis = new HashSet<long>();
            while (c >= 2 && c < ClCount + 2 && k.Count < max && vis.Add(c))
            {
                k.Add(c);
                uint n = Eintrag(c);
                // Values from 0xFFFFFFF7 upward mark bad or end-of-chain clusters.
                if (n < 2 || n >= 0xFFFFFFF7) break;
                c = n;
            }
            return k;
        }
    }

    /// <summary>Gelöschte Dateien in exFAT-Ordnern suchen. Die Belegungskarte aus dem Stammordner zeigt, was inzwischen überschrieben ist.</summary>
    static List<Fund> ExfatSuchen(Engine.IGeraet g, long basis, Engine.Melder melden, CancellationToken abbruch, int grenze)
    {
        var f = new ExFat(new Leser(g, basis));
        var funde = new List<Fund>();
        var besucht = new HashSet<long>();
        long ordnerZahl = 0;

        // cl lists the folder's clusters. Only the first 64 are read.
        void Durchsuchen(List<long> cl, string pfad, int tiefe, bool imGeloeschten)
        {
            abbruch.ThrowIfCancellationRequested();
            if (tiefe > 40) return;
            melden("ordner", ++ordnerZahl, 0);
            byte[] d = cl.Take(64).SelectMany(c => f.L.Lies(f.Lage(c), (int)f.CB)).ToArray();   // höchstens 64 Cluster je Ordner
            for (int off = 0; off + 32 <= d.Length; off += 32)
            {
                byte typ = d[off];
                // An entry type of 0 ends a live folder. In a deleted folder the scan goes on past
                // it.
                if (typ == 0x00) { if (!imGeloeschten) return; continue; }
                // Only file entries, 0x85 or deleted 0x05, start a set. Anything else is stepped
                // over 32 bytes at a time.
                if (typ != 0x85 && typ != 0x05) continue;
                // n2 is the number of secondary entries. At least a stream extension and one name
                // entry are required, and the whole set must fit in the buffer.
                int n2 = d[off + 1];
                if (n2 < 2 || off + 32 * (n2 + 1) > d.Length) continue;
                bool geloescht = typ == 0x05;
                var s = d.AsSpan(off + 32, 32);
                // The in-use bit is masked off so the stream extension of a deleted set still
                // matches.
                if ((s[0] & 0x7F) != 0x40) continue;           // Stream-Erweiterung
                // Bit 1 of the stream flags says the clusters are contiguous and the FAT chain is
                // unused.
                bool ohneKette = (s[1] & 2) != 0;
                byte laenge = s[3];
                uint cl0 = BinaryPrimitives.ReadUInt32LittleEndian(s[20..]);
                long g2 = (long)BinaryPrimitives.ReadUInt64LittleEndian(s[24..]);
                var nChar = new StringBuilder();
                // Each name entry carries 15 characters from offset 2. Name length 20 takes 15
                // from the first entry and 5 from the second.
                for (int i = 2; i <= n2 && nChar.Length < laenge; i++)
                {
                    var nm = d.AsSpan(off + 32 * i, 32);
                    if ((nm[0] & 0x7F) != 0x41) break;
                    for (int j = 0; j < 15 && nChar.Length < laenge; j++) nChar.Append((char)BinaryPrimitives.ReadUInt16LittleEndian(nm[(2 + j * 2)..]));
                }
                ushort attr = BinaryPrimitives.ReadUInt16LittleEndian(d.AsSpan(off + 4));
                // The modification timestamp at 12 holds the DOS date in the high 16 bits and the
                // time in the low.
                uint zeit = BinaryPrimitives.ReadUInt32LittleEndian(d.AsSpan(off + 12));
                DateTime mz = DosZeit((ushort)(zeit >> 16), (ushort)zeit);

                string name = nChar.ToString(), sub = pfad == "" ? name : pfad + "\\" + name;
                if ((attr & 0x10) != 0)
                {
                    // Unterordner: auch im Gelöschten, sonst gingen seine Kinder verloren
                    if (cl0 < 2 || cl0 >= f.ClCount + 2 || !besucht.Add(cl0)) continue;
                    // A folder is read with at most 64 clusters of size. For a deleted folder the
                    // FAT chain is not followed.
                    Durchsuchen(f.Cluster(cl0, Math.Min(g2, 64 * f.CB), ohneKette || geloescht), sub, tiefe + 1, geloescht || imGeloeschten);
                }
                else if ((geloescht || imGeloeschten) && g2 > 0 && cl0 >= 2 && cl0 < f.ClCount + 2 && funde.Count < grenze)
                {
                    var cluster = f.Cluster(cl0, g2, ohneKette);
                    // No cluster in use gives "gut". If the first cluster is in use the file is
                    // "ueberschrieben"; otherwise, with only later clusters in use, it is
                    // "teilweise".
                    string zust = cluster.Count(c => f.Belegt(c)) == 0 ? "gut" : f.Belegt(cl0) ? "ueberschrieben" : "teilweise";
                    // The entry's disk offset: the folder cluster holding byte off, plus off
                    // within that cluster.
                    funde.Add(new Fund(f.Lage(cl[Math.Min(cl.Count - 1, (int)(off / f.CB))]) + off % f.CB,
                        name, pfad, g2, mz, zust));
                }
                // Skips the secondaries; together with the loop's own step this lands on the next
                // entry set.
                off += 32 * n2;
            }
        }

        // The root folder is read through its chain, up to 4096 clusters.
        var wurzel = f.Kette(f.RootClus, 4096);
        byte[] wurzelDaten = wurzel.SelectMany(c => f.L.Lies(f.Lage(c), (int)f.CB)).ToArray();
        for (int i = 0; i + 32 <= wurzelDaten.Length; i += 32)
            if (wurzelDaten[i] == 0x81)   // Belegungskarte
            {
                uint c0 = BinaryPrimitives.ReadUInt32LittleEndian(wurzelDaten.AsSpan(i + 20));
                ulong gr = BinaryPrimitives.ReadUInt64LittleEndian(wurzelDaten.AsSpan(i + 24));
                if (gr >= 64UL << 20) break;
                f.Karte = f.Cluster(c0, (long)gr, false).SelectMany(c => f.L.Lies(f.Lage(c), (int)f.CB)).Take((int)gr).ToArray();
                break;
            }
        // Karte must be loaded before the walk, since grading calls Belegt.
        Durchsuchen(wurzel, "", 0, false);
        return funde;
    }

    /// <summary>Eine exFAT-Datei anhand ihres Ordnereintrags an der Plattenlage <paramref name="nr"/> nach <paramref name="aus"/> schreiben.</summary>
    static void ExfatHolen(Engine.IGeraet g, long basis, long nr, Stream aus, out long groesse)
    {
        var f = new ExFat(new Leser(g, basis));
        // Reads the file entry and its stream extension, 32 bytes each, from the offset stored in
        // Fund.Nr.
        var n = f.L.Lies(nr, 64);
        if (n[0] is not (0x85 or 0x05) || (n[32] & 0x7F) != 0x40)
            throw new Exception("Der Ordnereintrag wurde inzwischen neu vergeben.");
        // Stream-Erweiterung: Flags, gültige Länge, erster Cluster, Datenlänge
        bool ohneKette = (n[32 + 1] & 2) != 0;
        // Valid data length. Bytes past it are written as zeros.
        ulong gueltig = BinaryPrimitives.ReadUInt64LittleEndian(n.AsSpan(32 + 8));
        uint erster = BinaryPrimitives.ReadUInt32LittleEndian(n.AsSpan(32 + 20));
        groesse = (long)BinaryPrimitives.ReadUInt64LittleEndian(n.AsSpan(32 + 24));

        // vonVorne counts the valid bytes not yet written. Example: clusters 4096, size 10000,
        // valid 5000. The first cluster is kept whole (904 valid bytes left). The second keeps 904
        // and zeroes 3192. The third is all zeros (1808 bytes).
        long übrig = groesse, vonVorne = Math.Min((long)gueltig, groesse);
        // Deleted entries also follow the FAT chain unless the contiguous flag is set. Cluster
        // falls back to a consecutive range if the chain is short.
        foreach (long c in f.Cluster(erster, groesse, ohneKette))
        {
            if (übrig <= 0) break;
            int m = (int)Math.Min(f.CB, übrig);
            byte[] inh = f.L.Lies(f.Lage(c), m);
            // Hinter der gültigen Länge stehen keine Daten der Datei
            var rest = inh.AsSpan((int)Math.Clamp(vonVorne, 0, m));
            if (rest.Length > 0) rest.Clear();
            aus.Write(inh);
            übrig -= m; vonVorne -= m;
        }
        if (übrig > 0) aus.Write(new byte[übrig]);   // kann am Rand des Dateisystems passieren
    }
}
