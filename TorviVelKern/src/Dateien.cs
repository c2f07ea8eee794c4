/*
 * Provides the file operations behind a file manager and returns their results as JSON: listing
 * drives, folders and a server's shares, creating, renaming, deleting (to the recycle bin on
 * Windows), measuring a selection, finding name conflicts, and copying or moving. Kopieren runs an
 * Auftrag through a fixed sequence. It registers the job in the shared laufend dictionary so that
 * Finden can look it up by Id. It then checks and collects the sources, creates the target
 * folders, and copies the large files and then the rest in parallel. Last, on a move, it removes
 * only the sources that copied successfully. Progress leaves as Stand snapshots through the
 * KopieMelder, at most every 200 ms unless forced. Pausing uses the job's Weiter event and
 * cancelling uses its Abbruch token; both the managed loop and the native copy callback check
 * them.
 */
using System.ComponentModel;
using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using System.Text.Json.Nodes;

namespace TorviVel.Kern;

/// <summary>
/// Dateien kopieren, verschieben, umbenennen und löschen — mit Fortschritt, Anhalten und
/// Weitermachen, langen Pfaden und auf Wunsch Nachprüfen der Kopie (Byte für Byte).
///
/// Unter Windows kopiert CopyFileExW; große Dateien auf lokalen Laufwerken gehen ohne
/// Zwischenpuffer.
/// </summary>
public static class Dateien
{
    // --- Einkauf beim Kernel ---

    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool CopyFileExW(string q, string z, FortschrittRueckruf? f, nint daten, ref int abbrechen, uint flags);

    /// <summary>
    /// Mirrors the progress routine of CopyFileExW. WindowsKopieren reads only gesamt and
    /// uebertragen, and returns 0 to continue or 1 to cancel.
    /// </summary>
    private delegate uint FortschrittRueckruf(long gesamt, long uebertragen, long sGesamt, long sUebertragen, uint strom, uint grund, nint q, nint z, nint daten);

    /// <summary>
    /// Passed only for files of 64 MB or more when neither source nor target is on the network, as
    /// decided in kopieAufgabe.
    /// </summary>
    private const uint COPY_FILE_NO_BUFFERING = 0x1000;
    /// <summary>
    /// Always set, so an encrypted source still copies when the destination cannot hold the
    /// encryption.
    /// </summary>
    private const uint COPY_FILE_ALLOW_DECRYPTED_DESTINATION = 0x8;

    /// <summary>
    /// Returns 0 on success and fills fern with the remote name behind a local device such as "F:".
    /// NetzZiel uses it.
    /// </summary>
    [DllImport("mpr.dll", CharSet = CharSet.Unicode)]
    private static extern int WNetGetConnectionW(string lokal, System.Text.StringBuilder fern, ref int laenge);

    /// <summary>
    /// Level 1 yields an array of SHARE_INFO_1. A max of -1 asks for everything in one buffer,
    /// which must be released with NetApiBufferFree.
    /// </summary>
    [DllImport("netapi32.dll", CharSet = CharSet.Unicode)]
    private static extern int NetShareEnum(string? server, int level, out nint buf, int max, out int gelesen, out int gesamt, nint resume);

    [DllImport("netapi32.dll")]
    private static extern int NetApiBufferFree(nint buf);

    /// <summary>
    /// The field order must match the native SHARE_INFO_1, because Freigaben walks the buffer with
    /// Marshal.SizeOf of this struct as its stride.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct SHARE_INFO_1
    {
        public string netname;
        /// <summary>
        /// The low byte holds the share kind and the higher bits hold flags. Freigaben therefore
        /// masks with 0xFF before comparing.
        /// </summary>
        public uint type;
        public string remark;
    }

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern int SHFileOperationW(ref SHFILEOPSTRUCT op);

    /// <summary>
    /// The field order and packing must match the native SHFILEOPSTRUCT that SHFileOperationW
    /// reads.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct SHFILEOPSTRUCT
    {
        public nint hwnd;
        public uint wFunc;
        /// <summary>
        /// A list of paths separated by NUL characters and ended by a second NUL, as built in
        /// PapierkorbWindows.
        /// </summary>
        public string pFrom;
        public string? pTo;
        public ushort fFlags;
        public int fAnyOperationsAborted;
        public nint hNameMappings;
        public string? lpszProgressTitle;
    }
    private const uint FO_DELETE = 3;
    /// <summary>
    /// PapierkorbWindows combines these flags: the deletion can be undone (recycle bin), there is
    /// no confirmation, no error dialog and no progress window, and a warning appears only when an
    /// item would be destroyed instead of recycled.
    /// </summary>
    private const ushort FOF_SILENT = 0x4, FOF_NOCONFIRMATION = 0x10, FOF_ALLOWUNDO = 0x40, FOF_NOERRORUI = 0x400,
        FOF_WANTNUKEWARNING = 0x4000;

    // ---------------------------------------------------------------------
    //  Laufwerke
    // ---------------------------------------------------------------------

    public static JsonArray Laufwerke()
    {
        // Builds one object per drive. pfad is the root such as "C:\", typ is a short kind word,
        // and on Windows network drives unc holds the share that NetzZiel resolves from "F:".
        var liste = new JsonArray();
        foreach (var d in DriveInfo.GetDrives())
        {
            // b is the first character of the root, for example "C" from "C:\".
            var k = new JsonObject { ["pfad"] = d.Name, ["b"] = d.Name[..1] };
            k["typ"] = d.DriveType switch
            {
                DriveType.Network => "netz",
                DriveType.Removable => "usb",
                DriveType.CDRom => "cd",
                DriveType.Fixed => "platte",
                _ => "andere",
            };
            // Querying a drive that is not ready, or that vanished, can throw. Such a drive gets
            // bereit=false and no name, size or file system.
            try
            {
                if (d.IsReady)
                {
                    k["name"] = d.VolumeLabel;
                    k["gesamt"] = d.TotalSize;
                    k["frei"] = d.AvailableFreeSpace;
                    k["fs"] = d.DriveFormat;
                }
                else k["bereit"] = false;
            }
            catch { k["bereit"] = false; }

            // Netzlaufwerke: der richtige Pfad ist der hinter dem Laufwerksbuchstaben
            if (d.DriveType == DriveType.Network && OperatingSystem.IsWindows())
                k["unc"] = NetzZiel(d.Name[..2]);
            liste.Add(k);
        }
        return liste;
    }

    // ---------------------------------------------------------------------
    //  Liste
    //
    //  Inhalt eines Ordners. Ein Server (\\Server) blättert wie ein Ordner und zeigt
    //  seine Freigaben.
    // ---------------------------------------------------------------------

    public static JsonObject Liste(string pfad, bool versteckte)
    {
        // Normal runs first, so "F:" becomes "F:\" and a trailing backslash on a deeper path is
        // dropped before anything is compared.
        pfad = Normal(pfad);
        var o = new JsonObject { ["pfad"] = pfad };
        var liste = new JsonArray();

        // A bare server path such as "\\Server" lists its disk shares as folder entries (o=true,
        // fr=true) instead of reading a directory.
        if (IstServer(pfad))
        {
            // Freigaben returns an empty list off Windows and throws when the shares cannot be
            // read.
            foreach (var f in Freigaben(pfad.TrimEnd('\\')))
                liste.Add(new JsonObject { ["n"] = f, ["o"] = true, ["fr"] = true });
            o["eintraege"] = liste;
            o["eltern"] = null;              // weiter hoch geht es über die Rechnerlisten
            return o;
        }

        var dir = new DirectoryInfo(pfad);
        // A missing or unreachable folder aborts with a message instead of returning an empty
        // list.
        if (!dir.Exists) throw new Exception("Den Ordner gibt es nicht oder er ist nicht erreichbar: " + pfad);

        // Reads one level only. Hidden and system entries are skipped unless versteckte is set,
        // and entries that cannot be accessed are silently left out.
        var optionen = new EnumerationOptions
        {
            IgnoreInaccessible = true,
            RecurseSubdirectories = false,
            AttributesToSkip = versteckte ? 0 : FileAttributes.Hidden | FileAttributes.System,
            ReturnSpecialDirectories = false,
        };
        foreach (var e in dir.EnumerateFileSystemInfos("*", optionen))
        {
            // Each row has n (name), o (folder) and z (last write in Unix milliseconds). Files
            // also get g (size), hidden or system entries get v, and only read-only files get s.
            var ordner = (e.Attributes & FileAttributes.Directory) != 0;
            var zeile = new JsonObject { ["n"] = e.Name, ["o"] = ordner,
                                         ["z"] = new DateTimeOffset(e.LastWriteTimeUtc).ToUnixTimeMilliseconds() };
            // Every entry that is not a directory is a FileInfo here, so the cast holds.
            if (!ordner) zeile["g"] = ((FileInfo)e).Length;
            if ((e.Attributes & (FileAttributes.Hidden | FileAttributes.System)) != 0) zeile["v"] = true;
            if ((e.Attributes & FileAttributes.ReadOnly) != 0 && !ordner) zeile["s"] = true;
            liste.Add(zeile);
        }
        o["eintraege"] = liste;
        o["eltern"] = Eltern(pfad);

        // Free space is reported only for drive-letter roots. For UNC paths, or when the query
        // fails, frei is simply absent.
        try
        {
            var wurzel = Path.GetPathRoot(pfad);
            if (!string.IsNullOrEmpty(wurzel) && !wurzel.StartsWith("\\\\"))
            {
                var lw = new DriveInfo(wurzel);
                o["frei"] = lw.AvailableFreeSpace;
            }
        }
        catch { }
        return o;
    }

    private static string Normal(string p)
    {
        // A null path becomes empty. On Windows forward slashes become backslashes, so "C:/Daten"
        // is treated like "C:\Daten".
        p = (p ?? "").Trim();
        if (OperatingSystem.IsWindows()) p = p.Replace('/', '\\');
        if (p.Length == 2 && p[1] == ':') p += '\\';          // "F:" ist das Laufwerk, nicht "was ich danach tue"
        // Strips trailing backslashes from longer paths, so "C:\Daten\" becomes "C:\Daten". "C:\"
        // stays as it is because of the length check, and "\\Server\" stays because IstServer is
        // true.
        if (p.Length > 3 && p.EndsWith('\\') && !IstServer(p)) p = p.TrimEnd('\\');
        return p;
    }

    private static bool IstServer(string p)
    {
        if (!p.StartsWith("\\\\")) return false;
        // Counts backslashes after trimming the trailing ones. "\\Server\" becomes "\\Server" with
        // 2 backslashes, which is a server; "\\Server\Daten" has 3, which is not.
        var teile = p.TrimEnd('\\').Count(c => c == '\\');
        return teile == 2;                                    // \\Server und sonst nichts
    }

    private static string? Eltern(string p)
    {
        // "C:" and "C:\" are drive roots and have no parent.
        if (p.Length <= 3 && p.Length >= 2 && p[1] == ':') return null;
        if (p.StartsWith("\\\\"))
        {
            // For UNC paths the parts are rebuilt without the last one. "\\Server\Daten\A" gives
            // "\\Server\Daten", "\\Server\Daten" gives "\\Server", and "\\Server" gives null.
            var teile = p.TrimEnd('\\').Split('\\', StringSplitOptions.RemoveEmptyEntries);
            if (teile.Length <= 1) return null;
            return teile.Length == 2 ? "\\\\" + teile[0] : "\\\\" + string.Join('\\', teile[..^1]);
        }
        // For local paths this defers to Path.GetDirectoryName, and an empty result means there is
        // no parent.
        var eltern = Path.GetDirectoryName(p);
        return string.IsNullOrEmpty(eltern) ? null : eltern;
    }

    public static string NeuerOrdner(string ordner, string name)
    {
        // The name is validated before any disk access, and an existing file or folder with that
        // name is an error rather than a merge.
        NameOk(name);
        var neu = Path.Combine(Normal(ordner), name);
        if (Directory.Exists(neu) || File.Exists(neu)) throw new Exception("Dort gibt es schon etwas mit dem Namen " + name + ".");
        Directory.CreateDirectory(neu);
        return neu;
    }

    public static string Umbenennen(string pfad, string neu)
    {
        NameOk(neu);
        pfad = Normal(pfad);
        // A root has no containing directory, so it cannot be renamed.
        var weg = Path.GetDirectoryName(pfad) ?? throw new Exception("Das lässt sich nicht umbenennen.");
        var neuPfad = Path.Combine(weg, neu);
        // An identical name returns without touching the disk.
        if (string.Equals(neuPfad, pfad, StringComparison.Ordinal)) return neuPfad;

        // Ändert sich nur die Groß-/Kleinschreibung, geht ein Ordner über einen Zwischennamen
        var gleich = string.Equals(neuPfad, pfad, StringComparison.OrdinalIgnoreCase);
        // A change that only alters case skips this check. On a case-insensitive file system the
        // "existing" target would be the source itself.
        if (!gleich && (File.Exists(neuPfad) || Directory.Exists(neuPfad)))
            throw new Exception("Dort gibt es schon etwas mit dem Namen " + neu + ".");

        if (Directory.Exists(pfad))
        {
            if (gleich)
            {
                // A folder whose name changes only in case goes through a temporary name, for
                // example "Foto" to "Foto.lanvedor-xxxxxx" to "foto". Files are moved directly.
                var zwischen = pfad + ".lanvedor-" + Guid.NewGuid().ToString("N").Substring(0, 6);
                Directory.Move(pfad, zwischen);
                Directory.Move(zwischen, neuPfad);
            }
            else Directory.Move(pfad, neuPfad);
        }
        else File.Move(pfad, neuPfad);

        return neuPfad;
    }

    private static void NameOk(string n)
    {
        if (string.IsNullOrWhiteSpace(n)) throw new Exception("Bitte einen Namen eingeben.");
        // Checks both the platform's invalid characters and the Windows set, so a name is refused
        // the same way on every system.
        if (n.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 || n.IndexOfAny(new[] { '\\', '/', ':', '*', '?', '"', '<', '>', '|' }) >= 0)
            throw new Exception("Der Name darf diese Zeichen nicht enthalten: \\ / : * ? \" < > |");
        if (n == "." || n == "..") throw new Exception("Dieser Name geht nicht.");
    }

    // ---------------------------------------------------------------------
    //  Löschen — grundsätzlich in den Papierkorb, wie der Explorer. Endgültig nur auf Wunsch.
    // ---------------------------------------------------------------------

    public static JsonObject Loeschen(string[] pfade, bool endgueltig)
    {
        // Paths of three characters or fewer, such as a drive root "C:\" or an empty entry, are
        // dropped silently before anything else.
        pfade = pfade.Select(Normal).Where(p => p.Length > 3).ToArray();
        // Every path is checked before any deletion starts, so a single protected path aborts the
        // whole request with nothing deleted.
        foreach (var p in pfade) Geschuetzt(p);
        if (pfade.Length == 0) return new JsonObject { ["ok"] = true };

        // The recycle bin is used only on Windows. On other systems the permanent branch below
        // runs whatever endgueltig says.
        if (!endgueltig && OperatingSystem.IsWindows())
        {
            var fehler = PapierkorbWindows(pfade);
            // Any nonzero shell result aborts with its code, even if some items were already
            // recycled.
            if (fehler != 0) throw new Exception($"Windows konnte nicht alles in den Papierkorb legen (Fehler {fehler}).");
            return new JsonObject { ["ok"] = true, ["papierkorb"] = true };
        }

        foreach (var p in pfade)
        {
            // For folders, the attributes of every file below are reset first, then the folder is
            // deleted recursively.
            if (Directory.Exists(p))
            {
                // Schreibschutz vorm Löschen lösen, sonst bricht Delete ab
                foreach (var datei in Directory.EnumerateFiles(p, "*", new EnumerationOptions
                {
                    RecurseSubdirectories = true, AttributesToSkip = FileAttributes.None, IgnoreInaccessible = true,
                }))
                {
                    // A file whose attributes cannot be reset is ignored here; Directory.Delete
                    // then reports the failure.
                    try { File.SetAttributes(datei, FileAttributes.Normal); } catch { }
                }
                Directory.Delete(p, true);
            }
            else if (File.Exists(p))
            {
                File.SetAttributes(p, FileAttributes.Normal);
                File.Delete(p);
            }
        }
        return new JsonObject { ["ok"] = true, ["papierkorb"] = false };
    }

    private static void Geschuetzt(string p)
    {
        // The trailing backslash is trimmed so the comparisons below work on plain paths.
        var roh = p.TrimEnd('\\');
        // The path is refused when it equals a protected folder or lies above one. "C:\Users", the
        // parent of the profile, is refused, while a subfolder such as "C:\Windows\Temp" is not.
        // Empty folder paths are filtered out first.
        foreach (var heilig in new[] { Environment.GetFolderPath(Environment.SpecialFolder.Windows),
                                       Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
                                       Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86),
                                       Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                                       Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                                       Path.GetDirectoryName(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile)) ?? "" }
                     .Where(s => s != ""))
            if (heilig.StartsWith(roh + "\\", StringComparison.OrdinalIgnoreCase)
                || heilig.Equals(roh, StringComparison.OrdinalIgnoreCase))
                throw new Exception("Der Ordner " + roh + " ist für Windows wichtig und lässt sich hier nicht löschen oder verschieben.");
    }

    // ---------------------------------------------------------------------
    //  Informationen: Größe und Anzahl einer Auswahl (ohne Kopieren)
    // ---------------------------------------------------------------------

    public static JsonObject Info(string[] pfade)
    {
        // Each selected folder counts as one folder, and every folder and file below it is added
        // to the counts.
        long groesse = 0; int dateien = 0, ordner = 0;
        foreach (var p0 in pfade)
        {
            var p = Normal(p0);
            if (File.Exists(p)) { groesse += new FileInfo(p).Length; dateien++; }
            else if (Directory.Exists(p))
            {
                ordner++;
                // Recurses through hidden entries as well, because AttributesToSkip is None, and
                // skips places it cannot access.
                foreach (var e in new DirectoryInfo(p).EnumerateFileSystemInfos("*", new EnumerationOptions
                         { RecurseSubdirectories = true, IgnoreInaccessible = true, AttributesToSkip = FileAttributes.None }))
                    if (e is FileInfo f) { groesse += f.Length; dateien++; } else ordner++;
            }
        }
        return new JsonObject { ["groesse"] = groesse, ["dateien"] = dateien, ["ordner"] = ordner };
    }

    /// <summary>Welche der Quellen gibt es im Ziel schon? Die UI fragt vor dem Start einmal nach.</summary>
    public static JsonArray Konflikte(string[] quellen, string ziel)
    {
        ziel = Normal(ziel);
        var liste = new JsonArray();
        foreach (var q in quellen.Select(Normal))
        {
            // The trailing backslash is trimmed first, so a folder path still yields its own name
            // for the comparison in the target.
            var name = Path.GetFileName(q.TrimEnd('\\'));
            var z = Path.Combine(ziel, name);
            if (File.Exists(z) || Directory.Exists(z)) liste.Add(name);
        }
        return liste;
    }

    // ---------------------------------------------------------------------
    //  Kopieren / Verschieben
    // ---------------------------------------------------------------------

    public sealed class Auftrag
    {
        /// <summary>
        /// A short id of the first 10 hex characters of a new Guid, used as the key in laufend.
        /// </summary>
        public string Id = Guid.NewGuid().ToString("N")[..10];
        public string[] Quellen = Array.Empty<string>();
        public string Ziel = "";
        public bool Verschieben;
        /// <summary>"ueberschreiben" | "neuere" | "ueberspringen" | "umbenennen"</summary>
        public string Modus = "ueberschreiben";
        public readonly CancellationTokenSource Abbruch = new();
        /// <summary>
        /// Set means running and reset means paused. kopieAufgabe and both file copy paths wait on
        /// it.
        /// </summary>
        public readonly ManualResetEventSlim Weiter = new(true);  // signalisiert = Lauf
        /// <summary>
        /// Moves through "sammeln", "kopieren", optionally "aufraeumen", and then "fertig" or
        /// "abgebrochen".
        /// </summary>
        public string Phase = "sammeln";
        /// <summary>
        /// During copying, BytesFertig is changed only through Interlocked from the parallel tasks.
        /// </summary>
        public long BytesGesamt, BytesFertig;
        /// <summary>
        /// During copying, DateienFertig and Uebersprungen are also updated through Interlocked.
        /// </summary>
        public int DateienGesamt, DateienFertig, Uebersprungen;
        public string Aktuell = "";
        /// <summary>
        /// A concurrent queue, because parallel copy tasks add their errors at the same time.
        /// </summary>
        public readonly ConcurrentQueue<string> Fehler = new();
        public bool Pruefen;
        /// <summary>
        /// The start time that Stand uses to compute speed and remaining time.
        /// </summary>
        public DateTime Beginn = DateTime.UtcNow;
    }

    public delegate void KopieMelder(JsonObject stand);

    /// <summary>
    /// Holds each job while its Kopieren call runs. The finally block in Kopieren removes it again.
    /// </summary>
    private static readonly ConcurrentDictionary<string, Auftrag> laufend = new();

    public static Auftrag? Finden(string id) => laufend.TryGetValue(id, out var a) ? a : null;

    public static JsonObject Stand(Auftrag a)
    {
        // Elapsed time is at least 1 ms, which avoids a division by zero right at the start.
        var sek = Math.Max(0.001, (DateTime.UtcNow - a.Beginn).TotalSeconds);
        // tempo is bytes per second. For example, 300 MB done in 10 s gives 30 MB/s, and with 600
        // MB left rest comes to 20 s.
        var tempo = a.BytesFertig / sek;
        return new JsonObject
        {
            ["id"] = a.Id, ["phase"] = a.Phase, ["aktuell"] = a.Aktuell, ["pause"] = !a.Weiter.IsSet,
            ["bytesGesamt"] = a.BytesGesamt, ["bytesFertig"] = a.BytesFertig,
            ["dateienGesamt"] = a.DateienGesamt, ["dateienFertig"] = a.DateienFertig, ["uebersprungen"] = a.Uebersprungen,
            ["tempo"] = (long)tempo,
            ["rest"] = tempo > 1 && a.BytesGesamt > a.BytesFertig ? (long)((a.BytesGesamt - a.BytesFertig) / tempo) : 0L,
            ["sekunden"] = (long)sek,
            ["fehler"] = new JsonArray(a.Fehler.Take(50).Select(f => (JsonNode?)JsonValue.Create(f)).ToArray()),
            ["fehlerAnzahl"] = a.Fehler.Count,
            ["verschieben"] = a.Verschieben, ["ziel"] = a.Ziel,
        };
    }

    /// <summary>
    /// Runs the whole job on the calling thread and blocks until it finishes or is cancelled. The
    /// return value is the final Stand, while melden receives the snapshots along the way.
    /// </summary>
    public static JsonObject Kopieren(Auftrag a, KopieMelder melden)
    {
        // The job is registered before any checks, so Finden can reach it during collection too.
        laufend[a.Id] = a;
        var ct = a.Abbruch.Token;
        var letzte = DateTime.MinValue;
        // Reports at most once every 200 ms unless immer is set. Phase changes and the end of the
        // job are always reported.
        void StandMelden(bool immer = false)
        {
            var jetzt = DateTime.UtcNow;
            if (!immer && (jetzt - letzte).TotalMilliseconds < 200) return;
            letzte = jetzt;
            melden(Stand(a));
        }

        try
        {
            a.Ziel = Normal(a.Ziel);
            if (!Directory.Exists(a.Ziel)) throw new Exception("Den Zielordner gibt es nicht: " + a.Ziel);

            // Sources are normalized, empty ones are removed, and duplicates that differ only in
            // case are dropped.
            var quellen = a.Quellen.Select(Normal).Where(q => q != "").Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            foreach (var q in quellen)
            {
                // Only moves check for protected folders; copying from them is allowed.
                if (a.Verschieben) Geschuetzt(q);
                // Refuses copying a folder into itself or below it. Source "C:\A" with target
                // "C:\A\B" is refused.
                if (Directory.Exists(q) && (a.Ziel.Equals(q.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase)
                        || a.Ziel.StartsWith(q.TrimEnd('\\') + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)))
                    throw new Exception("Ein Ordner lässt sich nicht in sich selbst kopieren: " + q);
                // A source that already sits in the target folder is accepted only for a copy in
                // "umbenennen" mode, which then creates "Name (2)".
                if (string.Equals(Path.GetDirectoryName(q.TrimEnd('\\')), a.Ziel, StringComparison.OrdinalIgnoreCase))
                {
                    if (a.Verschieben || a.Modus != "umbenennen")
                        throw new Exception(a.Verschieben ? "Quelle und Ziel sind derselbe Ordner."
                                                          : "Quelle und Ziel sind derselbe Ordner. Zum Verdoppeln bitte \"Umbenennen\" wählen.");
                }
            }

            StandMelden(true);

            // Verschieben innerhalb desselben Laufwerks ist ein einziger Handgriff
            if (a.Verschieben)
            {
                // On the same drive, with a free target name, a source moves in a single step.
                // Such sources never enter the file list, so they do not appear in the totals.
                var wirklich = new List<string>();
                foreach (var q in quellen)
                {
                    var zielName = Path.Combine(a.Ziel, Path.GetFileName(q.TrimEnd('\\')));
                    if (GleichesLaufwerk(q, a.Ziel) && !File.Exists(zielName) && !Directory.Exists(zielName))
                    {
                        try
                        {
                            if (Directory.Exists(q)) Directory.Move(q, zielName);
                            else File.Move(q, zielName);
                            a.Aktuell = q;
                            continue;
                        }
                        // Geht der Umzug am Stück nicht (Sperre, Rechte), wird Datei für Datei kopiert
                        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
                    }
                    // This source needs the file-by-file copy followed by deletion of the source.
                    wirklich.Add(q);
                }
                quellen = wirklich;
            }

            // ziele holds (source, target) folder pairs with each top folder before its contents,
            // and dateien holds every file to copy.
            var ziele = new List<(string Q, string Z)>();
            var dateien = new List<Datei>();
            foreach (var q in quellen)
            {
                ct.ThrowIfCancellationRequested();
                var name = Path.GetFileName(q.TrimEnd('\\'));
                var z = Path.Combine(a.Ziel, name);
                var istOrdner = Directory.Exists(q);
                // A source that has disappeared is logged as an error and the remaining sources
                // continue.
                if (!istOrdner && !File.Exists(q)) { a.Fehler.Enqueue(q + ": nicht gefunden"); continue; }

                // For a top-level name clash, "umbenennen" picks a free name, and "ueberspringen"
                // skips only a file whose target is also a file. Folders are merged, and
                // everything else is decided per file in kopieAufgabe.
                if (File.Exists(z) || Directory.Exists(z))
                {
                    if (a.Modus == "umbenennen") z = FreierName(z);
                    else if (a.Modus == "ueberspringen" && istOrdner == Directory.Exists(z) && !istOrdner)
                    { a.Uebersprungen++; continue; }
                }

                if (!istOrdner)
                {
                    var fi = new FileInfo(q);
                    dateien.Add(new Datei { Q = q, Z = z, G = fi.Length, Zeit = fi.LastWriteTimeUtc });
                }
                else
                {
                    ziele.Add((q, z));
                    // Reparse points are skipped, so junctions and symbolic links are neither
                    // followed nor copied.
                    foreach (var e in new DirectoryInfo(q).EnumerateFileSystemInfos("*", new EnumerationOptions
                             { RecurseSubdirectories = true, IgnoreInaccessible = true, AttributesToSkip = FileAttributes.ReparsePoint }))
                    {
                        ct.ThrowIfCancellationRequested();
                        var rel = Path.GetRelativePath(q, e.FullName);
                        if (e is DirectoryInfo di) ziele.Add((di.FullName, Path.Combine(z, rel)));
                        else if (e is FileInfo f)
                        {
                            dateien.Add(new Datei { Q = f.FullName, Z = Path.Combine(z, rel), G = f.Length, Zeit = f.LastWriteTimeUtc });
                            // Running totals during collection, so progress shows a growing count
                            // while large trees are scanned.
                            a.DateienGesamt = dateien.Count; a.BytesGesamt += f.Length; StandMelden();
                        }
                    }
                }
            }
            // The totals are recomputed over the final list, which also covers top-level files
            // added outside the loop above.
            a.DateienGesamt = dateien.Count;
            a.BytesGesamt = dateien.Sum(d => d.G);
            a.Phase = "kopieren"; StandMelden(true);

            // All target folders are created before any file is copied. A folder that fails is
            // logged, and its files then fail one by one.
            foreach (var (_, z) in ziele) { try { Directory.CreateDirectory(Lang(z)); } catch (Exception ex) { a.Fehler.Enqueue(z + ": " + ex.Message); } }

            // Liegt Quelle oder Ziel im Netz, laufen mehr Kopien gleichzeitig
            var netz = a.Ziel.StartsWith("\\\\") || IstNetzlaufwerk(a.Ziel)
                       || quellen.Any(q => q.StartsWith("\\\\") || IstNetzlaufwerk(q));
            // Holds only files that copied, and passed the check if Pruefen is set. On a move,
            // only these are deleted from the source.
            var fertig = new ConcurrentBag<Datei>();

            // Große Dateien (ab 64 MB) zuerst, die größten vorneweg, zwei gleichzeitig;
            // die übrigen danach breiter parallel.
            var schwer = dateien.Where(d => d.G >= 64L << 20).OrderByDescending(d => d.G).ToList();
            // Files under 64 MB run after all large ones, with 8 at a time, or 16 when source or
            // target is on the network.
            var mittel = dateien.Where(d => d.G < 64L << 20).ToList();
            var opt = new ParallelOptions { CancellationToken = ct, MaxDegreeOfParallelism = 2 };
            Parallel.ForEach(schwer, opt, kopieAufgabe);
            opt.MaxDegreeOfParallelism = netz ? 16 : 8;
            Parallel.ForEach(mittel, opt, kopieAufgabe);
            // Copies a single file. Its errors are logged and the file still counts as done, so
            // DateienFertig always reaches DateienGesamt unless the job is cancelled.
            void kopieAufgabe(Datei d)
            {
                // Angehalten: die Aufgabe wartet hier einfach, bis das Signal kommt
                a.Weiter.Wait(ct);
                ct.ThrowIfCancellationRequested();
                // With several tasks running, Aktuell shows whichever file started last.
                a.Aktuell = d.Q;

                FileInfo? zielDatei = null;
                try
                {
                    // A folder in the way is an error. In "ueberspringen" mode, or in "neuere"
                    // mode when the target is not older than the source, the file is skipped with
                    // its bytes counted as done, so progress still reaches 100%.
                    if (File.Exists(d.Z) || Directory.Exists(d.Z))
                    {
                        if (Directory.Exists(d.Z)) throw new Exception("Im Ziel gibt es einen Ordner mit diesem Namen.");
                        zielDatei = new FileInfo(d.Z);
                        if (a.Modus == "ueberspringen" || (a.Modus == "neuere" && zielDatei.LastWriteTimeUtc >= d.Zeit))
                        { Interlocked.Increment(ref a.Uebersprungen); Interlocked.Add(ref a.BytesFertig, d.G); Interlocked.Increment(ref a.DateienFertig); StandMelden(); return; }
                        // "umbenennen" writes to a free name such as "Bericht (2).txt" instead of
                        // the existing file.
                        if (a.Modus == "umbenennen") d.Z = FreierName(d.Z);
                        // Schreibgeschützte oder versteckte Dateien im Ziel werden beim Überschreiben
                        // nicht zum Hindernis
                        else if ((zielDatei.Attributes & (FileAttributes.ReadOnly | FileAttributes.Hidden | FileAttributes.System)) != 0)
                            File.SetAttributes(d.Z, FileAttributes.Normal);
                    }

                    // vorher holds the last reported byte count, so only the difference is added.
                    // If the callback reported 90 of 100 bytes, the line after the copy adds the
                    // last 10.
                    long vorher = 0;
                    // Unbuffered copying applies only to files of 64 MB or more when no network
                    // path is involved.
                    DateiKopieren(d.Q, d.Z, d.G >= 64L << 20 && !netz, n => { Interlocked.Add(ref a.BytesFertig, n - vorher); vorher = n; StandMelden(); }, a);
                    Interlocked.Add(ref a.BytesFertig, d.G - vorher);

                    // With Pruefen set, a mismatch counts as a failure, and the file is not added
                    // to fertig.
                    if (a.Pruefen && !Gleich(d.Q, d.Z, ct))
                        throw new Exception("Die Kopie weicht vom Original ab.");

                    fertig.Add(d);
                }
                catch (OperationCanceledException) { throw; }
                catch (Exception ex)
                {
                    a.Fehler.Enqueue(d.Q + ": " + ex.Message);
                    // After a failure, the target is deleted only if its length differs from the
                    // source. A target of full length stays in place, and so does a target that
                    // was there before and that the failed copy never wrote (same write time).
                    try { if (File.Exists(d.Z) && new FileInfo(d.Z).Length != d.G && File.GetLastWriteTimeUtc(d.Z) != zielDatei?.LastWriteTimeUtc) File.Delete(d.Z); } catch { }
                }
                // Counted for both success and failure, since the catch above does not return.
                Interlocked.Increment(ref a.DateienFertig);
                StandMelden();
            }

            // Folder times are set only after all files are written, because writing files into a
            // folder changes its time. Failures are ignored.
            foreach (var (q, z) in ziele.AsEnumerable().Reverse())
            {
                try { Directory.SetLastWriteTimeUtc(z, Directory.GetLastWriteTimeUtc(q)); } catch { }
            }

            // Bei "Verschieben" erst jetzt die Quellen wegräumen — was fehlschlug, bleibt stehen.
            if (a.Verschieben)
            {
                // Only files in fertig are deleted from the source, so failed or skipped files
                // stay where they were.
                a.Phase = "aufraeumen"; StandMelden(true);
                // Schreibschutz an der Quelle wird vor dem Löschen aufgehoben
                foreach (var d in fertig)
                {
                    try { File.SetAttributes(d.Q, FileAttributes.Normal); File.Delete(d.Q); }
                    catch (Exception ex) { a.Fehler.Enqueue(d.Q + ": Original nicht gelöscht: " + ex.Message); }
                }
                // Walking the folder list backwards deals with the contents before the top folder.
                // A folder is removed only when empty, so folders that still hold leftovers
                // remain.
                foreach (var (q, _) in ziele.AsEnumerable().Reverse())
                {
                    try { if (Directory.Exists(q) && !Directory.EnumerateFileSystemEntries(q).Any()) Directory.Delete(q); }
                    catch { }
                }
            }

            a.Phase = "fertig"; a.Aktuell = ""; StandMelden(true);
            return Stand(a);
        }
        catch (OperationCanceledException)
        {
            // Cancellation is not an error result: the job ends with phase "abgebrochen" and its
            // current counts.
            a.Phase = "abgebrochen"; StandMelden(true);
            return Stand(a);
        }
        finally { laufend.TryRemove(a.Id, out _); }
    }
    /// <summary>
    /// Q is the source and Z the target, which "umbenennen" may replace. G is the size in bytes and
    /// Zeit the source's last write time in UTC.
    /// </summary>
    private sealed class Datei { public string Q = ""; public string Z = ""; public long G; public DateTime Zeit; }

    private static bool GleichesLaufwerk(string a, string b)
    {
        // A UNC path never counts as the same drive, so moves from or to shares always copy and
        // then delete.
        if (a.StartsWith("\\\\") || b.StartsWith("\\\\")) return false;
        // Compares the roots case-insensitively, so "c:\A" and "C:\B" count as the same drive.
        return string.Equals(Path.GetPathRoot(a), Path.GetPathRoot(b), StringComparison.OrdinalIgnoreCase);
    }

    private static bool IstNetzlaufwerk(string p)
    {
        try
        {
            var wurzel = Path.GetPathRoot(p);
            // Only drive-letter paths can be network drives here. UNC paths and any failure give
            // false.
            return !string.IsNullOrEmpty(wurzel) && !wurzel.StartsWith("\\\\") && new DriveInfo(wurzel).DriveType == DriveType.Network;
        }
        catch { return false; }
    }

    private static string FreierName(string z)
    {
        // For a file, the number goes before the extension: "Bericht.txt" becomes "Bericht
        // (2).txt", then "(3)" and so on. A folder keeps its whole name, so "Foto.alt" becomes
        // "Foto.alt (2)".
        var ord = Path.GetDirectoryName(z) ?? "";
        var basis = Path.GetFileNameWithoutExtension(z);
        var ext = Directory.Exists(z) ? "" : Path.GetExtension(z);
        if (Directory.Exists(z)) basis = Path.GetFileName(z);
        // Counts up from 2 until neither a file nor a folder has that name; the loop has no upper
        // limit.
        for (var n = 2; ; n++)
        {
            var v = Path.Combine(ord, $"{basis} ({n}){ext}");
            if (!File.Exists(v) && !Directory.Exists(v)) return v;
        }
    }

    private static string Lang(string p)
    {
        // From 240 characters on, Windows paths get the long-path prefix. "\\Server\Daten\..."
        // becomes "\\?\UNC\Server\Daten\...", and "C:\..." becomes "\\?\C:\...".
        if (OperatingSystem.IsWindows() && p.Length >= 240 && !p.StartsWith("\\\\?\\"))
            return p.StartsWith("\\\\") ? "\\\\?\\UNC\\" + p[2..] : "\\\\?\\" + p;
        return p;
    }

    private static bool Gleich(string a, string b, CancellationToken ct)
    {
        // A FileStream buffer size of 1 turns off its own buffering, since the comparison reads in
        // 1 MiB blocks anyway.
        using var fa = new FileStream(a, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete, 1, FileOptions.SequentialScan);
        using var fb = new FileStream(b, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete, 1, FileOptions.SequentialScan);
        // Different lengths settle the comparison without reading any data.
        if (fa.Length != fb.Length) return false;
        var puffA = new byte[1 << 20];
        var puffB = new byte[1 << 20];
        while (true)
        {
            ct.ThrowIfCancellationRequested();
            // With throwOnEndOfStream false, ReadAtLeast fills the whole buffer unless the end is
            // reached. Both files therefore deliver chunks of equal size until their last one.
            var n = fa.ReadAtLeast(puffA, puffA.Length, false);
            var m = fb.ReadAtLeast(puffB, puffB.Length, false);
            if (n != m) return false;
            // Both files ended at the same point with every block equal.
            if (n == 0) return true;
            if (!puffA.AsSpan(0, n).SequenceEqual(puffB.AsSpan(0, n))) return false;
        }
    }

    // Unter Windows kopiert CopyFileExW, sonst ein eigener Puffer-Lauf mit Anhalten.
    private static void DateiKopieren(string q, string z, bool ohnePuffer, Action<long> fortschritt, Auftrag a)
    {
        if (OperatingSystem.IsWindows())
        {
            WindowsKopieren(q, z, ohnePuffer, fortschritt, a);
            return;
        }
        // Outside Windows, the file is copied in 1 MiB blocks. The pause check runs after each
        // read, and progress reports the running total.
        using var von = new FileStream(q, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete, 1, FileOptions.SequentialScan);
        using var nach = new FileStream(z, FileMode.Create, FileAccess.Write, FileShare.None, 1);
        var puffer = new byte[1 << 20];
        long fertig = 0; int n;
        while ((n = von.Read(puffer)) > 0)
        {
            // Blocks while paused. A cancel throws OperationCanceledException, which kopieAufgabe
            // passes on.
            a.Weiter.Wait(a.Abbruch.Token);
            nach.Write(puffer, 0, n);
            fertig += n;
            fortschritt(fertig);
        }
        von.Dispose();
        nach.Dispose();
        // The copy takes the source's write time, which the "neuere" mode compares later.
        File.SetLastWriteTimeUtc(z, File.GetLastWriteTimeUtc(q));
    }

    private static void WindowsKopieren(string q, string z, bool ohnePuffer, Action<long> fortschritt, Auftrag a)
    {
        var abbrechen = 0;
        // Returns 1 as soon as the job is cancelled. While paused it blocks inside the native
        // copy, and a cancel during that pause also returns 1. Otherwise it passes the bytes
        // transferred so far to fortschritt.
        FortschrittRueckruf rueckruf = (gesamt, uebertragen, _, _, _, _, _, _, _) =>
        {
            if (a.Abbruch.IsCancellationRequested) return 1;          // PROGRESS_CANCEL
            if (!a.Weiter.IsSet) try { a.Weiter.Wait(a.Abbruch.Token); } catch { return 1; }
            fortschritt(uebertragen);
            return 0;                                                 // PROGRESS_CONTINUE
        };

        var flags = (ohnePuffer ? COPY_FILE_NO_BUFFERING : 0) | COPY_FILE_ALLOW_DECRYPTED_DESTINATION;
        // The cancel flag abbrechen stays 0. Cancelling and pausing go through the callback instead.
        // Pausing blocks the native copy inside the callback until Weiter is set again.
        var ok = CopyFileExW(Lang(q), Lang(z), rueckruf, nint.Zero, ref abbrechen, flags);
        // Keeps the delegate alive until CopyFileExW has returned, because native code calls it
        // for the whole copy.
        GC.KeepAlive(rueckruf);
        if (!ok)
        {
            var fehler = Marshal.GetLastWin32Error();
            // Error 1235 is what CopyFileExW reports when the callback cancels the copy. It is
            // turned into a cancellation rather than a failure.
            if (fehler == 1235) throw new OperationCanceledException(a.Abbruch.Token);
            throw new Win32Exception(fehler);
        }
    }

    // ---------------------------------------------------------------------
    //  Windows-Netzlaufwerke: aus F: wird, was dahintersteckt (\\Server\Daten)
    // ---------------------------------------------------------------------

    private static string? NetzZiel(string lw)
    {
        try
        {
            // The buffer holds 512 characters. Any nonzero result or exception gives null, and the
            // drive entry then has no usable unc.
            var puffer = new System.Text.StringBuilder(512);
            var laenge = puffer.Capacity;
            return WNetGetConnectionW(lw, puffer, ref laenge) == 0 ? puffer.ToString() : null;
        }
        catch { return null; }
    }

    // ---------------------------------------------------------------------
    //  Server-Blättern: die Freigaben eines Rechners (nur Platten, ohne versteckte)
    // ---------------------------------------------------------------------

    private static System.Collections.Generic.List<string> Freigaben(string server)
    {
        var ergebnis = new System.Collections.Generic.List<string>();
        // Off Windows a server path simply shows no shares.
        if (!OperatingSystem.IsWindows()) return ergebnis;

        // n is the number of entries in the returned buffer. A failure throws with a message that
        // suggests entering a share path directly.
        var fehler = NetShareEnum(server, 1, out var buf, -1, out var n, out _, nint.Zero);
        if (fehler != 0)
            throw new Exception($"Die Freigaben von {server} lassen sich nicht lesen (Fehler {fehler}). Bitte den Pfad mit Freigabe eingeben, zum Beispiel {server}\\Daten.");
        try
        {
            // Entries are read from the buffer one struct size apart. The finally block frees the
            // buffer even if reading fails.
            var groesse = Marshal.SizeOf<SHARE_INFO_1>();
            for (var i = 0; i < n; i++)
            {
                var s = Marshal.PtrToStructure<SHARE_INFO_1>(buf + i * groesse);
                // Typ 0 = Platte (STYPE_DISKTREE), versteckte ($-Ende) bleiben verborgen
                if ((s.type & 0xFF) == 0 && !s.netname.EndsWith('$')) ergebnis.Add(s.netname);
            }
        }
        finally { NetApiBufferFree(buf); }
        // Shares are sorted case-insensitively for display.
        ergebnis.Sort(StringComparer.OrdinalIgnoreCase);
        return ergebnis;
    }

    /// <summary>Windows-Papierkorb, die gewohnte Art des Programms.</summary>
    private static int PapierkorbWindows(string[] pfade)
    {
        int ergebnis = 0;
        // The shell call runs on its own single-threaded apartment thread, and the caller waits
        // for it through Join.
        var thread = new System.Threading.Thread(() =>
        {
            var op = new SHFILEOPSTRUCT
            {
                wFunc = FO_DELETE,
                pFrom = string.Join('\0', pfade) + "\0\0",   // doppelt, wie es Windows erwartet
                fFlags = FOF_ALLOWUNDO | FOF_NOCONFIRMATION | FOF_NOERRORUI | FOF_SILENT | FOF_WANTNUKEWARNING,
            };
            // 0 means success. Loeschen turns any other value into an exception that carries the
            // code.
            ergebnis = SHFileOperationW(ref op);
        });
        thread.SetApartmentState(System.Threading.ApartmentState.STA);
        thread.Start(); thread.Join();
        return ergebnis;
    }
}
