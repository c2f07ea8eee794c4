using System;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading;

namespace TorviVel.Kern;

/// <summary>
/// Vorgänge, die aus mehreren Schritten bestehen: eine sichere Löschung ist das Überschreiben und das Löschen der
/// Partition in einem Lauf, das Überschreiben eine Löschung ohne folgende Partitionstabelle.
/// </summary>
public static partial class Vorgaenge
{
    /// <summary>
    /// Überschreibt ein Volume und löscht es danach. Die reine Löschung geht schneller, lässt den Inhalt aber auf der
    /// Platte.
    /// </summary>
    public static JsonObject DynSicherLoeschen(JsonObject o, Engine.Melder melden)
    {
        uint platte = Zahl(o, "p");
        string pfad = VolPfad(o);
        string v = Verfahren(o);
        var (code, ausgabe, fehler) = Ps(Kopf +
            "$x = Get-Volume -Path '" + pfad.Replace("'", "''") + "' -ErrorAction Stop; if($x.DriveLetter -and \"$($x.DriveLetter):\" -eq $env:SystemDrive){ throw 'Auf diesem Volume läuft Windows.' }\n" +
            $"$k = Get-Disk -Number {platte}; if($k.IsReadOnly -or $k.IsOffline){{ throw 'Die Platte ist schreibgeschützt oder offline.' }}; \"S|$($k.LogicalSectorSize)\"", 120);
        if (code != 0) throw new Exception(fehler != "" ? fehler : "Das Volume ließ sich nicht prüfen.");
        // Other output lines may come before it, so only the line marked "S|" is read. If it is
        // missing, First throws.
        string s = ausgabe.Split('\n').Select(x => x.Trim()).First(x => x.StartsWith("S|"));
        int sektor = int.Parse(s[2..], CultureInfo.InvariantCulture);

        JsonObject ergebnis;
        using (var g = new Engine.VolumeGeraet(pfad, sektor))
            ergebnis = Engine.Ueberschreiben(g, 0, g.Groesse, v, melden, CancellationToken.None);

        // Nun ist der Inhalt zerstört, danach wird das Volume gelöscht.
        var (c2, _, f2) = Ps(Kopf + $"$l = VolL '{pfad.Replace("'", "''")}'; Dp \"select volume=$l`r`ndelete volume`r`n\"", 300);
        // The content is already gone at this point, so the message says so.
        if (c2 != 0) throw new Exception("Überschrieben, aber das Volume ließ sich nicht löschen: " + f2);
        return ergebnis;
    }

    /// <summary>
    /// Überschreibt eine ganze Platte. Die Partitionstabelle wird vorher entfernt, auf der Platte liegt danach kein
    /// einziges lesbares Byte mehr.
    /// </summary>
    public static JsonObject PlatteUeberschreiben(JsonObject o, Engine.Melder melden)
    {
        uint platte = Zahl(o, "p");
        string v = Verfahren(o);
        var (code, ausgabe, fehler) = Ps(Kopf +
            $"$k = Get-Disk -Number {platte}; if($k.IsSystem -or $k.IsBoot){{ throw 'Die Platte mit Windows darf nicht gelöscht werden.' }}\n" +
            // Eine Platte, die offline oder schreibgeschützt ist, wird vor dem Bereinigen freigegeben.
            $"Dp \"select disk {platte}`r`nonline disk noerr`r`nattributes disk clear readonly noerr`r`nclean`r`n\"; Start-Sleep -Milliseconds 1500; $k = Get-Disk -Number {platte}; \"S|$($k.LogicalSectorSize)\"",
            300);
        if (code != 0) throw new Exception(fehler != "" ? fehler : "Die Platte ließ sich nicht vorbereiten.");
        string s = ausgabe.Split('\n').Select(x => x.Trim()).First(x => x.StartsWith("S|"));
        int sektor = int.Parse(s[2..], CultureInfo.InvariantCulture);

        JsonObject ergebnis;
        using (var g = new Engine.PlattenGeraet(platte, sektor))
            ergebnis = Engine.Ueberschreiben(g, 0, g.Groesse / g.Sektor * g.Sektor, v, melden, CancellationToken.None);
        // Errors are ignored because the overwrite has already finished.
        Ps(Kopf + $"Update-Disk -Number {platte} -ErrorAction SilentlyContinue", 60);
        return ergebnis;
    }

    /// <summary>Windows formatiert Volumes im Formatierwerkzeug und im Explorer nur bis 32 GiB als FAT32.</summary>
    public static bool GrossesFat32(JsonObject o)
    {
        if ((string?)o["art"] is not ("formatieren" or "erstellen") ||
            !string.Equals((string?)o["fs"], "FAT32", StringComparison.OrdinalIgnoreCase)) return false;
        // 32 GiB is 34,359,738,368 bytes, and exactly that size still returns false.
        return o["groesse"] is { } g && Ganz(g) > 32UL * (1 << 30);
    }

    /// <summary>Ob das angeforderte Dateisystem zu den ohne Windows nachgebildeten gehört.</summary>
    public static bool LinuxFs(JsonObject o)
        => ((string?)o["art"] is "formatieren" or "erstellen") && Engine.LinuxDateisysteme.Contains((string?)o["fs"] ?? "");

    /// <summary>
    /// Prüft den Auftrag, ohne die Platte anzurühren; die Bezeichnung darf höchstens 16 Bytes lang sein.
    /// </summary>
    public static void LinuxPruefen(JsonObject o)
    {
        // Works on a copy so the caller's request keeps its file system and drive letter.
        var b = (JsonObject)o.DeepClone();
        b["fs"] = (string?)o["art"] == "formatieren" ? "NTFS" : "";
        b.Remove("buchstabe");
        Skript(b);   // Bezeichnung oder Wahl geprüft, ohne die Platte anzurühren
        // Counts UTF-8 bytes rather than characters, so "Überschrift" has 11 characters but 12
        // bytes.
        if (Encoding.UTF8.GetByteCount((string?)o["name"] ?? "") > 16)
            throw new Exception("Bei Ext und Linux-Swap darf die Bezeichnung höchstens 16 Zeichen lang sein.");
    }

    /// <summary>
    /// Legt die Partition bei Bedarf an und schreibt auf sie ein Linux-Dateisystem.
    /// </summary>
    public static JsonObject LinuxFormat(JsonObject o, Engine.Melder melden)
    {
        uint platte = Zahl(o, "p");
        ulong start = Gross(o, "offset");
        string fs = (string?)o["fs"] ?? "";
        LinuxPruefen(o);

        if ((string?)o["art"] == "erstellen")
        {
            var b = (JsonObject)o.DeepClone();
            b["fs"] = "";
            b.Remove("buchstabe");
            // An empty file system makes the script create the partition without Windows
            // formatting it.
            var (c, _, f) = Ps(Skript(b), 600);
            if (c != 0) throw new Exception(f != "" ? f : "Die Partition ließ sich nicht anlegen.");
            // Gives Windows time to register the new partition before Teil looks it up by offset.
            Thread.Sleep(1500);
        }

        var (code, ausgabe, fehler) = Ps(Kopf +
            $"$k = Get-Disk -Number {platte}; if($k.IsReadOnly -or $k.IsOffline){{ throw 'Die Platte ist schreibgeschützt oder offline.' }}\n" +
            $"$p = Teil {platte} {Inv(start)}; if($p.IsSystem -or $p.IsBoot){{ throw 'Diese Partition braucht Windows zum Starten.' }}\n" +
            "if($p.GptType -in '{c12a7328-f81f-11d2-ba4b-00a0c93ec93b}','{de94bba4-06d1-4d40-a16a-bfd50179d6ac}','{e3c9e316-0b5c-4db8-817d-f92df00215ae}'){ throw 'Diese Partition braucht Windows zum Starten.' }\n" +
            // Sektorgröße, Laufwerksbuchstabe und Volumepfad der Partition.
            "\"$($k.LogicalSectorSize)|$($p.DriveLetter)|\" + (($p.AccessPaths | Where-Object { $_ -like '\\\\?\\Volume*' }) -join '|')", 120);
        if (code != 0) throw new Exception(fehler != "" ? fehler : "Die Partition ließ sich nicht prüfen.");
        // Only the last output line is read. If several volume paths are joined with "|", kv[2]
        // holds just the first.
        var kv = ausgabe.Split('\n').Last().Trim().Split('|');
        int sektor = int.Parse(kv[0], CultureInfo.InvariantCulture);
        string buchstabe = kv.Length > 1 && kv[1].Length == 1 && char.IsLetter(kv[1][0]) ? kv[1] : "";
        string volume = kv.Length > 2 ? kv[2] : "";

        // Einen Laufwerksbuchstaben der Partition vor dem Schreiben entfernen.
        if (buchstabe != "") Ps(Kopf + $"$p = Teil {platte} {Inv(start)}; Remove-PartitionAccessPath -InputObject $p -AccessPath '{buchstabe}:\\' -ErrorAction SilentlyContinue", 120);

        JsonObject ergebnis;
        // The lock exists only when the partition has a volume path. A null in using is allowed,
        // and the device is disposed before the lock is released.
        using (var s = volume != "" ? new Engine.VolumeSperre(volume) : null)
        using (var g = new Engine.PlattenGeraet(platte, sektor))
            ergebnis = Engine.LinuxFormatieren(g, (long)start / sektor, fs, (string?)o["name"] ?? "", melden);
        // Windows liest die Platte danach neu ein.
        Ps(Kopf + $"Update-Disk -Number {platte}; Start-Sleep -Milliseconds 1500", 120);
        ergebnis["hinweis"] = fs == "Linux-Swap"
            ? "Windows kann Linux-Swap nicht öffnen. Linux erkennt die Partition als Auslagerungsbereich."
            : $"Windows kann {fs} nicht öffnen und zeigt die Partition darum ohne Laufwerksbuchstaben. Linux bindet sie direkt ein.";
        return ergebnis;
    }
}
