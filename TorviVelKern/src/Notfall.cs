/*
 * Builds a bootable rescue medium from this machine's Windows RE image, with this program as its
 * shell, and delivers it as an ISO file, a USB stick or a ramdisk boot entry on a fixed NTFS
 * drive. IsoErstellen, UsbErstellen and StartEintragErstellen each check their target and then
 * pass a callback to Bauen. Bauen copies Winre.wim, mounts the copy with DISM, adds the executable
 * and a winpeshl.ini, and commits and caches the result. It then creates BCD stores and hands the
 * callback a list of (path on medium, source file) pairs. Static state links the calls: bootWurzel
 * redirects Boot() lookups, and LetztWinloadEfi/Exe carry the loader paths of the last Bauen run
 * into BcdAnlegen and StartEintragErstellen. The rest are helpers for running tools with timeouts,
 * listing disks, finding backups and detecting Windows PE.
 */
using System.Globalization;

namespace TorviVel.Kern;

/* NOTFALLMEDIUM.

   Die Windows-Wiederherstellungsumgebung (Winre.wim) dieses Rechners, mit diesem
   Programm als Oberfläche. Der Rechner startet davon, der Anwender kommt direkt in
   TorviVel. Wege: ISO-Datei, USB-Stick oder ein Eintrag in der Startauswahl. */

/// <summary>Notfallmedium: Windows RE mit TorviVel als Oberfläche, als ISO, auf USB-Stick oder als Rettungssystem in der Startauswahl.</summary>
public static class Notfall
{
    /// <summary>
    /// Progress callback. The phase names used here are kopieren, einbinden, einrichten, speichern,
    /// start, iso, stick, ablage and eintrag. The DISM phases report per mille, so gesamt is 1000
    /// and 45.5% arrives as 455.
    /// </summary>
    public delegate void Melder(string phase, long erledigt, long gesamt);

    /// <summary>
    /// When non-null, Boot() prefers files under this folder. It is set only in Bauen, for a build
    /// from the image's own boot files, and it points into the run folder. That folder is deleted
    /// when Bauen ends, so later lookups find nothing there and fall back to the Windows copies.
    /// </summary>
    private static string? bootWurzel;
    private const string ORDNER = "LANVEDOR-Rettung";

    /// <summary>
    /// Loader paths inside the image, as BCD writes them. These defaults hold until a fresh build
    /// or a cache entry replaces them, and StartEintragErstellen reads them only after Bauen has
    /// set them.
    /// </summary>
    private static string LetztWinloadEfi = "\\windows\\system32\\winload.efi";
    private static string LetztWinloadExe = "\\windows\\system32\\winload.exe";

    [System.Runtime.InteropServices.DllImport("kernel32.dll")]
    private static extern bool GetFirmwareType(out uint typ);

    [System.Runtime.InteropServices.DllImport("kernel32.dll", SetLastError = true)]
    private static extern unsafe bool DeviceIoControl(Microsoft.Win32.SafeHandles.SafeFileHandle h, uint code,
        nint ein, uint einL, nint aus, uint ausL, out uint n, nint ov);

    /// <summary>Startet ein Werkzeug und wartet auf sein Ende.</summary>
    public static (int Code, string Ausgabe) Lauf(string exe, string args, int sekunden = 600)
    {
        // Both output streams are redirected and no window is shown. Standard output is decoded as
        // UTF-8.
        var psi = new System.Diagnostics.ProcessStartInfo(exe, args)
        {
            RedirectStandardOutput = true, RedirectStandardError = true,
            UseShellExecute = false, CreateNoWindow = true,
            StandardOutputEncoding = System.Text.Encoding.UTF8,
        };
        using var p = System.Diagnostics.Process.Start(psi) ?? throw new Exception(exe + " ließ sich nicht starten.");
        // Both streams are read asynchronously before the wait begins. Otherwise a full pipe could
        // block the child process while WaitForExit waits for it.
        var aus = p.StandardOutput.ReadToEndAsync();
        var feh = p.StandardError.ReadToEndAsync();
        // The timeout is given in seconds, so the default of 600 means ten minutes. On timeout the
        // whole process tree is killed, and errors from Kill are ignored so that the timeout
        // exception is the one the caller sees.
        if (!p.WaitForExit(sekunden * 1000))
        {
            try { p.Kill(entireProcessTree: true); } catch { }
            throw new Exception(Path.GetFileName(exe) + " hat zu lange gebraucht.");
        }
        // Standard output comes first, followed directly by standard error. Letzte later takes the
        // last non-empty line of this combined text as an error detail.
        return (p.ExitCode, aus.Result + feh.Result);
    }

    /// <summary>Wie Lauf, nur dass die Prozentangaben der Werkzeuge (DISM) an <paramref name="prozent"/> gehen. DISM schreibt sie mit \r, darum wird die Ausgabe zeichenweise gelesen.</summary>
    public static (int Code, string Ausgabe) LaufFortschritt(string exe, string args, int sekunden, Action<double> prozent)
    {
        var psi = new System.Diagnostics.ProcessStartInfo(exe, args)
        {
            RedirectStandardOutput = true, RedirectStandardError = true,
            UseShellExecute = false, CreateNoWindow = true,
            StandardOutputEncoding = System.Text.Encoding.UTF8,
        };
        using var p = System.Diagnostics.Process.Start(psi) ?? throw new Exception(exe + " ließ sich nicht starten.");
        // Standard error is collected asynchronously. Standard output is parsed in a background
        // task that reads 256 characters at a time until the stream ends.
        var feh = p.StandardError.ReadToEndAsync();
        var alles = new System.Text.StringBuilder();
        var zeile = new System.Text.StringBuilder();
        var rest = Task.Run(() =>
        {
            var puffer = new char[256];
            int n;
            while ((n = p.StandardOutput.Read(puffer, 0, puffer.Length)) > 0)
            {
                for (int i = 0; i < n; i++)
                {
                    char ch = puffer[i];
                    // Every character goes into the full output, and every character except a line
                    // break also goes into the current segment.
                    alles.Append(ch);
                    // Both \r and \n end a segment, so each of DISM's in-place progress redraws is
                    // parsed on its own. For example, "[====  45.5%  ]\r" captures 45.5, and
                    // "45,5%" becomes 45.5 once the comma is replaced.
                    if (ch == '\r' || ch == '\n')
                    {
                        // Prozentangabe (DISM-Rahmen [==  45.5%  ]), bis zu 100.
                        var m = System.Text.RegularExpressions.Regex.Match(zeile.ToString(), @"(\d{1,3}(?:[.,]\d)?)\s*%");
                        if (m.Success && double.TryParse(m.Groups[1].Value.Replace(',', '.'),
                            NumberStyles.Float, CultureInfo.InvariantCulture, out var wert))
                        {
                            // Values are clamped to 0 to 100. An exception thrown by the callback
                            // is swallowed so that reading goes on.
                            try { prozent(Math.Clamp(wert, 0, 100)); } catch { }
                        }
                        // The segment is cleared whether or not it matched. Trailing text with no
                        // line break after it is never parsed for a percentage.
                        zeile.Clear();
                    }
                    else zeile.Append(ch);
                }
            }
        });
        if (!p.WaitForExit(sekunden * 1000))
        {
            try { p.Kill(entireProcessTree: true); } catch { }
            throw new Exception(Path.GetFileName(exe) + " hat zu lange gebraucht.");
        }
        // After the process exits, the reader gets up to five seconds to drain the rest of
        // standard output before the collected text is returned.
        rest.Wait(5000);
        return (p.ExitCode, alles.ToString() + feh.Result);
    }

    /// <summary>Ein Werkzeug aus dem Systemordner von Windows.</summary>
    private static string Sys(string datei) => Path.Combine(Environment.SystemDirectory, datei);

    /// <summary>Datei im Startbereich von Windows (<c>C:\Windows\Boot</c>). Ist ein eigener Startordner gesetzt, gilt dessen Datei, sofern sie dort liegt.</summary>
    private static string Boot(params string[] teile)
    {
        // The path is built as the Windows folder, then "Boot", then the given parts.
        var windows = Path.Combine([Environment.GetFolderPath(Environment.SpecialFolder.Windows), "Boot", .. teile]);
        if (bootWurzel is null) return windows;
        // The fallback works file by file. With bootWurzel X, Boot("EFI","bootmgfw.efi") returns
        // X\EFI\bootmgfw.efi if that exists, and otherwise the copy under the Windows folder, so
        // one medium can mix both sources.
        var neu = Path.Combine([bootWurzel, .. teile]);
        // Fehlt eine Datei im eigenen Startordner, zählt weiter die von Windows.
        return (File.Exists(neu) || Directory.Exists(neu)) ? neu : windows;
    }

    /// <summary>Wo die Wiederherstellungsumgebung wirklich liegt, fragt reagentc.</summary>
    public static string WinreFinden()
    {
        try
        {
            // reagentc /info is searched for a \\?\GLOBALROOT\device path, matched up to the first
            // whitespace. The trailing backslash is trimmed and Winre.wim appended.
            var (_, aus) = Lauf(Sys("reagentc.exe"), "/info", 60);
            var m = System.Text.RegularExpressions.Regex.Match(aus,
                @"\\\\\?\\GLOBALROOT\\device\\[^\s\r\n]+", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            if (m.Success)
            {
                var wim = Path.Combine(m.Value.TrimEnd('\\'), "Winre.wim");
                if (File.Exists(wim)) return wim;
            }
        }
        catch { }
        var fest = Path.Combine(Sys("Recovery"), "Winre.wim");
        if (File.Exists(fest)) return fest;
        throw new Exception("Die Windows-Wiederherstellungsumgebung (Winre.wim) wurde nicht gefunden. Sie ist bei manchen PCs abgeschaltet. Mit \"reagentc /enable\" lässt sie sich wieder einschalten.");
    }

    /// <summary>
    /// Reports what a build could use without building anything: the WinRE path and size (or the
    /// error text), and whether the BIOS and UEFI boot files are present.
    /// </summary>
    public static System.Text.Json.Nodes.JsonObject Pruefen()
    {
        var o = new System.Text.Json.Nodes.JsonObject();
        try { var winre = WinreFinden(); o["winre"] = winre; o["groesse"] = new FileInfo(winre).Length; }
        catch (Exception ex) { o["fehler"] = ex.Message; }
        o["bios"] = File.Exists(Boot("DVD", "PCAT", "etfsboot.com")) && File.Exists(Boot("PCAT", "bootmgr"));
        o["uefi"] = EfiBild() != null && File.Exists(Boot("EFI", "bootmgfw.efi"));
        return o;
    }

    /// <summary>Das Startabbild für UEFI aus dem Startbereich von Windows.</summary>
    private static string? EfiBild()
    {
        // Searches DVD\EFI recursively and prefers efisys_noprompt.bin over efisys.bin. It returns
        // null if the folder is missing or neither file is found.
        var efi = Boot("DVD", "EFI");
        // efisys_noprompt startet ohne Tastendruck.
        foreach (var name in new[] { "efisys_noprompt.bin", "efisys.bin" })
            if (Directory.Exists(efi) &&
                Directory.EnumerateFiles(efi, name, SearchOption.AllDirectories).FirstOrDefault() is { } bild)
                return bild;
        return null;
    }

    /// <summary>Das Notfallmedium als ISO-Datei schreiben.</summary>
    public static System.Text.Json.Nodes.JsonObject IsoErstellen(string ziel, string arbeit, string sprache, string design,
        Melder melden, CancellationToken abbruch)
    {
        if (!ziel.EndsWith(".iso", StringComparison.OrdinalIgnoreCase)) throw new Exception("Die Zieldatei muss auf .iso enden.");
        // The ISO is written under a .teil name first and moved into place only when complete. The
        // finally block removes a partial file after any failure; after a successful move that
        // name no longer exists.
        var teil = ziel + ".teil";
        try
        {
            return Bauen(arbeit, sprache, design, melden, abbruch, (dateien, bios, efi, warnung) =>
            {
                melden("iso", 0, 1);
                // These El Torito paths must match the names Bauen puts into the file list. Each
                // is null when that boot mode is unavailable.
                Iso.Schreiben(teil, "LANVEDOR Notfall", dateien, bios ? "boot/etfsboot.com" : null, efi ? "efi/microsoft/boot/efisys.bin" : null,
                    (e, g) => melden("iso", e, g), abbruch);
                File.Move(teil, ziel, true);
                return new System.Text.Json.Nodes.JsonObject
                {
                    ["datei"] = ziel,
                    ["groesse"] = new FileInfo(ziel).Length,
                    ["bios"] = bios,
                    ["uefi"] = efi,
                    ["warnung"] = warnung == "" ? null : warnung,
                };
            });
        }
        finally { try { File.Delete(teil); } catch { } }
    }

    /// <summary>Bereitet die Kopie von Windows RE mit diesem Programm vor (oder nimmt die zwischengespeicherte), legt die Startkonfigurationen an
    /// und übergibt die Dateiliste (Pfad im Medium, Quelle) an <paramref name="ausgeben"/>.</summary>
    private static System.Text.Json.Nodes.JsonObject Bauen(string arbeit, string sprache, string design, Melder melden, CancellationToken abbruch,
        Func<List<(string, string)>, bool, bool, string, System.Text.Json.Nodes.JsonObject> ausgeben)
    {
        // The running executable is copied into the image, so its path must be known.
        var exe = Environment.ProcessPath ?? throw new Exception("Der Pfad von TorviVel ist unbekannt.");
        // Reset so that the checks below look at the running Windows's own boot files.
        bootWurzel = null;
        var winre = WinreFinden();
        // BIOS boot needs three files. UEFI needs an EFI boot image and bootmgfw.efi. The build
        // stops only if neither mode is possible.
        bool bios = File.Exists(Boot("DVD", "PCAT", "etfsboot.com")) && File.Exists(Boot("PCAT", "bootmgr")) && File.Exists(Boot("DVD", "PCAT", "boot.sdi"));
        var efiBild = EfiBild();
        bool uefi = efiBild != null && File.Exists(Boot("EFI", "bootmgfw.efi"));
        if (!bios && !uefi) throw new Exception("Die Startdateien von Windows (C:\\Windows\\Boot\\DVD) fehlen.");

        Directory.CreateDirectory(arbeit);
        // Each run gets its own time-stamped folder. It holds the WIM copy, the mount point and
        // the BCD stores, and the finally block deletes it on every exit.
        var lauf = Path.Combine(arbeit, "LANVEDOR-Notfall-" + DateTime.Now.ToString("yyyyMMdd-HHmmss"));
        var mount = Path.Combine(lauf, "mount");
        Directory.CreateDirectory(mount);
        var wim = Path.Combine(lauf, "boot.wim");
        // Set true as soon as DISM has mounted the image, so the finally block can discard the
        // mount after an exception or cancellation.
        bool eingebunden = false;
        var warnung = "";

        // Zwischenspeicher: das fertige Abbild wird wiederverwendet, solange Windows RE, Programm, Sprache und Design gleich sind.
        var vorrat = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "TorviVel", "Notfall-Abbild");
        var vorratWim = Path.Combine(vorrat, "boot.wim");
        var vorratJson = Path.Combine(vorrat, "abbild.json");
        var winreInfo = new FileInfo(winre);
        var exeInfo = new FileInfo(exe);
        // Cache key. A change to the WinRE path, its size or timestamp, the program
        // version, the executable's size or timestamp, the language or the design forces a
        // rebuild.
        var schluessel = $"{winre}|{winreInfo.Length}|{winreInfo.LastWriteTimeUtc.Ticks}|{Programm.Version}|{exeInfo.Length}|{exeInfo.LastWriteTimeUtc.Ticks}|{sprache}|{design}";
        // The environment variable set to "abbild" (any case) asks for boot files taken from the
        // image. Such a build never reads or writes the cache, because those boot files exist only
        // during a fresh build.
        bool startAusAbbild = string.Equals(Environment.GetEnvironmentVariable("LANVEDOR_NOTFALL_BOOT"), "abbild", StringComparison.OrdinalIgnoreCase);
        System.Text.Json.Nodes.JsonObject? vorhanden = null;
        try
        {
            // A cache hit needs both files, an equal key string, and a recorded size equal to the
            // current length of boot.wim. Any read or parse error is treated as a miss.
            if (!startAusAbbild && File.Exists(vorratWim) && File.Exists(vorratJson) &&
                System.Text.Json.Nodes.JsonNode.Parse(File.ReadAllText(vorratJson)) is System.Text.Json.Nodes.JsonObject info &&
                (string?)info["schluessel"] == schluessel && (long?)info["groesse"] == new FileInfo(vorratWim).Length)
                vorhanden = info;
        }
        catch { }

        try
        {
            if (vorhanden != null)
            {
                // On a hit, all four build phases are reported as finished at once so the progress
                // display moves past them.
                foreach (var phase in new[] { "kopieren", "einbinden", "einrichten", "speichern" }) melden(phase, 1, 1);
                // The cached WIM is used in place as the source of sources/boot.wim; it is not
                // copied into the run folder.
                wim = vorratWim;
                // The loader paths come from the cache entry, and the current values are kept if a
                // field is missing.
                LetztWinloadEfi = (string?)vorhanden["winloadEfi"] ?? LetztWinloadEfi;
                LetztWinloadExe = (string?)vorhanden["winloadExe"] ?? LetztWinloadExe;
                bootWurzel = null;
            }
            else
            {
                melden("kopieren", 0, 1);
                // Only the copy is mounted and changed; the Windows RE image itself is only read.
                Kopieren(winre, wim, (e, g) => melden("kopieren", e, g), abbruch);
                File.SetAttributes(wim, FileAttributes.Normal);

                melden("einbinden", 0, 1);
                // Mounts image index 1. /English keeps the output in one language for the error
                // text. The timeout is 1800 seconds, and percentages are scaled ×10 to per mille.
                var (codeEin, ausEin) = LaufFortschritt(Sys("dism.exe"), $"/English /Mount-Image /ImageFile:\"{wim}\" /Index:1 /MountDir:\"{mount}\"", 1800,
                    pz => melden("einbinden", (long)(pz * 10), 1000));
                if (codeEin != 0) throw new Exception("DISM konnte die Kopie von Windows RE nicht einbinden: " + Letzte(ausEin));
                // Set right after the mount succeeds, so a cancellation or exception from here on
                // leads to /Discard in finally.
                eingebunden = true;
                abbruch.ThrowIfCancellationRequested();

                melden("einrichten", 0, 1);
                // This folder at the image root is where winpeshl.ini points via %SYSTEMDRIVE%.
                var lanvedor = Path.Combine(mount, "LANVEDOR");
                Directory.CreateDirectory(lanvedor);
                // The executable is always stored under the fixed name that winpeshl.ini starts,
                // whatever its own file name is.
                File.Copy(exe, Path.Combine(lanvedor, "TorviVel.exe"), true);
                // Bibliotheken und Einstellungen daneben mitnehmen, WebView2 nicht.
                foreach (var datei in Directory.EnumerateFiles(Path.GetDirectoryName(exe)!).Where(d =>
                    Path.GetExtension(d).ToLowerInvariant() is ".dll" or ".json" &&
                    !Path.GetFileName(d).StartsWith("Microsoft.Web.WebView2", StringComparison.OrdinalIgnoreCase)))
                    File.Copy(datei, Path.Combine(lanvedor, Path.GetFileName(datei)), true);

                // Records language, design, creation time and program version inside the image.
                var notfallJson = new System.Text.Json.Nodes.JsonObject
                {
                    ["sprache"] = sprache,
                    ["design"] = design,
                    ["erstellt"] = DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss"),
                    ["version"] = Programm.Version,
                };
                File.WriteAllText(Path.Combine(lanvedor, "notfall.json"), notfallJson.ToJsonString());

                // Beim Start von Windows RE kommt gleich dieses Programm.
                var shl = Path.Combine(mount, "Windows", "System32", "winpeshl.ini");
                // Attributes are reset first so that overwriting the existing file is not blocked
                // by read-only.
                if (File.Exists(shl)) File.SetAttributes(shl, FileAttributes.Normal);
                // Windows RE then runs wpeinit first and this program with --notfall after it. The
                // file is written in ASCII with CRLF line ends.
                File.WriteAllText(shl, "[LaunchApps]\r\n%SYSTEMROOT%\\System32\\wpeinit.exe\r\n%SYSTEMDRIVE%\\LANVEDOR\\TorviVel.exe, --notfall\r\n", System.Text.Encoding.ASCII);

                // If the image has a loader under System32\boot, that one is used; otherwise the
                // one in System32 is used. The strings are BCD paths relative to the image root.
                var winloadEfi = File.Exists(Path.Combine(mount, "Windows", "System32", "boot", "winload.efi"))
                    ? "\\windows\\system32\\boot\\winload.efi" : "\\windows\\system32\\winload.efi";
                var winloadExe = File.Exists(Path.Combine(mount, "Windows", "System32", "boot", "winload.exe"))
                    ? "\\windows\\system32\\boot\\winload.exe" : "\\windows\\system32\\winload.exe";
                // Kept in static fields because BcdAnlegen below and StartEintragErstellen's
                // callback read them after this point.
                LetztWinloadEfi = winloadEfi;
                LetztWinloadExe = winloadExe;
                bootWurzel = null;

                // Auf Wunsch die Startdateien aus dem Abbild statt aus dem laufenden Windows nehmen.
                var bootImAbbild = Path.Combine(mount, "Windows", "Boot");
                // Runs only when requested and only when the image contains its own bootmgfw.efi.
                // The whole Windows\Boot tree is copied out of the mount point, because it
                // disappears on unmount.
                if (startAusAbbild && File.Exists(Path.Combine(bootImAbbild, "EFI", "bootmgfw.efi")))
                {
                    var kopie = Path.Combine(lauf, "boot-abbild");
                    foreach (var quelle in Directory.EnumerateFiles(bootImAbbild, "*", SearchOption.AllDirectories))
                    {
                        var ziel = Path.Combine(kopie, Path.GetRelativePath(bootImAbbild, quelle));
                        Directory.CreateDirectory(Path.GetDirectoryName(ziel)!);
                        File.Copy(quelle, ziel, true);
                        File.SetAttributes(ziel, FileAttributes.Normal);
                    }
                    // From here on, Boot() prefers these copies file by file, including in the
                    // callback.
                    bootWurzel = kopie;
                }

                melden("speichern", 0, 1);
                // /Commit writes the changes back into the boot.wim copy in the run folder.
                var (codeAus, ausAus) = LaufFortschritt(Sys("dism.exe"), "/English /Unmount-Image /MountDir:\"" + mount + "\" /Commit", 1800,
                    pz => melden("speichern", (long)(pz * 10), 1000));
                if (codeAus != 0) throw new Exception("DISM konnte die Änderungen nicht speichern: " + Letzte(ausAus));
                // The image is no longer mounted, so finally must not try to discard it.
                eingebunden = false;
                abbruch.ThrowIfCancellationRequested();

                if (!startAusAbbild)
                {
                    try
                    {
                        Directory.CreateDirectory(vorrat);
                        // The JSON is deleted before the WIM is copied and written only after the
                        // copy. An interrupted copy therefore never has a valid key beside it, and
                        // any failure leaves no JSON, which forces a rebuild next time.
                        try { File.Delete(vorratJson); } catch { }
                        File.Copy(wim, vorratWim, true);
                        var info = new System.Text.Json.Nodes.JsonObject
                        {
                            ["schluessel"] = schluessel,
                            ["groesse"] = new FileInfo(vorratWim).Length,
                            ["winloadEfi"] = winloadEfi,
                            ["winloadExe"] = winloadExe,
                            ["erstellt"] = DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss"),
                        };
                        File.WriteAllText(vorratJson, info.ToJsonString());
                    }
                    catch
                    {
                        try { File.Delete(vorratJson); } catch { }
                    }
                }
            }

            // A BCD store is built for each available boot mode. Both use LetztWinload*, so a
            // cache hit uses the loader paths stored with the cache.
            melden("start", 0, 1);
            var bcdBios = Path.Combine(lauf, "bcd-bios");
            var bcdEfi = Path.Combine(lauf, "bcd-efi");
            if (bios) BcdAnlegen(bcdBios, LetztWinloadExe);
            if (uefi) BcdAnlegen(bcdEfi, LetztWinloadEfi);

            var dateien = new List<(string, string)>();
            if (bios)
            {
                // Each entry is (path on the medium, source file). In the BIOS layout, bootmgr
                // sits at the root and the store at boot/bcd.
                dateien.Add(("bootmgr", Boot("PCAT", "bootmgr")));
                dateien.Add(("boot/bcd", bcdBios));
                dateien.Add(("boot/etfsboot.com", Boot("DVD", "PCAT", "etfsboot.com")));
            }
            // boot.sdi is always added, from PCAT or else from the EFI folder.
            // StartEintragErstellen depends on this entry and on sources/boot.wim being present.
            dateien.Add(("boot/boot.sdi", File.Exists(Boot("DVD", "PCAT", "boot.sdi")) ? Boot("DVD", "PCAT", "boot.sdi") : Boot("DVD", "EFI", "boot.sdi")));
            if (uefi)
            {
                if (File.Exists(Boot("EFI", "bootmgr.efi"))) dateien.Add(("bootmgr.efi", Boot("EFI", "bootmgr.efi")));
                // The UEFI boot manager is placed at efi/boot/bootx64.efi, the path firmware loads
                // from removable media.
                dateien.Add(("efi/boot/bootx64.efi", Boot("EFI", "bootmgfw.efi")));
                dateien.Add(("efi/microsoft/boot/bcd", bcdEfi));
                // EfiBild is called again because, with bootWurzel set, it may now find the
                // image's own boot image. Otherwise the one found at the start is used.
                dateien.Add(("efi/microsoft/boot/efisys.bin", EfiBild() ?? efiBild!));
                foreach (var name in new[] { "boot.stl", "winsipolicy.p7b" })
                    if (File.Exists(Boot("EFI", name))) dateien.Add(("efi/microsoft/boot/" + name, Boot("EFI", name)));
            }
            // The fonts are copied into each boot layout that is present.
            var fonts = Boot("Fonts");
            if (Directory.Exists(fonts))
            {
                foreach (var ttf in Directory.EnumerateFiles(fonts, "*.ttf"))
                {
                    if (bios) dateien.Add(("boot/fonts/" + Path.GetFileName(ttf), ttf));
                    if (uefi) dateien.Add(("efi/microsoft/boot/fonts/" + Path.GetFileName(ttf), ttf));
                }
            }
            // The WIM goes to sources/boot.wim, the path both BCD stores reference on the boot
            // device.
            dateien.Add(("sources/boot.wim", wim));

            // Both modes missing already threw above, so at most one of these two warnings is set.
            if (!bios) warnung = "Ältere PCs ohne UEFI starten nicht von diesem Medium.";
            if (!uefi) warnung = "PCs mit UEFI brauchen für dieses Medium den alten Startmodus (CSM).";
            // The callback runs while the run folder still exists, since the BCD stores (and,
            // without a cache hit, the WIM) live there.
            return ausgeben(dateien, bios, uefi, warnung);
        }
        finally
        {
            if (eingebunden)
            {
                // A mount that is still active is discarded, not committed. Failures are ignored
                // so that cleanup can continue.
                try { Lauf(Sys("dism.exe"), "/English /Unmount-Image /MountDir:\"" + mount + "\" /Discard", 1800); } catch { }
            }
            try { Directory.Delete(lauf, true); } catch { }
        }
    }

    /// <summary>Das Notfallmedium auf einen USB-Stick (oder eine SD-Karte) schreiben: MBR, eine FAT32-Partition, die Dateien darauf.</summary>
    public static System.Text.Json.Nodes.JsonObject UsbErstellen(uint platte, string arbeit, string sprache, string design,
        Melder melden, CancellationToken abbruch, bool virtuellErlaubt = false)
    {
        // Script header: stop on errors, suppress progress output, and write UTF-8 so the reply
        // can be parsed.
        const string kopf = "$ErrorActionPreference='Stop'; $ProgressPreference='SilentlyContinue'; [Console]::OutputEncoding=[Text.Encoding]::UTF8\n";
        // Asks for IsSystem|IsBoot|BusType|Size|IsReadOnly on one line; only the last output line
        // is split.
        var (code, aus, fehler) = Vorgaenge.Ps(kopf +
            $"$k = Get-Disk -Number {platte}; \"$($k.IsSystem)|$($k.IsBoot)|$($k.BusType)|$($k.Size)|$($k.IsReadOnly)\"", 60);
        if (code != 0) throw new Exception(fehler != "" ? fehler : "Die Platte wurde nicht gefunden.");
        var f = aus.Trim().Split('\n').Last().Trim().Split('|');
        // A malformed reply, or any disk marked as system or boot disk, is refused.
        if (f.Length < 5 || f[0] == "True" || f[1] == "True") throw new Exception("Auf die Windows-Platte schreibt TorviVel kein Notfallmedium.");
        var bus = f[2];
        // The pattern binds as bus is ("File Backed Virtual" or "Virtual"). Virtual disks are
        // accepted only when virtuellErlaubt is set.
        if (!((bus is "USB" or "SD" or "MMC") || (virtuellErlaubt && bus is "File Backed Virtual" or "Virtual")))
            throw new Exception("Das Notfallmedium kommt nur auf einen USB-Stick oder eine USB-Platte.");
        if (f[4] == "True") throw new Exception("Der Stick ist schreibgeschützt.");
        long groesse = long.Parse(f[3], CultureInfo.InvariantCulture);
        // At least 2 GiB. The size is parsed with the invariant culture, matching PowerShell's
        // plain integer output.
        if (groesse < 2L * 1024 * 1024 * 1024) throw new Exception("Der Stick braucht mindestens 2 GB.");

        return Bauen(arbeit, sprache, design, melden, abbruch, (dateien, bios, efi, warnung) =>
        {
            melden("stick", 0, 1);
            // FAT32 bis 32 GB, ein kleiner Rest bleibt frei.
            long mb = Math.Min(groesse / (1024 * 1024) - 2, 32767);
            // The script checks again for a system or boot disk just before wiping it. It then
            // clears the disk, sets MBR, and creates an active FAT32 partition with a drive
            // letter. After a 1.5-second pause it formats the partition and prints "L|" plus the
            // first assigned letter. Steps that may legitimately fail are set to SilentlyContinue.
            var (codeV, ausV, fehlerV) = Vorgaenge.Ps(kopf +
                $"$k = Get-Disk -Number {platte}; if($k.IsSystem -or $k.IsBoot){{ throw 'Windows-Platte' }}\n" +
                $"Clear-Disk -Number {platte} -RemoveData -RemoveOEM -Confirm:$false -ErrorAction SilentlyContinue\n" +
                $"Initialize-Disk -Number {platte} -PartitionStyle MBR -ErrorAction SilentlyContinue\n" +
                $"Set-Disk -Number {platte} -PartitionStyle MBR -ErrorAction SilentlyContinue\n" +
                $"$p = New-Partition -DiskNumber {platte} -Size {mb}MB -IsActive -MbrType FAT32 -AssignDriveLetter\n" +
                "Start-Sleep -Milliseconds 1500\n$p | Format-Volume -FileSystem FAT32 -NewFileSystemLabel 'LANVEDOR NOTFALL' -Confirm:$false -Force | Out-Null\n" +
                $"$p = Get-Partition -DiskNumber {platte} | Where-Object {{ $_.DriveLetter -and $_.DriveLetter -ne [char]0 }} | Select-Object -First 1; \"L|$($p.DriveLetter)\"", 600);
            if (codeV != 0) throw new Exception("Der Stick ließ sich nicht vorbereiten: " + (fehlerV != "" ? fehlerV : Letzte(ausV)));
            // Takes the last "L|" line and strips the two-character prefix. Anything other than a
            // single letter fails below.
            var lw = ausV.Split('\n').Select(z => z.Trim()).LastOrDefault(z => z.StartsWith("L|"))?[2..] ?? "";
            if (lw.Length != 1) throw new Exception("Der Stick hat keinen Laufwerksbuchstaben bekommen.");

            // Die El-Torito-Abbilder braucht nur die ISO.
            var kopien = dateien.Where(d => d.Item1 is not "boot/etfsboot.com" and not "efi/microsoft/boot/efisys.bin").ToList();
            // The total of all source sizes, used for cumulative progress. One 4 MiB buffer is
            // reused for every file.
            long gesamt = kopien.Sum(d => new FileInfo(d.Item2).Length);
            long erledigt = 0;
            var puffer = new byte[4 * 1024 * 1024];
            foreach (var (imMedium, quelle) in kopien)
            {
                var pfad = Path.Combine(lw + ":\\", imMedium.Replace('/', '\\'));
                Directory.CreateDirectory(Path.GetDirectoryName(pfad)!);
                using (var von = new FileStream(quelle, FileMode.Open, FileAccess.Read, FileShare.Read, 1024 * 1024))
                using (var nach = new FileStream(pfad, FileMode.Create, FileAccess.Write, FileShare.None, 1024 * 1024, FileOptions.WriteThrough))
                {
                    int n;
                    while ((n = von.Read(puffer, 0, puffer.Length)) > 0)
                    {
                        abbruch.ThrowIfCancellationRequested();
                        nach.Write(puffer, 0, n);
                        erledigt += n;
                        melden("stick", erledigt, gesamt);
                    }
                }
                // The lengths are compared after both streams are closed, so a truncated copy
                // stops the build.
                if (new FileInfo(pfad).Length != new FileInfo(quelle).Length)
                    throw new Exception("Beim Kopieren auf den Stick ging etwas schief: " + imMedium);
            }

            try
            {
                // Vorgaenge.MbrNeu is called for this disk. Its result must report the MBR style;
                // any failure only replaces the warning, because UEFI boot does not need the MBR
                // code.
                var mbr = Vorgaenge.MbrNeu(new System.Text.Json.Nodes.JsonObject { ["p"] = platte });
                if ((string?)mbr["stil"] != "MBR") throw new Exception("Der Stick wurde als GPT erkannt.");
            }
            catch (Exception ex)
            {
                warnung = "Der MBR-Startcode ließ sich nicht schreiben (" + ex.Message + "). Mit UEFI startet der Stick trotzdem.";
            }

            // Update-Disk refreshes the disk state, then partition style and drive letter are read
            // again. The medium counts as usable only if it is MBR, has one letter, and shows
            // sources\boot.wim.
            var (codeP, ausP, _) = Vorgaenge.Ps(kopf +
                $"Update-Disk -Number {platte}; $k = Get-Disk -Number {platte}; $p = Get-Partition -DiskNumber {platte} -ErrorAction SilentlyContinue | Where-Object {{ $_.DriveLetter -and $_.DriveLetter -ne [char]0 }} | Select-Object -First 1; \"P|$($k.PartitionStyle)|$($p.DriveLetter)\"", 120);
            var teile = ausP.Split('\n').Select(z => z.Trim()).LastOrDefault(z => z.StartsWith("P|"))?.Split('|') ?? Array.Empty<string>();
            if (codeP != 0 || teile.Length < 3 || teile[1] != "MBR" || teile[2].Length != 1 || !File.Exists(teile[2] + ":\\sources\\boot.wim"))
                throw new Exception("Der Stick ist nach dem Schreiben nicht lesbar (" + (teile.Length >= 2 ? teile[1] : "?") + "). Bitte den Stick einmal ab- und wieder anstecken und das Notfallmedium noch einmal erstellen.");
            // The letter can change after writing, so the one just reported is returned.
            lw = teile[2];
            return new System.Text.Json.Nodes.JsonObject
            {
                ["laufwerk"] = lw,
                ["groesse"] = gesamt,
                ["bios"] = bios,
                ["uefi"] = efi,
                ["warnung"] = warnung == "" ? null : warnung,
            };
        });
    }

    /// <summary>Ob der Rechner mit UEFI und nicht mit dem alten BIOS (oder CSM) gestartet ist.</summary>
    private static bool IstUefi()
    {
        try
        {
            // Returns false when the call fails or reports any value other than 2. The directory
            // check runs only if the call itself throws.
            return GetFirmwareType(out var t) && t == 2; // FirmwareType: 1 BIOS, 2 UEFI
        }
        catch
        {
            return Directory.Exists(@"\\?\GLOBALROOT\Device\HarddiskVolume1\EFI");
        }
    }

    /// <summary>Zustand des Rettungssystems in der Startauswahl: ob der Eintrag noch besteht, auf welchem Laufwerk es liegt und wann es angelegt wurde.</summary>
    public static System.Text.Json.Nodes.JsonObject StartEintragStatus(Einstellungen e)
    {
        // The saved "rettung" setting holds the entry's GUID. bcdedit /enum's exit code decides
        // whether the entry still exists.
        var o = new System.Text.Json.Nodes.JsonObject { ["uefi"] = IstUefi() };
        if (e.Alle()["rettung"] is System.Text.Json.Nodes.JsonObject r)
        {
            var guid = (string?)r["guid"] ?? "";
            var (code, _) = Lauf(Sys("bcdedit.exe"), "/enum " + guid, 60);
            o["eingerichtet"] = code == 0;
            o["laufwerk"] = (string?)r["laufwerk"];
            o["erstellt"] = (string?)r["erstellt"];
            // Eintrag gibt es nicht mehr: gespeicherte Angabe verwerfen.
            if (code != 0) e.Setzen("rettung", null);
        }
        else o["eingerichtet"] = false;
        return o;
    }

    /// <summary>Ob das Laufwerk mit BitLocker verschlüsselt ist.</summary>
    private static bool BitLocker(string lw)
    {
        // The WMI query prints "B|" plus ProtectionStatus and ConversionStatus, or B|0|0 when no
        // volume matches.
        var (_, aus, _) = Vorgaenge.Ps(
            "$ErrorActionPreference='SilentlyContinue'; $v = Get-CimInstance -Namespace root/cimv2/security/microsoftvolumeencryption -ClassName Win32_EncryptableVolume -Filter \"DriveLetter='" + lw + ":'\"; if($v){ \"B|$($v.ProtectionStatus)|$($v.ConversionStatus)\" } else { 'B|0|0' }", 60);
        var zeile = aus.Split('\n').Select(a => a.Trim()).LastOrDefault(a => a.StartsWith("B|"))?.Split('|');
        // Either status being non-zero counts as encrypted. Output with no "B|" line of three
        // fields gives false.
        return zeile is [_, var s, var c] && (s != "0" || c != "0");
    }

    /// <summary>Das Rettungssystem in einen Ordner auf dem angegebenen Laufwerk legen und als Eintrag „TorviVel Rettung“ in die Startauswahl aufnehmen.</summary>
    public static System.Text.Json.Nodes.JsonObject StartEintragErstellen(string? laufwerk, string sprache, string design, Einstellungen e,
        Melder melden, CancellationToken abbruch)
    {
        // Normalises input such as "d:\\" or " d: " to "D".
        var lw = (laufwerk ?? "").Trim().TrimEnd(':', '\\').ToUpperInvariant();
        if (lw.Length != 1 || !char.IsLetter(lw[0])) throw new Exception("Ungültiges Laufwerk.");
        var wurzel = lw + ":\\";
        var di = new DriveInfo(wurzel);
        // The target must be a ready fixed NTFS drive with at least 3 GiB free and no BitLocker.
        if (!di.IsReady || di.DriveType != DriveType.Fixed) throw new Exception("Das Rettungssystem braucht eine eingebaute Platte als Ablage.");
        if (di.DriveFormat != "NTFS") throw new Exception("Das Laufwerk für das Rettungssystem muss NTFS haben.");
        if (di.AvailableFreeSpace < 3L * 1024 * 1024 * 1024) throw new Exception("Auf dem Laufwerk sind weniger als 3 GB frei.");
        if (BitLocker(lw)) throw new Exception("Das Laufwerk ist mit BitLocker verschlüsselt. Davon kann der PC das Rettungssystem nicht laden. Bitte ein anderes Laufwerk wählen oder einen USB-Stick als Notfallmedium erstellen.");
        // An existing entry is removed first, so at most one rescue entry is kept at a time.
        if (e.Alle()["rettung"] is System.Text.Json.Nodes.JsonObject) StartEintragEntfernen(e);
        // The firmware mode of the running system decides both the files checked in the callback
        // and the loader path used.
        bool uefi = IstUefi();

        return Bauen(Path.Combine(Path.GetTempPath(), "TorviVel Notfall"), sprache, design, melden, abbruch, (dateien, bios, efi, warnung) =>
        {
            if (uefi ? !efi : !bios) throw new Exception("Für die Startart dieses PCs fehlen die Startdateien von Windows.");

            melden("ablage", 0, 1);
            var dir = Path.Combine(wurzel, ORDNER);
            Directory.CreateDirectory(dir);
            // The WIM and SDI sources are taken from Bauen's list; First would throw if either
            // were missing.
            var wim = dateien.First(d => d.Item1 == "sources/boot.wim").Item2;
            var sdi = dateien.First(d => d.Item1 == "boot/boot.sdi").Item2;
            long gesamt = new FileInfo(wim).Length + new FileInfo(sdi).Length;
            long schon = 0;
            // The SDI is copied before the WIM. basis holds the bytes already done, so with a 3 MB
            // SDI and a 500 MB WIM the WIM's progress starts at 3 MB of 503.
            foreach (var (quelle, name) in new[] { (sdi, "boot.sdi"), (wim, "boot.wim") })
            {
                var ziel = Path.Combine(dir, name);
                // Attributes are reset first so that overwriting an existing file from an earlier
                // setup is not blocked by them.
                if (File.Exists(ziel)) File.SetAttributes(ziel, FileAttributes.Normal);
                long basis = schon;
                Kopieren(quelle, ziel, (erledigt, _) => melden("ablage", basis + erledigt, gesamt), abbruch);
                schon += new FileInfo(quelle).Length;
            }
            try { new DirectoryInfo(dir).Attributes |= FileAttributes.Hidden; } catch { }
            File.WriteAllText(Path.Combine(dir, "Bitte nicht löschen.txt"),
                "TorviVel Rettung: Diese Dateien gehören zum Eintrag \"TorviVel Rettung\" in der Startauswahl beim Einschalten. Entfernen in TorviVel unter Werkzeuge > Notfallmedium erstellen.\r\n",
                System.Text.Encoding.UTF8);

            melden("eintrag", 0, 1);
            var bcd = Sys("bcdedit.exe");
            // Runs bcdedit and throws on a non-zero exit, with the last output line as detail.
            string B(string a)
            {
                var (c, aus) = Lauf(bcd, a, 60);
                if (c != 0) throw new Exception("Der Starteintrag ließ sich nicht anlegen: " + Letzte(aus));
                return aus;
            }
            // These record what has been created so far, so the catch block can delete exactly
            // those objects.
            string dev = "", guid = "";
            int? timeoutAlt = null;
            try
            {
                // Device object that tells the boot manager where the ramdisk's SDI file lies on
                // the chosen partition.
                dev = GuidLesen(B("/create /device /d \"TorviVel Rettung Ramdisk\""));
                B($"/set {dev} ramdisksdidevice partition={lw}:");
                B($"/set {dev} ramdisksdipath \\{ORDNER}\\boot.sdi");
                // The loader entry reads boot.wim from the same partition as a ramdisk, using the
                // device object above as its options.
                guid = GuidLesen(B("/create /d \"TorviVel Rettung\" /application osloader"));
                B($"/set {guid} device ramdisk=[{lw}:]\\{ORDNER}\\boot.wim,{dev}");
                B($"/set {guid} osdevice ramdisk=[{lw}:]\\{ORDNER}\\boot.wim,{dev}");
                // The loader path follows the firmware mode and comes from the Bauen run just
                // finished.
                B($"/set {guid} path " + (uefi ? LetztWinloadEfi : LetztWinloadExe));
                B($"/set {guid} systemroot \\windows");
                B($"/set {guid} winpe yes");
                B($"/set {guid} detecthal yes");
                B($"/set {guid} nx OptIn");
                B($"/displayorder {guid} /addlast");
                // Zu kurze Wartezeit der Startauswahl verlängern, damit der Eintrag wählbar ist.
                var m = System.Text.RegularExpressions.Regex.Match(Lauf(bcd, "/enum {bootmgr}", 60).Ausgabe, @"^timeout\s+(\d+)",
                    System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.Multiline);
                // A missing timeout line counts as 0. For example, timeout 0 is recorded as 0 and
                // raised to 10, while timeout 30 leaves timeoutAlt null and changes nothing.
                int alt = m.Success ? int.Parse(m.Groups[1].Value) : 0;
                if (alt < 3)
                {
                    timeoutAlt = alt;
                    B("/timeout 10");
                }
            }
            catch
            {
                // Rollback ignores bcdedit's exit codes and then rethrows the original exception.
                if (guid != "") Lauf(bcd, "/delete " + guid + " /cleanup", 60);
                if (dev != "") Lauf(bcd, "/delete " + dev, 60);
                throw;
            }

            // Saved for StartEintragStatus and StartEintragEntfernen. timeoutAlt stays null when
            // the timeout was not changed.
            e.Setzen("rettung", new System.Text.Json.Nodes.JsonObject
            {
                ["guid"] = guid,
                ["dev"] = dev,
                ["laufwerk"] = lw,
                ["timeoutAlt"] = timeoutAlt,
                ["erstellt"] = DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss"),
            });
            return new System.Text.Json.Nodes.JsonObject { ["laufwerk"] = lw, ["uefi"] = uefi, ["groesse"] = gesamt };
        });
    }

    /// <summary>Eintrag und Ablage wieder entfernen.</summary>
    public static System.Text.Json.Nodes.JsonObject StartEintragEntfernen(Einstellungen e)
    {
        // With no saved entry, nothing is touched and entfernt is false.
        if (e.Alle()["rettung"] is not System.Text.Json.Nodes.JsonObject r)
            return new System.Text.Json.Nodes.JsonObject { ["entfernt"] = false };

        var bcd = Sys("bcdedit.exe");
        var guid = (string?)r["guid"] ?? "";
        var dev = (string?)r["dev"] ?? "";
        // bcdedit /delete runs only for values shaped like a braced 36-character GUID, so an empty
        // or malformed setting is skipped. Exit codes are ignored.
        if (System.Text.RegularExpressions.Regex.IsMatch(guid, @"^\{[0-9a-fA-F-]{36}\}$"))
            Lauf(bcd, "/delete " + guid + " /cleanup", 60);
        if (System.Text.RegularExpressions.Regex.IsMatch(dev, @"^\{[0-9a-fA-F-]{36}\}$"))
            Lauf(bcd, "/delete " + dev, 60);
        // Die alte Wartezeit der Startauswahl wiederherstellen.
        if (r["timeoutAlt"] is System.Text.Json.Nodes.JsonValue t && t.TryGetValue(out int sekunden)) Lauf(bcd, $"/timeout {sekunden}", 60);

        var lw = (string?)r["laufwerk"] ?? "";
        if (lw.Length == 1 && char.IsLetter(lw[0]))
        {
            var dir = Path.Combine(lw + ":\\", ORDNER);
            // Only the three files this code creates are deleted, each with its own error
            // handling.
            foreach (var name in new[] { "boot.wim", "boot.sdi", "Bitte nicht löschen.txt" })
            {
                try
                {
                    var datei = Path.Combine(dir, name);
                    if (File.Exists(datei)) { File.SetAttributes(datei, FileAttributes.Normal); File.Delete(datei); }
                }
                catch { }
            }
            // Den Ordner nur entfernen, wenn er leer ist.
            try { if (Directory.Exists(dir) && !Directory.EnumerateFileSystemEntries(dir).Any()) Directory.Delete(dir); }
            catch { }
        }
        // The setting is cleared even if some deletions above failed.
        e.Setzen("rettung", null);

        return new System.Text.Json.Nodes.JsonObject { ["entfernt"] = true };
    }

    /// <summary>
    /// Writes a new BCD store file. The boot manager has timeout 0 and starts the single loader
    /// entry, which is the default. The ramdisk paths \boot\boot.sdi and \sources\boot.wim match
    /// the file list that Bauen builds.
    /// </summary>
    private static void BcdAnlegen(string datei, string winload)
    {
        var bcd = Sys("bcdedit.exe");
        string B(string a)
        {
            var (c, aus) = Lauf(bcd, $"/store \"{datei}\" " + a, 60);
            if (c != 0) throw new Exception("Die Startkonfiguration ließ sich nicht anlegen: " + Letzte(aus));
            return aus;
        }
        // The store is created in the fresh run folder before any /store commands refer to it.
        var (code, ausgabe) = Lauf(bcd, $"/createstore \"{datei}\"", 60);
        if (code != 0) throw new Exception("Die Startkonfiguration ließ sich nicht anlegen: " + Letzte(ausgabe));
        B("/create {bootmgr} /d \"TorviVel\"");
        B("/set {bootmgr} device boot");
        B("/set {bootmgr} timeout 0");
        B("/create {ramdiskoptions} /d \"TorviVel Ramdisk\"");
        B("/set {ramdiskoptions} ramdisksdidevice boot");
        B("/set {ramdiskoptions} ramdisksdipath \\boot\\boot.sdi");
        // The new entry's GUID is taken from the /create output; without one, the build stops.
        var m = System.Text.RegularExpressions.Regex.Match(B("/create /d \"TorviVel Notfall\" /application osloader"),
            @"\{[0-9a-fA-F-]{36}\}");
        if (m.Value == "") throw new Exception("Die Startkonfiguration ließ sich nicht anlegen.");
        var g = m.Value;
        // The doubled braces give the literal {ramdiskoptions} in the interpolated string.
        B($"/set {g} device ramdisk=[boot]\\sources\\boot.wim,{{ramdiskoptions}}");
        B($"/set {g} osdevice ramdisk=[boot]\\sources\\boot.wim,{{ramdiskoptions}}");
        B($"/set {g} path {winload}");
        B($"/set {g} systemroot \\windows");
        B($"/set {g} winpe yes");
        B($"/set {g} detecthal yes");
        B($"/set {g} nx OptIn");
        B($"/displayorder {g} /addlast");
        B($"/default {g}");
    }

    /// <summary>Die Platten des Rechners mit Größe, Sektorgröße, Modell und Partitionen, samt Laufwerksbuchstaben, wo Windows einen vergeben hat.</summary>
    public static unsafe System.Text.Json.Nodes.JsonArray PlattenLesen()
    {
        // Zu jedem Laufwerksbuchstaben Plattennummer und Startversatz (IOCTL_VOLUME_GET_VOLUME_DISK_EXTENTS).
        var buchstaben = new List<(uint Nr, long Start, DriveInfo Di)>();
        // Each drive letter is opened as a volume. When the reply counts at least one extent, the
        // first extent's disk number (byte 8) and start offset (byte 16) are recorded. Volumes
        // that cannot be opened or queried are skipped.
        foreach (var di in DriveInfo.GetDrives())
        {
            try
            {
                using var h = File.OpenHandle(@"\\.\" + di.Name.TrimEnd('\\'), FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                byte[] puf = new byte[256];
                fixed (byte* p = puf) if (DeviceIoControl(h, 0x560000, 0, 0, (nint)p, (uint)puf.Length, out _, 0))
                {
                    if (BitConverter.ToUInt32(puf, 0) >= 1) buchstaben.Add((BitConverter.ToUInt32(puf, 8), BitConverter.ToInt64(puf, 16), di));
                }
            }
            catch { }
        }

        var erg = new System.Text.Json.Nodes.JsonArray();
        // Probes PhysicalDrive0 to 63; numbers that cannot be opened are skipped.
        for (uint nr = 0; nr < 64; nr++)
        {
            Microsoft.Win32.SafeHandles.SafeFileHandle h;
            try { h = File.OpenHandle(@"\\.\PhysicalDrive" + nr, FileMode.Open, FileAccess.Read, FileShare.ReadWrite); }
            catch { continue; }
            using (h)
            {
                // Defaults used when a query fails: size 0, 512-byte sectors, empty model.
                long groesse = 0; int sektor = 512; string modell = "";
                // The return value is ignored, so groesse stays 0 if the call fails.
                DeviceIoControl(h, 0x7405C, 0, 0, (nint)(&groesse), 8, out _, 0);
                byte[] geo = new byte[64];
                fixed (byte* p = geo) if (DeviceIoControl(h, 0x700A0, 0, 0, (nint)p, (uint)geo.Length, out _, 0))
                {
                    // The Int32 at byte 20 is accepted as sector size only when it is 512 or 4096.
                    int b = BitConverter.ToInt32(geo, 20);
                    if (b is 512 or 4096) sektor = b;
                }
                byte[] q = new byte[12];
                byte[] antwort = new byte[1024];
                // Reads an Int32 offset at o within the reply, then the zero-terminated ASCII text
                // found there. Offsets outside the buffer give "".
                string Text(int o)
                {
                    int off = BitConverter.ToInt32(antwort, o);
                    if (off <= 0 || off >= antwort.Length) return "";
                    int ende = Array.IndexOf(antwort, (byte)0, off);
                    return System.Text.Encoding.ASCII.GetString(antwort, off, (ende < 0 ? antwort.Length : ende) - off).Trim();
                }
                fixed (byte* pq = q) fixed (byte* pa = antwort)
                    if (DeviceIoControl(h, 0x2D1400, (nint)pq, 12, (nint)pa, (uint)antwort.Length, out _, 0))
                        modell = (Text(12) + " " + Text(16)).Trim();

                var p2 = new System.Text.Json.Nodes.JsonObject
                {
                    ["nr"] = nr, ["groesse"] = groesse, ["sektor"] = sektor,
                    ["modell"] = modell == "" ? "Platte " + nr : modell,
                };
                var teilListe = new System.Text.Json.Nodes.JsonArray();
                try
                {
                    // Partitions are parsed with the read-only device. Extended container entries
                    // are left out, and the rest are sorted by start.
                    var t = Engine.Lesen(new NurLesen(h, sektor, groesse));
                    p2["stil"] = t.Stil;
                    foreach (var e in t.Eintraege.Where(x => !x.Erweitert).OrderBy(x => x.Start))
                    {
                        // Byte offset is start sector times sector size. For example, 2048 × 512 =
                        // 1048576, which is compared with the volume's recorded start offset.
                        long offset = e.Start * t.Sektor;
                        var jp = new System.Text.Json.Nodes.JsonObject { ["offset"] = offset, ["groesse"] = e.Laenge * t.Sektor, ["name"] = e.Name };
                        // A letter belongs to a partition only if both the disk number and the
                        // exact byte offset match.
                        var buch = buchstaben.FirstOrDefault(x => x.Nr == nr && x.Start == offset);
                        if (buch.Di != null)
                        {
                            jp["buchstabe"] = buch.Di.Name.Substring(0, 1);
                            try
                            {
                                if (buch.Di.IsReady)
                                {
                                    jp["bezeichnung"] = buch.Di.VolumeLabel;
                                    jp["dateisystem"] = buch.Di.DriveFormat;
                                    jp["frei"] = buch.Di.AvailableFreeSpace;
                                }
                            }
                            catch { }
                        }
                        teilListe.Add(jp);
                    }
                }
                catch { p2["stil"] = ""; }
                p2["partitionen"] = teilListe;
                erg.Add(p2);
            }
        }
        return erg;
    }

    /// <summary>Dateien mit der Endung lanvedor_backup auf den Laufwerken suchen, bis drei Ordnerebenen tief.</summary>
    public static List<string> SicherungenSuchen(CancellationToken abbruch)
    {
        var treffer = new List<string>();
        // These folder names are skipped at every depth, not only at a drive's root.
        var auslassen = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        { "Windows", "Program Files", "Program Files (x86)", "ProgramData", "$Recycle.Bin", "System Volume Information", "Recovery", "$WinREAgent" };
        void Ordner(string pfad, int tiefe)
        {
            // Cancellation stops further descent; results found so far are still returned.
            if (abbruch.IsCancellationRequested) return;
            try { treffer.AddRange(Directory.EnumerateFiles(pfad, "*.lanvedor_backup")); } catch { }
            // The root is depth 0, so files are collected from depths 0 to 3 and no folder deeper
            // than that is opened.
            if (tiefe >= 3) return;
            try
            { foreach (var d in Directory.EnumerateDirectories(pfad)) if (!auslassen.Contains(Path.GetFileName(d))) Ordner(d, tiefe + 1); }
            catch { }
        }
        foreach (var di in DriveInfo.GetDrives())
        {
            // Optical, RAM and not-ready drives are skipped, as is any drive whose state query
            // throws.
            try { if (!di.IsReady || di.DriveType is DriveType.CDRom or DriveType.Ram) continue; }
            catch { continue; }
            Ordner(di.RootDirectory.FullName, 0);
        }
        return treffer;
    }

    /// <summary>Erkennt, ob die Software in einer Windows-PE-Umgebung läuft (nicht in einer gewöhnlichen Windows-Sitzung).</summary>
    public static bool InWindowsPe()
    {
        try
        {
            // True when this registry key is present; any error counts as not Windows PE.
            using var k = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\MiniNT");
            return k != null;
        }
        catch { return false; }
    }

    /// <summary>
    /// The last non-empty trimmed line of tool output, or "" if there is none.
    /// </summary>
    private static string Letzte(string aus) =>
        aus.Split('\n').Select(z => z.Trim()).LastOrDefault(z => z.Length > 0) ?? "";

    /// <summary>Kopiert eine Datei in großen Blöcken und meldet den Fortschritt.</summary>
    private static void Kopieren(string von, string nach, Action<long, long> melden, CancellationToken abbruch)
    {
        using var quelle = new FileStream(von, FileMode.Open, FileAccess.Read, FileShare.Read, 1024 * 1024);
        using var ziel = new FileStream(nach, FileMode.Create, FileAccess.Write, FileShare.None, 1024 * 1024);
        var puffer = new byte[4 * 1024 * 1024];
        // Progress is reported after every 4 MiB block. Cancellation is checked before each write,
        // which leaves a partial target file behind.
        long erledigt = 0, gesamt = quelle.Length;
        int n;
        while ((n = quelle.Read(puffer, 0, puffer.Length)) > 0)
        {
            abbruch.ThrowIfCancellationRequested();
            ziel.Write(puffer, 0, n);
            erledigt += n;
            melden(erledigt, gesamt);
        }
    }

    /// <summary>Die GUID eines neu angelegten Starteintrags aus der Ausgabe von bcdedit.</summary>
    internal static string GuidLesen(string aus)
    {
        // Takes the first braced 36-character GUID in the output and throws if none appears.
        var g = System.Text.RegularExpressions.Regex.Match(aus, @"\{[0-9a-fA-F-]{36}\}").Value;
        if (g == "") throw new Exception("Der Starteintrag ließ sich nicht anlegen.");
        return g;
    }

    /// <summary>Gerätezugriff für die Plattenübersicht: nur lesend über ein geöffnetes Handle.</summary>
    private sealed class NurLesen(Microsoft.Win32.SafeHandles.SafeFileHandle h, int sektor, long groesse) : Engine.IGeraet
    {
        public int Sektor { get; } = sektor;
        public long Groesse { get; } = groesse;
        public void Lesen(long o, Span<byte> z)
        {
            // A read that returns fewer bytes than the span asks for throws, so the parser never
            // sees partial sectors.
            if (RandomAccess.Read(h, z, o) != z.Length) throw new IOException("Kurzer Lesevorgang");
        }
        public void Schreiben(long o, ReadOnlySpan<byte> q) => throw new InvalidOperationException("Nur lesen");
        public void Sichern() { }
        public void Dispose() { }
    }
}
