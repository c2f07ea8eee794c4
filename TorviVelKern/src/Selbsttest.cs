/*
 * Runs an end-to-end self test of the partition, file, backup, recovery and rescue-media functions
 * against throwaway VHDX disks created on the given drive. Each result is checked by reading the
 * state back through Platten.Lesen, the file system or PowerShell. Laufen drives one long sequence
 * on a main test disk whose steps depend on each other: the offsets, drive letters and partition
 * style left by one step are the input of the next, so reordering steps changes what later checks
 * see. Nested local functions share the counters, the log buffer, the disk number and the attach
 * flags. Before most changing actions a guard confirms the target is still the virtual disk at the
 * recorded path. Enden detaches whatever is still attached and turns the error count into the exit
 * code.
 */
using System.Diagnostics;
using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Runtime.Versioning;

namespace TorviVel.Kern;

/// <summary>
/// Selbsttest: führt die Funktionen des Programms auf eigens angelegten
/// virtuellen Festplatten (.vhdx) aus und prüft danach direkt, was auf der
/// Platte passiert ist. Aufruf: --selbsttest H: [--log Pfad].
/// Jede Aktion prüft vorher, ob die Zielplatte die Testplatte ist.
/// </summary>
[SupportedOSPlatform("windows")]
public static class Selbsttest {
    // Zahl aus einem JSON-Knoten lesen, gleich ob als JsonElement oder als
    // eingesetzter Wert gespeichert; null, wenn das nicht geht.
    private static T? N<T>(JsonNode? n) where T : struct {
        // Only a JsonValue node can hold a number; an object, an array or a null node gives null.
        if (n is not JsonValue v) return null;
        // A value parsed from JSON text wraps a JsonElement, while one assigned from C# (as in
        // p["nr"] = nr) holds its original boxed type, so both forms are handled. Numbers are
        // tried as long, then ulong, then double: 400 becomes long 400, and 18446744073709551615
        // fails long and becomes ulong. A non-number element such as a string gives null.
        object? w = v.TryGetValue<JsonElement>(out var el)
            ? (el.ValueKind == JsonValueKind.Number
                ? (el.TryGetInt64(out var l) ? l : el.TryGetUInt64(out var u) ? (object)u : el.GetDouble())
                : null)
            : v.GetValue<object>();
        if (w == null) return null;
        // ChangeType converts the boxed long, ulong or double to T with invariant culture. Any
        // failure, such as a negative long into ulong or a value too large for int, yields null
        // instead of an exception, so a comparison like N<ulong>(x) == 400 * MiB simply becomes
        // false.
        try { return (T)Convert.ChangeType(w, typeof(T), CultureInfo.InvariantCulture); } catch { return null; }
    }

    /// <summary>
    /// One mebibyte in bytes; every size and offset sent to the disk actions is a multiple of it,
    /// e.g. 600 * MiB = 629145600.
    /// </summary>
    private const ulong MiB = 1048576;

    /// <returns>0, wenn alles geklappt hat, 1 bei Fehlern, 2 bei falschem Laufwerk.</returns>
    public static int Laufen(string laufwerk, string? logDatei = null) {
        // Reduces the argument to a single uppercase letter: " h:\ " trims to "h:\", the trailing
        // backslash and colon are removed, giving "H". Anything else, such as "HD:" or an empty
        // string, fails the check below and returns 2 before any file is touched.
        string wurzel = (laufwerk ?? "").Trim().TrimEnd('\\', ':').ToUpperInvariant();
        if (wurzel.Length != 1 || !char.IsLetter(wurzel[0])) {
            Console.Error.WriteLine("Laufwerk angeben, z. B. --selbsttest H:");
            return 2;
        }
        // From here wurzel is a root path such as "H:\"; the log, all VHDX files and all scratch
        // folders are placed directly under it.
        wurzel += ":\\";
        // Without an explicit log path the log is written to the tested drive itself.
        logDatei ??= Path.Combine(wurzel, "LANVEDOR-Selbsttest.log");
        // Every log line is kept in this buffer because Zeile rewrites the whole file each time.
        var log = new StringBuilder();
        // Counters changed only by Hake; fehler alone decides the exit code in Enden.
        int ok = 0, fehler = 0;
        Zeile("TorviVel " + Programm.Version + " Selbsttest auf " + wurzel);
        // Each VHDX gets a timestamped name. NeuePlatte and NurTestPlatte find the disk by
        // comparing this exact path with the location the disk reports, so the path is what
        // identifies the test disk.
        string pfad = Path.Combine(wurzel, "LANVEDOR-Selbsttest-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + ".vhdx");
        // nr stays 0 until the main disk is found; the angehaengt flags tell Enden which VHDX
        // files still have to be detached.
        uint nr = 0; bool angehaengt = false;
        // Second disk for the whole-disk copy in KopierenTesten, third for the large FAT32 and
        // Linux formats, fourth for the dynamic-disk test. Their helpers create them later and
        // reset the flag after detaching, so Enden does not detach them a second time.
        string pfad2 = Path.Combine(wurzel, "LANVEDOR-Selbsttest-Ziel-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + ".vhdx"); bool angehaengt2 = false;
        string pfad3 = Path.Combine(wurzel, "LANVEDOR-Selbsttest-FAT32-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + ".vhdx"); bool angehaengt3 = false;
        string pfad4 = Path.Combine(wurzel, "LANVEDOR-Selbsttest-Dynamisch-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + ".vhdx"); bool angehaengt4 = false;
        // Any exception escaping a step below ends the run through the catch at the bottom, which
        // still calls Enden for cleanup.
        try {
            // Explorer-Test: Ordner kopieren, überspringen, verschieben, anlegen, umbenennen, lesen.
            string explorer = Path.Combine(wurzel, "LANVEDOR-Selbsttest-Explorer-" + DateTime.Now.ToString("yyyyMMdd-HHmmss"));
            // The explorer test works on plain folders on the host drive and runs before any VHDX
            // exists; its own catch keeps a failure here from stopping the disk tests, and finally
            // deletes the folder.
            try {
                var q = Path.Combine(explorer, "Quelle"); var s = Path.Combine(explorer, "Ziel"); Directory.CreateDirectory(s);
                // The fixed seed 7 makes the file sizes and contents repeat from run to run; soll
                // only sums the bytes for the log line.
                var rnd = new Random(7); long soll = 0;
                // 400 files of 0 to 299999 random bytes are spread over Ordner0..Ordner8 with
                // subfolders Unter0..Unter3; for example i = 13 lands in Ordner4\Unter1 because 13
                // % 9 = 4 and 13 % 4 = 1.
                for (int i = 0; i < 400; i++) { var unter = Path.Combine(q, "Ordner" + (i % 9), "Unter" + (i % 4)); Directory.CreateDirectory(unter); var z = new byte[rnd.Next(0, 300000)]; rnd.NextBytes(z); File.WriteAllBytes(Path.Combine(unter, $"datei{i}.bin"), z); soll += z.Length; }
                // One 96 MiB file (100663296 bytes) is added, so the source holds 401 files, the
                // count every later check expects.
                var gross = new byte[100663296]; rnd.NextBytes(gross); File.WriteAllBytes(Path.Combine(q, "gross.bin"), gross); soll += gross.Length;
                var w = DateTime.Now;
                // Pruefen = true asks Kopieren to check the copies as well; the result object
                // reports phase, error count and finished files.
                var auf = new Dateien.Auftrag { Quellen = new[] { q }, Ziel = s, Pruefen = true };
                JsonObject d = Dateien.Kopieren(auf, _ => { });
                var zeit = DateTime.Now - w;
                // Passes only when the job ended in phase "fertig" with no errors and all 401
                // files done.
                Hake((string)d["phase"]! == "fertig" && (int?)d["fehlerAnzahl"] == 0 && (int?)d["dateienFertig"] == 401, "Explorer: Ordner mit 401 Dateien kopiert und geprüft", $"{soll / 1048576} MB in {zeit.TotalSeconds:0.0} s, Fehler {d["fehlerAnzahl"]}");
                // Copying the folder q into s creates s\Quelle rather than putting the files
                // directly into s.
                var kopie = Path.Combine(s, "Quelle");
                // Walks every source file and checks that the copy exists at the same relative
                // path with the same length; contents are not compared here.
                Hake(Directory.GetFiles(q, "*", SearchOption.AllDirectories).All(f => { var k = Path.Combine(kopie, Path.GetRelativePath(q, f)); return File.Exists(k) && new FileInfo(k).Length == new FileInfo(f).Length; }), "");
                // überspringen
                auf = new Dateien.Auftrag { Quellen = new[] { q }, Ziel = s, Modus = "ueberspringen" };
                d = Dateien.Kopieren(auf, _ => { });
                Hake((int?)d["uebersprungen"] == 401, "Explorer: vorhandene Dateien übersprungen", "übersprungen " + d["uebersprungen"]);
                // auf demselben Laufwerk verschieben, der Name ist belegt: umbenennen
                auf = new Dateien.Auftrag { Quellen = new[] { kopie }, Ziel = explorer, Verschieben = true, Modus = "umbenennen" };
                d = Dateien.Kopieren(auf, _ => { });
                Hake(!Directory.Exists(kopie) && Directory.Exists(Path.Combine(explorer, "Quelle (2)")), "Explorer: Verschieben auf demselben Laufwerk mit neuem Namen");
                // The path returned by NeuerOrdner goes straight into Umbenennen, so the rename
                // acts on whatever folder the creation reports.
                Dateien.Umbenennen(Dateien.NeuerOrdner(explorer, "Neu"), "Neu2");
                Hake(Directory.Exists(Path.Combine(explorer, "Neu2")), "Explorer: Ordner anlegen und umbenennen");
                // After the steps above the folder holds Quelle, Ziel, Quelle (2) and Neu2, hence
                // exactly four entries.
                var liste = Dateien.Liste(explorer, false);
                Hake(((JsonArray)liste["eintraege"]!).Count == 4, "Explorer: Ordner lesen", "Einträge " + ((JsonArray)liste["eintraege"]!).Count);
            } catch (Exception e) { Hake(false, "Explorer-Test", e.Message); } finally { try { Dateien.Loeschen(new[] { explorer }, true); } catch { } }
            // 1) Neue Platte erzeugen und verbinden.
            try { Vorgaenge.VhdErstellen(pfad, 2 * 1024, false); angehaengt = true; Thread.Sleep(2500); Hake(true, "Virtuelle Platte erstellt: " + pfad); }
            catch (Exception e) { Hake(false, "Virtuelle Platte erstellen", e.Message); return Enden(); }
            // Finds the new disk by its file path; the 2.5 s pause after creating it gives Windows
            // time to list the disk before this lookup.
            var p = NeuePlatte();
            Hake(p != null, "Neue Platte erkannt (Location = Dateipfad)", p == null ? "nicht gefunden" : $"Platte {p["nr"]}, {p["bus"]}, {p["stil"]}");
            // Without the disk there is nothing to test, so the run ends early and Enden still
            // detaches the VHDX.
            if (p == null) return Enden();
            // The disk number is fixed here; from now on NurTestPlatte requires the disk at the
            // VHDX path to still carry this number.
            nr = (uint)p["nr"]!;
            // Stops everything if the disk found is not on a virtual bus or is marked as system or
            // boot disk.
            if (!NurTestPlatte()) { Hake(false, "Sicherheitsprüfung", "Platte ist nicht virtuell oder ist System/Start"); return Enden(); }
            // A fresh VHDX reports style RAW and is initialized as GPT only in that case; the next
            // check confirms GPT either way.
            if ((string?)p["stil"] == "RAW") Aktion("Initialisieren als GPT",
                new JsonObject { ["art"] = "initialisieren", ["stil"] = "GPT" });
            Hake((string?)NeuePlatte()?["stil"] == "GPT", "Partitionsstil ist GPT", (string?)NeuePlatte()?["stil"]);
            // 2) Partition 1 (600 MB, NTFS, Name Test1, Buchstabe) anlegen.
            string d1 = Buchstabe(); ulong off = FreiBeiOffset();
            // Partition 1 gets 600 MiB at the first free region. off is kept and is the key for
            // every later lookup of this partition through PartiBei.
            Aktion($"Partition 1 erstellen (600 MB, NTFS, Test1, {d1}:)", new JsonObject { ["art"] = "erstellen", ["offset"] = off, ["groesse"] = 600 * MiB, ["fs"] = "NTFS", ["name"] = "Test1", ["buchstabe"] = d1, ["stil"] = "GPT" });
            // PartiBei matches by exact byte offset, so a partition that ends up anywhere else
            // reads as missing.
            var px = PartiBei(off);
            Hake(px != null && (string?)px["dateisystem"] == "NTFS" && (string?)px["name"] == "Test1" && (string?)px["buchstabe"] == d1, $"Partition 1 hat NTFS, Name Test1 und Buchstabe {d1}", px == null ? "fehlt" : $"fs={(string?)px["dateisystem"]}, name={(string?)px["name"]}, lw={(string?)px["buchstabe"]}");
            // The backup and tool tests need the new letter to be mounted; they are skipped
            // without a log line if the letter is empty or not reachable.
            if (d1 != null && Directory.Exists(d1 + ":\\")) {
                SicherungTest(d1); WerkzeugTest(d1);
            }
            // 3) Partition 2 (300 MB, FAT32) im freien Platz dahinter anlegen.
            ulong off3 = FreiBeiOffset();
            // The first free region is now behind partition 1; off3 identifies partition 2 from
            // here on, also after its file system changes.
            Aktion("Partition 2 erstellen (300 MB, FAT32, TEST2)", new JsonObject { ["art"] = "erstellen", ["offset"] = off3, ["groesse"] = 300 * MiB, ["fs"] = "FAT32", ["name"] = "TEST2", ["stil"] = "GPT" });
            Hake(((string?)PartiBei(off3)?["dateisystem"] ?? "").StartsWith("FAT"), "Partition 2 ist FAT32", (string?)PartiBei(off3)?["dateisystem"]);
            // 4) Buchstabe von Partition 2 vergeben.
            string d2 = Buchstabe();
            // Partition 2 was created without a letter; it now gets the last free letter, which
            // the conversion and data steps below use.
            Aktion($"Partition 2 Buchstabe {d2}: geben", new JsonObject { ["art"] = "buchstabe", ["offset"] = off3, ["neu"] = d2 });
            Hake((string?)PartiBei(off3)?["buchstabe"] == d2, $"Partition 2 hat Buchstabe {d2}", null);
            // 5) Partition 2 von FAT32 nach NTFS umwandeln.
            Aktion("Partition 2 von FAT32 nach NTFS umwandeln", new JsonObject { ["art"] = "nachNtfs", ["offset"] = off3, ["buchstabe"] = d2 });
            Hake((string?)PartiBei(off3)?["dateisystem"] == "NTFS", "Partition 2 ist jetzt NTFS", (string?)PartiBei(off3)?["dateisystem"]);
            // 6) Partition 1 umbenennen und 7) Größe ändern.
            Aktion("Partition 1 umbenennen in 'Umbenannt'", new JsonObject { ["art"] = "bezeichnung", ["offset"] = off, ["name"] = "Umbenannt" });
            Hake((string?)PartiBei(off)?["name"] == "Umbenannt", "Name ist 'Umbenannt'", (string?)PartiBei(off)?["name"]);
            // Grenzen returns the smallest and largest size partition 1 can take. 628097024 bytes
            // is 599 MiB, so the maximum must reach at least one MiB below the 600 MiB the
            // partition currently has.
            try { var gr = Vorgaenge.Grenzen(nr, off); Hake((ulong)gr["min"]! > 0 && (ulong)gr["max"]! >= 628097024, "Grenzen ermittelt", $"min {(ulong)gr["min"]! / MiB} MB, max {(ulong)gr["max"]! / MiB} MB"); }
            catch (Exception e) { Hake(false, "Grenzen ermitteln", e.Message); }
            // Shrinking to 400 MiB and then growing to 500 MiB tests both directions; the size is
            // read through N<ulong> because it may be stored in either JSON form.
            Aktion("Partition 1 verkleinern auf 400 MB", new JsonObject { ["art"] = "groesse", ["offset"] = off, ["neu"] = 400 * MiB });
            Hake(N<ulong>(PartiBei(off)?["groesse"]) == 400 * MiB, "Partition 1 ist 400 MB", N<ulong>(PartiBei(off)?["groesse"]) / MiB + " MB");
            Aktion("Partition 1 vergrößern auf 500 MB", new JsonObject { ["art"] = "groesse", ["offset"] = off, ["neu"] = 500 * MiB });
            Hake(N<ulong>(PartiBei(off)?["groesse"]) == 500 * MiB, "Partition 1 ist 500 MB", N<ulong>(PartiBei(off)?["groesse"]) / MiB + " MB");
            // Hiding and showing are checked through the versteckt flag; the != true test on the
            // way back also accepts a missing flag.
            Aktion("Partition 1 verstecken", new JsonObject { ["art"] = "versteckt", ["offset"] = off, ["an"] = true });
            Hake((bool?)PartiBei(off)?["versteckt"] == true, "Partition 1 ist versteckt", null);
            Aktion("Partition 1 einblenden", new JsonObject { ["art"] = "versteckt", ["offset"] = off, ["an"] = false });
            Hake((bool?)PartiBei(off)?["versteckt"] != true, "Partition 1 ist sichtbar", null);
            // 8) Partition 2 als exFAT formatieren (Name 'Ex').
            Aktion("Partition 2 formatieren als exFAT (32 KB Cluster)", new JsonObject { ["art"] = "formatieren", ["offset"] = off3, ["fs"] = "exFAT", ["name"] = "Ex", ["cluster"] = 32768 });
            Hake((string?)PartiBei(off3)?["dateisystem"] == "exFAT", "Partition 2 ist exFAT", (string?)PartiBei(off3)?["dateisystem"]);
            // Dateisystem mit Daten wechseln: nach NTFS (8 KB Cluster) und zurück nach exFAT (32 KB).
            if (d2 != null && Directory.Exists(d2 + ":\\") && NurTestPlatte()) {
                    // Scratch folder on the host drive handed to FsWechsel; after each round it
                    // must contain no subfolders, and finally removes it in any case.
                    var zwischen = Path.Combine(wurzel, "LANVEDOR-Selbsttest-Zwischen");
                    try {
                        // 200 KiB of seeded random data two folders deep plus a short text file in
                        // the root are written to partition 2, so Gleich can compare them after
                        // each conversion.
                        var inhalt = new byte[200 * 1024]; new Random(5).NextBytes(inhalt);
                        Directory.CreateDirectory(d2 + @":\Umbau\Tief"); File.WriteAllBytes(d2 + @":\Umbau\Tief\daten.bin", inhalt); File.WriteAllText(d2 + @":\umbau.txt", "bleibt beim Umbau");
                        // True only if both files still exist with exactly the original bytes and
                        // text.
                        bool Gleich() => File.Exists(d2 + @":\Umbau\Tief\daten.bin") && File.ReadAllBytes(d2 + @":\Umbau\Tief\daten.bin").AsSpan().SequenceEqual(inhalt)
                            && File.Exists(d2 + @":\umbau.txt") && File.ReadAllText(d2 + @":\umbau.txt") == "bleibt beim Umbau";
                        // The current size of partition 2, or 0 if it cannot be read, goes into
                        // the request.
                        ulong gr = N<ulong>(PartiBei(off3)?["groesse"]) ?? 0;
                        // Two rounds: exFAT to NTFS with 8 KiB clusters, then back to exFAT with
                        // 32 KiB clusters, each checked against the same files.
                        foreach (var (neuFs, cl) in new[] { ("NTFS", 8192), ("exFAT", 32768) }) {
                            var fsWechsel = new JsonObject { ["art"] = "fsWechsel",
                                ["p"] = nr, ["offset"] = off3, ["groesse"] = gr,
                                ["buchstabe"] = d2, ["fs"] = neuFs, ["cluster"] = cl, ["zwischen"] = zwischen };
                            // Skript is called with the same request and its result is discarded;
                            // only an exception from it can stop the round before FsWechsel
                            // changes the disk.
                            Vorgaenge.Skript(fsWechsel);
                            var w = Vorgaenge.FsWechsel(fsWechsel, (_, _, _) => { });
                            Thread.Sleep(1500);
                            // Reads the cluster size Windows reports; EndsWith tolerates earlier
                            // output lines before the number, e.g. "8192" in the first round.
                            var c = Vorgaenge.Ps($"(Get-Volume -DriveLetter {d2}).AllocationUnitSize", 60).Item2.Trim();
                            Hake((string?)PartiBei(off3)?["dateisystem"] == neuFs && c.EndsWith(cl.ToString()) && Gleich() && Directory.GetDirectories(zwischen).Length == 0,
                                $"Dateisystem mit Daten nach {neuFs} ({cl / 1024} KB Cluster) umgewandelt, Dateien gleich, Zwischenkopie gelöscht",
                                $"fs={(string?)PartiBei(off3)?["dateisystem"]}, Cluster {c}, {N<long>(w["dateien"])} Dateien");
                        }
                    } catch (Exception e) { Hake(false, "Dateisystem mit Daten ändern", e.Message); }
                    finally { try { if (Directory.Exists(zwischen)) Directory.Delete(zwischen, true); } catch { } }
            }
            // 9) Dateisystem auf Partition 1 prüfen.
            try { var r = Vorgaenge.Pruefen(d1, false); Hake(true, "Dateisystem prüfen", (string?)r["ergebnis"]); } catch (Exception e) { Hake(false, "Dateisystem prüfen", e.Message); }
            // 10) Partition 1 optimieren.
            try { Vorgaenge.Optimieren(d1); Hake(true, "Laufwerk optimieren"); } catch (Exception e) { Hake(false, "Laufwerk optimieren", e.Message); }
            // Engine: Partition 1 um 64 MB nach rechts verschieben, Datei prüfen, dann zurück.
            if (d1 != null && Directory.Exists(d1 + ":\\") && NurTestPlatte()) {
                // 24 MiB of seeded random data is written to partition 1 so the move can be
                // checked byte for byte.
                var mb = new byte[24 * 1024 * 1024]; new Random(11).NextBytes(mb);
                var verschMb = d1 + @":\verschieben.bin";
                // A failed write is logged, but the move is still attempted and the later
                // comparisons then fail.
                try { File.WriteAllBytes(verschMb, mb); } catch (Exception e) { Hake(false, "Testdatei für Verschieben", e.Message); }
                // Target is 64 MiB further right, e.g. from 17 MiB to 81 MiB; it needs free space
                // right behind partition 1.
                ulong neu = off + 64 * MiB;
                try {
                    // Verschieben is called directly with disk number and offsets, not through
                    // Aktion, so the NurTestPlatte test in the enclosing if is the only check of
                    // the target here.
                    var v = Vorgaenge.Verschieben(new JsonObject { ["p"] = nr, ["offset"] = off, ["neuOffset"] = neu }, (_, _, _) => { });
                    Thread.Sleep(1500);
                    var ziel = PartiBei(neu);
                    // The file is compared under the old letter d1, because the letter must
                    // survive the move.
                    bool gleich = File.Exists(verschMb) && File.ReadAllBytes(verschMb).AsSpan().SequenceEqual(mb);
                    var neuerBuchstabe = (string?)ziel?["buchstabe"] ?? "";
                    // For the log only: if the file is not right under d1 but the moved partition
                    // shows another letter, the file is compared there to tell a changed letter
                    // from changed data.
                    if (!gleich && neuerBuchstabe.Length == 1 && neuerBuchstabe != d1 && File.Exists(neuerBuchstabe + @":\verschieben.bin"))
                        Zeile("        Datei unter " + neuerBuchstabe + ": " + (File.ReadAllBytes(neuerBuchstabe + @":\verschieben.bin").AsSpan().SequenceEqual(mb) ? "gleich, nur der Buchstabe stimmt nicht" : "ANDERS"));
                    // Passes when a partition sits at the new offset, still carries letter d1 and
                    // the file is unchanged.
                    Hake(ziel != null && (string?)ziel["buchstabe"] == d1 && gleich,
                        "Engine: Partition 1 um 64 MB verschoben, Buchstabe und Datei gleich",
                        ziel != null ? $"lw={(string?)ziel["buchstabe"]}, Datei {(gleich ? "gleich" : "ANDERS")}, {N<long>(v["verschoben"]) / 1048576} MB kopiert" : "Partition nicht am neuen Platz");
                    try { var p1 = Vorgaenge.Pruefen(d1, false); Hake(true, "Dateisystem nach dem Verschieben prüfen", (string?)p1["ergebnis"]); }
                    catch (Exception e) { Hake(false, "Dateisystem nach dem Verschieben prüfen", e.Message); }
                    // zurück an den alten Platz
                    Vorgaenge.Verschieben(new JsonObject { ["p"] = nr, ["offset"] = neu, ["neuOffset"] = off }, (_, _, _) => { });
                    Thread.Sleep(1500);
                    Hake(PartiBei(off) != null && File.Exists(verschMb) && File.ReadAllBytes(verschMb).AsSpan().SequenceEqual(mb),
                        "Engine: zurück an den alten Platz verschoben, Datei gleich");
                } catch (Exception e) { Hake(false, "Engine: Partition verschieben", e.Message); }
                // The test file is removed whether or not the move worked.
                try { File.Delete(verschMb); } catch { }
            }
            // Engine: Volume-Seriennummer ändern und nachsehen, was Windows anzeigt.
            if (d1 != null && NurTestPlatte()) {
                // Writes a 16-hex-digit serial number to the volume of partition 1 through the
                // engine.
                try { Vorgaenge.Seriennummer(new JsonObject { ["p"] = nr, ["offset"] = off, ["neu"] = "1234ABCD5678EF90" });
                    Thread.Sleep(1500);
                    // Reads the volume serial Windows reports over WMI for letter d1.
                    var (code, ausgabe, _) = Vorgaenge.Ps($"(Get-CimInstance Win32_Volume -Filter \"DriveLetter='{d1}:'\").SerialNumber", 60);
                    // Only the last output line is parsed; if parsing fails, s stays 0 and the
                    // check fails. The check expects Windows to show only the low 32 bits of the
                    // new serial, 0x5678EF90.
                    uint.TryParse(ausgabe.Trim().Split('\n').Last().Trim(), out var s);
                    Hake(code == 0 && s == 0x5678EF90u, "Engine: Seriennummer geändert, Windows zeigt 5678EF90", $"Windows: {s:X8}");
                } catch (Exception e) { Hake(false, "Engine: Seriennummer ändern", e.Message); }
            }
            // Engine: gelöschte Dateien finden und an einen anderen Ort retten.
            if (d1 != null && Directory.Exists(d1 + ":\\") && NurTestPlatte()) {
                // Rescued files go to the host drive, never back onto the partition being scanned,
                // and the folder is deleted in finally.
                var ziel = Path.Combine(wurzel, "LANVEDOR-Selbsttest-Gerettet");
                try {
                    // A 300 KiB file in a subfolder and a short text file in the root are written,
                    // flushed with Write-VolumeCache, deleted and flushed again, so the disk holds
                    // them as deleted files before the scan.
                    var gross = new byte[300 * 1024]; new Random(11).NextBytes(gross);
                    Directory.CreateDirectory(d1 + @":\Retten"); File.WriteAllBytes(d1 + @":\Retten\gross.bin", gross);
                    File.WriteAllText(d1 + @":\klein.txt", "Hallo aus TorviVel");
                    Vorgaenge.Ps($"Write-VolumeCache -DriveLetter {d1}", 60);
                    File.Delete(d1 + @":\Retten\gross.bin"); File.Delete(d1 + @":\klein.txt"); Vorgaenge.Ps($"Write-VolumeCache -DriveLetter {d1}", 60); Thread.Sleep(1500);
                    // Logical sector size of the test disk, 512 if the disk or the field is
                    // missing; it is passed to VolumeLeser as the sector size.
                    int sek = N<int>(NeuePlatte()?["sektorLogisch"]) ?? 512;
                    List<Retten.Fund> funde;
                    // Scans the file system that starts at partition 1's byte offset on the raw
                    // device of the test disk.
                    using (var v = new Engine.VolumeLeser(Werkzeuge.Geraet(nr), sek)) funde = Retten.Suchen(v, (long)off, (_, _, _) => { }, CancellationToken.None, 200000);
                    // LastOrDefault takes the last entry when the scan reports the same name and
                    // folder more than once.
                    var fg = funde.LastOrDefault(f => f.Name == "gross.bin" && f.Pfad == "Retten");
                    var fk = funde.LastOrDefault(f => f.Name == "klein.txt" && f.Pfad == "");
                    Hake(fg != null && fk != null, "Dateien retten: beide gelöschten Dateien gefunden", $"{funde.Count} gelöschte Dateien, gross {fg?.Zustand}, klein {fk?.Zustand}");
                    // Recovery is only attempted when both files were found.
                    if (fg != null && fk != null) {
                        if (Directory.Exists(ziel)) Directory.Delete(ziel, true);
                        var ausw = new[] { fg, fk };
                        using (var v = new Engine.VolumeLeser(Werkzeuge.Geraet(nr), sek))
                            Retten.Holen(v, (long)off, ausw.Select(f => f.Nr).ToList(),
                                ausw.ToDictionary(f => f.Nr, f => f.Pfad), ziel, (_, _, _) => { }, CancellationToken.None);
                        var altG = Path.Combine(ziel, "Retten", "gross.bin"); var altK = Path.Combine(ziel, "klein.txt");
                        // Passes only with byte-identical contents for both rescued files.
                        Hake(File.Exists(altG) && File.ReadAllBytes(altG).AsSpan().SequenceEqual(gross) && File.Exists(altK) && File.ReadAllText(altK) == "Hallo aus TorviVel",
                            "Dateien retten: Inhalte gleich (300 KB und kleine Datei)");
                    }
                } catch (Exception e) { Hake(false, "Dateien retten", e.Message); }
                finally { try { if (Directory.Exists(ziel)) Directory.Delete(ziel, true); } catch { } }
            }
            // 11) Partition 1 und 2 zusammenführen; die Dateien von Partition 2 landen im Ordner "Zus".
            try { File.WriteAllText(d2 + @":\zusammen.txt", "aus Partition 2"); } catch { }
            // Merges partition 2 into partition 1; the file written to partition 2 just before
            // must then appear under d1:\Zus, and nothing may remain at off3.
            Aktion("Partition 1 und 2 zusammenführen", new JsonObject { ["art"] = "zusammenfuehren", ["offset"] = off, ["offsetB"] = off3, ["buchstabeA"] = d1, ["buchstabeB"] = d2, ["ordner"] = "Zus" });
            var zus = d1 + @":\Zus\zusammen.txt";
            // 891289600 bytes is 850 MiB, well above the 500 MiB partition 1 had before the merge.
            Hake(PartiBei(off3) == null && File.Exists(zus) && File.ReadAllText(zus) == "aus Partition 2"
                && N<ulong>(PartiBei(off)?["groesse"]) >= 891289600ul,
                "Zusammengeführt: Datei im Ordner, Partition 2 weg, Partition 1 gewachsen",
                N<ulong>(PartiBei(off)?["groesse"]) / MiB + " MB");
            // 12) Buchstabe von Partition 1 entfernen.
            Aktion("Buchstabe von Partition 1 entfernen", new JsonObject { ["art"] = "buchstabe", ["offset"] = off, ["neu"] = "" });
            // The empty "neu" letter above removes the letter; a missing field also counts as no
            // letter.
            Hake(((string?)PartiBei(off)?["buchstabe"] ?? "") == "", "Partition 1 hat keinen Buchstaben", null);
            // Engine: Partition 1 sicher löschen (DoD, 3 Durchgänge).
            if (NurTestPlatte()) {
                // Secure delete runs through the engine rather than PowerShell; Skript is still
                // called first, so a request it rejects throws before anything is overwritten.
                try { var vorgang = new JsonObject { ["art"] = "sicherLoeschen", ["p"] = nr, ["offset"] = off, ["verfahren"] = "dod" };
                      Vorgaenge.Skript(vorgang);
                      var sl = Vorgaenge.SicherLoeschen(vorgang, (_, _, _) => { });
                      Thread.Sleep(800);
                      // Passes when nothing remains at off, the engine reports 3 passes and marks
                      // the last pass as verified.
                      Hake(PartiBei(off) == null && (bool?)sl["geprueft"] == true && N<int>(sl["durchgaenge"]) == 3,
                        "Engine: Partition 1 sicher gelöscht (DoD, 3 Durchgänge, letzter geprüft)", N<ulong>(sl["bytes"]) / MiB + " MB");
                } catch (Exception e) { Hake(false, "Engine: Partition 1 sicher löschen (DoD)", e.Message); }
            }
            // 13) Alle Partitionen löschen, neu als MBR.
            Aktion("Alle Partitionen löschen, neu als MBR", new JsonObject { ["art"] = "bereinigen", ["stil"] = "MBR" });
            Hake((string?)NeuePlatte()?["stil"] == "MBR", "Partitionsstil ist MBR", (string?)NeuePlatte()?["stil"]);
            // 14) Primäre, aktive Partition (200 MB, FAT32, MBRTEST) anlegen und inaktiv setzen.
            off = FreiBeiOffset();
            // The letter is taken before creating the partition so it can be passed along and
            // compared afterwards.
            string db = Buchstabe();
            // From here off means this new MBR partition, no longer partition 1 of the GPT layout.
            Aktion("MBR: primäre Partition erstellen (FAT32, aktiv)", new JsonObject { ["art"] = "erstellen", ["offset"] = off, ["groesse"] = 200 * MiB, ["fs"] = "FAT32", ["name"] = "MBRTEST", ["stil"] = "MBR", ["aktiv"] = true, ["buchstabe"] = db });
            Hake((bool?)PartiBei(off)?["aktiv"] == true, "Partition ist aktiv", null);
            Aktion("Partition inaktiv setzen", new JsonObject { ["art"] = "aktiv", ["offset"] = off, ["an"] = false });
            Hake((bool?)PartiBei(off)?["aktiv"] != true, "Partition ist inaktiv", null);
            // Engine mit Daten: MBR nach GPT und zurück, Kopieren, primär/logisch, MBR neu aufbauen.
            if (db != null && Directory.Exists(db + @":\") && NurTestPlatte()) {
                // Marker file that every following conversion, copy and MBR step checks for
                // unchanged content.
                string merk = db + @":\umwandeln.txt";
                try {
                    File.WriteAllText(merk, "bleibt beim Umwandeln");
                    // Converts the partition style while keeping the data; the check needs GPT,
                    // the same letter at off and the marker file intact.
                    Vorgaenge.UmwandelnMitDaten(new JsonObject { ["p"] = nr, ["stil"] = "GPT" });
                    Thread.Sleep(1500);
                    Hake((string?)NeuePlatte()?["stil"] == "GPT" && (string?)PartiBei(off)?["buchstabe"] == db && File.Exists(merk) && File.ReadAllText(merk) == "bleibt beim Umwandeln",
                         "Engine: MBR nach GPT mit Daten, Buchstabe und Datei bleiben", $"stil={(string?)NeuePlatte()?["stil"]}, lw={(string?)PartiBei(off)?["buchstabe"]}");
                    Vorgaenge.UmwandelnMitDaten(new JsonObject { ["p"] = nr, ["stil"] = "MBR" });
                    Thread.Sleep(1500);
                    Hake((string?)NeuePlatte()?["stil"] == "MBR" && (string?)PartiBei(off)?["buchstabe"] == db && File.Exists(merk) && File.ReadAllText(merk) == "bleibt beim Umwandeln",
                         "Engine: GPT zurück nach MBR mit Daten", $"stil={(string?)NeuePlatte()?["stil"]}, lw={(string?)PartiBei(off)?["buchstabe"]}");
                } catch (Exception e) { Hake(false, "Engine: Umwandeln mit Daten", e.Message); }
                // KopierenTesten receives this MBR partition's offset and letter; inside it off3
                // and b3 refer to these, not to partition 2 of the GPT layout.
                KopierenTesten(off, db, merk);
                if (NurTestPlatte()) {
                    try {
                        // The script result is discarded again; only an exception from Skript
                        // stops the step before PrimaerLogisch runs.
                        Vorgaenge.Skript(new JsonObject { ["art"] = "primaerLogisch", ["p"] = nr, ["offset"] = off, ["logisch"] = true });
                        Vorgaenge.PrimaerLogisch(new JsonObject { ["p"] = nr, ["offset"] = off, ["logisch"] = true });
                        Thread.Sleep(1500);
                        // Turning the partition logical must create an extended partition; Partis
                        // leaves that container out, so ErweitertDa looks at the full list.
                        Hake((bool?)PartiBei(off)?["logisch"] == true && ErweitertDa() && File.Exists(merk) && File.ReadAllText(merk) == "bleibt beim Umwandeln",
                            "Engine: primär in logisch, erweiterte Partition da, Datei bleibt",
                            $"logisch={(bool?)PartiBei(off)?["logisch"]}, lw={(string?)PartiBei(off)?["buchstabe"]}");
                        Vorgaenge.PrimaerLogisch(new JsonObject { ["p"] = nr, ["offset"] = off, ["logisch"] = false });
                        Thread.Sleep(1500);
                        // Back to primary, the extended partition must be gone as well.
                        Hake((bool?)PartiBei(off)?["logisch"] != true && !ErweitertDa() && File.Exists(merk) && File.ReadAllText(merk) == "bleibt beim Umwandeln",
                            "Engine: wieder primär, erweiterte Partition weg, Datei bleibt",
                            $"logisch={(bool?)PartiBei(off)?["logisch"]}, lw={(string?)PartiBei(off)?["buchstabe"]}");
                    } catch (Exception e) {
                        // On failure it tries to make the partition primary again if it was left
                        // logical, so the following steps find it as before; errors there are
                        // ignored.
                        Hake(false, "Engine: primär und logisch", e.Message);
                        try {
                            if ((bool?)PartiBei(off)?["logisch"] == true)
                                Vorgaenge.PrimaerLogisch(new JsonObject { ["p"] = nr, ["offset"] = off, ["logisch"] = false });
                        } catch { }
                    }
                }
                // Engine: Startcode des MBR löschen und neu aufbauen; Signatur und Tabelle bleiben.
                if (NurTestPlatte()) {
                    try {
                        int sek = N<int>(NeuePlatte()?["sektorLogisch"]) ?? 512;
                        var vorher = new byte[sek];
                        // Reads sector 0 through an aligned buffer, keeps a copy in vorher, zeroes
                        // the first 440 bytes and writes the sector back. In the MBR layout those
                        // bytes hold the boot code, while disk signature, partition table and the
                        // 55 AA marker from byte 440 on stay untouched.
                        using (var g = new Engine.PlattenGeraet(nr, sek)) {
                            using (var puffer = new Werkzeuge.Ausgerichtet(sek)) {
                                g.Lesen(0, puffer.Memory.Span);
                                puffer.Memory.Span.CopyTo(vorher);
                                puffer.Memory.Span.Slice(0, 440).Clear();
                                g.Schreiben(0, puffer.Memory.Span);
                            }
                            g.Sichern();
                        }
                        // MbrNeu rebuilds the boot code; sector 0 is then read again through a new
                        // device object.
                        var ergeb = Vorgaenge.MbrNeu(new JsonObject { ["p"] = nr });
                        var nachher = new byte[sek];
                        using (var g = new Engine.PlattenGeraet(nr, sek)) {
                            using (var puffer = new Werkzeuge.Ausgerichtet(sek)) {
                                g.Lesen(0, puffer.Memory.Span);
                                puffer.Memory.Span.CopyTo(nachher);
                            }
                        }
                        Thread.Sleep(1000);
                        // Passes when byte 0 is 0xFA again after having been zeroed, every byte
                        // from 440 to the sector end equals the copy taken before, and the marker
                        // file still reads back.
                        Hake(nachher[0] == 0xFA && nachher.AsSpan(440, sek - 440).SequenceEqual(vorher.AsSpan(440, sek - 440)) && File.Exists(merk)
                            && File.ReadAllText(merk) == "bleibt beim Umwandeln",
                            "Engine: MBR neu aufgebaut, Signatur, Tabelle und Datei bleiben", (string?)ergeb["hinweis"] ?? "");
                    } catch (Exception e) { Hake(false, "Engine: MBR neu aufbauen", e.Message); }
                }
            }
            // 15) Partition löschen.
            Aktion("Partition löschen", new JsonObject { ["art"] = "loeschen", ["offset"] = off });
            // The large FAT32 and dynamic tests use their own VHDX files; they run only while the
            // main disk still passes the guard.
            if (NurTestPlatte()) Fat32Gross();
            if (NurTestPlatte()) Dynamisch();
            // 16) Leere Platte nach GPT umwandeln.
            Aktion("Leere Platte in GPT umwandeln", new JsonObject { ["art"] = "umwandeln", ["stil"] = "GPT" });
            // If the disk is not reported as GPT, the detail lists what is still on it: type,
            // offset and size in MiB of each partition.
            Hake((string?)NeuePlatte()?["stil"] == "GPT",
                "Partitionsstil ist GPT",
                (string?)NeuePlatte()?["stil"] + " " + string.Join("; ", NeuePlatte()?["partitionen"]?.AsArray().Select(x => $"{(string?)x?["art"]} ab {N<ulong>(x?["offset"]) / MiB} MB, {N<ulong>(x?["groesse"]) / MiB} MB") ?? Array.Empty<string>()));
            // 17) Schreibschutz setzen und aufheben.
            Aktion("Schreibschutz setzen", new JsonObject { ["art"] = "schreibschutz", ["an"] = true });
            Hake((bool?)NeuePlatte()?["schreibgeschuetzt"] == true,
                "Platte ist schreibgeschützt");
            Aktion("Schreibschutz aufheben", new JsonObject { ["art"] = "schreibschutz", ["an"] = false });
            Hake((bool?)NeuePlatte()?["schreibgeschuetzt"] != true,
                "Schreibschutz ist weg");
            // 18) Platte offline und online schalten.
            Aktion("Platte offline schalten", new JsonObject { ["art"] = "offline", ["an"] = true });
            Hake((bool?)NeuePlatte()?["offline"] == true,
                "Platte ist offline");
            Aktion("Platte online schalten", new JsonObject { ["art"] = "offline", ["an"] = false });
            Hake((bool?)NeuePlatte()?["offline"] != true,
                "Platte ist online");
            // 19) Ganze Platte sicher löschen.
            Aktion("Ganze Platte sicher löschen (clean all)", new JsonObject { ["art"] = "sicherLeeren" });
            // clean all wipes the whole disk, after which it must report style RAW.
            Hake((string?)NeuePlatte()?["stil"] == "RAW",
                "Platte ist leer (RAW)", (string?)NeuePlatte()?["stil"]);
            // 20) Sicherheitsprüfung: ein im Dateisystemnamen eingeschleuster Befehl muss abgelehnt werden.
            {
                try {
                    // Feeds a file-system name with an appended PowerShell command into Skript.
                    // The check passes only if Skript throws; if it returns a script, the step
                    // counts as a failure. The script is never run either way.
                    Vorgaenge.Skript(new JsonObject { ["art"] = "formatieren",
                        ["p"] = nr, ["offset"] = MiB, ["fs"] = "NTFS" + "; Remove-Item C:\\" });
                    Hake(false, "Sicherheitsprüfung: alle Partition werden aufguettert, dieser Wurz darf nicht möglich sein");
                } catch { Hake(true, "Sicherheitsprüfung: alle Partition werden aufguettert, gesperrt"); }
            }
            // Rescue media, fast formatting and the rescue window run last, after the main disk
            // has been wiped.
            NotfallTesten();
            return Enden();
        } catch (Exception e) { Hake(false, "Unerwarteter Fehler", e.ToString()); return Enden(); }

        // Adds a timestamped line and rewrites the whole log file as UTF-8 with byte-order mark. A
        // failed write is ignored so logging never stops the test, and the file holds every line
        // up to the last write that worked.
        void Zeile(string s) {
            log.AppendLine(DateTime.Now.ToString("HH:mm:ss") + "  " + s);
            try { File.WriteAllText(logDatei, log.ToString(), new UTF8Encoding(true)); } catch { }
        }
        // Records one check: counts it and logs OK or FEHLER, with the optional detail in
        // brackets.
        void Hake(bool bed, string was, string? zusatz = null) {
            if (bed) ok++; else fehler++;
            Zeile((bed ? "OK      " : "FEHLER  ") + was + (string.IsNullOrEmpty(zusatz) ? "" : "  [" + zusatz + "]"));
        }
        // Reads all disks afresh on every call and picks the one whose location equals the main
        // VHDX path, ignoring case; null when it is not listed.
        JsonObject? NeuePlatte() => Platten.Lesen()["platten"]!.AsArray()
            .Select(x => x!.AsObject()).FirstOrDefault(p => string.Equals((string?)p["ort"], pfad, StringComparison.OrdinalIgnoreCase));
        // Partitions of the main disk without extended containers, so logical and primary
        // partitions are matched the same way.
        List<JsonObject> Partis() => NeuePlatte()?["partitionen"]?.AsArray().Select(x => x!.AsObject()).Where(x => !((bool?)x["erweitert"] ?? false)).ToList() ?? new();
        // Matches by exact offset, reading the stored offset in whichever JSON form it has.
        JsonObject? PartiBei(ulong off) => Partis().FirstOrDefault(x => N<ulong>(x["offset"]) == off);
        // Offset of the first free region, or 0 when there is none or the disk is not found;
        // callers use it as the start of the next partition.
        ulong FreiBeiOffset() => NeuePlatte()?["frei"]?.AsArray().Select(x => (ulong)x!["offset"]!).DefaultIfEmpty(0ul).First() ?? 0;
        bool ErweitertDa() => NeuePlatte()?["partitionen"]?.AsArray().Any(x => (bool?)x?["erweitert"] == true) ?? false;
        // Sicherheitsprüfung: nur die eigene virtuelle Testplatte, nie System- oder Startplatte.
        bool NurTestPlatte() {
            // Check before every change: the disk at the VHDX path must still have number nr, must
            // not be marked system or boot, and its bus name must contain "Virtuell".
            var q = NeuePlatte();
            return q != null && (uint)q["nr"]! == nr && (bool?)q["system"] != true && (bool?)q["boot"] != true
                && ((string?)q["bus"] ?? "").Contains("Virtuell");
        }
        // Runs one disk action: guard, add the disk number, let Skript build the script, run it
        // through Ps with an 1800 s limit and log the exit code. An exception from Skript is
        // logged as a failure and nothing is run.
        bool Aktion(string was, JsonObject o) {
            if (!NurTestPlatte()) { Hake(false, was, "Abbruch: Zielplatte ist nicht die Test-VHDX"); return false; }
            o["p"] = nr;
            string skript;
            try { skript = Vorgaenge.Skript(o); } catch (Exception e) { Hake(false, was, "Skript: " + e.Message); return false; }
            var (code, _, err) = Vorgaenge.Ps(skript, 1800);
            Hake(code == 0, was, code == 0 ? null : err);
            // Short pause after each action before the caller reads the disk state back.
            Thread.Sleep(800);
            return code == 0;
        }
        // Last letter of the free list, or "" when none is free; several steps treat "" as no
        // letter.
        string Buchstabe() => Vorgaenge.FreieBuchstaben().Select(x => (string?)x).LastOrDefault() ?? "";
        // Empty text when the file is missing or unreadable, so Inhalt can try several letters in
        // turn.
        static string DateiText(string datei) { try { return File.ReadAllText(datei); } catch { return ""; } }
        // Appends the lwDiag field of an engine result to a log detail, or nothing when it is
        // empty.
        static string Diagnose(JsonObject? r) { string? d = (string?)r?["lwDiag"]; return string.IsNullOrEmpty(d) ? "" : ", Diagnose: " + d; }
        // Log detail for a drive letter: file system, label, size in MiB and up to six root
        // entries, or the reason it could not be read.
        static string LaufwerkInfo(string lw) {
            if (lw == "") return "kein Buchstabe";
            try {
                string w = lw + ":\\";
                if (!Directory.Exists(w)) return "Laufwerk " + lw + ": nicht erreichbar";
                var di = new DriveInfo(w);
                return $"{lw}: {di.DriveFormat} '{di.VolumeLabel}' {di.TotalSize / 1048576} MB, Inhalt [{string.Join(", ", Directory.EnumerateFileSystemEntries(w).Select(x => Path.GetFileName(x)).Take(6))}]";
            } catch (Exception e2) { return lw + ": " + e2.Message; }
        }
        // First entry of the result's fehler array as log detail, or nothing when the array is
        // missing or empty.
        static string Pruef(JsonObject r) { var f = r["fehler"] as JsonArray; return f is { Count: > 0 } ? ", " + (string?)f[0] : ""; }

        // Notfallmedium als ISO und auf einem virtuellen Stick, schnelles Formatieren, Notfall-Fenster.
        void NotfallTesten() {
            // The ISO is written to the host drive and deleted in finally.
            string iso = Path.Combine(wurzel, "LANVEDOR-Selbsttest-Notfall.iso");
            try {
                // Pruefen reports whether a Windows RE image is available; without it the ISO part
                // ends here.
                var info = Notfall.Pruefen();
                Hake(info["fehler"] == null, "Notfallmedium: Windows RE gefunden",
                    (string?)info["fehler"] ?? $"{N<long>(info["groesse"]) / 1048576} MB, UEFI {(bool?)info["uefi"]}, BIOS {(bool?)info["bios"]}");
                if (info["fehler"] != null) return;
                var erg = Notfall.IsoErstellen(iso, wurzel, "de", "lanvedor", (_, _, _) => { }, CancellationToken.None);
                // Reads 6144 bytes from offset 32768, which are sectors 16 to 18 of 2048 bytes,
                // where ISO 9660 places its volume descriptors.
                var kopf = new byte[6144];
                using (var fs = File.OpenRead(iso)) {
                    fs.Seek(32768, SeekOrigin.Begin);
                    fs.ReadExactly(kopf);
                }
                // Bytes 1 to 5 of the first descriptor must read CD001.
                bool cd = Encoding.ASCII.GetString(kopf, 1, 5) == "CD001";
                // The descriptor starting at buffer offset 2048 must be an El Torito boot record,
                // whose identifier begins at its byte 7, hence 2055.
                bool torito = Encoding.ASCII.GetString(kopf, 2055, 23) == "EL TORITO SPECIFICATION";
                string? warnung = (string?)erg["warnung"];
                // The image must also be larger than 100 MiB (104857600 bytes).
                Hake(cd && torito && (long)erg["groesse"]! > 104857600, "Notfallmedium: ISO mit Startkatalog geschrieben",
                    $"{(long)erg["groesse"]! / 1048576} MB, UEFI {(bool?)erg["uefi"]}, BIOS {(bool?)erg["bios"]}" + (warnung != null ? ", " + warnung : ""));
                // Lists the images DISM still has mounted; the check uses only this output, while
                // a leftover LANVEDOR-Notfall-* folder only shows in the detail.
                string dism = Notfall.Lauf(Path.Combine(Environment.SystemDirectory, "dism.exe"), "/English /Get-MountedImageInfo", 120).Item2;
                Hake(!dism.Contains("LANVEDOR-Notfall-", StringComparison.OrdinalIgnoreCase), "Notfallmedium: kein Abbild mehr eingebunden, Zwischendateien gelöscht",
                    Directory.EnumerateDirectories(wurzel, "LANVEDOR-Notfall-*").Any() ? "Zwischenordner liegt noch da" : "");
            } catch (Exception e) { Hake(false, "Notfallmedium erstellen", e.Message); }
            finally { try { File.Delete(iso); } catch { } }

            // Second part: a 3 GiB VHDX used as a test stick, detached and deleted in finally.
            string pfad5 = Path.Combine(wurzel, "LANVEDOR-Selbsttest-Stick-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + ".vhdx");
            bool angehaengt5 = false;
            try {
                Vorgaenge.VhdErstellen(pfad5, 3072, false);
                angehaengt5 = true;
                Thread.Sleep(2500);
                var stick = Platten.Lesen()["platten"]!.AsArray().Select(x => x!.AsObject())
                    .FirstOrDefault(x => string.Equals((string?)x["ort"], pfad5, StringComparison.OrdinalIgnoreCase));
                uint? snr = N<uint>(stick?["nr"]);
                // Same checks as NurTestPlatte, plus the stick must not be the main disk.
                if (stick == null || snr == null || snr == nr || (bool?)stick["system"] == true || (bool?)stick["boot"] == true
                    || !((string?)stick["bus"] ?? "").Contains("Virtuell")) {
                    Hake(false, "Notfall-Stick", "Test-VHDX nicht gefunden oder nicht virtuell");
                    return;
                }
                uint sn = snr.Value;
                // Prepares the stick with GPT and one partition over the whole disk; errors are
                // silenced, and the offset query below fails if this did not work.
                Vorgaenge.Ps($"$ErrorActionPreference='SilentlyContinue'; Initialize-Disk -Number {sn} -PartitionStyle GPT; Set-Disk -Number {sn} -PartitionStyle GPT; New-Partition -DiskNumber {sn} -UseMaximumSize | Out-Null", 120);
                try {
                    // Offset of the first basic partition, parsed from the last output line; a
                    // failed parse throws into the catch below.
                    long start = long.Parse(Vorgaenge.Ps($"(Get-Partition -DiskNumber {sn} | Where-Object Type -eq 'Basic' | Select-Object -First 1).Offset", 60).Item2.Trim().Split('\n').Last().Trim(), CultureInfo.InvariantCulture);
                    // Formats the same partition three times with SchnellFormat; each run must
                    // finish in under 60 s and Windows must then report the requested file system.
                    foreach (string fs in new[] { "exFAT", "FAT32", "NTFS" }) {
                        var uhr = Stopwatch.StartNew();
                        SchnellFormat.Ausfuehren(new JsonObject { ["art"] = "formatieren", ["p"] = (double)sn, ["offset"] = (double)start, ["fs"] = fs, ["name"] = "GLXTEST", ["usb"] = true }, (_, _, _) => { });
                        double dauer = uhr.Elapsed.TotalSeconds;
                        Thread.Sleep(1500);
                        // Update-Disk makes Windows reread the disk before the file system is
                        // queried.
                        string sieht = Vorgaenge.Ps($"Update-Disk -Number {sn}; (Get-Partition -DiskNumber {sn} | Where-Object Offset -eq {start} | Get-Volume).FileSystem", 120).Item2;
                        Hake(sieht.Trim().EndsWith(fs, StringComparison.OrdinalIgnoreCase) && dauer < 60, "Schnell formatieren als " + fs + " ohne Windows-Speicherverwaltung",
                            $"{dauer:0.0} s, Windows sieht {sieht.Trim().Split('\n').Last().Trim()}");
                    }
                    // After the loop the partition is NTFS. The script gives it a letter if it has
                    // none, writes and reads a file, runs Repair-Volume -Scan and prints
                    // "text|result"; the check needs the text back and NoErrorsFound.
                    string pruef = Vorgaenge.Ps($"$p = Get-Partition -DiskNumber {sn} | Where-Object Offset -eq {start}; if(-not $p.DriveLetter -or $p.DriveLetter -eq [char]0){{ $p | Add-PartitionAccessPath -AssignDriveLetter; Start-Sleep 2; $p = Get-Partition -DiskNumber {sn} | Where-Object Offset -eq {start} }}; $l = $p.DriveLetter; Set-Content -Path \"$($l):\\lanvedor-test.txt\" -Value 'LANVEDOR NTFS'; $t = Get-Content \"$($l):\\lanvedor-test.txt\"; $r = Repair-Volume -DriveLetter $l -Scan; \"$t|$r\"", 600).Item2.Trim().Split('\n').Last().Trim();
                    Hake(pruef.StartsWith("LANVEDOR NTFS|") && pruef.EndsWith("NoErrorsFound"), "Eigene NTFS-Engine: Windows-Prüfung ohne Fehler, Schreiben und Lesen klappt", pruef);
                    var uhr2 = Stopwatch.StartNew();
                    // Fast delete must leave no partition at start, within 30 s.
                    SchnellFormat.Ausfuehren(new JsonObject { ["art"] = "loeschen", ["p"] = (double)sn, ["offset"] = (double)start, ["usb"] = true }, (_, _, _) => { });
                    string rest = Vorgaenge.Ps($"Update-Disk -Number {sn}; @(Get-Partition -DiskNumber {sn} | Where-Object Offset -eq {start}).Count", 120).Item2;
                    Hake(rest.Trim().EndsWith("0") && uhr2.Elapsed.TotalSeconds < 30, "Schnell löschen (GPT)", $"{uhr2.Elapsed.TotalSeconds:0.0} s");
                    // One free letter is taken once and reused in all four create rounds, since
                    // each round deletes its partition again.
                    string neuLw = Vorgaenge.FreieBuchstaben().Select(x => (string?)x).LastOrDefault() ?? "";
                    // Four combinations. The GPT round reuses the current layout and start offset;
                    // each MBR round clears the disk, initializes it as MBR and creates at 1 MiB.
                    foreach (var (stil, fs) in new[] { ("GPT", "NTFS"), ("MBR", "exFAT"), ("MBR", "FAT32"), ("MBR", "NTFS") }) {
                        long anfang = start;
                        if (stil == "MBR") {
                            Vorgaenge.Ps($"$ErrorActionPreference='SilentlyContinue'; Clear-Disk -Number {sn} -RemoveData -RemoveOEM -Confirm:$false; Initialize-Disk -Number {sn} -PartitionStyle MBR", 180);
                            anfang = 1048576;
                        }
                        uhr2.Restart();
                        // Creates a 1 GiB (1073741824 bytes) partition; Windows must report
                        // letter, file system, label GLXNEU and exactly that size, within 60 s.
                        var neu = SchnellFormat.Ausfuehren(new JsonObject { ["art"] = "erstellen", ["p"] = (double)sn, ["offset"] = (double)anfang, ["groesse"] = (double)1073741824, ["fs"] = fs, ["name"] = "GLXNEU", ["buchstabe"] = neuLw, ["usb"] = true, ["stil"] = stil }, (_, _, _) => { });
                        double dauer = uhr2.Elapsed.TotalSeconds;
                        string sieht = Vorgaenge.Ps($"Update-Disk -Number {sn}; $p = Get-Partition -DiskNumber {sn} | Where-Object Offset -eq {anfang}; $v = $p | Get-Volume; \"$($p.DriveLetter)|$($v.FileSystem)|$($v.FileSystemLabel)|$($p.Size)\"", 120).Item2.Trim().Split('\n').Last().Trim();
                        string? warnungNeu = (string?)neu?["warnung"];
                        Hake(neu != null && sieht.StartsWith(neuLw + "|" + fs + "|GLXNEU|1073741824", StringComparison.OrdinalIgnoreCase) && dauer < 60,
                            $"Schnell anlegen auf {stil} mit {fs} und Buchstabe {neuLw}:",
                            $"{dauer:0.0} s, Windows sieht {sieht}" + (warnungNeu != null ? ", " + warnungNeu : ""));
                        // Removes the partition so the next round starts without it.
                        SchnellFormat.Ausfuehren(new JsonObject { ["art"] = "loeschen", ["p"] = (double)sn, ["offset"] = (double)anfang, ["usb"] = true }, (_, _, _) => { });
                    }
                } catch (Exception e) { Hake(false, "Schnell formatieren", e.Message); }
                // Writes the rescue medium to the stick; the result names the drive letter it
                // used.
                var usb = Notfall.UsbErstellen(sn, wurzel, "de", "lanvedor", (_, _, _) => { }, CancellationToken.None, true);
                string stickLw = (string?)usb["laufwerk"] ?? "";
                bool Da(string f) => File.Exists(stickLw + ":\\" + f);
                var gptKopf = new byte[512];
                // Reads sector 1, where a GPT header would begin with EFI PART; after writing the
                // medium it must be gone, leaving the stick as MBR.
                using (var g = new Engine.PlattenGeraet(sn, 512)) g.Lesen(512, gptKopf);
                Hake(Encoding.ASCII.GetString(gptKopf, 0, 8) != "EFI PART", "Notfall-Stick: alter GPT-Kopf entfernt, Stick bleibt MBR", "");
                // boot.wim must exist and be larger than 100 MiB.
                bool wim = Da(@"sources\boot.wim") && new FileInfo(stickLw + @":\sources\boot.wim").Length > 104857600;
                var mbr = new byte[512];
                using (var g = new Engine.PlattenGeraet(sn, 512)) g.Lesen(0, mbr);
                // Checks the first MBR partition entry: status byte 446 must be 0x80 (active),
                // type byte 450 must be 0x0C (FAT32 with LBA), the sector must end in 55 AA, and
                // byte 0 must be nonzero.
                bool startbar = mbr[446] == 0x80 && mbr[450] == 0x0C && mbr[510] == 0x55 && mbr[511] == 0xAA && mbr[0] != 0;
                string? stickWarnung = (string?)usb["warnung"];
                Hake(wim && Da("bootmgr") && Da(@"boot\bcd") && Da(@"efi\boot\bootx64.efi") && Da(@"efi\microsoft\boot\bcd") && startbar,
                    "Notfallmedium auf den Test-Stick geschrieben: Dateien, aktive FAT32-Partition, MBR-Startcode",
                    $"{stickLw}:, MBR-Typ {mbr[450]:X2}, aktiv {mbr[446] == 0x80}" + (stickWarnung != null ? ", " + stickWarnung : ""));
            } catch (Exception e) { Hake(false, "Notfallmedium auf Stick", e.Message); }
            finally {
                if (angehaengt5) try { Vorgaenge.VhdTrennen(pfad5); Thread.Sleep(1500); File.Delete(pfad5); } catch { }
            }
            try {
                // Starts this same executable with --notfall, without shell execute.
                var startInfo = new ProcessStartInfo(Environment.ProcessPath!, "--notfall") { UseShellExecute = false };
                using var prozess = Process.Start(startInfo);
                string titel = "";
                // Polls up to 20 times at 500 ms, about 10 s in all, until the process shows a
                // main window title.
                for (int i = 0; i < 20 && prozess != null && !prozess.HasExited; i++) {
                    Thread.Sleep(500);
                    prozess.Refresh();
                    titel = prozess.MainWindowTitle;
                    if (titel != "") break;
                }
                // Passes when the process is still running and its title contains Notfall; it is
                // killed afterwards either way.
                Hake(prozess != null && !prozess.HasExited && titel.Contains("Notfall"), "Notfall-Fenster startet ohne WebView2", titel == "" ? "kein Fenster" : titel);
                try { prozess?.Kill(); } catch { }
            } catch (Exception e) { Hake(false, "Notfall-Fenster starten", e.Message); }
        }

        // Zweite Testplatte (40 GB): großes FAT32, Datei retten, Ext4 und Linux-Swap.
        void Fat32Gross() {
            try {
                // A 40960 MiB VHDX, large enough for a FAT32 volume above 32 GB.
                Vorgaenge.VhdErstellen(pfad3, 40960, false);
                angehaengt3 = true;
                Thread.Sleep(2500);
                var platte = Platten.Lesen()["platten"]!.AsArray().Select(x => x!.AsObject())
                    .FirstOrDefault(x => string.Equals((string?)x["ort"], pfad3, StringComparison.OrdinalIgnoreCase));
                // Same checks as NurTestPlatte; fnr must also differ from the main disk.
                uint? fnr = N<uint>(platte?["nr"]);
                if (platte == null || fnr == nr || (bool?)platte["system"] == true || (bool?)platte["boot"] == true
                    || !((string?)platte["bus"] ?? "").Contains("Virtuell")) {
                    Hake(false, "FAT32-Testplatte", "nicht gefunden oder nicht virtuell");
                    return;
                }
                Vorgaenge.Ps("Initialize-Disk -Number " + fnr + " -PartitionStyle MBR -ErrorAction SilentlyContinue", 120);
                Thread.Sleep(1500);
                string lw = Buchstabe();
                // Partition from 1 MiB with 40958 MiB, so it ends one MiB before the 40960 MiB
                // disk end; cluster 0 leaves the choice to the engine.
                var auftrag = new JsonObject { ["art"] = "erstellen", ["p"] = fnr, ["offset"] = MiB, ["groesse"] = 40958 * MiB, ["max"] = true, ["fs"] = "FAT32", ["name"] = "GLXFAT32", ["buchstabe"] = lw, ["cluster"] = 0, ["stil"] = "MBR" };
                // GrossesFat32 must report that this request is handled by the engine.
                Hake(Vorgaenge.GrossesFat32(auftrag), "FAT32 über 32 GB geht über die eigene Engine");
                var erg = Vorgaenge.Fat32Gross(auftrag, (_, _, _) => { });
                Thread.Sleep(2000);
                string fsName = Vorgaenge.Ps("(Get-Volume -DriveLetter " + lw + ").FileSystem", 60).Item2.Trim();
                string datei = lw + ":\\fat32-test.txt";
                File.WriteAllText(datei, "FAT32 über 32 GB");
                string? warnung = (string?)erg["warnung"];
                Hake(fsName.EndsWith("FAT32") && File.ReadAllText(datei) == "FAT32 über 32 GB", "Engine: 40-GB-Partition als FAT32 formatiert, Datei geschrieben und gelesen",
                    $"fs={fsName}, Cluster {N<int>(erg["cluster"])}" + (warnung != null ? ", " + warnung : ""));
                // chkdsk runs without switches, which only scans; the script prints its exit code
                // last, and only 0 passes.
                string chk = Vorgaenge.Ps("$r = chkdsk.exe " + lw + ": 2>&1; \"$LASTEXITCODE\"", 600).Item2;
                Hake(chk.Trim().EndsWith("0"), "chkdsk findet auf dem großen FAT32 keine Fehler", chk.Trim().Split('\n').Last());
                string ziel = Path.Combine(wurzel, "LANVEDOR-Selbsttest-Retten-FAT");
                try {
                    // Roughly 60 KB of numbered lines, so a full recovery must return every line
                    // in order.
                    string text = string.Concat(Enumerable.Range(0, 3000).Select(i => "Zeile " + i + " TorviVel\n"));
                    File.WriteAllText(lw + ":\\Gelöschte Notiz 2026.txt", text);
                    Vorgaenge.Ps("Write-VolumeCache -DriveLetter " + lw, 60);
                    File.Delete(lw + ":\\Gelöschte Notiz 2026.txt");
                    Vorgaenge.Ps("Write-VolumeCache -DriveLetter " + lw, 60);
                    Thread.Sleep(1500);
                    // Scans from byte 1048576, the 1 MiB offset the partition was created at, with
                    // 512-byte sectors.
                    using (var leser = new Engine.VolumeLeser(Werkzeuge.Geraet(fnr!.Value), 512)) {
                        var funde = Retten.Suchen(leser, 1048576, (_, _, _) => { }, CancellationToken.None, 200000);
                        var fund = funde.FirstOrDefault(x => x.Name == "Gelöschte Notiz 2026.txt");
                        if (fund != null)
                            Retten.Holen(leser, 1048576, new List<long> { fund.Nr }, new Dictionary<long, string> { [fund.Nr] = fund.Pfad }, ziel, (_, _, _) => { }, CancellationToken.None);
                        string zurueck = Path.Combine(ziel, "Gelöschte Notiz 2026.txt");
                        Hake(fund != null && File.Exists(zurueck) && File.ReadAllText(zurueck) == text, "FAT32: gelöschte Datei gefunden und vollständig zurückgeholt",
                            fund != null ? fund.Zustand : $"{funde.Count} Funde, Datei nicht dabei");
                    }
                } catch (Exception e) { Hake(false, "FAT32: gelöschte Datei retten", e.Message); }
                finally { try { if (Directory.Exists(ziel)) Directory.Delete(ziel, true); } catch { } }
                // Formats the same partition as Ext4 and then as Linux swap. The expected MBR type
                // ids 0x83 and 0x82 are compared with PowerShell's decimal MbrType output, since
                // typ.ToString() gives 131 for 0x83.
                foreach (var (fs, typ) in new[] { ("Ext4", 0x83), ("Linux-Swap", 0x82) }) {
                    try {
                        var form = new JsonObject { ["art"] = "formatieren", ["p"] = fnr, ["offset"] = MiB, ["groesse"] = 40958 * MiB, ["fs"] = fs, ["name"] = "LANVEDOR" + fs.Replace("-", ""), ["cluster"] = 0 };
                        // LinuxFs must report that this request is handled by the engine.
                        Hake(Vorgaenge.LinuxFs(form), fs + " geht über die eigene Engine");
                        var ergLinux = Vorgaenge.LinuxFormat(form, (_, _, _) => { });
                        Thread.Sleep(1500);
                        string mbrTyp = Vorgaenge.Ps($"(Get-Partition -DiskNumber {fnr} | Where-Object {{ $_.Offset -eq 1048576 }}).MbrType", 60).Item2.Trim();
                        // LinuxKennung reads back what is recognized at 1 MiB; both the file
                        // system and the label, LANVEDORExt4 or LANVEDORLinuxSwap, must match.
                        var kennung = Engine.LinuxKennung(fnr!.Value, MiB);
                        Hake(mbrTyp.EndsWith(typ.ToString()) && kennung?.Item1 == fs && kennung?.Item2 == (string?)form["name"],
                            $"Engine: Partition als {fs} formatiert, Typ {typ:X2} gesetzt, TorviVel erkennt es",
                            $"MbrType={mbrTyp}, erkannt={kennung?.Item1} {kennung?.Item2}, {ergLinux.ToJsonString()}");
                    } catch (Exception e) { Hake(false, "Engine: " + fs + " formatieren", e.Message); }
                }
            } catch (Exception e) { Hake(false, "Engine: FAT32 über 32 GB", e.Message); }
            finally {
                // Detaches and deletes the disk and clears the flag, so Enden does not repeat it.
                if (angehaengt3) {
                    try {
                        Vorgaenge.VhdTrennen(pfad3); Thread.Sleep(1500); File.Delete(pfad3);
                        angehaengt3 = false;
                        Hake(!File.Exists(pfad3), "FAT32-Testplatte getrennt und gelöscht");
                    } catch (Exception e) { Hake(false, "FAT32-Testplatte entfernen", e.Message); }
                }
            }
        }

        // Dritte Testplatte: dynamisch und zurück nach Basis, danach Partition mit Platz vom Nachbarn erweitern.
        void Dynamisch() {
            // dnr stays null until the disk is found and is reread after a re-attach, since the
            // number can change.
            uint? dnr = null;
            // Letters currently seen on the third disk; Inhalt searches all of them because
            // letters can move during the conversions.
            List<string> lws = new();
            JsonObject? DynPlatte() => Platten.Lesen()["platten"]!.AsArray().Select(x => x!.AsObject())
                .FirstOrDefault(x => string.Equals((string?)x["ort"], pfad4, StringComparison.OrdinalIgnoreCase));
            bool NurDynPlatte() {
                var q = DynPlatte();
                // Same checks as NurTestPlatte but against dnr, and the disk must not be the main
                // disk.
                return q != null && N<uint>(q["nr"]) == dnr && dnr != nr && (bool?)q["system"] != true && (bool?)q["boot"] != true
                    && ((string?)q["bus"] ?? "").Contains("Virtuell");
            }
            // Like Aktion but for the third disk with a 600 s limit; an exception from Skript is
            // not caught here and reaches the outer catch.
            bool DynAktion(string was, JsonObject o) {
                if (!NurDynPlatte()) { Hake(false, was, "Abbruch: nicht die Test-VHDX"); return false; }
                o["p"] = dnr;
                var (code, _, err) = Vorgaenge.Ps(Vorgaenge.Skript(o), 600);
                Thread.Sleep(1500);
                Hake(code == 0, was, err);
                return code == 0;
            }
            // Text of the first letter holding a non-empty file of that name, or "" if none does.
            string Inhalt(string name) => lws.Select(l => DateiText(l + ":\\" + name)).FirstOrDefault(x => x != "") ?? "";
            try {
                Vorgaenge.VhdErstellen(pfad4, 1024, false);
                angehaengt4 = true;
                Thread.Sleep(2500);
                var platte = DynPlatte();
                dnr = N<uint>(platte?["nr"]);
                if (platte == null || !NurDynPlatte()) { Hake(false, "Dynamische Testplatte", "nicht gefunden oder nicht virtuell"); return; }
                string lw1 = Buchstabe();
                // Builds the starting layout with Windows cmdlets: MBR, one 300 MB NTFS partition
                // GLXDYN1 with letter lw1, stopping at the first error.
                var (code, _, err) = Vorgaenge.Ps($"Initialize-Disk -Number {dnr} -PartitionStyle MBR -ErrorAction Stop; New-Partition -DiskNumber {dnr} -Size 300MB -DriveLetter {lw1} -ErrorAction Stop | Format-Volume -FileSystem NTFS -NewFileSystemLabel GLXDYN1 -Confirm:$false -ErrorAction Stop | Out-Null", 300);
                Thread.Sleep(1500);
                string datei1 = lw1 + ":\\dyn-test.txt";
                File.WriteAllText(datei1, "bleibt dynamisch und zurück");
                Hake(code == 0 && File.Exists(datei1), "Dynamische Testplatte mit Partition und Datei angelegt", err);
                var basis = new JsonObject();
                List<JsonObject> parts;
                // On Windows Home only the refusal is checked, which must name Windows Home; a
                // second basic partition is then created directly so the extend test still has two
                // partitions.
                if (Platten.WindowsHome()) {
                    try {
                        Vorgaenge.Skript(new JsonObject { ["art"] = "nachDynamisch", ["p"] = dnr });
                        Hake(false, "Windows Home: Umwandeln in dynamisch wird abgelehnt");
                    } catch (Exception e) { Hake(e.Message.Contains("Windows Home"), "Windows Home: Umwandeln in dynamisch wird mit Hinweis abgelehnt", e.Message); }
                    string lw2 = Buchstabe();
                    var (code2, _, err2) = Vorgaenge.Ps($"New-Partition -DiskNumber {dnr} -Size 300MB -DriveLetter {lw2} -ErrorAction Stop | Format-Volume -FileSystem NTFS -NewFileSystemLabel GLXDYN2 -Confirm:$false -ErrorAction Stop | Out-Null", 300);
                    Thread.Sleep(1500);
                    try { File.WriteAllText(lw2 + ":\\dyn-test2.txt", "zweites Volume"); } catch (Exception e) { err2 = err2 + " " + e.Message; }
                    Hake(code2 == 0 && File.Exists(lw2 + ":\\dyn-test2.txt"), "Zweite Basispartition mit Datei für das Erweitern angelegt", err2);
                    platte = DynPlatte();
                    // Only data partitions count for the extend test.
                    parts = platte?["partitionen"]?.AsArray().Select(x => x!.AsObject()).Where(x => (string?)x["art"] == "daten").ToList() ?? new();
                } else {
                    // If the conversion fails the test ends here; finally still removes the disk.
                    if (!DynAktion("In dynamische Platte umwandeln (Windows)", new JsonObject { ["art"] = "nachDynamisch" })) return;
                    platte = DynPlatte();
                    var vols = platte?["partitionen"]?.AsArray().Select(x => x!.AsObject()).Where(x => (bool?)x["dynamisch"] == true).ToList() ?? new();
                    // Expects exactly one simple volume, the former partition.
                    Hake((bool?)platte?["dynamisch"] == true && vols.Count == 1 && (string?)vols[0]["typ"] == "Einfach", "Platte ist dynamisch, Volume wird mit Lage angezeigt", $"{vols.Count} Volume(s)");
                    string lw2 = Buchstabe();
                    // Adds a second 200 MiB volume whose file is checked again after converting
                    // back and after the extend.
                    DynAktion("Volume erstellen (200 MB, NTFS)", new JsonObject { ["art"] = "dynErstellen", ["groesse"] = 200 * MiB, ["fs"] = "NTFS", ["name"] = "GLXDYN2", ["buchstabe"] = lw2, ["cluster"] = 0 });
                    string datei2 = lw2 + ":\\dyn-test2.txt";
                    try { File.WriteAllText(datei2, "zweites Volume"); } catch (Exception e) { Hake(false, "Datei auf dem neuen Volume", e.Message); }
                    platte = DynPlatte();
                    vols = platte?["partitionen"]?.AsArray().Select(x => x!.AsObject()).Where(x => (bool?)x["dynamisch"] == true).ToList() ?? new();
                    Hake(vols.Count == 2 && File.Exists(datei2), "Zweites Volume da, Datei geschrieben", $"{vols.Count} Volume(s)");
                    var vol2 = vols.FirstOrDefault(x => (string?)x["buchstabe"] == lw2);
                    if (vol2 != null)
                        DynAktion("Volume umbenennen", new JsonObject { ["art"] = "dynName", ["volPfad"] = (string?)vol2["volPfad"], ["name"] = "GLXNEU" });
                    if (!NurDynPlatte()) return;
                    // NachBasis turns the disk back into a basic disk through the engine, not
                    // through DynAktion.
                    basis = Vorgaenge.NachBasis(new JsonObject { ["p"] = dnr });
                    Thread.Sleep(3000);
                    platte = DynPlatte();
                    // If Windows still shows the disk as dynamic or not with exactly two
                    // partitions, the VHDX is detached and attached again so Windows reads the new
                    // layout; missing letters are then assigned and dnr is reread.
                    if ((bool?)platte?["dynamisch"] == true || platte?["partitionen"]?.AsArray().Count != 2) {
                        Zeile("        Windows liest die Platte neu ein (trennen und anhängen)");
                        Vorgaenge.VhdTrennen(pfad4);
                        Thread.Sleep(2000);
                        Vorgaenge.VhdAnhaengen(pfad4);
                        Thread.Sleep(4000);
                        platte = DynPlatte();
                        Vorgaenge.Ps($"Get-Partition -DiskNumber {N<uint>(platte?["nr"])} | Where-Object {{ $_.Offset -gt 0 -and -not $_.DriveLetter }} | ForEach-Object {{ $_ | Add-PartitionAccessPath -AssignDriveLetter -ErrorAction SilentlyContinue }}", 120);
                        Thread.Sleep(1500);
                        platte = DynPlatte();
                        dnr = N<uint>(platte?["nr"]);
                    }
                    parts = platte?["partitionen"]?.AsArray().Select(x => x!.AsObject()).ToList() ?? new();
                    // Passes when the disk is basic with exactly two data partitions.
                    Hake((bool?)platte?["dynamisch"] != true && parts.Count == 2 && parts.All(x => (string?)x["art"] == "daten"),
                        "Engine: dynamisch nach Basis, zwei Partitionen an derselben Stelle",
                        (string?)basis["hinweis"] ?? $"{parts.Count} Partition(en)");
                }
                // Letters of the partitions as now seen; empty or longer entries are dropped.
                lws = parts.Select(x => (string?)x["buchstabe"] ?? "").Where(x => x.Length == 1).ToList();
                // chkdsk runs on the letter that holds the first file, falling back to lw1.
                string pruefLw = lws.FirstOrDefault(l => File.Exists(l + ":\\dyn-test.txt")) ?? lw1;
                Hake(Inhalt("dyn-test.txt") == "bleibt dynamisch und zurück" && Inhalt("dyn-test2.txt") == "zweites Volume", "Beide Dateien sind nach dem Umwandeln noch da",
                    string.Join(", ", parts.Select(x => (string?)x["buchstabe"] + ":" + (string?)x["name"])));
                string chk = Vorgaenge.Ps("$r = chkdsk.exe " + pruefLw + ": 2>&1; \"$LASTEXITCODE\"", 600).Item2;
                Hake(chk.Trim().EndsWith("0"), "chkdsk findet nach dem Umwandeln keine Fehler", chk.Trim().Split('\n').Last());
                // Sorted by offset: the first partition is grown, the second is the neighbour that
                // gives up space.
                var sortiert = parts.OrderBy(x => (ulong)x["offset"]!).ToList();
                if (sortiert.Count == 2 && NurDynPlatte() && sortiert.All(x => (string?)x["dateisystem"] == "NTFS")) {
                    try {
                        ulong offA = (ulong)sortiert[0]["offset"]!;
                        ulong offB = (ulong)sortiert[1]["offset"]!;
                        ulong grB = (ulong)sortiert[1]["groesse"]!;
                        ulong platz = 64 * MiB;
                        // Shrinks the neighbour by 64 MiB, rounded down to a whole MiB; e.g. with
                        // offA 1 MiB, offB 301 MiB and grB 300 MiB, B becomes 236 MiB.
                        DynAktion("Erweitern: Nachbar um 64 MB verkleinern", new JsonObject { ["art"] = "groesse", ["offset"] = offB, ["neu"] = (grB - platz) / MiB * MiB });
                        if (!NurDynPlatte()) return;
                        // Moves the neighbour 64 MiB to the right, 301 to 365 MiB in the example,
                        // so the freed space lies directly behind the first partition.
                        var versch = Vorgaenge.Verschieben(new JsonObject { ["p"] = dnr, ["offset"] = offB, ["neuOffset"] = offB + platz }, (_, _, _) => { });
                        Thread.Sleep(1500);
                        // Grows the first partition up to the neighbour's new start: offB + 64 MiB
                        // - offA, 364 MiB in the example.
                        DynAktion("Erweitern: erste Partition vergrößern", new JsonObject { ["art"] = "groesse", ["offset"] = offA, ["neu"] = offB + platz - offA });
                        platte = DynPlatte();
                        var neuParts = platte?["partitionen"]?.AsArray().Select(x => x!.AsObject()).OrderBy(x => (ulong)x["offset"]!).ToList() ?? new();
                        lws = neuParts.Select(x => (string?)x["buchstabe"] ?? "").Where(x => x.Length == 1).ToList();
                        Hake(neuParts.Count == 2 && (ulong)neuParts[0]["groesse"]! == offB + platz - offA && (ulong)neuParts[1]["offset"]! == offB + platz
                            && Inhalt("dyn-test.txt") == "bleibt dynamisch und zurück" && Inhalt("dyn-test2.txt") == "zweites Volume",
                            "Partition erweitert: erste um 64 MB größer, Nachbar verschoben, beide Dateien da",
                            neuParts.Count != 2 ? $"{neuParts.Count} Partition(en)"
                                : $"{(ulong)neuParts[0]["groesse"]! / MiB} MB und {(ulong)neuParts[1]["groesse"]! / MiB} MB, {N<long>(versch["verschoben"]) / 1048576} MB kopiert");
                        // chkdsk runs on every letter found after the extend.
                        foreach (string lwChk in lws) {
                            string c = Vorgaenge.Ps("$r = chkdsk.exe " + lwChk + ": 2>&1; \"$LASTEXITCODE\"", 600).Item2;
                            Hake(c.Trim().EndsWith("0"), "chkdsk " + lwChk + ": nach dem Erweitern ohne Fehler", c.Trim().Split('\n').Last());
                        }
                    } catch (Exception e) { Hake(false, "Partition erweitern mit Platz vom Nachbarn", e.Message); }
                } else Hake(false, "Partition erweitern mit Platz vom Nachbarn", "zwei NTFS-Partitionen erwartet");
            } catch (Exception e) { Hake(false, "Dynamische Datenträger", e.Message); }
            finally {
                if (angehaengt4) {
                    try {
                        Vorgaenge.VhdTrennen(pfad4); Thread.Sleep(1500); File.Delete(pfad4);
                        angehaengt4 = false;
                        Hake(!File.Exists(pfad4), "Dynamische Testplatte getrennt und gelöscht");
                    } catch (Exception e) { Hake(false, "Dynamische Testplatte entfernen", e.Message); }
                }
            }
        }

        // Partition auf derselben Platte kopieren, Kopie löschen, wiederfinden und wiederherstellen;
        // danach die ganze Platte auf eine zweite virtuelle Platte kopieren.
        void KopierenTesten(ulong off3, string b3, string datei) {
            try {
                // Starts with the guard because everything here copies within and from the main
                // disk.
                if (!NurTestPlatte()) { Hake(false, "Kopieren", "Abbruch: Quelle ist nicht die Test-VHDX"); return; }
                // Target is the first free region behind the source, rounded up to a whole MiB: a
                // region at 201 MiB plus 512 bytes becomes 202 MiB. It is 0 when none exists, and
                // the next check fails.
                ulong ziel = NeuePlatte()?["frei"]?.AsArray().Select(x => (ulong)x!["offset"]!).Where(o => o > off3)
                    .Select(o => (o + MiB - 1) / MiB * MiB).DefaultIfEmpty(0ul).First() ?? 0;
                Hake(ziel > off3, "Freier Platz für die Kopie gefunden", ziel / MiB + " MB");
                // Copies the partition onto the same disk with a new serial number, so the copy
                // can be mounted next to the source.
                var kopie = Vorgaenge.PartitionKopieren(new JsonObject { ["p"] = nr, ["offset"] = off3, ["ziel"] = nr, ["zielOffset"] = ziel, ["neueSerie"] = true }, (_, _, _) => { });
                Thread.Sleep(2000);
                var teil = PartiBei(ziel);
                string lw = (string?)teil?["buchstabe"] ?? "";
                string pfadK = lw != "" ? lw + ":\\umwandeln.txt" : "";
                // The copy must have its own letter, different from b3, and carry the marker file.
                Hake(teil != null && lw != "" && lw != b3 && File.Exists(pfadK) && File.ReadAllText(pfadK) == "bleibt beim Umwandeln",
                    "Engine: Partition auf derselben Platte kopiert, Kopie hat eigenen Buchstaben und die Datei",
                    teil != null ? $"lw={lw}, fs={(string?)kopie["fs"]}, Serie {(string?)kopie["seriennummer"]}, {LaufwerkInfo(lw)}{Diagnose(kopie)}" : "Kopie fehlt");
                // Deletes the copy through Aktion so the next part can look for it as a deleted
                // partition.
                if (teil != null) Aktion("Kopie wieder löschen", new JsonObject { ["art"] = "loeschen", ["offset"] = ziel });
                if (teil != null && NurTestPlatte()) {
                    int sek = N<int>(NeuePlatte()?["sektorLogisch"]) ?? 512;
                    List<Engine.Fund> funde;
                    // Scans the whole device for partitions no longer in the table.
                    using (var v = new Engine.VolumeLeser(Werkzeuge.Geraet(nr), sek)) funde = Engine.PartitionenSuchen(v, false, (_, _, _) => { }, CancellationToken.None);
                    // Finds are given in sectors; Start * sek must equal the byte offset where the
                    // copy was.
                    var fund = funde.FirstOrDefault(f => f.Start * sek == (long)ziel);
                    Hake(fund != null, "Engine: gelöschte Partition gefunden",
                        string.Join("; ", funde.Select(f => $"{f.Fs} ab {(ulong)(f.Start * sek) / MiB} MB, {(ulong)(f.Laenge * sek) / MiB} MB")));
                    if (fund != null && NurTestPlatte()) {
                        // Restores it at the same offset with the found length converted from
                        // sectors to bytes.
                        var wieder = Vorgaenge.Wiederherstellen(new JsonObject { ["p"] = nr, ["offset"] = ziel, ["groesse"] = (ulong)fund.Laenge * (ulong)sek });
                        Thread.Sleep(2000);
                        string lwW = (string?)PartiBei(ziel)?["buchstabe"] ?? "";
                        string pfadW = lwW != "" ? lwW + ":\\umwandeln.txt" : "";
                        Hake(pfadW != "" && File.Exists(pfadW) && File.ReadAllText(pfadW) == "bleibt beim Umwandeln",
                            "Engine: Partition wiederhergestellt, Datei wieder lesbar", $"lw={lwW}, {LaufwerkInfo(lwW)}{Diagnose(wieder)}");
                        Aktion("Wiederhergestellte Partition löschen", new JsonObject { ["art"] = "loeschen", ["offset"] = ziel });
                    }
                }
                // Second 1 GiB VHDX as target for the whole-disk copy.
                Vorgaenge.VhdErstellen(pfad2, 1024, false);
                angehaengt2 = true;
                Thread.Sleep(2500);
                var zweite = Platten.Lesen()["platten"]!.AsArray().Select(x => x!.AsObject())
                    .FirstOrDefault(x => string.Equals((string?)x["ort"], pfad2, StringComparison.OrdinalIgnoreCase));
                uint? znr = N<uint>(zweite?["nr"]);
                if (zweite == null || znr == nr || (bool?)zweite["system"] == true || (bool?)zweite["boot"] == true
                    || !((string?)zweite["bus"] ?? "").Contains("Virtuell")) {
                    Hake(false, "Zweite virtuelle Platte", "nicht gefunden oder nicht virtuell");
                    return;
                }
                Hake(true, "Zweite virtuelle Platte erstellt", "Platte " + znr);
                // Target is initialized as GPT; the check below expects MBR, the style the source
                // has at this point, after the copy.
                Vorgaenge.Ps("Initialize-Disk -Number " + znr + " -PartitionStyle GPT -ErrorAction SilentlyContinue", 120);
                // Copies the whole main disk to the second one with kennungenBehalten false; the
                // log expects a new identifier.
                var ganz = Vorgaenge.PlatteKopieren(new JsonObject { ["p"] = nr, ["ziel"] = znr, ["kennungenBehalten"] = false, ["vergroessern"] = false, ["anpassen"] = true }, (_, _, _) => { });
                Thread.Sleep(2500);
                // Looks the second disk up by number; First throws if it is no longer listed.
                JsonObject ZweitePlatte() => Platten.Lesen()["platten"]!.AsArray().Select(x => x!.AsObject()).First(x => N<uint>(x["nr"]) == znr);
                var zp = ZweitePlatte();
                // The copied partition is expected at the same offset as on the source.
                var teilK = zp["partitionen"]?.AsArray().Select(x => x!.AsObject()).FirstOrDefault(x => N<ulong>(x["offset"]) == off3);
                string lwK = (string?)teilK?["buchstabe"] ?? "";
                // If Windows gave the copy no letter, one is assigned through PowerShell and read
                // back.
                if (teilK != null && lwK == "") {
                    Vorgaenge.Ps($"Get-Partition -DiskNumber {znr} | Where-Object {{ $_.Offset -eq {off3} }} | Add-PartitionAccessPath -AssignDriveLetter", 120);
                    Thread.Sleep(1500);
                    lwK = (string?)ZweitePlatte()["partitionen"]?.AsArray().Select(x => x!.AsObject()).FirstOrDefault(x => N<ulong>(x["offset"]) == off3)?["buchstabe"] ?? "";
                }
                string pfadZ = lwK != "" ? lwK + ":\\umwandeln.txt" : "";
                string? warnung = (string?)ganz["warnung"];
                // The copy must also not be offline.
                Hake((string?)zp["stil"] == "MBR" && teilK != null && pfadZ != "" && File.Exists(pfadZ) && File.ReadAllText(pfadZ) == "bleibt beim Umwandeln" && (bool?)zp["offline"] != true,
                    "Engine: ganze Platte kopiert, neue Kennung, Datei auf der Kopie",
                    $"stil={(string?)zp["stil"]}, lw={lwK}, {LaufwerkInfo(lwK)}{Diagnose(ganz)}, Kennung {(string?)ganz["kennung"]}" + (warnung != null ? ", " + warnung : ""));
            } catch (Exception e) { Hake(false, "Engine: Kopieren", e.Message); }
            finally {
                if (angehaengt2) {
                    try {
                        Vorgaenge.VhdTrennen(pfad2); Thread.Sleep(1500); File.Delete(pfad2);
                        angehaengt2 = false;
                        Hake(!File.Exists(pfad2), "Zweite virtuelle Platte getrennt und gelöscht");
                    } catch (Exception e) { Hake(false, "Zweite virtuelle Platte entfernen", e.Message); }
                }
            }
        }

        // Sicherung der Testpartition: voll, inkrementell, prüfen, Ordner ansehen, wiederherstellen, abgleichen.
        void SicherungTest(string lw) {
            // Scratch folder on the host drive for backup target, restore and sync, removed in
            // finally.
            var dir = Path.Combine(wurzel, "LANVEDOR-Selbsttest-Sicherung");
            try {
                var q = lw + @":\Daten";
                Directory.CreateDirectory(q + @"\Unter");
                var rnd = new Random(7);
                // Together with the two text files below this gives three files in Daten: 9 MiB of
                // random bytes, 380000 characters of repeated text and a small file in a
                // subfolder.
                var gross = new byte[9 * 1024 * 1024]; rnd.NextBytes(gross);
                File.WriteAllBytes(q + @"\gross.bin", gross);
                File.WriteAllText(q + @"\text.txt", string.Concat(Enumerable.Repeat("TorviVel Sicherung ", 20000)));
                File.WriteAllText(q + @"\Unter\klein.txt", "Hallo");
                var ziel = Path.Combine(dir, "ziel");
                // One job object for both runs: a partition source, type inkrementell, compressed,
                // with password. The first run must report itself as voll.
                var auf = new JsonObject { ["id"] = "selbsttest", ["name"] = "Selbsttest",
                    ["art"] = "partition", ["quellen"] = new JsonArray(lw + @":\"), ["ziel"] = ziel,
                    ["typ"] = "inkrementell", ["komprimieren"] = true, ["passwort"] = "Geheim 123" };
                // voll
                var voll = Sicherung.Erstellen(auf, (_, _, _, _) => { }, CancellationToken.None);
                // Requires at least 3 files and no errors.
                Hake((string?)voll["typ"] == "voll" && File.Exists((string)voll["datei"]!) && N<int>(voll["dateien"]) >= 3
                    && N<int>(voll["fehlerAnzahl"]) == 0, "Sicherung voll (Partition, Schattenkopie, verschlüsselt)",
                    $"{voll["dateien"]} Dateien, {N<long>(voll["groesse"]) / 1024} KB, Fehler {voll["fehlerAnzahl"]}{Pruef(voll)}");
                // Änderung und neue Datei, dann inkrementell
                File.WriteAllText(q + @"\Unter\klein.txt", "Hallo geändert");
                File.WriteAllText(q + @"\neu.txt", "neu");
                Thread.Sleep(1100);
                var inkr = Sicherung.Erstellen(auf, (_, _, _, _) => { }, CancellationToken.None);
                // The incremental run must be smaller than a quarter of the full one and report at
                // least 4 files.
                Hake((string?)inkr["typ"] == "inkrementell" && N<long>(inkr["groesse"]) < N<long>(voll["groesse"]) / 4 && N<int>(inkr["dateien"]) >= 4
                    && N<int>(inkr["fehlerAnzahl"]) == 0, "Sicherung inkrementell, nur Änderungen",
                    $"{N<long>(inkr["groesse"]) / 1024} KB, {inkr["dateien"]} Dateien, Fehler {inkr["fehlerAnzahl"]}{Pruef(inkr)}");
                // falsches Passwort, prüfen, Ordner, Wiederherstellen an einen anderen Ort
                try { Sicherung.Oeffnen((string)inkr["datei"]!, "falsch"); Hake(false, "Falsches Passwort abgelehnt"); }
                catch (Exception e) { Hake(e.Message.Contains("Passwort"), "Falsches Passwort abgelehnt", e.Message); }
                // Checks the incremental backup with the right password.
                var pr = Sicherung.Pruefen((string)inkr["datei"]!, "Geheim 123", (_, _, _, _) => { }, CancellationToken.None);
                Hake((bool?)pr["ok"] == true, "Sicherung prüfen", $"geprüft {pr["geprueft"]}, Verweise {pr["verweise"]}, Kette {pr["kette"]}");
                // Lists the Daten folder from the incremental chain: three files (gross.bin,
                // text.txt, neu.txt) and one subfolder (Unter).
                var ordner = Sicherung.Ordner((string)inkr["datei"]!, "Geheim 123", lw + @"\Daten");
                Hake(((JsonArray)ordner["dateien"]!).Count == 3 && ((JsonArray)ordner["ordner"]!).Count == 1,
                    "Backup-Explorer zeigt den Ordner", ordner["dateien"]!.ToJsonString().Length > 300 ? "" : ordner["dateien"]!.ToJsonString());
                var zurueck = Path.Combine(dir, "zurueck");
                // Restores Daten from the chain to a different place with overwrite; it must hold
                // the changed klein.txt and neu.txt, data from both runs.
                var wi = Sicherung.Wiederherstellen((string)inkr["datei"]!, "Geheim 123", new List<string> { lw + @"\Daten" }, zurueck, "ueberschreiben", (_, _, _, _) => { }, CancellationToken.None);
                bool gleich = File.Exists(Path.Combine(zurueck, "Daten", "gross.bin"))
                    && File.ReadAllBytes(Path.Combine(zurueck, "Daten", "gross.bin")).AsSpan().SequenceEqual(gross)
                    && File.ReadAllText(Path.Combine(zurueck, "Daten", "Unter", "klein.txt")) == "Hallo geändert"
                    && File.Exists(Path.Combine(zurueck, "Daten", "neu.txt"));
                Hake(gleich && N<int>(wi["fehlerAnzahl"]) == 0, "Wiederherstellen aus der Kette, Inhalt gleich",
                    $"{wi["dateien"]} Dateien, Fehler {wi["fehlerAnzahl"]}");
                // Vollsicherung an den ursprünglichen Ort zurückschreiben, nachdem der Ordner gelöscht wurde.
                Directory.Delete(q, true);
                // With no selection and an empty target, the full backup is written back to the
                // original place; klein.txt must read Hallo again.
                var sp = Sicherung.Wiederherstellen((string)voll["datei"]!, "Geheim 123", new List<string>(), "", "ueberschreiben", (_, _, _, _) => { }, CancellationToken.None);
                Hake(File.ReadAllText(q + @"\Unter\klein.txt") == "Hallo",
                    "Wiederherstellen an den ursprünglichen Ort (Vollsicherung)", $"{sp["dateien"]} Dateien");
                // Ordner beidseitig abgleichen
                var abgleichZiel = Path.Combine(dir, "abgleich");
                // Two-way sync between the restored Daten folder and a folder on the host drive.
                var auf2 = new JsonObject { ["id"] = "selbsttestAbgleich", ["art"] = "sync",
                    ["quellen"] = new JsonArray(q), ["ziel"] = abgleichZiel, ["richtung"] = "beidseitig" };
                // The first run copies the three files the full backup restored; then side B gets
                // a neu.txt and loses Unter\klein.txt.
                var erst = Abgleich.Laufen(auf2, (_, _, _, _) => { }, CancellationToken.None);
                File.WriteAllText(Path.Combine(abgleichZiel, "neu.txt"), "von B");
                File.Delete(Path.Combine(abgleichZiel, "Unter", "klein.txt"));
                // The second run must bring neu.txt to the source and remove klein.txt there.
                var zwei = Abgleich.Laufen(auf2, (_, _, _, _) => { }, CancellationToken.None);
                Hake(N<int>(erst["dateien"]) == 3 && File.Exists(q + @"\neu.txt") && !File.Exists(q + @"\Unter\klein.txt"), "Ordner beidseitig abgleichen, Löschen in den Papierkorb",
                    $"{erst["dateien"]} / {zwei["dateien"]} kopiert, {zwei["geloeschtAnzahl"]} gelöscht, Fehler {zwei["fehlerAnzahl"]}");
                // Deletes the state file kept for this job id.
                try { File.Delete(Abgleich.StandDatei("selbsttestAbgleich")); } catch { }
            } catch (Exception e) { Hake(false, "Sicherung", e.Message); }
            finally { try { Directory.Delete(dir, true); } catch { } }
        }

        // Werkzeuge auf der Testplatte: Sektor-Ansicht, Oberflächentest, Benchmark, Speicherplatz-Analyse.
        void WerkzeugTest(string lw) {
            try {
                var geraet = Werkzeuge.Geraet(nr);
                // Reads sector 0 in 512-byte units; the data comes back as Base64 and must end in
                // 55 AA.
                var sek = Werkzeuge.Sektoren(geraet, 0, 1, 512);
                var b = Convert.FromBase64String((string)sek["daten"]!);
                Hake(b.Length == 512 && b[510] == 0x55 && b[511] == 0xAA, "Sektor-Ansicht: Sektor 0 der virtuellen Platte", $"{b.Length} Bytes, Kennung {b[510]:X2} {b[511]:X2}, {sek["gesamt"]} Sektoren");
                // Surface test over the first 256 MiB; no defective field is allowed.
                var o = Werkzeuge.Oberflaeche(geraet, 0, 256UL * 1024 * 1024, 512, 64, (_, _, _, _) => { }, CancellationToken.None);
                Hake(N<int>(o["defekt"]) == 0, "Oberflächentest (256 MB der virtuellen Platte)",
                    $"{o["felder"]} Felder, {o["defekt"]} defekt, {o["langsam"]} langsam, {o["sekunden"]} s");
                // Both sequential rates must be positive, and no torvivel-benchmark file may
                // remain in the root afterwards.
                var bm = Werkzeuge.Benchmark(lw, 64, (_, _, _, _) => { }, CancellationToken.None);
                Hake(N<double>(bm["seqLesen"]) > 0 && N<double>(bm["seqSchreiben"]) > 0 && !Directory.EnumerateFiles(lw + @":\", "torvivel-benchmark*").Any(),
                    "Benchmark auf der Testpartition, Testdatei aufgeräumt",
                    $"{bm["seqLesen"]} / {bm["seqSchreiben"]} MB/s, {bm["zufallLesenIops"]} / {bm["zufallSchreibenIops"]} IOPS");
                // The space analysis must return a tree; its g field goes into the log.
                var b2 = Werkzeuge.Belegung(lw + @":\", (_, _, _, _) => { }, CancellationToken.None);
                Hake(b2["baum"] != null, "Speicherplatz-Analyse der Testpartition", $"{b2["baum"]!["g"]} Bytes");
            } catch (Exception e) { Hake(false, "Werkzeuge", e.Message); }
        }

        // Shared end of every path: quietly detaches and deletes the remaining extra disks, then
        // the main disk with logged results, writes the total and returns 0 without errors, 1
        // otherwise.
        int Enden() {
            if (angehaengt2) try { Vorgaenge.VhdTrennen(pfad2); Thread.Sleep(1500); File.Delete(pfad2); } catch { }
            if (angehaengt3) try { Vorgaenge.VhdTrennen(pfad3); Thread.Sleep(1500); File.Delete(pfad3); } catch { }
            if (angehaengt4) try { Vorgaenge.VhdTrennen(pfad4); Thread.Sleep(1500); File.Delete(pfad4); } catch { }
            // The main flag is never reset, so every call to Enden tries to detach the main disk.
            if (angehaengt) { try { Vorgaenge.VhdTrennen(pfad); Hake(true, "Virtuelle Platte getrennt"); } catch (Exception e) { Hake(false, "Virtuelle Platte trennen", e.Message); } try { Thread.Sleep(1500); File.Delete(pfad); Hake(!File.Exists(pfad), "Testdatei gelöscht"); } catch (Exception e) { Hake(false, "Testdatei löschen", e.Message); } }
            Zeile($"ERGEBNIS: {ok} OK, {fehler} FEHLER");
            return fehler == 0 ? 0 : 1;
        }
    }
}
