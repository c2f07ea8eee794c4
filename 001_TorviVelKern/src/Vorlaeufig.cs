// VORLÄUFIG: nur damit der Kern übersetzt, während die Lücken gefüllt werden. Wird gelöscht.
using System.Text.Json.Nodes;
namespace TorviVel.Kern;

public static partial class Engine
{
    private static JsonObject Ext(IGeraet g, long basis, long bytes, string art, string name, Melder melden, CancellationToken ct) => throw new NotImplementedException();
    private static string ns(ReadOnlySpan<byte> b) => throw new NotImplementedException();
    public static readonly string[] LinuxDateisysteme = { "Ext2", "Ext3", "Ext4", "Linux-Swap" };
    private static readonly byte[] LanvedorStartcode = new byte[440];
    private static readonly byte[] Fat32Startcode = new byte[420];
}

public static class Konsole
{
    public static string DatenOrdner = "";
    public static string Adresse(string a) => throw new NotImplementedException();
    public static (string Adresse, string Token)? Zugang(string? ordner) => throw new NotImplementedException();
    public static JsonObject Anfrage(string adresse, string aktion, JsonObject? daten, string token, string extra, int sekunden, CancellationToken abbruch) => throw new NotImplementedException();
    public static void Auswerten(HttpResponseMessage a) => throw new NotImplementedException();
    public sealed class KonsoleFehler(string meldung, int status) : Exception(meldung) { public int Status => status; }
}

public static class SshZugang
{
    public static Renci.SshNet.ConnectionInfo Info(string server, int port, string benutzer, JsonObject zugang) => throw new NotImplementedException();
    public static string Fehlertext(string anmeldung) => throw new NotImplementedException();
}

public static class Iso
{
    public static void Schreiben(string datei, string name, List<(string imMedium, string quelle)> dateien, string? biosBild, string? efiBild, Action<long, long> fortschritt, CancellationToken abbruch) => throw new NotImplementedException();
}

public static class SchnellFormat
{
    public static bool Passt(JsonObject o) => throw new NotImplementedException();
    public static JsonObject? Ausfuehren(JsonObject o, Engine.Melder melden) => throw new NotImplementedException();
}

public static partial class Retten
{
    static void FatHolen(Engine.IGeraet g, long basis, long nr, Stream aus, out long groesse) => throw new NotImplementedException();
}
