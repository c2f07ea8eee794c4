using System.Net.Http;
using System.Text;
using System.Text.Json.Nodes;

namespace TorviVel.Kern;

/// <summary>
/// Der Zugang dieses PCs zur TorviVel Konsole: <c>api.php?a=&lt;aktion&gt;</c> mit dem
/// Gerätetoken im Kopf <c>X-LANVEDOR-Geraet</c>.
/// </summary>
public static class Konsole {
    /// <summary>Der Datenordner; dort steht die gespeicherte Verbindung (einstellungen.json, "konsole").</summary>
    public static string DatenOrdner = "";

    private static readonly Lazy<HttpClient> hc = new(() => {
        var a = new HttpClient { Timeout = Timeout.InfiniteTimeSpan };
        a.DefaultRequestHeaders.UserAgent.ParseAdd("TorviVel/" + Programm.Version);
        return a;
    });

    /// <summary>Fehler, den die Konsole meldet, oder 0 wenn sie nicht erreichbar war.</summary>
    public sealed class KonsoleFehler(string meldung, int status) : Exception(meldung) { public int Status => status; }

    /// <summary>
    /// Die Basisadresse ohne "/" am Ende; ohne Schema gilt https.
    /// </summary>
    public static string Adresse(string a) {
        a = a.Trim();
        if (!a.Contains("://")) a = "https://" + a;
        return a.TrimEnd('/');
    }

    /// <summary>
    /// Adresse und Gerätetoken, mit denen dieser PC verbunden ist, oder null. Das Token steht
    /// wie die Passwörter der Sicherungen geschützt im Windows-Konto.
    /// </summary>
    public static (string Adresse, string Token)? Zugang(string? ordner) {
        ordner ??= DatenOrdner;
        if (String.IsNullOrEmpty(ordner)) return null;
        var k = new Einstellungen(ordner).Alle()["konsole"] as JsonObject;
        if ((string?)k?["adresse"] is not { Length: > 0 } adresse) return null;
        if (Sicherungen.Entschluesseln((string?)k["tokenGeschuetzt"]) is not { Length: > 0 } token) return null;
        return (Adresse(adresse), token);
    }

    /// <summary>
    /// POST mit JSON, ohne <paramref name="daten"/> ein GET. Nicht erreichbar, Frist überschritten
    /// oder eine Meldung der Konsole: alles kommt als <see cref="KonsoleFehler"/>.
    /// </summary>
    public static JsonObject Anfrage(string adresse, string aktion, JsonObject? daten, string token, string extra, int sekunden, CancellationToken abbruch) {
        var m = new HttpRequestMessage(daten == null ? HttpMethod.Get : HttpMethod.Post, adresse + "/api.php?a=" + aktion + extra);
        if (daten != null) m.Content = new StringContent(daten.ToJsonString(), Encoding.UTF8, "application/json");
        m.Headers.Add("X-LANVEDOR-Geraet", token);
        using var frist = CancellationTokenSource.CreateLinkedTokenSource(abbruch);
        frist.CancelAfter(TimeSpan.FromSeconds(sekunden));
        try {
            using var a = hc.Value.Send(m, frist.Token);
            var j = Auswerten(a);
            if (!a.IsSuccessStatusCode) throw new KonsoleFehler("Fehler " + (int)a.StatusCode, (int)a.StatusCode);
            return j;
        } catch (HttpRequestException ex) { throw new KonsoleFehler("Die Konsole ist nicht erreichbar: " + ex.Message, 0); }
        catch (TaskCanceledException) when (!abbruch.IsCancellationRequested) { throw new KonsoleFehler("Die Konsole antwortet nicht.", 0); }
    }

    /// <summary>
    /// Liest die Antwort als JSON-Objekt; steht darin "fehler", wird er geworfen.
    /// </summary>
    public static JsonObject Auswerten(HttpResponseMessage a) {
        string text = a.Content.ReadAsStringAsync().Result;
        JsonObject j;
        try { j = JsonNode.Parse(text) as JsonObject ?? new JsonObject(); } catch { j = new JsonObject(); }
        if (j["fehler"] != null) throw new KonsoleFehler((string?)j["fehler"] ?? "Fehler " + (int)a.StatusCode, (int)a.StatusCode);
        return j;
    }
}
