using System.Security.Cryptography;
using System.Text.Json.Nodes;
using Renci.SshNet;

namespace TorviVel.Kern;

/// <summary>
/// Die SSH-Anmeldung nach <c>anmeldung</c>: Passwort (Vorgabe), eigene Schlüsseldatei
/// ("schluessel", OpenSSH oder PuTTY .ppk) oder der Schlüssel, den TorviVel selbst erzeugt
/// und auf den Server gelegt hat ("lanvedor").
/// </summary>
public static class SshZugang {
    // Der private Schlüssel von TorviVel liegt im Datenordner, mit "schluesselKennwort" verschlüsselt.
    private static string Eigener => Path.Combine(Konsole.DatenOrdner, "torvivel-ssh");
    // Die Schlüssel der Server wie in OpenSSHs known_hosts: beim ersten Verbinden gemerkt, danach muss er gleich bleiben.
    private static string Bekannte => Path.Combine(Konsole.DatenOrdner, "torvivel-ssh-hosts");

    /// <summary>Lässt <paramref name="c"/> nur mit dem Server verhandeln, dessen Schlüssel beim ersten Verbinden gemerkt wurde.</summary>
    public static void ServerPruefen(BaseClient c, string server, int port) {
        c.HostKeyReceived += (_, e) => {
            string name = $"[{server}]:{port} ", zeile = name + e.HostKeyName + " " + Convert.ToBase64String(e.HostKey);
            lock (typeof(SshZugang)) {
                string? alt = File.Exists(Bekannte) ? File.ReadLines(Bekannte).FirstOrDefault(z => z.StartsWith(name)) : null;
                if (alt == null) File.AppendAllText(Bekannte, zeile + "\n");
                else if (alt != zeile) throw new Exception($"Der Server {server} weist sich mit einem anderen Schlüssel aus als beim ersten Verbinden. Ist der Server neu eingerichtet, bitte die Zeile „{name}…“ aus {Bekannte} löschen.");
            }
        };
    }

    public static ConnectionInfo Info(string server, int port, string benutzer, JsonObject zugang) {
        string? kennwort = (string?)zugang["schluesselKennwort"], anmeldung = (string?)zugang["anmeldung"];
        // Ein Schlüssel, der sich nicht lesen lässt (Datei fehlt, Kennwort falsch oder leer), meldet sich wie ein abgelehnter.
        PrivateKeyFile Schluessel(string datei) {
            try { return new PrivateKeyFile(datei, kennwort); } catch (Exception) { throw new Exception(Fehlertext(anmeldung ?? "")); }
        }
        return anmeldung switch {
            "schluessel" => new PrivateKeyConnectionInfo(server, port, benutzer, Schluessel((string?)zugang["schluesselDatei"] ?? "")),
            "lanvedor" => new PrivateKeyConnectionInfo(server, port, benutzer, Schluessel(Eigener)),
            _ => new PasswordConnectionInfo(server, port, benutzer, (string?)zugang["passwort"] ?? ""),
        };
    }

    public static string Fehlertext(string anmeldung) => anmeldung switch {
        "schluessel" => "Anmeldung am Server abgelehnt. Bitte Schlüsseldatei und Kennwort des Schlüssels prüfen.",
        "lanvedor" => "Der Server nimmt den TorviVel-Schlüssel nicht an. Bitte den Schlüssel neu erzeugen und auf den Server legen.",
        _ => "Anmeldung am Server abgelehnt. Bitte Benutzer und Passwort prüfen.",
    };

    /// <summary>
    /// Ein neues Schlüsselpaar für "lanvedor" (ersetzt das alte), privat mit "schluesselKennwort" verschlüsselt;
    /// der öffentliche Schlüssel kommt mit dem Passwort des Servers nach ~/.ssh/authorized_keys, die Zeilen dort bleiben.
    /// </summary>
    public static string SchluesselAufServer(JsonObject fern) {
        string kennwort = (string?)fern["schluesselKennwort"] ?? "";
        if (kennwort == "") throw new Exception("Bitte ein Kennwort für den Schlüssel angeben.");
        int port = (int?)fern["port"] ?? 0;
        using var c = new SftpClient(new PasswordConnectionInfo(((string?)fern["server"] ?? "").Trim(), port == 0 ? 22 : port, (string?)fern["benutzer"] ?? "", (string?)fern["passwort"] ?? ""));
        ServerPruefen(c, c.ConnectionInfo.Host, c.ConnectionInfo.Port);
        try { c.Connect(); }
        catch (Renci.SshNet.Common.SshAuthenticationException) { throw new Exception(Fehlertext("")); }
        catch (System.Net.Sockets.SocketException ex) { throw new Exception("Der Server ist nicht erreichbar: " + ex.Message); }
        // Erst nach der Anmeldung, so bleibt bei falschem Passwort der alte Schlüssel.
        using var ec = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        File.WriteAllText(Eigener, ec.ExportEncryptedPkcs8PrivateKeyPem(kennwort, new PbeParameters(PbeEncryptionAlgorithm.Aes256Cbc, HashAlgorithmName.SHA256, 100_000)));
        using var schluessel = new PrivateKeyFile(Eigener, kennwort);
        string zeile = schluessel.Key + " " + Convert.ToBase64String(schluessel.HostKeyAlgorithms.First().Data) + " TorviVel " + Environment.MachineName + "\n";
        string ordner = c.WorkingDirectory.TrimEnd('/') + "/.ssh", datei = ordner + "/authorized_keys";
        if (!c.Exists(ordner)) c.CreateDirectory(ordner);
        string alt = c.Exists(datei) ? c.ReadAllText(datei) : "";
        c.WriteAllText(datei, alt + (alt == "" || alt.EndsWith('\n') ? "" : "\n") + zeile);
        return "Der Schlüssel liegt auf dem Server. Backups per SFTP mit „TorviVel-Schlüssel“ brauchen kein Passwort mehr.";
    }
}
