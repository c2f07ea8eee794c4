/*
 * Runs volume optimisation through PowerShell and creates, attaches or detaches virtual disk files
 * by writing a diskpart script to a temporary file and running it. Each VHD operation first
 * normalises and checks its path in VhdPfad, then hands a newline-separated command script to
 * Diskpart. Diskpart either starts diskpart.exe through Lauf or, when Ersatz is set, passes the
 * script to that delegate instead. A non-zero exit code becomes an exception whose message Kurz
 * reduces to one line. Belegung separately counts the files under a directory and sums their
 * sizes.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace TorviVel.Kern;

public static partial class Vorgaenge
{
    // ---------------------------------------------------------------- NTFS pflegen

    public static JsonObject Optimieren(string b)
    {
        // Only a single letter such as "d" passes; it is upper-cased before it goes into the
        // PowerShell command.
        if (b.Length != 1 || !char.IsLetter(b[0]))
            throw new Exception("Diese Partition hat keinen Laufwerksbuchstaben.");
        var (code, _, fehl) = Ps(Kopf + "Optimize-Volume -DriveLetter " + b.ToUpperInvariant(), 7200);
        // PowerShell's error text is preferred; the generic message is used only when that text is
        // empty.
        if (code != 0) throw new Exception(fehl != "" ? fehl : "Die Optimierung ist fehlgeschlagen.");
        return new() { ["ok"] = true };
    }

    // ---------------------------------------------------------------- virtuelle Festplatte

    public static readonly string[] Dateisysteme = ["NTFS", "FAT32", "exFAT", "ReFS", "FAT"];
    /// <summary>
    /// Zero followed by the powers of two from 512 up to 2,097,152.
    /// </summary>
    static readonly uint[] Cluster = [0, 512, 1024, 2048, 4096, 8192, 16384, 32768,
        65536, 131072, 262144, 524288, 1048576, 2097152];

    public static JsonObject VhdErstellen(string pfad, ulong mb, bool fest)
    {
        pfad = VhdPfad(pfad, neu: true);
        // 64ul * 1024 * 1024 is 67,108,864 MB, and both bounds are inclusive.
        if (mb < 3 || mb > 64ul * 1024 * 1024)
            throw new Exception("Die Größe muss zwischen 3 MB und 64 TB liegen.");
        Diskpart($"create vdisk file=\"{pfad}\" maximum={mb} type={(fest ? "fixed" : "expandable")}\n" +
                 $"select vdisk file=\"{pfad}\"\nattach vdisk\n");
        return new() { ["pfad"] = pfad };
    }

    public static JsonObject VhdAnhaengen(string pfad)
    {
        pfad = VhdPfad(pfad, neu: false);
        Diskpart($"select vdisk file=\"{pfad}\"\nattach vdisk\n");
        return new() { ["pfad"] = pfad };
    }

    public static JsonObject VhdTrennen(string pfad)
    {
        pfad = VhdPfad(pfad, neu: false);
        Diskpart($"select vdisk file=\"{pfad}\"\ndetach vdisk\n");
        return new() { ["pfad"] = pfad };
    }

    static string VhdPfad(string pfad, bool neu)
    {
        // Surrounding whitespace is trimmed before the quotes, so an input like  "D:\a.vhdx"  with
        // spaces outside the quotes still loses both quotes.
        pfad = (pfad ?? "").Trim().Trim('"');
        // The path is placed between double quotes in a line-based script, so a quote, line break
        // or NUL would break the command.
        if (pfad.IndexOfAny(['"', '\n', '\r', '\0']) >= 0 || !Path.IsPathFullyQualified(pfad))
            throw new Exception("Bitte einen vollständigen Pfad angeben, z. B. D:\\Test.vhdx.");
        var e = Path.GetExtension(pfad).ToLowerInvariant();
        if (e != ".vhd" && e != ".vhdx") throw new Exception("Die Datei muss auf .vhd oder .vhdx enden.");
        // A new file must not exist yet and an existing one must be present.
        if (neu && File.Exists(pfad)) throw new Exception("Diese Datei gibt es schon.");
        if (!neu && !File.Exists(pfad)) throw new Exception("Diese Datei gibt es nicht.");
        return Path.GetFullPath(pfad);
    }

    static void Diskpart(string befehle)
    {
        // "glxp-" plus 32 hex digits is cut to 13 characters, leaving "glxp-" and the first eight
        // hex digits.
        var datei = Path.Combine(Path.GetTempPath(), $"glxp-{Guid.NewGuid():N}".Substring(0, 13) + ".txt");
        // The file is written as UTF-8 without a byte order mark.
        File.WriteAllText(datei, befehle, new UTF8Encoding(false));
        try
        {
            // With Ersatz set, the script still goes to the temporary file and is deleted
            // afterwards, but the delegate receives the text with a leading "diskpart" line
            // instead.
            var (code, ausgabe, fehler) = Ersatz is null ? Lauf("diskpart.exe", $"/s \"{datei}\"")
                                                    : Ersatz("diskpart\n" + befehle);
            if (code != 0) throw new Exception(Kurz(ausgabe + " " + fehler));
        }
        finally { try { File.Delete(datei); } catch { } }
    }

    static (int code, string ausgabe, string fehler) Lauf(string exe, string args)
    {
        var s = new ProcessStartInfo(exe, args)
        { UseShellExecute = false, CreateNoWindow = true,
          RedirectStandardOutput = true, RedirectStandardError = true };
        using var p = global::System.Diagnostics.Process.Start(s)!;
        var aus = p.StandardOutput.ReadToEndAsync();   // sonst hängt der WaitForExit
        var fehl = p.StandardError.ReadToEndAsync();   // bei vollem Zeichenpuffer
        // Waits at most 600,000 ms, which is ten minutes. Then the whole process tree is killed, as
        // in Ps; a failure, for example because it has just exited, is ignored.
        if (!p.WaitForExit(600_000))
        {
            try { p.Kill(true); } catch { }
            return (-1, "", $"Zeitüberschreitung: {exe} lief länger als zehn Minuten und wurde beendet.");
        }
        return (p.ExitCode, aus.Result, fehl.Result);
    }

    static string Kurz(string s)
    {
        var z = s.Split('\n').Select(x => x.Trim()).Where(x => x.Length > 0 &&
            !x.StartsWith("Microsoft DiskPart") && !x.StartsWith("Copyright")
            && !x.StartsWith("Auf Computer") && !x.StartsWith("On computer")
            && !x.StartsWith("DISKPART>")).ToList();
        // The last remaining line is the one returned.
        return z.Count > 0 ? z[^1] : "diskpart hat den Vorgang abgelehnt.";
    }

    internal static (long dateien, long gesamt, long groesste) Belegung(string w)
    {
        long d = 0, g = 0, k = 0;
        // Reparse points are skipped, so junctions and symbolic links are neither followed nor
        // counted, and unreadable folders are passed over.
        var o = new global::System.IO.EnumerationOptions { RecurseSubdirectories = true,
            IgnoreInaccessible = true, AttributesToSkip = global::System.IO.FileAttributes.ReparsePoint,
            ReturnSpecialDirectories = false };
        foreach (var f in new global::System.IO.DirectoryInfo(w).EnumerateFiles("*", o))
        {
            var rel = global::System.IO.Path.GetRelativePath(w, f.FullName);
            // This matches on a case-insensitive prefix of the path relative to w.
            if (rel.StartsWith("System Volume Information", global::System.StringComparison.OrdinalIgnoreCase)
                || rel.StartsWith("$RECYCLE.BIN", global::System.StringComparison.OrdinalIgnoreCase)) continue;
            // g sums the file lengths in bytes, and k keeps the largest single length.
            d++; g += f.Length; k = global::System.Math.Max(k, f.Length);
        }
        return (d, g, k);
    }

    private sealed record TeilInfo(ulong Offset, string Lw, string Vol, bool Sys, bool Boot,
        string Fs, string Gpt, int Nr, bool Aktiv);

    private sealed record PlattenInfo(int Sektor, bool System, bool Gesperrt, string Stil,
        List<TeilInfo> Teile);
}
