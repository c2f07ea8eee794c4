using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using System.Text.Json.Nodes;
using TorviVel.Kern;

namespace TorviVel.Tests;

/// Gemeinsame Helfer der Tests: Werkzeuge aufrufen, Abbilder und Ordner anlegen.
static class Hilfe
{
    /// Führt ein Programm aus und gibt Exitcode und Ausgabe (stdout + stderr) zurück.
    public static (int Code, string Ausgabe) Aufruf(string datei, string argumente, string? ordner = null)
    {
        var psi = new ProcessStartInfo(datei, argumente)
        {
            RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false,
            WorkingDirectory = ordner ?? Environment.CurrentDirectory,
        };
        using var p = Process.Start(psi)!;
        var aus = p.StandardOutput.ReadToEndAsync();
        var fehler = p.StandardError.ReadToEndAsync();
        p.WaitForExit();
        return (p.ExitCode, aus.Result + fehler.Result);
    }

    static int naechste = 100 + Random.Shared.Next(100_000);

    /// Ein leeres Abbild in einem neuen Ordner, das für Platte N steht: "\\.\PhysicalDriveN" im
    /// Arbeitsordner zeigt darauf, bis der Prozess endet. N ist eindeutig, so laufen Tests parallel.
    public static (uint Nummer, string Pfad) Platte(long bytes)
    {
        uint n = (uint)Interlocked.Increment(ref naechste);
        string pfad = Path.Combine(NeuerOrdner(), "platte.img"), verweis = Path.GetFullPath(Werkzeuge.Geraet(n));
        using (var f = File.Create(pfad)) f.SetLength(bytes);
        File.CreateSymbolicLink(verweis, pfad);
        AppDomain.CurrentDomain.ProcessExit += (_, _) => File.Delete(verweis);
        return (n, pfad);
    }

    /// Öffnet ein Abbild als Platte: PlattenGeraet öffnet "\\.\PhysicalDriveN" im aktuellen Ordner,
    /// dort steht dafür kurz ein Verweis auf das Abbild.
    public static Engine.PlattenGeraet Platte(string bild, int sektor = 512)
    {
        var nr = (uint)Random.Shared.Next(1000, int.MaxValue);
        File.CreateSymbolicLink(Werkzeuge.Geraet(nr), bild);
        try { return new Engine.PlattenGeraet(nr, sektor); }
        finally { File.Delete(Werkzeuge.Geraet(nr)); }
    }

    /// Die Partitionstabelle eines Abbilds, wie sfdisk sie liest.
    public static JsonNode Sfdisk(string pfad) => JsonNode.Parse(Aufruf("sfdisk", $"--json \"{pfad}\"").Ausgabe)!["partitiontable"]!;

    /// Ein neuer leerer Ordner unter /tmp.
    public static string NeuerOrdner()
    {
        var o = Path.Combine(Path.GetTempPath(), "torvivel-test-" + Guid.NewGuid().ToString("N")[..12]);
        Directory.CreateDirectory(o);
        return o;
    }

    public static int FreierPort()
    {
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        int port = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return port;
    }

    /// Startet einen Server und wartet, bis er auf dem Port annimmt.
    public static Process Starten(string datei, string argumente, int port)
    {
        var p = Process.Start(new ProcessStartInfo(datei, argumente) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true })!;
        p.OutputDataReceived += (_, _) => { };
        p.ErrorDataReceived += (_, _) => { };
        p.BeginOutputReadLine();
        p.BeginErrorReadLine();
        for (var bis = DateTime.Now.AddSeconds(30); ; Thread.Sleep(100))
        {
            try { using var c = new TcpClient("127.0.0.1", port); return p; }
            catch (SocketException) when (DateTime.Now < bis && !p.HasExited) { }
        }
    }

    /// Der Stand-in der Konsole (stubs/Konsole), gebaut in derselben Konfiguration wie die Tests.
    public static string KonsoleDll
    {
        get
        {
            string netz = Path.TrimEndingDirectorySeparator(AppContext.BaseDirectory);
            return Path.GetFullPath(Path.Combine(netz, "../../../../../stubs/Konsole/bin",
                Path.GetFileName(Path.GetDirectoryName(netz))!, Path.GetFileName(netz), "Konsole.dll"));
        }
    }

    /// Ein Dienst auf einem frischen Datenordner (neue Testzeit). Der Lizenzserver lehnt jeden Token ab.
    public static (Dienst Dienst, TestHost Host, string Ordner) NeuerDienst()
    {
        Lizenz.Ersatz = (_, _) => Task.FromResult((403, JsonNode.Parse("{\"gueltig\":false,\"grund\":\"Token unbekannt.\"}") as JsonObject, (string?)null));
        var host = new TestHost();
        var ordner = NeuerOrdner();
        return (new Dienst(ordner, host), host, ordner);
    }

    /// Eine Nachricht wie von der Seite; die Antwort als Objekt.
    public static async Task<JsonObject> Rufen(this Dienst d, string m, object? p = null) =>
        JsonNode.Parse(await d.Aufruf(JsonSerializer.Serialize(new { m, id = 7, p })))!.AsObject();
}

/// Ein Fenster zum Testen: merkt sich, was Windows öffnen oder eintragen würde; Auswahlfenster geben den Vorschlag zurück.
sealed class TestHost : TorviVel.Kern.IHost
{
    public readonly List<string> Aufrufe = new();
    public bool AutostartAn { get; set; }
    public string Exe => "TorviVel.exe";
    public void Oeffnen(string ziel) => Aufrufe.Add("oeffnen " + ziel);
    public void Autostart(bool an) => AutostartAn = an;
    public void Kontextmenue(bool an) => Aufrufe.Add("kontextmenue " + an);
    public string DateiWaehlen(bool speichern, string filter, string vorschlag) => vorschlag;
    public string OrdnerWaehlen(string vorschlag) => vorschlag;
    public void ShellMenue(string[] pfade) => Aufrufe.Add("shellmenue " + string.Join("|", pfade));
    public void Eigenschaften(string pfad) => Aufrufe.Add("eigenschaften " + pfad);
}
