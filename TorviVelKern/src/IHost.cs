/*
 * Abstracts host-side operations the core needs: opening targets, autostart and context-menu
 * switches, file and folder pickers, shell menus and properties.
 */
namespace TorviVel.Kern;

public interface IHost
{
    void Oeffnen(string ziel);
    void Autostart(bool an);
    bool AutostartAn { get; }
    void Kontextmenue(bool an);
    string DateiWaehlen(bool speichern, string filter, string vorschlag);
    string OrdnerWaehlen(string vorschlag);
    string Exe { get; }
    void ShellMenue(string[] pfade);
    void Eigenschaften(string pfad);
}
