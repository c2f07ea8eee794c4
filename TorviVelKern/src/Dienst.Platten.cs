/*
 * Serves the partition page. It reads the disks together with free drive letters and open logs,
 * scans a disk for lost partitions, checks and runs a queued list of operations, and makes single
 * calls for limits, drive checks, optimisation and virtual disks. Long steps run through Lauf with
 * progress. The operation list reports one combined progress over all its entries, in thousandths
 * per entry.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace TorviVel.Kern;

// Die Partitionsseite: Plattenübersicht, Vorgangsliste und die Einzelaufrufe zu Partitionen und Platten.
public sealed partial class Dienst
{
    private async Task<object?> Partitionen(string m, JsonObject p)
    {
        switch (m)
        {
            case "platten.lesen":
                var alles = Platten.Lesen();
                alles["freieBuchstaben"] = Vorgaenge.FreieBuchstaben();
                alles["offen"] = new JsonArray(Engine.OffeneProtokolle().ToArray<JsonNode>());
                return alles;
            case "platten.suchen":
            {
                // Parameters are read before Lauf, so the lambda only captures plain values.
                uint nr = Vorgaenge.Zahl(p, "p");
                int sektor = Sektor(p);
                bool gruendlich = (bool?)p["gruendlich"] == true;
                return await Lauf(m, (melder, abbruch) =>
                {
                    // Start and Laenge come in sectors. Multiplying by sektor gives bytes, e.g.
                    // start 2048 with 512-byte sectors becomes offset 1048576.
                    using var leser = new Engine.VolumeLeser(Werkzeuge.Geraet(nr), sektor);
                    // In Bytes, so wie "wiederherstellen" sie liest.
                    return Engine.PartitionenSuchen(leser, gruendlich, (phase, a, b) => melder(phase, a, b, null), abbruch)
                        .Select(f => new { offset = f.Start * sektor, groesse = f.Laenge * sektor, fs = f.Fs, seriennummer = f.Seriennummer, name = f.Name, ausKopie = f.AusKopie })
                        .ToList();
                });
            }
            case "vorgaenge.pruefen":
                // Linux-Dateisysteme prüft Ausfuehren ohne Skript.
                if (Vorgaenge.LinuxFs(p)) { Vorgaenge.LinuxPruefen(p); return null; }
                // Other file systems get the script that Vorgaenge.Skript builds, while the Linux
                // branch returns null.
                return Vorgaenge.Skript(p);
            case "vorgaenge.ausfuehren":
            {
                // A missing list is an error, and AsObject throws for any element that is not a
                // JSON object.
                var liste = (p["liste"] as JsonArray ?? throw new ArgumentException("Die Liste der Vorgänge fehlt.")).Select(x => x!.AsObject()).ToList();
                // A licence is needed only when at least one entry copies a partition or a whole
                // disk.
                if (liste.Any(v => (string?)v["art"] is "kopieren" or "platteKopieren")) LizenzNoetig();
                // Ausfuehren's task is waited on synchronously inside the Lauf work; Lauf's own
                // result is awaited and cast to JsonObject.
                var ergebnis = (JsonObject)(await Lauf(m, (melder, abbruch) => Vorgaenge.Ausfuehren(liste, e =>
                {
                    // Fortschritt über alle Vorgänge; "extra" trägt den Stand des einzelnen Vorgangs.
                    var stand = JsonSerializer.SerializeToNode(e)!.AsObject();
                    string zustand = (string)stand["zustand"]!, text = (string)stand["text"]!;
                    // A finished entry counts as a full share. Entry i=2 of n=5 at anteil 0.4
                    // reports 2400 of 5000, and once it is done it reports 3000.
                    double anteil = zustand == "laeuft" ? (double?)stand["anteil"] ?? 0 : 1;
                    melder(zustand == "laeuft" ? text : text + (zustand == "ok" ? " – erledigt" : " – Fehler"),
                        (long)(((int)stand["i"]! + anteil) * 1000), (int)stand["n"]! * 1000L, stand);
                    // Abbrechen hält die Liste nach dem laufenden Vorgang an.
                    if (zustand == "ok") abbruch.ThrowIfCancellationRequested();
                }).GetAwaiter().GetResult()))!;
                // A result without ok=true becomes an exception carrying its fehler text, so the
                // caller sees the failure like any thrown error.
                if ((bool?)ergebnis["ok"] != true) throw new InvalidOperationException((string?)ergebnis["fehler"]);
                return ergebnis;
            }
            case "vorgaenge.grenzen": return Vorgaenge.Grenzen(Vorgaenge.Zahl(p, "p"), Vorgaenge.Gross(p, "offset"));
            case "vorgaenge.fortsetzen":
            {
                uint nr = Vorgaenge.Zahl(p, "p");
                // Fortsetzen gets no cancellation token; the discard drops Lauf's token.
                return await Lauf(m, (melder, _) => Vorgaenge.Fortsetzen(nr, (phase, a, b) => melder(phase, a, b, null)));
            }
            case "vorgaenge.laufwerkPruefen": return Vorgaenge.Pruefen((string?)p["buchstabe"] ?? "", (bool?)p["reparieren"] == true);
            case "vorgaenge.optimieren": return Vorgaenge.Optimieren((string?)p["buchstabe"] ?? "");
            case "vorgaenge.vhdErstellen": return Vorgaenge.VhdErstellen((string?)p["pfad"] ?? "", Vorgaenge.Gross(p, "mb"), (bool?)p["fest"] == true);
            case "vorgaenge.vhdAnhaengen": return Vorgaenge.VhdAnhaengen((string?)p["pfad"] ?? "");
            case "vorgaenge.vhdTrennen": return Vorgaenge.VhdTrennen((string?)p["pfad"] ?? "");
        }
        throw Unbekannt(m);
    }
}
