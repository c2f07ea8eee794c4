/*
 * Handles backup jobs and the reading of backup archives. Job definitions live in the settings.
 * Gespeichert fetches one by id or copies an unsaved one sent by the page, and Auftrag decrypts
 * passwords only for saved jobs. Ausfuehren runs a job after the licence check and keeps
 * sicherungLaeuft and sProzent current for the stand query. It records every outcome (success,
 * error or cancel) under the job id with its start time. Browsing, restore and checks pass the
 * chosen file and password through and translate progress with Melder.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

namespace TorviVel.Kern;

public sealed partial class Dienst
{
    private async Task<object?> Sichern(string m, JsonObject p)
    {
        switch (m)
        {
            case "sicherungen.liste": return Sicherungen.FuerAnzeige(Einstellungen);
            // Only the id of the stored job goes back to the page.
            case "sicherungen.speichern": return (string?)Sicherungen.Speichern(Einstellungen, p, host.Exe)["id"];
            case "sicherungen.entfernen": Sicherungen.Entfernen(Einstellungen, (string?)p["id"] ?? "", host.Exe); return null;
            case "sicherungen.stand": return new { laeuft = sicherungLaeuft, prozent = sProzent };
            case "sicherungen.ausfuehren": return await Ausfuehren(m, p);
            case "sicherung.liste":
                // An explicit ordner is listed directly. Otherwise the job decides: remote jobs
                // are listed on the server, local ones from their target folder, filtered to this
                // job's entries when the job has an id.
                if (p["ordner"] != null) return Sicherung.Liste((string?)p["ordner"]);
                var auftrag = Auftrag(p);
                if (auftrag["fern"] is JsonObject) return Sicherung.FernListe(auftrag);
                string? id = (string?)auftrag["id"];
                return Sicherung.Liste((string?)auftrag["ziel"]).Where(k => id == null || (string?)k["auftrag"] == id).ToList();
            case "sicherung.ordner": return Sicherung.Ordner(Datei(p), (string?)p["passwort"], (string?)p["pfad"] ?? "");
            case "sicherung.suchen": return Sicherung.Suchen(Datei(p), (string?)p["passwort"], (string?)p["text"] ?? "");
            case "sicherung.wiederherstellen":
                // Null and empty entries are dropped from the selection.
                var auswahl = (p["auswahl"] as JsonArray ?? new JsonArray()).Select(x => (string?)x ?? "").Where(x => x != "").ToList();
                return await Lauf(m, (melden, abbruch) => Sicherung.Wiederherstellen(Datei(p), (string?)p["passwort"], auswahl,
                    (string?)p["ziel"], (string?)p["modus"] ?? "ueberschreiben", Melder(melden), abbruch));
            case "sicherung.pruefen":
                return await Lauf(m, (melden, abbruch) => Sicherung.Pruefen(Datei(p), (string?)p["passwort"], Melder(melden), abbruch));
            case "sicherung.fernHolen":
                return await Lauf(m, (melden, abbruch) => Sicherung.FernHolen(Auftrag(p), (string?)p["name"], (string?)p["passwort"], Melder(melden), abbruch));
            case "fern.testen": return Fern.Testen(p["fern"] as JsonObject ?? throw new ArgumentException("Der Server fehlt."));
            case "fern.schluessel": return SshZugang.SchluesselAufServer(p["fern"] as JsonObject ?? throw new ArgumentException("Der Server fehlt."));
        }
        throw Unbekannt(m);
    }

    /// <summary>
    /// Missing or empty datei stops the call with a message for the user.
    /// </summary>
    private static string Datei(JsonObject p) => (string?)p["datei"] is { Length: > 0 } d ? d : throw new ArgumentException("Bitte eine Sicherung wählen.");

    /// <summary>
    /// Reorders arguments: Sicherung reports the file second, while the Werkzeuge callback expects
    /// it last as the extra payload.
    /// </summary>
    private static Sicherung.Melder Melder(Werkzeuge.Melder f) => (phase, datei, erledigt, gesamt) => f(phase, erledigt, gesamt, datei);

    /// <summary>Der Auftrag {id} aus den Einstellungen oder {auftrag}, so wie ihn die Seite schickt (ungespeichert).</summary>
    private JsonObject Gespeichert(JsonObject p) => p["auftrag"] is JsonObject a ? (JsonObject)a.DeepClone()
        : Sicherungen.Finden(Einstellungen, (string?)p["id"] ?? "") ?? throw new InvalidOperationException("Diese Sicherung gibt es nicht mehr.");

    /// <summary>Der Auftrag zum Ausführen: ein gespeicherter mit entschlüsselten Passwörtern.</summary>
    private JsonObject Auftrag(JsonObject p) => p["auftrag"] != null ? Gespeichert(p) : Sicherungen.ZumAusfuehren(Gespeichert(p));

    /// <summary>Sichern oder Abgleichen jetzt, mit Lizenz; das Ergebnis wird gemerkt wie in Sicherungen.OhneFenster.</summary>
    private async Task<object?> Ausfuehren(string m, JsonObject p)
    {
        // The id is taken before the licence check, so a refused run is still recorded against the
        // job; a job that no longer exists throws here before anything is recorded.
        string id = (string?)Gespeichert(p)["id"] ?? "";
        void Merken(DateTime k, JsonObject ergebnis)
        {
            // Local time to the second, without a zone.
            ergebnis["zeit"] = k.ToString("yyyy-MM-ddTHH:mm:ss");
            Sicherungen.ErgebnisMerken(Einstellungen, id, ergebnis);
        }
        // A missing licence is recorded as a failed run and then rethrown unchanged.
        try { LizenzNoetig(); }
        catch (Exception ex) { Merken(DateTime.Now, new JsonObject { ["ok"] = false, ["fehler"] = ex.Message }); throw; }
        return await Lauf(m, (melden, abbruch) =>
        {
            // The start time is taken inside the run, so any wait before Lauf starts the work is
            // not counted in sekunden.
            DateTime k = DateTime.Now;
            // This is set before the job is resolved, and the finally resets both fields even if
            // Auftrag throws.
            sicherungLaeuft = true;
            try
            {
                // Resolved again inside the run, so decrypted passwords exist only for the run's
                // duration.
                var auftrag = Auftrag(p);
                // Ein ungespeicherter Abgleich merkt seinen Stand unter einer id aus seinen beiden Ordnern,
                // nie unter der eines anderen Ordnerpaars.
                if (p["auftrag"] != null && (string?)auftrag["art"] == "sync")
                    auftrag["id"] = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(auftrag["quellen"]?.ToJsonString() + "|" + auftrag["ziel"]?.ToJsonString())));
                var ergebnis = Sicherungen.Ausfuehren(auftrag, (phase, datei, erledigt, gesamt) =>
                {
                    // Integer percentage: 750 of 1000 gives 75; with a total of 0 it stays -1.
                    sProzent = gesamt > 0 ? (int)(erledigt * 100 / gesamt) : -1;
                    melden(phase, erledigt, gesamt, datei);
                }, abbruch);
                ergebnis["ok"] = true;
                // Whole seconds, truncated.
                ergebnis["sekunden"] = (int)(DateTime.Now - k).TotalSeconds;
                Merken(k, ergebnis);
                return ergebnis;
            }
            catch (Exception ex)
            {
                // A cancel is recorded with a fixed text instead of the exception message; throw
                // keeps the original exception for Lauf.
                Merken(k, new JsonObject { ["ok"] = false, ["fehler"] = ex is OperationCanceledException ? "Abgebrochen." : ex.Message });
                throw;
            }
            finally { sicherungLaeuft = false; sProzent = -1; }
        });
    }
}
