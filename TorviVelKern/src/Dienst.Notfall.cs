/*
 * Handles the emergency-medium messages: a check, building an ISO file or a USB stick, and adding
 * or removing a boot entry. All branches share one temp work folder, the language from the
 * settings (default de) and the fixed design. The three building actions first require a licence
 * and then run through Lauf, passing on progress without an extra payload.
 */
using System.Text.Json.Nodes;

namespace TorviVel.Kern;

// Das Notfall-Medium: prüfen, ISO-Datei, USB-Stick und die Rettung beim PC-Start.
public sealed partial class Dienst
{
    private async Task<object?> NotfallMedium(string m, JsonObject p)
    {
        // Arbeitsordner wie beim Starteintrag; das Notfallfenster startet immer in Neon.
        string arbeit = Path.Combine(Path.GetTempPath(), "TorviVel Notfall");
        string sprache = Einstellungen.Text("sprache", "de");
        const string design = "neon";
        switch (m)
        {
            case "notfall.pruefen": return Notfall.Pruefen();
            case "notfall.iso":
                LizenzNoetig();
                return await Lauf(m, (melder, abbruch) => Notfall.IsoErstellen((string?)p["ziel"] ?? "", arbeit, sprache, design,
                    (phase, erledigt, gesamt) => melder(phase, erledigt, gesamt, null), abbruch));
            case "notfall.usb":
                LizenzNoetig();
                // A missing platte ends the call with an ArgumentException before Lauf starts,
                // instead of falling back to disk 0 as other calls do.
                uint platte = (uint?)p["platte"] ?? throw new ArgumentException("Bitte einen USB-Stick wählen.");
                return await Lauf(m, (melder, abbruch) => Notfall.UsbErstellen(platte, arbeit, sprache, design,
                    (phase, erledigt, gesamt) => melder(phase, erledigt, gesamt, null), abbruch));
            case "notfall.startEintragStatus": return Notfall.StartEintragStatus(Einstellungen);
            case "notfall.startEintragErstellen":
                LizenzNoetig();
                // laufwerk may stay null; it is handed on unchanged.
                return await Lauf(m, (melder, abbruch) => Notfall.StartEintragErstellen((string?)p["laufwerk"], sprache, design, Einstellungen,
                    (phase, erledigt, gesamt) => melder(phase, erledigt, gesamt, null), abbruch));
            case "notfall.startEintragEntfernen": return Notfall.StartEintragEntfernen(Einstellungen);
        }
        throw Unbekannt(m);
    }
}
