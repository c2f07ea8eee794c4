/*
 * Keeps the license state for one folder in a JSON file and decides whether the program may run.
 * It recognises three cases: a manufacturer master token, a server-activated token whose
 * RSA-signed payload is bound to this machine, or a 14-day trial. Aktivieren and Nachpruefen post
 * to the license server through Anfrage, verify the signed payload with UnterschriftGueltig, and
 * persist results through Lesen and Schreiben, which share one lock. Zustand reads the file back
 * and picks one state in a fixed order: master, then activated, then trial or expired. The trial
 * start is mirrored in the file and a registry value, and the earlier of the two wins.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Microsoft.Win32;

namespace TorviVel.Kern;

public sealed class Lizenz
{
    /// <summary>
    /// Length of the trial in days, and also the upper bound TestRest returns.
    /// </summary>
    public const int       Testtage = 14;
    /// <summary>
    /// Number of days after the last successful server check during which an activated license
    /// stays valid offline; after that Zustand reports "pruefung" with darf false.
    /// </summary>
    private const int      KarenzTage = 14;
    public const string    Server   = "lizenz.example";

    /// <summary>
    /// SHA-256 hex digest that IstMaster compares against the hash of the normalized token.
    /// </summary>
    private const string MasterHash =
        "291920c7a2a3d153a60dec8bd14a5fddd3a34f8824de5b4b59dcd9bc3f4d1ca4";
    /// <summary>
    /// Key under HKCU whose "Erststart" value holds the second copy of the trial start.
    /// </summary>
    private const string RegPfad = @"Software\LANVEDOR Tools\TorviVel";

    /// <summary>
    /// Public key used by SignaturPruefen; only signatures made with the matching private key
    /// verify.
    /// </summary>
    private const string Schluessel =
        "-----BEGIN PUBLIC KEY-----\n" +
        "MIIBIjANBgkqhkiG9w0BAQEFAAOCAQ8AMIIBCgKCAQEAzWaCDPOVv866BzQNHDbO\n" +
        "Gahx1TBNb5w62mkbuWKedw7M5JfKOFwmO2otydehKQm71+mjmvng3JXjxICDmmNw\n" +
        "6gHkPxe7dzFtFadekJK1ISGmfD1fLefKig1H2KLr6nfB7T1uyBPJLUJa1B37fbP+\n" +
        "RsHLcAVlqj2FScPjTlFE2+yYflxgVtZoSaFK2yxEG1MPuSqT/ikj+WXcPNZ5BKWB\n" +
        "lmDXSJMo5KO/mNR0OOyjgbHun3J23v4Brjb2IOoqIoQDJjt/lNJfNRUUTFKGkHA0\n" +
        "qpPdNI7fCDjQ8Gg+lt1RYu64Tr7Umy5y4uT/LmXps4ZGXpiGB6aT7/jSNKk8dpsT\n" +
        "dQIDAQAB\n" +
        "-----END PUBLIC KEY-----";

    /// <summary>
    /// Full path of lizenz.json inside the folder passed to the constructor.
    /// </summary>
    private readonly string datei;
    /// <summary>
    /// Serializes reads and writes within this instance only; a second instance for the same folder
    /// has its own lock.
    /// </summary>
    private readonly object sperre = new();
    /// <summary>
    /// Set by Nachpruefen: false when the server was unreachable, disturbed or sent an unverifiable
    /// signature, and true otherwise, including when no check was needed.
    /// </summary>
    public bool LetztePruefungErreicht { get; private set; } = true;

    /// <summary>
    /// When set, Anfrage returns this delegate's result instead of making an HTTP call.
    /// </summary>
    public static Func<string, object, Task<(int status, JsonObject? daten, string? fehler)>>? Ersatz;
    /// <summary>
    /// When set, names a file that replaces the registry value on every operating system.
    /// </summary>
    public static string? RegistryErsatz;

    /// <summary>
    /// One shared client; the 12-second timeout surfaces as TaskCanceledException, which Anfrage
    /// catches.
    /// </summary>
    private static readonly HttpClient Netz = new(new HttpClientHandler { AllowAutoRedirect = true })
        { Timeout = TimeSpan.FromSeconds(12) };

    public Lizenz(string ordner) => datei = Path.Combine(ordner, "lizenz.json");

    /// <summary>
    /// Classifies by prefix only, after trimming and upper-casing, without verifying anything: "
    /// glxm-x" gives "master", while null or an unknown prefix gives "".
    /// </summary>
    public static string TokenArt(string? token)
    {
        string kennung = (token ?? "").Trim().ToUpperInvariant();
        if (kennung.StartsWith("GLXM-")) return "master";
        if (kennung.StartsWith("GLXE-")) return "entwickler";
        if (kennung.StartsWith("LANVEDOR-")) return "standard";
        return "";
    }

    /// <summary>
    /// Returns an empty object when the file is missing, unparsable or not a JSON object, so
    /// callers always get a writable object and a lost file reads as trial state.
    /// </summary>
    private JsonObject Lesen()
    {
        lock (sperre)
        {
            try
            {
                return File.Exists(datei) ? JsonNode.Parse(File.ReadAllText(datei)) as JsonObject ?? new() : new();
            }
            catch { return new(); }
        }
    }

    /// <summary>
    /// Writes a ".neu" sibling and then moves it over the target, so the old file is replaced in
    /// one step; IO exceptions are not caught and reach the caller.
    /// </summary>
    private void Schreiben(JsonObject d)
    {
        lock (sperre)
        {
            string neu = datei + ".neu";
            File.WriteAllText(neu, d.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
            File.Move(neu, datei, overwrite: true);
        }
    }

    /// <summary>
    /// Joins machine name, user name, a fixed tag and processor count with "|", hashes with SHA-256
    /// and keeps the first 32 lowercase hex characters; a change to any part gives a new id, and
    /// stored payloads then fail the "rechner" check.
    /// </summary>
    public static string RechnerId()
    {
        string roh = string.Join("|", Environment.MachineName, Environment.UserName, "torvivel",
            Environment.ProcessorCount);
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(roh))).ToLowerInvariant()[..32];
    }

    /// <summary>
    /// Normalizes with trim and upper-case like Aktivieren, so letter case does not matter, and
    /// compares the hex strings in fixed time.
    /// </summary>
    private static bool IstMaster(string token)
    {
        string hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(token.Trim().ToUpperInvariant()))).ToLowerInvariant();
        return CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(hash), Encoding.UTF8.GetBytes(MasterHash));
    }

    /// <summary>
    /// Verifies RSA PKCS#1 v1.5 with SHA-256 over the UTF-8 bytes of the payload exactly as
    /// received; any exception, such as bad Base64 or a malformed key, yields false.
    /// </summary>
    public static bool SignaturPruefen(string? nutzlast, string? signatur)
    {
        if (string.IsNullOrEmpty(nutzlast) || string.IsNullOrEmpty(signatur)) return false;
        try
        {
            using RSA rsa = RSA.Create();
            rsa.ImportFromPem(Schluessel);
            return rsa.VerifyData(Encoding.UTF8.GetBytes(nutzlast!), Convert.FromBase64String(signatur!),
                HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        }
        catch { return false; }
    }

    /// <summary>
    /// Returns the parsed payload only if the signature holds and the payload names this token
    /// case-insensitively, this RechnerId, no past "ablauf" and an allowed product; callers read
    /// email, expiry and art from the returned object.
    /// </summary>
    private static JsonObject? UnterschriftGueltig(string token, string? nutzlast, string? signatur)
    {
        if (!SignaturPruefen(nutzlast, signatur)) return null;
        try
        {
            if (JsonNode.Parse(nutzlast!) is not JsonObject n) return null;
            if (((string?)n["token"] ?? "").Trim().ToUpperInvariant() != token.Trim().ToUpperInvariant() || token.Trim() == "") return null;
            if ((string?)n["rechner"] != RechnerId()) return null;
            // Compared with the local current time; a missing or unparsable "ablauf" does not
            // reject.
            if (n["ablauf"] is JsonNode ab && DateTimeOffset.TryParse((string)ab!, out var ablauf) && ablauf < DateTimeOffset.Now) return null;
            string produkt = (string?)n["produkt"] ?? "";
            // An empty product or "torvivel" passes. Any other product must list "torvivel" in
            // "produkte".
            if (produkt != "" && produkt != "torvivel")
                if (n["produkte"] is not JsonArray liste || !liste.Any(x => (string?)x == "torvivel")) return null;
            return n;
        }
        catch { return null; }
    }

    /// <summary>
    /// Returns "" on non-Windows, when the key or value is missing, or on error, and TestBeginn
    /// treats that as no stored start.
    /// </summary>
    private string RegLesen()
    {
        if (RegistryErsatz != null) return File.Exists(RegistryErsatz) ? File.ReadAllText(RegistryErsatz) : "";
        if (!OperatingSystem.IsWindows()) return "";
        try { using var k = Registry.CurrentUser.OpenSubKey(RegPfad); return k?.GetValue("Erststart") as string ?? ""; }
        catch { return ""; }
    }

    /// <summary>
    /// Errors are swallowed, and on non-Windows nothing is stored unless RegistryErsatz is set, so
    /// the trial start then rests on the file alone.
    /// </summary>
    private void RegSchreiben(string wert)
    {
        if (RegistryErsatz != null) { File.WriteAllText(RegistryErsatz, wert); return; }
        if (!OperatingSystem.IsWindows()) return;
        try { using var k = Registry.CurrentUser.CreateSubKey(RegPfad); k!.SetValue("Erststart", wert); }
        catch { }
    }

    /// <summary>
    /// If neither copy parses, the current time is stored in both; otherwise the earliest wins and
    /// is written back, so deleting one copy does not restart the trial. Example: file says the
    /// 10th and registry the 3rd, so the 3rd is returned and the file is rewritten.
    /// </summary>
    private DateTimeOffset TestBeginn()
    {
        var daten = Lesen();
        var moegliche = new System.Collections.Generic.List<DateTimeOffset>();
        if (DateTimeOffset.TryParse((string?)daten["testBeginn"], out var a)) moegliche.Add(a);
        if (DateTimeOffset.TryParse(RegLesen(), out var b)) moegliche.Add(b);
        if (moegliche.Count == 0)
        {
            var jetzt = DateTimeOffset.UtcNow;
            daten["testBeginn"] = jetzt.ToString("o");
            Schreiben(daten);
            RegSchreiben(jetzt.ToString("o"));
            return jetzt;
        }
        var aeltestes = moegliche.Min();
        // The file is rewritten only when its string differs from the round-trip form of the
        // earliest value, while the registry is written on every call.
        if ((string?)daten["testBeginn"] != aeltestes.ToString("o"))
        {
            daten["testBeginn"] = aeltestes.ToString("o");
            Schreiben(daten);
        }
        RegSchreiben(aeltestes.ToString("o"));
        return aeltestes;
    }

    /// <summary>
    /// Rounds the remaining days up and clamps them to 0..Testtage. Example: a start 13.2 days ago
    /// leaves 0.8 days, giving 1; a start 20 days ago gives -6, clamped to 0.
    /// </summary>
    public int TestRest()
    {
        double tage = (TestBeginn().AddDays(Testtage) - DateTimeOffset.UtcNow).TotalDays;
        return (int)Math.Max(0, Math.Min(Testtage, Math.Ceiling(tage)));
    }

    /// <summary>
    /// Builds a fresh object with the fields common to all states, then returns on the first
    /// matching branch with art set to master, ungueltig, lizenziert, pruefung, test or abgelaufen.
    /// </summary>
    public JsonObject Zustand()
    {
        var daten = Lesen();
        var ergebnis = new JsonObject
        {
            ["produkt"] = "torvivel",
            ["rechner"] = RechnerId(),
            ["serverVersion"] = (string?)daten["serverVersion"] ?? "",
            ["versionHinweis"] = (string?)daten["versionHinweis"] ?? "",
            ["versionHinweisEn"] = (string?)daten["versionHinweisEn"] ?? "",
            ["abgelehnt"] = (string?)daten["abgelehnt"] ?? "",
        };
        string token = (string?)daten["token"] ?? "";
        ergebnis["token"] = token;
        ergebnis["tokenArt"] = TokenArt(token);
        // The stored flag alone is not enough; the stored token must also hash to MasterHash.
        if ((bool?)daten["master"] == true && IstMaster(token))
        {
            ergebnis["art"] = "master"; ergebnis["darf"] = true;
            ergebnis["text"] = "Master-Lizenz, nur für den Hersteller";
            ergebnis["inhaber"] = "Max Beispiel (Hersteller)";
            ergebnis["email"] = "";
            return ergebnis;
        }
        // Requires aktiv true and a parsable geprueftAm; otherwise it falls through to the trial,
        // even with a token stored, as after a server rejection.
        if ((bool?)daten["aktiv"] == true && DateTimeOffset.TryParse((string?)daten["geprueftAm"], out var geprueftAm))
        {
            // The signature is re-verified on every call, so an edited file or one copied to
            // another machine gives "ungueltig".
            var sig = UnterschriftGueltig(token, (string?)daten["nutzlast"], (string?)daten["signatur"]);
            if (sig == null)
            {
                ergebnis["art"] = "ungueltig"; ergebnis["darf"] = false;
                ergebnis["text"] = "Die gespeicherte Freischaltung ist ungültig. Bitte den Token neu eintragen.";
                return ergebnis;
            }
            // Example: a last check 10 days ago is within KarenzTage and gives lizenziert, while
            // 15 days gives pruefung.
            double tage = (DateTimeOffset.UtcNow - geprueftAm).TotalDays;
            var inhaber = daten["inhaber"] as JsonObject;
            string name = ((string?)inhaber?["name"] ?? "").Trim();
            // Falls back to first and last name; Trim drops the joining space when one part is
            // empty.
            if (name == "") name = (((string?)inhaber?["vorname"]) + " " + ((string?)inhaber?["nachname"])).Trim();
            string mail = (string?)sig["email"] ?? (string?)daten["email"] ?? "";
            ergebnis["inhaber"] = name;
            ergebnis["email"] = mail;
            // Accepts both spellings of the expiry key, preferring the camel-case one.
            ergebnis["bis"] = (string?)sig["lizenzBis"] ?? (string?)sig["lizenz_bis"] ?? "";
            string laufzeit = ((string?)sig["art"] ?? "").ToLowerInvariant();
            ergebnis["laufzeit"] = laufzeit;
            if (tage <= KarenzTage)
            {
                ergebnis["art"] = "lizenziert"; ergebnis["darf"] = true;
                // Example: name "A" and empty mail give "Lizenziert für A".
                ergebnis["text"] = "Lizenziert" + (name != "" || mail != "" ? " für " + string.Join(", ", new[] { name, mail }.Where(x => x != "")) : "");
                return ergebnis;
            }
            ergebnis["art"] = "pruefung"; ergebnis["darf"] = false;
            ergebnis["text"] = "Die Lizenz muss neu geprüft werden. Bitte einmal mit dem Internet verbinden.";
            return ergebnis;
        }
        // Reached when neither the master nor the activated branch applies; TestRest may write the
        // trial start as a side effect.
        int rest = TestRest();
        ergebnis["testRest"] = rest; ergebnis["testTage"] = Testtage;
        if (rest > 0)
        {
            ergebnis["art"] = "test"; ergebnis["darf"] = true;
            ergebnis["text"] = $"Testversion: noch {rest} {(rest == 1 ? "Tag" : "Tage")}";
            return ergebnis;
        }
        ergebnis["art"] = "abgelaufen"; ergebnis["darf"] = false;
        ergebnis["text"] = "Die Testzeit ist abgelaufen. Anzeigen bleibt möglich. Zum Ausführen von Vorgängen braucht es eine Lizenz.";
        return ergebnis;
    }

    /// <summary>
    /// Recomputes the full Zustand on each call, including file reads and signature verification.
    /// </summary>
    public bool Darf() => Zustand()["darf"]?.GetValue<bool>() == true;

    /// <summary>
    /// Does not throw for network failures: timeout or connection errors give status 0 with a
    /// message, and a non-JSON body gives the HTTP status with null data; judging non-success
    /// statuses is left to callers.
    /// </summary>
    private static async Task<(int status, JsonObject? daten, string? fehler)> Anfrage(string pfad, object koerper)
    {
        if (Ersatz != null) return await Ersatz(pfad, koerper);
        try
        {
            using var antwort = await Netz.PostAsJsonAsync("https://" + Server + pfad, koerper);
            string text = await antwort.Content.ReadAsStringAsync();
            try { return ((int)antwort.StatusCode, JsonNode.Parse(text) as JsonObject, null); }
            catch { return ((int)antwort.StatusCode, null, "Unlesbare Antwort vom Server."); }
        }
        catch (TaskCanceledException) { return (0, null, "Zeitüberschreitung, der Lizenzserver ist nicht erreichbar."); }
        catch (Exception e) { return (0, null, "Keine Verbindung: " + e.Message); }
    }

    /// <summary>
    /// Accepts a bool, an integer, or the strings true, false, 1 or 0 (trimmed, any case); a
    /// missing or other value gives null, meaning no verdict.
    /// </summary>
    private static bool? GueltigFeld(JsonObject? daten)
    {
        if (daten?["gueltig"] is not JsonValue w) return null;
        if (w.TryGetValue<bool>(out var b)) return b;
        if (w.TryGetValue<int>(out var ganzzahl)) return ganzzahl != 0;
        if (w.TryGetValue<string>(out var text))
        {
            return text.Trim().ToLowerInvariant() switch
            { "true" or "1" => true, "false" or "0" => false, _ => null };
        }
        return null;
    }

    /// <summary>
    /// Status 0, 429, 5xx, or a body without a readable "gueltig" field counts as an outage rather
    /// than a verdict, so Nachpruefen keeps the stored license instead of revoking it.
    /// </summary>
    private static bool ServerStoerung(int status, JsonObject? daten)
    {
        if (status == 0 || status == 429) return true;
        if (status >= 500) return true;
        return GueltigFeld(daten) is null;
    }

    /// <summary>
    /// A master token is stored locally without a network call; any other token is written only
    /// after the server says valid and returns a payload signed for this machine, and on every
    /// failure the file stays unchanged.
    /// </summary>
    public async Task<(bool ok, string meldung)> Aktivieren(string? token)
    {
        token = (token ?? "").Trim().ToUpperInvariant();
        if (token == "") return (false, "Kein Token eingegeben.");
        if (IstMaster(token))
        {
            var d0 = Lesen();
            d0["token"] = token; d0["master"] = true; d0["aktiv"] = true;
            d0["geprueftAm"] = DateTimeOffset.UtcNow.ToString("o");
            Schreiben(d0);
            return (true, "");
        }
        var (status, d, fehler) = await Anfrage("/wp-json/lanvedor/v1/aktivieren",
            new { token, rechner = RechnerId(), produkt = "torvivel" });
        if (fehler != null) return (false, fehler);
        if (d == null || ServerStoerung(status, d))
            return (false, "Der Lizenzserver ist gerade nicht erreichbar oder ausgelastet. Bitte in ein paar Minuten noch einmal versuchen.");
        if (GueltigFeld(d) != true) return (false, (string?)d["grund"] ?? "Der Token ist nicht gültig.");
        var sig = UnterschriftGueltig(token, (string?)d["nutzlast"], (string?)d["signatur"]);
        if (sig == null) return (false, "Die Antwort des Servers trägt keine gültige Unterschrift. Bitte melde dich unter info@lizenz.example.");
        var daten = Lesen();
        // Compared against the previously stored token before it is overwritten; only a changed
        // token drops old owner data when the response carries none.
        InhaberMerken(daten, d, tokenNeu: (string?)daten["token"] != token);
        daten["token"] = token; daten["email"] = (string?)sig["email"] ?? (string?)d["email"] ?? "";
        daten["aktiv"] = true; daten["nutzlast"] = (string?)d["nutzlast"]; daten["signatur"] = (string?)d["signatur"];
        daten["geprueftAm"] = DateTimeOffset.UtcNow.ToString("o");
        // Clears an earlier rejection and any master flag so Zustand takes the activated branch.
        daten.Remove("abgelehnt"); daten.Remove("master");
        VersionMerken(daten, d);
        Schreiben(daten);
        return (true, "");
    }

    /// <summary>
    /// Copies owner fields from the given response, trimming each and cutting it to a maximum
    /// length (name 120, first and last name 60, email 190 characters).
    /// </summary>
    private static void InhaberMerken(JsonObject daten, JsonObject signiert, bool tokenNeu)
    {
        if (signiert["inhaber"] is JsonObject io)
        {
            string Feld(string n, int l) { string t = ((string?)io[n] ?? "").Trim(); return t.Length > l ? t[..l] : t; }
            string name = Feld("name", 120);
            if (name == "") name = (Feld("vorname", 60) + " " + Feld("nachname", 60)).Trim();
            daten["inhaber"] = new JsonObject { ["name"] = name, ["email"] = Feld("email", 190),
                ["vorname"] = Feld("vorname", 60), ["nachname"] = Feld("nachname", 60) };
        }
        else if (tokenNeu) daten.Remove("inhaber");
    }

    /// <summary>
    /// Absent version fields become ""; the version payload and signature are replaced only when
    /// both are present, so an earlier pair survives a response without them.
    /// </summary>
    private static void VersionMerken(JsonObject daten, JsonObject antwort)
    {
        daten["serverVersion"] = (string?)antwort["version"] ?? "";
        daten["versionHinweis"] = (string?)antwort["versionHinweis"] ?? "";
        daten["versionHinweisEn"] = (string?)antwort["versionHinweisEn"] ?? "";
        daten["downloadUrl"] = (string?)antwort["downloadUrl"] ?? "";
        if (!string.IsNullOrEmpty((string?)antwort["versionNutzlast"]) && !string.IsNullOrEmpty((string?)antwort["versionSignatur"]))
        {
            daten["versionNutzlast"] = (string?)antwort["versionNutzlast"];
            daten["versionSignatur"] = (string?)antwort["versionSignatur"];
        }
    }

    /// <summary>
    /// Succeeds only on status 200 with a JSON body; Nachpruefen ignores the result.
    /// </summary>
    public async Task<bool> VersionHolen()
    {
        var (status, d, fehler) = await Anfrage("/wp-json/lanvedor/v1/version", new { produkt = "torvivel" });
        if (fehler != null || status != 200 || d == null) return false;
        var daten = Lesen();
        VersionMerken(daten, d);
        Schreiben(daten);
        return true;
    }

    /// <summary>
    /// On an outage or bad signature the file is left as it was, so the grace period keeps counting
    /// from the last success. A valid verdict refreshes geprueftAm and owner data; a negative one
    /// deactivates and stores the reason, and both are written.
    /// </summary>
    public async Task<JsonObject> Nachpruefen()
    {
        await VersionHolen();
        // Read after VersionHolen so its written version data is kept in what this method writes
        // back.
        var daten = Lesen();
        string token = (string?)daten["token"] ?? "";
        if ((bool?)daten["master"] == true || token == "" || (bool?)daten["aktiv"] != true)
        {
            LetztePruefungErreicht = true;
            return Zustand();
        }
        var (status, d, fehler) = await Anfrage("/wp-json/lanvedor/v1/pruefen",
            new { token, rechner = RechnerId(), produkt = "torvivel" });
        if (fehler != null || d == null || ServerStoerung(status, d))
        {
            LetztePruefungErreicht = false;
            return Zustand();
        }
        bool? frisch = GueltigFeld(d);
        if (frisch == true)
        {
            var signiert = UnterschriftGueltig(token, (string?)d["nutzlast"], (string?)d["signatur"]);
            if (signiert == null)
            {
                LetztePruefungErreicht = false;
                return Zustand();
            }
            daten["nutzlast"] = (string?)d["nutzlast"]; daten["signatur"] = (string?)d["signatur"];
            daten["geprueftAm"] = DateTimeOffset.UtcNow.ToString("o");
            string? m = (string?)signiert["email"]; if (!string.IsNullOrEmpty(m)) daten["email"] = m;
            InhaberMerken(daten, d, tokenNeu: false);
            VersionMerken(daten, d);
        }
        else if (frisch == false)
        {
            daten["aktiv"] = false; daten["abgelehnt"] = (string?)d["grund"] ?? "Token zurückgezogen.";
        }
        LetztePruefungErreicht = true;
        Schreiben(daten);
        return Zustand();
    }

    /// <summary>
    /// Removes only license keys, so testBeginn and version data stay and the trial continues from
    /// its earlier start.
    /// </summary>
    public void TokenEntfernen()
    {
        var d = Lesen();
        foreach (string schluessel in new[] { "token", "email", "inhaber", "aktiv", "geprueftAm", "abgelehnt", "master", "nutzlast", "signatur" })
            d.Remove(schluessel);
        Schreiben(d);
    }

    /// <summary>
    /// Returns the stored pair without checking it, with "" for missing parts.
    /// </summary>
    public (string nutzlast, string signatur) VersionsAuskunft()
    {
        var d = Lesen();
        return ((string?)d["versionNutzlast"] ?? "", (string?)d["versionSignatur"] ?? "");
    }

    /// <summary>
    /// Gives null for a master license, an inactive state or a missing token.
    /// </summary>
    public (string produkt, string token, string rechner)? UpdateParameter()
    {
        var daten = Lesen();
        if ((bool?)daten["master"] == true || (bool?)daten["aktiv"] != true || string.IsNullOrEmpty((string?)daten["token"])) return null;
        return ("torvivel", (string?)daten["token"]!, RechnerId());
    }

    /// <summary>
    /// Exposes Anfrage within the assembly, including the Ersatz substitution.
    /// </summary>
    internal static Task<(int status, JsonObject? daten, string? fehler)> AnfrageIntern(string pfad, object koerper)
        => Anfrage(pfad, koerper);
}
