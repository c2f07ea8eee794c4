/*
 * Drives the service through its JSON call interface and checks the reply envelope, stored
 * settings, licence state and update checks. Each test gets a fresh service and data folder from
 * Hilfe.NeuerDienst. Replies are read as JSON with the fields ok, d and fehler.
 */
using System.Text.Json.Nodes;
using TorviVel.Kern;
using Xunit;

namespace TorviVel.Tests;

public class DienstTests
{
    [Fact]
    public async Task HuelleAntwortetAuchAufFehler()
    {
        var (d, _, _) = Hilfe.NeuerDienst();
        // An unknown command still gets a full reply: the test expects id 7, ok false, and the
        // command name inside the error text.
        var a = await d.Rufen("gibt.esNicht");
        Assert.Equal(7, (int)a["id"]!);
        Assert.False((bool)a["ok"]!);
        Assert.Contains("gibt.esNicht", (string)a["fehler"]!);
        // Ein Auftrag, der wirft: ohne gespeicherte Versionsauskunft.
        a = await d.Rufen("lizenz.update");
        Assert.False((bool)a["ok"]!);
        Assert.Contains("nicht erreichbar", (string)a["fehler"]!);
        // Aufruf takes raw text, so input that is not JSON must still come back as a reply with ok
        // false rather than an exception.
        Assert.False((bool)JsonNode.Parse(await d.Aufruf("kein json"))!["ok"]!);
    }

    [Fact]
    public async Task EinstellungSetzenUndLesen()
    {
        var (d, _, o) = Hilfe.NeuerDienst();
        Assert.True((bool)(await d.Rufen("einstellungen.setzen", new { name = "imHintergrund", wert = false }))["ok"]!);
        Assert.False((bool)(await d.Rufen("einstellungen.alle"))["d"]!["imHintergrund"]!);
        // Schalter must return the stored false, not the default true passed in.
        Assert.False(d.Schalter("imHintergrund", true));

        // Eine unlesbare Datei geht beim Speichern nicht verloren, sie bleibt daneben erhalten.
        string datei = Path.Combine(o, "einstellungen.json");
        File.WriteAllText(datei, "{\"sprache\":\"en\",");
        File.SetLastWriteTimeUtc(datei, DateTime.UtcNow.AddMinutes(-1));   // nicht die Zeit des letzten Speicherns
        // Saving over a file that cannot be parsed must still succeed.
        Assert.True((bool)(await d.Rufen("einstellungen.setzen", new { name = "imHintergrund", wert = true }))["ok"]!);
        Assert.Equal("{\"sprache\":\"en\",", File.ReadAllText(datei + ".defekt"));
    }

    [Fact]
    public async Task LizenzTestzeitUndAbgelehnterToken()
    {
        var (d, _, _) = Hilfe.NeuerDienst();
        var ereignisse = new List<string>();
        d.Ereignis += ereignisse.Add;
        var z = (await d.Rufen("lizenz.zustand"))["d"]!;
        Assert.Equal("test", (string)z["art"]!);
        // A fresh data folder starts in the test state with a remaining value of 14.
        Assert.Equal(14, (int)z["testRest"]!);
        var a = await d.Rufen("lizenz.aktivieren", new { token = "LANVEDOR-FALSCH" });
        Assert.Equal("Token unbekannt.", (string)a["fehler"]!);
        Assert.Equal("test", (string)(await d.Rufen("lizenz.zustand"))["d"]!["art"]!);
        // A rejected token changes nothing, so no licence event is raised.
        Assert.Empty(ereignisse);
        Assert.True((bool)(await d.Rufen("lizenz.entfernen"))["d"]!["darf"]!);
        // Removing the licence raises exactly one licence event, serialised with e first and then
        // d.
        Assert.StartsWith("{\"e\":\"lizenz\",\"d\":{", Assert.Single(ereignisse));
    }

    [Fact]
    public async Task UpdateNimmtKeineUngueltigeAuskunft()
    {
        var (d, _, ordner) = Hilfe.NeuerDienst();
        // A stored version payload whose signature does not verify must be refused, so its
        // download address is never used.
        File.WriteAllText(Path.Combine(ordner, "lizenz.json"),
            "{\"versionNutzlast\":\"{\\\"version\\\":\\\"9.9.9\\\",\\\"downloadUrl\\\":\\\"https://boese.example/\\\"}\",\"versionSignatur\":\"AAAA\"}");
        var a = await d.Rufen("lizenz.update");
        Assert.False((bool)a["ok"]!);
        Assert.Contains("keine gültige Unterschrift", (string)a["fehler"]!);
    }
}
