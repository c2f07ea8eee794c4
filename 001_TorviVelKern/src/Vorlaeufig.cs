// VORLÄUFIG: nur damit der Kern übersetzt, während die Lücken gefüllt werden. Wird gelöscht.
using System.Text.Json.Nodes;
namespace TorviVel.Kern;

public static partial class Engine
{
    private static (List<NtRec> recs, Dictionary<int, byte[]> blobs) NtVorlage() => throw new NotImplementedException();
    private static (long, long) NtGroessen(NtRec r, Dictionary<int, (long Bytes, long Anzahl)> groesse, long ca) => throw new NotImplementedException();
    private static byte[] NtDatensatz(int nr, NtRec r, Dictionary<int, (long Bytes, long Anzahl)> groesse, Dictionary<int, long> fp, long ca) => throw new NotImplementedException();
}

public static class SchnellFormat
{
    public static bool Passt(JsonObject o) => throw new NotImplementedException();
    public static JsonObject? Ausfuehren(JsonObject o, Engine.Melder melden) => throw new NotImplementedException();
}
