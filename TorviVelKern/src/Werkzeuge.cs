/*
 * Long-running disk tools that report progress through a Melder callback, honour a
 * CancellationToken and return JsonObjects with short keys. Belegung scans a folder tree
 * depth-first into Knoten nodes, which AlsJson then trims into a bounded tree. Benchmark times
 * sequential and random access on a temporary file. Sektoren and Oberflaeche read a raw device
 * opened by OeffnenLesen. Benchmark, Sektoren and Oberflaeche take their I/O memory from
 * Ausgerichtet, because unbuffered access on Windows needs aligned buffers.
 */
using System.Buffers;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text.Json.Nodes;
using Microsoft.Win32.SafeHandles;

namespace TorviVel.Kern;

public static class Werkzeuge
{
    /// <summary>
    /// Progress callback: phase name, units done, total (0 in the folder scan, where it is not
    /// known), and an optional payload such as the current folder, a speed or newly finished
    /// fields.
    /// </summary>
    public delegate void Melder(string phase, long erledigt, long gesamt, JsonNode? extra);

    // ---- Speicherbelegung ----

    public static JsonObject Belegung(string pfad, Melder melden, CancellationToken abbruch)
    {
        // Sums sizes bottom-up, keeps the 200 largest files and per-extension totals; unreadable
        // folders or file lengths only raise "fehler" and never abort the scan.
        pfad = Path.GetFullPath(pfad);
        if (!Directory.Exists(pfad))
        {
            throw new Exception("Den Ordner gibt es nicht (mehr): " + pfad);
        }

        int fehler = 0;
        long gelesen = 0;
        var uhr = Stopwatch.StartNew();
        // The queue is a min-heap on size, so dequeuing once the count passes 200 drops the
        // smallest entry; e.g. a 5-byte file arriving when the minimum is 10 bytes is removed
        // again at once.
        var gross = new PriorityQueue<(string Pfad, long Groesse, DateTime Geaendert), long>();
        // Extension keys ignore case; a missing extension or one of 12 or more characters
        // including the dot is pooled under the empty key.
        var arten = new Dictionary<string, (long Groesse, int Anzahl)>(StringComparer.OrdinalIgnoreCase);
        // AttributesToSkip = 0 also includes hidden and system entries, which the default options
        // skip; recursion is done by hand so that each folder becomes its own node.
        var opt = new EnumerationOptions { IgnoreInaccessible = true, AttributesToSkip = 0, RecurseSubdirectories = false };

        // Returns a node whose size and file and folder counts cover its whole subtree; it also
        // feeds the shared heap, extension table and counters.
        Knoten Lesen(DirectoryInfo d)
        {
            abbruch.ThrowIfCancellationRequested();
            var knoten = new Knoten { Name = d.Name, Pfad = d.FullName };
            IEnumerable<FileSystemInfo> eintraege;
            // ToList forces the enumeration inside the try, so a folder that can't be listed
            // counts as one error and stays an empty node.
            try { eintraege = d.EnumerateFileSystemInfos("*", opt).ToList(); }
            catch { fehler++; return knoten; }
            foreach (var e in eintraege)
            {
                // Linked folders and files are neither followed nor counted.
                if ((e.Attributes & FileAttributes.ReparsePoint) != 0)
                {
                    continue;
                }
                if (e is DirectoryInfo d2)
                {
                    var kind = Lesen(d2);
                    knoten.Kinder.Add(kind);
                    knoten.Groesse += kind.Groesse;
                    knoten.Dateien += kind.Dateien;
                    // The +1 counts the child folder itself besides its descendants.
                    knoten.Ordner += kind.Ordner + 1;
                    continue;
                }
                if (e is not FileInfo f)
                {
                    continue;
                }
                long groesse;
                try { groesse = f.Length; } catch { fehler++; continue; }
                knoten.Groesse += groesse;
                knoten.Dateien++;
                gelesen++;
                gross.Enqueue((f.FullName, groesse, f.LastWriteTime), groesse);
                if (gross.Count > 200)
                {
                    gross.Dequeue();
                }
                var art = f.Extension is { Length: > 0 and < 12 } x ? x.ToLowerInvariant() : "";
                arten[art] = arten.TryGetValue(art, out var z) ? (z.Groesse + groesse, z.Anzahl + 1) : (groesse, 1);
                // At most one report per 250 ms across the whole recursion, carrying the files
                // read so far and the current folder.
                if (uhr.ElapsedMilliseconds > 250)
                {
                    uhr.Restart();
                    melden("lesen", gelesen, 0, JsonValue.Create(f.DirectoryName));
                }
            }
            return knoten;
        }
        var baum = Lesen(new DirectoryInfo(pfad));
        // The root's DirectoryInfo.Name is only its last segment, so the full path is shown
        // instead.
        baum.Name = pfad;
        var liste = new List<(string, long, DateTime)>();
        // The heap yields ascending sizes; reversing puts the largest file first.
        while (gross.Count > 0) { liste.Add(gross.Dequeue()); }
        liste.Reverse();

        return new JsonObject
        {
            ["baum"] = AlsJson(baum, 0),
            ["groesste"] = new JsonArray(liste.Select(x => (JsonNode)new JsonObject { ["p"] = x.Item1, ["g"] = x.Item2, ["z"] = x.Item3.ToString("yyyy-MM-dd HH:mm") }).ToArray()),
            ["arten"] = new JsonArray(arten.OrderByDescending(x => x.Value.Groesse).Take(12).Select(x => (JsonNode)new JsonObject { ["e"] = x.Key, ["g"] = x.Value.Groesse, ["n"] = x.Value.Anzahl }).ToArray()),
            ["fehler"] = fehler,
        };
    }

    /// <summary>
    /// Groesse, Dateien and Ordner cover the whole subtree, not only direct children.
    /// </summary>
    private sealed class Knoten
    {
        public string Name = "";
        public string Pfad = "";
        public long Groesse;
        public int Dateien;
        public int Ordner;
        public List<Knoten> Kinder = new();
    }

    // Nur die ersten vier Ebenen bekommen Kinder, je höchstens 40; der Rest wird zu einer Sammelzeile - sonst wird die Antwort zu lang.
    private static JsonObject AlsJson(Knoten k, int tiefe)
    {
        // Nodes at depth 4 still carry their totals but get no "k" array. Example: a folder with
        // 45 subfolders gets its 40 largest, then one "…" entry with rest 5 and the summed size of
        // the other five.
        var o = new JsonObject
        {
            ["n"] = k.Name,
            ["p"] = k.Pfad,
            ["g"] = k.Groesse,
            ["d"] = k.Dateien,
            ["o"] = k.Ordner,
        };
        if (tiefe < 4 && k.Kinder.Count > 0)
        {
            var sortiert = k.Kinder.OrderByDescending(x => x.Groesse).ToList();
            var ks = new JsonArray(sortiert.Take(40).Select(x => (JsonNode)AlsJson(x, tiefe + 1)).ToArray());
            if (sortiert.Count > 40)
            {
                ks.Add(new JsonObject
                {
                    ["n"] = "…",
                    ["rest"] = sortiert.Count - 40,
                    ["g"] = sortiert.Skip(40).Sum(x => x.Groesse),
                });
            }
            o["k"] = ks;
        }
        return o;
    }

    // Sequentiell schreiben und lesen in 1-MiB-Blöcken, danach je 8 Sekunden zufällig 4 kB lesen und schreiben.
    // Unter Windows ohne Dateisystempuffer (FILE_FLAG_NO_BUFFERING).
    public static JsonObject Benchmark(string laufwerk, int mib, Melder melden, CancellationToken abbruch)
    {
        // A drive letter typed as "d", "D:" or "d:\" becomes "D:\"; anything else is resolved as a
        // path.
        var w = laufwerk.Trim().TrimEnd(':', '\\', '/');
        var basis = (w.Length == 1 && char.IsLetter(w[0])) ? (w.ToUpperInvariant() + ":\\") : Path.GetFullPath(laufwerk);
        if (!Directory.Exists(basis))
        {
            throw new Exception("Das Laufwerk gibt es nicht: " + laufwerk);
        }
        // Size range 64 to 16384 MiB, e.g. 10 becomes 64; the long factors keep 16384 MiB (2^34
        // bytes) from overflowing int.
        mib = Math.Clamp(mib, 64, 16384);
        long groesse = mib * 1024L * 1024L;
        var di = new DriveInfo(Path.GetPathRoot(basis) ?? basis);
        // A reserve of a tenth of the drive, at most 512 MiB, must stay free beyond the file; on a
        // 2 GiB drive that is about 205 MiB.
        if (di.AvailableFreeSpace < groesse + Math.Min(512L << 20, di.TotalSize / 10))
        {
            throw new Exception("Auf dem Laufwerk ist nicht genug Platz für die Testdatei frei.");
        }
        // FileMode.Create overwrites an existing file of this name.
        string datei = Path.Combine(basis, "torvivel-benchmark.tmp");
        var zusatz = OperatingSystem.IsWindows() ? (FileOptions)0x20000000 /* NoBuffering */ : 0;
        const int block = 1 << 20;
        // One random 1 MiB block is the source of every write and later the target of the
        // sequential reads.
        using var puffer = new Ausgerichtet(block);
        var zufall = puffer.Memory;
        Random.Shared.NextBytes(zufall.Span);
        var ergebnis = new JsonObject();
        try
        {
            // Schreiben (synchron, bis auf die Platte)
            var uhr = Stopwatch.StartNew();
            // Buffer size 0 turns off FileStream's own buffering, so each 1 MiB write goes to the
            // OS; since the size is whole MiB, the file ends exactly at groesse.
            using (var fs = new FileStream(datei, FileMode.Create, FileAccess.Write, FileShare.None, 0, FileOptions.WriteThrough | zusatz))
            {
                for (long geschrieben = 0; geschrieben < groesse; geschrieben += zufall.Length)
                {
                    abbruch.ThrowIfCancellationRequested();
                    fs.Write(zufall.Span);
                    melden("schreiben", geschrieben + zufall.Length, groesse, JsonValue.Create(Mbs(geschrieben + zufall.Length, uhr)));
                }
            }
            ergebnis["seqSchreiben"] = Mbs(groesse, uhr);
            // Lesen
            uhr.Restart();
            // The loop ends when Read returns 0 at the end of the file.
            using (var fs = new FileStream(datei, FileMode.Open, FileAccess.Read, FileShare.None, 0, zusatz | FileOptions.SequentialScan))
            {
                long gelesen = 0;
                int n;
                while ((n = fs.Read(zufall.Span)) > 0)
                {
                    abbruch.ThrowIfCancellationRequested();
                    gelesen += n;
                    melden("lesen", gelesen, groesse, JsonValue.Create(Mbs(gelesen, uhr)));
                }
            }
            ergebnis["seqLesen"] = Mbs(groesse, uhr);
            // Zufalls-Ein/Ausgabe, 4-kB-Sektoren, 8 Sekunden je Richtung (FILE_FLAG_NO_BUFFERING unter Windows)
            long sektoren = groesse / 4096;
            using var klein = new Ausgerichtet(4096);
            var zufallsBlock = klein.Memory;
            Random.Shared.NextBytes(zufallsBlock.Span);
            // The read pass runs first over the data written above, then the write pass overwrites
            // random slots, each for 8 seconds.
            foreach (bool schreiben in new[] { false, true })
            {
                uhr.Restart();
                long anzahl = 0;
                using var fs = new FileStream(datei, FileMode.Open,
                    schreiben ? FileAccess.ReadWrite : FileAccess.Read, FileShare.None, 0,
                    zusatz | FileOptions.RandomAccess | (schreiben ? FileOptions.WriteThrough : FileOptions.None));
                while (uhr.ElapsedMilliseconds < 8000)
                {
                    abbruch.ThrowIfCancellationRequested();
                    // NextInt64 returns at most sektoren - 1, so the 4 kB block always lies wholly
                    // inside the file and ReadExactly never reaches its end.
                    fs.Position = Random.Shared.NextInt64(sektoren) * 4096;
                    if (schreiben)
                    {
                        fs.Write(zufallsBlock.Span);
                    }
                    else
                    {
                        fs.ReadExactly(zufallsBlock.Span);
                    }
                    anzahl++;
                    if (anzahl % 64 == 0)
                    {
                        // Here progress is elapsed ms against 8000 plus current operations per
                        // second, sent every 64 operations.
                        melden(schreiben ? "zufallSchreiben" : "zufallLesen", uhr.ElapsedMilliseconds, 8000, JsonValue.Create(Math.Round(anzahl / uhr.Elapsed.TotalSeconds)));
                    }
                }
                double iops = anzahl / uhr.Elapsed.TotalSeconds;
                ergebnis[schreiben ? "zufallSchreibenIops" : "zufallLesenIops"] = Math.Round(iops);
                // Example: 2560 IOPS × 4096 / 1048576 gives 10.0 MiB/s.
                ergebnis[schreiben ? "zufallSchreiben" : "zufallLesen"] = Math.Round(iops * 4096 / (1 << 20), 1);
            }
            ergebnis["laufwerk"] = basis;
            ergebnis["mib"] = mib;
            return ergebnis;
        }
        finally
        {
            // Deleting in finally also removes the file after cancellation or an error; a failed
            // delete is swallowed so it can't replace the original exception.
            try { File.Delete(datei); } catch { }
        }
    }

    /// <summary>
    /// MiB per second to one decimal; elapsed time is floored at 1 ms to avoid dividing by zero,
    /// e.g. 512 MiB in 2 s gives 256.0.
    /// </summary>
    private static double Mbs(long bytes, Stopwatch uhr) => Math.Round(bytes / 1048576.0 / Math.Max(uhr.Elapsed.TotalSeconds, 0.001), 1);

    // ---- Lesepruefung der kompletten Platte und Sektoransicht ----

    // Nativer Speicher, auf 4096 Bytes ausgerichtet, wie ihn ungepufferte Zugriffe verlangen.
    internal sealed unsafe class Ausgerichtet : MemoryManager<byte>
    {
        /// <summary>
        /// Native memory is never moved by the garbage collector, so Pin just hands out the offset
        /// pointer and Unpin does nothing.
        /// </summary>
        private readonly byte* p;
        private readonly int n;
        public Ausgerichtet(int laenge) { n = laenge; p = (byte*)NativeMemory.AlignedAlloc((nuint)laenge, 4096); }
        public override Span<byte> GetSpan() => new(p, n);
        public override MemoryHandle Pin(int i = 0) => new(p + i);
        public override void Unpin() { }
        /// <summary>
        /// Each caller holds an instance in a using, which frees the memory here.
        /// </summary>
        protected override void Dispose(bool d) => NativeMemory.AlignedFree(p);
    }

    // Plattennummer -> "\\.\PhysicalDriveN".
    public static string Geraet(uint platte) => "\\\\.\\PhysicalDrive" + platte;

    // rohe Sektoren ab einer LBA, als Base64
    public static JsonObject Sektoren(string geraet, ulong lba, int anzahl, int sektor)
    {
        // Other sector sizes fall back to 512; the count is held to 1–16, so at most 64 kB are
        // read.
        if (sektor != 512 && sektor != 4096)
        {
            sektor = 512;
        }
        anzahl = Math.Clamp(anzahl, 1, 16);
        using var h = OeffnenLesen(geraet);
        long gesamtBytes = RandomAccess.GetLength(h);
        ulong gesamt = gesamtBytes > 0 ? (ulong)(gesamtBytes / sektor) : 0;
        // An LBA past the end moves to the last sector, e.g. 5000 on a 1000-sector device becomes
        // 999; if the length reads as 0 the LBA is used unchanged.
        if (gesamt > 0 && lba >= gesamt)
        {
            lba = gesamt - 1;
        }
        using var puffer = new Ausgerichtet(sektor * anzahl);
        int gelesen = RandomAccess.Read(h, puffer.Memory.Span, (long)lba * sektor);
        return new JsonObject
        {
            ["lba"] = lba,
            ["sektor"] = sektor,
            ["gesamt"] = gesamt,
            ["daten"] = Convert.ToBase64String(puffer.Memory.Span[..gelesen]),
        };
    }

    private static SafeFileHandle OeffnenLesen(string geraet)
    {
        // FileShare.ReadWrite leaves the disk usable by others while it is open; no-buffering is
        // applied only on Windows to device paths starting with the \\.\ prefix. Only denied
        // access becomes the admin-rights message; other errors pass through.
        try { return File.OpenHandle(geraet, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, OperatingSystem.IsWindows() && geraet.StartsWith("\\\\.\\") ? (FileOptions)0x20000000 : 0); }
        catch (UnauthorizedAccessException) { throw new Exception("Zum Lesen der Platte braucht TorviVel Administratorrechte."); }
    }

    // liest den Bereich blockweise; langsame Blöcke bekommen Stufe 1, Blöcke mit Lesefehler Stufe 2,
    // dort wird jeder Sektor einzeln nachgelesen und die defekten gezählt
    public static JsonObject Oberflaeche(string geraet, ulong von, ulong laenge, int sektor, int felder,
        Melder melden, CancellationToken abbruch)
    {
        // Splits the range into at most felder fields and gives each a stage byte: 0 fine, 1 slow,
        // 2 read errors.
        if (sektor != 512 && sektor != 4096)
        {
            sektor = 512;
        }
        using var platte = OeffnenLesen(geraet);
        if (laenge == 0)
        {
            // Length 0 means up to the end of the device, e.g. 900 MiB from offset 100 MiB on a
            // 1000 MiB disk.
            laenge = (ulong)RandomAccess.GetLength(platte) - von;
        }
        felder = Math.Clamp(felder, 100, 20000);
        // Example: 500 GiB over 1000 fields gives 512 MiB per field; 50 MiB over 100 fields rounds
        // 0.5 up to the 1 MiB minimum, making 50 fields.
        ulong block = (ulong)Math.Max(1L << 20, (long)Math.Ceiling(laenge / (double)felder / (1 << 20)) << 20); // Felder auf volle MiB
        // Ceiling division, so the last field may be shorter.
        int anzahl = (int)((laenge + block - 1) / block);
        var stufen = new byte[anzahl];
        using var puffer = new Ausgerichtet(1 << 20);
        using var einzeln = new Ausgerichtet(sektor); // einzelner Sektor für die Nachprüfung
        var daten = puffer.Memory;
        var einzelSektor = einzeln.Memory;
        long defekt = 0, langsam = 0;
        var offen = new List<int>();
        var uhr = Stopwatch.StartNew();
        var gesamt = Stopwatch.StartNew();
        long stufenFertig = 0;
        // nur die seit der letzten Meldung hinzugekommenen Stufen melden
        void NeueMelden(bool immer)
        {
            // Unless forced, reports wait at least 200 ms; each sends [index, stage] pairs of
            // fields finished since the last report, and clearing offen sends each field only
            // once.
            if (!immer && uhr.ElapsedMilliseconds < 200)
            {
                return;
            }
            uhr.Restart();
            var neu = new JsonArray(offen.Select(i => (JsonNode)new JsonArray((JsonNode)i, (JsonNode)stufen[i])).ToArray());
            offen.Clear();
            melden("pruefen", stufenFertig, anzahl, new JsonObject { ["neu"] = neu, ["defekt"] = defekt, ["langsam"] = langsam });
        }
        for (int i = 0; i < anzahl; i++)
        {
            abbruch.ThrowIfCancellationRequested();
            ulong von2 = von + (ulong)i * block;
            ulong bis = Math.Min(von2 + block, von + laenge);
            byte stufe = 0;
            ulong pos = von2;
            while (pos < bis)
            {
                // Reads are at most 1 MiB and rounded down to whole sectors; a tail shorter than
                // one sector is left unread.
                int vomRest = (int)Math.Min((ulong)daten.Length, bis - pos);
                vomRest -= vomRest % sektor;
                if (vomRest == 0)
                {
                    break;
                }
                long t0 = Stopwatch.GetTimestamp();
                try
                {
                    RandomAccess.Read(platte, daten.Span[..vomRest], (long)pos);
                    // Each read over 300 ms counts, so one field can add several to langsam;
                    // Math.Max keeps an earlier stage 2.
                    if (Stopwatch.GetElapsedTime(t0).TotalMilliseconds > 300)
                    {
                        stufe = Math.Max(stufe, (byte)1);
                        langsam++;
                    }
                }
                catch (IOException)
                {
                    // A failed chunk is reread sector by sector, each failing sector adding one to
                    // defekt, and the scan then goes on with the next chunk.
                    stufe = 2;
                    for (ulong s = pos; s < pos + (ulong)vomRest; s += (ulong)sektor)
                    {
                        abbruch.ThrowIfCancellationRequested();
                        try
                        {
                            RandomAccess.Read(platte, einzelSektor.Span, (long)s);
                        }
                        catch (IOException)
                        {
                            defekt++;
                        }
                    }
                }
                pos += (ulong)vomRest;
            }
            stufen[i] = stufe;
            offen.Add(i);
            stufenFertig = i + 1;
            NeueMelden(false);
        }
        // Forced final report flushes fields not yet sent.
        NeueMelden(true);
        // "stufen" holds one byte per field as Base64; "sekunden" is the total runtime truncated
        // to whole seconds.
        return new JsonObject
        {
            ["felder"] = anzahl,
            ["block"] = block,
            ["defekt"] = defekt,
            ["langsam"] = langsam,
            ["sekunden"] = (int)gesamt.Elapsed.TotalSeconds,
            ["stufen"] = Convert.ToBase64String(stufen),
        };
    }
}
