/*
 * Runs partition operations through the service's call interface against disk-image files, then
 * checks the images with sfdisk, fsck, blkid and mtools run through sh. The constructor installs a
 * Vorgaenge.Ersatz hook that records every script meant for Windows in skripte. For a "K|" disk
 * query, the hook answers with Speicherverwaltung.Tabelle for that disk number. Otherwise it uses
 * whatever the current antwort function returns, falling back to 512-byte sectors with no letter
 * or volume. Platte and FatPlatte build images, Sh runs shell steps that must succeed, and Ok and
 * Ausfuehren call the service expecting success. Dispose removes the hook again; the shared
 * collection keeps tests that replace the same static hook from running in parallel.
 */
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using TorviVel.Kern;
using Xunit;

namespace TorviVel.Tests;

/// Die Partitionsseite durch Dienst.Aufruf: Vorgänge auf Plattenabbildern, nachgeprüft mit sfdisk, fsck, blkid und
/// mtools; Windows antwortet über Vorgaenge.Ersatz.
[Collection("Vorgaenge.Ersatz")]
public class PlattenTests : IDisposable
{
    /// <summary>
    /// 1048576 bytes, which is 2048 sectors of 512 bytes, so a start of 4096 in sfdisk output means
    /// 2 MiB.
    /// </summary>
    const long MiB = 1 << 20;
    /// <summary>
    /// Each test instance gets its own service, so events and state do not carry over between
    /// tests.
    /// </summary>
    readonly Dienst d = Hilfe.NeuerDienst().Dienst;
    /// <summary>
    /// The hook adds to this list under a lock, and tests later search it for expected script
    /// lines.
    /// </summary>
    readonly List<string> skripte = new();
    /// <summary>
    /// The default returns null so the hook falls back to its standard answer; single tests replace
    /// it to answer one specific query.
    /// </summary>
    Func<string, string?> antwort = _ => null;

    public PlattenTests()
    {
        // Windows: je Platte "K|" mit den Partitionen ihres Abbilds, sonst 512-Byte-Sektoren ohne Buchstaben und Volume.
        Vorgaenge.Ersatz = s =>
        {
            lock (skripte) skripte.Add(s);
            // Captures the disk number of a table query, for example "Get-Disk -Number 7; "K|"
            // yields 7.
            var k = Regex.Match(s, @"Get-Disk -Number (\d+); ""K\|");
            // The disk query is checked first, so antwort never sees table queries; only when
            // antwort also returns null does the fixed answer apply.
            return (0, k.Success ? Speicherverwaltung.Tabelle(uint.Parse(k.Groups[1].Value)) : antwort(s) ?? "S|512\n512||", "");
        };
    }

    /// <summary>
    /// Clears the static hook so that later tests outside this class call Windows paths without it.
    /// </summary>
    public void Dispose() => Vorgaenge.Ersatz = null!;

    /// Hilfe.Platte mit einer Tabelle nach sfdisk-Skript.
    static (uint Nr, string Pfad) Platte(long bytes, string tabelle = "")
    {
        // The image is created blank, and its number is what the service calls the disk.
        var (n, pfad) = Hilfe.Platte(bytes);
        // The table is passed through printf, so a C# "\\n" reaches printf as \n and becomes a
        // line break for sfdisk; an empty table leaves the image without a label.
        if (tabelle != "") Sh($"printf '{tabelle}' | sfdisk -q '{pfad}'");
        return (n, pfad);
    }

    /// Eine MBR-Platte mit einer FAT-Partition ab 2 MiB (16 MiB groß) und der Datei A.TXT.
    static (uint Nr, string Pfad) FatPlatte(long bytes = 64 * MiB)
    {
        // Start 4096 and size 32768 sectors give a partition from 2 MiB to 18 MiB.
        var (n, pfad) = Platte(bytes, "label: dos\\nstart=4096, size=32768, type=e\\n");
        // mkfs.vfat takes the offset in sectors and the size in 1 KiB blocks, so 16384 fills the
        // 16 MiB partition; mcopy addresses the same filesystem by byte offset (image@@2097152)
        // and reads the file content from stdin.
        Sh($"mkfs.vfat -F 16 --offset 4096 '{pfad}' 16384 && echo TorviVel | mcopy -i '{pfad}@@{2 * MiB}' - ::A.TXT");
        return (n, pfad);
    }

    static string Sh(string befehl)
    {
        // The command is wrapped in double quotes for sh -c, so callers quote paths with single
        // quotes and must not use double quotes themselves.
        var r = Hilfe.Aufruf("sh", $"-c \"{befehl}\"");
        // A non-zero exit fails the test with the command and its output as the message.
        Assert.True(r.Code == 0, befehl + ": " + r.Ausgabe);
        return r.Ausgabe.Trim();
    }

    /// <summary>
    /// Prints A.TXT from the FAT filesystem at that byte offset; after trimming, a correct copy
    /// yields exactly "TorviVel".
    /// </summary>
    static string Datei(string pfad, long offset) => Sh($"mtype -i '{pfad}@@{offset}' ::A.TXT");
    /// <summary>
    /// -p probes the raw image at byte offset -O, and -o value -s prints only the one tag; for FAT
    /// the UUID is the volume serial such as "1234-ABCD".
    /// </summary>
    static string Blkid(string pfad, long offset, string was = "UUID") => Sh($"blkid -p -O {offset} -o value -s {was} '{pfad}'");

    /// Das Dateisystem ab Byte offset, als eigene Datei herausgelöst, besteht die Prüfung. Herausgelöst werden
    /// höchstens 64 MiB: dahinter ist ein frisch formatiertes Abbild leer.
    static void Fsck(string pfad, long offset, long bytes, string pruefer = "fsck.vfat -n")
    {
        // A fresh folder per call keeps two checks from sharing the extracted file.
        string teil = Path.Combine(Hilfe.NeuerOrdner(), "teil.img");
        // skip_bytes and count_bytes make skip and count byte values. For the 34 GiB FAT32 case,
        // only 64 MiB are copied, and truncate extends the file to 34 GiB so the checker sees the
        // full size.
        Sh($"dd if='{pfad}' of={teil} bs=4M iflag=skip_bytes,count_bytes skip={offset} count={Math.Min(bytes, 64 * MiB)} status=none && truncate -s {bytes} {teil} && {pruefer} {teil}");
    }

    async Task<JsonNode?> Ok(string m, object? p = null)
    {
        // The answer carries ok, an error text under fehler and the payload under d.
        var a = await d.Rufen(m, p);
        // On failure, the service's error text becomes the assertion message.
        Assert.True((bool)a["ok"]!, (string?)a["fehler"]);
        return a["d"];
    }

    /// <summary>
    /// Wraps the given operations as {liste:[...]}, run in order as one job.
    /// </summary>
    Task<JsonNode?> Ausfuehren(params object[] liste) => Ok("vorgaenge.ausfuehren", new { liste });

    [Fact]
    public async Task VerschiebenUndFortsetzen()
    {
        // The FAT partition starts at 2 MiB on a 64 MiB image.
        var (n, pfad) = FatPlatte();
        await Ausfuehren(new { art = "verschieben", p = n, offset = 2 * MiB, neuOffset = 24 * MiB });
        // 24 MiB / 512 = 49152 sectors, so the table entry moved with the data.
        Assert.Equal(49152, (int)Hilfe.Sfdisk(pfad)["partitions"]![0]!["start"]!);
        Assert.Equal("TorviVel", Datei(pfad, 24 * MiB));

        // Zurück, nach dem ersten Block unterbrochen: die Karte nennt das Protokoll, fortsetzen bringt es zu Ende.
        var abbruch = new CancellationTokenSource();
        string kennung;
        // Opens the image directly as disk n with 512-byte sectors, bypassing the service.
        using (var g = new Engine.PlattenGeraet(n, 512))
        {
            // The identifier is kept because the open-job record and the later lookup are keyed by
            // it.
            kennung = Engine.Kennung(g);
            // Moves from sector 49152 back to 4096; the progress callback cancels on its first
            // call, so the move stops after the first block and leaves a record behind.
            Assert.ThrowsAny<OperationCanceledException>(() => Engine.Verschieben(g, 49152, 4096, kennung, (_, _, _) => abbruch.Cancel(), abbruch.Token));
        }
        var karte = (await Ok("platten.lesen"))!;
        // The open record names the interrupted target in sectors, 4096 here.
        Assert.Contains(karte["offen"]!.AsArray(), o => (string?)o!["kennung"] == kennung && (long)o["neu"]! == 4096);
        Assert.Contains("Z", karte["freieBuchstaben"]!.AsArray().Select(b => (string?)b));
        // Resuming needs only the disk number; the record supplies the rest.
        await Ok("vorgaenge.fortsetzen", new { p = n });
        Assert.Equal(4096, (int)Hilfe.Sfdisk(pfad)["partitions"]![0]!["start"]!);
        Assert.Equal("TorviVel", Datei(pfad, 2 * MiB));
        // 16 MiB is the partition size from FatPlatte.
        Fsck(pfad, 2 * MiB, 16 * MiB);

        // Ein logisches Laufwerk und ein Ziel hinter 2 TB auf MBR lehnt sie ab, bevor ein Sektor kopiert ist: kein Protokoll bleibt.
        var (l, pl) = Platte(3L << 40, "label: dos\\nstart=2048, size=36864, type=5\\nstart=4096, size=32768, type=e\\nstart=40960, size=2048, type=83\\n");
        // The logical drive gets a real FAT filesystem so its refusal cannot come from an empty
        // source.
        Sh($"mkfs.vfat -F 16 --offset 4096 '{pl}' 16384");
        // Hashes the first 64 MiB, where every partition lies, so any sector written by a refused
        // move would change it.
        string vorher = Sh($"head -c {64 * MiB} '{pl}' | sha1sum");
        // The first move picks the logical drive. The second targets 2 TiB = 2^41 bytes = 2^32
        // sectors, one past the largest start a 32-bit MBR entry can hold.
        foreach (var (von, nach, fehler) in new[] { (2 * MiB, 24 * MiB, "Logische Laufwerke"), (20 * MiB, 2L << 40, "2 TB") })
            Assert.Contains(fehler, (string)(await d.Rufen("vorgaenge.ausfuehren", new { liste = new[] { new { art = "verschieben", p = l, offset = von, neuOffset = nach } } }))["fehler"]!);
        Assert.Equal(vorher, Sh($"head -c {64 * MiB} '{pl}' | sha1sum"));
        using (var g = new Engine.PlattenGeraet(l, 512))
            Assert.Null(Engine.Unterbrochen(Engine.Kennung(g)));
    }

    [Fact]
    public async Task VerschiebenUmEinenBlockUnterbrochen()
    {
        // 24 MiB um einen Block (8 MiB) nach hinten, nach dem zweiten Block unterbrochen: der zweite Block steht schon
        // über der Quelle des ersten, fortsetzen darf den ersten nicht noch einmal kopieren.
        var (n, pfad) = Platte(64 * MiB, "label: dos\\nstart=4096, size=49152, type=83\\n");
        // 24 MiB of random data, so every misplaced block would show up in the comparison.
        var daten = new byte[24 * MiB];
        Random.Shared.NextBytes(daten);
        // File.OpenWrite does not truncate, so the table and image size stay while the partition
        // area from 2 MiB is overwritten.
        using (var f = File.OpenWrite(pfad)) { f.Position = 2 * MiB; f.Write(daten); }
        var abbruch = new CancellationTokenSource();
        using (var g = new Engine.PlattenGeraet(n, 512))
            Assert.ThrowsAny<OperationCanceledException>(() => Engine.Verschieben(g, 4096, 20480, Engine.Kennung(g), (_, erledigt, _) => { if (erledigt == 16 * MiB) abbruch.Cancel(); }, abbruch.Token));
        await Ok("vorgaenge.fortsetzen", new { p = n });
        // 10 MiB / 512 = 20480 sectors.
        Assert.Equal(20480, (int)Hilfe.Sfdisk(pfad)["partitions"]![0]!["start"]!);
        // The whole 24 MiB must match at the new place, which fails if resuming copied any block
        // from an already overwritten source.
        Assert.Equal(daten, File.ReadAllBytes(pfad)[(int)(10 * MiB)..(int)(34 * MiB)]);
    }

    [Fact]
    public async Task PartitionKopierenUndPlatteKlonen()
    {
        // Source FAT disk, an empty MBR target, and a blank 64 MiB image for the clone.
        var (q, pq) = FatPlatte(32 * MiB);
        var (z, pz) = Platte(32 * MiB, "label: dos\\n");
        var (k, pk) = Platte(64 * MiB);

        // Nach der Testzeit braucht beides die Lizenz; am Ziel bleibt alles leer.
        var (abgelaufen, _, ordner) = Hilfe.NeuerDienst();
        // A trial start far in the past makes this service reject paid operations.
        File.WriteAllText(Path.Combine(ordner, "lizenz.json"), "{\"testBeginn\":\"2020-01-01T00:00:00+00:00\"}");
        foreach (var art in new[] { "kopieren", "platteKopieren" })
        {
            var a = await abgelaufen.Rufen("vorgaenge.ausfuehren", new { liste = new[] { new { art, p = q, offset = 2 * MiB, ziel = z, zielOffset = MiB } } });
            Assert.Contains("Testzeit ist abgelaufen", (string)a["fehler"]!);
        }
        // sfdisk's JSON omits the partitions array when none exist, hence the fallback to an empty
        // array.
        Assert.Empty(Hilfe.Sfdisk(pz)["partitions"]?.AsArray() ?? []);

        // Both jobs run in one list: a partition copy to z at 1 MiB, and a whole-disk clone of q
        // to k.
        await Ausfuehren(new { art = "kopieren", p = q, offset = 2 * MiB, ziel = z, zielOffset = MiB },
                         new { art = "platteKopieren", p = q, ziel = k, anpassen = true });
        var teil = Hilfe.Sfdisk(pz)["partitions"]![0]!;
        // 1 MiB = 2048 sectors; the size of 32768 sectors matches the 16 MiB source.
        Assert.Equal((2048, 32768), ((int)teil["start"]!, (int)teil["size"]!));
        Assert.Equal("TorviVel", Datei(pz, MiB));
        // The copy must get a new volume serial rather than a duplicate of the source's.
        Assert.NotEqual(Blkid(pq, 2 * MiB), Blkid(pz, MiB));   // neue Seriennummer
        Fsck(pz, MiB, 16 * MiB);

        // Der Klon: gleiche Partition, neue Datenträgerkennung; "an das Ziel anpassen" lässt Windows sie danach bis zum
        // letzten Sektor vergrößern.
        var klon = Hilfe.Sfdisk(pk);
        // The clone keeps the source layout: start 4096 sectors, 2 MiB.
        Assert.Equal(4096, (int)klon["partitions"]![0]!["start"]!);
        // The disk identifier in the table differs from the source's.
        Assert.NotEqual((string)Hilfe.Sfdisk(pq)["id"]!, (string)klon["id"]!);
        Assert.Equal("TorviVel", Datei(pk, 2 * MiB));
        // The 64 MiB target minus the 2 MiB start leaves 62 MiB, the size the resize script checks
        // the partition against.
        Assert.Contains(skripte, s => s.Contains($"$p = Teil {k} {2 * MiB}; if($p.Size -lt {62 * MiB})") && s.Contains("Resize-Partition"));
    }

    [Fact]
    public async Task GeloeschtePartitionFindenUndWiederherstellen()
    {
        var (n, pfad) = FatPlatte();
        // Removes only table entry 1; the FAT filesystem stays on disk.
        Sh($"sfdisk -q --delete '{pfad}' 1");
        // The search returns candidates with offset and size; exactly one must lie at 2 MiB.
        var fund = (await Ok("platten.suchen", new { p = n }))!.AsArray().Single(f => (long)f!["offset"]! == 2 * MiB)!;
        // The found size is passed back so the restored entry covers the whole filesystem.
        await Ausfuehren(new { art = "wiederherstellen", p = n, offset = 2 * MiB, groesse = (long)fund["groesse"]! });
        var teil = Hilfe.Sfdisk(pfad)["partitions"]![0]!;
        // Start, size and type e match the entry that FatPlatte created.
        Assert.Equal((4096, 32768, "e"), ((int)teil["start"]!, (int)teil["size"]!, (string)teil["type"]!));
        Assert.Equal("TorviVel", Datei(pfad, 2 * MiB));
    }

    [Fact]
    public async Task LogischSeriennummerMbrUndGptMitDaten()
    {
        var (n, pfad) = FatPlatte();
        var ereignisse = new List<string>();
        // Collects progress events, which may arrive from another thread, hence the lock.
        d.Ereignis += e => { lock (ereignisse) ereignisse.Add(e); };
        await Ausfuehren(new { art = "primaerLogisch", p = n, offset = 2 * MiB, logisch = true },
                         new { art = "seriennummer", p = n, offset = 2 * MiB, neu = "1234-abcd" });
        var teile = Hilfe.Sfdisk(pfad)["partitions"]!.AsArray();
        // The new extended container (type f) starts at 2048, 1 MiB before the logical drive at
        // 4096, leaving room for its EBR.
        Assert.Equal(new[] { ("f", 2048), ("e", 4096) }, teile.Select(t => ((string)t!["type"]!, (int)t["start"]!)));
        // The serial given as "1234-abcd" is stored in uppercase, as blkid shows.
        Assert.Equal("1234-ABCD", Blkid(pfad, 2 * MiB));
        // i is zero-based: the second of n = 2 steps, seriennummer, reports i = 1.
        Assert.Contains(ereignisse, e => e.Contains("\"auftrag\":\"vorgaenge.ausfuehren\"") && e.Contains("\"i\":1,\"n\":2,\"text\":\"seriennummer\",\"zustand\":\"ok\""));

        // MBR neu aufbauen: Signatur, Tabelle und 55AA bleiben, der Startcode wird ersetzt.
        using (var f = File.OpenWrite(pfad)) f.Write(Enumerable.Repeat((byte)0xCC, 440).ToArray());
        byte[] vorher = File.ReadAllBytes(pfad)[..512];
        await Ausfuehren(new { art = "mbrNeu", p = n });
        byte[] nachher = File.ReadAllBytes(pfad)[..512];
        // Everything from byte 440 on, the signature, partition table and 55AA, must be unchanged.
        Assert.Equal(vorher[440..], nachher[440..]);
        Assert.NotEqual(vorher[..440], nachher[..440]);

        // Mit Daten nach GPT, dann zurück: das logische Laufwerk bleibt mit Datei und Seriennummer an seinem Platz.
        await Ausfuehren(new { art = "umwandeln", p = n, stil = "GPT", daten = true });
        var gpt = Hilfe.Sfdisk(pfad);
        // Under GPT, the extended container is gone and only the data partition at 4096 remains.
        Assert.Equal(("gpt", 4096), ((string)gpt["label"]!, (int)Assert.Single(gpt["partitions"]!.AsArray())!["start"]!));
        await Ausfuehren(new { art = "umwandeln", p = n, stil = "MBR", daten = true });
        Assert.Equal("dos", (string)Hilfe.Sfdisk(pfad)["label"]!);
        // After the round trip, both the file and the serial set earlier survive.
        Assert.Equal(("TorviVel", "1234-ABCD"), (Datei(pfad, 2 * MiB), Blkid(pfad, 2 * MiB)));
        Fsck(pfad, 2 * MiB, 16 * MiB);

        // Die erweiterte Partition endet direkt vor der primären, hat aber hinter ihrem logischen Laufwerk Platz für den EBR.
        var (n2, pfad2) = Platte(32 * MiB, "label: dos\\nstart=2048, size=30720, type=5\\nstart=4096, size=8192, type=c\\nstart=32768, size=16384, type=c\\n");
        // 16 MiB = 32768 sectors, the primary partition.
        await Ausfuehren(new { art = "primaerLogisch", p = n2, offset = 16 * MiB, logisch = true });
        teile = Hilfe.Sfdisk(pfad2)["partitions"]!.AsArray();
        // The container grows to 2048 + 47104 = 49152, the primary's end; the EBR for the new
        // logical drive fits in the free space between 12288 and 32768.
        Assert.Equal(new[] { ("5", 2048, 47104), ("c", 4096, 8192), ("c", 32768, 16384) }, teile.Select(t => ((string)t!["type"]!, (int)t["start"]!, (int)t["size"]!)));
    }

    [Fact]
    public async Task NachBasisNurMitVolumes()
    {
        // Windows nennt ein Volume, dessen Bereiche sich nicht lesen lassen: ohne Volume-Liste bleibt die Platte dynamisch.
        var (n, pfad) = Platte(16 * MiB, "label: dos\\nstart=2048, size=28672, type=42\\n");
        // The full image is kept so any write at all can be detected.
        byte[] vorher = File.ReadAllBytes(pfad);
        // The volume answer names a volume for "V|" queries, which the operation must refuse to
        // convert.
        antwort = s => s.Contains("\"V|") ? @"V|\\?\Volume{12345678-1234-1234-1234-123456789abc}\|G" : null;
        var a = await d.Rufen("vorgaenge.ausfuehren", new { liste = new[] { new { art = "nachBasis", p = n } } });
        Assert.Contains("kein Volume", (string)a["fehler"]!);
        // The refusal happens before anything is written.
        Assert.Equal(vorher, File.ReadAllBytes(pfad));
    }

    [Fact]
    public async Task SicherLoeschenUndPlatteUeberschreiben()
    {
        // Two partitions: 1 to 5 MiB and 5 to 9 MiB.
        var (n, pfad) = Platte(16 * MiB, "label: dos\\nstart=2048, size=8192\\nstart=10240, size=8192\\n");
        // Random data over MiB 1 to 10, so the wipe can be told apart from untouched bytes.
        Sh($"dd if=/dev/urandom of='{pfad}' bs=1M seek=1 count=9 conv=notrunc status=none");
        byte[] vorher = File.ReadAllBytes(pfad);
        // Windows hat die Partition entfernt und meldet ihren Bereich; eine Überschneidung mit einer anderen wird abgelehnt.
        antwort = s => s.Contains("\"R|") ? $"S|512|{5 * MiB}|{4 * MiB}\nR|{MiB}|{4 * MiB + 512}" : null;
        var a = await d.Rufen("vorgaenge.ausfuehren", new { liste = new[] { new { art = "sicherLoeschen", p = n, offset = 5 * MiB, verfahren = "einsen" } } });
        Assert.Contains("überschneidet sich", (string)a["fehler"]!);
        Assert.Equal(vorher, File.ReadAllBytes(pfad));
        // Now the R range ends exactly at 5 MiB, touching the target without overlap.
        antwort = s => s.Contains("\"R|") ? $"S|512|{5 * MiB}|{4 * MiB}\nR|{MiB}|{4 * MiB}" : null;
        await Ausfuehren(new { art = "sicherLoeschen", p = n, offset = 5 * MiB, verfahren = "einsen" });
        byte[] nachher = File.ReadAllBytes(pfad);
        // "einsen" fills the 4 MiB target with 0xFF.
        Assert.True(nachher[(int)(5 * MiB)..(int)(9 * MiB)].All(b => b == 0xFF));
        // Bytes before and after the target are unchanged.
        Assert.Equal(vorher[..(int)(5 * MiB)], nachher[..(int)(5 * MiB)]);
        Assert.Equal(vorher[(int)(9 * MiB)..], nachher[(int)(9 * MiB)..]);

        await Ausfuehren(new { art = "sicherLeeren", p = n, verfahren = "einsen" });
        // The whole-disk wipe also writes 0xFF over every byte of the image.
        Assert.True(File.ReadAllBytes(pfad).All(b => b == 0xFF));
        // `r`n are PowerShell escapes, so the diskpart script is CRLF-separated: online, clear
        // read-only, then clean.
        Assert.Contains(skripte, s => s.Contains($"select disk {n}`r`nonline disk noerr`r`nattributes disk clear readonly noerr`r`nclean`r`n"));
    }

    [Fact]
    public async Task Fat32UeberZweiunddreissigGB()
    {
        // A 36 GiB image with one partition of 71303168 sectors: 71303168 × 512 = 34 GiB, above
        // the 32 GB the test name refers to.
        var (n, pfad) = Platte(36L << 30, "label: dos\\nstart=2048, size=71303168, type=7\\n");
        await Ausfuehren(new { art = "formatieren", p = n, offset = MiB, groesse = 34L << 30, fs = "FAT32", name = "GROSS" });
        // After FAT32 formatting, type 7 becomes c.
        Assert.Equal("c", (string)Hilfe.Sfdisk(pfad)["partitions"]![0]!["type"]!);
        Assert.Equal("GROSS", Blkid(pfad, MiB, "LABEL"));
        // Fsck copies only the first 64 MiB and pads the rest to 34 GiB.
        Fsck(pfad, MiB, 34L << 30);
    }

    [Theory]
    [InlineData("Ext4", "83", "ext4")]
    [InlineData("Linux-Swap", "82", "swap")]
    public async Task LinuxDateisysteme(string fs, string typ, string blkid)
    {
        // A 32 MiB partition (65536 sectors) at 1 MiB, starting with type 7.
        var (n, pfad) = Platte(64 * MiB, "label: dos\\nstart=2048, size=65536, type=7\\n");
        var auftrag = new { art = "formatieren", p = n, offset = MiB, groesse = 32 * MiB, fs, name = "LINUX" };
        // The same job is checked first and must pass before it runs.
        await Ok("vorgaenge.pruefen", auftrag);
        await Ausfuehren(auftrag);
        // The entry type follows the filesystem: 83 for ext4, 82 for swap.
        Assert.Equal(typ, (string)Hilfe.Sfdisk(pfad)["partitions"]![0]!["type"]!);
        Assert.Equal((blkid, "LINUX"), (Blkid(pfad, MiB, "TYPE"), Blkid(pfad, MiB, "LABEL")));
        // Only ext4 has a filesystem check; -f forces it and -n keeps it read-only.
        if (fs == "Ext4") Fsck(pfad, MiB, 32 * MiB, "e2fsck -fn");
    }

    [Fact]
    public async Task SkripteUndIhreRegeln()
    {
        // A volume path in the form the dyn operations accept.
        const string vol = @"\\?\Volume{12345678-1234-1234-1234-123456789abc}\";
        // Jede Art, wie die Seite sie prüft, und eine Zeile des Skripts, das Windows ausführen würde.
        var faelle = new (object Vorgang, string Zeile)[]
        {
            (new { art = "erstellen", p = 1, offset = MiB, groesse = 100 * MiB + 5, stil = "MBR", fs = "FAT32", buchstabe = "e:", name = "Daten", aktiv = true },
                "New-Partition -DiskNumber 1 -Offset 1048576 -Size 104857600 -MbrType FAT32\nSet-Partition -DiskNumber 1 -PartitionNumber $p.PartitionNumber -NewDriveLetter E\nFmt $p 'FAT32' 'Daten' 0 $false\nSet-Partition -DiskNumber 1 -PartitionNumber $p.PartitionNumber -IsActive $true"),
            (new { art = "erstellen", p = 1, offset = MiB, groesse = 2048 * MiB, logisch = true },
                "create partition logical size=2048 offset=1024`n\"; $r = $s | diskpart.exe; if($LASTEXITCODE -ne 0){ throw ($r -join ' ') }\n$p = Get-Partition -DiskNumber 1 | Where-Object { $alt -notcontains $_.Offset -and @(5, 15) -notcontains $_.MbrType }"),
            (new { art = "loeschen", p = 1, offset = MiB }, "Teil 1 1048576 | Remove-Partition -Confirm:$false"),
            (new { art = "formatieren", p = 1, offset = MiB, fs = "exfat", name = "X", cluster = 32768, voll = true }, "Fmt $p 'exFAT' 'X' 32768 $true"),
            (new { art = "buchstabe", p = 1, offset = MiB, neu = "k" }, "Set-Partition -InputObject $p -NewDriveLetter K"),
            (new { art = "buchstabe", p = 1, offset = MiB, neu = "" }, "Remove-PartitionAccessPath -InputObject $p"),
            (new { art = "bezeichnung", p = 1, offset = MiB, name = "Bob's \"Platte\"`" }, "Set-Volume -NewFileSystemLabel 'Bob''s Platte'"),
            (new { art = "groesse", p = 1, offset = MiB, neu = 3 * MiB + 7 }, "Resize-Partition -Size 3145728"),
            (new { art = "typ", p = 1, offset = MiB, typ = "0x27" }, "-MbrType 39"),
            (new { art = "typ", p = 1, offset = MiB, typ = "0fc63daf-8483-4772-8e79-3d69d8477de4" }, "-GptType '{0fc63daf-8483-4772-8e79-3d69d8477de4}'"),
            (new { art = "aktiv", p = 1, offset = MiB, an = true }, "-IsActive $true"),
            (new { art = "versteckt", p = 1, offset = MiB, an = false }, "-IsHidden $false"),
            (new { art = "zusammenfuehren", p = 1, offset = MiB, offsetB = 9 * MiB, buchstabeA = "D", buchstabeB = "E", ordner = "Alt:E" }, "$z = Join-Path 'D:\\' 'AltE'"),
            (new { art = "bereinigen", p = 2, stil = "GPT" }, "Clear-Disk -Number 2 -RemoveData -RemoveOEM -Confirm:$false }\nInitialize-Disk -Number 2 -PartitionStyle GPT"),
            (new { art = "initialisieren", p = 2, stil = "MBR" }, "Initialize-Disk -Number 2 -PartitionStyle MBR"),
            (new { art = "umwandeln", p = 2, stil = "MBR" }, "Set-Disk -Number 2 -PartitionStyle MBR"),
            (new { art = "umwandeln", p = 0, stil = "GPT", system = true }, "mbr2gpt.exe /convert /disk:0 /allowFullOS"),
            (new { art = "nachNtfs", p = 1, buchstabe = "F" }, "convert.exe F: /FS:NTFS /X /NoSecurity"),
            (new { art = "offline", p = 2, an = true }, "Set-Disk -Number 2 -IsOffline $true"),
            (new { art = "schreibschutz", p = 2, an = false }, "Set-Disk -Number 2 -IsReadOnly $false"),
            (new { art = "sicherLeeren", p = 2 }, "clean all"),
            (new { art = "nachDynamisch", p = 2 }, "convert dynamic"),
            (new { art = "dynErstellen", p = 2, groesse = 64 * MiB, fs = "NTFS", buchstabe = "G", name = "Dyn" }, "create volume simple size=64 disk=2"),
            (new { art = "dynLoeschen", p = 2, volPfad = vol }, "delete volume"),
            (new { art = "dynBuchstabe", p = 2, volPfad = vol, alt = "G", neu = "H" }, "mountvol.exe 'H:' '" + vol + "'"),
            (new { art = "dynFormatieren", p = 2, volPfad = vol, fs = "ReFS" }, "FileSystem = 'ReFS'"),
            (new { art = "dynName", p = 2, volPfad = vol, name = "Neu" }, "-NewFileSystemLabel 'Neu'"),
            (new { art = "dynGroesse", p = 2, volPfad = vol, alt = 64 * MiB, neu = 96 * MiB }, "extend size=32 disk=2"),
            (new { art = "fsWechsel", p = 1, offset = MiB, fs = "NTFS", buchstabe = "D", zwischen = "/tmp/zwischen" }, "# Engine: fsWechsel"),
            (new { art = "nachBasis", p = 2 }, "# Engine: nachBasis"),
        };
        // vorgaenge.pruefen returns the generated script as text. The expected lines show its
        // conversions: 100 MiB + 5 becomes -Size 104857600, 3 MiB + 7 becomes 3145728, "0x27"
        // becomes MbrType 39, 64 to 96 MiB becomes extend size=32, and "e:" or "k" become
        // uppercase letters.
        foreach (var (v, zeile) in faelle)
            Assert.Contains(zeile, (string)(await Ok("vorgaenge.pruefen", v))!);

        // Was die Regeln ablehnen, bevor etwas in eine Warteschlange kommt.
        var abgelehnt = new (object Vorgang, string Fehler)[]
        {
            (new { art = "buchstabe", p = 1, offset = MiB, neu = "A" }, "Ungültiger Laufwerksbuchstabe."),
            (new { art = "formatieren", p = 1, offset = MiB, fs = "FAT", groesse = 5L << 30 }, "FAT16 geht höchstens bis 4 GB"),
            (new { art = "formatieren", p = 1, offset = MiB, fs = "XFS" }, "Unbekanntes Dateisystem: XFS"),
            (new { art = "sicherLoeschen", p = 1, offset = MiB, verfahren = "schreddern" }, "Unbekanntes Löschverfahren."),
            (new { art = "dynName", p = 2, volPfad = "C:\\'; Format-Volume", name = "x" }, "Ungültiges Volume."),
            (new { art = "verschieben", p = 1, offset = MiB, neuOffset = 256 * 1024 }, "Der neue Start muss auf 4 KB ausgerichtet sein."),
            (new { art = "gibtEsNicht", p = 1 }, "Unbekannter Vorgang: gibtEsNicht"),
        };
        // Refused jobs come back with a fehler text instead of a script.
        foreach (var (v, fehler) in abgelehnt)
            Assert.Contains(fehler, (string)(await d.Rufen("vorgaenge.pruefen", v))["fehler"]!);

        // In der Liste: ein Skript-Vorgang geht an Windows, ein abgelehnter hält die Liste an.
        var a = await d.Rufen("vorgaenge.ausfuehren", new { liste = new object[] { new { art = "offline", p = 2, an = false }, new { art = "formatieren", p = 1, offset = MiB, fs = "XFS" } } });
        // The answer is exactly the error of the refused job.
        Assert.Equal("Unbekanntes Dateisystem: XFS", (string)a["fehler"]!);
        // The offline script still reaches the hook, so the valid job is handed to Windows.
        Assert.Contains(skripte, s => s.Contains("Set-Disk -Number 2 -IsOffline $false"));

        // Die Einzelaufrufe der Seite.
        antwort = s => s.Contains("Get-PartitionSupportedSize") ? "1048576|2097152" : null;
        Assert.Equal(2097152, (long)(await Ok("vorgaenge.grenzen", new { p = 1, offset = MiB }))!["max"]!);
        // The lowercase "d" appears as D in the repair script.
        await Ok("vorgaenge.laufwerkPruefen", new { buchstabe = "d", reparieren = true });
        await Ok("vorgaenge.optimieren", new { buchstabe = "D" });
        string vhd = Path.Combine(Hilfe.NeuerOrdner(), "neu.vhdx");
        // 64 MB, fixed, becomes maximum=64 type=fixed in the diskpart line.
        await Ok("vorgaenge.vhdErstellen", new { pfad = vhd, mb = 64, fest = true });
        foreach (var zeile in new[] { "Repair-Volume -DriveLetter D -OfflineScanAndFix", "Optimize-Volume -DriveLetter D", $"create vdisk file=\"{vhd}\" maximum=64 type=fixed" })
            Assert.Contains(skripte, s => s.Contains(zeile));
    }
}
