/*
 * Routes the file, recovery and tool messages to the static helpers Dateien, Retten and Werkzeuge,
 * reading every argument from the JSON parameters with a default when it is absent. Short calls
 * return their result directly. Long ones run through Lauf, which hands the work a progress
 * callback and a cancellation token. A copy job keeps its own cancellation source, linked to
 * Lauf's token while it runs, and its pause signal Weiter, which the anhalten and weiter messages
 * switch later. A message no case knows ends in the exception built by Unbekannt.
 */
using System.Text.Json.Nodes;

namespace TorviVel.Kern;

// Dateien, Retten, Werkzeuge: die Nachrichten stehen in der Tabelle oben in Dienst.cs.
public sealed partial class Dienst
{
    private async Task<object?> DateienRetten(string m, JsonObject p)
    {
        switch (m)
        {
            case "dateien.laufwerke": return Dateien.Laufwerke();
            // Hidden entries are listed only when versteckte is literally true; a missing or null
            // flag counts as false.
            case "dateien.liste": return Dateien.Liste((string?)p["pfad"] ?? "", (bool?)p["versteckte"] == true);
            case "dateien.neuerOrdner": return Dateien.NeuerOrdner((string?)p["ordner"] ?? "", (string?)p["name"] ?? "");
            case "dateien.umbenennen": return Dateien.Umbenennen((string?)p["pfad"] ?? "", (string?)p["neu"] ?? "");
            case "dateien.loeschen": return Dateien.Loeschen(Pfade(p["pfade"]), (bool?)p["endgueltig"] == true);
            case "dateien.info": return Dateien.Info(Pfade(p["pfade"]));
            case "dateien.konflikte": return Dateien.Konflikte(Pfade(p["quellen"]), (string?)p["ziel"] ?? "");
            case "dateien.kopieren":
                // The job object is built before Lauf starts, so its Abbruch source exists when
                // the token registration below needs it; modus falls back to ueberschreiben.
                var auftrag = new Dateien.Auftrag
                {
                    Quellen = Pfade(p["quellen"]), Ziel = (string?)p["ziel"] ?? "", Verschieben = (bool?)p["verschieben"] == true,
                    Modus = (string?)p["modus"] ?? "ueberschreiben", Pruefen = (bool?)p["pruefen"] == true,
                };
                return await Lauf(m, (melden, abbruch) =>
                {
                    // Cancelling Lauf's token cancels the job's own source; the registration is
                    // disposed when Kopieren returns, so a later cancel no longer reaches the
                    // finished job.
                    using var verbunden = abbruch.Register(auftrag.Abbruch.Cancel);
                    // Each status object must carry phase, bytesFertig and bytesGesamt, or the
                    // casts throw; the whole object is also passed on as the extra payload.
                    return Dateien.Kopieren(auftrag, s => melden((string)s["phase"]!, (long)s["bytesFertig"]!, (long)s["bytesGesamt"]!, s));
                });
            case "dateien.anhalten": case "dateien.weiter":
                // An id that Finden no longer knows ends as an InvalidOperationException rather
                // than a null result.
                var laufend = Dateien.Finden((string?)p["id"] ?? "") ?? throw new InvalidOperationException("Dieser Kopiervorgang läuft nicht mehr.");
                // Resetting Weiter pauses the copy and setting it lets the copy continue; both
                // paths return the job's current state.
                if (m == "dateien.anhalten") laufend.Weiter.Reset(); else laufend.Weiter.Set();
                return Dateien.Stand(laufend);

            case "retten.suchen":
                LizenzNoetig();
                return await Lauf(m, (melden, abbruch) =>
                {
                    // Disk number defaults to 0 and sector size to 512 via Sektor; the reader is
                    // disposed when the lambda ends, also on cancel or error.
                    using var leser = new Engine.VolumeLeser(Werkzeuge.Geraet((uint?)p["platte"] ?? 0), Sektor(p));
                    // ToList materialises the projected finds while the reader is still open, so a
                    // lazy query never reads from a disposed reader.
                    return Retten.Suchen(leser, (long?)p["offset"] ?? 0, (phase, e, g) => melden(phase, e, g, null), abbruch)
                        .Select(f => new { nr = f.Nr, name = f.Name, pfad = f.Pfad, groesse = f.Groesse, geaendert = f.Geaendert, zustand = f.Zustand }).ToList();
                });
            case "retten.holen":
                LizenzNoetig();
                // Every find must carry nr. The list keeps the order for Holen, the dictionary
                // maps nr to its path, and a duplicate nr makes ToDictionary throw.
                var funde = (p["funde"] as JsonArray ?? new JsonArray()).Select(f => ((long)f!["nr"]!, (string?)f["pfad"] ?? "")).ToList();
                return await Lauf(m, (melden, abbruch) =>
                {
                    using var leser = new Engine.VolumeLeser(Werkzeuge.Geraet((uint?)p["platte"] ?? 0), Sektor(p));
                    return Retten.Holen(leser, (long?)p["offset"] ?? 0, funde.Select(f => f.Item1).ToList(), funde.ToDictionary(f => f.Item1, f => f.Item2),
                        (string?)p["ziel"] ?? "", (phase, e, g) => melden(phase, e, g, null), abbruch);
                });

            case "werkzeuge.belegung":
                return await Lauf(m, (melden, abbruch) => Werkzeuge.Belegung((string?)p["pfad"] ?? "", melden, abbruch));
            case "werkzeuge.benchmark":
                return await Lauf(m, (melden, abbruch) => Werkzeuge.Benchmark((string?)p["laufwerk"] ?? "", (int?)p["mib"] ?? 1024, melden, abbruch));
            case "werkzeuge.sektoren":
                return Werkzeuge.Sektoren(Werkzeuge.Geraet((uint?)p["platte"] ?? 0), (ulong?)p["lba"] ?? 0, (int?)p["anzahl"] ?? 1, Sektor(p));
            case "werkzeuge.oberflaeche":
                // Jede Meldung trägt neu geprüfte Felder, daher ungebremst (Oberflaeche meldet selbst höchstens fünfmal je Sekunde).
                return await Lauf(m, (_, abbruch) => Werkzeuge.Oberflaeche(Werkzeuge.Geraet((uint?)p["platte"] ?? 0), (ulong?)p["von"] ?? 0, (ulong?)p["laenge"] ?? 0,
                    Sektor(p), (int?)p["felder"] ?? 1000, (phase, erledigt, gesamt, extra) => Melden("fortschritt", new { auftrag = m, phase, erledigt, gesamt, extra }), abbruch));
            case "werkzeuge.gesundheit":
                // An entry without nr is queried for its health values as disk 0.
                var platten = Platten.Lesen()["platten"] as JsonArray ?? new JsonArray();
                foreach (var x in platten) x!["werte"] = Platten.Gesundheitswerte((uint?)x["nr"] ?? 0);
                return platten;
        }
        throw Unbekannt(m);
    }

    /// <summary>
    /// Null or non-array input gives an empty array; null elements become empty strings, so the
    /// count always matches the JSON array.
    /// </summary>
    private static string[] Pfade(JsonNode? n) => (n as JsonArray ?? new JsonArray()).Select(x => (string?)x ?? "").ToArray();

    /// <summary>
    /// Sector size in bytes, 512 when the page sends none.
    /// </summary>
    private static int Sektor(JsonObject p) => (int?)p["sektor"] ?? 512;
}
