// Stand-in for the TorviVel console server (the PHP api.php): keeps each uploaded file in a folder
// and answers the pc.* actions that Fern.Lanvedor and Konsole send. Only requests carrying the
// device token in X-LANVEDOR-Geraet are served.
//   dotnet Konsole.dll <port> <ordner> <token> [teil]
// Listens on http://127.0.0.1:<port>/; "teil" is the chunk size pc.liste hands out (default: none,
// the client keeps its 4 MiB).
using System.Net;
using System.Text;
using System.Text.Json.Nodes;

int port = int.Parse(args[0]);
string ordner = Path.GetFullPath(args[1]);
string token = args[2];
int teil = args.Length > 3 ? int.Parse(args[3]) : 0;
// Halbe Uploads liegen hier, bis pc.hochladenFertig sie an ihren Platz legt.
string teile = Path.Combine(ordner, ".teile");
Directory.CreateDirectory(teile);

var l = new HttpListener();
l.Prefixes.Add($"http://127.0.0.1:{port}/");
l.Start();
Console.WriteLine($"Konsole: http://127.0.0.1:{port}/ -> {ordner}");
while (true) {
    var k = l.GetContext();
    try { Beantworten(k); }
    catch (Exception ex) { try { Senden(k, 500, new JsonObject { ["fehler"] = ex.Message }); } catch { } }
}

void Beantworten(HttpListenerContext k) {
    var q = k.Request;
    if (q.Url!.AbsolutePath != "/api.php") { Senden(k, 404, new JsonObject { ["fehler"] = "Nicht gefunden." }); return; }
    if (q.Headers["X-LANVEDOR-Geraet"] != token) { Senden(k, 403, new JsonObject { ["fehler"] = "Dieses Gerät ist der Konsole nicht bekannt." }); return; }
    string aktion = q.QueryString["a"] ?? "";
    // Die JSON-Aktionen schicken ihre Angaben als Körper; pc.hochladen schickt rohe Bytes.
    JsonObject d = aktion is "pc.hochladenFertig" or "pc.loeschen" or "pc.umbenennen"
        ? JsonNode.Parse(new StreamReader(q.InputStream).ReadToEnd()) as JsonObject ?? new JsonObject() : new JsonObject();
    switch (aktion) {
        case "pc.liste": {
            var dateien = new JsonArray();
            foreach (var f in new DirectoryInfo(ordner).GetFiles())
                dateien.Add(new JsonObject { ["name"] = f.Name, ["groesse"] = f.Length, ["id"] = f.Name });
            var a = new JsonObject { ["dateien"] = dateien };
            if (teil > 0) a["teil"] = teil;
            Senden(k, 200, a);
            return;
        }
        case "pc.hochladen": {
            string halb = Path.Combine(teile, Name(q.QueryString["name"]));
            long ist = File.Exists(halb) ? new FileInfo(halb).Length : 0;
            long von = long.Parse(q.QueryString["von"] ?? "0");
            // von=-1 fragt nur den Stand ab; ein anderer Stand als der hiesige gibt 409.
            if (von == -1) { Senden(k, 200, new JsonObject { ["ist"] = ist }); return; }
            if (von != ist) { Senden(k, 409, new JsonObject { ["ist"] = ist }); return; }
            using (var f = new FileStream(halb, FileMode.Append)) q.InputStream.CopyTo(f);
            Senden(k, 200, new JsonObject { ["ist"] = new FileInfo(halb).Length });
            return;
        }
        case "pc.hochladenFertig": {
            string name = Name((string?)d["name"]);
            string halb = Path.Combine(teile, name);
            long ist = File.Exists(halb) ? new FileInfo(halb).Length : -1;
            if (ist != ((long?)d["groesse"] ?? -1)) { Senden(k, 400, new JsonObject { ["fehler"] = "Die Datei ist nicht vollständig angekommen." }); return; }
            File.Move(halb, Path.Combine(ordner, name), true);
            Senden(k, 200, new JsonObject());
            return;
        }
        case "pc.herunterladen": {
            string datei = Path.Combine(ordner, Name(q.QueryString["name"]));
            if (!File.Exists(datei)) { Senden(k, 404, new JsonObject { ["fehler"] = "Die Datei gibt es auf der Konsole nicht." }); return; }
            using var f = File.OpenRead(datei);
            // Nur "Range: bytes=N-", wie der PC es schickt.
            string? bereich = q.Headers["Range"];
            long ab = bereich != null && bereich.StartsWith("bytes=") ? long.Parse(bereich[6..].TrimEnd('-')) : 0;
            k.Response.StatusCode = bereich != null ? 206 : 200;
            k.Response.ContentType = "application/octet-stream";
            k.Response.ContentLength64 = f.Length - ab;
            f.Position = ab;
            f.CopyTo(k.Response.OutputStream);
            k.Response.Close();
            return;
        }
        case "pc.loeschen":
            File.Delete(Path.Combine(ordner, Name((string?)d["name"])));
            Senden(k, 200, new JsonObject());
            return;
        case "pc.umbenennen":
            File.Move(Path.Combine(ordner, Name((string?)d["alt"])), Path.Combine(ordner, Name((string?)d["neu"])), true);
            Senden(k, 200, new JsonObject());
            return;
        default:
            Senden(k, 400, new JsonObject { ["fehler"] = "Unbekannte Aktion." });
            return;
    }
}

// Namen bleiben im Ordner.
static string Name(string? n) =>
    n is { Length: > 0 } && n == Path.GetFileName(n) && n != ".." && n != ".teile" ? n : throw new Exception("Ungültiger Dateiname.");

static void Senden(HttpListenerContext k, int status, JsonObject j) {
    byte[] b = Encoding.UTF8.GetBytes(j.ToJsonString());
    k.Response.StatusCode = status;
    k.Response.ContentType = "application/json";
    k.Response.ContentLength64 = b.Length;
    k.Response.OutputStream.Write(b);
    k.Response.Close();
}
