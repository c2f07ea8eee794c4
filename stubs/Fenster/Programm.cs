// STAND-IN: steht auf Linux für das Windows-Fenster (Hauptfenster mit WebView2) — kein Teil von TorviVel.
// Liefert TorviVel/ui/ auf http://127.0.0.1:<port>/ aus, gibt der Seite ein window.chrome.webview
// (postMessage per POST /nachricht, Antworten als Antwort darauf, Ereignisse per Server-Sent Events auf
// /ereignisse), reicht jede Nachricht an einen echten Dienst, beantwortet fenster.* schlicht und
// spielt IHost: es schreibt hin, was Windows öffnen oder eintragen würde; Auswahlfenster geben den Vorschlag zurück
// (eine Datei mit vollem Pfad, wie der Dialog von Windows).
// Die Speicherverwaltung von Windows vertritt stubs/Speicherverwaltung: sie beantwortet die Abfragen des Kerns und
// schreibt vor jeder Nachricht, die die Platten liest, die Plattenkarte aus den Abbildern im Arbeitsordner
// (außer TORVIVEL_PROBE ist schon gesetzt).
// Aufruf: dotnet run --project stubs/Fenster [-- <port> [--konsole] [--usb N] [--laufwerk X:\] [--aktion <seite>] [--datei <backup>] [--seite <seite>]]
// (Datenordner: TORVIVEL_DATEN; --konsole: das Fenster ist das Backup-Programm, wie TorviVel.exe --konsole;
// --usb N: Platte N ist ein USB-Stick;
// --laufwerk/--aktion/--datei: der Aufruf, den fenster.bereit einmal übergibt, wie TorviVel.exe ihn bekommt;
// --seite: eine Seite wie aus dem Menü am Symbol, gesendet gleich hinter der Antwort auf fenster.bereit)
using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using TorviVel.Kern;

int port = args.Length > 0 ? int.Parse(args[0]) : 8080;
bool konsole = args.Contains("--konsole");
string Wert(string name) => Array.IndexOf(args, name) is int i and >= 0 && i + 1 < args.Length ? args[i + 1] : "";
object? aufruf = Wert("--laufwerk") != "" || Wert("--aktion") != "" || Wert("--datei") != ""
    ? new { laufwerk = Wert("--laufwerk"), aktion = Wert("--aktion"), datei = Wert("--datei") } : null;
string seite = Wert("--seite");
var usb = Enumerable.Range(1, Math.Max(0, args.Length - 1)).Where(i => args[i - 1] == "--usb").Select(i => uint.Parse(args[i])).ToList();
string daten = Environment.GetEnvironmentVariable("TORVIVEL_DATEN") is { Length: > 0 } d ? d : Path.Combine(Path.GetTempPath(), "torvivel-fenster");
string? probe = null;
if (string.IsNullOrEmpty(Environment.GetEnvironmentVariable("TORVIVEL_PROBE")))
{
    probe = Path.Combine(daten, "probe.json");
    Environment.SetEnvironmentVariable("TORVIVEL_PROBE", probe);
}
Vorgaenge.Ersatz = Speicherverwaltung.Antwort;
string ui = Oberflaeche();
var host = new ErsatzHost();
var dienst = new Dienst(daten, host);
var hoerer = new List<Stream>();
dienst.Ereignis += Senden;

var server = new HttpListener();
server.Prefixes.Add($"http://127.0.0.1:{port}/");
server.Start();
Console.WriteLine($"Ersatzfenster: http://127.0.0.1:{port}/  (Oberfläche {ui}, Daten {daten})");
while (true)
{
    var k = await server.GetContextAsync();
    _ = Task.Run(() => Bearbeiten(k));
}

async Task Bearbeiten(HttpListenerContext k)
{
    var antwort = k.Response;
    try
    {
        string pfad = k.Request.Url!.AbsolutePath.TrimStart('/');
        if (pfad == "nachricht")
        {
            string roh = await new StreamReader(k.Request.InputStream, Encoding.UTF8).ReadToEndAsync();
            await Schreiben(antwort, "application/json; charset=utf-8", Encoding.UTF8.GetBytes(await Nachricht(roh)));
            return;
        }
        if (pfad == "ereignisse")
        {
            antwort.ContentType = "text/event-stream";
            antwort.Headers["Cache-Control"] = "no-store";
            antwort.SendChunked = true;
            var strom = antwort.OutputStream;
            await strom.WriteAsync(Encoding.UTF8.GetBytes(": offen\n\n"));
            await strom.FlushAsync();
            lock (hoerer) hoerer.Add(strom);
            return;
        }
        if (pfad == "") pfad = "index.html";
        string datei = Path.GetFullPath(Path.Combine(ui, pfad));
        if (!datei.StartsWith(ui + Path.DirectorySeparatorChar) || !File.Exists(datei)) { antwort.StatusCode = 404; antwort.Close(); return; }
        byte[] inhalt = File.ReadAllBytes(datei);
        if (pfad == "index.html")
            inhalt = Encoding.UTF8.GetBytes(Encoding.UTF8.GetString(inhalt).Replace("<head>", "<head>\n<script>" + Webview + "</script>"));
        string art = Path.GetExtension(datei).ToLowerInvariant() switch
        {
            ".html" => "text/html; charset=utf-8",
            ".js" => "text/javascript; charset=utf-8",
            ".css" => "text/css; charset=utf-8",
            ".svg" => "image/svg+xml",
            ".png" => "image/png",
            ".ico" => "image/x-icon",
            _ => "application/octet-stream"
        };
        await Schreiben(antwort, art, inhalt);
    }
    catch (Exception ex) { Console.WriteLine("Fehler: " + ex.Message); try { antwort.Abort(); } catch { } }
}

static async Task Schreiben(HttpListenerResponse antwort, string art, byte[] inhalt)
{
    antwort.ContentType = art;
    antwort.Headers["Cache-Control"] = "no-store";
    antwort.ContentLength64 = inhalt.Length;
    await antwort.OutputStream.WriteAsync(inhalt);
    antwort.Close();
}

// fenster.* beantwortet das Fenster selbst, alles andere geht an den Dienst.
async Task<string> Nachricht(string roh)
{
    JsonObject n;
    try { n = JsonNode.Parse(roh)!.AsObject(); } catch { return ""; }
    string m = (string?)n["m"] ?? "";
    if (probe != null && m is "platten.lesen" or "werkzeuge.gesundheit") Speicherverwaltung.Probe(probe, usb);
    if (!m.StartsWith("fenster.")) return await dienst.Aufruf(roh);
    long id = (long?)n["id"] ?? 0;
    Console.WriteLine("Fenster: " + m[8..] + " " + n["p"]?.ToJsonString());
    if (m == "fenster.farbe")   // wie Hauptfenster: die Farben merken
        foreach (var (name, feld) in new[] { ("akzentFarbe", "akzent"), ("hgFarbe", "hg") })
            if (n["p"]?[feld] is JsonNode f) dienst.Einstellungen.Setzen(name, f.DeepClone());
    object werte = m == "fenster.bereit"
        ? new { max = false, admin = false, aufruf, konsole }
        : new { max = false };
    if (m == "fenster.bereit")
    {
        aufruf = null;
        if (seite != "") { string s = seite; seite = ""; _ = Task.Delay(100).ContinueWith(_ => Senden(JsonSerializer.Serialize(new { e = "seite", d = s }))); }
    }
    return JsonSerializer.Serialize(new { id, ok = true, d = werte });
}

void Senden(string json)
{
    if (json.StartsWith("{\"e\":\"beenden\"")) { Console.WriteLine("Fenster: beenden"); return; }
    byte[] b = Encoding.UTF8.GetBytes("data: " + json + "\n\n");
    lock (hoerer)
        foreach (var s in hoerer.ToList())
        {
            try { s.Write(b); s.Flush(); }
            catch { hoerer.Remove(s); }
        }
}

// Der Ordner TorviVel/ui, gesucht vom Arbeitsordner und vom Programmordner aufwärts.
static string Oberflaeche()
{
    foreach (string start in new[] { Environment.CurrentDirectory, AppContext.BaseDirectory })
        for (var o = new DirectoryInfo(start); o != null; o = o.Parent)
            if (Directory.Exists(Path.Combine(o.FullName, "TorviVel", "ui")))
                return Path.Combine(o.FullName, "TorviVel", "ui");
    throw new DirectoryNotFoundException("TorviVel/ui nicht gefunden.");
}

partial class Program
{
    // Was WebView2 der Seite gibt: window.chrome.webview mit postMessage und "message"-Ereignissen (e.data).
    const string Webview = """
        (function () {
          var hoerer = [];
          function geben(t) { hoerer.forEach(function (f) { f({ data: t }); }); }
          new EventSource('/ereignisse').onmessage = function (e) { geben(e.data); };
          window.chrome = window.chrome || {};
          window.chrome.webview = {
            postMessage: function (t) {
              fetch('/nachricht', { method: 'POST', body: typeof t === 'string' ? t : JSON.stringify(t) })
                .then(function (r) { return r.text(); }).then(function (a) { if (a) geben(a); });
            },
            addEventListener: function (art, f) { if (art === 'message') hoerer.push(f); },
            removeEventListener: function (art, f) { hoerer = hoerer.filter(function (g) { return g !== f; }); }
          };
        })();
        """;
}

/// IHost ohne Windows: schreibt hin, was geschähe.
sealed class ErsatzHost : IHost
{
    public bool AutostartAn { get; private set; }
    public string Exe => Environment.ProcessPath ?? "TorviVel.exe";
    public void Oeffnen(string ziel) => Console.WriteLine("Windows würde öffnen: " + ziel);
    public void Autostart(bool an) { AutostartAn = an; Console.WriteLine("Autostart " + (an ? "eingetragen" : "entfernt")); }
    public void Kontextmenue(bool an) => Console.WriteLine("Explorer-Kontextmenü " + (an ? "eingetragen" : "entfernt"));
    public string DateiWaehlen(bool speichern, string filter, string vorschlag) { Console.WriteLine("Datei wählen: " + vorschlag); return vorschlag == "" ? "" : Path.GetFullPath(vorschlag); }
    public string OrdnerWaehlen(string vorschlag) { Console.WriteLine("Ordner wählen: " + vorschlag); return vorschlag; }
    public void ShellMenue(string[] pfade) => Console.WriteLine("Windows-Kontextmenü: " + string.Join(", ", pfade));
    public void Eigenschaften(string pfad) => Console.WriteLine("Eigenschaften: " + pfad);
}
