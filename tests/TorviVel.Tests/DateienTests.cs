/*
 * Drives the service's file, recovery, tool and health commands end to end through Dienst.Rufen,
 * mostly via helper D, which fails the test unless the reply says ok and returns only its "d"
 * payload. Each test gets a fresh service and fresh folders or disk images from Hilfe, then checks
 * the real files on disk against the reply. The pause test and the surface scan also listen on
 * d.Ereignis, because progress only arrives there. The recovery tests build real FAT, exFAT and
 * NTFS images with external tools and then delete a file by hand in the image bytes.
 */
using System.Runtime.InteropServices;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using TorviVel.Kern;
using Xunit;

namespace TorviVel.Tests;

/// Dateien, Retten, Werkzeuge und Gesundheit über die Nachrichten der Seiten.
[Collection("Vorgaenge.Ersatz")]   // TORVIVEL_PROBE gilt für den ganzen Prozess, also nicht neben den anderen Plattentests
public class DateienTests
{
    /// <summary>
    /// The int shift gives 1048576, which becomes long here, so products such as 42 * MiB are
    /// computed in long.
    /// </summary>
    const long MiB = 1 << 20;

    /// <summary>
    /// The assert message joins the method name with the reply's "fehler" text, so a failing call
    /// shows why it was refused.
    /// </summary>
    static async Task<JsonNode> D(Dienst d, string m, object p)
    {
        var a = await d.Rufen(m, p);
        Assert.True((bool)a["ok"]!, m + ": " + a["fehler"]);
        return a["d"]!;
    }

    [Fact]
    public async Task OrdnerListeAnlegenUmbenennenLoeschenInfoKonflikte()
    {
        var (d, _, _) = Hilfe.NeuerDienst();
        string o = Hilfe.NeuerOrdner();
        File.WriteAllText(Path.Combine(o, ".versteckt"), "123");
        // The command returns the full path of the new folder, and the test writes a.txt into it.
        string neu = (string)(await D(d, "dateien.neuerOrdner", new { ordner = o, name = "Neu" }))!;
        File.WriteAllText(Path.Combine(neu, "a.txt"), "12345");
        string um = (string)(await D(d, "dateien.umbenennen", new { pfad = neu, neu = "Umbenannt" }))!;
        Assert.Equal(Path.Combine(o, "Umbenannt"), um);
        // A name containing a path separator must be refused with ok false and must not throw.
        Assert.False((await d.Rufen("dateien.neuerOrdner", new { ordner = o, name = "a/b" }))["ok"]!.GetValue<bool>());

        var liste = await D(d, "dateien.liste", new { pfad = o, versteckte = false });
        Assert.Equal("Umbenannt", (string)Assert.Single(liste["eintraege"]!.AsArray())!["n"]!);
        // With versteckte true the listing also shows ".versteckt", so it grows from 1 entry to 2.
        Assert.Equal(2, (await D(d, "dateien.liste", new { pfad = o, versteckte = true }))["eintraege"]!.AsArray().Count);
        var info = await D(d, "dateien.info", new { pfade = new[] { o } });
        // The counts include the root itself: .versteckt (3 bytes) plus Umbenannt/a.txt (5 bytes)
        // gives 8 bytes in 2 files, and o plus Umbenannt gives 2 folders.
        Assert.Equal((8L, 2, 2), ((long)info["groesse"]!, (int)info["dateien"]!, (int)info["ordner"]!));
        // Only the last name of each source is matched against the target folder, so
        // "/x/Umbenannt" conflicts and "/x/b.txt" does not.
        var konflikte = await D(d, "dateien.konflikte", new { quellen = new[] { "/x/Umbenannt", "/x/b.txt" }, ziel = o });
        Assert.Equal("Umbenannt", (string)Assert.Single(konflikte.AsArray())!);
        Assert.Contains((await D(d, "dateien.laufwerke", new { })).AsArray(), x => (string)x!["pfad"]! == "/");

        // With endgueltig false the reply still reports papierkorb false, and the folder must be
        // gone either way.
        var weg = await D(d, "dateien.loeschen", new { pfade = new[] { um }, endgueltig = false });
        Assert.False((bool)weg["papierkorb"]!);
        Assert.False(Directory.Exists(um));
    }

    [Theory]
    [InlineData("ueberschreiben", false, "neu", null)]
    [InlineData("ueberspringen", false, "alt", null)]
    [InlineData("neuere", false, "alt", null)]
    [InlineData("umbenennen", false, "alt", "a (2).txt")]
    [InlineData("ueberschreiben", true, "neu", null)]
    public async Task KopierenUndVerschiebenJeModus(string modus, bool verschieben, string danach, string? zweite)
    {
        var (d, _, _) = Hilfe.NeuerDienst();
        string q = Hilfe.NeuerOrdner(), z = Hilfe.NeuerOrdner();
        Directory.CreateDirectory(Path.Combine(q, "o"));
        File.WriteAllText(Path.Combine(q, "o", "b.txt"), "bbb");
        File.WriteAllText(Path.Combine(q, "a.txt"), "neu");
        File.WriteAllText(Path.Combine(z, "a.txt"), "alt");
        // Das Ziel ist neuer als die Quelle: "neuere" lässt es stehen.
        File.SetLastWriteTimeUtc(Path.Combine(q, "a.txt"), DateTime.UtcNow.AddHours(-1));
        // One plain file and one folder, so each mode is also checked on a recursive copy of
        // o/b.txt.
        string[] quellen = { Path.Combine(q, "a.txt"), Path.Combine(q, "o") };

        var s = await D(d, "dateien.kopieren", new { quellen, ziel = z, verschieben, modus, pruefen = true });
        Assert.Equal(("fertig", 0), ((string)s["phase"]!, (int)s["fehlerAnzahl"]!));
        Assert.Equal(danach, File.ReadAllText(Path.Combine(z, "a.txt")));
        Assert.Equal("bbb", File.ReadAllText(Path.Combine(z, "o", "b.txt")));
        if (zweite != null) Assert.Equal("neu", File.ReadAllText(Path.Combine(z, zweite)));
        // Only the skipping modes count a.txt as skipped; overwriting and renaming both write it.
        Assert.Equal(modus is "ueberspringen" or "neuere" ? 1 : 0, (int)s["uebersprungen"]!);
        // When copying, both sources must still exist; when moving, they must not both remain.
        Assert.Equal(!verschieben, File.Exists(quellen[0]) && Directory.Exists(quellen[1]));
    }

    [Fact]
    public async Task KopieAngehaltenWeiterUndAbgebrochen()
    {
        var (d, _, _) = Hilfe.NeuerDienst();
        string q = Hilfe.NeuerOrdner(), z = Hilfe.NeuerOrdner(), datei = Path.Combine(q, "gross.bin");
        // 3 MiB of seeded random bytes, so the final byte-for-byte compare catches a resume that
        // drops or repeats a block.
        var inhalt = new byte[3 * MiB];
        new Random(1).NextBytes(inhalt);
        File.WriteAllBytes(datei, inhalt);
        string danach = "dateien.weiter";
        // Continuations run asynchronously, so SetResult inside the event handler does not resume
        // the test body on the service's event thread.
        var angehalten = new TaskCompletionSource<JsonNode>(TaskCreationOptions.RunContinuationsAsynchronously);
        // Beim ersten Fortschritt hält die Seite an, noch bevor ein Byte kopiert ist; 300 ms später geht es weiter oder wird abgebrochen.
        d.Ereignis += e =>
        {
            var n = JsonNode.Parse(e)!;
            // Only the first copy progress event acts; later events return early once the source
            // is completed.
            if ((string?)n["d"]?["auftrag"] != "dateien.kopieren" || angehalten.Task.IsCompleted) return;
            // The pause reply carries the job id that weiter or abbrechen need later.
            var stand = D(d, "dateien.anhalten", new { id = (string)n["d"]!["extra"]!["id"]! }).Result;
            // danach is read when the delayed call runs, so the second run sends abbrechen without
            // a second handler.
            Task.Delay(300).ContinueWith(_ => d.Rufen(danach, new { id = (string)stand["id"]! }));
            angehalten.SetResult(stand);
        };
        var lauf = D(d, "dateien.kopieren", new { quellen = new[] { datei }, ziel = z });
        Assert.True((bool)(await angehalten.Task.WaitAsync(TimeSpan.FromSeconds(10)))["pause"]!);
        // The copy must still be waiting while paused, or the pause had no effect.
        Assert.False(lauf.IsCompleted);
        Assert.Equal("fertig", (string)(await lauf)["phase"]!);
        Assert.Equal(inhalt, File.ReadAllBytes(Path.Combine(z, "gross.bin")));

        // A fresh source re-arms the same handler for the second run.
        angehalten = new TaskCompletionSource<JsonNode>(TaskCreationOptions.RunContinuationsAsynchronously);
        danach = "dateien.abbrechen";
        z = Hilfe.NeuerOrdner();
        Assert.Equal("abgebrochen", (string)(await D(d, "dateien.kopieren", new { quellen = new[] { datei }, ziel = z }))["phase"]!);
        // A cancelled copy must not leave a partial target file behind.
        Assert.False(File.Exists(Path.Combine(z, "gross.bin")));
    }

    [DllImport("libc")] static extern int capget(int[] kopf, int[] daten);
    [DllImport("libc")] static extern int capset(int[] kopf, int[] daten);

    /// Ein Abgleich, für den die Dateirechte gelten wie für einen Benutzer: root legt auf einem eigenen
    /// Faden CAP_DAC_OVERRIDE und CAP_DAC_READ_SEARCH ab, solange er läuft.
    static JsonObject AbgleichOhneVorrecht(JsonObject auftrag) => Task.Factory.StartNew(() =>
    {
        // capget fills six ints for the header's version, and vorher keeps them so finally can
        // restore the thread's capabilities.
        int[] kopf = { 0x20080522, 0 }, daten = new int[6];
        Assert.Equal(0, capget(kopf, daten));
        var vorher = (int[])daten.Clone();
        // Clears bits 1 and 2 of the first effective word, which are the two DAC overrides named
        // above.
        daten[0] &= ~0b110;
        Assert.Equal(0, capset(kopf, daten));
        // Linux capabilities are per thread, so the work runs on a dedicated LongRunning thread
        // and Laufen sees only ordinary file modes.
        try { return Abgleich.Laufen(auftrag, (_, _, _, _) => { }, CancellationToken.None); }
        finally { capset(kopf, vorher); }
    }, TaskCreationOptions.LongRunning).Result;

    [Fact]
    public void AbgleichLoeschtNichtsUnterUnlesbarenOrdnernOderNachFehlgeschlagenerKopie()
    {
        string a = Hilfe.NeuerOrdner(), b = Hilfe.NeuerOrdner();
        foreach (var o in new[] { a, b })
        {
            Directory.CreateDirectory(Path.Combine(o, "zu"));
            File.WriteAllText(Path.Combine(o, "zu", "alt.txt"), "alt");
        }
        var auftrag = new JsonObject { ["id"] = Guid.NewGuid().ToString("N"), ["quellen"] = new JsonArray(a), ["ziel"] = b, ["richtung"] = "beidseitig" };
        // The first run makes zu/alt.txt exist on both sides, so a later failure could wrongly
        // look like a deletion.
        Abgleich.Laufen(auftrag, (_, _, _, _) => { }, CancellationToken.None);
        // Beidseitig: b/zu lässt sich nicht lesen, und die neue Datei kommt nicht nach b - zweimal.
        File.WriteAllText(Path.Combine(a, "neu.txt"), "neu");
        File.SetUnixFileMode(Path.Combine(b, "zu"), UnixFileMode.None);
        // b loses its write permission, so copying neu.txt into b fails, and reading b/zu also
        // fails.
        File.SetUnixFileMode(b, UnixFileMode.UserRead | UnixFileMode.UserExecute);
        // Repeating the run proves a failed run leaves no state that makes the next one delete
        // a/zu/alt.txt or a/neu.txt.
        for (int i = 0; i < 2; i++)
            Assert.Equal(2, (int)AbgleichOhneVorrecht(auftrag)["fehlerAnzahl"]!);
        Assert.True(File.Exists(Path.Combine(a, "zu", "alt.txt")));
        Assert.True(File.Exists(Path.Combine(a, "neu.txt")));
        // Einseitig mit Spiegeln: a/zu lässt sich nicht lesen, b/zu/alt.txt ist dort also nicht überzählig.
        File.SetUnixFileMode(Path.Combine(b, "zu"), UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        File.SetUnixFileMode(Path.Combine(a, "zu"), UnixFileMode.None);
        (auftrag["richtung"], auftrag["spiegeln"]) = ("einseitig", true);
        // A mirror would delete whatever in b has no match in a, but unread a/zu gives no match
        // list, so b/zu/alt.txt must stay.
        AbgleichOhneVorrecht(auftrag);
        Assert.True(File.Exists(Path.Combine(b, "zu", "alt.txt")));
    }

    [Theory]
    [InlineData("fat16")]
    [InlineData("fat32")]
    [InlineData("exfat")]
    [InlineData("ntfs")]
    public async Task GeloeschteDateiGefundenUndGerettet(string art)
    {
        // A 42 MiB disk holds a 40 MiB filesystem written at offset 1 MiB, which ends at 41 MiB.
        var (n, platte) = Hilfe.Platte(42 * MiB);
        // The FAT variants put the file under Ordner; exFAT and NTFS put it in the root, so pfad
        // is empty.
        string o = Path.GetDirectoryName(platte)!, name = "Lange Notiz 2026.bin", pfad = art.StartsWith("fat") ? "Ordner" : "";
        var inhalt = new byte[10000];
        new Random(3).NextBytes(inhalt);
        File.WriteAllBytes(Path.Combine(o, "quelle.bin"), inhalt);
        // mkfs.vfat -C creates 40960 KiB. For FAT16, 4 sectors per cluster keeps about 20480
        // clusters, inside the FAT16 cluster range; 1 sector per cluster would give about 81920.
        var schritte = art switch
        {
            "fat16" or "fat32" => new[] { ("mkfs.vfat", $"-C -F {art[3..]} -s {(art == "fat16" ? 4 : 1)} fs.img 40960"), ("mmd", "-i fs.img ::/Ordner"),
                ("mcopy", $"-i fs.img quelle.bin \"::/Ordner/{name}\""), ("mdel", $"-i fs.img \"::/Ordner/{name}\"") },
            "exfat" => new[] { ("truncate", "-s 40M fs.img"), ("mkfs.exfat", "fs.img") },
            _ => new[] { ("truncate", "-s 40M fs.img"), ("mkntfs", "-F -q -Q fs.img"), ("ntfscp", $"-f fs.img quelle.bin \"{name}\"") },
        };
        foreach (var (prog, arg) in schritte)
        {
            var r = Hilfe.Aufruf(prog, arg, o);
            Assert.True(r.Code == 0, prog + ": " + r.Ausgabe);
        }
        byte[] b = File.ReadAllBytes(Path.Combine(o, "fs.img"));
        // exFAT and NTFS files are deleted by patching the image bytes; the FAT variants were
        // already deleted by mdel.
        if (art == "exfat") ExfatGeloescht(b, name, inhalt);
        if (art == "ntfs") NtfsLoeschen(b, o, name);
        using (var platz = File.OpenWrite(platte)) { platz.Position = MiB; platz.Write(b); }

        var (d, _, _) = Hilfe.NeuerDienst();
        // Recovery must find the file through the same 1 MiB offset the image was written at.
        var funde = await D(d, "retten.suchen", new { platte = n, offset = MiB, sektor = 512 });
        var f = Assert.Single(funde.AsArray(), x => (string)x!["name"]! == name)!;
        Assert.Equal((pfad, 10000L, "gut"), ((string)f["pfad"]!, (long)f["groesse"]!, (string)f["zustand"]!));
        string ziel = Hilfe.NeuerOrdner();
        // Only the chosen find number and its folder are sent back, and the file must appear under
        // ziel/pfad/name.
        var erg = await D(d, "retten.holen", new { platte = n, offset = MiB, sektor = 512, funde = new[] { new { nr = (long)f["nr"]!, pfad } }, ziel });
        Assert.Equal(1, (int)erg["dateien"]!);
        Assert.Equal(inhalt, File.ReadAllBytes(Path.Combine(ziel, pfad, name)));
    }

    /// Ein gelöschter Eintragssatz im Stammordner (exfatprogs schreibt keine Dateien), die Daten am Ende des Datenbereichs.
    static void ExfatGeloescht(byte[] b, string name, byte[] inhalt)
    {
        // bps is bytes per sector and cb is bytes per cluster, both stored as powers of two in the
        // boot sector.
        int bps = 1 << b[108], cb = bps << b[109];
        // Cluster numbers start at 2, so cluster c lies (c - 2) clusters after the heap start
        // sector.
        long Lage(long c) => BitConverter.ToUInt32(b, 88) * (long)bps + (c - 2) * cb;
        // This is the first of the clusters that end the heap exactly. If cb were 4096, 10000
        // bytes would need 3 clusters, starting at count + 2 - 3.
        long erster = BitConverter.ToUInt32(b, 92) + 2 - (inhalt.Length + cb - 1) / cb;
        inhalt.CopyTo(b, Lage(erster));
        // Scans 32-byte entries until the first zero type byte, the first unused slot in the root
        // directory.
        long wurzel = Lage(BitConverter.ToUInt32(b, 96));
        while (b[wurzel] != 0) wurzel += 32;
        // Each name entry holds 15 UTF-16 characters, so the 20-character name needs 2 entries and
        // the set has 4 entries.
        int namen = (name.Length + 14) / 15;
        var satz = new byte[32 * (2 + namen)];
        (satz[0], satz[1], satz[4]) = (0x05, (byte)(1 + namen), 0x20);   // Datei, gelöscht
        (satz[32], satz[33], satz[35]) = (0x40, 3, (byte)name.Length);    // Stream, gelöscht, ohne Kette
        // Both lengths are set to the file size, so the whole content counts as valid.
        BitConverter.GetBytes((long)inhalt.Length).CopyTo(satz, 40);
        BitConverter.GetBytes((uint)erster).CopyTo(satz, 52);
        BitConverter.GetBytes((long)inhalt.Length).CopyTo(satz, 56);
        for (int i = 0; i < name.Length; i++)
        {
            // Marks each name entry as name type with the in-use bit clear.
            satz[64 + 32 * (i / 15)] = 0x41;
            BitConverter.GetBytes(name[i]).CopyTo(satz, 64 + 32 * (i / 15) + 2 + 2 * (i % 15));
        }
        // The set goes into the free slot, so the directory now holds a deleted file whose data
        // starts at erster.
        satz.CopyTo(b, wurzel);
    }

    /// Löschen wie NTFS: der MFT-Satz ist nicht mehr in Gebrauch, seine Cluster sind in $Bitmap frei.
    static void NtfsLoeschen(byte[] b, string o, string name)
    {
        // Cluster size is bytes per sector times sectors per cluster.
        int cl = BitConverter.ToUInt16(b, 11) * b[13];
        string Info(string was) => Hilfe.Aufruf("ntfsinfo", was + " -v fs.img", o).Ausgabe;
        (long Lcn, long Laenge) Lauf(string text)
        {
            // Takes the run that starts at VCN 0x0 and reads its LCN and length as hex.
            var m = Regex.Match(text, @"Runlist:.*\n\s*0x0\s+0x(\w+)\s+0x(\w+)");
            return (Convert.ToInt64(m.Groups[1].Value, 16), Convert.ToInt64(m.Groups[2].Value, 16));
        }
        string datei = Info($"-F \"/{name}\"");
        // ntfsinfo reports the file's MFT record number, which locates its record.
        long nr = long.Parse(Regex.Match(datei, @"Dumping Inode (\d+)").Groups[1].Value);
        // Starting from the MFT cluster, this uses 1024-byte records and clears the in-use bit in
        // the flags at record offset 0x16.
        b[BitConverter.ToInt64(b, 0x30) * cl + nr * 1024 + 0x16] &= 0xFE;
        // Inode 6 is $Bitmap, so this is the byte offset of its first run.
        long karte = Lauf(Info("-i 6")).Lcn * cl;
        var (lcn, laenge) = Lauf(datei);
        // Each cluster of the file maps to bit c % 8 of byte c / 8 in the bitmap, and that bit is
        // cleared.
        for (long c = lcn; c < lcn + laenge; c++) b[karte + c / 8] &= (byte)~(1 << (int)(c % 8));
    }

    [Fact]
    public async Task RettenNachDerTestzeitAbgelehnt()
    {
        var (d, _, ordner) = Hilfe.NeuerDienst();
        // A trial start 15 days back makes both recovery commands fail before they read the disk.
        File.WriteAllText(Path.Combine(ordner, "lizenz.json"), $"{{\"testBeginn\":\"{DateTimeOffset.UtcNow.AddDays(-15):o}\"}}");
        foreach (var m in new[] { "retten.suchen", "retten.holen" })
            Assert.Contains("Testzeit ist abgelaufen", (string)(await d.Rufen(m, new { platte = 0 }))["fehler"]!);
        // Werkzeuge bleiben frei.
        Assert.Equal(512, (int)(await D(d, "werkzeuge.sektoren", new { platte = Hilfe.Platte(MiB).Nummer }))["sektor"]!);
    }

    [Fact]
    public async Task BelegungGroessteUndArten()
    {
        var (d, _, _) = Hilfe.NeuerDienst();
        string o = Hilfe.NeuerOrdner();
        Directory.CreateDirectory(Path.Combine(o, "a"));
        Directory.CreateDirectory(Path.Combine(o, "b", "c"));
        foreach (var (datei, groesse) in new[] { ("a/x.bin", 3000), ("a/y.txt", 10), ("b/c/z.bin", 5000), ("w.txt", 20) })
            File.WriteAllBytes(Path.Combine(o, datei), new byte[groesse]);
        var e = await D(d, "werkzeuge.belegung", new { pfad = o });
        // Sizes 3000 + 10 + 5000 + 20 give 8030 bytes in 4 files, and a, b and b/c give 3 folders.
        Assert.Equal((8030L, 4, 3), ((long)e["baum"]!["g"]!, (int)e["baum"]!["d"]!, (int)e["baum"]!["o"]!));
        // b holds 5000 bytes and a holds 3010, so b is listed first.
        Assert.Equal("b", (string)e["baum"]!["k"]![0]!["n"]!);
        // The largest files are ordered by size across the whole tree, not by folder.
        Assert.Equal(new[] { "z.bin", "x.bin", "w.txt", "y.txt" }, e["groesste"]!.AsArray().Select(x => Path.GetFileName((string)x!["p"]!)));
        // .bin has x.bin and z.bin, 3000 + 5000 = 8000 bytes; .txt totals only 30.
        Assert.Equal((".bin", 8000L, 2), ((string)e["arten"]![0]!["e"]!, (long)e["arten"]![0]!["g"]!, (int)e["arten"]![0]!["n"]!));
    }

    [Fact]
    public async Task SektorenUndOberflaecheAufEinemAbbild()
    {
        var (d, _, _) = Hilfe.NeuerDienst();
        var (n, pfad) = Hilfe.Platte(4 * MiB);
        var muster = new byte[1024];
        new Random(2).NextBytes(muster);
        // Writes 1024 bytes at byte 2560, which is exactly LBA 5 and 6 with 512-byte sectors.
        using (var f = File.OpenWrite(pfad)) { f.Position = 5 * 512; f.Write(muster); }
        var s = await D(d, "werkzeuge.sektoren", new { platte = n, lba = 5, anzahl = 2, sektor = 512 });
        // 4 MiB / 512 = 8192 sectors.
        Assert.Equal(8192UL, (ulong)s["gesamt"]!);
        Assert.Equal(muster, Convert.FromBase64String((string)s["daten"]!));

        var felder = new List<int>();
        d.Ereignis += e =>
        {
            var x = JsonNode.Parse(e)!["d"];
            // Keeps the first value of each newly reported field, so the order in which fields
            // arrive is recorded.
            if ((string?)x?["auftrag"] == "werkzeuge.oberflaeche") lock (felder) felder.AddRange(x["extra"]!["neu"]!.AsArray().Select(f => (int)f![0]!));
        };
        // 100 fields were asked for but 4 come back, and each one must be reported exactly once,
        // in order.
        var o = await D(d, "werkzeuge.oberflaeche", new { platte = n, von = 0, laenge = 0, sektor = 512, felder = 100 });
        Assert.Equal((4, 0L), ((int)o["felder"]!, (long)o["defekt"]!));
        Assert.Equal(new byte[4], Convert.FromBase64String((string)o["stufen"]!));
        Assert.Equal(new[] { 0, 1, 2, 3 }, felder);
    }

    [Fact]
    public async Task BenchmarkKlein()
    {
        var (d, _, _) = Hilfe.NeuerDienst();
        string o = Hilfe.NeuerOrdner();
        var e = await D(d, "werkzeuge.benchmark", new { laufwerk = o, mib = 1 });
        // Asked for 1 MiB, the reply reports 64, so the size in the reply is not simply the
        // request.
        Assert.Equal(64, (int)e["mib"]!);
        foreach (var wert in new[] { "seqSchreiben", "seqLesen", "zufallLesenIops", "zufallSchreibenIops" })
            Assert.True((double)e[wert]! > 0, wert);
        // The benchmark must leave no test files in the drive folder.
        Assert.Empty(Directory.GetFiles(o));
    }

    [Fact]
    public async Task GesundheitAusDerProbe()
    {
        var (d, _, ordner) = Hilfe.NeuerDienst();
        string probe = Path.Combine(ordner, "probe.json");
        // Disk 1 has no entry under "smart", which leads to the error text below.
        File.WriteAllText(probe, """{"platten":[{"nr":0,"name":"Testplatte","groesse":1000,"gesundheit":"Fehlerfrei"},{"nr":1,"name":"USB"}],"smart":{"0":{"temperatur":35,"betriebsstunden":1200}}}""");
        // The variable is read by the whole process, so it is cleared in finally and the test
        // collection keeps other disk tests from running alongside.
        Environment.SetEnvironmentVariable("TORVIVEL_PROBE", probe);
        try
        {
            var g = (await D(d, "werkzeuge.gesundheit", new { })).AsArray();
            Assert.Equal(("Testplatte", 35, 1200), ((string)g[0]!["name"]!, (int)g[0]!["werte"]!["temperatur"]!, (int)g[0]!["werte"]!["betriebsstunden"]!));
            Assert.Equal("Keine Probewerte.", (string)g[1]!["werte"]!["fehler"]!);
        }
        finally { Environment.SetEnvironmentVariable("TORVIVEL_PROBE", null); }
    }
}
