/*
 * Gives backup code one interface to a remote store for uploading, downloading, listing, deleting
 * and renaming files, with backends for SFTP, FTP/FTPS, WebDAV (also used for Nextcloud) and a
 * console reached over HTTP. Verbinden reads one JSON settings section, normalizes server, port
 * and folder, and builds the matching backend. Each backend constructor already contacts the
 * server, through a connect, a folder creation or a listing, so a failed login surfaces at
 * construction. SFTP, FTP and WebDAV upload under the target name plus ".teil" and rename only
 * after the transfer completes, so a broken upload never replaces a file under its final name.
 * Callers own the instance and must dispose it. Testen runs one full round trip through a fresh
 * instance.
 */
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json.Nodes;

namespace TorviVel.Kern;

/// <summary>
/// Ein entfernter Speicher für Sicherungen: FTP/FTPS, SFTP, WebDAV, Nextcloud oder die
/// TorviVel Konsole.
/// </summary>
public abstract class Fern : IDisposable {
    /// <summary>
    /// Accepted values of the "art" setting; Verbinden's switch handles each of them, with "ftp"
    /// and "ftps" sharing one backend.
    /// </summary>
    public static readonly string[] Arten = ["ftp", "ftps", "sftp", "webdav", "nextcloud", "lanvedor"];

    /// <summary>
    /// In every backend here, the progress callback receives the running total of bytes transferred
    /// so far, not per-chunk increments.
    /// </summary>
    public abstract void Hochladen(string lokal, string name, Action<long> fortschritt, CancellationToken abbruch);
    public abstract void Herunterladen(string name, string lokal, Action<long> fortschritt, CancellationToken abbruch);
    /// <summary>
    /// Pairs of file name and size in bytes; FTP reports 0 when the SIZE request fails, and WebDAV
    /// reports 0 when no length can be parsed.
    /// </summary>
    public abstract List<(string, long)> Liste();
    /// <summary>
    /// A missing file is not an error for SFTP or WebDAV (404 is ignored), but FTP's DELE throws,
    /// which is why the upload paths wrap their delete in an empty catch.
    /// </summary>
    public abstract void Loeschen(string name);
    public abstract void Umbenennen(string alt, string neu);

    public virtual void Dispose() { }

    /// <summary>
    /// Der Speicher aus einem Abschnitt der Einstellungen. <c>art</c> "lanvedor" meint die
    /// TorviVel Konsole; sonst ein Server in der jeweiligen Bauart.
    /// </summary>
    public static Fern Verbinden(JsonObject e) {
        // A missing "art" becomes empty and ends in the unknown-server exception, unless the
        // server is also missing, since that check comes first.
        string art = (string?)e["art"] ?? "";
        if (art == "lanvedor") {
            // An address and token given in the section take precedence; otherwise the access
            // stored for this machine by Konsole.Zugang is used, and having neither is an error.
            if ((string?)e["adresse"] is { Length: > 0 } adresse && (string?)e["token"] is { Length: > 0 } t)
                return new Lanvedor(Konsole.Adresse(adresse), t);
            var z = Konsole.Zugang(null)
                ?? throw new Exception("Dieser PC ist noch nicht mit einer TorviVel Konsole verbunden. Bitte unter Einstellungen > Server verbinden.");
            return new Lanvedor(z.Item1, z.Item2);
        }

        string server = ((string?)e["server"] ?? "").Trim();
        if (server == "") throw new Exception("Bitte den Server angeben.");

        // The scheme only matters for the WebDAV and Nextcloud URLs; FTP and SFTP ignore it.
        string scheme = "https";
        if (server.Contains("://")) {
            var u = new Uri(server);
            if (u.Scheme == "http") scheme = "http";
            server = u.Host;
            if (!u.IsDefaultPort && (int?)e["port"] is null or 0)
                e["port"] = u.Port;
        }
        // These characters would change the meaning of the URLs and paths built from the server
        // name below.
        if (server.Any(c => char.IsWhiteSpace(c) || c == '/' || c == '\\' || c == '@'))
            throw new Exception("Der Servername ist ungültig.");

        int port = (int?)e["port"] ?? 0;
        // Backslashes become slashes and the outer slashes and spaces are trimmed, so
        // "\Backups\PC1\" becomes "/Backups/PC1" and an empty setting becomes "/".
        string pfad = "/" + ((string?)e["pfad"] ?? "").Replace('\\', '/').Trim('/', ' ');
        // Rejects parent-folder segments anywhere in the path; "../x" has already become "/../x"
        // at this point and is caught by the first test.
        if (pfad.Contains("/../") || pfad.EndsWith("/..")) throw new Exception("Der Ordner auf dem Server ist ungültig.");
        string benutzer = (string?)e["benutzer"] ?? "";
        string passwort = (string?)e["passwort"] ?? "";

        // A port of 0 means the default: 22 for SFTP and 21 for FTP. For WebDAV, the port is left
        // out of the URL when it is 0 or matches the scheme's default (for example https with
        // 443), but https with 8443 gives ":8443". Both WebDAV bases end in "/", so names resolve
        // inside the folder. SFTP receives the whole section instead of a password, for SshZugang.
        return art switch {
            "sftp" => new Sftp(server, port == 0 ? 22 : port, pfad, benutzer, e),
            "ftp" or "ftps" => new Ftp(server, port == 0 ? 21 : port, pfad, benutzer, passwort, art == "ftps"),
            "webdav" => new WebDav(new Uri($"{scheme}://{server}{(port == 0 || (scheme == "https" && port == 443) || (scheme == "http" && port == 80) ? "" : $":{port}")}{Uri.EscapeUriString(pfad.TrimEnd('/'))}/"), benutzer, passwort),
            "nextcloud" => new WebDav(new Uri($"{scheme}://{server}{(port == 0 || (scheme == "https" && port == 443) || (scheme == "http" && port == 80) ? "" : $":{port}")}/remote.php/dav/files/{Uri.EscapeDataString(benutzer)}{Uri.EscapeUriString(pfad.TrimEnd('/'))}/"), benutzer, passwort),
            _ => throw new Exception("Unbekannte Art von Server."),
        };
    }

    /// <summary>Kurzbeschreibung des Zugangs für die Anzeige.</summary>
    public static string Text(JsonObject? e) {
        // Builds the display text from the raw settings without validating them; the password
        // never appears in it.
        if (e == null) return "";
        // For the console, the address is shown from the section if both address and token are
        // set, else from the stored machine access, else nothing is added.
        if ((string?)e["art"] == "lanvedor")
            return "TorviVel Konsole" + ((string?)e["adresse"] is { Length: > 0 } a && (string?)e["token"] is { Length: > 0 } ? " (" + Konsole.Adresse(a) + ")"
                : Konsole.Zugang(null) is { } z ? " (" + z.Item1 + ")" : "");
        int port = (int?)e["port"] ?? 0;
        return $"{(string?)e["art"]}://{(string?)e["benutzer"]}@{(string?)e["server"]}{(port == 0 ? "" : ":" + port)}/{((string?)e["pfad"] ?? "").Replace('\\', '/').Trim('/')}";
    }

    /// <summary>
    /// Eine Probedatei hin und zurück; danach wird sie gelöscht und die vorhandenen
    /// Sicherungen werden gezählt.
    /// </summary>
    public static JsonObject Testen(JsonObject e) {
        // The reported duration includes connecting and creating the folder, not just the file
        // transfer.
        DateTime t0 = DateTime.Now;
        using Fern fern = Verbinden(e);
        // Random eight-hex-digit suffixes keep concurrent tests from sharing temporary files; the
        // downloaded copy sits next to the original.
        string lokal = Path.Combine(Path.GetTempPath(), "torvivel-probe-" + Guid.NewGuid().ToString("N")[..8] + ".txt");
        string zurueck = lokal + ".zurueck";
        try {
            File.WriteAllText(lokal, "TorviVel " + DateTime.Now.ToString("s"));
            // The remote probe name gets its own random suffix and contains no separator, so it
            // passes NurName in every backend.
            string zielName = ".torvivel-probe-" + Guid.NewGuid().ToString("N")[..8];
            fern.Hochladen(lokal, zielName, _ => { }, CancellationToken.None);
            fern.Herunterladen(zielName, zurueck, _ => { }, CancellationToken.None);
            // Comparing the full text catches truncation and changed encoding in the round trip.
            if (File.ReadAllText(zurueck) != File.ReadAllText(lokal)) throw new Exception("Die Probedatei kam verändert zurück.");
            // The probe is deleted before listing, so it cannot show up in the count.
            fern.Loeschen(zielName);
            // Only names ending in Sicherung.Endung are counted, ignoring case; the other files on
            // the server are left out.
            var dateien = fern.Liste();
            return new JsonObject {
                ["ok"] = true,
                ["ms"] = (int)(DateTime.Now - t0).TotalMilliseconds,
                ["sicherungen"] = dateien.Count(x => x.Item1.EndsWith(Sicherung.Endung, StringComparison.OrdinalIgnoreCase)),
            };
        } finally {
            // Cleanup errors are swallowed so they cannot hide the result or the exception of the
            // test itself.
            try { File.Delete(lokal); } catch { }
            try { File.Delete(zurueck); } catch { }
        }
    }

    /// <summary>
    /// Keeps every name inside the configured folder by rejecting either separator and the two dot
    /// names; an empty name passes unchanged.
    /// </summary>
    protected static string NurName(string name) {
        if (name.Contains('/') || name.Contains('\\') || name == ".." || name == ".") throw new Exception("Ungültiger Dateiname.");
        return name;
    }

    /// <summary>
    /// Copies in 1 MiB blocks. Cancellation is checked after each read and before writing, so a
    /// cancel leaves a partial destination. An empty source makes no progress call at all.
    /// </summary>
    protected static void Kopieren(Stream von, Stream nach, Action<long> fortschritt, CancellationToken abbruch) {
        var puffer = new byte[1024 * 1024];
        long summe = 0;
        int n;
        while ((n = von.Read(puffer, 0, puffer.Length)) > 0) { abbruch.ThrowIfCancellationRequested(); nach.Write(puffer, 0, n); summe += n; fortschritt(summe); }
    }

    // ---------- SFTP ----------

    private sealed class Sftp : Fern {
        private readonly Renci.SshNet.SftpClient c;
        private readonly string pfad;

        /// <summary>
        /// The connection is made in the constructor. A failed login is turned into SshZugang's
        /// message for the configured "anmeldung" mode, and an unreachable host into a readable
        /// message.
        /// </summary>
        public Sftp(string server, int port, string pfad, string benutzer, JsonObject zugang) {
            this.pfad = pfad.TrimEnd('/');
            c = new Renci.SshNet.SftpClient(SshZugang.Info(server, port, benutzer, zugang));
            c.OperationTimeout = TimeSpan.FromMinutes(2);
            SshZugang.ServerPruefen(c, server, port);
            try { c.Connect(); }
            catch (Renci.SshNet.Common.SshAuthenticationException) {
                throw new Exception(SshZugang.Fehlertext((string?)zugang["anmeldung"] ?? ""));
            } catch (System.Net.Sockets.SocketException ex) { throw new Exception("Der Server ist nicht erreichbar: " + ex.Message); }
            // If creating the folder fails, the already-connected client is disposed before the
            // exception propagates.
            try { OrdnerAnlegen(); } catch { c.Dispose(); throw; }
        }

        /// <summary>
        /// Creates each ancestor folder by its absolute path: "/a/b" checks "/a" and then "/a/b". A
        /// root path ("") creates nothing.
        /// </summary>
        private void OrdnerAnlegen() {
            string bisher = "";
            foreach (var teil in pfad.Split('/', StringSplitOptions.RemoveEmptyEntries)) {
                bisher += "/" + teil;
                if (!c.Exists(bisher)) c.CreateDirectory(bisher);
            }
        }

        /// <summary>
        /// For example, "x.zip" becomes "/x.zip" at the root and "/a/b/x.zip" under "/a/b".
        /// </summary>
        private string Voll(string name) => (pfad == "" ? "" : pfad) + "/" + NurName(name);

        /// <summary>
        /// The upload goes to "&lt;name&gt;.teil" with overwriting allowed. Every 300 ms the wait
        /// checks the token; a cancel sets the library's cancel flag, and then
        /// ThrowIfCancellationRequested turns it into an exception, leaving the ".teil" file
        /// behind.
        /// </summary>
        public override void Hochladen(string lokal, string name, Action<long> fortschritt, CancellationToken abbruch) {
            using var f = File.OpenRead(lokal);
            string teil = Voll(name) + ".teil";
            var async = c.BeginUploadFile(f, teil, true, null, null, n => fortschritt((long)n));
            while (!async.AsyncWaitHandle.WaitOne(300)) if (abbruch.IsCancellationRequested) ((Renci.SshNet.Sftp.SftpUploadAsyncResult)async).IsUploadCanceled = true;
            c.EndUploadFile(async);
            abbruch.ThrowIfCancellationRequested();
            // The old file is removed first so the rename does not depend on the server replacing
            // an existing target.
            if (c.Exists(Voll(name))) c.DeleteFile(Voll(name));
            c.RenameFile(teil, Voll(name));
        }

        /// <summary>
        /// File.Create truncates any existing local file. A cancelled download leaves a partial
        /// local file.
        /// </summary>
        public override void Herunterladen(string name, string lokal, Action<long> fortschritt, CancellationToken abbruch) {
            using var f = File.Create(lokal);
            var async = c.BeginDownloadFile(Voll(name), f, null, null, n => fortschritt((long)n));
            while (!async.AsyncWaitHandle.WaitOne(300)) if (abbruch.IsCancellationRequested) ((Renci.SshNet.Sftp.SftpDownloadAsyncResult)async).IsDownloadCanceled = true;
            c.EndDownloadFile(async);
            abbruch.ThrowIfCancellationRequested();
        }

        /// <summary>
        /// The root is listed as "/", and only regular files are returned, so folders and links are
        /// skipped.
        /// </summary>
        public override List<(string, long)> Liste() => c.ListDirectory(pfad == "" ? "/" : pfad).Where(x => x.IsRegularFile).Select(x => (x.Name, x.Length)).ToList();
        public override void Loeschen(string name) { if (c.Exists(Voll(name))) c.DeleteFile(Voll(name)); }
        public override void Umbenennen(string alt, string neu) => c.RenameFile(Voll(alt), Voll(neu));
        /// <summary>
        /// Errors while disconnecting are swallowed so that the client is always disposed.
        /// </summary>
        public override void Dispose() { try { c.Disconnect(); } catch { } c.Dispose(); }
    }

    // ---------- FTP ----------

    private sealed class Ftp : Fern {
        private readonly string basis;
        private readonly NetworkCredential anmeldung;
        private readonly bool ssl;

        public Ftp(string server, int port, string pfad, string benutzer, string passwort, bool ssl) {
            basis = $"ftp://{server}:{port}{Uri.EscapeUriString(pfad.TrimEnd('/'))}/";
            // An empty user name logs in as "anonymous".
            anmeldung = new NetworkCredential(benutzer == "" ? "anonymous" : benutzer, passwort);
            this.ssl = ssl;
            try {
                // Der Ordner wird Segment für Segment angelegt.
                string eben = $"ftp://{server}:{port}";
                foreach (var teil in pfad.Split('/', StringSplitOptions.RemoveEmptyEntries)) {
                    eben += "/" + Uri.EscapeDataString(teil);
                    // A 550 reply to MKD is ignored because an existing folder yields it. A real
                    // failure still shows up in the listing probe after the loop.
                    try { using (Anfrage(eben + "/", "MKD").GetResponse()) { } }
                    catch (WebException ex) when (ex.Response is FtpWebResponse antwort && antwort.StatusCode == FtpStatusCode.ActionNotTakenFileUnavailable) { }
                }
                Liste(); // Probe des Zugangs und des Ordners
            } catch (WebException ex) { throw Meldung(ex); }
        }

        /// <summary>
        /// Only a 530 reply (NotLoggedIn) is reported as a rejected login; every other WebException
        /// is reported as an unreachable server.
        /// </summary>
        private static Exception Meldung(WebException x) => x.Response is FtpWebResponse a && a.StatusCode == FtpStatusCode.NotLoggedIn
            ? new Exception("Anmeldung am Server abgelehnt. Bitte Benutzer und Passwort prüfen.")
            : new Exception("Der Server ist nicht erreichbar: " + x.Message);

        /// <summary>
        /// Every request uses binary, passive mode without keep-alive, so each one opens its own
        /// control connection. It waits 30 s for a response and up to 120 s for each read or write.
        /// </summary>
        private FtpWebRequest Anfrage(string url, string methode) {
            var q = (FtpWebRequest)WebRequest.Create(url);
            q.Method = methode;
            q.Credentials = anmeldung;
            q.EnableSsl = ssl;
            q.UseBinary = true;
            q.UsePassive = true;
            q.KeepAlive = false;
            q.Timeout = 30000;
            q.ReadWriteTimeout = 120000;
            return q;
        }

        private string Url(string name) => basis + Uri.EscapeDataString(NurName(name));

        public override void Hochladen(string lokal, string name, Action<long> fortschritt, CancellationToken abbruch) {
            // STOR goes to "<name>.teil"; the content length comes from the local file. The
            // transfer only completes when GetResponse reads the server's final reply.
            var q = Anfrage(Url(name + ".teil"), "STOR");
            using (var von = File.OpenRead(lokal)) {
                q.ContentLength = von.Length;
                using var nach = q.GetRequestStream();
                Kopieren(von, nach, fortschritt, abbruch);
            }
            using (q.GetResponse()) { }
            try { Loeschen(name); } catch { }
            Umbenennen(name + ".teil", name);
        }

        public override void Herunterladen(string name, string lokal, Action<long> fortschritt, CancellationToken abbruch) {
            using var antwort = Anfrage(Url(name), "RETR").GetResponse();
            using var von = antwort.GetResponseStream();
            using var nach = File.Create(lokal);
            Kopieren(von, nach, fortschritt, abbruch);
        }

        /// <summary>
        /// One NLST request lists names, then each name costs a separate SIZE request, so listing
        /// takes one round trip per entry.
        /// </summary>
        public override List<(string, long)> Liste() {
            var dateien = new List<(string, long)>();
            using var a = (FtpWebResponse)Anfrage(basis, "NLST").GetResponse();
            using var r = new StreamReader(a.GetResponseStream());
            foreach (var name in r.ReadToEnd().Split('\n').Select(x => x.Trim('\r', ' ')).Where(x => x != "")) {
                // Es gibt Server, die den Namen mit Pfad liefern.
                string n = name.Contains('/') ? name[(name.LastIndexOf('/') + 1)..] : name;
                long groesse = 0;
                // SIZE geht ohne TYPE I hinaus; wer es im ASCII-Modus ablehnt, nennt keine Größe, der Name zählt trotzdem.
                try { using var g = (FtpWebResponse)Anfrage(basis + Uri.EscapeDataString(n), "SIZE").GetResponse(); groesse = g.ContentLength; }
                catch { }
                dateien.Add((n, groesse));
            }
            return dateien;
        }

        public override void Loeschen(string name) { using (Anfrage(Url(name), "DELE").GetResponse()) { } }
        /// <summary>
        /// RenameTo gets the unescaped name that follows the base URL; for example, "a b.zip" is
        /// escaped to "a%20b.zip" in the URL and goes back to "a b.zip".
        /// </summary>
        public override void Umbenennen(string alt, string neu) {
            var q = Anfrage(Url(alt), "RENAME");
            string ziel = Url(neu);
            q.RenameTo = Uri.UnescapeDataString(ziel[basis.Length..]);
            using (q.GetResponse()) { }
        }
    }

    // ---------- WebDAV (allgemein und Nextcloud) ----------

    private sealed class WebDav : Fern {
        private readonly HttpClient h;
        private readonly Uri basis;

        /// <summary>
        /// Credentials are sent preemptively as Basic authorization, UTF-8 encoded. After creating
        /// the folders, a PROPFIND on the base must succeed, which checks both access and the
        /// folder.
        /// </summary>
        public WebDav(Uri basis, string benutzer, string passwort) {
            this.basis = basis;
            // The client itself never times out; deadlines come from Senden or from the caller's
            // token.
            h = new HttpClient { Timeout = Timeout.InfiniteTimeSpan };
            h.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic", Convert.ToBase64String(Encoding.UTF8.GetBytes(benutzer + ":" + passwort)));
            h.DefaultRequestHeaders.UserAgent.ParseAdd("TorviVel/" + Programm.Version);
            OrdnerAnlegen();
            using var antwort = Senden(Propfind(basis), 20);
            Pruefen(antwort, 207);
        }

        /// <summary>
        /// Legt die Ordner des Pfades Glied für Glied an; bei Nextcloud erst unterhalb von
        /// <c>files/&lt;Benutzer&gt;/</c>.
        /// </summary>
        private void OrdnerAnlegen() {
            string[] glieder = basis.AbsolutePath.Trim('/').Split('/', StringSplitOptions.RemoveEmptyEntries);
            // Starts at segment 1 or, for Nextcloud, two past "files". For
            // "/remote.php/dav/files/u/Backup/PC/", "files" is at index 2, so ab is 4: the first
            // MKCOL hits the user root itself (expected 405), then "/…/u/Backup/" and
            // "/…/u/Backup/PC/". A plain "/Backup/PC/" creates "/Backup/" and then "/Backup/PC/";
            // an empty path creates nothing.
            int ab = Math.Max(basis.AbsolutePath.Contains("/remote.php/dav/files/") ? Array.IndexOf(glieder, "files") + 2 : 0, 1);
            for (int n = ab; n <= glieder.Length; ++n) {
                var eben = new Uri(basis, "/" + string.Join('/', glieder.Take(n)) + "/");
                // Wer drüben schon da ist, ist kein Fehler — MKCOL antwortet dann 405.
                using var a = Senden(new HttpRequestMessage(new HttpMethod("MKCOL"), eben), 20);
                // Accepts 201 (created), 405 (already exists), 301, and any 2xx code.
                Pruefen(a, 201, 405, 301);
            }
        }

        /// <summary>
        /// The deadline is checked while waiting for response headers, because the call returns as
        /// soon as the headers arrive. Transport failures and timeouts become readable messages.
        /// </summary>
        private HttpResponseMessage Senden(HttpRequestMessage m, int sekunden) {
            using var frist = new CancellationTokenSource(TimeSpan.FromSeconds(sekunden));
            try { return h.Send(m, HttpCompletionOption.ResponseHeadersRead, frist.Token); }
            catch (HttpRequestException ex) { throw new Exception("Der Server ist nicht erreichbar: " + ex.Message); }
            catch (TaskCanceledException) { throw new Exception("Der Server antwortet nicht."); }
        }

        /// <summary>
        /// Any 2xx code passes, plus the listed extra codes. 401 and 403 mean a rejected login, 507
        /// means the server is out of space, and any other code is reported with its reason phrase.
        /// </summary>
        private static void Pruefen(HttpResponseMessage r, params int[] gut) {
            int code = (int)r.StatusCode;
            if (gut.Contains(code) || code is >= 200 and < 300) return;
            throw new Exception(code is 401 or 403
                ? "Anmeldung am Server abgelehnt. Bitte Benutzer und Passwort prüfen."
                : code == 507 ? "Auf dem Server ist nicht genug Platz frei."
                : $"Der Server meldet Fehler {code} ({r.ReasonPhrase}).");
        }

        /// <summary>
        /// Depth 1 returns the folder itself and its direct children only.
        /// </summary>
        private static HttpRequestMessage Propfind(Uri u) => new(new HttpMethod("PROPFIND"), u) {
            Headers = { { "Depth", "1" } },
            // Größe und Art genügen für das Verzeichnis.
            Content = new StringContent("<?xml version=\"1.0\"?><d:propfind xmlns:d=\"DAV:\"><d:prop><d:getcontentlength/><d:resourcetype/></d:prop></d:propfind>", Encoding.UTF8, "application/xml"),
        };

        /// <summary>
        /// The base ends in "/", so the escaped name resolves inside the folder; for example, "x
        /// y.zip" becomes base + "x%20y.zip".
        /// </summary>
        private Uri Url(string name) => new(basis, Uri.EscapeDataString(NurName(name)));

        /// <summary>Meldet beim Lesen die bisher gelesene Menge.</summary>
        private sealed class Melden : Stream {
            private readonly Stream quelle;
            private readonly Action<long> fortschritt;
            private readonly CancellationToken abbruch;
            private long summe;
            public Melden(Stream quelle, Action<long> fortschritt, CancellationToken abbruch) { this.quelle = quelle; this.fortschritt = fortschritt; this.abbruch = abbruch; }
            public override int Read(byte[] puffer, int ab, int anzahl) {
                abbruch.ThrowIfCancellationRequested();
                int n = quelle.Read(puffer, ab, anzahl);
                summe += n;
                fortschritt(summe);
                return n;
            }
            public override bool CanRead => true;
            public override bool CanSeek => false;
            public override bool CanWrite => false;
            /// <summary>
            /// Length is passed through from the wrapped file.
            /// </summary>
            public override long Length => quelle.Length;
            public override long Position { get => quelle.Position; set => throw new NotSupportedException(); }
            public override void Flush() { }
            public override long Seek(long ab, SeekOrigin von) => throw new NotSupportedException();
            public override void SetLength(long wert) => throw new NotSupportedException();
            public override void Write(byte[] puffer, int ab, int anzahl) => throw new NotSupportedException();
        }

        /// <summary>
        /// The request goes straight through the client with the caller's token, so no Senden
        /// deadline applies and transport errors keep their original type.
        /// </summary>
        public override void Hochladen(string lokal, string name, Action<long> fortschritt, CancellationToken abbruch) {
            using var f = File.OpenRead(lokal);
            var inhalt = new StreamContent(new Melden(f, fortschritt, abbruch), 1024 * 1024);
            inhalt.Headers.ContentLength = f.Length;
            inhalt.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
            var m = new HttpRequestMessage(HttpMethod.Put, Url(name + ".teil")) { Content = inhalt };
            using var a = h.Send(m, abbruch);
            Pruefen(a);
            // After a successful PUT, the old file is deleted (a 404 is ignored) and the ".teil"
            // file is moved over with overwriting allowed.
            try { Loeschen(name); } catch { }
            Umbenennen(name + ".teil", name);
        }

        public override void Herunterladen(string name, string lokal, Action<long> fortschritt, CancellationToken abbruch) {
            using var a = h.Send(new HttpRequestMessage(HttpMethod.Get, Url(name)), HttpCompletionOption.ResponseHeadersRead, abbruch);
            // An error status throws before the local file is created, so a failed request leaves
            // no local file.
            Pruefen(a);
            using var von = a.Content.ReadAsStream(abbruch);
            using var nach = File.Create(lokal);
            Kopieren(von, nach, fortschritt, abbruch);
        }

        /// <summary>
        /// Parses the multistatus reply. Entries containing a collection element, which include the
        /// folder itself, are skipped. Each name is the last segment of the unescaped href, and a
        /// missing or unparsable length yields 0.
        /// </summary>
        public override List<(string, long)> Liste() {
            using var a = Senden(Propfind(basis), 60);
            Pruefen(a, 207);
            var xml = System.Xml.Linq.XDocument.Parse(a.Content.ReadAsStringAsync().Result);
            System.Xml.Linq.XNamespace dav = "DAV:";
            var dateien = new List<(string, long)>();
            foreach (var e in xml.Descendants(dav + "response")) {
                string pfad = Uri.UnescapeDataString((string?)e.Element(dav + "href") ?? "").TrimEnd('/');
                if (e.Descendants(dav + "collection").Any()) { continue; }   // Unterordner
                string name = pfad[(pfad.LastIndexOf('/') + 1)..];
                long.TryParse((string?)e.Descendants(dav + "getcontentlength").FirstOrDefault(), out long groesse);
                if (name != "") dateien.Add((name, groesse));
            }
            return dateien;
        }

        public override void Loeschen(string name) { using var a = Senden(new HttpRequestMessage(HttpMethod.Delete, Url(name)), 60); if (a.StatusCode != HttpStatusCode.NotFound) Pruefen(a); }
        public override void Umbenennen(string alt, string neu) {
            using var a = Senden(new HttpRequestMessage(new HttpMethod("MOVE"), Url(alt)) { Headers = { { "Destination", Url(neu).AbsoluteUri }, { "Overwrite", "T" } } }, 300);
            Pruefen(a);
        }
        public override void Dispose() => h.Dispose();
    }

    // ---------- TorviVel Konsole ----------

    public sealed class Lanvedor : Fern {
        /// <summary>
        /// One HttpClient is created on first use and shared by all instances; the inherited
        /// Dispose does nothing, so the client outlives them.
        /// </summary>
        private static readonly Lazy<HttpClient> hc = new(() => {
            var a = new HttpClient { Timeout = Timeout.InfiniteTimeSpan };
            a.DefaultRequestHeaders.UserAgent.ParseAdd("TorviVel/" + Programm.Version);
            return a;
        });

        private readonly string adresse;
        private readonly string token;
        /// <summary>
        /// Upload chunk size: 4 MiB unless the console's pc.liste reply sets a positive "teil"
        /// value.
        /// </summary>
        private int teil = 4 * 1024 * 1024;

        public Lanvedor(string adresse, string token) {
            this.adresse = adresse;
            this.token = token;
            // The pc.liste request also checks the address and token when the object is
            // constructed.
            if ((int?)Konsole.Anfrage(adresse, "pc.liste", null, token, "", 30, default)["teil"] is int t && t > 0)
                teil = t;
        }

        private static HttpClient H => hc.Value;

        private string Url(string aktion, string extra = "") => adresse + "/api.php?a=" + aktion + extra;

        /// <summary>
        /// Sends the file in chunks, each tagged with its offset. For a 10 MiB file with 4 MiB
        /// chunks, the offsets are 0, 4 Mi and 8 Mi; the third chunk is 2 MiB, which ends the loop.
        /// For an exact 8 MiB file, a third pass reads nothing and stops without sending. After the
        /// loop, pc.hochladenFertig reports the name and total size.
        /// </summary>
        public override void Hochladen(string lokal, string name, Action<long> fortschritt, CancellationToken abbruch) {
            NurName(name);
            using var datei = File.OpenRead(lokal);
            var puffer = new byte[teil];
            long von = 0;
            int fehlschlaege = 0;
            while (true) {
                abbruch.ThrowIfCancellationRequested();
                // Seeking to the offset before every read lets the loop restart from whatever
                // offset the console reported.
                datei.Position = von;
                int gelesen = 0, n;
                while (gelesen < puffer.Length && (n = datei.Read(puffer, gelesen, puffer.Length - gelesen)) > 0) gelesen += n;
                // An empty file still sends one zero-byte chunk at offset 0, because the loop only
                // stops early when the offset is greater than 0.
                if (gelesen == 0 && von > 0) break;

                var m = new HttpRequestMessage(HttpMethod.Post, Url("pc.hochladen", "&name=" + Uri.EscapeDataString(name) + "&von=" + von)) {
                    Content = new ByteArrayContent(puffer, 0, gelesen),
                };
                m.Content.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
                m.Headers.Add("X-LANVEDOR-Geraet", token);
                try {
                    // Each chunk is limited to 10 minutes. If that limit expires, a
                    // TaskCanceledException is raised while the caller's token is still live, so
                    // it is retried like a network error.
                    using var frist = CancellationTokenSource.CreateLinkedTokenSource(abbruch);
                    frist.CancelAfter(TimeSpan.FromMinutes(10));
                    using var a = H.Send(m, frist.Token);
                    // A reply body that is not JSON ends the upload with the parser's exception,
                    // which the catch filter below does not retry.
                    var j = JsonNode.Parse(a.Content.ReadAsStringAsync().Result) as JsonObject;
                    // Die Konsole hat schon einen anderen Stand: dort weitermachen.
                    if (a.StatusCode == HttpStatusCode.Conflict && (long?)j?["ist"] is long ist) { von = ist; continue; }
                    if (j?["fehler"] != null || !a.IsSuccessStatusCode)
                        throw new Konsole.KonsoleFehler((string?)j?["fehler"] ?? "Fehler " + (int)a.StatusCode, (int)a.StatusCode);
                    von = (long?)j?["ist"] ?? von + gelesen;
                    fehlschlaege = 0;
                } catch (Exception ex) when ((ex is HttpRequestException or TaskCanceledException or IOException) && !abbruch.IsCancellationRequested) {
                    if (++fehlschlaege > 5)
                        throw new Exception("Die Verbindung zur Konsole ist mehrmals abgerissen: " + ex.Message);
                    Thread.Sleep(2000 * fehlschlaege);
                    try {
                        // Offset -1 asks the console how much it already holds, so the retry
                        // resumes there; if that query returns a console error, the local offset
                        // is kept.
                        von = (long?)Konsole.Anfrage(adresse, "pc.hochladen", null, token, "&name=" + Uri.EscapeDataString(name) + "&von=-1", 30, default)["ist"] ?? von;
                    } catch (Konsole.KonsoleFehler) { }
                    continue;
                }
                fortschritt(von);
                if (gelesen < puffer.Length) break;
            }
            Konsole.Anfrage(adresse, "pc.hochladenFertig", new JsonObject { ["name"] = name, ["groesse"] = datei.Length }, token, "", 300, abbruch);
        }

        public override void Herunterladen(string name, string lokal, Action<long> fortschritt, CancellationToken abbruch) {
            NurName(name);
            // An existing local file counts as an already downloaded prefix and is resumed with a
            // Range request.
            long basis = File.Exists(lokal) ? new FileInfo(lokal).Length : 0;
            for (int versuch = 1; ; ++versuch) {
                var m = new HttpRequestMessage(HttpMethod.Get, Url("pc.herunterladen", "&name=" + Uri.EscapeDataString(name)));
                m.Headers.Add("X-LANVEDOR-Geraet", token);
                if (basis > 0) m.Headers.Range = new RangeHeaderValue(basis, null);
                try {
                    using var a = H.Send(m, HttpCompletionOption.ResponseHeadersRead, abbruch);
                    if (!a.IsSuccessStatusCode) {
                        Konsole.Auswerten(a);
                        throw new Exception("Fehler " + (int)a.StatusCode);
                    }
                    using var von = a.Content.ReadAsStream(abbruch);
                    // Only a 206 reply appends to the local file; any other success status
                    // rewrites it from the start, and progress then starts at 0.
                    bool rest = a.StatusCode == HttpStatusCode.PartialContent;
                    using var nach = new FileStream(lokal, rest ? FileMode.Append : FileMode.Create);
                    long schon = rest ? basis : 0;
                    Kopieren(von, nach, x => fortschritt(schon + x), abbruch);
                    return;
                } catch (Exception ex) when ((ex is HttpRequestException or IOException) && !abbruch.IsCancellationRequested && versuch <= 5) {
                    Thread.Sleep(2000 * versuch);
                    basis = File.Exists(lokal) ? new FileInfo(lokal).Length : 0;
                }
            }
        }

        /// <summary>
        /// Entries that are not objects are skipped, and missing fields become "", 0 or "". A reply
        /// without "dateien" yields an empty list.
        /// </summary>
        public List<(string, long, string)> ListeMitId() {
            var dateien = Konsole.Anfrage(adresse, "pc.liste", null, token, "", 60, default)["dateien"] as JsonArray ?? new JsonArray();
            return dateien.OfType<JsonObject>()
                .Select(x => ((string?)x["name"] ?? "", (long?)x["groesse"] ?? 0, (string?)x["id"] ?? ""))
                .ToList();
        }

        public override List<(string, long)> Liste() => ListeMitId().Select(x => (x.Item1, x.Item2)).ToList();

        /// <summary>
        /// The name is checked locally before the request is sent.
        /// </summary>
        public override void Loeschen(string name) =>
            Konsole.Anfrage(adresse, "pc.loeschen", new JsonObject { ["name"] = NurName(name) }, token, "", 60, default);

        public override void Umbenennen(string alt, string neu) =>
            Konsole.Anfrage(adresse, "pc.umbenennen", new JsonObject { ["alt"] = NurName(alt), ["neu"] = NurName(neu) }, token, "", 300, default);
    }
}
