/*
 * Creates, opens, browses, restores and verifies single-file backups, and schedules them through
 * the Windows task scheduler. When a backup is created, the caller's thread walks the collected
 * file list while many threads read small files and a few read large ones. Each reader turns its
 * data into packed, optionally AES-GCM encrypted blocks, and one writer thread appends them
 * through Ablage, recording each block's position in the file's entry. In incremental and
 * differential runs, unchanged files only point to the earlier backup that holds their data.
 * Opening reads the trailer and then the index; restore and verification follow each entry's block
 * list, across the chain of earlier backups.
 */
using System.Buffers;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Diagnostics;
using System.IO.Compression;
using System.Management;
using System.Runtime.ExceptionServices;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using Microsoft.Win32.SafeHandles;

namespace TorviVel.Kern;

/// <summary>
/// Sicherungen. Eine Sicherung ist eine einzige Datei mit der Erweiterung .lanvedor_backup.
/// Aufbau: Kopf, Datenblöcke, Inhaltsverzeichnis, Schluss. Das Verzeichnis steht hinten, weil es erst am Ende feststeht.
/// </summary>
[SupportedOSPlatform("windows")]
public static class Sicherung {
    // ------------------------------------------------------------------ Anlegen

    public delegate void Melder(string phase, string datei, long erledigt, long gesamt);

    public const string Endung = ".lanvedor_backup";
    /// <summary>
    /// The first 8 bytes of every backup. They are followed by a 4-byte little-endian header length
    /// and the UTF-8 JSON header.
    /// </summary>
    static readonly byte[] Magie = "GLXBACK1"u8.ToArray();
    /// <summary>
    /// The last 8 bytes of the 24-byte trailer. They come after the index block's 8-byte position
    /// and 8-byte length, and Oeffnen treats a file without them as incomplete.
    /// </summary>
    static readonly byte[] Schluss = "GLXIDX01"u8.ToArray();
    /// <summary>
    /// Chunk size for large files; it is also the buffer size of the stream the index is read
    /// through.
    /// </summary>
    const int Blockgroesse = 4 * 1024 * 1024;
    /// <summary>
    /// PBKDF2 iteration count for new backups. Existing headers carry their own value in "runden",
    /// and Schluessel uses that value.
    /// </summary>
    const int Runden = 200_000;
    /// <summary>
    /// Upper bound for both lengths of the index block in BlockLesen; data blocks have the much
    /// smaller bound checked there.
    /// </summary>
    const int VerzeichnisGrenze = 2_147_482_623;
    const int KleinGrenze = 1024 * 1024; // bis zu dieser Größe liest ein Faden die Datei in einem Zug
    /// <summary>
    /// 16 serves as GCM tag size, salt and probe length, offset of Schluss in the trailer, JSON
    /// reader depth and capacity of the large-file queue.
    /// </summary>
    const int Vorlauf = 16;

    // Bilder, Filme und Packdateien lassen sich kaum weiter packen. Die kommen roh.
    static readonly HashSet<string> Gepackt = new(StringComparer.OrdinalIgnoreCase) {
        ".zip",".7z",".rar",".gz",".tgz",".bz2",".xz",".zst",".cab",".msi",".msp",".jar",".apk",".appx",".msix",".nupkg",
        ".jpg",".jpeg",".png",".gif",".webp",".heic",".avif",".mp3",".aac",".m4a",".ogg",".opus",".flac",".wma",
        ".mp4",".m4v",".mkv",".mov",".avi",".wmv",".webm",
        ".docx",".xlsx",".pptx",".odt",".ods",".pdf",
        ".esd",".wim",".iso",".vhdx",
        Endung};

    /// <summary>
    /// Skipped only directly in the root of a system or drive backup; see Sammeln.
    /// </summary>
    static readonly string[] SystemDateien = { "pagefile.sys", "hiberfil.sys", "swapfile.sys", "dumpstack.log.tmp" };
    static readonly string[] SystemOrdner = { "System Volume Information", "$Recycle.Bin", "$WINDOWS.~BT", "$WinREAgent", "Config.Msi" };

    /// <summary>Nur den Kopf einer Sicherung lesen, ohne die Dateiliste. Für die Liste der Sicherungen.</summary>
    public static JsonObject KopfLesen(string pfad) {
        using FileStream f = new(pfad, FileMode.Open, FileAccess.Read, FileShare.Read);
        byte[] kopf = new byte[8];
        f.ReadExactly(kopf);
        // A file that doesn't start with Magie is rejected before anything else is read.
        if (!kopf.AsSpan().SequenceEqual(Magie)) throw new Exception("Das ist keine Sicherung von TorviVel.");
        byte[] l = new byte[4];
        f.ReadExactly(l);
        int laenge = BinaryPrimitives.ReadInt32LittleEndian(l);
        // The header length must be between 1 byte and KleinGrenze.
        if (laenge <= 0 || laenge > KleinGrenze) throw new Exception("Der Kopf der Sicherung ist beschädigt.");
        byte[] js = new byte[laenge];
        f.ReadExactly(js);
        JsonObject j = JsonNode.Parse(js)!.AsObject();
        // "datei" and "groesse" are added only to the returned object, never to the file.
        j["datei"] = pfad;
        j["groesse"] = (long?)j["fernGroesse"] ?? f.Length; // bei einem Stummel die Größe der Sicherung auf dem Server
        return j;
    }

    /// <summary>Öffnet eine Sicherung. Mit Passwort zugleich für den Schlüssel.</summary>
    public static Datei Oeffnen(string pfad, string? passwort) {
        // The full path is the cache key, so relative and absolute spellings share one cache
        // entry.
        pfad = Path.GetFullPath(pfad);
        DateTime alter = File.GetLastWriteTimeUtc(pfad);
        // A cached result is reused only while the file's last write time is unchanged. An
        // encrypted backup additionally needs a password that derives the same key, so even a
        // cache hit pays for PBKDF2. With no password the cache is bypassed, and the code below
        // throws PasswortFehlt.
        lock (Zwischenspeicher)
            if (Zwischenspeicher.TryGetValue(pfad, out var vor) && vor.Stand == alter
                && (vor.Datei.Schluessel == null || passwort != null && Schluessel(passwort, vor.Datei.Kopf).AsSpan().SequenceEqual(vor.Datei.Schluessel)))
                return vor.Datei;
        Datei erg = new() { Pfad = pfad, Kopf = KopfLesen(pfad) };
        if (erg.Kopf["verschluesselt"]?.GetValue<bool>() == true) {
            if (string.IsNullOrEmpty(passwort)) throw new PasswortFehlt();
            erg.Schluessel = Schluessel(passwort, erg.Kopf);
            try { // Probewert prüfen, damit ein falsches Passwort gleich auffällt
                // The probe holds the nonce in bytes 0–11, the tag in 12–27 and the ciphertext
                // from 28 on, as Erstellen wrote it. A wrong key fails the tag check.
                using var aes = new AesGcm(erg.Schluessel, Vorlauf);
                byte[] pruef = Convert.FromBase64String((string?)erg.Kopf["pruef"] ?? "");
                aes.Decrypt(pruef.AsSpan(0, 12), pruef.AsSpan(28), pruef.AsSpan(12, Vorlauf), new byte[pruef.Length - 28]);
            } catch (CryptographicException) { throw new Exception("Das Passwort ist falsch."); }
        }
        // Wo das Inhaltsverzeichnis steht, steht am Ende
        {
        using FileStream f = new(pfad, FileMode.Open, FileAccess.Read, FileShare.Read);
        // Minimum: magic (8) + header length (4) + trailer (24).
        if (f.Length < 8 + 4 + 24) throw new Exception("Die Sicherung ist unvollständig. Vermutlich wurde sie abgebrochen.");
        f.Seek(-24, SeekOrigin.End);
        byte[] s = new byte[24];
        f.ReadExactly(s);
        if (!s.AsSpan(Vorlauf).SequenceEqual(Schluss)) throw new Exception("Die Sicherung ist unvollständig. Vermutlich wurde sie abgebrochen.");
        // The trailer starts with the index block's position; the data blocks lie between the end
        // of the header and that position.
        long vers = BinaryPrimitives.ReadInt64LittleEndian(s);
        f.Seek(vers, SeekOrigin.Begin);
        erg.DatenEnde = vers;
        // 12 is the magic plus the length field. Kopflaenge moves the stream, so the seek to the
        // index must be repeated.
        erg.DatenAnfang = 12 + BinaryPrimitives.ReadInt32LittleEndian(Kopflaenge(f));

        byte[] roh;
        f.Seek(vers, SeekOrigin.Begin);
        // Index limits apply here, and the key is required if the index is encrypted.
        roh = BlockLesen(new BufferedStream(f, Blockgroesse), erg.Schluessel, true);
        VerzeichnisLesen(roh, erg);
        }
        // Stores the write time read before opening, so a file changed meanwhile is loaded again
        // on the next call.
        lock (Zwischenspeicher) Zwischenspeicher[pfad] = (alter, erg);
        return erg;
    }

    /// <summary>
    /// Reads the 4-byte header length at offset 8 and leaves the stream just after it.
    /// </summary>
    static byte[] Kopflaenge(FileStream f) {
        f.Seek(8, SeekOrigin.Begin);
        byte[] lb = new byte[4];
        f.ReadExactly(lb);
        return lb;
    }

    static void VerzeichnisLesen(byte[] roh, Datei erg) {
        // Streams through the index instead of building a DOM. The top-level "ordner" holds a
        // string array and "dateien" an array of objects with one-letter keys; unknown keys and
        // their values are skipped.
        Utf8JsonReader v = new(roh, new JsonReaderOptions { MaxDepth = Vorlauf });
        if (!v.Read() || v.TokenType != JsonTokenType.StartObject) throw new Exception("Das Inhaltsverzeichnis der Sicherung ist beschädigt.");
        while (v.Read() && v.TokenType == JsonTokenType.PropertyName) {
            string art = v.GetString()!;
            v.Read();
            if (art == "ordner" && v.TokenType == JsonTokenType.StartArray)
                while (v.Read() && v.TokenType != JsonTokenType.EndArray) erg.Ordner.Add(v.GetString() ?? "");
            else if (art == "dateien" && v.TokenType == JsonTokenType.StartArray) {
                // Presizes the list from the index size to limit regrowth on large indexes.
                erg.Dateien.Capacity = Math.Max(erg.Dateien.Capacity, roh.Length / 220);
                while (v.Read() && v.TokenType == JsonTokenType.StartObject) {
                    Eintrag e = new();
                    while (v.Read() && v.TokenType == JsonTokenType.PropertyName) {
                        // Single-byte keys are dispatched by their byte; any longer key maps to 0
                        // and is skipped.
                        byte kz = v.ValueSpan.Length == 1 ? v.ValueSpan[0] : (byte)0;
                        v.Read();
                        switch (kz) {
                            case (byte)'p': e.P = v.GetString() ?? ""; break;
                            case (byte)'g': e.G = v.GetUInt64(); break;
                            case (byte)'z': e.Z = v.GetInt64(); break;
                            case (byte)'a': e.A = v.GetInt32(); break;
                            case (byte)'h': e.H = v.GetString() ?? ""; break;
                            case (byte)'r': e.R = v.GetString() ?? ""; break;
                            case (byte)'t':
                                // "t" holds [position, length] pairs. Each pass reads the
                                // position, the length and the closing bracket, and the loop ends
                                // at the outer array's end.
                                while (v.Read() && v.TokenType == JsonTokenType.StartArray) {
                                    v.Read(); long lage = v.GetInt64();
                                    v.Read(); int l = v.GetInt32();
                                    v.Read();
                                    e.Teile.Add((lage, l));
                                }
                                break;
                            default: v.Skip(); break;
                        }
                    }
                    erg.Dateien.Add(e);
                }
            } else v.Skip();
        }
        // The sum of the original sizes of all entries, including references to earlier backups.
        foreach (Eintrag e in erg.Dateien) erg.Bytes += e.G;
    }

    /// <summary>
    /// PBKDF2-SHA256 yielding a 32-byte AES key from the header's salt and rounds. It must derive
    /// exactly what Erstellen derived, or the probe check fails.
    /// </summary>
    static byte[] Schluessel(string passwort, JsonObject kopf)
        => Rfc2898DeriveBytes.Pbkdf2(Encoding.UTF8.GetBytes(passwort), Convert.FromBase64String((string?)kopf["salz"] ?? ""),
            (int?)kopf["runden"] ?? Runden, HashAlgorithmName.SHA256, 32);

    /// <summary>Liest einen Block an der aktuellen Stelle. Gibt den geöffneten Inhalt zurück.</summary>
    static byte[] BlockLesen(Stream f, byte[]? schluessel, bool verzeichnis = false) {
        // The 9-byte block head at the stream's current position: flag byte, plain length, stored
        // length.
        byte[] m = new byte[9];
        f.ReadExactly(m);
        byte merker = m[0];
        int klar = BinaryPrimitives.ReadInt32LittleEndian(m.AsSpan(1));
        int len = BinaryPrimitives.ReadInt32LittleEndian(m.AsSpan(5));
        // Länge prüfen bevor Speicher reserviert wird
        if (klar < 0 || len < 0 || klar > (verzeichnis ? VerzeichnisGrenze : 8388608) || len > (verzeichnis ? VerzeichnisGrenze : 8388608 + 64) || (merker & ~3) != 0)
            throw new Exception("Ein Datenblock der Sicherung ist beschädigt.");
        byte[] be;
        // Bit 2: a 12-byte nonce and 16-byte tag come before the content. Without a key,
        // PasswortFehlt is thrown so the caller can ask for the password.
        if ((merker & 2) != 0) {
            if (schluessel == null) throw new PasswortFehlt();
            byte[] iv = new byte[12], tag = new byte[Vorlauf];
            f.ReadExactly(iv);
            f.ReadExactly(tag);
            byte[] roh = new byte[len];
            f.ReadExactly(roh);
            be = new byte[len];
            using var aes = new AesGcm(schluessel, Vorlauf);
            try { aes.Decrypt(iv, roh, tag, be); }
            catch (CryptographicException) { throw new Exception("Ein Datenblock der Sicherung ist beschädigt oder wurde verändert."); }
        } else {
            be = new byte[len];
            f.ReadExactly(be);
        }
        // Bit 1: inflates exactly klar bytes. A stream that yields fewer throws
        // EndOfStreamException.
        if ((merker & 1) != 0) {
            byte[] roh = new byte[klar];
            using DeflateStream dz = new(new MemoryStream(be), CompressionMode.Decompress);
            dz.ReadExactly(roh);
            return roh;
        }
        return be;
    }

    /// <summary>
    /// Legt eine Sicherung nach dem Auftrag an. Viele Fäden lesen kleine Dateien, wenige die großen, einer schreibt.
    /// </summary>
    public static JsonObject Erstellen(JsonObject auftrag, Melder melden, CancellationToken abbruch) {
        // The file name is cleaned, but the header keeps the name as given.
        string name = Sauber((string?)auftrag["name"] ?? "Sicherung");
        string ziel = (string?)auftrag["ziel"] ?? throw new Exception("Es ist kein Ziel für die Sicherung angegeben.");
        string art = (string?)auftrag["art"] ?? "ordner";
        string typ = (string?)auftrag["typ"] ?? "voll";
        string? passwort = (string?)auftrag["passwort"];
        bool komprimieren = (bool?)auftrag["komprimieren"] ?? true;
        // The job id groups the backups of one job. Bases, chains, cleanup and the local folder
        // for a remote target are all selected by it.
        string aid = (string?)auftrag["id"] ?? Guid.NewGuid().ToString("N");

        List<string> quellen = (auftrag["quellen"] as JsonArray)?.Select(x => (string?)x ?? "").Where(x => x != "").ToList() ?? [];
        // A system backup ignores the chosen sources and takes the root of the drive holding the
        // system directory.
        if (art == "system")
            quellen = [Path.GetPathRoot(Environment.SystemDirectory)!];
        if (quellen.Count == 0) throw new Exception("Es ist nichts zum Sichern ausgewählt.");
        List<string> ausschluss = (auftrag["ausschluss"] as JsonArray)?.Select(x => ((string?)x ?? "").Trim()).Where(x => x != "").ToList() ?? [];

        melden("vorbereiten", "", 0, 0);

        ThreadPool.GetMinThreads(out int minWorker, out int minIo);
        // Raises the pool minimum to 256 so that the pool work this run queues, such as shadow
        // copy creation and opening large files, gets threads without the pool's gradual ramp-up.
        if (minWorker < 256) ThreadPool.SetMinThreads(256, minIo);

        JsonObject? fernInfo = auftrag["fern"] as JsonObject;
        if (fernInfo != null) melden("verbinden", (string?)fernInfo["server"] ?? (string?)fernInfo["adresse"] ?? "", 0, 0);
        Fern? fern = auftrag["fern"] is JsonObject fa ? Fern.Verbinden((JsonObject)fa.DeepClone()) : null;
        try {
            melden("vorbereiten", ziel, 0, 0);
            if (fern != null) {
                // Der örtliche Ordner für den Server gehört diesem Auftrag. Was dort liegt und auf dem Server fehlt,
                // stammt aus einer Sicherung, die nie fertig wurde.
                ziel = FernOrdner(aid);
                Directory.CreateDirectory(ziel);
                HashSet<string> vorhanden = fern.Liste().Select(x => x.Item1).ToHashSet(StringComparer.OrdinalIgnoreCase);
                foreach (string d in Directory.EnumerateFiles(ziel, "*" + Endung)) {
                    if (!vorhanden.Contains(Path.GetFileName(d))) try { File.Delete(d); } catch { }
                }
                foreach (string d in Directory.EnumerateFiles(ziel, "*.teil")) try { File.Delete(d); } catch { }
            }
            Directory.CreateDirectory(ziel);
            // Reste abgebrochener Sicherungen weg
            try { foreach (string d in Directory.EnumerateFiles(ziel, "*" + Endung + ".teil")) try { File.Delete(d); } catch { } } catch { }

            // Basis für die Unterschied-Sicherung
            Datei? basis = null;
            // Earlier backups of the same job, oldest first; "erstellt" uses the
            // yyyy-MM-ddTHH:mm:ss form, so ordering by string is chronological.
            List<JsonObject> bisherige = Liste(ziel).Where(k => (string?)k["auftrag"] == aid).OrderBy(k => (string?)k["erstellt"]).ToList();
            if (typ != "voll" && bisherige.Count > 0) {
                // With full F followed by incrementals I1 and I2, an incremental run builds on I2
                // and a differential run on F.
                JsonObject? vor = typ == "differentiell" ? bisherige.LastOrDefault(k => (string?)k["typ"] == "voll") : bisherige.Last();
                if (vor != null) { try { basis = Oeffnen((string)vor["datei"]!, passwort); } catch { /* dann volle Sicherung */ } }
            }
            // With no usable base (first run, no full backup for a differential, or a base that
            // failed to open), the run becomes full, and the header and file name say so.
            if (basis == null) typ = "voll";

            string id = Guid.NewGuid().ToString("N");
            DateTime jetzt = DateTime.Now;
            // The name holds the cleaned name, local time to the minute and the type. A collision
            // in the same folder and minute replaces the type with a counter starting at 2.
            string dateiname = Path.Combine(ziel, $"{name} {jetzt:yyyy-MM-dd HHmm} {(typ == "voll" ? "Voll" : typ == "inkrementell" ? "Inkrementell" : "Differentiell")}{Endung}");
            for (int anz = 2; File.Exists(dateiname); anz++)
                dateiname = Path.Combine(ziel, $"{name} {jetzt:yyyy-MM-dd HHmm} {anz}{Endung}");
            // Everything is written to the .teil file, which is renamed only when complete.
            string teil = dateiname + ".teil";
            byte[]? schluessel = null;
            JsonObject kopf = new() {
                ["format"] = 1, ["programm"] = "TorviVel " + Programm.Version, ["id"] = id, ["auftrag"] = aid, ["name"] = (string?)auftrag["name"] ?? name,
                ["erstellt"] = jetzt.ToString("yyyy-MM-ddTHH:mm:ss"), ["typ"] = typ, ["art"] = art,
                ["quellen"] = new JsonArray(quellen.Select(q => (JsonNode)q).ToArray()),
                ["rechner"] = Environment.MachineName, ["komprimiert"] = komprimieren, ["verschluesselt"] = !string.IsNullOrEmpty(passwort)
            };
            if (basis != null) { kopf["basis"] = basis.Id; kopf["basisDatei"] = Path.GetFileName(basis.Pfad); }
            JsonArray kette = new JsonArray();
            // The chain is the base's chain plus the base id, without duplicates. It lists every
            // earlier backup this one may depend on, and FernHolen downloads exactly these.
            if (basis != null) foreach (JsonNode? k in basis.Kopf["kette"]?.AsArray() ?? new JsonArray()) kette.Add((string?)k);
            if (basis != null && !kette.Any(k => (string?)k == basis.Id)) kette.Add(basis.Id);
            kopf["kette"] = kette;
            if (!string.IsNullOrEmpty(passwort)) {
                // A new random salt for every backup. The probe encrypts 16 zero bytes under a
                // random nonce and is stored as nonce, tag and ciphertext, which Oeffnen splits at
                // 12 and 28.
                byte[] salz = RandomNumberGenerator.GetBytes(Vorlauf);
                kopf["salz"] = Convert.ToBase64String(salz);
                kopf["runden"] = Runden;
                schluessel = Rfc2898DeriveBytes.Pbkdf2(Encoding.UTF8.GetBytes(passwort), salz, Runden, HashAlgorithmName.SHA256, 32);
                byte[] iv = RandomNumberGenerator.GetBytes(12), tag = new byte[Vorlauf], probe = new byte[Vorlauf];
                using var aes = new AesGcm(schluessel, Vorlauf); aes.Encrypt(iv, new byte[Vorlauf], probe, tag); // Probewert für die Passwortprüfung
                kopf["pruef"] = Convert.ToBase64String(iv.Concat(tag).Concat(probe).ToArray());
            }
            // Schattenkopien und Verweise bleiben bis zum letzten Lesen bestehen.
            List<string> schatten = [], links = [];
            var weg = new List<(string Quelle, string Lese, string Name)>();
            List<string> fehler = [];
            try {
                foreach (string q in quellen) {
                    string quelle = Path.GetFullPath(q);
                    string wurzel = Path.GetPathRoot(quelle) ?? "";
                    string lesePfad = quelle;
                    // Schattenkopie bei Systemsicherung immer, bei Ordnern nur wenn angehakt: Dateien in Benutzung fehlen sonst
                    if (art != "ordner" || (bool?)auftrag["schatten"] == true) {
                        try {
                            melden("schatten", wurzel, 0, 0);
                            DateTime z = DateTime.UtcNow;
                            // Runs on the pool so this thread can poll once a second, report the
                            // elapsed seconds and react to cancellation.
                            Task<(string Kennung, string Geraet)> hol = Task.Run(() => SchattenAnlegen(wurzel));
                            while (!hol.Wait(1000)) {
                                if (abbruch.IsCancellationRequested) {
                                    // The creation keeps running after cancellation and never
                                    // reaches schatten, so the continuation deletes the shadow
                                    // copy if it still succeeds.
                                    hol.ContinueWith(x => { if (x.Status == TaskStatus.RanToCompletion) SchattenLoeschen(x.Result.Kennung); });
                                    abbruch.ThrowIfCancellationRequested();
                                }
                                long lange = (long)(DateTime.UtcNow - z).TotalSeconds;
                                melden("schatten", wurzel, lange, 0);
                                if (lange >= 180) {
                                    hol.ContinueWith(x => { if (x.Status == TaskStatus.RanToCompletion) SchattenLoeschen(x.Result.Kennung); });
                                    throw new TimeoutException("Windows hat nach 3 Minuten keine Schattenkopie geliefert.");
                                }
                            }
                            (string kennung, string geraet) = hol.GetAwaiter().GetResult();
                            schatten.Add(kennung);
                            // Über einen Verzeichnisverweis lesen, sonst direkt über den Gerätepfad
                            string lese = geraet.TrimEnd('\\');
                            try {
                                string verweis = Path.Combine(Path.GetTempPath(), "TorviVel Schatten", Guid.NewGuid().ToString("N"));
                                Directory.CreateDirectory(Path.GetDirectoryName(verweis)!);
                                Directory.CreateSymbolicLink(verweis, lese + "\\");
                                links.Add(verweis);
                                lese = verweis;
                            } catch { }
                            // Swaps the drive root for the shadow root: the source C:\Users\a with
                            // root C:\ becomes lese + "\Users\a".
                            lesePfad = lese + @"\" + quelle[wurzel.Length..];
                        } catch (Exception ex) {
                            // Folder backups read the live files silently when no shadow copy is
                            // possible; only system and drive backups record it.
                            if (art != "ordner") fehler.Add("Schattenkopie für " + wurzel + " nicht möglich, Dateien in Benutzung fehlen: " + ex.Message);
                        }
                    }
                    string? kurz = Path.GetFileName(quelle.TrimEnd('\\'));
                    // The root name inside the backup is the folder's last name for folder backups
                    // and the drive letter otherwise. Duplicates become "Name (2)", "Name (3)",
                    // and Wiederherstellen rebuilds the same names in the same order.
                    string grund = art == "ordner" && !string.IsNullOrEmpty(kurz) ? kurz : quelle[..1];
                    string eindeutig = grund;
                    for (int zahl = 2; weg.Any(w => w.Name.Equals(eindeutig, StringComparison.OrdinalIgnoreCase)); zahl++)
                        eindeutig = grund + " (" + zahl + ")";
                    weg.Add((quelle, lesePfad, eindeutig));
                }

                melden("zaehlen", "", 0, 0);
                Zaehler zaehler = new(melden);
                var liste = new List<(string Voll, string Zu, FileInfo)>();
                var ordnerListe = new List<string>();
                foreach ((string quelle, string lese, string ordnerName) in weg) {
                    ordnerListe.Add(ordnerName);
                    string zu = lese;
                    // Tries to list the shadow path once and falls back to the live source if that
                    // fails.
                    if (zu != quelle) {
                        try { new DirectoryInfo(zu).GetFileSystemInfos(); }
                        catch (Exception ex) { fehler.Add("Schattenkopie für " + quelle + " nicht lesbar, es wird direkt gesichert: " + ex.Message); zu = quelle; }
                    }
                    // For system and drive backups the partition flag is set, so system files and
                    // folders in the root are left out.
                    Sammeln(new DirectoryInfo(zu), ordnerName, art != "ordner", ausschluss, liste, ordnerListe, fehler, abbruch, zaehler);
                }
                zaehler.Ende();
                // The progress total is taken from the listed sizes; files that grow or shrink
                // later don't change it.
                long gesamt = liste.Sum(x => x.Item3.Length);

                // Unveränderte Dateien verweisen auf die Basis
                Dictionary<string, Eintrag> basisDateien = basis?.Dateien
                    .ToDictionary(e => e.P, StringComparer.OrdinalIgnoreCase) ?? new();
                int anzahl = 0;
                long erledigt = 0;
                // The header is serialized once; its byte length becomes the prefix after the
                // magic.
                byte[] kopfBytes = Encoding.UTF8.GetBytes(kopf.ToJsonString());

                // The header goes in first, so the data blocks start at 12 plus the header length,
                // the same DatenAnfang that Oeffnen computes.
                using (Ablage ablage = new(teil)) {
                    ablage.Anhaengen(Magie);
                    byte[] lb = new byte[4];
                    BinaryPrimitives.WriteInt32LittleEndian(lb, kopfBytes.Length);
                    ablage.Anhaengen(lb);
                    ablage.Anhaengen(kopfBytes);
                    // With 8 cores: 4 large-file and 24 small-file readers; with 16 cores: 6 and
                    // 48.
                    int kerne = Math.Clamp(Environment.ProcessorCount, 2, 32);
                    int grossLeser = Math.Clamp(kerne / 2, 3, 6);
                    int kleinLeser = Math.Clamp(kerne * 3, 24, 64);
                    // Set only by the writer thread; the producer rethrows it through Nachsehen.
                    Exception? schreibFehler = null;
                    using CancellationTokenSource stopp = CancellationTokenSource.CreateLinkedTokenSource(abbruch);
                    using BlockingCollection<(byte[] Satz, Eintrag Eintrag)> schlange = new(64);
                    using BlockingCollection<(int Nr, Eintrag Eintrag, string Pfad, int Laenge, bool Packen)> kleinQ = new(4096);
                    using BlockingCollection<(int Nr, Eintrag Eintrag, Task<FileStream> Datei, long Laenge, bool Packen)> grossQ = new(Vorlauf);
                    // Completed entries with their list index. Threads finish in any order, so the
                    // list is sorted by index later. Files that fail to read never get here and
                    // are missing from the backup.
                    List<(int Nr, Eintrag Eintrag)> fertigListe = [];
                    // Guards fehler and fertigListe, which reader threads and the producer add to.
                    object sperre = new();
                    string aktuell = "";
                    DateTime letzteMeldung = DateTime.MinValue;

                    void FehlerMerken(string text) { lock (sperre) fehler.Add(text); }
                    void Fertig(int nr, Eintrag en) { lock (sperre) fertigListe.Add((nr, en)); }
                    // Blocks when the writer queue already holds 64 blocks, so readers cannot run
                    // more than that ahead of the disk. The stopp token releases them on
                    // cancellation or write failure.
                    void Einreihen(byte[] satz, Eintrag en) => schlange.Add((satz, en), stopp.Token);

                    // Each file's blocks are queued by a single reader thread in read order, so
                    // its Teile stay in file order even though blocks of different files
                    // interleave on disk. A write error is stored and cancels stopp, which stops
                    // the readers and the producer.
                    void SchreibenLaufen() {
                        try {
                            foreach ((byte[] satz, Eintrag en) in schlange.GetConsumingEnumerable(stopp.Token))
                                en.Teile.Add((ablage.Anhaengen(satz), satz.Length));
                        } catch (OperationCanceledException) {
                        } catch (Exception ex) {
                            schreibFehler = ex;
                            try { stopp.Cancel(); } catch { }
                        }
                    }

                    // On success, hash and actual length go into the entry; on failure, the file
                    // is recorded as an error and dropped. Progress adds the listed length either
                    // way.
                    void KleinLaufen() {
                        try {
                            foreach (var k in kleinQ.GetConsumingEnumerable(stopp.Token)) {
                                aktuell = k.Eintrag.P;
                                Stueck st = KleinLesen(k.Pfad, k.Laenge, schluessel, k.Packen);
                                if (st.Fehler != null) FehlerMerken(k.Eintrag.P + ": " + st.Fehler);
                                else {
                                    foreach (byte[] satz in st.Saetze!) Einreihen(satz, k.Eintrag);
                                    k.Eintrag.H = st.Hash!;
                                    k.Eintrag.G = (ulong)st.Laenge; // so lang wie gelesen, auch wenn die Datei seit dem Auflisten wuchs
                                    Fertig(k.Nr, k.Eintrag);
                                }
                                Interlocked.Add(ref erledigt, k.Laenge);
                            }
                        } catch (OperationCanceledException) { }
                    }

                    // One 4 MiB buffer per thread is reused for every chunk; Packen always copies
                    // into a new array, so the buffer can be refilled at once.
                    void GrossLaufen() {
                        byte[] puf = new byte[Blockgroesse];
                        try {
                            foreach (var g in grossQ.GetConsumingEnumerable(stopp.Token)) {
                                aktuell = g.Eintrag.P;
                                long gelesen = 0;
                                try {
                                    using FileStream fs = g.Datei.GetAwaiter().GetResult();
                                    using IncrementalHash h = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
                                    int n;
                                    // LesenVoll fills the whole chunk, so every block except a
                                    // file's last holds exactly 4 MiB.
                                    while ((n = LesenVoll(fs, puf, Blockgroesse)) > 0) {
                                        stopp.Token.ThrowIfCancellationRequested();
                                        h.AppendData(puf, 0, n);
                                        Einreihen(Packen(puf.AsSpan(0, n), schluessel, g.Packen), g.Eintrag);
                                        gelesen += n;
                                        Interlocked.Add(ref erledigt, n);
                                    }
                                    g.Eintrag.H = Convert.ToHexString(h.GetHashAndReset());
                                    g.Eintrag.G = (ulong)gelesen;
                                    Fertig(g.Nr, g.Eintrag);
                                } catch (OperationCanceledException) {
                                    // Cancellation ends the thread through the outer catch; any
                                    // other error only skips this file.
                                    throw;
                                } catch (Exception ex) {
                                    FehlerMerken(g.Eintrag.P + ": " + ex.Message);
                                }
                                // Tops up progress after a failure or a file that shrank: a file
                                // listed at 100 MiB that fails after 40 MiB adds the missing 60
                                // MiB.
                                if (gelesen < g.Laenge) Interlocked.Add(ref erledigt, g.Laenge - gelesen);
                            }
                        } catch (OperationCanceledException) { }
                    }

                    // Reports at most every 200 ms unless immer is set; erledigt is read
                    // atomically because reader threads add to it.
                    void Melden(bool immer = false) {
                        DateTime nun = DateTime.UtcNow;
                        if (!immer && (nun - letzteMeldung).TotalMilliseconds < 200) return;
                        letzteMeldung = nun;
                        melden("sichern", aktuell, Interlocked.Read(ref erledigt), gesamt);
                    }

                    // Rethrows the writer's exception with its original stack, then checks the
                    // caller's cancellation.
                    void Nachsehen() {
                        if (schreibFehler != null) ExceptionDispatchInfo.Capture(schreibFehler).Throw();
                        abbruch.ThrowIfCancellationRequested();
                    }

                    // Background threads, so they cannot keep the process alive.
                    Thread schreiber = new(SchreibenLaufen) { IsBackground = true, Name = "LANVEDOR Backup Schreiben" };
                    schreiber.Start();
                    List<Thread> leser = [];
                    for (int t = 0; t < kleinLeser; t++) {
                        Thread th = new(KleinLaufen) { IsBackground = true, Name = "LANVEDOR Backup klein" };
                        th.Start();
                        leser.Add(th);
                    }
                    for (int t = 0; t < grossLeser; t++) {
                        Thread th = new(GrossLaufen) { IsBackground = true, Name = "LANVEDOR Backup gross" };
                        th.Start();
                        leser.Add(th);
                    }
                    bool geschafft = false;
                    try {
                        for (int i = 0; i < liste.Count; i++) {
                            Nachsehen();
                            (string voll, string zu, FileInfo info) = liste[i];
                            Eintrag e = new() { P = zu, G = (ulong)info.Length, Z = info.LastWriteTimeUtc.Ticks, A = (int)info.Attributes };
                            // A file is unchanged when size and last-write ticks match the base
                            // entry with the same path, and then no data is read. R names the
                            // backup that really holds the data: if F stores x and I1 refers to F,
                            // then I2 copies I1's R, F's id, so a reference never needs more than
                            // one hop.
                            if (basisDateien.TryGetValue(zu, out Eintrag? alt) && alt.G == e.G && alt.Z == e.Z) {
                                e.R = alt.R != "" ? alt.R : basis!.Id;
                                e.H = alt.H;
                                Fertig(i, e);
                                Interlocked.Add(ref erledigt, info.Length);
                                aktuell = zu;
                                Melden();
                            } else {
                                // Known compressed formats are stored without a deflate attempt.
                                bool packen = komprimieren && !SchonGepackt(zu);
                                if (info.Length <= KleinGrenze) {
                                    // TryAdd with a 200 ms timeout instead of a blocking Add, so
                                    // while the queue is full the producer still sees writer
                                    // errors and keeps reporting progress.
                                    while (!kleinQ.TryAdd((i, e, voll, (int)info.Length, packen), 200, abbruch)) { Nachsehen(); Melden(); }
                                } else {
                                    // Opening starts on the pool before the entry is queued, so
                                    // open time overlaps with reading other files.
                                    Task<FileStream> oeffnen = Task.Run(() => QuelleOeffnen(voll));
                                    try {
                                        while (!grossQ.TryAdd((i, e, oeffnen, info.Length, packen), 200, abbruch)) { Nachsehen(); Melden(); }
                                    } catch {
                                        // When queuing fails, the stream being opened has no owner
                                        // and is disposed once its task completes.
                                        oeffnen.ContinueWith(x => { if (x.Status == TaskStatus.RanToCompletion) x.Result.Dispose(); });
                                        throw;
                                    }
                                }
                                Melden();
                            }
                        }
                        // Readers are finished first and the writer queue is closed only
                        // afterwards. Closing it earlier would make a reader's Add throw
                        // InvalidOperationException for blocks still on their way.
                        kleinQ.CompleteAdding();
                        grossQ.CompleteAdding();
                        while (leser.Any(t => t.IsAlive)) {
                            Nachsehen();
                            Melden();
                            // Joins with a timeout so errors are noticed and progress is reported
                            // while waiting.
                            leser.FirstOrDefault(t => t.IsAlive)?.Join(200);
                        }
                        schlange.CompleteAdding();
                        while (!schreiber.Join(200)) { Nachsehen(); Melden(); }
                        // A write error from the writer's last blocks is seen only after it has
                        // ended.
                        Nachsehen();
                        geschafft = true;
                        Melden(true);
                    } finally {
                        // After a failure or cancellation, every thread is stopped and joined
                        // before Ablage is disposed. Streams of large files still queued are
                        // closed.
                        if (!geschafft) {
                            try { stopp.Cancel(); } catch { }
                            foreach (Thread t in leser) t.Join();
                            schreiber.Join();
                            while (grossQ.TryTake(out var offen))
                                offen.Datei.ContinueWith(x => { if (x.Status == TaskStatus.RanToCompletion) x.Result.Dispose(); });
                        }
                    }

                    // The index lists files in the order they were collected.
                    List<Eintrag> eintraege = fertigListe.OrderBy(x => x.Nr).Select(x => x.Eintrag).ToList();
                    anzahl = eintraege.Count;
                    ArrayBufferWriter<byte> puffer = new(KleinGrenze);
                    using (Utf8JsonWriter w = new(puffer)) {
                        w.WriteStartObject();
                        w.WriteStartArray("ordner");
                        foreach (string o in ordnerListe) w.WriteStringValue(o);
                        w.WriteEndArray();
                        w.WriteStartArray("dateien");
                        foreach (Eintrag en in eintraege) {
                            w.WriteStartObject();
                            w.WriteString("p", en.P);
                            w.WriteNumber("g", en.G);
                            w.WriteNumber("z", en.Z);
                            w.WriteNumber("a", en.A);
                            w.WriteString("h", en.H);
                            // A reference entry carries "r" and no "t". An entry with data carries
                            // "t", which is empty for an empty file.
                            if (en.R != "") w.WriteString("r", en.R);
                            else {
                                w.WriteStartArray("t");
                                foreach ((long tl, int tn) in en.Teile) {
                                    w.WriteStartArray();
                                    w.WriteNumberValue(tl);
                                    w.WriteNumberValue(tn);
                                    w.WriteEndArray();
                                }
                                w.WriteEndArray();
                            }
                            w.WriteEndObject();
                        }
                        w.WriteEndArray();
                        w.WriteEndObject();
                    }
                    // The index is packed like a data block, with the same key and compression
                    // setting.
                    byte[] verzeichnis = Packen(puffer.WrittenSpan, schluessel, komprimieren);
                    long verzLage = ablage.Anhaengen(verzeichnis);
                    // Trailer: index position, packed index length, then Schluss at offset 16.
                    byte[] ende = new byte[24];
                    BinaryPrimitives.WriteInt64LittleEndian(ende, verzLage);
                    BinaryPrimitives.WriteInt64LittleEndian(ende.AsSpan(8), verzeichnis.Length);
                    Schluss.CopyTo(ende, Vorlauf);
                    ablage.Anhaengen(ende);
                    // Writes the rest, trims the preallocated space and flushes to disk before the
                    // using block closes the handle.
                    ablage.Abschliessen();
                }
                // Renamed only after the handle is closed, so a file under the final name has
                // passed Abschliessen.
                File.Move(teil, dateiname);

                // Hochladen und Aufräumen
                long groesse = new FileInfo(dateiname).Length;
                string ergebnisDatei = dateiname;
                if (fern != null) {
                    try {
                        void Hoch(long n) => melden("hochladen", Path.GetFileName(dateiname), n, groesse);
                        fern.Hochladen(dateiname, Path.GetFileName(dateiname), Hoch, abbruch);
                    } catch {
                        try { File.Delete(dateiname); } catch { }
                        throw;
                    }
                    // Örtlich bleibt ein Stummel mit Kopf und Inhaltsverzeichnis, das Durchsuchen braucht ihn.
                    Stummel(dateiname, groesse);
                    ergebnisDatei = Fern.Text((JsonObject)auftrag["fern"]!).TrimEnd('/') + "/" + Path.GetFileName(dateiname);
                }
                // Cleanup runs in the local folder; for a remote target the deleted names are also
                // removed on the server, and errors there are ignored.
                List<string> geloescht = Aufraeumen(ziel, aid, (int?)auftrag["behalten"] ?? 0);
                if (fern != null)
                    foreach (string d in geloescht) try { fern.Loeschen(d); } catch { }
                return new JsonObject {
                    ["datei"] = ergebnisDatei, ["dateien"] = anzahl, ["bytes"] = gesamt, ["groesse"] = groesse, ["fern"] = fern != null,
                    ["typ"] = typ, ["fehler"] = new JsonArray(fehler.Take(200).Select(f => (JsonNode)f).ToArray()),
                    ["fehlerAnzahl"] = fehler.Count, ["geloescht"] = new JsonArray(geloescht.Select(f => (JsonNode)f).ToArray()),
                };
            } catch {
                // Any failure removes the partial .teil file.
                try { File.Delete(teil); } catch { }
                throw;
            } finally {
                // Links are removed before the shadow copies they point into.
                foreach (string v in links) LinkLoeschen(v);
                foreach (string s in schatten) SchattenLoeschen(s);
            }
        } finally {
            fern?.Dispose();
        }
    }

    static void LinkLoeschen(string l) {
        // Deletes only while the path is still a reparse point; deleting a directory link removes
        // the link and leaves its target.
        try { DirectoryInfo d = new(l); if (d.Exists && (d.Attributes & FileAttributes.ReparsePoint) != 0) d.Delete(); } catch { }
    }

    static byte[] Packen(ReadOnlySpan<byte> klar, byte[]? schluessel, bool komprimieren)
        => Schreiber.Packen(klar, schluessel, komprimieren);

    /// <summary>
    /// Decided by extension only; the content is not checked.
    /// </summary>
    static bool SchonGepackt(string pfad) => Gepackt.Contains(Path.GetExtension(pfad));

    /// <summary>
    /// Liest eine kleine Datei ganz und rechnet die Prüfsumme nebenbei.
    /// Der erste Puffer ist ein Byte größer als die Datei, so fällt eine gewachsene Datei auf und wird in großen Blöcken weitergelesen.
    /// </summary>
    static Stueck KleinLesen(string pfad, int laenge, byte[]? schluessel, bool packen) {
        // The sharing flags let files that other programs hold open for writing or deleting still
        // be read. Buffer size 1 turns off FileStream's own buffer, since every read goes straight
        // into puf.
        try {
            using FileStream f = new(pfad, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete, 1, FileOptions.SequentialScan);
            using IncrementalHash h = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            List<byte[]> saetze = new(1);
            // A 1000-byte file gets a 1001-byte buffer. If it is unchanged, the first read returns
            // 1000 < 1001 and the loop stops after one block. If it has grown to 1500 bytes, the
            // first read fills all 1001 bytes, the next uses a 4 MiB buffer and gets 499, giving
            // two blocks. An empty file makes no block and keeps the hash of empty input.
            byte[] puf = new byte[Math.Min(Blockgroesse, laenge + 1)];
            int n;
            long gelesen = 0;
            while ((n = LesenVoll(f, puf)) > 0) {
                h.AppendData(puf, 0, n);
                gelesen += n;
                saetze.Add(Packen(puf.AsSpan(0, n), schluessel, packen));
                // A short read means the end of the file.
                if (n < puf.Length) break; // Dateiende
                if (puf.Length < Blockgroesse) puf = new byte[Blockgroesse];
            }
            return new Stueck(saetze, Convert.ToHexString(h.GetHashAndReset()), null, gelesen);
        }
        catch (Exception ex) { return new Stueck(null, null, ex.Message); }
    }

    static FileStream QuelleOeffnen(string pfad)
        => new FileStream(pfad, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete, 1, FileOptions.SequentialScan);

    /// <summary>
    /// Stream.Read may return fewer bytes than asked, so it reads until max bytes or the end. The
    /// result is 0 only at the end of the stream.
    /// </summary>
    static int LesenVoll(Stream s, byte[] p, int max) {
        int gelesen = 0;
        while (gelesen < max) {
            int n = s.Read(p, gelesen, max - gelesen);
            if (n == 0) break;
            gelesen += n;
        }
        return gelesen;
    }

    /// <summary>
    /// Same as the max variant, filling the whole buffer.
    /// </summary>
    static int LesenVoll(Stream s, byte[] p) {
        int gelesen = 0;
        while (gelesen < p.Length) {
            int n = s.Read(p, gelesen, p.Length - gelesen);
            if (n == 0) break;
            gelesen += n;
        }
        return gelesen;
    }

    static void Sammeln(DirectoryInfo d, string p, bool partition, List<string> ausschluss,
        List<(string Voll, string Zu, FileInfo)> liste, List<string> ordner, List<string> fehler, CancellationToken abbruch, Zaehler? zl = null) {
        // Depth-first. p is the path inside the backup, starting with the root name; every
        // directory taken goes into ordner before its contents are walked.
        abbruch.ThrowIfCancellationRequested();
        zl?.Ordner(p);
        FileSystemInfo[] inhalt;
        // An unreadable directory is recorded and its subtree skipped; the walk goes on.
        try { inhalt = d.GetFileSystemInfos(); } catch (Exception ex) { fehler.Add($"{p}: {ex.Message}"); return; }
        foreach (FileSystemInfo f in inhalt) {
            string weg = $@"{p}\{f.Name}";
            if (Ausgeschlossen(f.Name, weg, ausschluss)) continue;
            if (f is DirectoryInfo k) {
                if ((k.Attributes & FileAttributes.ReparsePoint) != 0) continue; // OneDrive, Knotenpunkte
                // A p without a backslash means this is the listing directly below the root.
                if (partition && p.IndexOf('\\') < 0 && SystemOrdner.Contains(k.Name, StringComparer.OrdinalIgnoreCase)) continue;
                ordner.Add(weg);
                Sammeln(k, weg, partition, ausschluss, liste, ordner, fehler, abbruch, zl);
            } else if (f is FileInfo fi) {
                if (partition && p.IndexOf('\\') < 0 && SystemDateien.Contains(fi.Name, StringComparer.OrdinalIgnoreCase)) continue;
                // Keeps the path to read from, the path inside the backup and the FileInfo whose
                // size and write time make the entry.
                liste.Add((fi.FullName, weg, fi));
                zl?.Datei(fi.Length);
            }
        }
    }

    static bool Ausgeschlossen(string name, string pfad, List<string> muster) {
        foreach (string m in muster) {
            // Mit \ nennt ein Muster ganze Ordner: "\Cache\" trifft den Ordner Cache, nicht "MeinCache.txt".
            if (m.Contains('\\')) { if ((@"\" + pfad + @"\").Contains(@"\" + m.Trim('\\') + @"\", StringComparison.OrdinalIgnoreCase)) return true; continue; }
            // Other patterns are matched against the name alone, with * and ? wildcards, ignoring
            // case.
            if (System.IO.Enumeration.FileSystemName.MatchesSimpleExpression(m, name, true)) return true;
        }
        return false;
    }

    /// <summary>
    /// "  Meine: Daten.. " loses ':', surrounding spaces and trailing dots, giving "Meine Daten".
    /// An empty result becomes "Sicherung", and longer names are cut to 60 characters.
    /// </summary>
    static string Sauber(string s) {
        string erg = new(s.Where(c => !Path.GetInvalidFileNameChars().Contains(c)).ToArray());
        erg = erg.Trim().TrimEnd('.');
        return erg.Length == 0 ? "Sicherung" : erg.Length > 60 ? erg[..60] : erg;
    }

    /// <summary>Legt eine Schattenkopie an. Gibt ihre Kennung und den Gerätepfad zurück.</summary>
    static (string Kennung, string Geraet) SchattenAnlegen(string laufwerk) {
        using ManagementClass klasse = new(@"root\cimv2", "Win32_ShadowCopy", null);
        using ManagementBaseObject parameter = klasse.GetMethodParameters("Create");
        // Win32_ShadowCopy.Create expects the volume with a trailing backslash.
        parameter["Volume"] = laufwerk.EndsWith('\\') ? laufwerk : laufwerk + @"\";
        parameter["Context"] = "ClientAccessible";
        using ManagementBaseObject antwort = klasse.InvokeMethod("Create", parameter, null);
        // A nonzero ReturnValue is passed on as the Windows code in the exception message.
        uint code = Convert.ToUInt32(antwort["ReturnValue"]);
        if (code != 0) throw new Exception("Windows-Code " + code);
        // The id is embedded in the WQL query with any single quotes removed.
        string kennung = (string)antwort["ShadowID"];
        using ManagementObjectSearcher suche = new(@"root\cimv2", "SELECT DeviceObject FROM Win32_ShadowCopy WHERE ID='"
            + kennung.Replace("'", "") + "'");
        foreach (ManagementObject o in suche.Get()) using (o) return (kennung, (string)o["DeviceObject"]);
        throw new Exception("Die Schattenkopie wurde nicht gefunden.");
    }

    /// <summary>
    /// Errors are ignored; this runs in cleanup paths and continuations.
    /// </summary>
    static void SchattenLoeschen(string id) {
        try {
            using ManagementObjectSearcher s = new(@"root\cimv2", "SELECT * FROM Win32_ShadowCopy WHERE ID='"
                + id.Replace("'", "") + "'");
            foreach (ManagementObject o in s.Get()) using (o) o.Delete();
        } catch { }
    }

    /// <summary>Der örtliche Ordner für die Serversicherungen eines Auftrags.</summary>
    public static string FernOrdner(string auftrag)
        => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "TorviVel", "Server", new string(auftrag.Where(char.IsLetterOrDigit).ToArray()));

    /// <summary>
    /// Ersetzt die hochgeladene Sicherung am Ort durch einen Stummel: Kopf mit der Größe auf dem Server und das Inhaltsverzeichnis,
    /// ohne die Datenblöcke. Das reicht für die Liste und das Durchsuchen.
    /// </summary>
    static void Stummel(string pfad, long fernGroesse) {
        byte[] kopfbytes, hinten;
        using (FileStream f = File.OpenRead(pfad)) {
            // Reads the header and the packed index block of the complete file. The index bytes
            // are copied without unpacking, so they stay compressed or encrypted, and their block
            // positions refer to the server copy.
            f.Seek(8, SeekOrigin.Begin);
            byte[] l = new byte[4];
            f.ReadExactly(l);
            kopfbytes = new byte[BinaryPrimitives.ReadInt32LittleEndian(l)];
            f.ReadExactly(kopfbytes);
            f.Seek(-24, SeekOrigin.End);
            byte[] s = new byte[24];
            f.ReadExactly(s);
            long pos = BinaryPrimitives.ReadInt64LittleEndian(s), ln = BinaryPrimitives.ReadInt64LittleEndian(s.AsSpan(8));
            f.Seek(pos, SeekOrigin.Begin);
            hinten = new byte[ln];
            f.ReadExactly(hinten);
        }
        JsonObject kopf = JsonNode.Parse(kopfbytes)!.AsObject();
        kopf["fern"] = true;
        kopf["fernGroesse"] = fernGroesse;
        // The header grows by fern and fernGroesse, so the length prefix is rewritten.
        byte[] neuerKopf = Encoding.UTF8.GetBytes(kopf.ToJsonString());
        string stummelPfad = pfad + ".stummel";
        using (FileStream fn = File.Create(stummelPfad)) {
            fn.Write(Magie);
            byte[] lb = new byte[4];
            BinaryPrimitives.WriteInt32LittleEndian(lb, neuerKopf.Length);
            fn.Write(lb);
            fn.Write(neuerKopf);
            // The index now follows the header directly. With a 600-byte header it starts at 612,
            // and the trailer records that position.
            long anfang = fn.Position;
            fn.Write(hinten);
            byte[] ss = new byte[24];
            BinaryPrimitives.WriteInt64LittleEndian(ss, anfang);
            BinaryPrimitives.WriteInt64LittleEndian(ss.AsSpan(8), hinten.Length);
            Schluss.CopyTo(ss, Vorlauf);
            fn.Write(ss);
        }
        // Written under another name first and then swapped in, so the path always holds either
        // the full file or a complete stub.
        File.Move(stummelPfad, pfad, true);
    }

    /// <summary>
    /// Die Sicherungen eines Auftrags auf dem Server. Örtliche Stummel, deren Sicherung auf dem Server fehlt, werden gelöscht.
    /// </summary>
    public static List<JsonObject> FernListe(JsonObject auftrag) {
        string ordner = FernOrdner((string?)auftrag["id"] ?? "");
        using Fern f = Fern.Verbinden((JsonObject)auftrag["fern"]!.DeepClone());
        // Only names with the backup extension count.
        Dictionary<string, long> aufServer = f.Liste().Where(x => x.Item1.EndsWith(Endung, StringComparison.OrdinalIgnoreCase))
            .ToDictionary(x => x.Item1, x => x.Item2, StringComparer.OrdinalIgnoreCase);
        if (Directory.Exists(ordner))
            foreach (string d in Directory.EnumerateFiles(ordner, "*" + Endung))
                if (!aufServer.ContainsKey(Path.GetFileName(d))) try { File.Delete(d); } catch { }
        // fernName is the name to download under; a missing name falls back to the file name.
        return Liste(ordner).Select(k => { k["name"] ??= Path.GetFileNameWithoutExtension((string)k["datei"]!);
            k["fernName"] = Path.GetFileName((string)k["datei"]!); return k; }).ToList();
    }

    /// <summary>
    /// Holt eine Sicherung samt den früheren Teilen ihrer Kette vom Server in einen Ordner unter %TEMP%.
    /// Gibt den Pfad der gewählten Sicherung zurück.
    /// </summary>
    public static string FernHolen(JsonObject auftrag, string? name, string? passwort,
        Melder melden, CancellationToken abbruch) {
        string aid = (string?)auftrag["id"] ?? "";
        // Uses the local stubs first and contacts the server only when there are none.
        List<JsonObject> l = Liste(FernOrdner(aid));
        if (l.Count == 0) l = FernListe(auftrag);
        // Without a name, the newest is chosen, since Liste sorts newest first.
        JsonObject? wahl = string.IsNullOrEmpty(name) ? l.FirstOrDefault()
            : l.FirstOrDefault(k => Path.GetFileName((string)k["datei"]!).Equals(name, StringComparison.OrdinalIgnoreCase));
        if (wahl == null) throw new Exception("Auf dem Server liegt noch keine Sicherung davon.");
        HashSet<string> kette = (wahl["kette"] as JsonArray)?.Select(x => (string?)x ?? "").ToHashSet() ?? [];
        // The chosen backup plus every backup whose id appears in its chain.
        List<JsonObject> noetig = l.Where(k => ReferenceEquals(k, wahl) || kette.Contains((string?)k["id"] ?? "")).ToList();
        string ordner = Path.Combine(Path.GetTempPath(), "TorviVel Server", new string(aid.Where(char.IsLetterOrDigit).ToArray()));
        Directory.CreateDirectory(ordner);
        // Der Fortschritt zählt über alle nötigen Sicherungen zusammen.
        long gesamt = noetig.Sum(k => (long?)k["groesse"] ?? 0), basis = 0;
        using Fern f = Fern.Verbinden((JsonObject)auftrag["fern"]!.DeepClone());
        foreach (JsonObject k in noetig) {
            string d = (string)k["datei"]!;
            string z = Path.GetFileName(d), ziel = Path.Combine(ordner, z);
            // A stub's "groesse" is the server size (see KopfLesen), so a file already fully
            // downloaded is recognized. A 300 MB backup found at exactly 300 MB is skipped.
            long n = (long?)k["groesse"] ?? 0;
            if (File.Exists(ziel) && new FileInfo(ziel).Length == n) { basis += n; continue; } // schon vollständig geholt
            // The lambda captures this file's starting offset. With 300 MB already done, a second
            // file at 50 MB reports 350 MB.
            long basis2 = basis;
            f.Herunterladen(z, ziel + ".teil", x => { melden("herunterladen", z, basis2 + x, gesamt); }, abbruch);
            // The download lands in .teil first, so an interrupted one never appears under the
            // final name.
            File.Move(ziel + ".teil", ziel, true);
            basis += n;
        }
        return Path.Combine(ordner, Path.GetFileName((string)wahl["datei"]!));
    }

    /// <summary>Alle fertigen Sicherungen eines Ordners, das Neueste zuerst.</summary>
    public static List<JsonObject> Liste(string? ordner) {
        List<JsonObject> l = [];
        if (string.IsNullOrEmpty(ordner) || !Directory.Exists(ordner)) return l;
        foreach (string d in Directory.EnumerateFiles(ordner, "*" + Endung)) {
            // Files whose header cannot be read are left out.
            try { l.Add(KopfLesen(d)); } catch { }
        }
        // Newest first; "erstellt" sorts chronologically as a string.
        return l.OrderByDescending(k => (string?)k["erstellt"]).ToList();
    }

    /// <summary>
    /// With full backups V1, V2, V3 and behalten = 2, the limit is V2's time. V1 and everything
    /// created before V2 are deleted, and V2, V3 and everything after V2 are kept. behalten ≤ 0
    /// deletes nothing.
    /// </summary>
    static List<string> Aufraeumen(string? ziel, string auftrag, int behalten) {
        var geloescht = new List<string>();
        if (behalten <= 0) return geloescht;
        List<JsonObject> alle = Liste(ziel).Where(k => (string?)k["auftrag"] == auftrag).OrderBy(k => (string?)k["erstellt"]).ToList();
        List<JsonObject> voll = alle.Where(k => (string?)k["typ"] == "voll").ToList();
        if (voll.Count <= behalten) return geloescht;
        string grenze = (string?)voll[voll.Count - behalten]["erstellt"] ?? "";
        foreach (JsonObject k in alle.Where(k => string.CompareOrdinal((string?)k["erstellt"], grenze) < 0)) {
            try { File.Delete((string)k["datei"]!); geloescht.Add(Path.GetFileName((string)k["datei"]!)); } catch { }
        }
        return geloescht;
    }

    // ------------------------------------------------------------------ Öffnen

    /// <summary>Zwischenspeicher für Oeffnen, nach Pfad.</summary>
    static readonly Dictionary<string, (DateTime Stand, Datei Datei)> Zwischenspeicher = [];

    /// <summary>
    /// An opened backup: header, index, key and the range of its data blocks.
    /// </summary>
    public sealed class Datei {
        public string Pfad = "";
        public string Id => (string?)Kopf["id"] ?? "";
        public JsonObject Kopf = new();
        public List<Eintrag> Dateien = [];
        public List<string> Ordner = [];
        /// <summary>
        /// Null for unencrypted backups.
        /// </summary>
        public byte[]? Schluessel;
        /// <summary>
        /// The data blocks lie from the end of the header up to the index block.
        /// </summary>
        public long DatenAnfang, DatenEnde;
        // Ordnerbaum für die Anzeige, beim ersten Gebrauch gebaut
        public Dictionary<string, (List<string> Unter, List<Eintrag> Dateien)>? Baum;
        /// <summary>
        /// The sum of all entries' sizes.
        /// </summary>
        public ulong Bytes;
    }

    /// <summary>
    /// One file in the index. From its use: P is the path inside the backup starting with the root
    /// name, G the length read, Z the UTC last-write ticks, A the attributes and H the upper-case
    /// SHA-256 hex.
    /// </summary>
    public sealed class Eintrag {
        public string P = "";
        public ulong G;
        public long Z;
        public int A;
        public string H = "";
        /// <summary>
        /// Blocks in file order as (file position, stored length). The list is empty for references
        /// and empty files.
        /// </summary>
        public List<(long Lage, int Laenge)> Teile = [];
        /// <summary>
        /// Id of the earlier backup holding the data, or empty when the data is in this backup.
        /// </summary>
        public string R = "";
    }

    /// <summary>
    /// Thrown whenever an encrypted backup or block is met without a key; it always carries the
    /// same message.
    /// </summary>
    public sealed class PasswortFehlt : Exception {
        public PasswortFehlt() : base("PASSWORT") { }
    }

    /// <summary>Inhalt eines Ordners in der Sicherung, für die Anzeige.</summary>
    public static JsonObject Ordner(string datei, string? passwort, string pfad) {
        Datei d = Oeffnen(datei, passwort);
        // Baum keys have no leading or trailing backslash; the top level is "".
        pfad = pfad.Trim('\\');
        // An unknown path leaves both lists null, and they are returned as empty arrays.
        Baum(d).TryGetValue(pfad, out var inhalt);
        return new JsonObject {
            ["kopf"] = d.Kopf.DeepClone(), ["pfad"] = pfad,
            ["ordner"] = new JsonArray((inhalt.Unter ?? []).OrderBy(o => o, StringComparer.CurrentCultureIgnoreCase).Select(o => new JsonObject { ["n"] = Letzter(o), ["p"] = o }).ToArray()),
            ["dateien"] = new JsonArray((inhalt.Dateien ?? []).OrderBy(e => e.P, StringComparer.CurrentCultureIgnoreCase).Select(e => new JsonObject { ["n"] = Letzter(e.P), ["p"] = e.P, ["g"] = e.G, ["z"] = new DateTime(e.Z, DateTimeKind.Utc).ToLocalTime().ToString("yyyy-MM-dd HH:mm") }).ToArray()),
            ["anzahl"] = d.Dateien.Count, ["bytes"] = d.Bytes
        };
    }
    /// <summary>
    /// "C\Users\a.txt" gives "a.txt"; a path without a backslash is returned whole.
    /// </summary>
    static string Letzter(string p) => p.LastIndexOf('\\') is >= 0 and var i ? p[(i + 1)..] : p;
    /// <summary>
    /// "C\Users\a.txt" gives "C\Users"; a path without a backslash gives "".
    /// </summary>
    static string Eltern(string p) => p.LastIndexOf('\\') is >= 0 and var i ? p[..i] : "";

    static Dictionary<string, (List<string> Unter, List<Eintrag> Dateien)> Baum(Datei d) {
        // Built once per opened backup and kept in the Datei; the lock keeps concurrent viewers
        // from building it twice.
        lock (d) {
            if (d.Baum != null) return d.Baum;
            var b = new Dictionary<string, (List<string> Unter, List<Eintrag> Dateien)>(StringComparer.OrdinalIgnoreCase);
            var bekannt = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            (List<string> Unter, List<Eintrag> Dateien) Holen(string p) {
                if (!b.TryGetValue(p, out var eintrag)) b[p] = eintrag = (new List<string>(), new List<Eintrag>());
                return eintrag;
            }
            void Anlegen(string p) {
                // "C\Users\a" adds itself under "C\Users", then "C\Users" under "C" and "C" under
                // "". The walk stops at the first path already known, so no path is listed twice.
                for (; p != "" && bekannt.Add(p); p = Eltern(p)) Holen(Eltern(p)).Unter.Add(p);
            }
            foreach (string o in d.Ordner) Anlegen(o.Trim('\\'));
            // A file's folder is created on demand even when it is not in Ordner.
            foreach (Eintrag e in d.Dateien) { string o = Eltern(e.P); Anlegen(o); Holen(o).Dateien.Add(e); }
            return d.Baum = b;
        }
    }

    /// <summary>Dateien, deren Name das Suchwort enthaelt. Hoechstens 500, fuer die Suchanzeige.</summary>
    public static JsonArray Suchen(string datei, string? passwort, string text) {
        // Matches the file name only, not the folders, and returns the first 500 in index order.
        IEnumerable<JsonObject> treffer = Oeffnen(datei, passwort).Dateien
            .Where(e => e.P.Split('\\')[^1].Contains(text, StringComparison.CurrentCultureIgnoreCase))
            .Take(500)
            .Select(e => new JsonObject { ["n"] = e.P.Split('\\')[^1], ["p"] = e.P, ["g"] = e.G });
        return new JsonArray(treffer.ToArray());
    }

    /// <summary>Öffnet die früheren Sicherungen, auf die diese verweist, aus demselben Ordner.</summary>
    static Dictionary<string, Datei> Kette(Datei d, string? passwort) {
        // Maps backup id to opened backup, including this one.
        var m = new Dictionary<string, Datei> { [d.Id] = d };
        // Erstellen makes every R point directly at the backup holding the data, so only these ids
        // are needed.
        List<string> frueher = d.Dateien.Where(e => e.R != "").Select(e => e.R).Distinct().Where(r => r != d.Id).ToList();
        if (frueher.Count == 0) return m;
        // Earlier backups are found by their header id in the same folder only.
        foreach (JsonObject k in Liste(Path.GetDirectoryName(d.Pfad))) {
            string id = (string?)k["id"] ?? "";
            if (frueher.Contains(id)) m[id] = Oeffnen((string)k["datei"]!, passwort);
        }
        List<string> fehlend = frueher.Where(r => !m.ContainsKey(r)).ToList();
        if (fehlend.Count > 0) throw new Exception("Zu dieser Sicherung fehlen frühere Teile im selben Ordner (" + fehlend.Count + "). Bitte alle Sicherungen der Kette zusammen in einen Ordner legen.");
        return m;
    }

    /// <summary>
    /// Stellt Dateien wieder her. Ist die Auswahl leer, dann alles. Ist das Ziel leer, dann an den ursprünglichen Ort.
    /// Mit Ziel kommt jede gewählte Auswahl unter ihrem letzten Namen in das Ziel. Modus: ersetzen, neuer oder ueberspringen.
    /// </summary>
    public static JsonObject Wiederherstellen(string datei, string? passwort, List<string> auswahl, string? ziel,
        string modus, Melder melden, CancellationToken abbruch) {
        Datei d = Oeffnen(datei, passwort);
        Dictionary<string, Datei> quellen = Kette(d, passwort);
        List<string> qu = (d.Kopf["quellen"] as JsonArray)?.Select(x => (string?)x ?? "").ToList() ?? [];
        string art = (string?)d.Kopf["art"] ?? "ordner";
        var namen = new List<string>(); // die Wurzelnamen wie beim Anlegen, ein zweiter gleicher heißt "Name (2)", ein Laufwerk "D"
        // Rebuilds the root names exactly as Erstellen made them, with the same order and rule, so
        // namen[i] belongs to qu[i].
        foreach (string q in qu) { string g = Path.GetFileName(q.TrimEnd('\\')) is { Length: > 0 } k ? k : q[..1], e = g; for (int z = 2; namen.Contains(e, StringComparer.OrdinalIgnoreCase); z++) e = g + " (" + z + ")"; namen.Add(e); }
        string Zielpfad(string p) {
            string erste = p.Split('\\')[0];
            string rest = p.Length > erste.Length ? p[(erste.Length + 1)..] : "";
            string? q2;
            // Folder backups map the root name back to its source and fall back to the first
            // source for an unknown name. Drive backups take the source starting with the letter,
            // or "D:\" for root "D".
            if (art == "ordner")
                q2 = qu.ElementAtOrDefault(namen.FindIndex(x => x.Equals(erste, StringComparison.OrdinalIgnoreCase)))
                    ?? qu.FirstOrDefault();
            else
                q2 = qu.FirstOrDefault(q => q.StartsWith(erste, StringComparison.OrdinalIgnoreCase)) ?? erste + @":\";
            if (q2 == null) throw new Exception("Der ursprüngliche Ort ist unbekannt. Bitte einen Zielordner wählen.");
            string ort = Path.GetFullPath(Path.Combine(q2, rest.Replace('\\', Path.DirectorySeparatorChar)));
            // A stored path such as "..\..\x" that resolves outside the source throws and is
            // recorded as that file's error.
            if (!Innerhalb(ort, q2))
                throw new Exception("Ungültiger Pfad in der Sicherung: " + p);
            return ort;
        }
        string Ziel(string p) {
            if (string.IsNullOrWhiteSpace(ziel)) return Zielpfad(p);
            // With selection "C\Users\a\Docs" and target D:\R, "C\Users\a\Docs\x.txt" becomes
            // D:\R\Docs\x.txt. With no matching selection the whole path is kept:
            // D:\R\C\Users\....
            string? basis = auswahl.FirstOrDefault(x => p.Equals(x.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase) || p.StartsWith(x.TrimEnd('\\') + "\\", StringComparison.OrdinalIgnoreCase));
            string rel = basis == null ? p : Letzter(basis.TrimEnd('\\')) + p[basis.TrimEnd('\\').Length..];
            string ort = Path.GetFullPath(Path.Combine(ziel, rel.TrimStart('\\').Replace('\\', Path.DirectorySeparatorChar)));
            if (!Innerhalb(ort, ziel))
                throw new Exception("Ungültiger Pfad in der Sicherung: " + p);
            return ort;
        }
        // A path is selected when it equals a selection or lies below one; an empty selection
        // takes everything.
        bool Gewaehlt(string p) => auswahl.Count == 0 || auswahl.Any(a => p.Equals(a, StringComparison.OrdinalIgnoreCase)
            || p.StartsWith(a.TrimEnd('\\') + @"\", StringComparison.OrdinalIgnoreCase));
        List<Eintrag> noetig = d.Dateien.Where(e => Gewaehlt(e.P)).ToList();
        long gesamt = noetig.Aggregate<Eintrag, long>(0, (s, e) => s + (long)e.G), erledigt = 0;
        int n = 0, uebersprungen = 0;
        var fehler = new List<string>();
        foreach (string o in d.Ordner.Where(Gewaehlt)) {
            // Folder errors are ignored here; the files inside report their own errors.
            try { Directory.CreateDirectory(Ziel(o)); } catch { }
        }
        var quellenKanaele = new Dictionary<string, FileStream>();
        try {
            foreach (Eintrag e in noetig) {
                abbruch.ThrowIfCancellationRequested();
                string z = Ziel(e.P);
                try {
                if (File.Exists(z)) {
                    // "neuer" skips when the existing file is at least as new as the backed-up
                    // time.
                    if (modus == "ueberspringen" || (modus == "neuer" && File.GetLastWriteTimeUtc(z).Ticks >= e.Z))
                        { uebersprungen++; erledigt += (long)e.G; continue; }
                    // Clears read-only and other attributes first.
                    File.SetAttributes(z, FileAttributes.Normal); // schreibgeschützt würde nicht überschreiben lassen
                }
                Directory.CreateDirectory(Path.GetDirectoryName(z)!);
                // A reference reads from the backup named by R, whose entry with the same path
                // holds the data itself.
                Datei sq = e.R == "" ? d : quellen[e.R];
                Eintrag se = e.R == "" ? e : sq.Dateien.First(x => x.P.Equals(e.P, StringComparison.OrdinalIgnoreCase) && x.R == "");
                // One read stream per backup file, shared by all entries taken from it.
                if (!quellenKanaele.TryGetValue(sq.Pfad, out FileStream? kq))
                    quellenKanaele[sq.Pfad] = kq = new FileStream(sq.Pfad, FileMode.Open, FileAccess.Read, FileShare.Read, KleinGrenze);
                string neu = z + ".glxneu"; // niemals die vorhandene Datei überschreiben, falls die Sicherung kaputt ist
                using (FileStream ziels = new(neu, FileMode.Create, FileAccess.Write, FileShare.None, KleinGrenze))
                using (IncrementalHash h = IncrementalHash.CreateHash(HashAlgorithmName.SHA256)) {
                    // Each block is found by seeking to its stored position; the stored length is
                    // not needed because BlockLesen reads its own head.
                    foreach ((long lage, _) in se.Teile) {
                        abbruch.ThrowIfCancellationRequested();
                        kq.Seek(lage, SeekOrigin.Begin);
                        byte[] stueck = BlockLesen(kq, sq.Schluessel);
                        h.AppendData(stueck);
                        ziels.Write(stueck);
                        erledigt += stueck.Length;
                        melden("wiederherstellen", e.P, erledigt, gesamt);
                    }
                    // A checksum mismatch throws before the move, so an existing file stays
                    // untouched and the catch below deletes the temporary file.
                    if (se.H != "" && Convert.ToHexString(h.GetHashAndReset()) != se.H)
                        throw new Exception("Prüfsumme stimmt nicht, die Sicherung ist beschädigt.");
                }
                File.Move(neu, z, true);
                // The time is set after the move, which would otherwise change it.
                File.SetLastWriteTimeUtc(z, new DateTime(e.Z, DateTimeKind.Utc));
                // Compressed, encrypted, reparse and sparse flags are left out of the restored
                // attributes.
                try { File.SetAttributes(z, (FileAttributes)e.A & ~(FileAttributes.Compressed | FileAttributes.Encrypted | FileAttributes.ReparsePoint | FileAttributes.SparseFile)); } catch { }
                n++;
                } catch (OperationCanceledException) { try { File.Delete(z + ".glxneu"); } catch { } throw; }
                catch (Exception ex) { fehler.Add($"{e.P}: {ex.Message}"); try { File.Delete(z + ".glxneu"); } catch { } }
            }
        } finally { foreach (FileStream s in quellenKanaele.Values) s.Dispose(); }
        return new JsonObject { ["dateien"] = n, ["uebersprungen"] = uebersprungen, ["bytes"] = erledigt,
            ["fehler"] = new JsonArray(fehler.Take(200).Select(f => (JsonNode)f).ToArray()), ["fehlerAnzahl"] = fehler.Count };
    }

    /// <summary>Ob ein Pfad im Ordner basis oder in einem seiner Unterordner liegt.</summary>
    static bool Innerhalb(string pfad, string basis) {
        string b = Path.GetFullPath(basis);
        // The trailing separator keeps C:\Daten2\x from counting as inside C:\Daten.
        if (!Path.EndsInDirectorySeparator(b)) b += Path.DirectorySeparatorChar;
        string v = Path.GetFullPath(pfad);
        // The base folder itself counts as inside.
        if (!Path.EndsInDirectorySeparator(v) && (v + Path.DirectorySeparatorChar).Equals(b, StringComparison.OrdinalIgnoreCase)) return true;
        return v.StartsWith(b, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Prüft eine Sicherung ohne Wiederherstellen: liest alle Blöcke der Reihe nach und rechnet jede Datei nach.</summary>
    public static JsonObject Pruefen(string datei, string? passwort, Melder melden, CancellationToken abbruch) {
        Datei d = Oeffnen(datei, passwort);
        var fehler = new List<string>();
        Dictionary<string, Datei>? quellen = null;
        // A missing chain is reported as an error; this backup's own blocks are still checked.
        try { quellen = Kette(d, passwort); } catch (Exception ex) { fehler.Add(ex.Message); }
        // Only entries with data in this backup are checked; references are counted separately.
        List<Eintrag> noetig = d.Dateien.Where(e => e.R == "").ToList();
        long gesamt = noetig.Aggregate<Eintrag, long>(0, (s, e) => s + (long)e.G), erledigt = 0;
        // Lage eines Blocks -> Datei und Nummer des Teils
        var karte = new Dictionary<long, (Eintrag Eintrag, int Nr)>();
        // Per file: running hash, next expected part, bytes so far and whether it is already
        // broken.
        var stand = new Dictionary<Eintrag, (IncrementalHash Hash, int Naechster, long Laenge, bool Kaputt)>();
        // leere Dateien haben keinen Block; ihre Prüfsumme muss die der leeren Bytefolge sein
        foreach (Eintrag e in noetig) {
            if (e.Teile.Count == 0) {
                // An empty file has no block; its size must be 0 and its hash that of empty input.
                if (e.G != 0) fehler.Add($"{e.P}: falsche Länge"); else if (e.H != "" && e.H != Convert.ToHexString(SHA256.HashData(Array.Empty<byte>()))) fehler.Add($"{e.P}: Prüfsumme stimmt nicht");
            } else
                for (int i = 0; i < e.Teile.Count; i++) karte[e.Teile[i].Lage] = (e, i);
        }
        int kerne = Math.Clamp(Environment.ProcessorCount, 2, 32);
        // Decode tasks in disk order.
        var unterwegs = new Queue<(long Lage, Task<byte[]> Arbeit)>();
        DateTime letzte = DateTime.MinValue;

        void Verarbeiten(long blockLage, byte[]? klar, string? blockFehler) {
            // Removing the position means every part is handled once; positions not in the map are
            // ignored.
            if (!karte.Remove(blockLage, out var teil)) return;
            Eintrag e = teil.Eintrag;
            if (!stand.TryGetValue(e, out var st)) st = (IncrementalHash.CreateHash(HashAlgorithmName.SHA256), 0, 0, false);
            bool letzter = teil.Nr == e.Teile.Count - 1;
            // A broken file keeps its state until its last part arrives, so later blocks add no
            // further errors.
            if (st.Kaputt) {
                if (letzter) { st.Hash.Dispose(); stand.Remove(e); } else stand[e] = st;
                return;
            }
            // A part out of sequence breaks the file just like a damaged block.
            if (blockFehler != null || teil.Nr != st.Naechster) {
                fehler.Add(e.P + ": " + (blockFehler ?? "Reihenfolge der Blöcke stimmt nicht"));
                st.Kaputt = true;
            } else {
                st.Hash.AppendData(klar!);
                st.Laenge += klar!.Length;
                st.Naechster++;
                erledigt += klar.Length;
            }
            // After the last part, length and checksum are compared with the index.
            if (letzter) {
                if (!st.Kaputt) {
                    if (st.Laenge != (long)e.G) fehler.Add(e.P + ": falsche Länge");
                    else if (e.H != "" && Convert.ToHexString(st.Hash.GetHashAndReset()) != e.H) fehler.Add(e.P + ": Prüfsumme stimmt nicht");
                }
                st.Hash.Dispose();
                stand.Remove(e);
                return;
            }
            stand[e] = st;
        }

        void Abholen(int bisMax) {
            // Waits on the oldest tasks until at most bisMax remain. Taking them in FIFO order
            // means a file's parts are hashed in disk order even though decoding runs in parallel.
            while (unterwegs.Count > bisMax) {
                (long blockLage, Task<byte[]> arbeit) = unterwegs.Dequeue();
                byte[]? klar = null;
                string? blockFehler = null;
                try { klar = arbeit.GetAwaiter().GetResult(); } catch (Exception ex) { blockFehler = ex.Message; }
                Verarbeiten(blockLage, klar, blockFehler);
            }
        }

        using (Vorleser v = new(d.Pfad, d.DatenAnfang, d.DatenEnde, abbruch)) {
            try {
                byte[] m = new byte[9];
                // Stops early once every expected block has been seen.
                while (v.Lage < d.DatenEnde && karte.Count > 0) {
                    abbruch.ThrowIfCancellationRequested();
                    long lage = v.Lage;
                    v.ReadExactly(m);
                    byte merker = m[0];
                    int klarL = BinaryPrimitives.ReadInt32LittleEndian(m.AsSpan(1));
                    int len = BinaryPrimitives.ReadInt32LittleEndian(m.AsSpan(5));
                    // Same data-block limits as BlockLesen. A bad head gives no usable length, so
                    // the scan cannot continue past it.
                    if (klarL < 0 || len < 0 || klarL > 8388608 || len > 8388608 + 64 || (merker & ~3) != 0)
                        throw new Exception("Ab Stelle " + lage.ToString("N0") + " ist die Sicherung beschädigt, der Rest lässt sich nicht lesen.");
                    // 12 nonce bytes plus 16 tag bytes before an encrypted block's content.
                    int extra = (merker & 2) != 0 ? 28 : 0;
                    // Blocks no checked entry uses are skipped by their length.
                    if (!karte.TryGetValue(lage, out var teil)) v.Ueberspringen(extra + len);
                    else {
                        byte[] roh = new byte[extra + len];
                        v.ReadExactly(roh);
                        byte[]? schl = d.Schluessel;
                        unterwegs.Enqueue((lage, Task.Run(() => BlockEntpacken(merker, klarL, roh, extra, schl))));
                        // At most three decode tasks per core in flight: 24 with 8 cores.
                        Abholen(kerne * 3);
                        DateTime nun = DateTime.UtcNow;
                        if ((nun - letzte).TotalMilliseconds >= 200) {
                            letzte = nun;
                            melden("pruefen", teil.Eintrag.P, erledigt, gesamt);
                        }
                    }
                }
                Abholen(0);
            } catch (OperationCanceledException) {
                throw;
            } catch (Exception ex) {
                // After an error, blocks decoded so far still count; files whose blocks were never
                // reached are reported as missing below.
                Abholen(0);
                fehler.Add(ex.Message);
            }
        }
        foreach (var st in stand.Values) st.Hash.Dispose();
        // At most 200 missing files are listed.
        foreach (Eintrag e in karte.Values.Select(x => x.Eintrag).Distinct().Take(200))
            fehler.Add(e.P + ": Daten fehlen in der Sicherung");
        melden("pruefen", "", erledigt, gesamt);
        return new JsonObject {
            ["ok"] = fehler.Count == 0, ["dateien"] = d.Dateien.Count, ["geprueft"] = noetig.Count,
            ["verweise"] = d.Dateien.Count - noetig.Count, ["kette"] = quellen?.Count ?? 0,
            ["fehler"] = new JsonArray(fehler.Take(200).Select(f => (JsonNode)f).ToArray()), ["fehlerAnzahl"] = fehler.Count
        };
    }

    /// <summary>
    /// Decodes a block from bytes already read: roh holds nonce, tag and content when bit 2 is set.
    /// It also checks that the result has exactly klar bytes.
    /// </summary>
    static byte[] BlockEntpacken(byte merker, int klar, byte[] roh, int extra, byte[]? schluessel) {
        byte[] be;
        if ((merker & 2) != 0) {
            if (schluessel == null) throw new PasswortFehlt();
            be = new byte[roh.Length - 28];
            using var aes = new AesGcm(schluessel, Vorlauf);
            try { aes.Decrypt(roh.AsSpan(0, 12), roh.AsSpan(28), roh.AsSpan(12, Vorlauf), be); }
            catch (CryptographicException) { throw new Exception("Ein Datenblock der Sicherung ist beschädigt oder wurde verändert."); }
        } else be = roh;
        if ((merker & 1) != 0) {
            byte[] aus = new byte[klar];
            using DeflateStream dz = new(new MemoryStream(be), CompressionMode.Decompress);
            try { dz.ReadExactly(aus); } catch (Exception) { throw new Exception("Ein Datenblock der Sicherung ist beschädigt."); }
            return aus;
        }
        if (be.Length != klar) throw new Exception("Ein Datenblock der Sicherung ist beschädigt.");
        return be;
    }

    /// <summary>Schreibt Datenblöcke: optional gepackt, optional verschlüsselt.</summary>
    sealed class Schreiber : IDisposable {
        readonly FileStream f;
        readonly byte[]? schluessel;
        readonly bool komprimieren;

        public Schreiber(FileStream f, byte[]? schluessel, bool komprimieren) {
            this.f = f;
            this.schluessel = schluessel;
            this.komprimieren = komprimieren;
        }

        public long Lage => f.Position;

        /// <summary>
        /// Packs with the instance's key and compression setting and writes at the stream's current
        /// position.
        /// </summary>
        public (long Lage, int Laenge) Block(ReadOnlySpan<byte> klar) => Schreiben(Packen(klar, schluessel, komprimieren));

        public (long Lage, int Laenge) Schreiben(byte[] satz) {
            long lage = f.Position;
            f.Write(satz);
            return (lage, satz.Length);
        }

        /// <summary>Block: Merker (1 gepackt, 2 verschlüsselt), Länge klar, Länge Inhalt, bei Verschlüsselung IV und Tag, dann Inhalt.</summary>
        public static byte[] Packen(ReadOnlySpan<byte> klar, byte[]? schluessel, bool komprimieren) {
            byte merker = 0;
            // 1000 bytes deflating to 400 are stored as 400 bytes; encrypted, the block is then 9
            // + 28 + 400 = 437 bytes.
            ReadOnlySpan<byte> inhalt = klar;
            if (komprimieren && klar.Length > 256 && LohntPacken(klar)) {
                using MemoryStream ms = new(klar.Length / 2);
                using (DeflateStream dz = new(ms, CompressionLevel.Fastest, true)) dz.Write(klar);
                // The packed form is kept only if it saves more than 64 bytes; otherwise the plain
                // bytes are stored and bit 1 stays clear.
                if (ms.Length < klar.Length - 64) {
                    inhalt = ms.ToArray();
                    merker |= 1;
                }
            }
            bool verschluesselt = schluessel != null;
            if (verschluesselt) merker |= 2;
            byte[] satz = new byte[9 + (verschluesselt ? 28 : 0) + inhalt.Length];
            satz[0] = merker;
            BinaryPrimitives.WriteInt32LittleEndian(satz.AsSpan(1), klar.Length);
            BinaryPrimitives.WriteInt32LittleEndian(satz.AsSpan(5), inhalt.Length);
            if (verschluesselt) {
                Span<byte> iv = satz.AsSpan(9, 12);
                // A new random nonce for every block, under the one key of the backup.
                RandomNumberGenerator.Fill(iv);
                using AesGcm aes = new(schluessel!, Vorlauf);
                // Nonce at 9–20, tag at 21–36, ciphertext from 37 on.
                aes.Encrypt(iv, inhalt, satz.AsSpan(37, inhalt.Length), satz.AsSpan(21, Vorlauf));
            } else inhalt.CopyTo(satz.AsSpan(9));
            return satz;
        }

        // Große Blöcke nur packen, wenn eine Probe aus der Mitte kleiner wird
        static bool LohntPacken(ReadOnlySpan<byte> klar) {
            if (klar.Length <= 256 * 1024) return true;
            // Blocks up to 256 KiB are always tried. A 4 MiB block whose 64 KiB middle sample
            // deflates to 62,000 bytes fails, since 65,536 × 0.92 ≈ 60,293, and is stored raw.
            ReadOnlySpan<byte> probe = klar.Slice(klar.Length / 2 - 32768, 65536);
            using MemoryStream ms = new(65536);
            using (DeflateStream dz = new(ms, CompressionLevel.Fastest, true)) dz.Write(probe);
            return ms.Length < probe.Length * 0.92;
        }

        public void Dispose() => f.Dispose();
    }

    /// <summary>Schreibt die Sicherung in großen Stücken, bis zu vier gleichzeitig, und reserviert den Platz im Voraus.</summary>
    sealed class Ablage : IDisposable {
        /// <summary>
        /// Data is copied into 8 MiB pooled buffers, and each full buffer becomes one positional
        /// write.
        /// </summary>
        const int Stueck = 8 * 1024 * 1024;
        const int Gleichzeitig = 4;
        /// <summary>
        /// Space is reserved 512 MiB beyond the written end.
        /// </summary>
        const long Schritt = 512L * 1024 * 1024;
        readonly SafeFileHandle h;
        byte[] puf;
        int fuell;
        long lage, reserviert;
        readonly Queue<(Task Arbeit, byte[] Puffer)> offen = new();

        public Ablage(string pfad) {
            // An asynchronous handle so several positional writes can run at once.
            h = File.OpenHandle(pfad, FileMode.Create, FileAccess.ReadWrite, FileShare.None, FileOptions.Asynchronous);
            puf = ArrayPool<byte>.Shared.Rent(Stueck);
        }

        /// <summary>
        /// Position of the next appended byte: bytes handed to writes plus bytes still buffered.
        /// </summary>
        public long Lage => lage + fuell;

        /// <summary>Hängt Daten an und gibt ihre Lage in der Datei zurück.</summary>
        public long Anhaengen(ReadOnlySpan<byte> d) {
            // The returned start is a block's position in the index. Calls come from one thread at
            // a time: the main thread before the readers start, the writer thread in between, then
            // the main thread once the writer has been joined.
            long anfang = lage + fuell;
            while (d.Length > 0) {
                int n = Math.Min(d.Length, Stueck - fuell);
                d[..n].CopyTo(puf.AsSpan(fuell));
                fuell += n;
                d = d[n..];
                if (fuell == Stueck) Leeren();
            }
            return anfang;
        }

        void Leeren() {
            if (fuell == 0) return;
            // Errors are ignored here; the writes extend the file anyway, and Abschliessen sets
            // the exact length.
            if (lage + fuell > reserviert) {
                reserviert = lage + fuell + Schritt;
                try { RandomAccess.SetLength(h, reserviert); } catch { }
            }
            byte[] voll = puf;
            // The buffer stays in the queue until its write ends; only then does Warten return it
            // to the pool.
            offen.Enqueue((RandomAccess.WriteAsync(h, voll.AsMemory(0, fuell), lage).AsTask(), voll));
            lage += fuell;
            fuell = 0;
            puf = ArrayPool<byte>.Shared.Rent(Stueck);
            while (offen.Count >= Gleichzeitig) Warten();
        }

        void Warten() {
            (Task arbeit, byte[] puffer) = offen.Dequeue();
            // Rethrows a failed write; the buffer is returned either way.
            try { arbeit.GetAwaiter().GetResult(); }
            finally { ArrayPool<byte>.Shared.Return(puffer); }
        }

        public void Abschliessen() {
            Leeren();
            while (offen.Count > 0) Warten();
            // Trims the reserved space down to the written length.
            RandomAccess.SetLength(h, lage);
            try { RandomAccess.FlushToDisk(h); }
            catch (IOException ex) { throw new IOException("Die Sicherung ließ sich nicht vollständig auf das Ziel schreiben (Windows-Code " + (ex.HResult & 0xFFFF) + ").", ex); }
        }

        public void Dispose() {
            // Waits for every pending write, ignoring errors, before pooled buffers are returned,
            // because a running write may still be reading them.
            while (offen.Count > 0) {
                try { Warten(); } catch { }
            }
            ArrayPool<byte>.Shared.Return(puf);
            h.Dispose();
        }
    }

    /// <summary>
    /// Result of KleinLesen: packed blocks, hash and bytes read, or an error message instead.
    /// </summary>
    sealed record Stueck(List<byte[]>? Saetze, string? Hash, string? Fehler, long Laenge = 0);

    /// <summary>Meldet beim Zählen höchstens alle 300 ms den Stand.</summary>
    sealed class Zaehler {
        readonly Melder melden;
        long n, b;
        DateTime z;
        string ordner;

        public Zaehler(Melder melden) {
            this.melden = melden;
            z = DateTime.UtcNow;
            ordner = "";
        }

        public void Datei(long g) {
            n++;
            b += g;
            Pruefen();
        }

        public void Ordner(string p) {
            ordner = p;
            Pruefen();
        }

        /// <summary>
        /// Reports at most every 300 ms. A folder and a file met 100 ms after a report only update
        /// the counts.
        /// </summary>
        void Pruefen() {
            DateTime jetzt = DateTime.UtcNow;
            if ((jetzt - z).TotalMilliseconds < 300) return;
            z = jetzt;
            melden("zaehlen", ordner, n, b);
        }

        public void Ende() => melden("zaehlen", "", n, b);
    }

    /// <summary>Liest den Datenbereich einer Sicherung der Reihe nach, mit mehreren Stücken im Voraus.</summary>
    sealed class Vorleser : IDisposable {
        const int Stueck = 16 * 1024 * 1024;
        const int Voraus = 4;
        readonly SafeFileHandle h;
        readonly long ende;
        readonly CancellationToken abbruch;
        long naechstes;
        byte[]? akt;
        int aktLaenge, aktPos;
        readonly Queue<(long Lage, Task<int> Arbeit, byte[] Puffer)> voraus = new();

        public long Lage { get; private set; }

        public Vorleser(string pfad, long anfang, long ende, CancellationToken abbruch) {
            h = File.OpenHandle(pfad, FileMode.Open, FileAccess.Read, FileShare.Read, FileOptions.SequentialScan | FileOptions.Asynchronous);
            this.ende = ende;
            this.abbruch = abbruch;
            Lage = naechstes = anfang;
            Auffuellen();
        }

        /// <summary>
        /// Keeps up to four reads in flight; a 40 MiB data area is read as 16, 16 and 8 MiB.
        /// </summary>
        void Auffuellen() {
            while (voraus.Count < Voraus && naechstes < ende) {
                int n = (int)Math.Min(Stueck, ende - naechstes);
                byte[] puffer = ArrayPool<byte>.Shared.Rent(Stueck);
                voraus.Enqueue((naechstes, RandomAccess.ReadAsync(h, puffer.AsMemory(0, n), naechstes, abbruch).AsTask(), puffer));
                naechstes += n;
            }
        }

        /// <summary>
        /// Returns the previous buffer, waits for the next read and issues another. It is false
        /// when nothing is left or a read returns 0 bytes.
        /// </summary>
        bool Naechstes() {
            if (akt != null) {
                ArrayPool<byte>.Shared.Return(akt);
                akt = null;
            }
            if (voraus.Count == 0) return false;
            (_, Task<int> arbeit, byte[] puffer) = voraus.Dequeue();
            akt = puffer;
            aktLaenge = arbeit.GetAwaiter().GetResult();
            aktPos = 0;
            Auffuellen();
            return aktLaenge > 0;
        }

        /// <summary>
        /// Crosses chunk boundaries. Reading past the end of the data area throws
        /// EndOfStreamException.
        /// </summary>
        public void ReadExactly(Span<byte> ziel) {
            while (ziel.Length > 0) {
                if (akt == null || aktPos >= aktLaenge) {
                    if (!Naechstes()) throw new EndOfStreamException("Die Sicherung endet zu früh.");
                } else {
                    int n = Math.Min(ziel.Length, aktLaenge - aktPos);
                    akt.AsSpan(aktPos, n).CopyTo(ziel);
                    aktPos += n;
                    ziel = ziel[n..];
                    Lage += n;
                }
            }
        }

        /// <summary>
        /// Moves the position without copying, but still waits for each chunk it passes.
        /// </summary>
        public void Ueberspringen(long n) {
            while (n > 0) {
                if (akt == null || aktPos >= aktLaenge) {
                    if (!Naechstes()) throw new EndOfStreamException("Die Sicherung endet zu früh.");
                } else {
                    int schritt = (int)Math.Min(n, aktLaenge - aktPos);
                    aktPos += schritt;
                    n -= schritt;
                    Lage += schritt;
                }
            }
        }

        public void Dispose() {
            // Outstanding reads are awaited before their buffers go back to the pool.
            foreach ((_, Task<int> arbeit, byte[] puffer) in voraus) {
                try { arbeit.Wait(); } catch { }
                ArrayPool<byte>.Shared.Return(puffer);
            }
            voraus.Clear();
            if (akt != null) ArrayPool<byte>.Shared.Return(akt);
            h.Dispose();
        }
    }

    // ------------------------------------------------------------------ Zeitplan

    /// <summary>Name der geplanten Aufgabe eines Auftrags in der Aufgabenplanung von Windows.</summary>
    public static string AufgabenName(string id) => $@"TorviVel\Backup {id}";

    static bool IstAdmin() {
        try {
            using WindowsIdentity ich = WindowsIdentity.GetCurrent();
            // Any failure to check counts as not administrator.
            return new WindowsPrincipal(ich).IsInRole(WindowsBuiltInRole.Administrator);
        } catch { return false; }
    }

    /// <summary>
    /// schtasks returns 0 when the task exists.
    /// </summary>
    public static bool AufgabeVorhanden(string id) => Schtasks("/Query /TN \"" + AufgabenName(id) + "\"").Code == 0;

    /// <summary>
    /// Plant die Sicherung eines Auftrags. Mit Adminrechten direkt, sonst über einen zweiten Start mit Zustimmung.
    /// Ist kein Zeitplan gewünscht und keine Aufgabe vorhanden, gibt es nichts zu tun.
    /// </summary>
    public static void Planen(string exe, JsonObject auftrag) {
        string id = (string?)auftrag["id"] ?? throw new Exception("Auftrag ohne Kennung.");
        // The id goes into the task name and the command line, so only letters and digits are
        // accepted.
        if (id.Any(c => !char.IsLetterOrDigit(c))) throw new Exception("Ungültige Kennung.");
        string art = (string?)auftrag["plan"] ?? "aus";
        if (IstAdmin()) {
            PlanenDirekt(exe, auftrag);
            return;
        }
        // Switching off only deletes a task; if there is none, nothing happens and no elevation is
        // requested.
        bool ausJetzt = art == "aus" || art == "abmeldung";
        if (ausJetzt && !AufgabeVorhanden(id)) return;
        string uhr = (string?)auftrag["zeit"] ?? "02:00";
        // A 24-hour hh:mm is checked before elevating: "07:30" passes and "7:30" does not.
        if (!Regex.IsMatch(uhr, @"^([01][0-9]|2[0-3]):[0-5][0-9]$")) throw new Exception("Ungültige Uhrzeit.");
        PlanenMitRechten(exe, auftrag);
    }

    /// <summary>Startet das Programm mit Adminrechten erneut, um den Zeitplan zu setzen.</summary>
    static void PlanenMitRechten(string exe, JsonObject auftrag) {
        string ordner = Path.Combine(Path.GetTempPath(), "TorviVel Zeitplan");
        Directory.CreateDirectory(ordner);
        string datei = Path.Combine(ordner, Guid.NewGuid().ToString("N") + ".json");
        string ergebnis = datei + ".ergebnis";
        // Only the scheduling fields go into the temporary file.
        var planauftrag = new JsonObject { ["id"] = (string?)auftrag["id"], ["plan"] = (string?)auftrag["plan"] ?? "aus",
            ["zeit"] = (string?)auftrag["zeit"] ?? "02:00", ["tag"] = (string?)auftrag["tag"] ?? "mo",
            ["monatstag"] = (int?)auftrag["monatstag"] ?? 1 };
        File.WriteAllText(datei, planauftrag.ToJsonString());
        try {
            Process f;
            // The runas verb asks for elevation; declining it throws Win32Exception.
            try { f = Process.Start(new ProcessStartInfo(exe) { UseShellExecute = true, Verb = "runas",
                    Arguments = @"--planen """ + datei + @"""", WindowStyle = ProcessWindowStyle.Hidden })!; }
            catch (Win32Exception) { throw new Exception("Für den Zeitplan braucht Windows einmal deine Zustimmung (Adminrechte). Die Abfrage wurde abgelehnt, darum ist der Zeitplan nicht gespeichert."); }
            using (f) if (f == null || !f.WaitForExit(60000)) throw new Exception("Die Aufgabenplanung von Windows hat nicht geantwortet.");
            // The elevated run writes "OK" or its error message into the .ergebnis file next to
            // the job file.
            string antw = File.Exists(ergebnis) ? File.ReadAllText(ergebnis).Trim() : "";
            if (antw != "OK") throw new Exception(antw != "" ? antw : "Die Aufgabenplanung von Windows hat den Zeitplan abgelehnt.");
        } finally {
            try { File.Delete(datei); } catch { }
            try { File.Delete(ergebnis); } catch { }
        }
    }

    /// <summary>Arbeitet einen Planauftrag im Start mit Adminrechten ab und schreibt das Ergebnis daneben.</summary>
    public static int PlanenAusDatei(string exe, string datei) {
        string ergebnis = datei + ".ergebnis";
        try {
            var auftrag = JsonNode.Parse(File.ReadAllText(datei))!.AsObject();
            // Errors are written to the result file and the exit code is 1, so the calling run can
            // show them.
            PlanenDirekt(exe, auftrag);
            File.WriteAllText(ergebnis, "OK");
            return 0;
        } catch (Exception ex) { try { File.WriteAllText(ergebnis, ex.Message); } catch { } return 1; }
    }

    /// <summary>Löscht die Aufgabe und legt sie nach dem Zeitplan neu an.</summary>
    static void PlanenDirekt(string exe, JsonObject auftrag) {
        string id = (string?)auftrag["id"] ?? throw new Exception("Auftrag ohne Kennung.");
        if (id.Any(c => !char.IsLetterOrDigit(c))) throw new Exception("Ungültige Kennung.");
        string name = AufgabenName(id);
        string art = (string?)auftrag["plan"] ?? "aus";
        // The task is always deleted first; for a task that doesn't exist the result is ignored.
        Schtasks($@"/Delete /TN ""{name}"" /F");
        if (art == "aus" || art == "abmeldung") return;
        string uhr = (string?)auftrag["zeit"] ?? "02:00";
        if (!Regex.IsMatch(uhr, @"^([01][0-9]|2[0-3]):[0-5][0-9]$")) throw new Exception("Ungültige Uhrzeit.");
        // The exe path is quoted with escaped quotes inside /TR's own quotes.
        string aufruf = $@"\""{exe}\"" --backup {id}";
        // The monthly day is clamped to 1–28, and unknown weekdays become Monday in Tag.
        string takt = art switch {
            "taeglich" => $"/SC DAILY /ST {uhr}",
            "woechentlich" => $"/SC WEEKLY /D {Tag((string?)auftrag["tag"])} /ST {uhr}",
            "monatlich" => $"/SC MONTHLY /D {Math.Clamp((int?)auftrag["monatstag"] ?? 1, 1, 28)} /ST {uhr}",
            "anmeldung" => "/SC ONLOGON",
            _ => throw new Exception("Unbekannter Zeitplan.")
        };
        (int Code, string Meldung) = Schtasks($@"/Create /TN ""{name}"" /TR ""{aufruf}"" {takt} /RL HIGHEST /F");
        // The task runs with the highest privileges, and /F replaces any task of the same name.
        if (Code != 0) throw new Exception("Die Aufgabenplanung von Windows hat den Zeitplan abgelehnt" + (Meldung != "" ? ": " + Meldung : " (Code " + Code + ")."));
    }

    static string Tag(string? t) => t switch { "di" => "TUE", "mi" => "WED", "do" => "THU", "fr" => "FRI", "sa" => "SAT", "so" => "SUN", _ => "MON" };

    /// <summary>Ruft schtasks.exe auf und gibt Rückgabewert und Meldung zurück.</summary>
    static (int Code, string Meldung) Schtasks(string argumente) {
        try {
            ProcessStartInfo psi = new("schtasks.exe", argumente) { CreateNoWindow = true, UseShellExecute = false,
                RedirectStandardOutput = true, RedirectStandardError = true };
            using Process f = Process.Start(psi)!;
            // Both streams are read at the same time so that a full pipe cannot block schtasks.
            Task<string> aus = f.StandardOutput.ReadToEndAsync(), fehl = f.StandardError.ReadToEndAsync();
            f.WaitForExit(15000);
            string meldung = (fehl.Result + " " + aus.Result).Trim();
            // Vorsilbe der deutschen und der englischen Windows-Fassung entfernen
            if (meldung.StartsWith("FEHLER:", StringComparison.OrdinalIgnoreCase)) meldung = meldung[7..].Trim();
            if (meldung.StartsWith("ERROR:", StringComparison.OrdinalIgnoreCase)) meldung = meldung[6..].Trim();
            // Any failure, including one that occurs when no exit code is available yet, is
            // returned as code -1 with its message.
            return (f.ExitCode, meldung);
        } catch (Exception ex) { return (-1, ex.Message); }
    }
}
