using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using static TorviVel.Kern.Engine;
using TorviVel;

namespace TorviVel.Kern;

public static partial class Vorgaenge
{
    /// <summary>
    /// Legt eine Schattenkopie des Volumes an und liefert ihre ID sowie den Gerätepfad, unter dem Windows
    /// sie bereitstellt.
    /// </summary>
    private static (string Id, string Geraetepfad) Schatten(string vol)
    {
        var voll = vol.EndsWith('\\') ? vol : vol + "\\";
        var (code, aus, fehler) = Ps(Kopf +
            $"$r = Invoke-CimMethod -ClassName Win32_ShadowCopy -MethodName Create -Arguments @{{ Volume = '{voll.Replace("'", "''")}'; Context = 'ClientAccessible' }}\n" +
            "if($r.ReturnValue -ne 0){ throw \"Windows konnte keine Schattenkopie anlegen (Code $($r.ReturnValue)). Läuft der Dienst Volumeschattenkopie?\" }\n" +
            "$s = Get-CimInstance Win32_ShadowCopy | Where-Object { $_.ID -eq $r.ShadowID }; \"S|$($r.ShadowID)|$($s.DeviceObject)\"", 600);
        if (code != 0) throw new Exception(fehler != "" ? fehler : "Windows konnte keine Schattenkopie anlegen.");
        // Only the last line starting with "S|" counts. If there is none, Last throws.
        var t = aus.Split('\n').Select(x => x.Trim()).Last(x => x.StartsWith("S|")).Split('|');
        if (t.Length < 3 || !t[2].StartsWith(@"\\?\GLOBALROOT\", StringComparison.OrdinalIgnoreCase))
        {
            // Without its device path the copy is of no use, so it is removed again.
            SchattenWeg(t[1]);
            throw new Exception("Windows hat die Schattenkopie nicht bereitgestellt.");
        }
        return (t[1], t[2]);
    }

    /// <summary>
    /// Entfernt die Schattenkopie mit der gegebenen ID. Die ID wird vorher geprüft, damit eine falsch
    /// geschnittene Ausgabe nicht in den Befehl wandern kann.
    /// </summary>
    private static void SchattenWeg(string id)
    {
        // Only a braced GUID of 36 hex digits and dashes is accepted. Any other value returns
        // without removing anything.
        if (!Regex.IsMatch(id, @"^\{[0-9A-Fa-f-]{36}\}$")) return;
        Ps(Kopf + $"Get-CimInstance Win32_ShadowCopy | Where-Object {{ $_.ID -eq '{id}' }} | Remove-CimInstance", 120);
    }

    /// <summary>
    /// Sperrt die Volumes der Quelle. Ist ein Volume System- oder Startvolume oder lässt sich ein NTFS-Volume
    /// nicht sperren, wird bei NTFS stattdessen aus einer Schattenkopie gelesen.
    /// </summary>
    private static void QuelleVorbereiten(IEnumerable<TeilInfo> teile, int sektor, List<IDisposable> frei,
        List<Ersatz> ersatz, List<string> schatten)
    {
        foreach (var t in teile)
        {
            // Only volume GUID paths are handled. Other entries are neither locked nor
            // snapshotted.
            if (!t.Vol.StartsWith(@"\\?\")) continue;
            if (!t.Sys && !t.Boot)
            {
                try
                {
                    frei.Add(new VolumeSperre(t.Vol));
                    continue;
                }
                catch when (t.Fs == "NTFS") { }
            }
            if (t.Fs == "NTFS")
            {
                var (id, kopie) = Schatten(t.Vol);
                // The ID is recorded before the reader is opened, so Freigeben removes the copy
                // even if the VolumeLeser constructor throws.
                schatten.Add(id);
                var leser = new VolumeLeser(kopie, sektor);
                frei.Add(leser);
                ersatz.Add(new Ersatz((long)t.Offset, leser));
            }
        }
    }

    private static void Freigeben(List<IDisposable> frei, List<string> schatten)
    {
        // Readers and locks are released in reverse order of creation. This runs before the shadow
        // copies are removed, so no reader still has a snapshot device open when its copy is
        // deleted.
        for (var i = frei.Count - 1; i >= 0; i--) { try { frei[i].Dispose(); } catch { } }
        foreach (var id in schatten) { try { SchattenWeg(id); } catch { } }
    }

    /// <summary>
    /// Kopiert eine Partition an einen Startpunkt auf derselben oder einer anderen Platte. Die Quelle wird
    /// gesperrt oder über eine Schattenkopie gelesen; danach bekommt das Ziel einen Laufwerksbuchstaben.
    /// </summary>
    public static JsonObject PartitionKopieren(JsonObject o, Melder melden)
    {
        var quelle = Zahl(o, "p");
        var quellOffset = Gross(o, "offset");
        var ziel = Zahl(o, "ziel");
        var zielOffset = Gross(o, "zielOffset");
        // A new serial is the default when the field is absent.
        var neueSerie = o["neueSerie"]?.GetValue<bool>() ?? true;
        var buchstabe = Buchstabe(o, "buchstabe");

        var quellDatenträger = Platte(quelle);
        var zielPlatte = ziel == quelle ? quellDatenträger : Platte(ziel);
        if (zielPlatte.Gesperrt) throw new Exception("Die Zielplatte ist schreibgeschützt oder offline.");
        if (quellDatenträger.Sektor != zielPlatte.Sektor)
            throw new Exception("Quelle und Ziel haben verschiedene Sektorgrößen. Das Kopieren geht nur bei gleicher Sektorgröße.");
        var sektor = quellDatenträger.Sektor;
        // For example, with 512-byte sectors a target of 1048576 passes both checks, while 1536
        // fails the 4 KB check.
        if (zielOffset % (1024UL * 4) != 0 || zielOffset % (uint)sektor != 0 || quellOffset % (uint)sektor != 0)
            throw new Exception("Der Start am Ziel muss auf 4 KB ausgerichtet sein.");

        var quelleTeil = quellDatenträger.Teile.FirstOrDefault(x => x.Offset == quellOffset)
                         ?? throw new Exception("Die Partition wurde nicht gefunden. Bitte neu einlesen.");

        var frei = new List<IDisposable>();
        var ersatz = new List<Ersatz>();
        var schatten = new List<string>();
        JsonObject ergebnis;
        try
        {
            QuelleVorbereiten(new[] { quelleTeil }, sektor, frei, ersatz, schatten);
            using var leser = new PlattenGeraet(quelle, sektor);
            if (ziel == quelle)
            {
                // Offsets become sector numbers, for example 1048576 / 512 = 2048. The same device
                // serves as reader and writer, and true marks the copy as same-disk.
                ergebnis = Engine.PartitionKopieren(leser, (long)(quellOffset / (uint)sektor),
                    leser, (long)(zielOffset / (uint)sektor), true, neueSerie, ersatz, melden, CancellationToken.None);
            }
            else
            {
                using var schreiber = new PlattenGeraet(ziel, sektor);
                ergebnis = Engine.PartitionKopieren(leser, (long)(quellOffset / (uint)sektor),
                    schreiber, (long)(zielOffset / (uint)sektor), false, neueSerie, ersatz, melden, CancellationToken.None);
            }
        }
        finally { Freigeben(frei, schatten); }

        // Dem Ziel einen Laufwerksbuchstaben geben und prüfen, ob es erreichbar ist.
        var ausgabe = Ps(Kopf + $"Update-Disk -Number {ziel}; Start-Sleep -Milliseconds 1500; $p = Teil {ziel} {Inv(zielOffset)}\n" +
            "if(-not $p.DriveLetter -or $p.DriveLetter -eq [char]0){ " +
            (buchstabe != null ? "Set-Partition -InputObject $p -NewDriveLetter " + buchstabe + " -ErrorAction SilentlyContinue"
                               : "Add-PartitionAccessPath -InputObject $p -AssignDriveLetter -ErrorAction SilentlyContinue") + " }\n" +
            "$l = LwPruefen $p; \"L|$l\"", 240).Ausgabe;
        // Only "D|" lines are collected. For example, "D|a" and "D|b" become "a / b".
        ergebnis["lwDiag"] = Diag(ausgabe);
        return ergebnis;
    }

    /// <summary>
    /// Fasst die Diagnosezeilen einer Ausgabe zu einem Text zusammen.
    /// </summary>
    private static string Diag(string aus) =>
        string.Join(" / ", aus.Split('\n').Select(z => z.Trim()).Where(z => z.StartsWith("D|")).Select(z => z[2..]));
}
