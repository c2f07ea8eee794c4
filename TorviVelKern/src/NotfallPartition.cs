using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;

namespace TorviVel.Kern;

/// <summary>Die Partitionen einrichten, wenn der Linux-Teil der Platte fehlt (Notfall)
///   oder die Platte leer ist.
///
///   Alles läuft über diskpart, das Werkzeug von Windows. Alle Größen in Megabyte.</summary>
public static class NotfallPartition
{
    /// <summary>Dateisysteme, aus denen der Nutzer beim Anlegen/Formatieren wählt –
    ///   genau die, die Windows von Hause aus bietet.</summary>
    public static readonly string[] Dateisysteme = ["NTFS", "exFAT", "FAT32"];

    /// <summary>Liefert das Dateisystem in genau der Schreibweise, die diskpart braucht.</summary>
    static string Fs(string fs) => Dateisysteme.FirstOrDefault(
        x => x.Equals(fs, StringComparison.OrdinalIgnoreCase)) ?? throw new Exception("Unbekanntes Dateisystem: " + fs);

    /// <summary>Die Bezeichnung (Laufwerksname) bereinigt: höchstens 32 Zeichen,
    ///   keine Anführungszeichen oder Steuerzeichen (diskpart kennt Escapes nicht).</summary>
    static string Name(string? n) => new string((n ?? "").Where(c => c >= ' ' && c != '"').Take(32).ToArray()).Trim();

    /// <summary>Das diskpart-Stück, das den Buchstaben setzt: null oder "" lässt diskpart
    ///   einen vergeben, "-" lässt ihn weg (bleibt unsichtbar), sonst den angegebenen.</summary>
    static String Zuweisen(string? buchstabe) => buchstabe switch
    {
        null or "" => "assign\n",
        "-" => "",
        { Length: 1 } x when char.IsAsciiLetter(x[0]) => "assign letter=" + char.ToUpperInvariant(x[0]) + "\n",
        _ => throw new Exception("Ungültiger Laufwerksbuchstabe."),
    };

    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    static extern bool SetVolumeLabelW(string wurzel, string name);

    public static string Diskpart(string skript, int sekunden = 900)
    {
        var datei = Path.Combine(Path.GetTempPath(), "lanvedor-notfall-" + Guid.NewGuid().ToString("N") + ".txt");
        // Lines are normalised to CRLF, and a final break ends the last command. ASCII turns any
        // non-ASCII character, for example in a label, into '?'.
        File.WriteAllText(datei, skript.Replace("\r\n", "\n").Replace("\n", "\r\n") + "\r\n", Encoding.ASCII);
        try
        {
            var psi = new ProcessStartInfo("diskpart.exe", "/s \"" + datei + "\"")
            { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true };
            using var p = Process.Start(psi)!;
            // Both pipes are drained before waiting, so a full output buffer cannot stall diskpart
            // until the timeout.
            var aus = p.StandardOutput.ReadToEndAsync();
            var fehler = p.StandardError.ReadToEndAsync();
            // The timeout is given in seconds; the default of 900 allows 15 minutes.
            if (!p.WaitForExit(sekunden * 1000))
            { try { p.Kill(true); } catch { } throw new Exception("diskpart antwortet nicht mehr."); }
            var ausgabe = aus.Result + fehler.Result;
            if (p.ExitCode != 0)
            {
                // Kopfzeilen von diskpart weglassen; die letzten Zeilen zeigen, was schief ging.
                var zeilen = ausgabe.Split('\n').Select(z => z.Trim())
                    .Where(z => z.Length > 0 && !z.StartsWith("Microsoft") && !z.StartsWith("Copyright")
                                && !z.StartsWith("Auf Computer") && !z.StartsWith("On computer")).ToList();
                throw new Exception("diskpart: " + string.Join(" ", zeilen.TakeLast(3)));
            }
            return ausgabe;
        }
        finally { try { File.Delete(datei); } catch { } }
    }

    /// <summary>Die diskpart-Partitionsnummer zu dem Versatz (Bytes, wie ihn diskpart bei
    ///   „detail partition“ als Offset nennt).</summary>
    public static int Nummer(uint platte, long offset)
    {
        var nummern = Regex.Matches(Diskpart($"select disk {platte}\nlist partition", 120),
                                     @"^\s*\*?\s*Partition\s+(\d+)\s", RegexOptions.Multiline)
            .Select(m => int.Parse(m.Groups[1].Value)).Distinct().ToList();
        if (nummern.Count == 0) throw new Exception("Auf dieser Platte findet diskpart keine Partition.");
        var skript = new StringBuilder($"select disk {platte}\n");
        foreach (var n in nummern) skript.Append($"select partition {n}\ndetail partition\n");
        // All non-digits are stripped, so "1.048.576" and "1,048,576" both read as 1048576.
        var offsets = Regex.Matches(Diskpart(skript.ToString(), 180), @"Offset[^:\r\n]*:\s*([\d.,\u00A0 ]+)")
            .Select(m => long.TryParse(Regex.Replace(m.Groups[1].Value, @"[^\d]", ""), out var v) ? v : -1)
            .ToList();
        // Offsets are matched to numbers by position, so a parse failure must yield -1 rather than
        // be skipped. Otherwise every later offset would pair with the wrong number.
        for (var i = 0; i < Math.Min(offsets.Count, nummern.Count); i++)
            if (offsets[i] == offset) return nummern[i];
        throw new Exception("diskpart findet die Partition nicht. Bitte \"Neu einlesen\" und noch einmal versuchen.");
    }

    public static void Anlegen(uint platte, long offset, long mb, string fs, string? name, string? buchstabe)
    {
        var groesse = mb > 0 ? " size=" + mb : "";   // ohne size: Rest der freien Lücke
        // diskpart takes the offset in KB, so a byte offset of 1048576 becomes offset=1024.
        Diskpart($"select disk {platte}\ncreate partition primary{groesse} offset={offset / 1024}\n"
               + $"format fs={Fs(fs)} quick label=\"{Name(name)}\"\n" + Zuweisen(buchstabe));
    }

    public static void Formatieren(uint platte, long offset, string fs, string? name)
    {
        // The partition is addressed by its offset, and its diskpart number is looked up just
        // before use.
        var n = Nummer(platte, offset);
        Diskpart($"select disk {platte}\nselect partition {n}\nformat fs={Fs(fs)} quick label=\"{Name(name)}\" override");
    }

    public static void Buchstabe(uint platte, long offset, string? neu)
    {
        var n = Nummer(platte, offset);
        // noerr keeps the script running when no letter is assigned. Here null means no letter at
        // all, unlike Zuweisen, where null means any letter.
        Diskpart($"select disk {platte}\nselect partition {n}\nremove all noerr\n"
               + (neu is null or "-" ? "" : Zuweisen(neu)));
    }

    public static void Loeschen(uint platte, long offset)
    {
        var n = Nummer(platte, offset);
        Diskpart($"select disk {platte}\nselect partition {n}\ndelete partition override");
    }

    /// <summary>Die Größe ändern. Vergrößern braucht freien Platz gleich dahinter;
    ///   Verkleinern verweigert diskpart, wenn der Inhalt nicht mehr hineinpasst.</summary>
    public static void Groesse(uint platte, long offset, long altMb, long neuMb)
    {
        if (neuMb == altMb) return;
        var n = Nummer(platte, offset);
        // desired and minimum are equal, so diskpart shrinks by exactly the difference or fails.
        // Going from 1000 to 600 shrinks by 400.
        var befehl = neuMb < altMb
            ? $"shrink desired={altMb - neuMb} minimum={altMb - neuMb}"
            : $"extend size={neuMb - altMb}";
        Diskpart($"select disk {platte}\nselect partition {n}\n{befehl}");
    }

    /// <summary>Die Bezeichnung eines Laufwerks über seinen Buchstaben per Windows ändern.</summary>
    public static void Bezeichnung(string buchstabe, string name)
    {
        // Only the first character counts, so "D" becomes "D:\". An empty string throws here.
        if (!SetVolumeLabelW(buchstabe[..1] + @":\", Name(name)))
            throw new Exception("Windows-Fehler " + Marshal.GetLastWin32Error() + " beim Umbenennen.");
    }

    /// <summary>Die Laufwerksbuchstaben von D bis Z, die gerade auf diesem Rechner frei sind.</summary>
    public static List<string> FreieBuchstaben()
    {
        var belegt = DriveInfo.GetDrives().Select(d => char.ToUpperInvariant(d.Name[0])).ToHashSet();
        // 'Z' - 'D' + 1 = 23 candidates; A to C are never offered.
        return Enumerable.Range('D', 'Z' - 'D' + 1).Select(c => (char)c).Where(c => !belegt.Contains(c)).Select(c => c.ToString()).ToList();
    }

    /// <summary>Zusammenhängende freie Lücken der Platte nach Versatz und Länge (Bytes),
    ///   auf volle Mebibytes ausgerichtet. Das erste Mebibyte bleibt frei, bei GPT auch
    ///   das letzte. Nur Stücke von mindestens 8 MiB.</summary>
    public static List<(long Off, long Laenge)> Luecken(long groesse, string stil, IEnumerable<(long Off, long Laenge)> teile)
    {
        var frei = new List<(long Off, long Laenge)>();
        // Worked numbers: a 1 GiB GPT disk gives ende = 1073741824 - 1048576 = 1072693248.
        long zeiger = 1048576, ende = stil == "GPT" ? groesse - 1048576 : groesse;   // GPT braucht den Platz hinten für die Wiederholung
        foreach (var (off, laenge) in teile.OrderBy(x => x.Off))
        {
            // Example: zeiger 1048577 rounds up to 2097152, while an exact 1048576 stays put.
            long anfang = (zeiger + 1048576 - 1) / 1048576 * 1048576;   // auf die nächste Mebibyte-Grenze aufrunden
            // Gaps shorter than 8 MiB (8388608 bytes) are dropped, and the length is rounded down
            // to whole MiB.
            if (off - anfang >= 8388608) frei.Add((anfang, (off - anfang) / 1048576 * 1048576));
            // Lengths in teile are in bytes. Math.Max stops a part nested
            // inside an earlier one from moving the pointer back.
            zeiger = Math.Max(zeiger, off + laenge);
        }
        long letztes = (zeiger + 1048576 - 1) / 1048576 * 1048576;
        if (ende - letztes >= 8388608) frei.Add((letztes, (ende - letztes) / 1048576 * 1048576));
        return frei;
    }
}
