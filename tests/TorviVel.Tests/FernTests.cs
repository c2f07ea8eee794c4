/*
 * Tests remote targets against real servers started as child processes: rclone serving SFTP, and
 * the console stub started with dotnet. Each test picks a free port, starts the server and kills
 * it in finally. The SFTP test runs in a fixed order: it logs in by password, by key and by wrong
 * password, then installs the TorviVel key and restarts the server so that rclone reads the new
 * key. Last, it swaps in a server with a different host key.
 */
using System.Diagnostics;
using System.Text.Json.Nodes;
using TorviVel.Kern;
using Xunit;

namespace TorviVel.Tests;

/// Entfernte Ziele: SFTP von rclone und die Konsole aus stubs/Konsole.
/// Konsole.DatenOrdner (dort liegt der TorviVel-Schlüssel) gilt für den ganzen Prozess, also nicht neben Tests, die einen Dienst anlegen.
[CollectionDefinition(nameof(FernTests), DisableParallelization = true)]
[Collection(nameof(FernTests))]
public class FernTests
{
    [Fact]
    public void Sftp_Passwort_Schluessel_TorviVel_Schluessel_falsches_Passwort_und_fremder_Server()
    {
        // The folder "daten" is what the server exposes, and its sub-folder "sich" is the target
        // path /sich.
        string o = Hilfe.NeuerOrdner(), schluessel = Path.Combine(o, "daten", ".ssh", "authorized_keys");
        Directory.CreateDirectory(Path.Combine(o, "daten", "sich"));
        Directory.CreateDirectory(Path.Combine(o, "daten", ".ssh"));
        File.WriteAllText(Path.Combine(o, "daten", "sich", "alt.lanvedor_backup"), "x");
        // The key is protected with the same passphrase that the target gives as
        // schluesselKennwort.
        Assert.Equal(0, Hilfe.Aufruf("ssh-keygen", $"-q -t ed25519 -N geheim -f {o}/schluessel").Code);
        File.Copy($"{o}/schluessel.pub", schluessel);
        // The old key list is kept so the test can check that installing a key adds to the file
        // instead of replacing it.
        string vorher = File.ReadAllText(schluessel);
        int port = Hilfe.FreierPort();
        // rclone liest die Schlüssel nur beim Start.
        Process Server() => Hilfe.Starten("rclone", $"serve sftp {o}/daten --addr 127.0.0.1:{port} --user u --pass p --authorized-keys {schluessel}", port);
        Konsole.DatenOrdner = o;
        var p = Server();
        try
        {
            JsonObject Ziel(string anmeldung, string passwort) => new()
            {
                ["art"] = "sftp", ["server"] = "127.0.0.1", ["port"] = port, ["pfad"] = "/sich", ["benutzer"] = "u",
                ["passwort"] = passwort, ["anmeldung"] = anmeldung, ["schluesselDatei"] = $"{o}/schluessel", ["schluesselKennwort"] = "geheim",
            };
            var r = Fern.Testen(Ziel("", "p"));
            Assert.True((bool)r["ok"]!);
            // The one file alt.lanvedor_backup in /sich is counted as one backup.
            Assert.Equal(1, (int)r["sicherungen"]!);
            Assert.True((bool)Fern.Testen(Ziel("schluessel", ""))["ok"]!);
            var ex = Assert.Throws<Exception>(() => Fern.Testen(Ziel("", "falsch")));
            // A rejected password must give exactly the error text for the login kind "".
            Assert.Equal(SshZugang.Fehlertext(""), ex.Message);

            // The TorviVel key is put on the server through a password login, so the login kind
            // "lanvedor" can work after the restart.
            SshZugang.SchluesselAufServer(Ziel("", "p"));
            Assert.StartsWith(vorher, File.ReadAllText(schluessel));
            p.Kill(true);
            p.WaitForExit();
            p = Server();
            Assert.True((bool)Fern.Testen(Ziel("lanvedor", ""))["ok"]!);
            var falsch = Ziel("lanvedor", "");
            falsch["schluesselKennwort"] = "falsch";
            // A wrong key passphrase for "lanvedor" must give the error text for that login kind.
            Assert.Equal(SshZugang.Fehlertext("lanvedor"), Assert.Throws<Exception>(() => Fern.Testen(falsch)).Message);

            // Ein anderer Server auf derselben Adresse bekommt das Passwort nicht.
            p.Kill(true);
            p.WaitForExit();
            // A new host key with no passphrase stands for a different server on the same address
            // and port.
            Assert.Equal(0, Hilfe.Aufruf("ssh-keygen", $"-q -t ed25519 -N \"\" -f {o}/fremd").Code);
            p = Hilfe.Starten("rclone", $"serve sftp {o}/daten --addr 127.0.0.1:{port} --user u --pass p --key {o}/fremd", port);
            Assert.StartsWith("Der Server 127.0.0.1 weist sich mit einem anderen Schlüssel aus", Assert.Throws<Exception>(() => Fern.Testen(Ziel("", "p"))).Message);
        }
        finally { p.Kill(true); }
    }

    [Fact]
    public void Konsole_Hochladen_in_Teilen_und_falsches_Token()
    {
        string o = Hilfe.NeuerOrdner(), ablage = Path.Combine(o, "konsole");
        int port = Hilfe.FreierPort();
        // Teile von 1000 Bytes, damit eine Datei von 2500 Bytes in drei Stücken hochgeht.
        using var p = Hilfe.Starten("dotnet", $"\"{Hilfe.KonsoleDll}\" {port} \"{ablage}\" t1 1000", port);
        try
        {
            // The target points at the console stub, and its token must match the t1 the stub was
            // started with.
            var ziel = new JsonObject { ["art"] = "lanvedor", ["adresse"] = $"http://127.0.0.1:{port}/", ["token"] = "t1" };
            var daten = new byte[2500];
            Random.Shared.NextBytes(daten);
            File.WriteAllBytes(Path.Combine(o, "a"), daten);
            using (var fern = Fern.Verbinden(ziel))
            {
                fern.Hochladen(Path.Combine(o, "a"), "a.lanvedor_backup", _ => { }, CancellationToken.None);
                // The three uploaded parts must join to the exact bytes of the source file.
                Assert.Equal(daten, File.ReadAllBytes(Path.Combine(ablage, "a.lanvedor_backup")));
            }

            ziel["token"] = "falsch";
            // A wrong token must already fail when connecting, with status 403.
            Assert.Equal(403, Assert.Throws<Konsole.KonsoleFehler>(() => Fern.Verbinden(ziel)).Status);
        }
        finally { p.Kill(true); }
    }
}
