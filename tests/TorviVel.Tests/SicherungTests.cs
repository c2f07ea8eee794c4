/*
 * Runs backups, restores, sync jobs and remote targets through Dienst.Rufen, each test on a fresh
 * service and folder from Hilfe.NeuerDienst. Saved jobs are stored under an id and then run by id;
 * unsaved ones are passed whole as auftrag. Ok asserts success and returns the payload, so each
 * step fails with the service's own error text. The licence file in the service folder decides
 * whether new runs are allowed.
 */
using System.Text.Json.Nodes;
using TorviVel.Kern;
using Xunit;

namespace TorviVel.Tests;

/// Sicherungen, Wiederherstellen, Abgleich und entfernte Ziele, wie die Seiten sie über Dienst.Aufruf rufen.
public class SicherungTests
{
    static void Schreiben(string pfad, string inhalt)
    {
        // Creates missing parent folders so nested test paths can be written directly.
        Directory.CreateDirectory(Path.GetDirectoryName(pfad)!);
        File.WriteAllText(pfad, inhalt);
    }

    static JsonNode Ok(JsonObject antwort)
    {
        // On failure, the service's error text becomes the assertion message.
        Assert.True((bool)antwort["ok"]!, (string?)antwort["fehler"]);
        return antwort["d"]!;
    }

    /// Ordner o/Docs mit a.txt und sub/b.txt.
    static string Docs(string o)
    {
        // Two files at two depths, so restores and exclusions can be checked per folder.
        string q = Path.Combine(o, "Docs");
        Schreiben(q + "/a.txt", "eins");
        Schreiben(q + "/sub/b.txt", "zwei");
        return q;
    }

    [Fact]
    public async Task Voll_Inkrementell_Differentiell_Behalten_Zeitplan_Abbrechen()
    {
        var (d, _, o) = Hilfe.NeuerDienst();
        string q = Docs(o), ziel = Path.Combine(o, "ziel");
        var ereignisse = new List<string>();
        d.Ereignis += ereignisse.Add;
        // behalten = 1 keeps one full backup; the returned value is the job id.
        string id = (string)Ok(await d.Rufen("sicherungen.speichern", new { name = "Docs", quellen = new[] { q }, ziel, behalten = 1 }))!;
        async Task<JsonNode> Sichern(string typ)
        {
            // Waits past a full second so each backup's creation time differs from the previous
            // one.
            Thread.Sleep(1100);   // "erstellt" zählt Sekunden
            // Saving again under the same id changes only the backup type before the run.
            Ok(await d.Rufen("sicherungen.speichern", new { id, name = "Docs", quellen = new[] { q }, ziel, behalten = 1, typ }));
            return Ok(await d.Rufen("sicherungen.ausfuehren", new { id }));
        }
        var voll = await Sichern("voll");
        // Both files of the tree go into the first full backup.
        Assert.Equal(2, (int)voll["dateien"]!);
        Assert.Contains(ereignisse, e => e.StartsWith("{\"e\":\"fortschritt\",\"d\":{\"auftrag\":\"sicherungen.ausfuehren\""));
        File.WriteAllText(q + "/a.txt", "eins neu");
        var inkr = await Sichern("inkrementell");
        Assert.Equal("inkrementell", (string)inkr["typ"]!);
        File.WriteAllText(q + "/sub/b.txt", "zwei neu");
        await Sichern("differentiell");
        var liste = Ok(await d.Rufen("sicherung.liste", new { id })).AsArray();
        // The list is newest first.
        Assert.Equal(["differentiell", "inkrementell", "voll"], liste.Select(k => (string)k!["typ"]!));
        // The differential backup's base is the full backup, not the incremental one.
        Assert.Equal((string)liste[2]!["id"]!, (string)liste[0]!["basis"]!);

        // Die inkrementelle Sicherung holt die unveränderte Datei aus der vollen.
        string aus = Path.Combine(o, "aus");
        Ok(await d.Rufen("sicherung.wiederherstellen", new { datei = (string)inkr["datei"]!, ziel = aus }));
        // The changed file comes from the incremental backup itself.
        Assert.Equal("eins neu", File.ReadAllText(aus + "/Docs/a.txt"));
        // The unchanged file comes from the full backup it builds on.
        Assert.Equal("zwei", File.ReadAllText(aus + "/Docs/sub/b.txt"));

        // Eine volle Sicherung behalten: die neue volle räumt die drei älteren weg.
        Assert.Equal(3, (await Sichern("voll"))["geloescht"]!.AsArray().Count);
        Assert.Single(Ok(await d.Rufen("sicherung.liste", new { ordner = ziel })).AsArray());
        Assert.True((bool)Ok(await d.Rufen("sicherungen.liste"))[0]!["zuletzt"]!["ok"]!);

        // --backup <id>
        Thread.Sleep(1100);
        // Runs the job as the scheduled path does, with the service folder and job id; 0 means
        // success.
        Assert.Equal(0, Sicherungen.OhneFenster(o, id));
        Assert.True((bool)Ok(await d.Rufen("sicherungen.liste"))[0]!["zuletzt"]!["zeitplan"]!);

        // Abbrechen: eine große Datei, abgebrochen, sobald die Sicherung läuft.
        var gross = new byte[64 << 20];
        Random.Shared.NextBytes(gross);
        Directory.CreateDirectory(o + "/gross");
        File.WriteAllBytes(o + "/gross/g.bin", gross);
        // Not awaited, so the cancel can be sent while this run is in progress.
        var lauf = d.Rufen("sicherungen.ausfuehren", new { auftrag = new { quellen = new[] { o + "/gross" }, ziel } });
        // Waits up to 10 seconds for the service to report a running backup.
        Assert.True(SpinWait.SpinUntil(() => d.SicherungLaeuft, 10000));
        Ok(await d.Rufen("sicherungen.abbrechen"));
        Assert.Equal("Abgebrochen.", (string)(await lauf)["fehler"]!);
        Assert.False(d.SicherungLaeuft);
        // The cancelled run leaves no partial *.teil file in the target.
        Assert.Empty(Directory.GetFiles(ziel, "*.teil"));

        // "\sub\" schließt den Ordner sub aus, nicht "subnotiz.txt" daneben.
        File.WriteAllText(q + "/subnotiz.txt", "drei");
        // Only a.txt and subnotiz.txt are counted: the pattern matches the folder sub but not
        // names that merely begin with sub.
        Assert.Equal(2, (int)Ok(await d.Rufen("sicherungen.ausfuehren", new { auftrag = new { quellen = new[] { q }, ziel, ausschluss = new[] { @"\sub\" } } }))["dateien"]!);
    }

    [Fact]
    public async Task Verschluesselt_Durchsuchen_Wiederherstellen_Pruefen()
    {
        var (d, _, o) = Hilfe.NeuerDienst();
        // Both sources end in a folder named Docs, which the backup must keep apart.
        string q1 = Docs(o + "/a"), q2 = Path.Combine(o, "b", "Docs");
        Schreiben(q2 + "/c.txt", "drei");
        var datei = (string)Ok(await d.Rufen("sicherungen.ausfuehren", new { auftrag = new { name = "Geheim", quellen = new[] { q1, q2 }, ziel = o + "/ziel", passwort = "pw" } }))["datei"]!;

        var a = await d.Rufen("sicherung.ordner", new { datei, pfad = "" });
        // Without a password, the listing only reports that one is needed.
        Assert.True((bool)a["passwort"]!);
        Assert.Equal("Das Passwort ist falsch.", (string)(await d.Rufen("sicherung.ordner", new { datei, passwort = "x", pfad = "" }))["fehler"]!);
        var wurzel = Ok(await d.Rufen("sicherung.ordner", new { datei, passwort = "pw", pfad = "" }));
        // The second Docs folder is renamed "Docs (2)" inside the backup.
        Assert.Equal(["Docs", "Docs (2)"], wurzel["ordner"]!.AsArray().Select(x => (string)x!["n"]!));
        var docs = Ok(await d.Rufen("sicherung.ordner", new { datei, passwort = "pw", pfad = "Docs" }));
        // Paths inside the backup use backslashes.
        Assert.Equal("Docs\\sub", (string)docs["ordner"]![0]!["p"]!);
        Assert.Equal("Docs\\a.txt", (string)docs["dateien"]![0]!["p"]!);
        // The uppercase search text C.T finds c.txt in the second folder.
        Assert.Equal("Docs (2)\\c.txt", (string)Ok(await d.Rufen("sicherung.suchen", new { datei, passwort = "pw", text = "C.T" }))[0]!["p"]!);

        // Eine Auswahl in einen Ordner: jede unter ihrem letzten Namen, kein leerer Baum daneben.
        string aus = Path.Combine(o, "aus");
        Ok(await d.Rufen("sicherung.wiederherstellen", new { datei, passwort = "pw", ziel = aus, auswahl = new[] { "Docs\\sub", "Docs (2)\\c.txt" } }));
        // Only the two chosen entries appear in the target, without their parent folders.
        Assert.Equal(["c.txt", "sub"], Directory.GetFileSystemEntries(aus).Select(Path.GetFileName).Order());
        Assert.Equal("zwei", File.ReadAllText(aus + "/sub/b.txt"));

        // Alles an den ursprünglichen Ort; "Docs (2)" gehört in die zweite Quelle.
        File.Delete(q1 + "/a.txt");
        File.WriteAllText(q2 + "/c.txt", "geändert");
        // An empty target restores to the original sources, overwriting existing files.
        var r = Ok(await d.Rufen("sicherung.wiederherstellen", new { datei, passwort = "pw", ziel = "", modus = "ueberschreiben" }));
        Assert.Equal(3, (int)r["dateien"]!);
        Assert.Equal("eins", File.ReadAllText(q1 + "/a.txt"));
        // The changed file gets its backed-up content back in the second source.
        Assert.Equal("drei", File.ReadAllText(q2 + "/c.txt"));
        // Nothing from "Docs (2)" ends up in the first source.
        Assert.False(File.Exists(q1 + "/c.txt"));

        Assert.True((bool)Ok(await d.Rufen("sicherung.pruefen", new { datei, passwort = "pw" }))["ok"]!);
        using (var f = new FileStream(datei, FileMode.Open))
        {
            // The position is computed from the int32 stored at byte 8 of the file.
            f.Position = 12 + BitConverter.ToInt32(File.ReadAllBytes(datei), 8) + 30;   // im Prüfwert des ersten Datenblocks
            int b = f.ReadByte();
            f.Position--;
            // Flips the lowest bit of that byte, so the data no longer matches the backup.
            f.WriteByte((byte)(b ^ 1));
        }
        var p = Ok(await d.Rufen("sicherung.pruefen", new { datei, passwort = "pw" }));
        Assert.False((bool)p["ok"]!);
        Assert.True((int)p["fehlerAnzahl"]! > 0);
    }

    [Fact]
    public async Task Abgleich_Einseitig_Spiegeln_und_Beidseitig_mit_Konflikt()
    {
        var (d, _, o) = Hilfe.NeuerDienst();
        string a = o + "/a", b = o + "/b";
        Schreiben(a + "/x.txt", "x");
        Schreiben(a + "/sub/y.txt", "y");
        // A file under $Recycle.Bin, which the sync must not copy.
        Schreiben(a + "/$Recycle.Bin/m.txt", "m");
        Schreiben(b + "/alt.txt", "alt");
        // spiegeln makes the target an exact copy: extra files there are deleted.
        string id = (string)Ok(await d.Rufen("sicherungen.speichern", new { art = "sync", quellen = new[] { a }, ziel = b, spiegeln = true }))!;
        Ok(await d.Rufen("sicherungen.ausfuehren", new { id }));
        // alt.txt is gone and the recycle-bin file was skipped.
        Assert.Equal(["sub/y.txt", "x.txt"], Directory.GetFiles(b, "*", SearchOption.AllDirectories).Select(f => Path.GetRelativePath(b, f)).Order());
        var innen = await d.Rufen("sicherungen.ausfuehren", new { auftrag = new { art = "sync", quellen = new[] { a }, ziel = a + "/sub/z" } });
        // A target inside the source is refused.
        Assert.Contains("ineinander", (string)innen["fehler"]!);

        Schreiben(b + "/neu.txt", "neu");
        id = (string)Ok(await d.Rufen("sicherungen.speichern", new { art = "sync", quellen = new[] { a }, ziel = b, richtung = "beidseitig" }))!;
        Ok(await d.Rufen("sicherungen.ausfuehren", new { id }));
        // Both ways: the file that exists only in b is copied to a.
        Assert.True(File.Exists(a + "/neu.txt"));
        File.WriteAllText(a + "/x.txt", "x von a");
        // Moves a's change five minutes into the past, so b's version is the newer one.
        File.SetLastWriteTimeUtc(a + "/x.txt", DateTime.UtcNow.AddMinutes(-5));
        File.WriteAllText(b + "/x.txt", "x von b");
        var r = Ok(await d.Rufen("sicherungen.ausfuehren", new { id }));
        Assert.Equal(1, (int)r["konflikte"]!);
        Assert.Equal("x von b", File.ReadAllText(a + "/x.txt"));
        // The older version is kept next to it under a conflict name.
        Assert.Equal("x von a", File.ReadAllText(Assert.Single(Directory.GetFiles(a, "x (Konflikt *).txt"))));
    }

    [Fact]
    public async Task Beidseitig_ohne_Speichern_hat_jedes_Ordnerpaar_seinen_Stand()
    {
        var (d, _, o) = Hilfe.NeuerDienst();
        string a = o + "/a";
        Schreiben(a + "/x.txt", "x");
        Schreiben(a + "/y.txt", "y");
        // The same source is synced both ways with two different targets, without saving either
        // job.
        foreach (string ziel in new[] { o + "/b", o + "/c" })
            Ok(await d.Rufen("sicherungen.ausfuehren", new { auftrag = new { art = "sync", quellen = new[] { a }, ziel, richtung = "beidseitig" } }));
        // Two files in a after both runs show that the second pair's sync did not act on the first
        // pair's stored state.
        Assert.Equal(2, Directory.GetFiles(a).Length);
    }

    [Theory]
    [InlineData("sftp")]
    [InlineData("webdav")]
    [InlineData("ftp")]
    [InlineData("lanvedor")]
    public async Task Server_Sichern_Holen_Wiederherstellen(string art)
    {
        var (d, _, o) = Hilfe.NeuerDienst();
        string q = Docs(o), ablage = Path.Combine(o, "server");
        Directory.CreateDirectory(ablage);
        int port = Hilfe.FreierPort();
        JsonObject fern = new() { ["art"] = art, ["server"] = "127.0.0.1", ["port"] = port, ["pfad"] = "/sich", ["benutzer"] = "u", ["passwort"] = "p" };
        // One local server per protocol: pyftpdlib for ftp, the project's console DLL with token
        // t1 for lanvedor, and rclone serve for sftp and webdav.
        using var server = art switch
        {
            "ftp" => Hilfe.Starten("/usr/bin/python3", $"-m pyftpdlib -i 127.0.0.1 -p {port} -w -d {ablage} -u u -P p", port),
            "lanvedor" => Hilfe.Starten("dotnet", $"\"{Hilfe.KonsoleDll}\" {port} \"{ablage}\" t1", port),
            _ => Hilfe.Starten("rclone", $"serve {art} {ablage} --addr 127.0.0.1:{port} --user u --pass p", port),
        };
        try
        {
            // WebDAV takes the server as a URL; an empty folder means the root.
            if (art == "webdav") { fern["server"] = $"http://127.0.0.1:{port}"; fern["pfad"] = ""; }   // leerer Ordner: die Wurzel
            if (art == "lanvedor") { fern["adresse"] = $"http://127.0.0.1:{port}"; fern["token"] = "t1"; }
            Assert.True((bool)Ok(await d.Rufen("fern.testen", new { fern }))["ok"]!);
            // An empty local target with fern set sends the backup to the server.
            var auftrag = new JsonObject { ["id"] = Guid.NewGuid().ToString("N"), ["name"] = "Docs", ["quellen"] = new JsonArray(q), ["ziel"] = "", ["fern"] = fern };
            Assert.True((bool)Ok(await d.Rufen("sicherungen.ausfuehren", new { auftrag }))["fern"]!);
            string name = (string)Ok(await d.Rufen("sicherung.liste", new { auftrag }))[0]!["fernName"]!;
            // Exactly one file on the server carries the reported name.
            Assert.Single(Directory.GetFiles(ablage, name, SearchOption.AllDirectories));
            // Returns the local path of the downloaded backup file.
            string datei = (string)Ok(await d.Rufen("sicherung.fernHolen", new { auftrag, name }))!;
            Ok(await d.Rufen("sicherung.wiederherstellen", new { datei, ziel = o + "/aus" }));
            Assert.Equal("zwei", File.ReadAllText(o + "/aus/Docs/sub/b.txt"));
        }
        finally { server.Kill(true); }
    }

    [Fact]
    public async Task Nach_der_Testzeit_kein_Lauf_aber_Wiederherstellen()
    {
        var (d, _, o) = Hilfe.NeuerDienst();
        string q = Docs(o);
        string id = (string)Ok(await d.Rufen("sicherungen.speichern", new { quellen = new[] { q }, ziel = o + "/ziel" }))!;
        string datei = (string)Ok(await d.Rufen("sicherungen.ausfuehren", new { id }))["datei"]!;
        var lizenz = JsonNode.Parse(File.ReadAllText(o + "/lizenz.json"))!;
        // Moving the trial start 15 days back ends the trial for this service.
        lizenz["testBeginn"] = DateTimeOffset.UtcNow.AddDays(-15).ToString("o");
        File.WriteAllText(o + "/lizenz.json", lizenz.ToJsonString());

        Assert.Contains("Testzeit ist abgelaufen", (string)(await d.Rufen("sicherungen.ausfuehren", new { id }))["fehler"]!);
        // The failed attempt is recorded as the job's last result.
        Assert.Contains("Dafür braucht es eine Lizenz.", (string)Ok(await d.Rufen("sicherungen.liste"))[0]!["zuletzt"]!["fehler"]!);
        // The scheduled path reports the expired licence with 3.
        Assert.Equal(3, Sicherungen.OhneFenster(o, id));
        File.Delete(q + "/a.txt");
        // Restoring still works after the trial and brings back both files.
        Assert.Equal(2, (int)Ok(await d.Rufen("sicherung.wiederherstellen", new { datei, ziel = "" }))["dateien"]!);
        Assert.Equal("eins", File.ReadAllText(q + "/a.txt"));
    }
}
