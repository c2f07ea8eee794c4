using System.Globalization;
using System.Text.Json.Nodes;

namespace TorviVel.Kern;

/// <summary>
/// Formatieren, Anlegen und Löschen auf USB-Platten ohne die Speicherverwaltung von Windows, die dort
/// minutenlang hängen kann: direkt in der Partitionstabelle und mit den eigenen Formatierern.
/// </summary>
public static class SchnellFormat
{
    private const string Kopf = "$ErrorActionPreference='Stop'; $ProgressPreference='SilentlyContinue'; [Console]::OutputEncoding=[Text.Encoding]::UTF8\n";

    /// <summary>Ob der Auftrag hierher gehört: schnell formatieren, anlegen oder löschen auf USB, mit NTFS, FAT32 oder exFAT.</summary>
    public static bool Passt(JsonObject o) =>
        (bool?)o["usb"] == true && (bool?)o["voll"] != true &&
        ((string?)o["art"] == "loeschen" || (string?)o["art"] is "formatieren" or "erstellen"
            && ((string?)o["fs"] ?? "").ToUpperInvariant() is "NTFS" or "FAT32" or "EXFAT");

    /// <summary>Führt den Auftrag aus. null gibt ihn an den Weg über Windows zurück.</summary>
    public static JsonObject? Ausfuehren(JsonObject o, Engine.Melder melden)
    {
        string art = (string)o["art"], fs = ((string)o["fs"] ?? "").ToUpperInvariant();
        // Logische Laufwerke, die ganze freie Größe und aktive Partitionen legt Windows an.
        if (art == "erstellen" && ((bool?)o["logisch"] == true || (bool?)o["max"] == true || (bool?)o["aktiv"] == true))
            return null;
        // Die Angaben gelten wie für den Weg über Windows.
        Vorgaenge.Skript(o);
        uint p = Vorgaenge.Zahl(o, "p");
        ulong offset = Vorgaenge.Gross(o, "offset");
        // Sektorgröße und Laufwerk der Partition kommen aus WMI, nicht aus der Speicherverwaltung.
        var (code, aus, fehler) = Vorgaenge.Ps(Kopf +
            $"$k = Get-CimInstance Win32_DiskDrive -Filter 'Index={p}'\n" +
            $"$l = Get-CimInstance Win32_DiskPartition -Filter 'DiskIndex={p}' | Where-Object StartingOffset -eq {offset} | Get-CimAssociatedInstance -ResultClassName Win32_LogicalDisk\n" +
            "\"$($k.BytesPerSector)|$($l.DeviceID)\"", 60);
        if (code != 0) throw new Exception(fehler != "" ? fehler : "Die Platte ließ sich nicht prüfen.");
        string[] t = aus.Split('\n').Last().Trim().Split('|');
        int s = int.Parse(t[0], CultureInfo.InvariantCulture);
        // Die eigene NTFS-Engine kann nur 512-Byte-Sektoren.
        if (fs == "NTFS" && s != 512) return null;
        long start = (long)offset / s;
        JsonObject erg = new();
        using (t.Length > 1 && t[1] != "" ? new Engine.VolumeSperre(t[1]) : null)
        using (var g = new Engine.PlattenGeraet(p, s))
        {
            if (art == "loeschen")
            {
                if (!Engine.EintragLeeren(g, start)) return null;
            }
            else
            {
                // Die Größe wie bei Windows auf ganze MiB gekürzt.
                if (art == "erstellen")
                    Engine.EintragAnlegen(g, start, (long)(Vorgaenge.Gross(o, "groesse") / 1048576 * 1048576) / s, (byte)(fs == "FAT32" ? 0x0C : 0x07));
                string name = Vorgaenge.Name((string)o["name"]);
                name = name.Substring(1, name.Length - 2).Replace("''", "'");
                int cluster = o["cluster"] != null ? (int)Vorgaenge.Gross(o, "cluster") : 0;
                erg = fs switch
                {
                    "NTFS" => Engine.NtfsFormatieren(g, start, cluster, name, melden),
                    "FAT32" => Engine.Fat32Formatieren(g, start, cluster, name, melden),
                    _ => Engine.ExFatFormatieren(g, start, cluster, name, melden),
                };
            }
        }
        if (art == "formatieren") return erg;

        // Windows liest die Tabelle neu ein. Die neue Partition wird an ihrer Seriennummer erkannt und
        // bekommt mit mountvol den gewünschten Buchstaben.
        string? b = Vorgaenge.Buchstabe(o, "buchstabe");
        string skript = Kopf + $"Update-Disk -Number {p}\n";
        if (b != null)
        {
            uint serie = uint.Parse(((string)erg["seriennummer"])[^8..], NumberStyles.HexNumber);
            string v = $"Get-CimInstance Win32_Volume -Filter 'SerialNumber={serie}'";
            skript += $"for($i = 0; $i -lt 20 -and -not ($v = {v}); $i++){{ Start-Sleep -Milliseconds 500 }}\n" +
                $"if($v -and $v.DriveLetter -ne '{b}:'){{ if($v.DriveLetter){{ mountvol.exe $v.DriveLetter /D }}; mountvol.exe {b}: $v.DeviceID }}\n" +
                $"\"L|$(({v}).DriveLetter)\"";
        }
        string antwort = Vorgaenge.Ps(skript, 120).Ausgabe.Trim();
        if (b != null && !antwort.EndsWith("L|" + b + ":"))
            erg["warnung"] = $"Die Partition ist angelegt, Windows hat ihr den Buchstaben {b} aber noch nicht gegeben.";
        return erg;
    }
}
