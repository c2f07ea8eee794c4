/*
 * Keeps the backup jobs as JSON objects in the "sicherungen" array of the settings. Secrets are
 * stored with Windows DPAPI for the current account. Speichern checks and normalises the client's
 * raw object, carries over encrypted secrets and the last result from the stored entry, creates or
 * refreshes the scheduled task through Sicherung.Planen, and writes the whole list back.
 * FuerAnzeige hides secrets for the UI, and ZumAusfuehren decrypts them into a copy for
 * Ausfuehren. OhneFenster is the entry point for the scheduler: it runs one job, records the
 * outcome with ErgebnisMerken and returns an exit code.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

namespace TorviVel.Kern;

/// <summary>
/// Die gespeicherten Sicherungen samt ihren Zeitplänen. Fester Zusatz, weil der
/// Zeitplan ohne angemeldeten Benutzer läuft und dabei keine Eingabeaufforderung
/// zur Verfügung steht, mit der das Gerät den Zusatz erfragen könnte.
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public static class Sicherungen
{
    /// <summary>
    /// Used as the DPAPI entropy in both Protect and Unprotect, so it must stay identical. If it
    /// changes, every stored value becomes unreadable and Entschluesseln returns null for it.
    /// </summary>
    private static readonly byte[] Zusatz =
        "TorviVel Sicherung"u8.ToArray();

    /// <summary>
    /// Whitelists of accepted values; Speichern throws for anything outside them.
    /// </summary>
    private static readonly string[] Arten =
        { "ordner", "partition", "system", "sync" };
    private static readonly string[] Typen = { "voll", "inkrementell", "differentiell" };
    private static readonly string[] Richtungen = { "einseitig", "beidseitig" };
    private static readonly string[] Plaene =
        { "aus", "taeglich", "woechentlich", "monatlich", "anmeldung", "abmeldung" };

    /// <summary>
    /// Encrypts the UTF-8 bytes with CurrentUser scope and stores them as Base64, so the result
    /// fits in a JSON string. Only the same Windows account can decrypt it again.
    /// </summary>
    public static string Verschluesseln(string s) =>
        Convert.ToBase64String(ProtectedData.Protect(
            Encoding.UTF8.GetBytes(s), Zusatz, DataProtectionScope.CurrentUser));

    public static string? Entschluesseln(string? s)
    {
        // Null or empty means no password was stored. The result is then null, which is the same
        // result as an unreadable value.
        if (String.IsNullOrEmpty(s)) return null;
        try
        {
            // Any failure, including invalid Base64, ends in the catch below. Callers tell "none"
            // from "unreadable" by checking whether the stored field is empty, as ZumAusfuehren
            // does.
            return Encoding.UTF8.GetString(ProtectedData.Unprotect(
                Convert.FromBase64String(s), Zusatz, DataProtectionScope.CurrentUser));
        }
        catch { return null; }   // anderes Windows-Konto: hier nicht lesbar
    }

    /// <summary>
    /// A missing or non-array entry yields a fresh empty array that is not attached to the
    /// settings. Writers therefore build new arrays and store them with Setzen.
    /// </summary>
    public static JsonArray Alle(Einstellungen e) =>
        e.Alle()["sicherungen"] as JsonArray ?? new JsonArray();

    /// <summary>
    /// Ordinal comparison of the id; entries that are not objects become null and never match; the
    /// first match wins.
    /// </summary>
    public static JsonObject? Finden(Einstellungen e, string id) =>
        Alle(e).Select(x => x as JsonObject).FirstOrDefault(x => (string?)x?["id"] == id);

    /// <summary>Für die Anzeige: Passwörter verdeckt, nur ob eines vorhanden ist.</summary>
    public static JsonArray FuerAnzeige(Einstellungen e)
    {
        var liste = new JsonArray();
        foreach (var o in Alle(e).OfType<JsonObject>())
        {
            // Works on a deep copy so the stored entry keeps its encrypted fields.
            var kopie = (JsonObject)o.DeepClone();
            kopie["hatPasswort"] = !String.IsNullOrEmpty((string?)kopie["passwortGeschuetzt"]);
            kopie.Remove("passwortGeschuetzt");
            if (kopie["fern"] is JsonObject fern)
            {
                fern["hatPasswort"] = !String.IsNullOrEmpty((string?)fern["passwortGeschuetzt"]);
                fern.Remove("passwortGeschuetzt");
                // The key passphrase is removed without a flag, and Fern.Text below only sees the
                // cleaned object.
                fern.Remove("schluesselKennwortGeschuetzt");
                kopie["zielText"] = Fern.Text(fern);   // für die Anzeige
            }
            liste.Add(kopie);
        }
        return liste;
    }

    public static JsonObject Speichern(Einstellungen e, JsonObject roh, string exe)
    {
        // The id must be non-empty and consist only of letters and digits. Otherwise a new
        // 32-digit hex GUID is issued, so an id like "abc-1" creates a new entry instead of
        // replacing one.
        string id = (string?)roh["id"] ?? "";
        if (String.IsNullOrEmpty(id) || id.Any(c => !Char.IsLetterOrDigit(c)))
            id = Guid.NewGuid().ToString("N");   // neue Sicherung
        JsonObject? vorher = Finden(e, id);

        string art = (string?)roh["art"] ?? "ordner";
        if (!Arten.Contains(art)) throw new Exception("Unbekannte Art der Sicherung.");
        string typ = (string?)roh["typ"] ?? "voll";
        if (!Typen.Contains(typ)) throw new Exception("Unbekannter Sicherungstyp.");
        string plan = (string?)roh["plan"] ?? "aus";
        if (!Plaene.Contains(plan)) throw new Exception("Unbekannter Zeitplan.");

        JsonArray? q = roh["quellen"] as JsonArray;
        // Trims entries, drops blank ones and removes case-insensitive duplicates, keeping the
        // first spelling. For example, ["C:\Daten", " c:\daten ", ""] becomes ["C:\Daten"].
        var quellen = q?.Select(x => ((string?)x ?? "").Trim())
                       .Where(x => x != "").Distinct(StringComparer.OrdinalIgnoreCase).ToList()
                      ?? new List<string>();
        // Bei der Systemsicherung wird nichts ausgewählt – sie ist immer das ganze
        // Systemlaufwerk, damit das System wiederherstellbar bleibt.
        if (art != "system" && quellen.Count == 0)
            throw new Exception("Bitte auswählen, was gesichert werden soll.");
        if (art == "sync" && quellen.Count != 1)
            throw new Exception("Zum Abgleichen bitte genau einen Ordner wählen.");
        // Only absolute paths pass: "C:\Daten" is accepted, while "Daten" or "C:Daten" is
        // rejected.
        foreach (string s in quellen)
            if (!Path.IsPathFullyQualified(s)) throw new Exception("Ungültiger Pfad: " + s);

        string ziel = ((string?)roh["ziel"] ?? "").Trim();
        JsonObject? fern = null;
        // The remote branch is taken only for non-sync jobs with a non-blank server; for sync any
        // "fern" object is ignored.
        if (art != "sync" && roh["fern"] is JsonObject f && !String.IsNullOrWhiteSpace((string?)f["server"]))
        {
            // Sicherung auf einen anderen Rechner im Netzwerk
            string fernArt = (string?)f["art"] ?? "";
            if (!Fern.Arten.Contains(fernArt)) throw new Exception("Unbekannte Art von Server.");
            // The port is clamped, so a missing port gives 0 and 70000 becomes 65535.
            fern = new JsonObject
            {
                ["art"] = fernArt,
                ["server"] = ((string?)f["server"])!.Trim(),
                ["port"] = Math.Clamp((int?)f["port"] ?? 0, 0, 65535),
                ["pfad"] = ((string?)f["pfad"] ?? "").Trim(),
                ["benutzer"] = ((string?)f["benutzer"] ?? "").Trim(),
            };
            // Key login applies only to sftp with anmeldung "schluessel" or "lanvedor"; in every
            // other case anmeldung and the key fields are not stored.
            bool mitSchluessel = fernArt == "sftp";
            if (mitSchluessel)
            {
                string? anm = (string?)f["anmeldung"];
                mitSchluessel = anm == "schluessel" || anm == "lanvedor";
            }
            if (mitSchluessel)
            {
                fern["anmeldung"] = (string?)f["anmeldung"];
                if ((string?)f["anmeldung"] == "schluessel")
                    fern["schluesselDatei"] = ((string?)f["schluesselDatei"] ?? "").Trim();
                // Wird "schluesselKennwort" geschickt, wird es übernommen;
                // ohne dieses Feld bleibt der bekannte Wert.
                string? sk = (string?)f["schluesselKennwort"];
                if (sk == null)
                {                                                  // Feld fehlt: bekannte behalten
                    if (vorher?["fern"]?["schluesselKennwortGeschuetzt"] is { } k)
                        fern["schluesselKennwortGeschuetzt"] = k.DeepClone();
                }
                else if (sk != "")
                    fern["schluesselKennwortGeschuetzt"] = Verschluesseln(sk);
                // "" bedeutet: kein Kennwort am Schlüssel – bewusst nichts mitschicken
            }
            // Same three-way rule as for the key passphrase: null keeps the old value, "" stores
            // none, and any other text is encrypted.
            string? fp = (string?)f["passwort"];
            var altFern = vorher?["fern"] as JsonObject;
            if (fp == null)
            {
                if (altFern?["passwortGeschuetzt"] is { } p)      // nicht geändert
                    fern["passwortGeschuetzt"] = p.DeepClone();
            }
            else if (fp != "")
                fern["passwortGeschuetzt"] = Verschluesseln(fp);
            // For remote jobs the target is the server description, and any local "ziel" from the
            // client is discarded.
            ziel = Fern.Text(fern);
        }
        if (fern == null)
        {
            // Local targets must be absolute; remote ones skip all the folder checks below.
            if (ziel == "" || !Path.IsPathFullyQualified(ziel))
                throw new Exception("Bitte einen Zielordner für die Sicherung wählen.");

            // The trailing backslash makes the prefix test match whole folder names. "D:\Back\" is
            // not a prefix of "D:\Backup\", so a target of D:\Backup beside a source of D:\Back is
            // allowed.
            string ziel2 = Path.GetFullPath(ziel).TrimEnd('\\') + "\\";
            // Eine Systemsicherung läuft über das Systemlaufwerk – gerade das zählt also
            // mit.
            var zuPruefen = art == "system"
                ? new List<string> { Path.GetPathRoot(Environment.SystemDirectory)! }
                : quellen;
            // For partition jobs the target may lie inside the source; only sync also checks the
            // source lying inside the target.
            foreach (string quelle in zuPruefen)
            {
                string q2 = Path.GetFullPath(quelle).TrimEnd('\\') + "\\";
                // Ziel innerhalb der Quelle: bläht sich jeden Lauf auf.
                if (art != "partition" && ziel2.StartsWith(q2, StringComparison.OrdinalIgnoreCase))
                    throw new Exception("Das Ziel liegt im Ordner, der gesichert wird. Bitte ein anderes Ziel wählen.");
                // Beim Abgleich dürfen die beiden Ordner auch umgekehrt nicht ineinander liegen.
                if (art == "sync" && q2.StartsWith(ziel2, StringComparison.OrdinalIgnoreCase))
                    throw new Exception("Die beiden Ordner liegen ineinander. Bitte zwei getrennte Ordner wählen.");
            }
        }

        string name = ((string?)roh["name"] ?? "").Trim();
        if (name == "") name = "Sicherung";
        // Names are cut to 60 characters; an empty name becomes "Sicherung".
        if (name.Length > 60) name = name[..60];

        // Defaults apply to missing fields: behalten 0–99, monatstag 1–28 (so every month has that
        // day), and at most 50 non-blank exclusions. The zeit and tag values are stored unchecked.
        var neu = new JsonObject
        {
            ["id"] = id, ["name"] = name, ["art"] = art,
            ["quellen"] = new JsonArray(quellen.Select(q => (JsonNode?)q).ToArray()),
            ["ziel"] = ziel,
            ["typ"] = typ,
            ["komprimieren"] = (bool?)roh["komprimieren"] ?? true,
            ["behalten"] = Math.Clamp((int?)roh["behalten"] ?? 0, 0, 99),
            ["plan"] = plan,
            ["zeit"] = (string?)roh["zeit"] ?? "02:00",
            ["tag"] = (string?)roh["tag"] ?? "mo",
            ["monatstag"] = Math.Clamp((int?)roh["monatstag"] ?? 1, 1, 28),
            ["ausschluss"] = new JsonArray((roh["ausschluss"] as JsonArray)?
                .Select(x => ((string?)x ?? "").Trim()).Where(x => x != "").Take(50)
                .Select(x => (JsonNode?)x).ToArray() ?? Array.Empty<JsonNode?>()),
            ["schatten"] = (bool?)roh["schatten"] ?? false,
        };
        if (fern != null) neu["fern"] = fern;
        // A sync job always runs with typ voll and without compression. spiegeln is true only for
        // the one-way direction and only when the client sent true explicitly.
        if (art == "sync")
        {
            string richtung = (string?)roh["richtung"] ?? "einseitig";
            if (!Richtungen.Contains(richtung)) throw new Exception("Unbekannte Richtung.");
            neu["richtung"] = richtung;
            neu["spiegeln"] = richtung == "einseitig" && (bool?)roh["spiegeln"] == true;
            neu["typ"] = "voll";            // es gibt hier keine Archive
            neu["komprimieren"] = false;
        }

        // Same null / "" / text rule as for the server password, applied to the job's own
        // password.
        string? pw = (string?)roh["passwort"];
        if (pw == null)
        {                                              // Feld fehlt: bekanntes behalten
            JsonNode? alt = vorher?["passwortGeschuetzt"];
            if (alt != null) neu["passwortGeschuetzt"] = alt.DeepClone();
        }
        else if (pw != "") neu["passwortGeschuetzt"] = Verschluesseln(pw);
        // "" bedeutet: ohne Passwort – bewusst nichts übernehmen

        // Die letzten Ergebnisse dürfen nicht verloren gehen – der Client kennt sie
        // nicht und schickt sie deshalb nicht mit.
        JsonNode? letzte = vorher?["zuletzt"];
        if (letzte != null) neu["zuletzt"] = letzte.DeepClone();

        // Hat sich am Zeitplan nichts geändert und gibt es die Aufgabe schon, wird sie
        // nicht angefasst.
        bool gleich = vorher != null && Zeitplan(vorher) == Zeitplan(neu);
        // Zeitplan joins plan, zeit, tag and monatstag, for example "taeglich|02:00|mo|1". A task
        // is also recreated when it has gone missing, except for "aus" and "abmeldung". Planen
        // runs before the list is written, so if it throws, the settings stay unchanged.
        if (!gleich || (plan != "aus" && plan != "abmeldung" && !Sicherung.AufgabeVorhanden(id)))
            Sicherung.Planen(exe, neu);

        JsonArray liste = Alle(e);
        var zusammen = new JsonArray();
        bool ersetzt = false;
        // Rebuilds the list, replacing a matching entry in place to keep the order and appending a
        // new one at the end.
        foreach (JsonObject o in liste.OfType<JsonObject>())
        {
            if ((string?)o["id"] == id) { zusammen.Add(neu); ersetzt = true; }
            else zusammen.Add(o.DeepClone());
        }
        if (!ersetzt) zusammen.Add(neu);
        e.Setzen("sicherungen", zusammen);
        return neu;
    }

    /// <summary>
    /// Turns the task off on a copy with plan "aus". Errors from Planen are swallowed so the entry
    /// is removed anyway, and an unknown id still rewrites the list unchanged.
    /// </summary>
    public static void Entfernen(Einstellungen e, string id, string exe)
    {
        // Der Aufgabenplan geht nicht automatisch weg, er wird hier ausgeschaltet.
        var vorher = Finden(e, id);
        if (vorher != null)
        {
            var aus = (JsonObject)vorher.DeepClone();
            aus["plan"] = "aus";
            try { Sicherung.Planen(exe, aus); } catch { }
        }
        var zusammen = new JsonArray(Alle(e).OfType<JsonObject>()
            .Where(x => (string?)x["id"] != id).Select(x => (JsonNode?)x.DeepClone()).ToArray());
        e.Setzen("sicherungen", zusammen);
    }

    public static JsonObject ZumAusfuehren(JsonObject o)
    {
        // Returns a copy with plaintext secrets for the run; the stored object is not changed.
        var kopie = (JsonObject)o.DeepClone();
        kopie["passwort"] = Entschluesseln((string?)o["passwortGeschuetzt"]);
        if (kopie["fern"] is JsonObject fern)
        {
            string? fernPasswort = Entschluesseln((string?)fern["passwortGeschuetzt"]);
            // An empty stored server password becomes "". One that is stored but unreadable throws
            // with a message asking to enter it again.
            if (fernPasswort == null)
            {
                if (!String.IsNullOrEmpty((string?)fern["passwortGeschuetzt"]))
                    throw new Exception("Das Server-Passwort dieser Sicherung lässt sich in diesem Windows-Konto nicht lesen. Bitte neu eingeben.");
                fernPasswort = "";
            }
            fern["passwort"] = fernPasswort;
            fern.Remove("passwortGeschuetzt");
            // An unreadable key passphrase only becomes null here; it does not throw.
            if (fern["schluesselKennwortGeschuetzt"] != null)
            {
                fern["schluesselKennwort"] =
                    Entschluesseln((string?)fern["schluesselKennwortGeschuetzt"]);
                fern.Remove("schluesselKennwortGeschuetzt");
            }
        }
        // Ein Passwort, das nicht mehr lesbar ist, ist keines: ohne diesen Bescheid
        // scheitert der Aufruf mit einem kryptischen Fehler.
        if ((string?)kopie["passwort"] == null && !String.IsNullOrEmpty((string?)o["passwortGeschuetzt"]))
            throw new Exception("Das Passwort dieser Sicherung lässt sich in diesem Windows-Konto nicht lesen. Bitte in der Sicherung neu eingeben.");
        return kopie;
    }

    /// <summary>
    /// Sync jobs go to Abgleich.Laufen; every other kind goes to Sicherung.Erstellen.
    /// </summary>
    public static JsonObject Ausfuehren(JsonObject auftrag, Sicherung.Melder melden,
                                        CancellationToken abbruch) =>
        (string?)auftrag["art"] == "sync"
            ? Abgleich.Laufen(auftrag, melden, abbruch)
            : Sicherung.Erstellen(auftrag, melden, abbruch);

    public static void ErgebnisMerken(Einstellungen e, string id, JsonObject ergebnis)
    {
        // Mehrere Läufe können gleichzeitig sein (Zeitplan und Ausführen per Hand),
        // darum liest diese Stelle die Einstellungen frisch und schreibt sie danach sofort.
        var liste = new JsonArray();
        foreach (JsonObject o in Alle(e).OfType<JsonObject>())
        {
            var neu = (JsonObject)o.DeepClone();
            // An unknown id writes the list back unchanged.
            if ((string?)neu["id"] == id) neu["zuletzt"] = ergebnis.DeepClone();
            liste.Add(neu);
        }
        e.Setzen("sicherungen", liste);
    }

    /// <summary>Was der Zeitplan einer Sicherung ausmacht – die Aufgabe wird nur neu
    /// angelegt, wenn sich daran etwas geändert hat.</summary>
    internal static string Zeitplan(JsonObject? x) =>
        x == null
            ? ""
            : $"{(string?)x["plan"]}|{(string?)x["zeit"]}|{(string?)x["tag"]}|{(int?)x["monatstag"]}";

    /// <summary>
    /// Exit codes are 0 for success, 1 for a failed run, 2 for an unknown job and 3 when the
    /// license refuses.
    /// </summary>
    public static int OhneFenster(string daten, string id)
    {
        string log = Path.Combine(daten, "sicherungen.log");
        // Appends one line per event, with a timestamp followed by two spaces.
        void Log(string s)
        {
            try { File.AppendAllText(log, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "  " + s + Environment.NewLine); }
            catch { /* Protokoll ist nicht lebenswichtig */ }
        }

        var einstellungen = new Einstellungen(daten);
        // Set to the same data folder before the job runs.
        Konsole.DatenOrdner = daten;
        JsonObject? auftrag = Finden(einstellungen, id);
        if (auftrag == null) { Log("Auftrag " + id + " nicht gefunden."); return 2; }

        var lizenzNr = new Lizenz(daten);
        if (!lizenzNr.Darf())
        {
            Log((string?)auftrag["name"] + ": Die Testzeit ist abgelaufen, Sicherung nicht ausgeführt.");
            // Recorded as failed so the UI can show why nothing ran. Unlike the other results it
            // carries no "zeitplan" flag.
            ErgebnisMerken(einstellungen, id, new JsonObject
            { ["zeit"] = DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss"),
              ["ok"] = false, ["fehler"] = "Die Testzeit ist abgelaufen." });
            return 3;
        }

        DateTime beginn = DateTime.Now;
        try
        {
            // ZumAusfuehren sits inside the try, so an unreadable password is recorded as a failed
            // run. The reporter is a no-op because no window is shown.
            JsonObject ergebnis = Ausfuehren(ZumAusfuehren(auftrag),
                new Sicherung.Melder((_, _, _, _) => { }), CancellationToken.None);
            // "zeit" is the start time, and "sekunden" is truncated to whole seconds.
            ergebnis["zeit"] = beginn.ToString("yyyy-MM-ddTHH:mm:ss");
            ergebnis["ok"] = true;
            ergebnis["sekunden"] = (int)(DateTime.Now - beginn).TotalSeconds;
            ergebnis["zeitplan"] = true;
            ErgebnisMerken(einstellungen, id, ergebnis);

            // Reads fields from the result; missing ones such as "datei" for a sync job just print
            // empty.
            Log((string?)auftrag["name"] + ": fertig, " + Path.GetFileName((string?)ergebnis["datei"]) +
                ", " + ergebnis["dateien"] + " Dateien, " + ergebnis["fehlerAnzahl"] + " Fehler.");
            return 0;
        }
        catch (Exception ex)
        {
            // Stores the exception message as the error and marks the run as scheduled.
            ErgebnisMerken(einstellungen, id, new JsonObject
            { ["zeit"] = beginn.ToString("yyyy-MM-ddTHH:mm:ss"),
              ["ok"] = false, ["fehler"] = ex.Message, ["zeitplan"] = true });
            Log((string?)auftrag["name"] + ": FEHLER " + ex.Message);
            return 1;
        }
    }
}
