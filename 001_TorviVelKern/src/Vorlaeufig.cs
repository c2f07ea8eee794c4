// VORLÄUFIG: nur damit der Kern übersetzt, während die Lücken gefüllt werden. Wird gelöscht.
using System.Text.Json.Nodes;
namespace TorviVel.Kern;

public static class SchnellFormat
{
    public static bool Passt(JsonObject o) => throw new NotImplementedException();
    public static JsonObject? Ausfuehren(JsonObject o, Engine.Melder melden) => throw new NotImplementedException();
}
