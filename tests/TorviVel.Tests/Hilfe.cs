using System.Diagnostics;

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

    /// Ein leeres Abbild der Größe <paramref name="bytes"/> als `\\.\PhysicalDriveN` im Arbeitsordner: es steht
    /// für Platte N, mit N eindeutig, damit Tests parallel laufen. Wird beim Ende des Prozesses gelöscht.
    public static (uint Nummer, string Pfad) Platte(long bytes)
    {
        uint n = (uint)Interlocked.Increment(ref naechste);
        string pfad = Path.GetFullPath(TorviVel.Kern.Werkzeuge.Geraet(n));
        using (var f = File.Create(pfad)) f.SetLength(bytes);
        AppDomain.CurrentDomain.ProcessExit += (_, _) => File.Delete(pfad);
        return (n, pfad);
    }

    /// Ein neuer leerer Ordner unter /tmp.
    public static string NeuerOrdner()
    {
        var o = Path.Combine(Path.GetTempPath(), "torvivel-test-" + Guid.NewGuid().ToString("N")[..12]);
        Directory.CreateDirectory(o);
        return o;
    }
}
