/*
 * Registers this program with Windows for the signed-in user only, under HKEY_CURRENT_USER.
 * Kontextmenue adds or removes the Explorer menu verbs from the Eintraege table, the file type and
 * its extension mapping, and the file icon. Autostart writes or deletes the Run value, and
 * AutostartAn reads that same value back. AlteAufgabeWeg removes a scheduled task in the
 * background without blocking the caller.
 */
using System.Diagnostics;
using Microsoft.Win32;

namespace TorviVel;

/// <summary>
/// Einträge in Windows für den angemeldeten Benutzer: Rechtsklickmenü im Explorer,
/// Doppelklick auf Sicherungen und der Start mit Windows.
/// </summary>
internal static class WindowsEinbindung
{
    private const string Klassen = @"Software\Classes";
    private const string Run = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string Dateiart = "TorviVel.Sicherung";

    // Ort unter Software\Classes, Schlüssel unter shell, Text deutsch/englisch, Argumente.
    // Laufwerke ohne Anführungszeichen: "C:\" würde sonst das schließende Zeichen verschlucken.
    private static readonly (string Ort, string Schluessel, string De, string En, string Argumente)[] Eintraege =
    [
        ("Drive", "TorviVel", "TorviVel", "TorviVel", "--laufwerk %1"),
        ("Drive", "TorviVelBackup", "Backup jetzt erstellen", "Back up now", "--aktion backupJetzt --laufwerk %1"),
        ("Directory", "TorviVelBackup", "Backup jetzt erstellen", "Back up now", "--aktion backupJetzt --laufwerk \"%1\""),
        ("Drive", "TorviVelBackups", "Backups verwalten", "Manage backups", "--aktion backups"),
        ("Directory\\Background", "TorviVelBackups", "Backups verwalten", "Manage backups", "--aktion backups"),
        (Dateiart, "open", "Backup öffnen", "Open backup", "--datei \"%1\""),
    ];

    /// <summary>
    /// Uses Application.ExecutablePath when Environment.ProcessPath is null.
    /// </summary>
    private static string Exe => Environment.ProcessPath ?? Application.ExecutablePath;

    /// <summary>Legt die Explorer-Einträge in der gewünschten Sprache an oder entfernt sie.</summary>
    public static void Kontextmenue(bool an, bool englisch)
    {
        try
        {
            using var klassen = Registry.CurrentUser.CreateSubKey(Klassen);
            foreach (var e in Eintraege)
            {
                string pfad = e.Ort + @"\shell\" + e.Schluessel;
                // Each verb is deleted before it is rewritten, and a missing key is not an error.
                // Switching the language therefore replaces the old text, and turning the menu off
                // leaves no verb behind.
                klassen.DeleteSubKeyTree(pfad, false);
                if (!an) continue;
                using var k = klassen.CreateSubKey(pfad);
                k.SetValue("MUIVerb", englisch ? e.En : e.De);
                k.SetValue("Icon", "\"" + Exe + "\",0");
                using var befehl = k.CreateSubKey("command");
                // The default value of the command subkey is the command line. Explorer replaces
                // %1 with the selected drive, folder or file.
                befehl.SetValue("", "\"" + Exe + "\" " + e.Argumente);
            }
            using (var endung = klassen.CreateSubKey(".lanvedor_backup"))
            {
                if (an) endung.SetValue("", Dateiart);
                else if ((string?)endung.GetValue("") == Dateiart) endung.DeleteValue("");
            }
            if (an)
            {
                using var art = klassen.CreateSubKey(Dateiart);
                art.SetValue("", englisch ? "TorviVel backup" : "TorviVel-Sicherung");
                using var symbol = art.CreateSubKey("DefaultIcon");
                symbol.SetValue("", "\"" + Exe + "\",0");
            }
            else klassen.DeleteSubKeyTree(Dateiart, false);
        }
        catch { }
    }

    /// <summary>Start mit Windows: versteckt im Infobereich.</summary>
    public static void Autostart(bool an)
    {
        using var k = Registry.CurrentUser.CreateSubKey(Run);
        if (an) k.SetValue("TorviVel", "\"" + Exe + "\" --tray");
        else k.DeleteValue("TorviVel", false);
    }

    /// <summary>Stand direkt aus der Registry.</summary>
    public static bool AutostartAn
    {
        get
        {
            using var k = Registry.CurrentUser.OpenSubKey(Run);
            // Returns false when the Run key is missing, since k is then null, and also when the
            // value is not a string.
            return k?.GetValue("TorviVel") is string;
        }
    }

    /// <summary>Entfernt die Autostart-Aufgabe früherer Fassungen; die Backup-Aufgaben bleiben.</summary>
    public static void AlteAufgabeWeg() => Task.Run(() =>
    {
        try
        {
            using var p = Process.Start(new ProcessStartInfo("schtasks.exe", @"/Delete /TN ""TorviVel\Autostart"" /F") { CreateNoWindow = true, UseShellExecute = false });
            // Waits at most 15 seconds; because this runs inside Task.Run, the caller never waits.
            // Start and wait errors are ignored.
            p?.WaitForExit(15000);
        }
        catch { }
    });
}
