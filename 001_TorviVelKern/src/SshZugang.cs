using System.Text.Json.Nodes;
using Renci.SshNet;

namespace TorviVel.Kern;

/// <summary>
/// Die SSH-Anmeldung nach <c>anmeldung</c>: Passwort (Vorgabe), eigene Schlüsseldatei
/// ("schluessel", OpenSSH oder PuTTY .ppk) oder der Schlüssel, den TorviVel selbst erzeugt
/// und auf den Server gelegt hat ("lanvedor").
/// </summary>
public static class SshZugang {
    public static ConnectionInfo Info(string server, int port, string benutzer, JsonObject zugang) {
        string? kennwort = (string?)zugang["schluesselKennwort"];
        return (string?)zugang["anmeldung"] switch {
            "schluessel" => new PrivateKeyConnectionInfo(server, port, benutzer, new PrivateKeyFile((string?)zugang["schluesselDatei"] ?? "", kennwort)),
            // Der private Schlüssel von TorviVel liegt im Datenordner, mit "schluesselKennwort" verschlüsselt.
            "lanvedor" => new PrivateKeyConnectionInfo(server, port, benutzer, new PrivateKeyFile(Path.Combine(Konsole.DatenOrdner, "torvivel-ssh"), kennwort)),
            _ => new PasswordConnectionInfo(server, port, benutzer, (string?)zugang["passwort"] ?? ""),
        };
    }

    public static string Fehlertext(string anmeldung) => anmeldung switch {
        "schluessel" => "Anmeldung am Server abgelehnt. Bitte Schlüsseldatei und Kennwort des Schlüssels prüfen.",
        "lanvedor" => "Der Server nimmt den TorviVel-Schlüssel nicht an. Bitte den Schlüssel neu erzeugen und auf den Server legen.",
        _ => "Anmeldung am Server abgelehnt. Bitte Benutzer und Passwort prüfen.",
    };
}
