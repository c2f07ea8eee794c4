using System; using System.Collections.Generic; using System.Globalization; using System.IO; using System.Linq; using System.Text; using System.Text.Json.Nodes;
namespace TorviVel.Kern;
public static partial class Vorgaenge
{
    // Wandelt eine Dynamische Platte in eine Basisplatte.
    // Es geht nur, wenn jedes Volume der Platte aus genau einem Stück besteht; übergreifende, gespiegelte und
    // Stripingvolumen lassen sich nicht ohne Datenverlust umwandeln.
    public static JsonObject NachBasis(JsonObject o)
    {
        uint platte = Zahl(o, "p");
        var p = Platte(platte);
        if (p.System) throw new Exception("Die Windows-Platte wandelt TorviVel nicht um.");
        if (p.Gesperrt) throw new Exception("Die Platte ist schreibgeschützt oder offline.");

        // Die Volumes werden nach Plattennummer und Offset zugeordnet, nicht nach der Diskpart-Laufnummer.
        var (rc, aus, fehler) = Ps(Kopf + "Get-Volume | Where-Object { $_.Path } | ForEach-Object { \"V|$($_.Path)|$(Bst $_)\" }", 120);
        if (rc != 0) throw new Exception(fehler != "" ? fehler : "Die Volumes ließen sich nicht lesen.");
        var vols = new List<(string Pfad, string Buchst, ulong Anfang, ulong Groesse)>();
        foreach (var zeile in aus.Split('\n').Select(x => x.Trim()).Where(x => x.StartsWith("V|")))
        {
            var f = zeile.Split('|');
            var stuecke = Platten.Ausdehnung(f[1]);
            if (!stuecke.Any(x => x.nr == platte)) continue;
            if (stuecke.Count != 1)
                throw new Exception($"Das Volume {(f[2] != "" ? f[2] + ":" : f[1])} besteht aus mehreren Stücken (übergreifend, Stripeset oder Spiegel). So ein Volume lässt sich nicht ohne Datenverlust in eine Basisplatte umwandeln.");
            vols.Add((f[1], f[2], stuecke[0].offset, stuecke[0].groesse));
        }
        // Ohne Volume-Liste schriebe die Engine eine Tabelle ohne die Volumes, ihre Daten wären nicht mehr erreichbar.
        if (vols.Count == 0) throw new Exception("Windows nennt auf dieser Platte kein Volume. Ohne die Liste der Volumes wandelt TorviVel nicht um.");

        ulong sek = (ulong)p.Sektor;
        if (vols.Any(v => v.Anfang % sek != 0 || v.Groesse % sek != 0))
            throw new Exception("Ein Volume passt nicht zur Sektorgröße.");
        JsonObject erg;
        var sperren = new List<IDisposable>();
        try
        {
            foreach (var v in vols) sperren.Add(new Engine.VolumeSperre(v.Pfad));
            using var dev = new Engine.PlattenGeraet(platte, p.Sektor);
            erg = Engine.DynamischZuBasis(dev, vols.Select(v => ((long)(v.Anfang / sek), (long)(v.Groesse / sek))).ToList());
        }
        finally { foreach (var s in sperren) s.Dispose(); }

        // Danach neu einlesen und jedem Volume seinen Buchstaben wiedergeben.
        var skript = new StringBuilder(Kopf + $"Dp \"rescan`r`n\"; Update-Disk -Number {platte} -ErrorAction SilentlyContinue; Start-Sleep -Milliseconds 3000\n");
        foreach (var v in vols.Where(v => v.Buchst.Length == 1))
            skript.Append($"$p = Get-Partition -DiskNumber {platte} -ErrorAction SilentlyContinue | Where-Object {{ $_.Offset -eq {Inv(v.Anfang)} }}; LwSetzen $p '{v.Buchst}'\n");
        skript.Append($"$k = Get-Disk -Number {platte}; \"S|$((Get-Partition -DiskNumber {platte} -ErrorAction SilentlyContinue | Measure-Object).Count)\"\n");
        var (rc2, aus2, _) = Ps(skript.ToString(), 300);
        if (rc2 != 0 || !aus2.Contains("S|"))
            erg["hinweis"] = "Die Platte ist umgewandelt. Damit Windows sie als Basisplatte einbindet, bitte den PC neu starten.";
        erg["volumes"] = vols.Count;
        return erg;
    }
}
