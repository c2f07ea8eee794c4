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
    private static (List<NtRec> recs, Dictionary<int, byte[]> blobs) NtVorlage() => throw new NotImplementedException();
    private static (long, long) NtGroessen(NtRec r, Dictionary<int, (long Bytes, long Anzahl)> groesse, long ca) => throw new NotImplementedException();
    private static byte[] NtDatensatz(int nr, NtRec r, Dictionary<int, (long Bytes, long Anzahl)> groesse, Dictionary<int, long> fp, long ca) => throw new NotImplementedException();
}

public static class Iso
{
    public static void Schreiben(string datei, string name, List<(string imMedium, string quelle)> dateien, string? biosBild, string? efiBild, Action<long, long> fortschritt, CancellationToken abbruch) => throw new NotImplementedException();
}

public static partial class Retten
{
    static void FatHolen(Engine.IGeraet g, long basis, long nr, Stream aus, out long groesse) => throw new NotImplementedException();
}
