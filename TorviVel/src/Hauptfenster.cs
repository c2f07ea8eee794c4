using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Nodes;
using TorviVel.Kern;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace TorviVel;

/// Das Hauptfenster: ein WebView2 im eigenen randlosen Fenster. Die Bedienoberfläche kommt
/// aus eingebetteten Ressourcen des Programms — kein Webserver.
internal sealed class Hauptfenster : Form, IHost
{
    private readonly Dienst dienst;
    private readonly NotifyIcon symbol = new();
    private readonly Menue menueFarben = new();
    private readonly FileSystemWatcher? aufrufe;
    private readonly string daten;
    private readonly bool admin;
    private readonly bool konsole;
    private LanvedorGemeinsam.LanvedorStartBild? startBild;
    private WebView2 web;
    private bool bereit, wirklichBeenden, symbolHinweis, zeigenErlaubt;
    private Color akzent = Color.FromArgb(24, 200, 255);
    private JsonObject? ersterAufruf;
    private bool webGestartet;
    private const string Adresse = "https://oberflaeche.example/";
    private string? offeneSeite;
    private Label? webFehler;
    private FormWindowState vorMin = FormWindowState.Maximized;

    private const int WM_SIZE = 0x0005;
    private const int WM_QUERYENDSESSION = 0x0011;
    private const int WM_NCCALCSIZE = 0x0083;
    private const int WM_NCLBUTTONDOWN = 0x00A1;
    private const int WM_DEVICECHANGE = 0x0219;
    private const int HTCAPTION = 2;
    private const int HTLEFT = 10;
    private const int HTRIGHT = 11;
    private const int HTTOP = 12;
    private const int HTTOPLEFT = 13;
    private const int HTTOPRIGHT = 14;
    private const int HTBOTTOM = 15;
    private const int HTBOTTOMLEFT = 16;
    private const int HTBOTTOMRIGHT = 17;
    private const int SM_CXSIZEFRAME = 32;
    private const int SM_CYSIZEFRAME = 33;
    private const int SM_CXPADDEDBORDER = 92;
    private const int SW_SHOWMAXIMIZED = 3;
    private const int SW_RESTORE = 9;

    [DllImport("user32.dll")] private static extern bool ReleaseCapture();
    [DllImport("user32.dll")] private static extern nint SendMessage(nint h, int msg, nint w, nint l);
    [DllImport("user32.dll")] private static extern int GetSystemMetrics(int i);
    [DllImport("user32.dll")] private static extern bool IsZoomed(nint h);
    [DllImport("dwmapi.dll")] private static extern int DwmSetWindowAttribute(nint h, int attr, ref int wert, int groesse);
    [DllImport("dwmapi.dll")] private static extern int DwmExtendFrameIntoClientArea(nint h, ref Raender r);
    [DllImport("user32.dll")] private static extern bool ShowWindow(nint h, int befehl);
    [DllImport("user32.dll")] private static extern bool SetForegroundWindow(nint h);
    [DllImport("user32.dll")] private static extern nint GetForegroundWindow();
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern bool ShutdownBlockReasonCreate(nint h, string grund);
    [DllImport("user32.dll")] private static extern bool ShutdownBlockReasonDestroy(nint h);
    [DllImport("user32.dll")] private static extern bool ExitWindowsEx(uint art, uint grund);

    private struct Raender
    {
        public int l;
        public int r;
        public int o;
        public int u;
    }

    private struct Rechteck
    {
        public int l;
        public int o;
        public int r;
        public int u;
    }

    public Hauptfenster(string daten, bool imTray, bool admin, string laufwerk, string aktion, string? datei = null, bool konsole = false)
    {
        this.daten = daten;
        this.admin = admin;
        this.konsole = konsole;
        if (konsole) imTray = false;                              // das Backup-Programm hat kein Infobereich-Symbol
        // A start call is kept only if at least one of drive, file or action is non-empty.
        if (!string.IsNullOrEmpty(laufwerk) || !string.IsNullOrEmpty(datei) || aktion != "")
            ersterAufruf = new JsonObject { ["laufwerk"] = laufwerk ?? "", ["aktion"] = aktion, ["datei"] = datei ?? "" };
        Text = konsole ? "LANVEDOR Backup" : "TorviVel";
        try { Icon = konsole ? (BackupSymbol() ?? Icon.ExtractAssociatedIcon(Application.ExecutablePath)!) : Icon.ExtractAssociatedIcon(Application.ExecutablePath)!; } catch { }
        FormBorderStyle = FormBorderStyle.Sizable;                // eigene Titelleiste, der Rahmen entfällt über WM_NCCALCSIZE
        MinimumSize = new Size(1000, 640);
        StartPosition = FormStartPosition.Manual;

        dienst = new Dienst(daten, this);
        BackColor = Farbe(dienst.Einstellungen.Text("hgFarbe", "#070d16"));

        web = new WebView2 { Dock = DockStyle.Fill, DefaultBackgroundColor = BackColor };
        Controls.Add(web);
        Lage();
        dienst.Ereignis += Senden;

        if (!konsole) Infobereich();
        // Kontextmenü-Eintrag im Explorer — nur, wenn das Programm unter den Programmordnern installiert ist.
        string exe = Application.ExecutablePath;
        // The trailing backslash keeps a sibling folder such as "C:\Program Files Extra" from
        // counting as installed. Empty folder paths never match.
        if (!konsole && new[] { Environment.SpecialFolder.ProgramFiles, Environment.SpecialFolder.ProgramFilesX86 }
            .Select(Environment.GetFolderPath).Any(pf => pf != "" && exe.StartsWith(pf.TrimEnd('\\') + "\\", StringComparison.OrdinalIgnoreCase)))
            WindowsEinbindung.Kontextmenue(dienst.Schalter("kontextmenue", true), dienst.Einstellungen.Text("sprache", "de") == "en");

        if (!konsole)
        {
            // Aufrufe des Backup-Programms per Datei — ohne Doppelstart der Anwendung. Alte Reste weg.
            try
            {
                Directory.CreateDirectory(Start.Aufrufordner);
                // Leftover call files are deleted before the watcher starts, so old calls are
                // never replayed.
                foreach (string f in Directory.GetFiles(Start.Aufrufordner)) { try { File.Delete(f); } catch { } }
                aufrufe = new FileSystemWatcher(Start.Aufrufordner, "*.json") { EnableRaisingEvents = true, NotifyFilter = NotifyFilters.FileName };
                // Watcher events arrive on a thread-pool thread and are handed to the UI thread.
                aufrufe.Renamed += (_, e) => BeginInvoke(() => AufrufLesen(e.FullPath));    // fertig geschrieben (temp → endgültig)
                aufrufe.Created += (_, e) => BeginInvoke(() => AufrufLesen(e.FullPath));
            }
            catch { }
        }

        Load += async (_, _) => WebStarten();
        FormClosing += Schliessen;

        // Im Infobereich startet das Programm versteckt.
        if (imTray && dienst.Schalter("fensterBeimStart", false)) imTray = false;
        // This stays false until Nachvorn runs. SetVisibleCore relies on it.
        zeigenErlaubt = !imTray;       // gewünscht versteckt → verhindert das Zeigen, bis das Programm bereit ist
        try { startBild = new LanvedorGemeinsam.LanvedorStartBild(this, Text, Icon, BackColor, Farbe(dienst.Einstellungen.Text("akzentFarbe", "#18c8ff")),
            dienst.Einstellungen.Text("sprache", "de") == "en", 4, !imTray); }
        catch { startBild = null; }
        if (imTray)
        {
            // Fenster unsichtbar anlegen, WebView2 aber vorher warmlaufen lassen — sonst erscheint erst beim Öffnen eine weiße Fläche
            CreateHandle();
            var vorladen = new System.Windows.Forms.Timer { Interval = 20000 };   // ohne Öffnen nach 20 s vorladen
            // Started hidden, WebView2 is loaded after 20 s, unless Nachvorn has already started
            // it.
            vorladen.Tick += (_, _) => { vorladen.Stop(); vorladen.Dispose(); if (!IsDisposed && !webGestartet) WebStarten(); };
            vorladen.Start();
        }
        else Shown += (_, _) => Nachvorn();                       // zum Start nach vorn holen

        if (!konsole) WindowsEinbindung.AlteAufgabeWeg();

        // Lizenz nachprüfen — gleich beim Start, danach regelmäßig.
        _ = Task.Run(async () =>
        {
            // The loop ends once the window is disposed. Failed checks are retried after 30
            // minutes, and successful ones after 24 hours.
            while (!IsDisposed)
            {
                bool ok = true;
                try { dienst.Melden("lizenz", await dienst.Lizenz.Nachpruefen()); ok = dienst.Lizenz.LetztePruefungErreicht; }
                catch { ok = false; }
                // Gelang die letzte Prüfung, reicht ein Tag; schlug sie fehl (offline), erneut nach 30 Minuten.
                await Task.Delay(ok ? TimeSpan.FromHours(24) : TimeSpan.FromMinutes(30));
            }
        });
    }

    /// <summary>
    /// While hiding is requested, every attempt to show the window becomes a hide. The handle is
    /// still created so that BeginInvoke, WndProc and the tray work before the window is first
    /// shown.
    /// </summary>
    protected override void SetVisibleCore(bool value)
    {
        // Im Infobereich gestartet bleibt das Fenster versteckt — auch wenn Windows es über seine Startposition (SW_SHOWNORMAL) zeigen will
        if (!zeigenErlaubt) { value = false; if (!IsHandleCreated) CreateHandle(); }
        base.SetVisibleCore(value);
    }

    /// <summary>Startet den WebView2-Bereich. Fehlt die Laufzeit (z.B. Windows Sandbox), bietet es den Download an.</summary>
    private async void WebStarten()
    {
        // The guard keeps Load, the preload timer and Nachvorn from starting WebView2 twice. It is
        // cleared again at the end after three failures, so a later Nachvorn can try once more.
        if (webGestartet) return; webGestartet = true;
        Exception? letzter = null;
        for (int versuch = 1; versuch <= 3; versuch++)
        {
            try { await Einrichten(); return; }
            catch (Exception e)
            {
                letzter = e; try { File.AppendAllText(Path.Combine(daten, "fehler.log"), DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "  WebView2-Start Versuch " + versuch + ": " + e.Message + Environment.NewLine); } catch { }
                if (IsDisposed) return;
                // The waits are 1.5 s, 3 s and 4.5 s, which comes to 9 s before the error text is
                // shown.
                await Task.Delay(1500 * versuch);                 // kurz warten — oft ist der Zugriff gleich wieder frei
                if (IsDisposed) return;
                // Den WebView2-Bereich neu anlegen — ein fehlgeschlagener Versuch hinterlässt sonst einen defekten Zustand
                try { Controls.Remove(web); web.Dispose(); web = new WebView2 { Dock = DockStyle.Fill, DefaultBackgroundColor = BackColor }; Controls.Add(web); } catch { }
            }
        }
        bool en = dienst.Einstellungen.Text("sprache", "de") == "en";
        webFehler = new Label
        {
            Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleCenter,
            ForeColor = Color.White, BackColor = BackColor, Font = new Font("Segoe UI", 12F),
            Text = (en
                ? "The window could not be started. Please close TorviVel via the icon in the notification area and start it again.\n\nDetails: "
                : "Das Fenster konnte nicht gestartet werden. Bitte TorviVel über das Symbol im Infobereich beenden und neu starten.\n\nDetails: ")
                + letzter?.Message
        };
        Controls.Add(webFehler); webFehler.BringToFront();
        startBild?.Fertig();
        webGestartet = false;
    }

    private static Color Farbe(string hex) { try { return ColorTranslator.FromHtml(hex); } catch { return Color.FromArgb(7, 13, 22); } }

    /// <summary>Ein Aufruf ist da: Datei einlesen, Fenster zeigen, an die Oberfläche weitergeben.</summary>
    private void AufrufLesen(string pfad)
    {
        try
        {
            if (!File.Exists(pfad)) return;
            var a = System.Text.Json.Nodes.JsonNode.Parse(File.ReadAllText(pfad)) as JsonObject;
            // The file is deleted after reading, so a Created event followed by a Renamed event
            // for the same file is handled only once.
            File.Delete(pfad);
            bool war = a is not null && (((string?)a["laufwerk"] ?? "") != ""
                || ((string?)a["datei"] ?? "") != "" || ((string?)a["aktion"] ?? "") != "");
            // Before the interface is ready, only the latest call is kept. It is handed over in
            // "bereit".
            if (war && !bereit) ersterAufruf = a;     // vor dem Start gestellt — der Oberfläche beim Bereitmelden übergeben
            Nachvorn();
            if (war && bereit) Senden(JsonSerializer.Serialize(new { e = "aufruf", d = a }));
        }
        catch { }
    }

    // ---- Fenster ----

    private void Lage()
    {
        var area = Screen.PrimaryScreen!.WorkingArea;
        // The default is 1400 × 880, centred in the primary working area. With a working area of
        // 1920 × 1040 at 0,0, it lands at 260, 80.
        var liegt = new Rectangle(area.X + (area.Width - 1400) / 2, area.Y + (area.Height - 880) / 2, Math.Min(1400, area.Width), Math.Min(880, area.Height));
        // zuletzt gemerkte Lage — aber nur, wenn sie auf einem vorhandenen Bildschirm mindestens 800×500 sichtbar ist
        try
        {
            if (dienst.Einstellungen.Alle()["fenster"] is JsonObject f)
            {
                var g = new Rectangle((int)f["x"]!, (int)f["y"]!, (int)f["b"]!, (int)f["h"]!);
                // Saved bounds are used only if they touch some working area and are at least 800
                // × 500. Otherwise the centred default stays.
                if (Screen.AllScreens.Any(s => s.WorkingArea.IntersectsWith(g)) && g.Width >= 800 && g.Height >= 500) liegt = g;
            }
        }
        catch { }
        Bounds = liegt;
        // WindowState is set only after Bounds. Windows then maximizes on the screen that holds
        // those bounds.
        WindowState = FormWindowState.Maximized;   // ohne Rahmen Vollbild erst setzen, wenn das Fenster an der Stelle steht und Windows ihren Bildschirm gewählt hat
        vorMin = FormWindowState.Maximized;
    }

    // ---- Oberfläche ----

    private async Task Einrichten()
    {
        // Die Laufzeit ist Pflicht — fehlt sie, kann dieses Fenster nicht angezeigt werden.
        string? version = null;
        try { version = CoreWebView2Environment.GetAvailableBrowserVersionString(null, null); } catch { }
        if (string.IsNullOrEmpty(version))
        {
            startBild?.Fertig();
            bool en = dienst.Einstellungen.Text("sprache", "de") == "en";
            if (MessageBox.Show(this, en
                ? "TorviVel needs the Microsoft WebView2 runtime. It comes with Windows 11 and is free for Windows 10.\n\nOpen the download page now?"
                : "TorviVel braucht die Microsoft WebView2-Laufzeit. Sie ist bei Windows 11 dabei und für Windows 10 kostenlos.\n\nJetzt die Downloadseite öffnen?",
                "TorviVel", MessageBoxButtons.YesNo, MessageBoxIcon.Information) == DialogResult.Yes)
                Oeffnen("https://go.microsoft.com/fwlink/p/?LinkId=2124703");
            wirklichBeenden = true; Close();
            return;
        }
        // WebView2-Benutzerdaten unter LocalAppData; ist TORVIVEL_DATEN gesetzt, im Datenordner
        string datenverzeichnis = (Environment.GetEnvironmentVariable("TORVIVEL_DATEN") is { Length: > 0 })
            ? Path.Combine(daten, konsole ? "WebView2-Backup" : "WebView2")
            : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "TorviVel", konsole ? "WebView2-Backup" : "WebView2");    // das Backup-Programm getrennt, sonst sperren sich beide ihren WebView2-Ordner
        var umgebung = await CoreWebView2Environment.CreateAsync(null, datenverzeichnis,
            new CoreWebView2EnvironmentOptions("--accept-lang=de-DE,de,en-US,en"));
        await web.EnsureCoreWebView2Async(umgebung);
        startBild?.Schritt(2);

        var w = web.CoreWebView2;
        bool entwickler = Environment.GetEnvironmentVariable("TORVIVEL_ENTWICKLER") == "1";   // sauberes Fenster heißt kein offenes WebView2-Kontextmenü
        w.Settings.AreDefaultContextMenusEnabled = entwickler;
        w.Settings.AreDevToolsEnabled = entwickler;
        w.Settings.IsStatusBarEnabled = false;           // keine Link-/Zielleisten aus dem WebView2
        w.Settings.IsZoomControlEnabled = false;
        w.Settings.AreBrowserAcceleratorKeysEnabled = false; // keine Browser-Tasten im lokalen Fenster
        w.Settings.IsGeneralAutofillEnabled = false;
        w.Settings.IsPasswordAutosaveEnabled = false;
        // Unsere Seiten kommen aus dem eingebauten Programm — ihr eigener lokaler Ursprung
        w.AddWebResourceRequestedFilter(Adresse + "*", CoreWebView2WebResourceContext.All);
        w.WebResourceRequested += Datei;
        w.WebMessageReceived += Nachricht;
        w.NavigationCompleted += (_, _) => startBild?.Schritt(3);    // die Seite ist angezeigt — bis hierhin zaehlt der Fortschritt
        w.NewWindowRequested += (_, e) => { e.Handled = true; if (e.Uri.StartsWith("https://")) Oeffnen(e.Uri); };   // <a target="_blank"> öffnet sicher im Browser
        // Only addresses under Adresse stay in the window. Other https addresses open in the
        // default browser, and everything else is cancelled silently.
        w.NavigationStarting += (_, e) => { if (!e.Uri.StartsWith(Adresse)) { e.Cancel = true; if (e.Uri.StartsWith("https://")) Oeffnen(e.Uri); } }; // kein Wegnavigieren von der Oberfläche

        // Fehlermeldung eines früheren Versuchs entfernen
        if (webFehler is not null) { Controls.Remove(webFehler); webFehler.Dispose(); webFehler = null; }

        w.Navigate(Adresse + "index.html");
    }

    /// <summary>Liefert die Oberfläche aus den eingebetteten Ressourcen — ausschließlich im Arbeitsspeicher.</summary>
    private void Datei(object? s, CoreWebView2WebResourceRequestedEventArgs e)
    {
        // Only the path is used, and the query is ignored. "/" maps to index.html, and
        // "/css/a.css" is looked up as resource "ui/css/a.css", with backslashes in resource names
        // treated as slashes.
        string pfad = new Uri(e.Request.Uri).AbsolutePath.TrimStart('/'); if (pfad == "") pfad = "index.html";
        System.Reflection.Assembly programm = typeof(Hauptfenster).Assembly;
        string? res = programm.GetManifestResourceNames().FirstOrDefault(n => n.Replace('\\', '/') == "ui/" + pfad);
        if (res is null)
        {
            e.Response = web.CoreWebView2.Environment.CreateWebResourceResponse(null, 404, "Not Found", "");
            return;
        }
        string art = Path.GetExtension(pfad).ToLowerInvariant() switch
        {
            ".html" => "text/html; charset=utf-8",
            ".js" => "text/javascript; charset=utf-8",
            ".css" => "text/css; charset=utf-8",
            ".svg" => "image/svg+xml",
            ".png" => "image/png",
            ".ico" => "image/x-icon",
            _ => "application/octet-stream"
        };
        // The response is built from the resource stream. Headers are separated by "\n", and
        // no-store keeps WebView2 from serving an older cached copy.
        e.Response = web.CoreWebView2.Environment.CreateWebResourceResponse(
            programm.GetManifestResourceStream(res), 200, "OK", "Content-Type: " + art + "\nCache-Control: no-store");
    }

    private void Nachricht(object? s, CoreWebView2WebMessageReceivedEventArgs e)
    {
        string roh;
        try { roh = e.TryGetWebMessageAsString(); } catch { return; }
        JsonObject nachricht;
        try { nachricht = JsonNode.Parse(roh)!.AsObject(); } catch { return; }
        string m = (string?)nachricht["m"] ?? "";

        // Window commands run right here on the UI thread. The reply carries the same id. m[8..]
        // drops the eight characters of "fenster.".
        if (m.StartsWith("fenster."))   // Fenstersteuerung — antwortet direkt
        {
            long id = (long?)nachricht["id"] ?? 0;
            string was = m[8..];
            var p = nachricht["p"] as JsonObject ?? new JsonObject();
            object? werte = Fenster(was, p);
            Senden(JsonSerializer.Serialize(new { id, ok = true, d = werte }));
            return;
        }

        // All other requests go to the service on the thread pool, so a slow call never blocks the
        // window. Its raw result is posted back as it is.
        _ = Task.Run(async () =>
        {
            Senden(await dienst.Aufruf(roh));
        });
    }

    private void Senden(string json)
    {
        if (IsDisposed) return;
        // A message that starts exactly with {"e":"beenden" is not forwarded. It quits the program
        // on the UI thread. This depends on "e" being serialized as the first property.
        if (json.StartsWith("{\"e\":\"beenden\"")) { try { BeginInvoke(Beenden); } catch { } return; }
        // Senden may be called from worker threads, so posting is marshalled to the UI thread.
        // Before the handle exists BeginInvoke throws, and the message is dropped.
        try { BeginInvoke(() => { if (!IsDisposed) web.CoreWebView2?.PostWebMessageAsString(json); }); } catch { }
    }

    /// <summary>Die Fensterbefehle der eingebauten Oberfläche (eigene Titelleiste statt WebView2-Drag).</summary>
    private object? Fenster(string was, JsonObject p)
    {
        switch (was)
        {
            case "bereit":
                bereit = true;
                // The pending call is handed over exactly once. The field is cleared so a second
                // "bereit" does not replay it.
                var ersterAufruf = this.ersterAufruf;
                this.ersterAufruf = null;
                // The page is queued through BeginInvoke, and Senden queues once more. Both steps
                // land behind the reply to "bereit", so the interface gets its start data before
                // the page request.
                if (offeneSeite is string sp) { offeneSeite = null; BeginInvoke(() => Senden(JsonSerializer.Serialize(new { e = "seite", d = sp }))); }
                return new { max = WindowState == FormWindowState.Maximized, admin, aufruf = ersterAufruf, konsole };
            case "fertig": startBild?.Fertig(); break;        // Programm richtig geöffnet → der Start-Aufsteller blendet aus
            case "min": WindowState = FormWindowState.Minimized; break;
            case "hintergrund":     // das Backup-Programm wird nur minimiert, sonst in den Infobereich
                if (konsole) { WindowState = FormWindowState.Minimized; break; }
                LageMerken(); Hide(); break;
            case "meldung":   // Sprechblase am Symbol — wenn das Fenster nicht vorn steht
                if (!konsole && !Visible && symbol.Visible)
                    symbol.ShowBalloonTip(6000, Text, (string?)p["text"] ?? "",
                        (bool?)p["ok"] == false ? ToolTipIcon.Warning : ToolTipIcon.Info);
                break;
            case "max": WindowState = WindowState == FormWindowState.Maximized ? FormWindowState.Normal : FormWindowState.Maximized; break;
            case "zu": Close(); break;
            case "beenden": Beenden(); break;
            case "ziehen": Systemschleife(HTCAPTION); break;
            case "groesse":
                int rand = (string?)p["r"] switch { "l" => HTLEFT, "r" => HTRIGHT, "o" => HTTOP, "lo" => HTTOPLEFT, "ro" => HTTOPRIGHT, "u" => HTBOTTOM, "lu" => HTBOTTOMLEFT, "ru" => HTBOTTOMRIGHT, _ => 0 };
                Systemschleife(rand);
                break;
            case "farbe":
                string? akz = (string?)p["akzent"];
                if (akz is { Length: > 0 })
                {
                    akzent = Farbe(akz);
                    // The accent colour is written only when it has changed.
                    if (dienst.Einstellungen.Text("akzentFarbe", "") != akz) dienst.Einstellungen.Setzen("akzentFarbe", JsonValue.Create(akz)!);
                }
                BackColor = Farbe((string?)p["hg"] ?? "#070d16");
                web.DefaultBackgroundColor = BackColor;
                dienst.Einstellungen.Setzen("hgFarbe", JsonValue.Create((string?)p["hg"] ?? "#070d16")!);
                break;
            case "sprache": WindowsEinbindung.Kontextmenue(dienst.Schalter("kontextmenue", true), (string?)p["s"] == "en"); break;  // Explorer-Eintrag mitziehen
        }
        return new { max = WindowState == FormWindowState.Maximized };
    }

    private void Systemschleife(int ht)
    {
        // Resizing is ignored while maximized, and an unknown edge gives 0 and is ignored too.
        // Dragging by the caption stays allowed.
        if (ht == 0 || (WindowState == FormWindowState.Maximized && ht != HTCAPTION)) return;
        // The WebView2 holds the mouse capture. After releasing it, a faked non-client click lets
        // Windows run its own move or size loop.
        ReleaseCapture();
        SendMessage(Handle, WM_NCLBUTTONDOWN, ht, 0);
    }

    // ---- Randlosigkeit ----

    protected override void OnHandleCreated(EventArgs e)
    {
        base.OnHandleCreated(e);
        int rund = 2;
        // A value of 2 asks for rounded corners. The final argument is the byte size of the int.
        DwmSetWindowAttribute(Handle, 33 /*DWMWA_WINDOW_CORNER_PREFERENCE*/, ref rund, 4);
        // A zero frame would lose the DWM shadow, so one pixel is kept at the top.
        var raender = new Raender { l = 0, r = 0, o = 1, u = 0 };   // oben 1 px → Aero-Schatten
        DwmExtendFrameIntoClientArea(Handle, ref raender);
    }

    protected override void WndProc(ref Message m)
    {
        if (TorviVel.ShellMenue.Nachricht(ref m)) return;   // Menünachrichten des Explorer-Kontextmenüs
        // Returning zero for this message with WParam set makes the whole window client area, so
        // the standard frame and caption disappear while FormBorderStyle stays Sizable for
        // resizing and snapping. A maximized window is placed beyond the screen by its frame
        // thickness, so the rectangle is shrunk by that amount on each side. For example, a size
        // frame of 4 and a padded border of 4 cut 8 px from every edge.
        if (m.Msg == WM_NCCALCSIZE && m.WParam != 0)
        {
            // Maximiert den unsichtbaren Rahmen abziehen, sonst ragt das Fenster über den Bildschirm
            if (IsZoomed(Handle))
            {
                var ncp = Marshal.PtrToStructure<Rechteck>(m.LParam);
                int bx = GetSystemMetrics(SM_CXSIZEFRAME) + GetSystemMetrics(SM_CXPADDEDBORDER);
                int by = GetSystemMetrics(SM_CYSIZEFRAME) + GetSystemMetrics(SM_CXPADDEDBORDER);
                ncp.l += bx; ncp.r -= bx; ncp.o += by; ncp.u -= by;
                Marshal.StructureToPtr(ncp, m.LParam, false);
            }
            m.Result = IntPtr.Zero;
            return;
        }

        // A zero result to WM_QUERYENDSESSION asks Windows to hold the sign-out. This happens only
        // while AbmeldeSicherung reports work still pending. Without ENDSESSION_LOGOFF in lParam
        // Windows is shutting down or restarting.
        if (m.Msg == WM_QUERYENDSESSION && !konsole && AbmeldeSicherung((m.LParam & 0x80000000) == 0)) { m.Result = IntPtr.Zero; return; }   // Sperre anmelden, Sicherung laeuft, dann abmelden/herunterfahren

        // Device changes reach the interface only once it has reported ready, and only for the
        // three event codes named.
        if (m.Msg == WM_DEVICECHANGE && bereit /*DBT_DEVNODES_CHANGED|DEVICEARRIVAL|DEVICEREMOVECOMPLETE*/
            && (long)m.WParam is 0x0007 or 0x8000 or 0x8004)
            Senden(JsonSerializer.Serialize(new { e = "geraete", d = (long)m.WParam }));

        base.WndProc(ref m);

        // vorMin remembers the last state that was not minimized. Nachvorn restores to it.
        if (m.Msg == WM_SIZE && WindowState != FormWindowState.Minimized) vorMin = WindowState;   // vor Minimieren NICHT überschreiben
        if (m.Msg == WM_SIZE && bereit) Senden(JsonSerializer.Serialize(new { e = "fenster", d = new { max = WindowState == FormWindowState.Maximized } }));
    }

    private bool abmeldungLaeuft, abmeldungFertig;

    /// <summary>Windows will sich abmelden oder herunterfahren — Backups mit Plan „Abmeldung" noch nachholen.</summary>
    private bool AbmeldeSicherung(bool herunterfahren)
    {
        // This is a three-step state. The first query starts the sign-out jobs and blocks. Later
        // queries block while the jobs run. Once they are done, the next query passes.
        if (abmeldungFertig) return false;            // Backups gelaufen — das Herunterfahren kommt diesmal durch
        if (abmeldungLaeuft) return true;             // die Backups laufen noch — Abmeldung hinhalten
        var auftraege = Kern.Sicherungen.Alle(dienst.Einstellungen).OfType<JsonObject>().Where(o => (string?)o["plan"] == "abmeldung")
            .Select(o => (string?)o["id"]).ToList();
        // Without jobs planned for sign-out, or without permission from the licence, Windows ends
        // the session normally and nothing is blocked.
        if (auftraege.Count == 0 || !dienst.Lizenz.Darf()) return false;   // nichts zu tun → Windows schließt normal
        abmeldungLaeuft = true;
        bool en = dienst.Einstellungen.Text("sprache", "de") == "en";
        ShutdownBlockReasonCreate(Handle, en ? "TorviVel is backing up. Windows signs out afterwards." : "TorviVel sichert. Danach meldet Windows ab.");
        Task.Run(() =>
        {
            foreach (string id in auftraege)
                Kern.Sicherungen.OhneFenster(daten, id);
            // This runs back on the UI thread after every job has returned. It removes the block
            // reason, marks the run as done so the next WM_QUERYENDSESSION is let through, then
            // starts the sign-out itself with flags 0, or the shutdown. Windows does not say whether
            // a shutdown or a restart was asked for, so both end in a shutdown.
            BeginInvoke(() =>
            {
                ShutdownBlockReasonDestroy(Handle); abmeldungFertig = true;
                if (herunterfahren) Process.Start(new ProcessStartInfo("shutdown.exe", "/s /t 0") { CreateNoWindow = true }); else ExitWindowsEx(0, 0);   // danach selbst abmelden bzw. herunterfahren
            });
        });
        return true;
    }

    // ---- Hauptfenster + Infobereich ----

    private void Nachvorn()
    {
        zeigenErlaubt = true;
        // WebStarten is started here only once the form has been created. Before that, Load will
        // start it.
        if (!webGestartet && IsHandleCreated && Created) WebStarten();   // ohne Vorladen versteckt gestartet — jetzt nachholen
        Show();
        ShowInTaskbar = true;
        if (WindowState == FormWindowState.Minimized) WindowState = vorMin;

        // SW_RESTORE stellt den richtigen Zustand her (normal oder maximiert).
        // TopMost kurz umschalten durchbricht den Fokus-Schutz von Windows und holt das Fenster nach vorn.
        ShowWindow(Handle, IsZoomed(Handle) ? SW_SHOWMAXIMIZED : SW_RESTORE);

        TopMost = true; TopMost = false;
        SetForegroundWindow(Handle);
        Activate(); BringToFront();
    }

    private void Infobereich()
    {
        try { symbol.Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); }
        catch { symbol.Icon = SystemIcons.Application; }
        symbol.Text = "TorviVel";
        // Der Tooltip lebt vom aktuellen Sicherungsstand — regelmäßig nachziehen
        var takt = new System.Windows.Forms.Timer { Interval = 2000 };
        takt.Tick += (_, _) =>
        {
            bool en = dienst.Einstellungen.Text("sprache", "de") == "en";
            string t = dienst.SicherungLaeuft
                ? $"TorviVel – {(en ? "Backup running" : "Backup läuft")}{(dienst.SProzent >= 0 ? $" {dienst.SProzent} %" : " …")}"
                : "TorviVel";
            if (symbol.Text != t) symbol.Text = t.Length > 63 ? t[..63] : t;     // historisches 63-Zeichen-Limit von NotifyIcon.Text
        };
        takt.Start();
        var menue = Menue.Neu(menueFarben);
        menue.Opening += (_, _) =>
        {
            bool en = dienst.Einstellungen.Text("sprache", "de") == "en";
            menueFarben.Hg = BackColor; menueFarben.Akzent = akzent;
            menue.Items.Clear();
            if (dienst.SicherungLaeuft)       // eine Datei wird gesichert — als Erstes zeigen, wie es weit ist
            {
                menue.Items.Add(Menue.Eintrag((en ? "Backup running" : "Backup läuft") + (dienst.SProzent >= 0 ? $" ({dienst.SProzent} %)" : "")
                    + (en ? " – show" : " – anzeigen"), (_, _) => Seite("laufAnzeigen"), true));
                menue.Items.Add(new ToolStripSeparator());
            }
            menue.Items.Add(Menue.Eintrag(en ? "Open TorviVel" : "TorviVel öffnen", (_, _) => Nachvorn(), !dienst.SicherungLaeuft));
            menue.Items.Add(Menue.Eintrag(en ? "Disk health (SMART)" : "Gesundheit der Platten (SMART)", (_, _) => Seite("gesundheit"), false));
            menue.Items.Add(new ToolStripSeparator());
            menue.Items.Add(Menue.Eintrag(en ? "Back up now …" : "Backup jetzt …", (_, _) => Seite("backupJetzt"), false));
            menue.Items.Add(Menue.Eintrag(en ? "Open backup …" : "Backup öffnen …", (_, _) => Seite("backupOeffnen"), false));
            menue.Items.Add(Menue.Eintrag(en ? "Manage backups" : "Backups verwalten", (_, _) => Seite("backups"), false));
            menue.Items.Add(new ToolStripSeparator());
            menue.Items.Add(Menue.Eintrag(en ? "Check for updates" : "Nach Updates suchen", (_, _) => Seite("update"), false));
            menue.Items.Add(Menue.Eintrag(en ? "Settings" : "Einstellungen", (_, _) => Seite("einstellungen"), false));
            menue.Items.Add(Menue.Eintrag(en ? "Help" : "Hilfe", (_, _) => Seite("hilfe"), false));
            menue.Items.Add(new ToolStripSeparator());
            menue.Items.Add(Menue.Eintrag(en ? "Quit" : "Beenden", (_, _) => Beenden(), false));
        };
        // An empty strip is not shown, so one placeholder is needed for Opening to fire and build
        // the real items.
        menue.Items.Add(new ToolStripMenuItem("TorviVel"));   // wird in Opening ersetzt
        symbol.ContextMenuStrip = menue;
        // A left click hides the window only if it is visible, not minimized and in the
        // foreground. Otherwise a running backup is shown, or the window is brought to the front.
        symbol.MouseClick += (_, e) => { if (e.Button == MouseButtons.Left) { if (Visible && WindowState != FormWindowState.Minimized && GetForegroundWindow() == Handle) Hide(); else if (dienst.SicherungLaeuft) Seite("laufAnzeigen"); else Nachvorn(); } };
        symbol.Visible = true;
    }

    /// <summary>Eine Seite im Hauptfenster ist angefordert — bei geöffnetem Fenster direkt, sonst beim Start.</summary>
    private void Seite(string was)
    {
        if (!bereit) offeneSeite = was;
        Nachvorn();
        if (bereit) Senden(JsonSerializer.Serialize(new { e = "seite", d = was }));
    }

    private void Schliessen(object? s, FormClosingEventArgs e)
    {
        if (konsole)   // das Backup-Programm beendet sich mit ×, bei laufender Sicherung erst nach Rückfrage
        {
            // Only a close by the user is questioned. Closing because of a shutdown or a sign-out
            // passes straight through.
            if (!wirklichBeenden && e.CloseReason == CloseReason.UserClosing && dienst.SicherungLaeuft && !LaufBeendenFragen()) { e.Cancel = true; return; }
            symbol.Dispose();
            return;
        }
        // With background mode off, quitting during a backup needs confirmation. A yes means a
        // real close.
        if (!wirklichBeenden && e.CloseReason == CloseReason.UserClosing && !dienst.Schalter("imHintergrund", true) && dienst.SicherungLaeuft)
        {
            if (!LaufBeendenFragen()) { e.Cancel = true; return; }
            wirklichBeenden = true;
        }
        if (!wirklichBeenden && e.CloseReason == CloseReason.UserClosing)     // × am Fenster → im Hintergrund weiter (eingestellt oder Sicherung läuft)
        {
            // With background mode on, or while a backup runs, × only hides the window. The tip
            // about the tray icon appears once in total, because the setting is saved.
            if (dienst.Schalter("imHintergrund", true) || dienst.SicherungLaeuft)
            {
                e.Cancel = true; LageMerken(); Hide();
                if (!symbolHinweis && !dienst.Schalter("trayGezeigt", false)) { symbolHinweis = true; dienst.Einstellungen.Setzen("trayGezeigt", JsonValue.Create(true)!); bool en = dienst.Einstellungen.Text("sprache", "de") == "en"; symbol.ShowBalloonTip(5000, "TorviVel", en ? "TorviVel keeps running here in the background. Right-click the icon to quit." : "TorviVel läuft hier im Hintergrund weiter. Rechtsklick auf das Symbol zum Beenden.", ToolTipIcon.Info); }
                return;
            }
        }
        symbol.Visible = false; symbol.Dispose(); aufrufe?.Dispose();
        if (Visible) LageMerken();      // nur ein sichtbares Fenster hat eine brauchbare Lage
    }

    /// <summary>Beendet das Programm wirklich — bei laufender Sicherung erst nach Rückfrage.</summary>
    public void Beenden()
    {
        if (dienst.SicherungLaeuft && !LaufBeendenFragen()) return;
        wirklichBeenden = true; symbol.Visible = false;
        Close();
    }

    /// <summary>Während einer Sicherung: Soll sie abgebrochen werden? Bei Ja wird sie abgebrochen; dann darf das Programm zu.</summary>
    private bool LaufBeendenFragen()
    {
        bool en = dienst.Einstellungen.Text("sprache", "de") == "en";
        Nachvorn(); Seite("laufAnzeigen");
        if (MessageBox.Show(this, en
            ? "A backup is still running. If you quit now, it will be cancelled and the unfinished file removed.\n\nQuit anyway?"
            : "Es läuft noch ein Backup. Wenn du jetzt beendest, wird es abgebrochen und die halbe Datei verworfen.\n\nTrotzdem beenden?",
            Text, MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) != DialogResult.Yes) return false;
        dienst.SicherungAbbrechen();
        // höchstens 10 s warten, bis die Sicherung den Abbruch gemeldet hat
        var bis = DateTime.UtcNow.AddSeconds(10);
        // The UI keeps pumping messages while it waits, in steps of 100 ms, for at most 10 s. The
        // program closes even if the backup has not stopped by then.
        while (dienst.SicherungLaeuft && DateTime.UtcNow < bis) { Application.DoEvents(); Thread.Sleep(100); }
        return true;
    }

    private void LageMerken()
    {
        try
        {
            // Im Vollbild ist Bounds der ganze Bildschirm — gemerkt wird dann die Lage im Normalzustand
            if (WindowState == FormWindowState.Minimized) return;   // minimiert liefert Windows keine brauchbare Lage
            // When maximized, RestoreBounds holds the normal position, and that is what is stored.
            var b = WindowState == FormWindowState.Normal ? Bounds : RestoreBounds;
            dienst.Einstellungen.Setzen("fenster", new JsonObject { ["x"] = b.X, ["y"] = b.Y, ["b"] = b.Width, ["h"] = b.Height, ["max"] = WindowState == FormWindowState.Maximized });
        }
        catch { }
    }

    // ---- IHost ----

    public string Exe => Environment.ProcessPath ?? Application.ExecutablePath;

    public void Oeffnen(string ziel)
    {
        try { Process.Start(new ProcessStartInfo(ziel) { UseShellExecute = true }); } catch { }
    }

    public void Autostart(bool an) => WindowsEinbindung.Autostart(an);
    public bool AutostartAn => WindowsEinbindung.AutostartAn;   // Stand direkt aus Windows

    public void Kontextmenue(bool an) => WindowsEinbindung.Kontextmenue(an, dienst.Einstellungen.Text("sprache", "de") == "en");   // beim Ein-/Ausschalten sofort in den Explorer

    /// <summary>Ein Windows-eigener Dateiauswahl-Dialog. Blockiert (im UI-Thread) bis die Auswahl bestätigt ist.</summary>
    public string? DateiWaehlen(bool speichern, string filter, string vorschlag)
    {
        // These dialogs may be requested from worker threads. Invoke runs them on the UI thread
        // and blocks the caller until the dialog is closed.
        return Invoke(() =>
        {
            FileDialog dlg = speichern ? new SaveFileDialog { OverwritePrompt = true } : new OpenFileDialog { CheckFileExists = true };
            using (dlg)
            {
                // An empty filter falls back to all files.
                dlg.Filter = filter == "" ? "Alle Dateien|*.*" : filter;
                try { if (vorschlag != "") { dlg.InitialDirectory = Path.GetDirectoryName(vorschlag) ?? ""; dlg.FileName = Path.GetFileName(vorschlag); } }
                catch { }
                return dlg.ShowDialog(this) == DialogResult.OK ? dlg.FileName : null;
            }
        });
    }

    // ---- Explorer-Kontextmenü auf dem UI-Thread bzw. auf dem Hauptfenster ----

    public void ShellMenue(string[] pfade) => Invoke(() => TorviVel.ShellMenue.Zeigen(Handle, pfade, Cursor.Position));
    public void Eigenschaften(string pfad) => Invoke(() => TorviVel.ShellMenue.Eigenschaften(Handle, pfad));

    /// <summary>Ein Ordner — der Windows-eigene Auswahldialog, blockiert bis die Wahl bestätigt ist.</summary>
    public string? OrdnerWaehlen(string vorschlag) => Invoke(() =>
    {
        using var dlg = new FolderBrowserDialog
        {
            UseDescriptionForTitle = true,
            Description = "TorviVel",
            ShowNewFolderButton = true,
        };
        try { if (vorschlag != "" && Directory.Exists(vorschlag)) dlg.InitialDirectory = vorschlag; } catch { }
        return dlg.ShowDialog(this) == DialogResult.OK ? dlg.SelectedPath : null;
    });

    // ---- Programm ----
    /// <summary>Programm-Symbol fürs Backup-Programm — Datei neben der EXE, sonst eingebettet.</summary>
    private static Icon? BackupSymbol()
    {
        try
        {
            string datei = Path.Combine(AppContext.BaseDirectory, "lanvedor-backup.ico");
            if (File.Exists(datei)) return new Icon(datei);
        }
        catch { }
        try
        {
            using var strom = typeof(Hauptfenster).Assembly.GetManifestResourceStream("lanvedor-backup.ico");
            if (strom is not null) return new Icon(strom);
        }
        catch { }
        return null;
    }
}
