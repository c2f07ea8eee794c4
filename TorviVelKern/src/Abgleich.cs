using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Enumeration;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;

namespace TorviVel.Kern;

/// <summary>
/// Der Abgleich zweier Ordner, einseitig oder beidseitig. Der Stand des letzten
/// beidseitigen Laufs liegt unter C:\ProgramData\TorviVel\Abgleich\.
/// </summary>
public static class Abgleich
{
    // Bis zu dieser Abweichung gilt eine Datei als unverändert. NTFS und exFAT zeichnen
    // die Zeit in 100-Nanosekunden- bzw. 2-Sekunden-Stufen auf.
    private static readonly TimeSpan Toleranz = TimeSpan.FromSeconds(2);

    private static bool Gleich(FileInfo x, FileInfo andere)
        => x.Length == andere.Length
           && (x.LastWriteTimeUtc - andere.LastWriteTimeUtc).Duration() <= Toleranz;

    /// <summary>Wurde die Datei seit dem letzten Lauf verändert - gegen den im Lauf gespeicherten Stand?</summary>
    private static bool Verändert(FileInfo x, Stand? s)
        => s is not null && (x.Length != s.G || (x.LastWriteTimeUtc - new DateTime(s.Z, DateTimeKind.Utc)).Duration() > Toleranz);

    private record Stand(long G, long Z);
    public static string StandDatei(string auftrag)
        => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "TorviVel", "Abgleich", new string(auftrag.Where(char.IsLetterOrDigit).ToArray()) + ".json");

    public static JsonObject Laufen(JsonObject auftrag, Sicherung.Melder melden,
                                    CancellationToken abbruch)
    {
        // Only the first entry of "quellen" is used. A missing array or entry throws with a
        // message meant for the user.
        string a = Path.GetFullPath(((auftrag["quellen"] as JsonArray)?.FirstOrDefault()
                                     as JsonValue)?.GetValue<string>()
                                    ?? throw new Exception("Es ist nichts zum Sichern ausgewählt."));
        string b = Path.GetFullPath((string?)auftrag["ziel"]
                                    ?? throw new Exception("Es ist kein Ziel für die Sicherung angegeben."));
        // Any value other than "beidseitig", including none, means a one-way run from a to b.
        bool beiden = (string?)auftrag["richtung"] == "beidseitig";
        bool spiegeln = (bool?)auftrag["spiegeln"] ?? false;
        var ausschluss = (auftrag["ausschluss"] as JsonArray)?
                         .Select(x => ((string?)x ?? "").Trim()).Where(x => x != "").ToList()
                         ?? new List<string>();
        if (!Directory.Exists(a))
            throw new Exception("Den Ordner gibt es nicht (mehr): " + a);
        if (Innen(a, b) || Innen(b, a))
            throw new Exception("Die beiden Ordner liegen ineinander. Bitte zwei getrennte Ordner wählen.");
        Directory.CreateDirectory(b);

        string standdatei = StandDatei((string?)auftrag["id"] ?? "");
        var stand = new Dictionary<string, Stand>(StringComparer.OrdinalIgnoreCase);
        // Stored state is read only for two-way runs. If the file is missing or can't be read, the
        // dictionary stays empty, and every differing pair falls back to "newer wins" with no
        // conflict copy.
        if (beiden && File.Exists(standdatei))
            try
            {
                var alt = JsonSerializer.Deserialize<Dictionary<string, Stand>>(File.ReadAllText(standdatei));
                if (alt is not null)
                    stand = new Dictionary<string, Stand>(alt, StringComparer.OrdinalIgnoreCase);
            }
            catch
            {
                // Ohne gemerkten Stand fällt der Abgleich auf die alte Regel "die neuere Datei gewinnt" zurück.
            }

        melden("zaehlen", "", 0, 0);
        var fehler = new List<string>();
        var unlesbar = new List<string>();                 // Ordner beider Seiten, die sich nicht lesen ließen
        var seite1 = Lesen(a, ausschluss, fehler, unlesbar, abbruch);
        var seite2 = Lesen(b, ausschluss, fehler, unlesbar, abbruch);
        // Unter einem Ordner, der sich nicht lesen ließ, weiß man nicht, ob eine Datei dort fehlt.
        bool Ungelesen(string rel) => unlesbar.Any(u => Innen(u, Path.Combine(a, rel)) || Innen(u, Path.Combine(b, rel)));

        // Worauf es hinausläuft - (von, nach, relativ, Bytes)
        var kopien = new List<(string Von, string Nach, string Rel, long Bytes)>();
        var entfernt = new List<string>();                 // was auf der anderen Seite nicht mehr da ist, fliegt auch hier raus
        var offen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);   // was diesmal nicht abgeglichen wurde
        int konflikte = 0;

        foreach (var (rel, s1) in seite1)
        {
            seite2.TryGetValue(rel, out var s2);
            stand.TryGetValue(rel, out var merk);
            if (s2 is null)
            {
                // Beidseitig: wenn drüben nichts ist und sich an dieser Datei
                // seit dem letzten Lauf nichts geändert hat, ist sie dort weggeworfen worden -
                // dann fliegt sie hier auch weg (in den Papierkorb). Ließ sich ihr Ordner drüben
                // nicht lesen, bleibt sie.
                if (beiden && merk is not null && !Verändert(s1, merk))
                {
                    if (!Ungelesen(rel))
                        entfernt.Add(s1.FullName);
                }
                else
                    kopien.Add((s1.FullName, Path.Combine(b, rel), rel, s1.Length));
            }
            else if (!Gleich(s1, s2))
            {
                // In a one-way run, side a always overwrites b, even when b's copy is newer.
                if (!beiden)
                {
                    kopien.Add((s1.FullName, s2.FullName, rel, s1.Length));
                    continue;
                }

                bool veraendert_hier  = Verändert(s1, merk);
                bool veraendert_drueben = Verändert(s2, merk);
                // Mit gemerktem Stand seit dem letzten Lauf merkt man, WESSEN Seite sich bewegt hat.
                // Nur wenn sich beide Seiten bewegt haben, wird die ältere Fassung als Konfliktkopie aufbewahrt.
                // Die neuere Datei gewinnt.
                FileInfo neuer, aelter;
                (neuer, aelter) = s1.LastWriteTimeUtc >= s2.LastWriteTimeUtc ? (s1, s2) : (s2, s1);
                // Verändert is false without stored state, so a conflict needs both sides to have
                // moved away from the same remembered state.
                if (veraendert_hier && veraendert_drueben && merk is not null)
                {
                    konflikte++;
                    string konfliktKopie = KonfliktName(aelter.FullName);
                    // overwrite: false together with KonfliktName's search keeps an existing file
                    // from being replaced. If the conflict copy fails, continue skips this pair,
                    // so the older version is not overwritten.
                    try { File.Copy(aelter.FullName, konfliktKopie, overwrite: false); }
                    catch (Exception ex) { fehler.Add(rel + ": " + ex.Message); offen.Add(rel); continue; }
                }
                kopien.Add((neuer.FullName, aelter.FullName, rel, neuer.Length));
            }
        }

        foreach (var (rel, s2) in seite2)
        {
            // Paths present on both sides were already handled in the first loop. Paths beneath a
            // folder on side a that could not be read are left alone: they may well be there.
            if (seite1.ContainsKey(rel) || Ungelesen(rel))
                continue;
            stand.TryGetValue(rel, out var merk);
            // In a one-way run, files only on b stay unless mirroring is on, in which case they
            // are removed.
            if (beiden)
            {
                // Auf der ersten Seite fehlt sie: war sie beim letzten Lauf schon da und ist
                // seitdem unverändert, ist sie dort weggeworfen worden - dann fliegt sie hier auch weg.
                // Sonst ist sie neu und wird herübergeholt.
                if (merk is not null && !Verändert(s2, merk))
                    entfernt.Add(s2.FullName);
                else
                    kopien.Add((s2.FullName, Path.Combine(a, rel), rel, s2.Length));
            }
            else if (spiegeln)
                entfernt.Add(s2.FullName);
        }

        // This is the planned byte total. It also counts copies that fail later, so fertig may
        // never reach it.
        long gesamt = kopien.Sum(k => k.Bytes);
        long fertig = 0;
        int kopiert = 0, geloescht = 0;

        foreach (var (von, nach, rel, bytes) in kopien)
        {
            abbruch.ThrowIfCancellationRequested();
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(nach)!);
                // The copy goes to a side file and is then moved over the target, so the target
                // never holds a half-written file. Lesen skips ".lanvedor-teil" leftovers.
                string tmp = nach + ".lanvedor-teil";
                using (var ein = new FileStream(von, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete, 1 << 20))
                using (var aus = new FileStream(tmp, FileMode.Create, FileAccess.Write, FileShare.None, 1 << 20))
                {
                    var puffer = new byte[1 << 20];
                    int n;
                    while ((n = ein.Read(puffer, 0, puffer.Length)) > 0)
                    {
                        abbruch.ThrowIfCancellationRequested();
                        aus.Write(puffer, 0, n);
                        fertig += n;
                        melden("abgleichen", rel, fertig, gesamt);
                    }
                }
                var q = new FileInfo(von);
                // The source time is set before the move, so on the next run Gleich sees both
                // sides as equal and doesn't copy again.
                File.SetLastWriteTimeUtc(tmp, q.LastWriteTimeUtc);
                // Clears read-only on an existing target, which would otherwise block the
                // overwriting move.
                if (File.Exists(nach))
                    File.SetAttributes(nach, FileAttributes.Normal);
                File.Move(tmp, nach, overwrite: true);
                File.SetAttributes(nach, q.Attributes);
                kopiert++;
            }
            catch (OperationCanceledException)
            {
                // On cancel the partial file is removed and the cancellation still propagates.
                // Already finished copies stay.
                try { File.Delete(nach + ".lanvedor-teil"); } catch { }
                throw;
            }
            catch (Exception ex)
            {
                fehler.Add(rel + ": " + ex.Message);
                offen.Add(rel);
                try { File.Delete(nach + ".lanvedor-teil"); } catch { }
            }
        }

        // Deletions run only after all copies.
        foreach (var rel in entfernt)
        {
            abbruch.ThrowIfCancellationRequested();
            try
            {
                Papierkorb(rel);
                geloescht++;
            }
            catch (Exception ex)
            {
                fehler.Add(rel + ": " + ex.Message);
            }
        }

        // Den Stand der ersten Seite nach der Runde für den nächsten Lauf merken.
        if (beiden)
        {
            var neuer = new Dictionary<string, Stand>(StringComparer.OrdinalIgnoreCase);
            // Side a is rescanned after copies and deletions with throwaway error lists and no
            // cancel token. State is stored as length plus UTC ticks per relative path. A path that
            // failed this time keeps its old state, or none, so the next run does not take it for deleted.
            foreach (var (rel, d) in Lesen(a, ausschluss, new List<string>(), new List<string>(), CancellationToken.None))
                if (!offen.Contains(rel))
                    neuer[rel] = new Stand(d.Length, d.LastWriteTimeUtc.Ticks);
                else if (stand.TryGetValue(rel, out var alt))
                    neuer[rel] = alt;
            Directory.CreateDirectory(Path.GetDirectoryName(standdatei)!);
            File.WriteAllText(standdatei, JsonSerializer.Serialize(neuer));
        }

        return new JsonObject
        {
            ["datei"] = b,
            ["dateien"] = kopiert,
            ["geloescht"] = new JsonArray(),
            ["geloeschtAnzahl"] = geloescht,
            ["konflikte"] = konflikte,
            ["bytes"] = gesamt,
            ["groesse"] = gesamt,
            ["typ"] = beiden ? "beidseitig" : "einseitig",
            ["sync"] = true,
            ["fehler"] = new JsonArray(fehler.Take(200).Select(x => (JsonNode)x).ToArray()),
            ["fehlerAnzahl"] = fehler.Count,
        };
    }

    /// <summary>
    /// A trailing separator is added before comparing, so "C:\Daten" counts as inside "C:\Daten\X"
    /// but not inside "C:\Daten2".
    /// </summary>
    private static bool Innen(string a, string b)
        => (b.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar).StartsWith(a.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);

    private static Dictionary<string, FileInfo> Lesen(string wurzel, List<string> ausschluss,
                                                      List<string> fehler, List<string> unlesbar, CancellationToken abbruch)
    {
        var liste = new Dictionary<string, FileInfo>(StringComparer.OrdinalIgnoreCase);
        var stapel = new Stack<DirectoryInfo>();
        stapel.Push(new DirectoryInfo(wurzel));
        while (stapel.Count > 0)
        {
            abbruch.ThrowIfCancellationRequested();
            var dir = stapel.Pop();
            try
            {
                foreach (var f in dir.EnumerateFileSystemInfos())
                {
                    // Reparse points (links, junctions) are skipped and never followed.
                    if ((f.Attributes & FileAttributes.ReparsePoint) != 0)
                        continue;
                    string rel = Path.GetRelativePath(wurzel, f.FullName);
                    // A pattern can match the bare name or the relative path, ignoring case. An
                    // excluded directory is not entered.
                    if (ausschluss.Any(m =>
                            FileSystemName.MatchesSimpleExpression(m, f.Name, true) ||
                            FileSystemName.MatchesSimpleExpression(m, rel, true)))
                        continue;
                    if (f is DirectoryInfo d)
                    {
                        if (d.Name != "System Volume Information" && !d.Name.Equals("$RECYCLE.BIN", StringComparison.OrdinalIgnoreCase))
                            stapel.Push(d);
                    }
                    else if (f is FileInfo fi)
                    {
                        // Halbfertige Kopien eines abgebrochenen Abgleichs (.lanvedor-teil) zählen nicht als Dateien.
                        if (fi.Name.EndsWith(".lanvedor-teil", StringComparison.OrdinalIgnoreCase))
                            continue;
                        liste[rel] = fi;
                    }
                }
            }
            catch (Exception ex)
            {
                // An unreadable directory is logged, noted in unlesbar and skipped, and the walk goes on.
                fehler.Add(dir.FullName + ": " + ex.Message);
                unlesbar.Add(dir.FullName);
            }
        }
        return liste;
    }

    /// <summary>
    /// Builds "name (Konflikt yyyy-MM-dd HHmm).ext" in local time. If that exists, it tries " 2", "
    /// 3" and so on before the closing bracket.
    /// </summary>
    private static string KonfliktName(string pfad)
    {
        string ordner = Path.GetDirectoryName(pfad)!;
        string name = Path.GetFileNameWithoutExtension(pfad);
        string erw = Path.GetExtension(pfad);
        string kandidat = Path.Combine(ordner, $"{name} (Konflikt {DateTime.Now:yyyy-MM-dd HHmm}){erw}");
        for (int i = 2; File.Exists(kandidat); i++)
            kandidat = Path.Combine(ordner, $"{name} (Konflikt {DateTime.Now:yyyy-MM-dd HHmm} {i}){erw}");
        return kandidat;
    }

    internal static void Papierkorb(string pfad, bool notfallLoeschen = true)
    {
        if (OperatingSystem.IsWindows())
        {
            var op = new ShFileOp
            {
                wFunc = 3,                         // FO_DELETE
                pFrom = Path.GetFullPath(pfad) + "\0\0",
                fFlags = 0x0004 | 0x0010 | 0x0040 | 0x0400  // SILENT | NOCONFIRMATION | ALLOWUNDO | NOERRORUI
            };
            int rc = SHFileOperation(ref op);
            // A zero return alone doesn't prove removal, so the path is also checked to be gone.
            if (rc == 0 && !op.fAnyOperationsAborted && !File.Exists(pfad) && !Directory.Exists(pfad))
                return;
        }
        // When the recycle bin fails, the file is deleted for good unless the caller forbids it.
        if (!notfallLoeschen)
            throw new Exception("Windows konnte es nicht in den Papierkorb legen. Es wurde nichts gelöscht.");
        // Read-only would make File.Delete fail.
        File.SetAttributes(pfad, FileAttributes.Normal);
        File.Delete(pfad);
    }

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern int SHFileOperation(ref ShFileOp op);

    /// <summary>
    /// Field order and types must match the native SHFILEOPSTRUCT. fFlags is a 16-bit WORD there.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct ShFileOp
    {
        public nint hwnd;
        public uint wFunc;
        public string pFrom;
        public string? pTo;
        public ushort fFlags;
        [MarshalAs(UnmanagedType.Bool)] public bool fAnyOperationsAborted;
        public nint hNameMappings;
        public string? lpszProgressTitle;
    }
}
