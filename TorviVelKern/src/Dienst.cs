using System.Collections.Concurrent;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace TorviVel.Kern;

// Nachrichten der Seiten (ui/app.js) an den Dienst; die Seiten benutzen genau diese Namen.
// Anfrage {"m":"bereich.verb","id":n,"p":{...}}. Antwort {"id":n,"ok":true,"d":...} oder
// {"id":n,"ok":false,"fehler":"..."} (dazu "passwort":true, wenn einer Sicherung das Passwort fehlt).
// fenster.* beantwortet das Fenster selbst. Ereignisse kommen als {"e":"...","d":...} über Melden.
// Lange Aufträge laufen über Lauf: Fortschritt als Ereignis "fortschritt" {auftrag, phase, erledigt,
// gesamt, extra}; "<bereich>.abbrechen" {auftrag?} bricht die laufenden Aufträge des Bereichs ab.
//
// -- Programm und Einstellungen --
// programm.info              Name, Version, Shop-Adresse und "Was ist neu"
// einstellungen.alle         alle Einstellungen (ohne die Sicherungsaufträge)
// einstellungen.setzen       {name, wert}: eine Einstellung (sprache, fensterBeimStart, imHintergrund, ...)
// einstellungen.server       {adresse, token}: diesen PC mit der TorviVel Konsole verbinden, gemerkt als "konsole"
//                            (das Token geschützt wie die Passwörter der Sicherungen; Konsole.Zugang liest es)
// einstellungen.serverTrennen die Verbindung zur Konsole entfernen
// -- Dienste des Fensters (IHost) --
// host.oeffnen               {ziel}: Datei, Ordner oder Adresse öffnen
// host.dateiWaehlen          {speichern, filter, vorschlag} → Pfad, null bei Abbruch
// host.ordnerWaehlen         {vorschlag} → Pfad, null bei Abbruch
// host.autostart             {an}: mit Windows starten ein/aus → Stand aus Windows
// host.autostartAn           Stand aus Windows
// host.kontextmenue          {an}: Explorer-Eintrag ein/aus, gemerkt als "kontextmenue"
// host.shellMenue            {pfade}: das Windows-Kontextmenü der Pfade
// host.eigenschaften         {pfad}: das Eigenschaften-Fenster
// -- Lizenz und Update --
// lizenz.zustand             Lizenz oder Testzeit (Lizenz.Zustand)
// lizenz.aktivieren          {token} → Zustand; abgelehnt → Fehler mit dem Grund
// lizenz.entfernen           Token entfernen → Zustand
// lizenz.update              geprüfte Versionsauskunft {aktuell, version, neuer, hinweis, download}
//
// -- Platten und Vorgänge (Dienst.Platten.cs) --
// platten.lesen              Platten und Partitionen (Platten.Lesen), dazu freieBuchstaben und offen
//                            (unterbrochene Verschiebungen)
// platten.suchen             {p, sektor, gruendlich} → verlorene Partitionen [{offset, groesse, fs, name, ...}] (lang)
// vorgaenge.pruefen          ein Vorgang {art, p, ...} → das Skript dazu (bei Ext und Linux-Swap nichts), sonst der Fehler, warum er abgelehnt ist
// vorgaenge.ausfuehren       {liste: [Vorgang, ...]} → {ok, erledigt} (lang; extra = Stand des Vorgangs
//                            {i, n, text, zustand, warnung, hinweis, fehler}); abbrechen hält nach dem laufenden an
// vorgaenge.grenzen          {p, offset} → {min, max} für das Ändern der Größe
// vorgaenge.fortsetzen       {p}: ein unterbrochenes Verschieben fortsetzen (lang)
// vorgaenge.laufwerkPruefen  {buchstabe, reparieren} → {ergebnis}
// vorgaenge.optimieren       {buchstabe}
// vorgaenge.vhdErstellen     {pfad, mb, fest}; vorgaenge.vhdAnhaengen, vorgaenge.vhdTrennen {pfad}
//
// -- Sicherungen (Dienst.Sicherungen.cs) --
// Ein Auftrag ist {id} (gespeichert) oder {auftrag} (wie ihn die Seite schickt, mit Passwörtern, ungespeichert).
// sicherungen.liste          die Aufträge mit ihrem letzten Ergebnis "zuletzt" (Sicherungen.FuerAnzeige)
// sicherungen.speichern      die Felder des Auftrags (Sicherungen.Speichern) → id; plant den Zeitplan
// sicherungen.entfernen      {id}
// sicherungen.ausfuehren     {id} oder {auftrag}: jetzt sichern oder abgleichen (Lizenz) → Ergebnis, gemerkt
// sicherungen.stand          {laeuft, prozent} der Sicherung, die gerade läuft
// sicherung.liste            {ordner} oder ein Auftrag: seine Sicherungsdateien (vom Server: Sicherung.FernListe)
// sicherung.ordner           {datei, passwort, pfad}: ein Ordner in der Sicherung
// sicherung.suchen           {datei, passwort, text}
// sicherung.wiederherstellen {datei, passwort, auswahl[], ziel ("" = ursprünglicher Ort), modus}
// sicherung.pruefen          {datei, passwort}
// sicherung.fernHolen        Auftrag und {name}: die Sicherung vom Server holen → örtlicher Pfad
// fern.testen                {fern}: Verbindung zum Server testen
// fern.schluessel            {fern}: den TorviVel-Schlüssel (SFTP "lanvedor") neu erzeugen und mit dem Passwort auf den Server legen
//
// -- Dateien, Retten, Werkzeuge (Dienst.Dateien.cs) --
// dateien.laufwerke          Laufwerke mit Art, Größe und freiem Platz
// dateien.liste              {pfad, versteckte} → {pfad, eintraege:[{n, o, z, g?, v?, s?}], eltern, frei?}
// dateien.neuerOrdner        {ordner, name} → neuer Pfad
// dateien.umbenennen         {pfad, neu} → neuer Pfad
// dateien.loeschen           {pfade, endgueltig} → {ok, papierkorb}
// dateien.info               {pfade} → {groesse, dateien, ordner}
// dateien.konflikte          {quellen, ziel} → Namen, die es im Ziel schon gibt
// dateien.kopieren           {quellen, ziel, verschieben, modus (ueberschreiben|neuere|ueberspringen|umbenennen), pruefen}
//                            → Stand; Fortschritt mit extra = Stand (id, phase, pause, ...); dateien.abbrechen bricht ab
// dateien.anhalten           {id}: die laufende Kopie anhalten → Stand
// dateien.weiter             {id}: die angehaltene Kopie weiterlaufen lassen → Stand
// retten.suchen              {platte, offset, sektor}: gelöschte Dateien der Partition → [{nr, name, pfad, groesse, geaendert, zustand}] (Lizenz)
// retten.holen               {platte, offset, sektor, funde:[{nr, pfad}], ziel} → {dateien, bytes, fehler, fehlerAnzahl, ziel} (Lizenz)
// werkzeuge.belegung         {pfad} → {baum, groesste, arten, fehler}
// werkzeuge.benchmark        {laufwerk, mib} → {seqSchreiben, seqLesen, zufallLesenIops, ...}
// werkzeuge.sektoren         {platte, lba, anzahl, sektor} → {lba, sektor, gesamt, daten (Base64)}
// werkzeuge.oberflaeche      {platte, von, laenge, sektor, felder} → {felder, block, defekt, langsam, sekunden, stufen};
//                            Fortschritt "pruefen" mit extra = {neu:[[feld, stufe]], defekt, langsam}
// werkzeuge.gesundheit       die Platten der Plattenkarte (Platten.Lesen), jede mit werte (SMART)
//
// -- Notfall-Medium (Dienst.Notfall.cs) --
// notfall.pruefen            ob ein Medium möglich ist: {winre, groesse} oder {fehler}, dazu {bios, uefi}
// notfall.iso                {ziel}: das Medium als ISO-Datei (Lizenz) → {datei, groesse, bios, uefi, warnung}
// notfall.usb                {platte}: das Medium auf den Stick, der dabei gelöscht wird (Lizenz) → {laufwerk, groesse, bios, uefi, warnung}
// notfall.startEintragStatus Rettung beim PC-Start: {uefi, eingerichtet, laufwerk, erstellt}
// notfall.startEintragErstellen {laufwerk}: Rettung beim PC-Start einrichten (Lizenz) → {laufwerk, uefi, groesse}
// notfall.startEintragEntfernen  Eintrag und Ablage entfernen → {entfernt}
//

/// <summary>
/// Der Dienst hinter dem Fenster: nimmt die Nachrichten der Seiten an und ruft den Kern auf.
/// Jede Nachricht läuft auf einem eigenen Faden; Aufruf wirft nie.
/// </summary>
public sealed partial class Dienst
{
    public Einstellungen Einstellungen { get; }
    public Lizenz Lizenz { get; }
    public event Action<string>? Ereignis;
    private readonly IHost host;
    private readonly ConcurrentDictionary<string, CancellationTokenSource> laeufe = new();

    // Die Sicherung, die dieser Dienst gerade ausführt (gesetzt in Dienst.Sicherungen.cs).
    private volatile bool sicherungLaeuft;
    private volatile int sProzent = -1;
    public bool SicherungLaeuft => sicherungLaeuft;
    public int SProzent => sProzent;
    public void SicherungAbbrechen() => Abbrechen("sicherungen", null);

    public Dienst(string daten, IHost host)
    {
        this.host = host;
        Directory.CreateDirectory(daten);
        Einstellungen = new Einstellungen(daten);
        Lizenz = new Lizenz(daten);
        Konsole.DatenOrdner = daten;
    }

    /// <summary>Ein Ereignis an die Seiten: kompakt, "e" zuerst.</summary>
    public void Melden(string e, object? d) => Ereignis?.Invoke(JsonSerializer.Serialize(new { e, d }));

    public bool Schalter(string name, bool vorgabe) =>
        Einstellungen.Alle()[name] is JsonValue v && v.TryGetValue<bool>(out bool b) ? b : vorgabe;

    public async Task<string> Aufruf(string roh)
    {
        JsonNode? id = null;
        try
        {
            var nachricht = JsonNode.Parse(roh)!.AsObject();
            id = nachricht["id"]?.DeepClone();
            object? d = await Verteilen((string?)nachricht["m"] ?? "", nachricht["p"] as JsonObject ?? new JsonObject());
            return JsonSerializer.Serialize(new { id, ok = true, d });
        }
        catch (Exception ex)
        {
            if (ex is AggregateException { InnerExceptions.Count: 1 } a) ex = a.InnerException!;
            if (ex is Sicherung.PasswortFehlt)
                return JsonSerializer.Serialize(new { id, ok = false, fehler = "Die Sicherung ist verschlüsselt. Bitte das Passwort eingeben.", passwort = true });
            string fehler = ex is OperationCanceledException ? "Abgebrochen." : ex.Message;
            return JsonSerializer.Serialize(new { id, ok = false, fehler });
        }
    }

    private async Task<object?> Verteilen(string m, JsonObject p)
    {
        string bereich = m.Split('.')[0];
        if (m == bereich + ".abbrechen") return Abbrechen(bereich, (string?)p["auftrag"]);
        switch (bereich)
        {
            case "programm": case "einstellungen": case "host": case "lizenz": return await Grund(m, p);

            // -- Platten und Vorgänge --
            case "platten": case "vorgaenge": return await Partitionen(m, p);

            // -- Sicherungen --
            case "sicherungen": case "sicherung": case "fern": return await Sichern(m, p);

            // -- Dateien, Retten, Werkzeuge --
            case "dateien": case "retten": case "werkzeuge": return await DateienRetten(m, p);

            // -- Notfall-Medium --
            case "notfall": return await NotfallMedium(m, p);

        }
        throw Unbekannt(m);
    }

    private static InvalidOperationException Unbekannt(string m) => new("Unbekannte Nachricht: " + m);

    private async Task<object?> Grund(string m, JsonObject p)
    {
        switch (m)
        {
            case "programm.info":
                return new { name = Programm.Name, version = Programm.Version, shop = Programm.Shop, neu = Texte.WasIstNeu };
            case "einstellungen.alle":
                var alle = Einstellungen.Alle();
                alle.Remove("sicherungen");
                return alle;
            case "einstellungen.setzen":
                Einstellungen.Setzen((string?)p["name"] ?? throw new ArgumentException("Der Name der Einstellung fehlt."), p["wert"]);
                return null;
            case "einstellungen.server":
                Einstellungen.Setzen("konsole", new JsonObject { ["adresse"] = ((string?)p["adresse"] ?? "").Trim(),
                    ["tokenGeschuetzt"] = Sicherungen.Verschluesseln((string?)p["token"] ?? "") });
                return null;
            case "einstellungen.serverTrennen": Einstellungen.Setzen("konsole", null!); return null;
            case "host.oeffnen": host.Oeffnen((string?)p["ziel"] ?? ""); return null;
            case "host.dateiWaehlen": return host.DateiWaehlen((bool?)p["speichern"] == true, (string?)p["filter"] ?? "", (string?)p["vorschlag"] ?? "");
            case "host.ordnerWaehlen": return host.OrdnerWaehlen((string?)p["vorschlag"] ?? "");
            case "host.autostart": host.Autostart((bool?)p["an"] == true); return host.AutostartAn;
            case "host.autostartAn": return host.AutostartAn;
            case "host.kontextmenue":
                bool an = (bool?)p["an"] == true;
                Einstellungen.Setzen("kontextmenue", JsonValue.Create(an));
                host.Kontextmenue(an);
                return an;
            case "host.shellMenue": host.ShellMenue((p["pfade"] as JsonArray ?? new JsonArray()).Select(x => (string?)x ?? "").ToArray()); return null;
            case "host.eigenschaften": host.Eigenschaften((string?)p["pfad"] ?? ""); return null;
            case "lizenz.zustand": return Lizenz.Zustand();
            case "lizenz.aktivieren":
                var (ok, meldung) = await Lizenz.Aktivieren((string?)p["token"]);
                if (!ok) throw new InvalidOperationException(meldung);
                return LizenzGeaendert();
            case "lizenz.entfernen":
                Lizenz.TokenEntfernen();
                return LizenzGeaendert();
            case "lizenz.update": return await Update();
        }
        throw Unbekannt(m);
    }

    private JsonObject LizenzGeaendert()
    {
        var zustand = Lizenz.Zustand();
        Melden("lizenz", zustand);
        return zustand;
    }

    /// <summary>Fragt den Server nach der neuesten Version und nimmt nur eine gültig unterschriebene Auskunft an.</summary>
    private async Task<object> Update()
    {
        await Lizenz.VersionHolen();
        var (nutzlast, signatur) = Lizenz.VersionsAuskunft();
        if (nutzlast == "") throw new InvalidOperationException("Der Update-Server war nicht erreichbar. Bitte mit dem Internet verbinden und noch einmal versuchen.");
        if (!Lizenz.SignaturPruefen(nutzlast, signatur) || JsonNode.Parse(nutzlast) is not JsonObject n)
            throw new InvalidOperationException("Die Versionsauskunft trägt keine gültige Unterschrift.");
        string version = (string?)n["version"] ?? "";
        bool neuer = Version.TryParse(version, out var v) && v > Version.Parse(Programm.Version);
        string download = (string?)n["downloadUrl"] ?? "";
        // Ein lizenzierter Rechner lädt mit seinem Token.
        if (download != "" && Lizenz.UpdateParameter() is var (produkt, token, rechner))
            download += (download.Contains('?') ? "&" : "?") + "produkt=" + Uri.EscapeDataString(produkt)
                + "&token=" + Uri.EscapeDataString(token) + "&rechner=" + Uri.EscapeDataString(rechner);
        return new { aktuell = Programm.Version, version, neuer, hinweis = (string?)n["versionHinweis"] ?? "", download };
    }

    // ---- Helfer der Bereiche ----

    /// <summary>
    /// Aufträge der Vollversion (Sichern, Abgleich, Partitionen und Platten kopieren, Windows umziehen,
    /// Dateien retten, Notfall-Medium) rufen das zuerst; Wiederherstellen, Anzeigen, Partitionen und
    /// Werkzeuge bleiben frei.
    /// </summary>
    private void LizenzNoetig()
    {
        var zustand = Lizenz.Zustand();
        if ((bool?)zustand["darf"] == true) return;
        throw new InvalidOperationException((string?)zustand["art"] == "abgelaufen"
            ? "Die Testzeit ist abgelaufen. Dafür braucht es eine Lizenz. Wiederherstellen, Anzeigen, Partitionen und Werkzeuge bleiben frei."
            : (string?)zustand["text"]);
    }

    /// <summary>
    /// Ein langer Auftrag auf einem eigenen Faden. Der Name ist die Nachricht (z. B. "retten.suchen");
    /// "bereich.abbrechen" löst das Token aus. Fortschritt geht als Ereignis "fortschritt" hinaus,
    /// höchstens fünfmal je Sekunde, ein Phasenwechsel und das Ende immer.
    /// </summary>
    private async Task<object?> Lauf(string name, Func<Werkzeuge.Melder, CancellationToken, object?> arbeit)
    {
        using var abbruch = new CancellationTokenSource();
        if (!laeufe.TryAdd(name, abbruch)) throw new InvalidOperationException("Dieser Vorgang läuft bereits.");
        try
        {
            long zuletzt = 0;
            string letztePhase = "";
            var sperre = new object();
            void Melder(string phase, long erledigt, long gesamt, JsonNode? extra)
            {
                lock (sperre)
                {
                    long jetzt = Environment.TickCount64;
                    if (phase == letztePhase && erledigt < gesamt && jetzt - zuletzt < 200) return;
                    zuletzt = jetzt;
                    letztePhase = phase;
                }
                Melden("fortschritt", new { auftrag = name, phase, erledigt, gesamt, extra });
            }
            return await Task.Run(() => arbeit(Melder, abbruch.Token));
        }
        finally { laeufe.TryRemove(name, out _); }
    }

    /// <summary>Bricht den Auftrag namens auftrag ab, ohne Namen alle laufenden Aufträge des Bereichs.</summary>
    private bool Abbrechen(string bereich, string? auftrag)
    {
        bool gefunden = false;
        foreach (var (name, abbruch) in laeufe)
            if (auftrag != null ? name == auftrag : name == bereich || name.StartsWith(bereich + "."))
            {
                try { abbruch.Cancel(); gefunden = true; } catch (ObjectDisposedException) { }
            }
        return gefunden;
    }
}
