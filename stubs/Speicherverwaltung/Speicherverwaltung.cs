// STAND-IN: steht auf Linux für die Speicherverwaltung von Windows (die Speicherklassen von WMI, die
// Speicher-Cmdlets der PowerShell, diskpart) — kein Teil von TorviVel. Die Platten sind die Abbilddateien
// "\\.\PhysicalDriveN" im Arbeitsordner.
//   Probe    schreibt aus ihnen die Plattenkarte, die Platten.Lesen aus TORVIVEL_PROBE liest.
//   Antwort  ist ein Vorgaenge.Ersatz: beantwortet die lesenden Abfragen, die der Kern vor und nach seiner eigenen
//            Arbeit stellt (Sektorgröße, Partitionen, Buchstabe und Volume, Update-Disk); jedes Skript, das
//            Windows etwas ändern ließe, lehnt es ab und schreibt es auf die Konsole.
// Alle Abbilder haben 512-Byte-Sektoren, keine Partition hat einen Buchstaben oder ein Volume.
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using TorviVel.Kern;

public static class Speicherverwaltung
{
    const int Sektor = 512;

    /// Was Windows ändern ließe: Cmdlets, die etwas setzen, die Hilfsfunktionen aus Vorgaenge.Kopf, die es tun, und Programme.
    static readonly Regex Aendert = new(@"\b(Set|New|Remove|Add|Initialize|Clear|Resize|Format|Repair|Optimize|Invoke|Mount|Dismount|Convert)-|\b(LwSetzen|LwPruefen|Fmt|Dp|VolL)\b|\.exe\b|diskpart|bcdboot");

    /// Die Abfragen, die beantwortet werden.
    static readonly Regex Fragt = new(@"""K\||""P\|\$\(\$_\.Offset\)|\$\(\$k\.(LogicalSectorSize|BytesPerSector)\)|AccessPaths|Update-Disk");

    /// Die Nummern der Abbilder im Arbeitsordner.
    static IEnumerable<uint> Nummern()
    {
        string vor = Werkzeuge.Geraet(0)[..^1];
        foreach (string datei in Directory.EnumerateFiles("."))
            if (Path.GetFileName(datei) is var n && n.StartsWith(vor) && uint.TryParse(n[vor.Length..], out uint nr))
                yield return nr;
    }

    /// Die Tabelle des Abbilds, ohne eine: null.
    static Engine.Tabelle? Lesen(Engine.IGeraet g)
    {
        try { return Engine.Lesen(g); } catch { return null; }
    }

    /// Die Plattenkarte, wie Platten.Lesen sie aus WMI baut, in die Datei.
    public static void Probe(string datei, ICollection<uint> usb)
    {
        var platten = new JsonArray();
        foreach (uint nr in Nummern().Order())
        {
            using var g = new Engine.VolumeLeser(Werkzeuge.Geraet(nr), Sektor);
            var t = Lesen(g);
            string stil = t?.Stil ?? "RAW";
            var teile = new JsonArray();
            foreach (var e in t?.Eintraege ?? [])
            {
                // Dateisystem und Bezeichnung, soweit der Kern sie am Anfang der Partition erkennt.
                var kopf = new byte[8192];
                bool ganz = e.Start * Sektor + kopf.Length <= g.Groesse;
                if (ganz) g.Lesen(e.Start * Sektor, kopf);
                var linux = ganz ? Engine.LinuxKennung(kopf) : null;
                var fs = ganz ? Engine.Startsektor(kopf, Sektor) : null;
                string gpt = stil == "GPT" ? e.TypGuid.ToString() : "";
                teile.Add(new JsonObject
                {
                    ["nr"] = e.Platz + 1, ["offset"] = (ulong)(e.Start * Sektor), ["groesse"] = (ulong)(e.Laenge * Sektor), ["buchstabe"] = "",
                    ["mbrTyp"] = e.MbrTyp, ["gptTyp"] = gpt,
                    ["art"] = e.Erweitert ? "erweitert" : stil == "GPT" ? Platten.GptArt(gpt) : Platten.MbrArt(e.MbrTyp),
                    ["typ"] = stil == "GPT" ? "GPT" : e.Erweitert ? "Erweitert" : e.Logisch ? "Logisch" : "Primär",
                    ["aktiv"] = e.Aktiv, ["erweitert"] = e.Erweitert, ["logisch"] = e.Logisch,
                    ["dateisystem"] = linux?.Fs ?? fs?.fs ?? "", ["name"] = linux?.Bezeichnung ?? fs?.name ?? "",
                });
            }
            platten.Add(new JsonObject
            {
                ["nr"] = nr, ["name"] = Werkzeuge.Geraet(nr), ["groesse"] = g.Groesse, ["stil"] = stil,
                ["bus"] = usb.Contains(nr) ? "USB" : "Virtuell (VHD)", ["sektorLogisch"] = Sektor,
                ["partitionen"] = teile, ["frei"] = Platten.FreieBereiche(teile, (ulong)g.Groesse, stil),
            });
        }
        File.WriteAllText(datei, new JsonObject { ["platten"] = platten, ["fehler"] = new JsonArray() }.ToJsonString());
    }

    /// Die Platte, wie Vorgaenge.Platte sie abfragt: "K|" mit Sektorgröße und Stil, je Partition "P|" mit Start und
    /// Nummer, ohne Buchstaben, Volume und Dateisystem.
    public static string Tabelle(uint n)
    {
        using var g = new Engine.VolumeLeser(Werkzeuge.Geraet(n), Sektor);
        var t = Lesen(g);
        if (t == null) return $"K|{Sektor}|0|0|RAW";
        return $"K|{Sektor}|0|0|{t.Stil}" + string.Concat(t.Eintraege.Where(e => !e.Erweitert).Select(e => $"\nP|{e.Start * Sektor}|||0|0|||{e.Platz + 1}|0"));
    }

    /// Als Vorgaenge.Ersatz: die Ausgabe, die Windows auf eine lesende Abfrage gäbe; alles andere abgelehnt.
    public static (int, string, string) Antwort(string skript)
    {
        string rumpf = skript.Replace(Vorgaenge.Kopf, "").Trim();
        if (Aendert.IsMatch(rumpf) || !Fragt.IsMatch(rumpf))
        {
            Console.WriteLine("Windows-Schritt, nicht ausgeführt:\n" + rumpf + "\n");
            return (1, "", "Windows-Schritt, hier nicht ausgeführt: Der Ersatz der Speicherverwaltung beantwortet nur die Fragen des Kerns nach Platten und Partitionen (das Skript steht auf seiner Konsole).");
        }
        try
        {
            uint n = uint.Parse(Regex.Match(rumpf, @"(?:-Number |-DiskNumber |Teil |Index=)(\d+)").Groups[1].Value);
            string tabelle = Tabelle(n);
            // Teil findet die Partition an ihrem Start, sonst bricht das Skript ab.
            foreach (Match m in Regex.Matches(rumpf, @"Teil \d+ (\d+)"))
                if (!tabelle.Contains($"\nP|{m.Groups[1].Value}|"))
                    return (1, "", $"Die Partition wurde nicht gefunden (Platte {n}, Start {m.Groups[1].Value}). Bitte neu einlesen.");
            var zeilen = new List<string>();
            if (rumpf.Contains("\"K|") || rumpf.Contains("\"P|$($_.Offset)")) zeilen.Add(tabelle);
            if (rumpf.Contains("\"S|$(")) zeilen.Add($"S|{Sektor}");
            // Sektorgröße|Buchstabe|Volume, oder die Sektorgröße allein.
            if (Regex.IsMatch(rumpf, @"\$\(\$k\.(LogicalSectorSize|BytesPerSector)\)\|")) zeilen.Add($"{Sektor}||");
            else if (rumpf.Contains("\"$($k.LogicalSectorSize)\"")) zeilen.Add($"{Sektor}");
            return (0, string.Join("\n", zeilen), "");
        }
        catch (Exception ex) { return (1, "", ex.Message); }
    }
}
