using System.Text.Json.Nodes;
using Renci.SshNet;

namespace TorviVel.Kern;

/// <summary>
/// Die SSH-Anmeldung nach <c>anmeldung</c>: Passwort (Vorgabe) oder eigene Schlüsseldatei
/// ("schluessel", OpenSSH oder PuTTY .ppk).
/// </summary>
public static class SshZugang {
    public static ConnectionInfo Info(string server, int port, string benutzer, JsonObject zugang) {
        string? kennwort = (string?)zugang["schluesselKennwort"];
        return (string?)zugang["anmeldung"] switch {
            "schluessel" => new PrivateKeyConnectionInfo(server, port, benutzer, new PrivateKeyFile((string?)zugang["schluesselDatei"] ?? "", kennwort)),
            _ => new PasswordConnectionInfo(server, port, benutzer, (string?)zugang["passwort"] ?? ""),
        };
    }

    public static string Fehlertext(string anmeldung) => anmeldung switch {
        "schluessel" => "Anmeldung am Server abgelehnt. Bitte Schlüsseldatei und Kennwort des Schlüssels prüfen.",
        _ => "Anmeldung am Server abgelehnt. Bitte Benutzer und Passwort prüfen.",
    };
}
