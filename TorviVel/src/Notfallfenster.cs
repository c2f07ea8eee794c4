/*
 * Builds and runs the single maximized window of the rescue environment, with four tab pages for
 * restoring backups, editing partitions, recovering deleted files and a two-pane file manager.
 * Aufbauen rebuilds the whole control tree, while SeiteZeigen replaces only the content panel for
 * the tab held in reiter. Each page stores its controls in fields, and later handlers and
 * background callbacks check IsDisposed before using them. Long operations go through Ausfuehren,
 * which allows one at a time through the shared lauf token source, runs the work off the UI thread
 * and posts progress back with BeginInvoke. Disk data, search hits and checked items live in
 * fields, so they survive page switches and theme rebuilds.
 */
using System.Diagnostics;
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Runtime.InteropServices;
using TorviVel.Kern;
using System.Drawing;
using System.Drawing.Drawing2D;

namespace TorviVel;

/// <summary>
/// Das einzige Fenster des Notfallsystems (WinPE): vier Seiten ueber Reiter.
/// Alles passiert in Hintergrundaufgaben, das Fenster friert nicht ein.
/// </summary>
sealed class Notfallfenster : Form
{
    /// <summary>
    /// Compared in lower case by Doppelklick: matching files open in notepad.exe, and every other
    /// file goes to the shell's file association.
    /// </summary>
    private static readonly string[] TextEndungen = [".txt", ".log", ".ini", ".cfg", ".xml", ".json", ".csv", ".bat", ".cmd", ".ps1", ".reg", ".md", ".inf"];

    /// <summary>
    /// Set only by the private constructor, after the public one has run. The Shown handler reads
    /// it later, so example mode fills fixed data instead of scanning disks and backups.
    /// </summary>
    private readonly bool beispiel;
    /// <summary>
    /// Per-pane state, with index 0 for the left pane and 1 for the right. An empty path makes
    /// SeiteDateien pick a drive on the first build. The paths survive page rebuilds, while the
    /// control arrays are refilled each time.
    /// </summary>
    private readonly string[] xPfad = ["", ""];
    private readonly ListView?[] xListe = new ListView?[2];
    private readonly TextBox?[] xFeld = new TextBox?[2];
    private readonly ComboBox?[] xLw = new ComboBox?[2];
    private readonly NKarte?[] xKarte = new NKarte?[2];
    /// <summary>
    /// Index of the active pane (0 or 1). Copy and move go from this pane to pane 1 - xAktiv, and
    /// F7, F2 and Delete act on this pane.
    /// </summary>
    private int xAktiv;
    private NBalken? xBalken;
    /// <summary>
    /// The copy job that is running, so the Dateien cancel button can signal the job's own token.
    /// XKopieren resets it to null when it finishes.
    /// </summary>
    private Dateien.Auftrag? xAuftrag;
    /// <summary>
    /// Settings read from notfall.json next to the program. It stays an empty object when the file
    /// is missing or unreadable, so every lookup yields null and the defaults apply.
    /// </summary>
    private JsonObject cfg = new();
    /// <summary>
    /// True when the settings or the UI culture select English. T then swaps each German text for
    /// its entry in En.
    /// </summary>
    private readonly bool en;
    /// <summary>
    /// Index of the tab shown: 0 backups, 1 partitions, 2 recovery, 3 files. Several background
    /// completions check it before touching page controls.
    /// </summary>
    private int reiter;
    /// <summary>
    /// Non-null exactly while Ausfuehren runs a task. It serves both as the busy flag and as the
    /// token source that the cancel buttons on the backup and recovery pages trigger.
    /// </summary>
    private CancellationTokenSource? lauf;
    private readonly ToolTip tip = new() { AutoPopDelay = 20000, InitialDelay = 300 };

    private NKnopf? designKnopf;
    private Panel inhalt = new();
    private readonly List<NKnopf> reiterKnoepfe = [];
    /// <summary>
    /// Status label of whichever page was built last. Each page sets it, and Melden does nothing
    /// while it is null or disposed.
    /// </summary>
    private Label? meldung;
    /// <summary>
    /// Raw disk list from Notfall.PlattenLesen or from the example data. Null means it has not been
    /// read yet, and SeiteRetten uses that to trigger a first read.
    /// </summary>
    private JsonArray? platten;
    private NKarteAnsicht? karteAnsicht;
    private readonly List<NKnopf> pKnoepfe = [];
    private Label? pInfo, pInfo2;
    private NBalken? pBalken;
    /// <summary>
    /// Offset and disk number of the segment being changed. PartitionAendern sets it so
    /// KarteFuellen can reselect the same place after a reload; it is used once and then cleared.
    /// </summary>
    private (long, uint)? pMerken;
    /// <summary>
    /// Hits of the last deleted-file search, plus the Nr values of the checked hits. Checks are
    /// keyed by number, so they survive filtering and list rebuilds; a new search clears them.
    /// </summary>
    private List<Retten.Fund> rFunde = [];
    private readonly HashSet<long> rHaken = [];
    /// <summary>
    /// Non-free segments offered in the partition combo, in the same order as its items, so
    /// SelectedIndex indexes this list. rQuelle is the partition the current hits came from.
    /// </summary>
    private List<NSeg> rTeile = [];
    private NSeg? rQuelle;
    private ComboBox? rWahl, rZiel;
    private TextBox? rSuche, rUnter;
    private ListView? rListe;
    private NBalken? rBalken;
    private Label? rAnzahl;
    /// <summary>
    /// Upper limit on rows in the recovery list. Larger result sets are cut off, and the user is
    /// asked to filter.
    /// </summary>
    private const int RAnzeige = 3000;
    /// <summary>
    /// Backup files with their parsed headers, newest first. SicherungenZeigen lists them in this
    /// order and Wiederherstellen indexes this list with the selected row, so it holds only entries
    /// with a header.
    /// </summary>
    private List<(string Datei, JsonObject? Kopf)> funde = [];
    /// <summary>
    /// True once a backup search has finished, so the backups page reports a count only when there
    /// is a result to report.
    /// </summary>
    private bool gesucht;
    private ListView? sListe;
    private ComboBox? sZiel, sModus;
    private TextBox? sPasswort, sUnter;
    private NBalken? sBalken;

    /// <summary>
    /// Used by Foto to render a window into a bitmap's device context.
    /// </summary>
    [DllImport("user32.dll")] private static extern bool PrintWindow(nint hwnd, nint hdc, uint flags);

    public Notfallfenster()
    {
        // A missing or malformed notfall.json is ignored and leaves cfg empty. JSON that is not an
        // object also throws inside the try and is ignored the same way.
        try { cfg = JsonNode.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "notfall.json")))!.AsObject(); } catch { }
        // The configured "sprache" wins; without it, the two-letter UI culture decides. Only the
        // exact value "en" switches to English, and any other value stays German.
        en = ((string?)cfg["sprache"] ?? CultureInfo.CurrentUICulture.TwoLetterISOLanguageName) == "en";
        NZeichnen.Th = NThema.Neon;
        // Scale factor for all custom drawing, e.g. 1.5 on a 144 DPI display (144 / 96).
        NZeichnen.F = DeviceDpi / 96f;
        Text = T("TorviVel Backup Notfall");
        WindowState = FormWindowState.Maximized;
        Font = new Font("Segoe UI", 10f);
        MinimumSize = new Size(1000, 680);
        // KeyPreview lets Tasten see keys before the focused control does, which the file page
        // needs for F5, F6, F7, F2 and Delete.
        KeyPreview = true;
        DoubleBuffered = true;
        try { Icon = Icon.ExtractAssociatedIcon(Environment.ProcessPath!); } catch { }
        KeyDown += Tasten;
        // Inside WinPE the window drops its border and stays maximized, so it covers the whole
        // screen.
        if (Notfall.InWindowsPe())
        {
            FormBorderStyle = FormBorderStyle.None;
            WindowState = FormWindowState.Maximized;
        }
        // The title bar colour can only be set once a window handle exists, so it is hooked to
        // HandleCreated. TitelleisteFaerben also returns early when there is no handle.
        HandleCreated += (_, _) => TitelleisteFaerben();
        Aufbauen();
        // Loading starts on Shown, after the window is visible, so the UI appears before disks are
        // read and the backup search begins. Example mode fills fixed data and redraws the current
        // page instead.
        Shown += (_, _) =>
        {
            if (beispiel) { BeispielFuellen(); SeiteZeigen(); return; }
            PlattenLaden();
            SicherungenSuchen();
        };
    }

    /// <summary>Fotografiert in beiden Farbarten alle Reiter und einen Dialog,
    /// damit sich das Ergebnis ansehen laesst.</summary>
    public static void Bilder(string ordner)
    {
        // Creates the window in example mode and, once it is shown, steps through both themes and
        // all four tabs. It saves one PNG per combination, named after the theme and tab number,
        // then captures the new-partition dialog and closes. Everything runs in the Shown handler
        // on the UI thread, with delays so layout and painting finish before each capture.
        // Application.Run blocks until the window closes.
        NThema[] themen = [NThema.Neon, NThema.Licht];
        Directory.CreateDirectory(ordner);
        var f = new Notfallfenster(beispiel: true) { WindowState = FormWindowState.Maximized };
        f.Shown += async (_, _) =>
        {
            await Task.Delay(800);
            foreach (NThema th in themen)
            {
                NZeichnen.Th = th;
                // Aufbauen recreates the tab buttons for the new theme, so they are re-marked in
                // the loop below before SeiteZeigen builds the page.
                f.Aufbauen();
                for (int r = 0; r < 4; r++)
                {
                    f.reiter = r;
                    foreach (NKnopf k in f.reiterKnoepfe) { k.Aktiv = f.reiterKnoepfe.IndexOf(k) == r; k.Invalidate(); }
                    f.SeiteZeigen();
                    f.Activate();
                    // On the partitions tab the third segment across all disks is selected, so the
                    // capture shows the info lines and enabled buttons. With fewer segments the
                    // selection is null and AuswahlZeigen shows the hint text.
                    if (r == 1 && f.karteAnsicht != null)
                    {
                        f.karteAnsicht.Gewaehlt = f.karteAnsicht.Platten.SelectMany(x => x.Teile).Skip(2).FirstOrDefault();
                        f.karteAnsicht.Invalidate();
                        f.AuswahlZeigen();
                    }
                    await Task.Delay(700);
                    // If the window was minimized meanwhile, it is maximized again and given half
                    // a second to repaint before the capture.
                    if (f.WindowState == FormWindowState.Minimized)
                    {
                        f.WindowState = FormWindowState.Maximized;
                        await Task.Delay(500);
                    }
                    Foto(f, Path.Combine(ordner, $"notfall-{th.Name}-{r + 1}.png"));
                }
            }
            NZeichnen.Th = NThema.Neon;
            f.Aufbauen();
            // The dialog opened below is modal and blocks this handler, so its capture is
            // scheduled first. After 900 ms the continuation posts back to the UI thread, takes
            // the first open form other than the main window, saves it and closes it. Closing it
            // lets the Dialog call return.
            _ = Task.Delay(900).ContinueWith(_ => f.BeginInvoke(new Action(() =>
            {
                Form? d = Application.OpenForms.Cast<Form>().FirstOrDefault(x => !ReferenceEquals(x, f));
                if (d == null) return;
                Foto(d, Path.Combine(ordner, "notfall-dialog.png"));
                d.Close();
            })));
            f.reiter = 1;
            f.SeiteZeigen();
            // Picks the first free area on any disk. Without one no dialog opens, and only the tab
            // captures are written.
            NSeg? s = f.karteAnsicht?.Platten.SelectMany(x => x.Teile).FirstOrDefault(x => x.Frei);
            if (s != null) await f.PartitionAnlegenNurZeigen(s);
            f.Close();
        };
        Application.Run(f);
    }

    private static void Foto(Form f, string datei)
    {
        // Math.Max keeps the bitmap at least 1 by 1, because a Bitmap with a zero dimension cannot
        // be created. The device context from GetHdc has to be released before the bitmap is used
        // again, so ReleaseHdc sits in finally and also runs when PrintWindow throws.
        using var bild = new Bitmap(Math.Max(1, f.Width), Math.Max(1, f.Height));
        using var g = Graphics.FromImage(bild);
        nint dc = g.GetHdc();
        try { PrintWindow(f.Handle, dc, 2); }
        finally { g.ReleaseHdc(dc); }
        bild.Save(datei, System.Drawing.Imaging.ImageFormat.Png);
    }

    /// <summary>Oeffnet das Dialogfeld »Neue Partition« fuer einen freien Bereich, ohne
    /// es zu bestaetigen, damit sich der Aufbau so ansehen laesst wie im Fenster.</summary>
    private Task PartitionAnlegenNurZeigen(NSeg s)
    {
        // Same fields as PartitionAnlegen but with empty help texts; the button chosen and the
        // values entered are discarded. For a free area of 1 GiB, mb is 1024, which becomes both
        // the maximum and the preset size.
        long mb = s.Groesse / (1024 * 1024);
        Dialog(T("Neue Partition"), T("Neue Partition auf Platte {0} ({1}) im freien Bereich mit {2}.", s.Platte, s.Modell, Groesse(s.Groesse)),
        [
            (T("Größe in MB"), "", new NumericUpDown { Minimum = 8, Maximum = mb, Value = mb, ThousandsSeparator = true }),
            (T("Dateisystem"), "", FsWahl()),
            (T("Bezeichnung"), "", new TextBox { Text = T("Daten") }),
            (T("Laufwerksbuchstabe"), "", BuchstabenWahl(true)),
        ], [T("Abbrechen"), T("Anlegen")], 1);
        // Returns an already completed task, so the call can be awaited like the real action.
        return Task.CompletedTask;
    }
    /// <summary>
    /// Runs the public constructor first and only then sets beispiel. The Shown handler registered
    /// there reads the field later, by which time it holds the value.
    /// </summary>
    private Notfallfenster(bool beispiel) : this() { this.beispiel = beispiel; }

    /// <summary>Plausible Daten fuer den Beispielmodus, damit sich das Aussehen
    /// ohne WinPE beurteilen laesst.</summary>
    private static JsonArray BeispielPlatten() => new()
    {
        new JsonObject { ["nr"] = 0u, ["groesse"] = 1_000 * 1024L * 1024 * 1024, ["sektor"] = 512, ["modell"] = "Samsung SSD 980 PRO", ["stil"] = "GPT",
            ["partitionen"] = new JsonArray
            {
                Eintrag(1_048_576, 104_857_600, null, null, "FAT32"),
                Eintrag(122_683_392, 700 * 1024L * 1024 * 1024, "C", "System", "NTFS", 310L * 1024 * 1024 * 1024),
                Eintrag(751_741_960_192, 800 * 1024 * 1024, null, null, "NTFS"),
            } },
        new JsonObject { ["nr"] = 1u, ["groesse"] = 2_000 * 1024L * 1024 * 1024, ["sektor"] = 512, ["modell"] = "WDC WD20EZRZ", ["stil"] = "GPT",
            ["partitionen"] = new JsonArray { Eintrag(1_048_576, 1_200L * 1024 * 1024 * 1024, "D", "Daten", "NTFS", 420L * 1024 * 1024 * 1024) } },
        new JsonObject { ["nr"] = 2u, ["groesse"] = 58L * 1024 * 1024 * 1024, ["sektor"] = 512, ["modell"] = "USB Stick", ["stil"] = "MBR",
            ["partitionen"] = new JsonArray
            {
                Eintrag(1_048_576, 32L * 1024 * 1024 * 1024, "E", "LANVEDOR Rettung", "FAT32", 28L * 1024 * 1024 * 1024),
                Eintrag(32L * 1024 * 1024 * 1024 + 1_048_576, 20L * 1024 * 1024 * 1024, "F", "Backups", "exFAT", 6L * 1024 * 1024 * 1024),
            } },
    };

    /// <summary>
    /// Builds one partition object in the shape Segmente reads. Offset and size are always set and
    /// name is always empty. Letter, label, file system and free bytes are added only when given,
    /// so a missing key means "none" and Segmente reads it as null.
    /// </summary>
    internal static JsonObject Eintrag(long off, long gr, string? b, string? name, string? fs, long? frei = null)
    {
        var a = new JsonObject { ["offset"] = off, ["groesse"] = gr, ["name"] = "" };
        if (b != null) a["buchstabe"] = b;
        if (name != null) a["bezeichnung"] = name;
        if (fs != null) a["dateisystem"] = fs;
        if (frei.HasValue) a["frei"] = frei;
        return a;
    }

    /// <summary>Fuellt das Fenster mit Beispieldaten.</summary>
    private void BeispielFuellen()
    {
        platten = BeispielPlatten();
        // Builds a backup header with the keys SicherungenZeigen reads. The size grows with the
        // name length: "Eigene Dateien" has 14 characters, giving 3,400,000,000 + 14 × 517,000,000
        // = 10,638,000,000 bytes.
        JsonObject K(string n, string z, string art, string typ) => new()
        {
            ["name"] = n, ["erstellt"] = z, ["art"] = art, ["typ"] = typ,
            ["rechner"] = "MUSTER-PC", ["bspGroesse"] = 3_400_000_000L + n.Length * 517_000_000L,
        };
        funde =
        [
            (@"F:\LANVEDOR Backups\Eigene Dateien 2026-11-07 1830 Voll.lanvedor_backup", K("Eigene Dateien", "2026-11-07T18:30:00", "ordner", "voll")),
            (@"F:\LANVEDOR Backups\System 2026-11-01 0300 Voll.lanvedor_backup", K("System", "2026-11-01T03:00:00", "system", "voll")),
            (@"D:\Sicherung\Fotos 2026-10-28 2015 Inkrementell.lanvedor_backup", K("Fotos", "2026-10-28T20:15:00", "ordner", "inkrementell")),
        ];
        // Marks the search as done, so the backups page reports the count right away.
        gesucht = true;
        // Fourteen fake hits numbered from 1000. Names cycle through seven entries, every hit with
        // i % 5 == 4 is "teilweise", and sizes follow 234,567 × (i + 1) × (i + 3), e.g. 703,701
        // bytes for i = 0.
        rFunde = Enumerable.Range(0, 14).Select(i => new Retten.Fund(1000 + i,
            new[] { "Urlaub_001.jpg", "Urlaub_002.jpg", "Rechnung.pdf", "Notizen.txt", "Lebenslauf.docx", "Video.mp4", "Musik.mp3" }[i % 7],
            "Benutzer\\Muster\\Bilder",
            234_567L * (i + 1) * (i + 3), DateTime.Now.AddDays(-i), i % 5 == 4 ? "teilweise" : "gut")).ToList();
        // Hits 1000 and 1001 start checked, so the counter shows two checked items.
        rHaken.Add(1000);
        rHaken.Add(1001);
    }

    /// <summary>Seite »Dateien«: zwei Fenster nebeneinander mit einer Knopfleiste darunter.</summary>
    private void SeiteDateien()
    {
        // Two equal columns hold the panes. The second row has a fixed height and holds the button
        // and status card, which spans both columns.
        var grund = new TableLayoutPanel { Dock = DockStyle.Fill, RowCount = 2, ColumnCount = 2, BackColor = Th.Grund };
        grund.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
        grund.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
        grund.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        grund.RowStyles.Add(new RowStyle(SizeType.Absolute, 112));

        // zwei Fenster nebeneinander, darunter die Knopfleiste
        var laufwerke = new List<string>();
        // Drives that are not ready, or that throw on the check, are skipped; only root names such
        // as "C:\" are kept.
        foreach (var d in DriveInfo.GetDrives()) { try { if (d.IsReady) laufwerke.Add(d.Name); } catch { } }
        for (int n = 0; n < 2; n++)
        {
            int nr = n;
            // Fills only an empty path: pane n starts on the nth ready drive, falls back to the
            // first drive, and to C:\ when none was found. With only D:\ ready, both panes open
            // D:\. Paths already set persist across rebuilds.
            if (xPfad[n] == "") xPfad[n] = laufwerke.Count > n ? laufwerke[n] : laufwerke.FirstOrDefault() ?? @"C:\";
            var karte = new NKarte { Dock = DockStyle.Fill, Margin = new Padding(n == 0 ? 0 : 6, 0, n == 0 ? 6 : 0, 8), Hervor = n == xAktiv };
            var kopf = new TableLayoutPanel { Dock = DockStyle.Top, Height = 48, ColumnCount = 3, BackColor = Th.Flaeche };
            kopf.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 92));
            kopf.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            kopf.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            var lw = Feld(new ComboBox());
            // Combo items are the first two characters of each root, e.g. "D:", and the current
            // path is matched the same way.
            lw.Items.AddRange(laufwerke.Select(x => (object)x[..2]).ToArray());
            lw.SelectedItem = xPfad[n][..Math.Min(2, xPfad[n].Length)];
            // SelectionChangeCommitted fires only on a user choice. Oeffnen sets SelectedItem in
            // code, and an index-changed handler would send the pane back to the drive root
            // whenever a typed path switched the drive.
            lw.SelectionChangeCommitted += (_, _) => { xAktiv = nr; Oeffnen(nr, (string)lw.SelectedItem! + @"\"); };
            tip.SetToolTip(lw, T("Laufwerk wählen."));
            var hoch = new NKnopf(T("Hoch"), 44);
            tip.SetToolTip(hoch, T("Eine Ebene höher (Rücktaste)"));
            hoch.Click += (_, _) => { xAktiv = nr; Hoch(nr); };
            var feld = Feld(new TextBox { Text = xPfad[n] });
            feld.Margin = new Padding(4, 9, 0, 9);
            // Enter opens the typed path. The key press is suppressed so it does not reach the
            // text box.
            feld.KeyDown += (_, e) => { if (e.KeyCode == Keys.Enter) { e.SuppressKeyPress = true; xAktiv = nr; Oeffnen(nr, feld.Text); } };
            tip.SetToolTip(feld, T("Pfad eingeben und Enter drücken."));
            kopf.Controls.Add(lw, 0, 0); kopf.Controls.Add(hoch, 1, 0); kopf.Controls.Add(feld, 2, 0);
            var liste = new ListView { Dock = DockStyle.Fill, MultiSelect = true, AllowDrop = false };
            NListe.Faerben(liste);
            liste.Columns.Add(T("Name"), 300); liste.Columns.Add(T("Größe"), 100, HorizontalAlignment.Right); liste.Columns.Add(T("Geändert"), 140);
            // Entering or clicking a list makes its pane active, so the function keys act on the
            // pane in use.
            liste.Enter += (_, _) => Aktivieren(nr);
            liste.MouseDown += (_, _) => Aktivieren(nr);
            liste.DoubleClick += (_, _) => Doppelklick(nr);
            // Plain Tab would otherwise move the focus as a dialog key and never reach DateienTasten.
            liste.PreviewKeyDown += (_, e) => { if (e.KeyCode == Keys.Tab && !e.Control && !e.Shift) e.IsInputKey = true; };
            // Enter acts like a double click, and Backspace goes up one level through Hoch.
            liste.KeyDown += (_, e) => { if (e.KeyCode == Keys.Enter) { e.SuppressKeyPress = true; Doppelklick(nr); } else if (e.KeyCode == Keys.Back) { e.SuppressKeyPress = true; Hoch(nr); } };
            karte.Controls.Add(liste);
            karte.Controls.Add(kopf);
            // Bringing the fill-docked list to the front makes docking place the header at the top
            // before the list takes the remaining space.
            liste.BringToFront();
            xListe[n] = liste; xFeld[n] = feld; xLw[n] = lw; xKarte[n] = karte;
            grund.Controls.Add(karte, n, 0);
        }
        var unten = new NKarte { Dock = DockStyle.Fill, Margin = new Padding(0) };
        // zwei Zeilen, weil alle Knöpfe in den schmalen Streifen links neben der
        // Statusleiste nicht passen und überlappen würden.
        var tab = new TableLayoutPanel { Dock = DockStyle.Fill, RowCount = 2, ColumnCount = 2, BackColor = Th.Flaeche };
        tab.RowStyles.Add(new RowStyle(SizeType.Absolute, 56));
        tab.RowStyles.Add(new RowStyle(SizeType.Absolute, 28));
        tab.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 70));
        tab.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 30));
        var links = Knopfreihe(false);
        links.Controls.Add(Knopf(T("Kopieren (F5)"), T("Kopiert das Markierte in das andere Fenster."), () => XKopieren(false), haupt: true));
        links.Controls.Add(Knopf(T("Verschieben (F6)"), T("Verschiebt das Markierte in das andere Fenster."), () => XKopieren(true)));
        links.Controls.Add(Knopf(T("Neuer Ordner (F7)"), T("Legt im aktiven Fenster einen neuen Ordner an."), XNeuerOrdner));
        links.Controls.Add(Knopf(T("Umbenennen (F2)"), T("Gibt der markierten Datei oder dem Ordner einen neuen Namen."), XUmbenennen));
        links.Controls.Add(Knopf(T("Löschen (Entf)"), T("Löscht das Markierte endgültig. Im Notfallsystem gibt es keinen Papierkorb."), XLoeschen, gefahr: true));
        links.Controls.Add(Knopf(T("Abbrechen"), T("Hält das laufende Kopieren an."), () => xAuftrag?.Abbruch.Cancel()));
        tab.Controls.Add(links, 0, 0);
        tab.SetColumnSpan(links, 2);
        var statusZeile = StatusZeile();
        meldung = statusZeile;
        xBalken = new NBalken { Dock = DockStyle.Fill, Margin = new Padding(0, 9, 10, 9) };
        tab.Controls.Add(statusZeile, 0, 1);
        tab.Controls.Add(xBalken, 1, 1);
        unten.Controls.Add(tab);
        grund.Controls.Add(unten, 0, 1);
        grund.SetColumnSpan(unten, 2);
        inhalt.Controls.Add(grund);
        // Both panes are loaded only after all controls exist, because Oeffnen returns early while
        // xListe holds no live list.
        Oeffnen(0, xPfad[0]);
        Oeffnen(1, xPfad[1]);
        Melden(T("Links markieren, mit F5 nach rechts kopieren. Das aktive Fenster leuchtet."));
    }

    /// <summary>Der Rahmen des aktiven Fensters leuchtet kraeftig.</summary>
    private void Aktivieren(int nr)
    {
        // Does nothing when the pane is already active. Otherwise only the new pane's card is
        // highlighted, and disposed cards from an earlier build are skipped.
        if (xAktiv == nr) return;
        xAktiv = nr;
        for (int n = 0; n < 2; n++)
            if (xKarte[n] is { } k && !k.IsDisposed) { k.Hervor = n == nr; k.Invalidate(); }
    }

    private void Oeffnen(int nr, string pfad)
    {
        // Lists a folder through Dateien.Liste. On failure it reports the error and resets the
        // path field to the last good path, leaving the list as it was.
        if (xListe[nr] is not { IsDisposed: false } liste) return;
        JsonObject aw;
        try { aw = Dateien.Liste(pfad, true); } catch (Exception ex) { Melden(T("Fehler: {0}", ex.Message)); if (xFeld[nr] is { } f) f.Text = xPfad[nr]; return; }
        // The "pfad" returned by the listing is preferred over the requested one, so the field and
        // the drive combo show the path the listing reports.
        xPfad[nr] = (string?)aw["pfad"] ?? pfad;
        if (xFeld[nr] is { } f2) f2.Text = xPfad[nr];
        if (xLw[nr] is { } lw && xPfad[nr].Length >= 2) lw.SelectedItem = xPfad[nr][..2];
        var eintraege = (aw["eintraege"] as JsonArray) ?? [];
        // Folders (flag "o") come first, then everything is ordered by name ignoring case. The
        // entries b.txt, folder A and a.txt come out as A, a.txt, b.txt.
        var list = eintraege.Select(x => x!.AsObject())
            .OrderByDescending(x => (bool?)x["o"] ?? false)
            .ThenBy(x => (string?)x["n"], StringComparer.OrdinalIgnoreCase).ToList();
        liste.BeginUpdate(); liste.Items.Clear();
        // A ".." row with the tag ".." is added only when the listing reports a parent.
        // Doppelklick and Markiert treat that tag separately.
        if (aw["eltern"] != null)
            liste.Items.Add(new ListViewItem(new[] { "..", "", "" }) { Tag = "..", ForeColor = Th.Leise });
        foreach (var x in list)
        {
            bool ord = (bool?)x["o"] ?? false;
            string n = (string?)x["n"] ?? "";
            // "z" is read as Unix milliseconds and shown in local time; entries without it get an
            // empty date.
            string z = (long?)x["z"] is long m ? DateTimeOffset.FromUnixTimeMilliseconds(m).LocalDateTime.ToString("yyyy-MM-dd HH:mm") : "";
            // Tag holds the bare name, which Doppelklick and Markiert join with the pane path.
            // Folders get an empty size column.
            var it = new ListViewItem(new[] { (ord ? "📁  " : "      ") + n, ord ? "" : Groesse((long?)x["g"] ?? 0), z }) { Tag = n };
            if (ord) it.ForeColor = Th.Akzent;
            else if ((bool?)x["v"] == true) it.ForeColor = Th.Leise;
            liste.Items.Add(it);
        }
        liste.EndUpdate();
    }

    private void Hoch(int nr)
    {
        // For "C:\Daten\Fotos\", trimming gives "C:\Daten\Fotos" and the parent "C:\Daten". At a
        // root the trimmed "C:" has length 2, and nothing happens.
        string p = xPfad[nr].TrimEnd('\\');
        string? e = Path.GetDirectoryName(p);
        if (string.IsNullOrEmpty(e) || p.Length <= 2) return;
        Oeffnen(nr, e);
    }

    private void Doppelklick(int nr)
    {
        // Acts on the first selected item only.
        if (xListe[nr] is not { } liste || liste.SelectedItems.Count == 0) return;
        string n = (string)liste.SelectedItems[0].Tag!;
        if (n == "..") { Hoch(nr); return; }
        string p = Path.Combine(xPfad[nr], n);
        // Folders open in the same pane, while files are started as separate processes.
        if (Directory.Exists(p)) { Oeffnen(nr, p); return; }
        try
        {
            // Text files go to notepad.exe with the path in quotes, so spaces survive. Others use
            // the shell association. Any start failure, such as a file with no associated program,
            // ends in the message below.
            if (TextEndungen.Contains(Path.GetExtension(p).ToLowerInvariant()))
                Process.Start(new ProcessStartInfo("notepad.exe", "\"" + p + "\"") { UseShellExecute = false });
            else Process.Start(new ProcessStartInfo(p) { UseShellExecute = true });
        }
        catch { Melden(T("Für diese Datei gibt es im Notfallsystem kein Programm. Sie lässt sich aber kopieren.")); }
    }

    /// <summary>
    /// Full paths of the items selected in pane nr, without the ".." row. Empty when that pane has
    /// no list.
    /// </summary>
    private string[] Markiert(int nr) => xListe[nr] is { } l
        ? l.SelectedItems.Cast<ListViewItem>().Select(i => (string)i.Tag!).Where(n => n != "..").Select(n => Path.Combine(xPfad[nr], n)).ToArray()
        : [];

    /// <summary>Kopiert oder verschiebt die Markierung in das andere Fenster. Gibt es
    /// etwas im Ziel schon, wird gefragt.</summary>
    private async void XKopieren(bool verschieben)
    {
        // Takes the active pane's selection as the source and the other pane's folder as the
        // target. The conflicts are fetched before the same-folder check below.
        string[] quellen = Markiert(xAktiv);
        string ziel = xPfad[1 - xAktiv];
        if (quellen.Length == 0) { Melden(T("Bitte erst etwas markieren.")); return; }
        string modus = "ueberschreiben";
        JsonArray konflikte;
        try { konflikte = Dateien.Konflikte(quellen, ziel); } catch (Exception ex) { Melden(T("Fehler: {0}", ex.Message)); return; }
        // Paths are compared without a trailing backslash and ignoring case, so "D:\x\" and "d:\X"
        // count as the same folder. Copying within one folder switches to mode "umbenennen" and
        // drops the conflicts, while moving within one folder is refused.
        if (string.Equals(xPfad[0].TrimEnd('\\'), xPfad[1].TrimEnd('\\'), StringComparison.OrdinalIgnoreCase))
        {
            if (verschieben) { Melden(T("Quelle und Ziel sind derselbe Ordner.")); return; }
            modus = "umbenennen"; konflikte = new JsonArray();
        }
        if (konflikte.Count > 0)
        {
            // Names the conflicting item when there is exactly one, otherwise gives the count. The
            // buttons map to indices 0 to 3, and closing the dialog yields -1, so w <= 0 covers
            // both ways of cancelling. The other values pick a mode from the array, e.g. 2 gives
            // "neuere".
            int w = Dialog(T("Gibt es im Ziel schon"), T("{0} gibt es in {1} schon. Was soll passieren?", konflikte.Count == 1 ? (string?)konflikte[0] ?? "" : T("{0} Elemente", konflikte.Count), ziel),
                [], [T("Abbrechen"), T("Überspringen"), T("Nur neuere"), T("Überschreiben")], 3);
            if (w <= 0) return;
            modus = new[] { "", "ueberspringen", "neuere", "ueberschreiben" }[w];
        }
        var auftrag = new Dateien.Auftrag { Quellen = quellen, Ziel = ziel, Verschieben = verschieben, Modus = modus };
        xAuftrag = auftrag;
        NBalken balken = xBalken!;
        // Ausfuehren refuses when another task is running, and the job is then not started.
        await Ausfuehren(verschieben ? T("Wird verschoben …") : T("Wird kopiert …"), balken, async ct =>
        {
            // Links the shared lauf token to the job's own token, so cancelling lauf also stops
            // the copy.
            ct.Register(() => auftrag.Abbruch.Cancel());
            JsonObject erg = await Task.Run(() => Dateien.Kopieren(auftrag, s =>
            {
                // The progress callback runs on the worker thread, so updates are posted to the UI
                // thread. With 200 MB in total and 50 MB done, the bar shows 50 × 100 / 200 = 25;
                // a total of 0 leaves the bar unchanged.
                BeginInvoke(new Action(() =>
                {
                    long ges = (long?)s["bytesGesamt"] ?? 0, fer = (long?)s["bytesFertig"] ?? 0;
                    if (!balken.IsDisposed && ges > 0) { balken.Unbestimmt = false; balken.Wert = (int)Math.Min(100, fer * 100 / ges); }
                    Melden($"{T("{0} von {1} Dateien, {2}/s", ((int?)s["dateienFertig"] ?? 0).ToString("N0"), ((int?)s["dateienGesamt"] ?? 0).ToString("N0"), Groesse((long?)s["tempo"] ?? 0))}  ·  {Path.GetFileName((string?)s["aktuell"] ?? "")}");
                }));
            }));
            if (!balken.IsDisposed) balken.Wert = 100;
            // A cancelled copy reports counts instead of the summary. When errors occurred, the
            // first error text is appended to the summary.
            if ((string?)erg["phase"] == "abgebrochen")
            {
                Melden(T("Abgebrochen nach {0} von {1} Dateien.", (int?)erg["dateienFertig"] ?? 0, (int?)erg["dateienGesamt"] ?? 0));
                return;
            }
            int fehler = (int?)erg["fehlerAnzahl"] ?? 0;
            Melden(T("Fertig: {0} Dateien, {1} übersprungen, {2} Fehler.", ((int?)erg["dateienFertig"] ?? 0).ToString("N0"), (int?)erg["uebersprungen"] ?? 0, fehler)
                + (fehler > 0 ? "  " + (string?)(erg["fehler"] as JsonArray)?.FirstOrDefault() : ""));
        }, true);
        // Runs after Ausfuehren returns, also after a failure or a refused start. Both panes are
        // reloaded only if the file tab is still shown.
        xAuftrag = null;
        if (reiter == 3) { Oeffnen(0, xPfad[0]); Oeffnen(1, xPfad[1]); }
    }

    private void XNeuerOrdner()
    {
        var name = new TextBox { Text = T("Neuer Ordner") };
        // Only button index 1 (Anlegen) proceeds. The name is trimmed, and the active pane is
        // reloaded on success.
        if (Dialog(T("Neuer Ordner"), T("Name des neuen Ordners in {0}:", xPfad[xAktiv]), [(T("Name"), T("Name des Ordners."), name)], [T("Abbrechen"), T("Anlegen")], 1) != 1) return;
        try { Dateien.NeuerOrdner(xPfad[xAktiv], name.Text.Trim()); Oeffnen(xAktiv, xPfad[xAktiv]); }
        catch (Exception ex) { Melden(T("Fehler: {0}", ex.Message)); }
    }

    private void XUmbenennen()
    {
        string[] ausgewaehlt = Markiert(xAktiv);
        // Renaming needs exactly one selected item, and the ".." row does not count.
        if (ausgewaehlt.Length != 1) { Melden(T("Bitte genau eine Datei oder einen Ordner markieren.")); return; }
        var name = new TextBox { Text = Path.GetFileName(ausgewaehlt[0]) };
        if (Dialog(T("Umbenennen"), T("Neuer Name für {0}:", Path.GetFileName(ausgewaehlt[0])), [(T("Name"), T("Der neue Name."), name)], [T("Abbrechen"), T("Umbenennen")], 1) != 1) return;
        try { Dateien.Umbenennen(ausgewaehlt[0], name.Text.Trim()); Oeffnen(xAktiv, xPfad[xAktiv]); }
        catch (Exception ex) { Melden(T("Fehler: {0}", ex.Message)); }
    }

    private void XLoeschen()
    {
        string[] quellen = Markiert(xAktiv);
        if (quellen.Length == 0) { Melden(T("Bitte erst etwas markieren.")); return; }
        // Deletion goes ahead only after a confirmation shown in the danger style, naming the item
        // or the number of items.
        if (!Frage(T("Endgültig löschen"), T("{0} wird endgültig gelöscht und lässt sich nicht zurückholen.", quellen.Length == 1 ? Path.GetFileName(quellen[0]) : T("{0} Elemente", quellen.Length)), T("Endgültig löschen"), true)) return;
        try { Dateien.Loeschen(quellen, true); Melden(T("Gelöscht.")); }
        catch (Exception ex) { Melden(T("Fehler: {0}", ex.Message)); }
        // The pane is reloaded even after an error, because part of the selection may already be
        // gone.
        Oeffnen(xAktiv, xPfad[xAktiv]);
    }

    private void DateienTasten(KeyEventArgs e)
    {
        // Keys typed into a text box, such as the path field, are left alone, so Delete and F2
        // edit text there instead of acting on files.
        if (ActiveControl is TextBox) return;
        switch (e.KeyCode)
        {
            case Keys.F5: XKopieren(false); break;
            case Keys.F6: XKopieren(true); break;
            case Keys.F7: XNeuerOrdner(); break;
            case Keys.F2: XUmbenennen(); break;
            case Keys.Delete: XLoeschen(); break;
            // Plain Tab switches the active pane and focuses its list. The list's PreviewKeyDown
            // marks Tab as an input key, so the key arrives here.
            case Keys.Tab when !e.Control && !e.Shift:
                Aktivieren(1 - xAktiv); if (xListe[xAktiv] is { } l) l.Focus();
                break;
            // Other keys return before the flags below are set, so they keep their normal
            // behaviour.
            default: return;
        }
        e.Handled = e.SuppressKeyPress = true;
    }

    //  ---------------- Text ----------------

    /// <summary>Liefert die englische Fassung, wenn die Oberflaeche englisch ist.</summary>
    private string T(string s) => en && En.TryGetValue(s, out string? e) ? e : s;
    /// <summary>
    /// Translates the format string first and then inserts the arguments, so the English entries
    /// keep the same {0} placeholders as the German keys. A text missing from En stays German.
    /// </summary>
    private string T(string s, params object[] a) => string.Format(T(s), a);

    /// <summary>
    /// Keys are the exact German strings passed to T, including punctuation and the ellipsis
    /// character. Any mismatch silently shows the German text.
    /// </summary>
    private static readonly Dictionary<string, string> En = new()
    {
        ["Abbrechen"] = "Cancel",
        ["Abgebrochen nach {0} von {1} Dateien."] = "Cancelled after {0} of {1} files.",
        ["Abgebrochen."] = "Cancelled.",
        ["Alle Daten auf {0} gehen verloren. Das lässt sich nicht rückgängig machen."] = "All data on {0} will be lost. This cannot be undone.",
        ["Alle Platten mit ihren Partitionen und freien Bereichen. Zum Bearbeiten eine Partition oder einen freien Bereich anklicken."] = "All disks with their partitions and free areas. Click a partition or a free area to edit it.",
        ["Alle angezeigten"] = "All shown",
        ["Angehakte retten"] = "Recover checked",
        ["Anlegen"] = "Create",
        ["Art"] = "Type",
        ["Auf dieser Partition liegt das Notfallsystem. Sie lässt sich hier nicht formatieren oder löschen."] = "The rescue system is on this partition. It cannot be formatted or deleted here.",
        ["Auf welcher Partition die gelöschten Dateien lagen. Geht bei NTFS, FAT32 und exFAT."] = "The partition the deleted files were on. Works with NTFS, FAT32 and exFAT.",
        ["Bezeichnung"] = "Label",
        ["Bezeichnung geändert."] = "Label changed.",
        ["Bezeichnung wird geändert …"] = "Changing label …",
        ["Bitte ein Laufwerk wählen."] = "Please choose a drive.",
        ["Bitte ein anderes Laufwerk wählen. Auf der durchsuchten Partition würden die gelöschten Dateien überschrieben."] = "Please choose another drive. On the searched partition the deleted files would be overwritten.",
        ["Bitte eine Partition oder einen freien Bereich anklicken."] = "Please click a partition or a free area.",
        ["Bitte erst Dateien anhaken."] = "Please check some files first.",
        ["Bitte erst etwas markieren."] = "Please select something first.",
        ["Bitte erst gelöschte Dateien suchen."] = "Please search for deleted files first.",
        ["Bitte genau eine Datei oder einen Ordner markieren."] = "Please select exactly one file or folder.",
        ["Bitte warten, bis der laufende Vorgang fertig ist."] = "Please wait until the running task is finished.",
        ["Bitte zuerst eine Partition wählen."] = "Please choose a partition first.",
        ["Bitte zuerst eine Sicherung wählen."] = "Please choose a backup first.",
        ["Dateien"] = "Files",
        ["Dateien ansehen, kopieren, verschieben und löschen, mit zwei Fenstern nebeneinander."] = "View, copy, move and delete files, with two panes side by side.",
        ["Dateien werden gerettet …"] = "Recovering files …",
        ["Dateisystem"] = "File system",
        ["Daten"] = "Data",
        ["Daten retten"] = "Recover data",
        ["Datum"] = "Date",
        ["Der neue Name."] = "The new name.",
        ["Die gewünschte Größe der Partition."] = "The desired size of the partition.",
        ["Die neue Partition ist angelegt."] = "The new partition has been created.",
        ["Diese Knöpfe gehen nur auf dem Notfallmedium."] = "These buttons only work on the rescue medium.",
        ["Diese Sicherung ist verschlüsselt. Bitte das Passwort eingeben."] = "This backup is encrypted. Please enter the password.",
        ["Durchsucht die Partition nach gelöschten Dateien. Es wird nichts auf die Partition geschrieben."] = "Searches the partition for deleted files. Nothing is written to the partition.",
        ["Eine Ebene höher (Rücktaste)"] = "One level up (Backspace)",
        ["Eingabeaufforderung"] = "Command prompt",
        ["Endgültig löschen"] = "Delete permanently",
        ["Es werden die ersten {0} von {1} angezeigt. Bitte das Suchfeld nutzen."] = "Showing the first {0} of {1}. Please use the search field.",
        ["Fehler: {0}"] = "Error: {0}",
        ["Fertig: {0} Dateien nach {1} gerettet, {2} Fehler."] = "Done: {0} files recovered to {1}, {2} errors.",
        ["Fertig: {0} Dateien wiederhergestellt, {1} übersprungen, {2} Fehler."] = "Done: {0} files restored, {1} skipped, {2} errors.",
        ["Fertig: {0} Dateien, {1} übersprungen, {2} Fehler."] = "Done: {0} files, {1} skipped, {2} errors.",
        ["Findet gelöschte Dateien, solange ihr Platz noch nicht überschrieben ist."] = "Finds deleted files as long as their space has not been overwritten yet.",
        ["Formatieren"] = "Format",
        ["Formatieren fertig."] = "Formatting done.",
        ["Formatiert die Partition neu. Alle Daten darauf gehen verloren."] = "Formats the partition again. All data on it will be lost.",
        ["Frei"] = "Free",
        ["Freier Bereich auf Platte {0}"] = "Free area on disk {0}",
        ["Für diese Datei gibt es im Notfallsystem kein Programm. Sie lässt sich aber kopieren."] = "There is no program for this file in the rescue system. It can be copied though.",
        ["TorviVel Backup Notfall"] = "TorviVel Backup Rescue",
        ["Gefundene Sicherungen (.lanvedor_backup) auf allen Laufwerken, bis drei Ordner tief."] = "Backups found (.lanvedor_backup) on all drives, up to three folders deep.",
        ["Gefundene Sicherungen (.lanvedor_backup) zurückholen."] = "Restore found backups (.lanvedor_backup).",
        ["Gelöscht."] = "Deleted.",
        ["Gelöschte Dateien auf NTFS, FAT32 und exFAT suchen und auf ein anderes Laufwerk kopieren."] = "Search deleted files on NTFS, FAT32 and exFAT and copy them to another drive.",
        ["Gelöschte Dateien retten"] = "Recover deleted files",
        ["Gelöschte Dateien suchen"] = "Search deleted files",
        ["Gelöschte Dateien werden gesucht …"] = "Searching deleted files …",
        ["Gerettet"] = "Recovered",
        ["Geändert"] = "Modified",
        ["Gibt der Partition einen anderen oder keinen Laufwerksbuchstaben."] = "Gives the partition another drive letter or none.",
        ["Gibt der markierten Datei oder dem Ordner einen neuen Namen."] = "Gives the selected file or folder a new name.",
        ["Gibt es im Ziel schon"] = "Already in the target",
        ["Größe"] = "Size",
        ["Größe geändert."] = "Size changed.",
        ["Größe in MB"] = "Size in MB",
        ["Größe wird geändert …"] = "Changing size …",
        ["Größe ändern"] = "Change size",
        ["Hakt alle Dateien an, die gerade in der Liste stehen."] = "Checks all files currently in the list.",
        ["Hell"] = "Light",
        ["Herunterfahren"] = "Shut down",
        ["Hier liegt das Notfallsystem."] = "The rescue system is here.",
        ["Hier lässt sich eine neue Partition anlegen."] = "A new partition can be created here.",
        ["Hoch"] = "Up",
        ["Holt alle Dateien der gewählten Sicherung zurück. Bei inkrementellen und differentiellen Sicherungen müssen alle Teile im selben Ordner liegen."] = "Restores all files of the chosen backup. For incremental and differential backups all parts must be in the same folder.",
        ["Hält das laufende Kopieren an."] = "Stops the running copy.",
        ["Hält den laufenden Vorgang an."] = "Stops the running task.",
        ["Hält die Suche oder das Retten an."] = "Stops the search or the recovery.",
        ["In diesen Ordner auf dem gewählten Laufwerk kommen die Dateien."] = "The files go into this folder on the chosen drive.",
        ["Ja"] = "Yes",
        ["Keine"] = "None",
        ["Keine Sicherung gefunden. Bitte die Platte oder den USB-Stick mit den Sicherungen anschließen und \"Neu suchen\" klicken."] = "No backup found. Please connect the disk or USB stick with the backups and click \"Search again\".",
        ["Keine gelöschten Dateien gefunden."] = "No deleted files found.",
        ["Kopieren (F5)"] = "Copy (F5)",
        ["Kopiert das Markierte in das andere Fenster."] = "Copies the selection to the other pane.",
        ["Kopiert die angehakten Dateien mit ihren Ordnern auf das gewählte Laufwerk."] = "Copies the checked files with their folders to the chosen drive.",
        ["Laufwerk für die geretteten Dateien. Es muss ein anderes sein als die durchsuchte Partition, sonst werden gelöschte Dateien überschrieben."] = "Drive for the recovered files. It must be another one than the searched partition, otherwise deleted files get overwritten.",
        ["Laufwerk wählen."] = "Choose a drive.",
        ["Laufwerksbuchstabe"] = "Drive letter",
        ["Laufwerksbuchstabe geändert."] = "Drive letter changed.",
        ["Laufwerksbuchstabe wird geändert …"] = "Changing drive letter …",
        ["Legt im aktiven Fenster einen neuen Ordner an."] = "Creates a new folder in the active pane.",
        ["Legt im gewählten freien Bereich eine neue Partition an und formatiert sie."] = "Creates a new partition in the chosen free area and formats it.",
        ["Liest alle Platten neu ein, zum Beispiel nach dem Anschließen einer USB-Platte."] = "Reads all disks again, for example after connecting a USB disk.",
        ["Links markieren, mit F5 nach rechts kopieren. Das aktive Fenster leuchtet."] = "Select on the left, copy to the right with F5. The active pane glows.",
        ["Löschen"] = "Delete",
        ["Löschen (Entf)"] = "Delete (Del)",
        ["Löscht das Markierte endgültig. Im Notfallsystem gibt es keinen Papierkorb."] = "Deletes the selection permanently. The rescue system has no recycle bin.",
        ["Löscht die Partition. Alle Daten darauf gehen verloren."] = "Deletes the partition. All data on it will be lost.",
        ["NTFS für Windows, exFAT oder FAT32 für USB-Sticks und andere Geräte."] = "NTFS for Windows, exFAT or FAT32 for USB sticks and other devices.",
        ["Name"] = "Name",
        ["Name der Partition, höchstens 32 Zeichen."] = "Name of the partition, at most 32 characters.",
        ["Name des Ordners."] = "Name of the folder.",
        ["Name des neuen Ordners in {0}:"] = "Name of the new folder in {0}:",
        ["Neu einlesen"] = "Reload",
        ["Neu starten"] = "Restart",
        ["Neu suchen"] = "Search again",
        ["Neue Größe in MB"] = "New size in MB",
        ["Neue Partition"] = "New partition",
        ["Neue Partition auf Platte {0} ({1}) im freien Bereich mit {2}."] = "New partition on disk {0} ({1}) in the free area of {2}.",
        ["Neuer Laufwerksbuchstabe für {0}. Er gilt nur, solange das Notfallsystem läuft."] = "New drive letter for {0}. It only applies while the rescue system is running.",
        ["Neuer Name für {0}."] = "New name for {0}.",
        ["Neuer Name für {0}:"] = "New name for {0}:",
        ["Neuer Ordner"] = "New folder",
        ["Neuer Ordner (F7)"] = "New folder (F7)",
        ["Nimmt alle Haken weg."] = "Removes all checks.",
        ["Nur bei verschlüsselten Sicherungen nötig."] = "Only needed for encrypted backups.",
        ["Nur neuere"] = "Only newer",
        ["Ordner"] = "Folder",
        ["Ort"] = "Location",
        ["Partition"] = "Partition",
        ["Partition gelöscht."] = "Partition deleted.",
        ["Partition wird angelegt …"] = "Creating partition …",
        ["Partition wird formatiert …"] = "Formatting partition …",
        ["Partition wird gelöscht …"] = "Deleting partition …",
        ["Partition wählen und \"Gelöschte Dateien suchen\" klicken."] = "Choose a partition and click \"Search deleted files\".",
        ["Partitionen"] = "Partitions",
        ["Partitionen ansehen, anlegen, formatieren, in der Größe ändern und löschen."] = "View, create, format, resize and delete partitions.",
        ["Passwort"] = "Password",
        ["Pfad eingeben und Enter drücken."] = "Enter a path and press Enter.",
        ["Platte"] = "Disk",
        ["Platten neu eingelesen."] = "Disks reloaded.",
        ["Platten und Partitionen"] = "Disks and partitions",
        ["Quelle und Ziel sind derselbe Ordner."] = "Source and target are the same folder.",
        ["Rechner"] = "Computer",
        ["Retten nach"] = "Recover to",
        ["Schaltet den PC aus."] = "Turns the PC off.",
        ["Sicherungen"] = "Backups",
        ["Sicherungen werden gesucht …"] = "Searching for backups …",
        ["Startet den PC neu. Vorher das Notfallmedium abziehen, damit Windows startet."] = "Restarts the PC. Remove the rescue medium first so that Windows starts.",
        ["Suchen"] = "Search",
        ["Sucht noch einmal auf allen Laufwerken, zum Beispiel nach dem Anschließen einer USB-Platte."] = "Searches all drives again, for example after connecting a USB disk.",
        ["Umbenennen"] = "Rename",
        ["Umbenennen (F2)"] = "Rename (F2)",
        ["Unterordner"] = "Subfolder",
        ["Ursprünglicher Ort"] = "Original location",
        ["Verkleinert die Partition (NTFS) oder vergrößert sie in den freien Bereich direkt dahinter."] = "Shrinks the partition (NTFS) or extends it into the free area right behind it.",
        ["Verschieben (F6)"] = "Move (F6)",
        ["Verschiebt das Markierte in das andere Fenster."] = "Moves the selection to the other pane.",
        ["Version {0}, erstellt am {1}"] = "Version {0}, created on {1}",
        ["Version {0}"] = "Version {0}",
        ["Vorhandene Dateien"] = "Existing files",
        ["Was passiert, wenn eine Datei schon da ist."] = "What happens if a file already exists.",
        ["Welchen Buchstaben die Partition bekommt."] = "Which letter the partition gets.",
        ["Wie groß die neue Partition wird. Vorgabe ist der ganze freie Bereich."] = "How large the new partition will be. Default is the whole free area.",
        ["Wiederhergestellt"] = "Restored",
        ["Wiederherstellen"] = "Restore",
        ["Wiederherstellen nach"] = "Restore to",
        ["Wird kopiert …"] = "Copying …",
        ["Wird verschoben …"] = "Moving …",
        ["Wird wiederhergestellt …"] = "Restoring …",
        ["Wirklich herunterfahren?"] = "Really shut down?",
        ["Wirklich neu starten?"] = "Really restart?",
        ["Wohin die Dateien kommen. \"Ursprünglicher Ort\" nimmt die Laufwerksbuchstaben aus der Sicherung, die im Notfallmodus andere sein können."] = "Where the files go. \"Original location\" uses the drive letters stored in the backup, which can be different in rescue mode.",
        ["Zeigt nur Dateien, deren Name oder Ordner diesen Text enthält, zum Beispiel .jpg oder Urlaub."] = "Shows only files whose name or folder contains this text, for example .jpg or holiday.",
        ["Zustand"] = "State",
        ["Zwischen dem dunklen Design LANVEDOR Neon und dem hellen Design umschalten."] = "Switch between the dark design LANVEDOR Neon and the light design.",
        ["automatisch"] = "automatic",
        ["frei"] = "free",
        ["gut"] = "good",
        ["keiner"] = "none",
        ["nicht eingerichtet"] = "not initialized",
        ["nur wenn neuer"] = "only if newer",
        ["ohne Buchstabe"] = "no letter",
        ["teilweise"] = "partial",
        ["{0} Elemente"] = "{0} items",
        ["{0} Sicherungen gefunden."] = "{0} backups found.",
        ["{0} gefunden, {1} angehakt"] = "{0} found, {1} checked",
        ["{0} gelöschte Dateien gefunden."] = "{0} deleted files found.",
        ["{0} gibt es in {1} schon. Was soll passieren?"] = "{0} already exists in {1}. What should happen?",
        ["{0} ist {1} MB groß. Möglich sind {2} bis {3} MB. Verkleinern geht bei NTFS, Vergrößern nur in einen freien Bereich direkt dahinter."] = "{0} is {1} MB. Possible are {2} to {3} MB. Shrinking works with NTFS, extending only into a free area right behind it.",
        ["{0} von {1} Dateien, {2}/s"] = "{0} of {1} files, {2}/s",
        ["{0} wird endgültig gelöscht und lässt sich nicht zurückholen."] = "{0} will be deleted permanently and cannot be brought back.",
        ["{0} wirklich löschen? Alle Daten darauf gehen verloren. Das lässt sich nicht rückgängig machen."] = "Really delete {0}? All data on it will be lost. This cannot be undone.",
        ["Ändert den Namen der Partition, der im Explorer erscheint."] = "Changes the partition name shown in Explorer.",
        ["Öffnet die Eingabeaufforderung, zum Beispiel für chkdsk, diskpart oder bcdboot."] = "Opens the command prompt, for example for chkdsk, diskpart or bcdboot.",
        ["Übernehmen"] = "Apply",
        ["Überschreiben"] = "Overwrite",
        ["Überspringen"] = "Skip",
        ["überschreiben"] = "overwrite",
        ["überschrieben"] = "overwritten",
        ["überspringen"] = "skip",
    };

    //  ---------------- Schaltzentrale ----------------

    private static NThema Th => NZeichnen.Th;

    /// <summary>Baut die ganze Oberflaeche neu auf, zum Beispiel nach dem Design-Wechsel.</summary>
    private void Aufbauen()
    {
        // Disposes every top-level control and rebuilds header, tab bar, footer and content panel
        // in the current theme. Fields of pages not shown still point at disposed controls until
        // their page is built again, which is why handlers check IsDisposed.
        SuspendLayout();
        foreach (Control c in Controls.Cast<Control>().ToList()) { Controls.Remove(c); c.Dispose(); }
        reiterKnoepfe.Clear();
        BackColor = Th.Grund;
        ForeColor = Th.Text;
        var kopf = new Panel { Dock = DockStyle.Top, Height = 74, BackColor = Th.Flaeche };
        kopf.Paint += (_, e) =>
        {
            using var pen = new Pen(Th.Rand);
            e.Graphics.DrawLine(pen, 0, kopf.Height - 1, kopf.Width, kopf.Height - 1);
            // Akzentlinie unter der Titelleiste, als Farbverlauf nach rechts verblassend
            using var lb = new LinearGradientBrush(new Rectangle(0, kopf.Height - 2, Math.Max(1, kopf.Width / 2), 2), Th.Akzent, NZeichnen.Alpha(Th.Akzent, 0), 0f);
            e.Graphics.FillRectangle(lb, 0, kopf.Height - 2, kopf.Width / 2, 2);
        };
        kopf.Padding = new Padding(S(20), S(8), 0, S(10));
        var textSpalte = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, BackColor = Color.Transparent, Dock = DockStyle.Left, Margin = new Padding(0) };
        var titel = new Label { Text = T("TorviVel Backup Notfall"), Font = new Font("Segoe UI Semibold", 17), ForeColor = Th.Akzent, AutoSize = true, Margin = new Padding(0), BackColor = Color.Transparent };
        // The build time from the settings is shown with its "T" replaced by a space. Without it,
        // the second line shows only the version.
        var erstellt = ((string?)cfg["erstellt"] ?? "").Replace('T', ' ').Trim();
        var zeile = new Label { Text = erstellt != "" ? T("Version {0}, erstellt am {1}", Programm.Version, erstellt) : T("Version {0}", Programm.Version), ForeColor = Th.Leise, AutoSize = true, Margin = new Padding(S(3), S(2), 0, 0), BackColor = Color.Transparent };
        textSpalte.Controls.Add(titel); textSpalte.Controls.Add(zeile); kopf.Controls.Add(textSpalte);
        // The header grows to fit the title and version line at large fonts, but never drops below
        // 74 scaled pixels.
        kopf.Height = Math.Max(S(74), kopf.Padding.Vertical + titel.PreferredHeight + zeile.PreferredHeight + S(6));
        // The button names the theme it switches to: in the dark theme it offers the light one,
        // and the other way round.
        designKnopf = new NKnopf(Th.Hell ? "LANVEDOR Neon" : T("Hell"), 42) { Height = S(42), Anchor = AnchorStyles.Top | AnchorStyles.Right };
        designKnopf.Location = new Point(kopf.Width - designKnopf.Width - S(18), (kopf.Height - designKnopf.Height) / 2);
        tip.SetToolTip(designKnopf, T("Zwischen dem dunklen Design LANVEDOR Neon und dem hellen Design umschalten."));
        designKnopf.Click += (_, _) =>
        {
            // The theme cannot change while a task runs, because rebuilding disposes the progress
            // bar and status line that task reports into.
            if (lauf != null) { Melden(T("Bitte warten, bis der laufende Vorgang fertig ist.")); return; }
            NZeichnen.Th = Th.Hell ? NThema.Neon : NThema.Licht;
            Aufbauen();
            TitelleisteFaerben();
        };
        kopf.Controls.Add(designKnopf);
        // Keeps the button at the right edge when the header width changes.
        kopf.Resize += (_, _) => designKnopf!.Left = kopf.Width - designKnopf.Width - S(18);

        var reiterleiste = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 62, BackColor = Th.Grund, Padding = new Padding(14, 10, 14, 0), WrapContents = false };
        foreach ((string t, string h) in new[] { (T("Sicherungen"), T("Gefundene Sicherungen (.lanvedor_backup) zurückholen.")), (T("Partitionen"), T("Partitionen ansehen, anlegen, formatieren, in der Größe ändern und löschen.")), (T("Daten retten"), T("Gelöschte Dateien auf NTFS, FAT32 und exFAT suchen und auf ein anderes Laufwerk kopieren.")), (T("Dateien"), T("Dateien ansehen, kopieren, verschieben und löschen, mit zwei Fenstern nebeneinander.")) })
        {
            // Each button is numbered by its position in the bar. The one matching reiter starts
            // active, so the selected tab survives a rebuild.
            var k = new NKnopf(t, 46) { Reiter = true, Aktiv = reiterleiste.Controls.Count == reiter };
            k.Width = Math.Max(k.Width, 150);
            int nr = reiterleiste.Controls.Count;
            k.Click += (_, _) =>
            {
                // Clicking the current tab does nothing. Otherwise all tab buttons are re-marked
                // and the page is rebuilt.
                if (reiter == nr) return;
                reiter = nr;
                foreach (NKnopf x in reiterKnoepfe) { x.Aktiv = reiterKnoepfe.IndexOf(x) == reiter; x.Invalidate(); }
                SeiteZeigen();
            };
            tip.SetToolTip(k, h);
            reiterKnoepfe.Add(k);
            reiterleiste.Controls.Add(k);
        }
        var fuss = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 62, BackColor = Th.Flaeche, Padding = new Padding(14, 8, 14, 6), WrapContents = false };
        fuss.Paint += (_, e) =>
        {
            using var pen = new Pen(Th.Rand);
            e.Graphics.DrawLine(pen, 0, 0, fuss.Width, 0);
        };
        fuss.Controls.Add(Knopf(T("Eingabeaufforderung"), T("Öffnet die Eingabeaufforderung, zum Beispiel für chkdsk, diskpart oder bcdboot."), () => Starten("cmd.exe", "")));
        fuss.Controls.Add(new Label { Width = 30 });
        fuss.Controls.Add(Knopf(T("Neu starten"), T("Startet den PC neu. Vorher das Notfallmedium abziehen, damit Windows startet."), () => Beenden("reboot", T("Wirklich neu starten?"))));
        fuss.Controls.Add(Knopf(T("Herunterfahren"), T("Schaltet den PC aus."), () => Beenden("shutdown", T("Wirklich herunterfahren?"))));

        inhalt = new Panel { Dock = DockStyle.Fill, BackColor = Th.Grund, Padding = new Padding(16, 6, 16, 12) };
        NZeichnen.Skalieren(reiterleiste); NZeichnen.Skalieren(fuss); NZeichnen.Skalieren(inhalt);
        // Added in this order because WinForms docks the last-added control first. The header
        // therefore takes the top, then the footer and tab bar, and the content panel fills what
        // remains.
        Controls.Add(inhalt);
        Controls.Add(reiterleiste);
        Controls.Add(fuss);
        Controls.Add(kopf);
        ResumeLayout();
        SeiteZeigen();
    }

    private void SeiteZeigen()
    {
        inhalt.SuspendLayout();
        // Removes and disposes the old page before the new one is built. Any tab number other than
        // 0 to 2 shows the file page.
        foreach (Control c in inhalt.Controls.Cast<Control>().ToList()) { inhalt.Controls.Remove(c); c.Dispose(); }
        switch (reiter)
        {
            case 0: SeiteSicherungen(); break;
            case 1: SeitePartitionen(); break;
            case 2: SeiteRetten(); break;
            default: SeiteDateien(); break;
        }
        foreach (Control c in inhalt.Controls) NZeichnen.Skalieren(c);
        inhalt.ResumeLayout();
    }

    private void TitelleisteFaerben()
    {
        // Asks the desktop window manager for a dark or light caption that matches the theme.
        // Failures on systems without this attribute are ignored.
        if (!IsHandleCreated) return;
        try { int dunkel = Th.Hell ? 0 : 1; DwmSetWindowAttribute(Handle, 20, ref dunkel, 4); } catch { /* alter Windows-Aufbau */ }
    }

    [DllImport("dwmapi.dll")] private static extern int DwmSetWindowAttribute(nint hwnd, int attr, ref int wert, int groesse);

    //  ---------------- Bausteine ----------------

    /// <summary>Skaliert einen Bildpunktwert fuer die Anzeige (hohe Aufloesung).</summary>
    private static int S(int v) => NZeichnen.S(v);

    /// <summary>
    /// Creates a button with its tooltip and click action; the button rows on every page are built
    /// this way.
    /// </summary>
    private NKnopf Knopf(string t, string hilfe, Action a, bool haupt = false, bool gefahr = false)
    {
        var b = new NKnopf(t, 42) { Haupt = haupt, Gefahr = gefahr };
        b.Click += (_, _) => a();
        tip.SetToolTip(b, hilfe);
        return b;
    }

    private Label Titel(string t, string? hilfe = null)
    {
        var l = new Label { Text = t, Dock = DockStyle.Top, Height = 34, Font = new Font("Segoe UI Semibold", 12.5f), ForeColor = Th.Text, BackColor = Th.Flaeche };
        if (hilfe != null) tip.SetToolTip(l, hilfe);
        return l;
    }

    /// <summary>Beschriftung links neben einem Feld, die Hilfe erscheint als Tooltip.</summary>
    private Label Beschriftung(string t, string hilfe)
    {
        var l = new Label
        {
            Text = t + "  ⓘ", Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleRight, ForeColor = Th.Leise, BackColor = Th.Flaeche,
        };
        tip.SetToolTip(l, hilfe);
        return l;
    }

    /// <summary>
    /// Applies the shared field look. Combos become drop-down lists, so only listed items can be
    /// chosen, which BuchstabeAus and the index lookups rely on.
    /// </summary>
    private T Feld<T>(T c) where T : Control
    {
        c.Dock = DockStyle.Fill; c.BackColor = Th.Flaeche2; c.ForeColor = Th.Text; c.Margin = new Padding(0, 7, 14, 7);
        if (c is TextBox tb) tb.BorderStyle = BorderStyle.FixedSingle;
        if (c is ComboBox cb) { cb.FlatStyle = FlatStyle.Flat; cb.DropDownStyle = ComboBoxStyle.DropDownList; }
        if (c is NumericUpDown nu) nu.BorderStyle = BorderStyle.FixedSingle;
        return c;
    }

    private Label StatusZeile() => new()
    {
        Dock = DockStyle.Fill,
        ForeColor = Th.Leise, TextAlign = ContentAlignment.MiddleLeft, BackColor = Th.Flaeche, AutoEllipsis = true,
    };

    /// <summary>
    /// Right-to-left by default, so the first button added sits at the far right.
    /// </summary>
    private FlowLayoutPanel Knopfreihe(bool rechts = true) => new()
    {
        Dock = DockStyle.Fill, FlowDirection = rechts ? FlowDirection.RightToLeft : FlowDirection.LeftToRight, WrapContents = false, BackColor = Th.Flaeche, Margin = new Padding(0),
    };

    private static string Groesse(long b)
    {
        // Divides by 1024 until the value drops below 1024 or terabytes are reached. GB and TB get
        // two decimals and smaller units none: 5,000,000,000 bytes become 4,882,812.5 KB, then
        // about 4,768 MB, then about 4.66 GB. Negative values stay in bytes, and the decimal
        // separator follows the current culture.
        string[] e = ["B", "KB", "MB", "GB", "TB"];
        double wert = b; int n = 0;
        for (; wert >= 1024 && n < e.Length - 1; wert /= 1024, n++) { }
        return wert.ToString(n >= 3 ? "0.00" : "0") + " " + e[n];
    }

    private void Melden(string text)
    {
        if (meldung != null && !meldung.IsDisposed) meldung.Text = text;
    }

    private void Starten(string exe, string args)
    {
        // A failed start shows its error in the status line instead of throwing.
        try { Process.Start(new ProcessStartInfo(exe, args) { UseShellExecute = true }); }
        catch (Exception ex) { Melden(T("Fehler: {0}", ex.Message)); }
    }

    private void Beenden(string wie, string frage)
    {
        // Restart and shutdown work only inside WinPE and only after a yes. The word "reboot" or
        // "shutdown" is passed to wpeutil.exe.
        if (!Notfall.InWindowsPe()) { Melden(T("Diese Knöpfe gehen nur auf dem Notfallmedium.")); return; }
        if (!Frage(T("TorviVel Backup Notfall"), frage, T("Ja"))) return;
        Starten("wpeutil.exe", wie);
    }

    /// <summary>Fragt etwas und liefert den Index des gewaehlten Knopfes. Felder liefert
    /// (Beschriftung, Hilfe, Steuerelement). Der Text darf mehrere Zeilen haben, wird
    /// umgebrochen und rutscht nie unter die Knöpfe.</summary>
    private int Dialog(string titel, string text, (string Txt, string Hilfe, Control Wert)[] felder, string[] knoepfe, int haupt, bool gefahr = false)
    {
        using Form f = new()
        {
            Text = titel, FormBorderStyle = FormBorderStyle.FixedDialog, StartPosition = FormStartPosition.CenterParent,
            MinimizeBox = false, MaximizeBox = false, ShowInTaskbar = false, BackColor = Th.Flaeche, ForeColor = Th.Text,
            Font = Font, Width = S(600),
        };

        // Two columns: labels sit in a 190-pixel column and fields take the rest, while the
        // message text spans both.
        var tab = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, Padding = new Padding(22, 16, 22, 10), BackColor = Th.Flaeche, AutoSize = true };
        tab.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 190));
        tab.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));

        int zeile = 0;
        var l = new Label { Text = text, AutoSize = true, MaximumSize = new Size(530, 0),
            ForeColor = gefahr ? Th.Schlecht : Th.Text, Margin = new Padding(0, 0, 0, 12) };
        tab.Controls.Add(l, 0, zeile); tab.SetColumnSpan(l, 2); zeile++;
        tab.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        foreach ((string txt, string hilfe, Control wert) in felder)
        {
            tab.RowStyles.Add(new RowStyle(SizeType.Absolute, 44));
            tab.Controls.Add(Beschriftung(txt, hilfe), 0, zeile);
            tab.Controls.Add(Feld(wert), 1, zeile);
            zeile++;
        }
        var rahmen = Knopfreihe(); rahmen.Height = 56; rahmen.Dock = DockStyle.Fill; rahmen.Margin = new Padding(0, 12, 0, 0);
        // Stays -1 when the dialog is closed without a button, so callers treat any value other
        // than the wanted index as a cancel.
        int wahl = -1;
        // Buttons are added from last to first into a right-to-left row, so they appear left to
        // right in array order, with the last at the right edge. The button at index haupt gets
        // the main style, or the danger style when gefahr is set.
        for (int n = knoepfe.Length - 1; n >= 0; n--)
        {
            int nr = n;
            var k = new NKnopf(knoepfe[n], 42) { Haupt = n == haupt && !gefahr, Gefahr = n == haupt && gefahr };
            k.Click += (_, _) => { wahl = nr; f.DialogResult = DialogResult.OK; f.Close(); };
            rahmen.Controls.Add(k);
        }
        tab.RowStyles.Add(new RowStyle(SizeType.Absolute, 60));
        tab.Controls.Add(rahmen, 0, zeile);
        tab.SetColumnSpan(rahmen, 2);
        NZeichnen.Skalieren(tab);
        // Set again in scaled pixels after NZeichnen.Skalieren, so the message wraps at the same
        // width as the scaled layout.
        l.MaximumSize = new Size(S(530), 0);
        f.Controls.Add(tab);
        f.Shown += (_, _) =>
        {
            // Hoehe aus den Teilstuecken, Breite steht fest. Eine fest vorgegebene
            // Hoehe schnitt zu grosse Schriften und mehrzeilige Texte ab.
            int br = f.ClientSize.Width - tab.Padding.Horizontal,
                hoehe = tab.Padding.Vertical + l.GetPreferredSize(new Size(Math.Min(br, l.MaximumSize.Width), 0)).Height + l.Margin.Vertical;
            // Height is the table padding, plus the wrapped message height and its margin, plus
            // every row height (the auto-size message row adds 0), plus 16 scaled pixels. It is
            // capped at the screen's working area minus 40. With two fields the rows add 44 + 44 +
            // 60.
            foreach (RowStyle rs in tab.RowStyles) hoehe += (int)rs.Height;
            hoehe += S(16); // Luft zum unteren Rand
            int hoechste = Screen.FromControl(f).WorkingArea.Height - S(40);
            f.ClientSize = new Size(f.ClientSize.Width, Math.Min(hoehe, hoechste));
            // Centred over the main window rather than the screen, once the final size is known.
            f.Location = new Point(Left + (Width - f.Width) / 2, Top + (Height - f.Height) / 2);
            // With no fields, FirstOrDefault yields a default tuple whose control is null, so
            // nothing gets the focus.
            felder.FirstOrDefault().Wert?.Focus();
        };
        f.ShowDialog(this);
        return wahl;
    }

    /// <summary>
    /// True only for the confirming second button; both cancelling and closing give false.
    /// </summary>
    private bool Frage(string titel, string text, string ja, bool gefahr = false)
        => Dialog(titel, text, [], [T("Abbrechen"), ja], 1, gefahr) == 1;

    /// <returns>Ob der Vorgang ungestoert durchgelaufen ist.</returns>
    private async Task<bool> Ausfuehren(string text, NBalken? balken, Func<CancellationToken, Task> arbeit, bool unbestimmt = true)
    {
        // One task at a time: a call made while lauf is set only shows a message and returns false
        // without running the work.
        if (lauf != null) { Melden(T("Bitte warten, bis der laufende Vorgang fertig ist.")); return false; }
        lauf = new CancellationTokenSource();
        Melden(text);
        if (balken != null) { balken.Wert = 0; balken.Unbestimmt = unbestimmt; }
        // A cancellation counts as not completed, just like an error. Both end in a status
        // message, and no exception reaches the caller.
        try { await arbeit(lauf.Token); return true; }
        catch (OperationCanceledException) { Melden(T("Abgebrochen.")); return false; }
        catch (Exception ex) { Melden(T("Fehler: {0}", ex.Message)); return false; }
        finally
        {
            // Always clears lauf, so the next task and the theme switch are allowed again. It also
            // stops the indeterminate animation on a bar that still exists.
            lauf.Dispose(); lauf = null;
            if (balken is { IsDisposed: false }) balken.Unbestimmt = false;
        }
    }

    private void Tasten(object? s, KeyEventArgs e)
    {
        // Only the file page has shortcut keys; on other tabs the keys are ignored here.
        switch (reiter)
        {
            case 3: DateienTasten(e); break;
        }
    }

    //  ---------------- Partitionen ----------------

    private void PlattenLaden()
    {
        // A failed read leaves an empty list, so the map shows no disks instead of stale ones. The
        // map is refilled only while the partitions tab is shown.
        try { platten = Notfall.PlattenLesen(); } catch (Exception ex) { platten = []; Melden(T("Fehler: {0}", ex.Message)); }
        if (reiter == 1) KarteFuellen();
    }

    private List<NSeg> Segmente()
    {
        // Turns the disk JSON into one flat list of segments per disk: the partitions from the
        // data, plus free gaps from NotfallPartition.Luecken. Disks with an empty style count as
        // not initialized and get no free segments.
        var segmente = new List<NSeg>();
        JsonArray plattenListe = platten ?? [];
        foreach (JsonObject p in plattenListe.Select(s => s!.AsObject()))
        {
            uint nr = (uint)p["nr"]!;
            string modell = (string?)p["modell"] ?? "", stil = (string?)p["stil"] ?? "";
            long gr = (long)p["groesse"]!; int sek = (int?)p["sektor"] ?? 512;
            // A non-empty "bezeichnung" is used as the name, otherwise "name", otherwise an empty
            // string. The sector size defaults to 512 when the disk gives none.
            List<NSeg> teile = [.. p["partitionen"]!.AsArray().Select(x => x!.AsObject()).Select(t => new NSeg
            {
                Platte = nr, Modell = modell, Stil = stil, Sektor = sek, PlatteGroesse = gr,
                Offset = (long)t["offset"]!, Groesse = (long)t["groesse"]!,
                Buchstabe = (string?)t["buchstabe"], Name = (string?)t["bezeichnung"] is { Length: > 0 } n ? n : (string?)t["name"] ?? "",
                Fs = (string?)t["dateisystem"], FreiBytes = (long?)t["frei"],
            })];
            if (stil != "")
                foreach ((long off, long len) in NotfallPartition.Luecken(gr, stil, teile.Select(t => (t.Offset, t.Groesse))))
                    teile.Add(new NSeg { Platte = nr, Modell = modell, Stil = stil, Sektor = sek, PlatteGroesse = gr, Offset = off, Groesse = len, Frei = true });
            // Sorted by offset so each free gap sits between its neighbours. The loop below then
            // gives a partition the size of the next free segment when that segment starts less
            // than 2 MiB (2L << 20 bytes) after the partition ends, e.g. a partition ending at 100
            // MiB with free space from 101 MiB.
            teile = [.. teile.OrderBy(t => t.Offset)];
            // Liegt direkt hinter einer Partition ein freier Bereich, darf sie dort hinein wachsen.
            for (int n = 0; n < teile.Count - 1; n++)
                if (!teile[n].Frei && teile[n + 1].Frei && teile[n + 1].Offset - (teile[n].Offset + teile[n].Groesse) < 2L << 20)
                    teile[n].Dahinter = teile[n + 1].Groesse;
            segmente.AddRange(teile);
        }
        return segmente;
    }

    /// <summary>Seite »Partitionen«: oben die Platten, unten die Aktionen fuer die Auswahl.</summary>
    private void SeitePartitionen()
    {
        // The top row fills with the disk map. The bottom row starts at 196 pixels and grows when
        // the action buttons wrap.
        var tab = new TableLayoutPanel { Dock = DockStyle.Fill, RowCount = 2, ColumnCount = 1, BackColor = Th.Grund };
        tab.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        tab.RowStyles.Add(new RowStyle(SizeType.Absolute, 196));
        var oben = new NKarte { Dock = DockStyle.Fill, Margin = new Padding(0, 0, 0, 8) };
        karteAnsicht = new NKarteAnsicht { Dock = DockStyle.Fill, BackColor = Th.Flaeche, T = T };
        // Clicking a segment in the map calls AuswahlZeigen, which updates the info lines and the
        // enabled buttons.
        karteAnsicht.Gewechselt += AuswahlZeigen;
        oben.Controls.Add(karteAnsicht);
        oben.Controls.Add(Titel(T("Platten und Partitionen"), T("Alle Platten mit ihren Partitionen und freien Bereichen. Zum Bearbeiten eine Partition oder einen freien Bereich anklicken.")));
        karteAnsicht.BringToFront();
        var unten = new NKarte { Dock = DockStyle.Fill, Margin = new Padding(0) };
        var u = new TableLayoutPanel { Dock = DockStyle.Fill, RowCount = 4, ColumnCount = 1, BackColor = Th.Flaeche };
        foreach (float hoehe in (float[])[30, 24, 58, 30]) u.RowStyles.Add(new RowStyle(SizeType.Absolute, hoehe));
        pInfo = new Label { Dock = DockStyle.Fill, Font = new Font("Segoe UI Semibold", 11), ForeColor = Th.Text, BackColor = Th.Flaeche, AutoEllipsis = true };
        pInfo2 = new Label { Dock = DockStyle.Fill, ForeColor = Th.Leise, BackColor = Th.Flaeche, AutoEllipsis = true };
        var reihe = Knopfreihe(false); reihe.WrapContents = true;
        pKnoepfe.Clear();
        // Registers an action button in pKnoepfe in call order; its click runs only while a
        // segment is selected. This order has to match the erlaubt array in AuswahlZeigen.
        void Aktion(string t, string h, Func<NSeg, Task> a, bool haupt = false, bool gefahr = false)
        {
            var k = Knopf(t, h, async () => { if (karteAnsicht?.Gewaehlt is { } s) await a(s); }, haupt, gefahr);
            pKnoepfe.Add(k);
            reihe.Controls.Add(k);
        }
        Aktion(T("Neue Partition"), T("Legt im gewählten freien Bereich eine neue Partition an und formatiert sie."), PartitionAnlegen, true);
        Aktion(T("Formatieren"), T("Formatiert die Partition neu. Alle Daten darauf gehen verloren."), PartitionFormatieren);
        Aktion(T("Laufwerksbuchstabe"), T("Gibt der Partition einen anderen oder keinen Laufwerksbuchstaben."), PartitionBuchstabe);
        Aktion(T("Bezeichnung"), T("Ändert den Namen der Partition, der im Explorer erscheint."), PartitionName);
        Aktion(T("Größe ändern"), T("Verkleinert die Partition (NTFS) oder vergrößert sie in den freien Bereich direkt dahinter."), PartitionGroesse);
        Aktion(T("Löschen"), T("Löscht die Partition. Alle Daten darauf gehen verloren."), PartitionLoeschen, gefahr: true);
        reihe.Controls.Add(new Label { Width = 20, BackColor = Th.Flaeche });
        // The reload button is not in pKnoepfe, so it stays enabled even with nothing selected.
        reihe.Controls.Add(Knopf(T("Neu einlesen"), T("Liest alle Platten neu ein, zum Beispiel nach dem Anschließen einer USB-Platte."), () => { PlattenLaden(); Melden(T("Platten neu eingelesen.")); }));
        var statusLeiste = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, BackColor = Th.Flaeche, Margin = new Padding(0) };
        statusLeiste.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 70)); statusLeiste.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 30));
        var statusZeile = StatusZeile();
        meldung = statusZeile;
        pBalken = new NBalken { Dock = DockStyle.Fill, Margin = new Padding(0, 10, 10, 10) };
        statusLeiste.Controls.Add(statusZeile, 0, 0); statusLeiste.Controls.Add(pBalken, 1, 0);
        u.Controls.Add(pInfo, 0, 0); u.Controls.Add(pInfo2, 0, 1); u.Controls.Add(reihe, 0, 2); u.Controls.Add(statusLeiste, 0, 3);
        unten.Controls.Add(u);
        // The base heights are captured on the first usable resize, so growth is measured against
        // the scaled values.
        float grundUnten = -1, grundReihe = -1;
        tab.Resize += (_, _) =>
        {
            if (tab.ClientSize.Width < 100) return;
            if (grundUnten < 0) { grundUnten = tab.RowStyles[1].Height; grundReihe = u.RowStyles[2].Height; }
            int breite = Math.Max(1, tab.ClientSize.Width - unten.Padding.Horizontal - S(16));
            // Simulates how the button row wraps. At a width of 900 with buttons 200 wide, four
            // fit on the first line and the next one starts a second line. The line count is
            // capped at 4, and the bottom card grows by exactly what the button row needs beyond
            // its base height.
            int zeilen = 1, x = 0;
            foreach (Control c in reihe.Controls)
            {
                int b = c.Width + c.Margin.Horizontal;
                if (x > 0 && x + b > breite) { zeilen++; x = 0; }
                x += b;
            }
            zeilen = Math.Min(zeilen, 4);
            int hoehe = pKnoepfe.Count > 0 ? pKnoepfe[0].Height + pKnoepfe[0].Margin.Vertical : S(46);
            float brauch = Math.Max(grundReihe, zeilen * hoehe + S(6));
            u.RowStyles[2].Height = brauch;
            tab.RowStyles[1].Height = grundUnten + (brauch - grundReihe);
        };
        tab.Controls.Add(oben, 0, 0);
        tab.Controls.Add(unten, 0, 1);
        inhalt.Controls.Add(tab);
        KarteFuellen();
    }

    /// <summary>Baut die Platten neu auf, behaelt aber die Wahl.</summary>
    private void KarteFuellen()
    {
        // Does nothing while the partitions page is not built.
        if (karteAnsicht == null || karteAnsicht.IsDisposed) return;
        NSeg? alt = karteAnsicht.Gewaehlt;
        (long Off, uint Pl)? merken = pMerken;
        // Groups segments by disk in the order Segmente produced them. Each caption shows model,
        // size and style, or "nicht eingerichtet" when the style is empty.
        karteAnsicht.Platten = Segmente().GroupBy(s => s.Platte).Select(g =>
        {
            NSeg p = g.First();
            return ($"{T("Platte")} {p.Platte}:  {p.Modell}   ·   {Groesse(p.PlatteGroesse)}   ·   {(p.Stil == "" ? T("nicht eingerichtet") : p.Stil)}", g.ToList());
        }).ToList();
        var alle = karteAnsicht.Platten.SelectMany(x => x.Teile).ToList();
        // Selection order: the segment PartitionAendern remembered, then the one selected before,
        // then the first partition. A remembered or previous segment that no longer exists falls
        // through to the next choice.
        karteAnsicht.Gewaehlt = alle.FirstOrDefault(s => s.Platte == merken?.Pl && s.Offset == merken?.Off)
            ?? alle.FirstOrDefault(s => s.Platte == alt?.Platte && s.Offset == alt?.Offset)
            ?? alle.FirstOrDefault(s => !s.Frei);
        pMerken = null;
        karteAnsicht.Neu();
        AuswahlZeigen();
    }

    /// <summary>Auf dieser Partition liegt das Notfallsystem, sie darf nicht angerührt werden.</summary>
    private static bool Notfallsystem(NSeg s)
    {
        // A partition without a letter never counts as the rescue system. Otherwise it counts when
        // its root holds sources\boot.wim or the rescue folder, or when this program runs from it.
        // Access errors count as no.
        if (s.Buchstabe == null) return false;
        string wurzel = s.Buchstabe + @":\";
        try
        {
            return File.Exists(wurzel + @"sources\boot.wim") || Directory.Exists(wurzel + "LANVEDOR-Rettung")
                || AppContext.BaseDirectory.StartsWith(wurzel, StringComparison.OrdinalIgnoreCase);
        }
        catch { return false; }
    }

    private void AuswahlZeigen()
    {
        // Returns while the partitions page is not built, since the info labels do not exist.
        if (pInfo == null || pInfo2 == null) return;
        NSeg? s = karteAnsicht?.Gewaehlt;
        if (s == null)
        {
            pInfo.Text = T("Bitte eine Partition oder einen freien Bereich anklicken.");
            pInfo2.Text = "";
            foreach (var k in pKnoepfe) k.Enabled = false;
            return;
        }
        if (s.Frei)
        {
            pInfo.Text = T("Freier Bereich auf Platte {0}", s.Platte) + "  ·  " + Groesse(s.Groesse);
            pInfo2.Text = T("Hier lässt sich eine neue Partition anlegen.");
        }
        else
        {
            pInfo.Text = (s.Buchstabe != null ? s.Buchstabe + ":  " : "") + (s.Name != "" ? s.Name : T("Partition"))
                + "  ·  " + Groesse(s.Groesse) + (s.Fs != null ? "  ·  " + s.Fs : "");
            pInfo2.Text = $"{T("Platte")} {s.Platte} ({s.Modell})"
                + (s.FreiBytes is { } fr ? "  ·  " + Groesse(fr) + " " + T("frei") : "")
                + (s.Buchstabe == null ? "  ·  " + T("ohne Buchstabe") : "")
                + (Notfallsystem(s) ? "  ·  " + T("Hier liegt das Notfallsystem.") : "");
        }
        // Indices follow the Aktion order. Create works only on free areas, and format, letter and
        // delete only on partitions. Label needs a letter, and resize needs NTFS or a free area
        // right behind.
        bool[] erlaubt =
        {
            s.Frei,                                   // Neu
            !s.Frei,                                  // Formatieren
            !s.Frei,                                  // Buchstabe ändern
            !s.Frei && s.Buchstabe != null,           // Bezeichnung ändern
            !s.Frei && (s.Fs == "NTFS" || s.Dahinter > 0), // Größe ändern
            !s.Frei,                                  // Löschen
        };
        // The loop stops at the shorter of the two lists, so any extra button keeps its current
        // state.
        for (int n = 0; n < pKnoepfe.Count && n < erlaubt.Length; n++) pKnoepfe[n].Enabled = erlaubt[n];
    }

    /// <summary>Auswahl der Dateisysteme, Vorgabe ist NTFS.</summary>
    private ComboBox FsWahl(string? vorgabe = null)
    {
        var w = new ComboBox();
        w.Items.AddRange(NotfallPartition.Dateisysteme);
        // Selects the given file system or NTFS. A name not in the list makes IndexOf return -1,
        // which falls back to the first entry.
        Feld(w).SelectedIndex = Math.Max(0, Array.IndexOf(NotfallPartition.Dateisysteme, vorgabe ?? "NTFS"));
        return w;
    }

    /// <summary>Die freien Laufwerksbuchstaben, dazu »automatisch« und »keiner«.</summary>
    private ComboBox BuchstabenWahl(bool auto, string? jetzt = null)
    {
        // Item order: "automatisch" when allowed, then the current letter when given, the free
        // letters, and "keiner" last. Index 0 is preselected, so the default is automatic, or else
        // the current letter, or else the first free letter.
        var w = Feld(new ComboBox());
        if (auto) w.Items.Add(T("automatisch"));
        if (jetzt != null) w.Items.Add(jetzt + ":");
        foreach (string b in NotfallPartition.FreieBuchstaben()) w.Items.Add(b + ":");
        w.Items.Add(T("keiner"));
        w.SelectedIndex = 0;
        return w;
    }

    /// <summary>Was im Buchstabenfeld steht: leer (automatisch), »-« (keiner), sonst der Buchstabe.</summary>
    private string BuchstabeAus(ComboBox c) => (c.SelectedItem as string) switch
    {
        null => "", var v when v == T("automatisch") => "", var v when v == T("keiner") => "-", var v => v[..1],
    };

    private async Task PartitionAendern(string text, NSeg s, Action arbeit, string fertig)
    {
        // Remembers the segment so the map reselects it after the reload. The disk list is read
        // again even when the change failed or was cancelled; a failed read keeps the old list.
        // The success message appears only when Ausfuehren reports completion.
        pMerken = (s.Offset, s.Platte);
        bool ok = await Ausfuehren(text, pBalken, ct => Task.Run(arbeit, ct), true);
        await Task.Run(() => { try { platten = Notfall.PlattenLesen(); } catch { /* alte Ansicht bleibt */ } });
        if (reiter == 1) KarteFuellen();
        if (ok) Melden(fertig);
    }

    private async Task PartitionAnlegen(NSeg s)
    {
        // Sizes are in MiB: a free area of 10 GiB gives mb = 10240, which is also the preset size.
        long mb = s.Groesse / (1024 * 1024);
        var groesse = new NumericUpDown { Minimum = 8, Maximum = mb, Value = mb, ThousandsSeparator = true };
        var fs = FsWahl();
        var name = new TextBox { Text = T("Daten") };
        var neu = BuchstabenWahl(true);
        if (Dialog(T("Neue Partition"), T("Neue Partition auf Platte {0} ({1}) im freien Bereich mit {2}.", s.Platte, s.Modell, Groesse(s.Groesse)),
        [
            (T("Größe in MB"), T("Wie groß die neue Partition wird. Vorgabe ist der ganze freie Bereich."), groesse),
            (T("Dateisystem"), T("NTFS für Windows, exFAT oder FAT32 für USB-Sticks und andere Geräte."), fs),
            (T("Bezeichnung"), T("Name der Partition, höchstens 32 Zeichen."), name),
            (T("Laufwerksbuchstabe"), T("Welchen Buchstaben die Partition bekommt."), neu),
        ], [T("Abbrechen"), T("Anlegen")], 1) != 1) return;
        long mbNeu = (long)groesse.Value;
        string dateisys = (string)fs.SelectedItem!, bez = name.Text, buchst = BuchstabeAus(neu);
        // Choosing the whole area passes 0 instead of the size, and a smaller value is passed as
        // it is.
        await PartitionAendern(T("Partition wird angelegt …"), s, () => NotfallPartition.Anlegen(s.Platte, s.Offset, mbNeu >= mb ? 0 : mbNeu, dateisys, bez, buchst), T("Die neue Partition ist angelegt."));
    }

    private async Task PartitionFormatieren(NSeg s)
    {
        // Refused before any dialog when the partition holds the rescue system.
        if (Notfallsystem(s)) { Melden(T("Auf dieser Partition liegt das Notfallsystem. Sie lässt sich hier nicht formatieren oder löschen.")); return; }
        var fs = FsWahl(s.Fs);
        var name = new TextBox { Text = s.Name };
        if (Dialog(T("Formatieren"), T("Alle Daten auf {0} gehen verloren. Das lässt sich nicht rückgängig machen.", Bez(s)),
        [
            (T("Dateisystem"), T("NTFS für Windows, exFAT oder FAT32 für USB-Sticks und andere Geräte."), fs),
            (T("Bezeichnung"), T("Name der Partition, höchstens 32 Zeichen."), name),
        ], [T("Abbrechen"), T("Formatieren")], 1, gefahr: true) != 1) return;
        string dateisys = (string)fs.SelectedItem!, bez = name.Text;
        await PartitionAendern(T("Partition wird formatiert …"), s, () => NotfallPartition.Formatieren(s.Platte, s.Offset, dateisys, bez), T("Formatieren fertig."));
    }

    private async Task PartitionBuchstabe(NSeg s)
    {
        var neu = BuchstabenWahl(false, s.Buchstabe);
        if (Dialog(T("Laufwerksbuchstabe"), T("Neuer Laufwerksbuchstabe für {0}. Er gilt nur, solange das Notfallsystem läuft.", Bez(s)),
            [(T("Laufwerksbuchstabe"), T("Welchen Buchstaben die Partition bekommt."), neu)], [T("Abbrechen"), T("Übernehmen")], 1) != 1) return;
        string buchst = BuchstabeAus(neu);
        // Keeping the current letter does nothing. "keiner" yields "-", which differs from any
        // letter and goes through.
        if (buchst == s.Buchstabe) return;
        await PartitionAendern(T("Laufwerksbuchstabe wird geändert …"), s, () => NotfallPartition.Buchstabe(s.Platte, s.Offset, buchst), T("Laufwerksbuchstabe geändert."));
    }

    private async Task PartitionName(NSeg s)
    {
        var name = new TextBox { Text = s.Name };
        if (Dialog(T("Bezeichnung"), T("Neuer Name für {0}.", Bez(s)),
            [(T("Bezeichnung"), T("Name der Partition, höchstens 32 Zeichen."), name)], [T("Abbrechen"), T("Übernehmen")], 1) != 1) return;
        string n = name.Text;
        // Relabels by drive letter, which is why this button is enabled only for partitions that
        // have a letter.
        await PartitionAendern(T("Bezeichnung wird geändert …"), s, () => NotfallPartition.Bezeichnung(s.Buchstabe, n), T("Bezeichnung geändert."));
    }

    private async Task PartitionGroesse(NSeg s)
    {
        // All values are in MiB. For NTFS the minimum is the used space plus 64, but at least 16:
        // 716,800 MiB with 390 GiB free gives 716,800 − 399,360 + 64 = 317,504. Other file
        // systems, or NTFS without free-space data, cannot shrink, so their minimum is the current
        // size. The maximum adds the free area behind, and Math.Min keeps the minimum from passing
        // the current size.
        long alt = s.Groesse / (1024 * 1024), grenze = s.Dahinter / (1024 * 1024);
        long min = s.Fs == "NTFS" ? Math.Max(16, s.FreiBytes is { } f ? (s.Groesse - f) / (1024 * 1024) + 64 : alt) : alt;
        var groesse = new NumericUpDown { Minimum = Math.Min(min, alt), Maximum = alt + grenze, Value = alt, ThousandsSeparator = true };
        if (Dialog(T("Größe ändern"), T("{0} ist {1} MB groß. Möglich sind {2} bis {3} MB. Verkleinern geht bei NTFS, Vergrößern nur in einen freien Bereich direkt dahinter.",
            Bez(s), alt.ToString("N0"), groesse.Minimum.ToString("N0"), (alt + grenze).ToString("N0")), [(T("Neue Größe in MB"), T("Die gewünschte Größe der Partition."), groesse)], [T("Abbrechen"), T("Übernehmen")], 1) != 1) return;
        long neu = (long)groesse.Value;
        await PartitionAendern(T("Größe wird geändert …"), s, () => NotfallPartition.Groesse(s.Platte, s.Offset, alt, neu), T("Größe geändert."));
    }

    private async Task PartitionLoeschen(NSeg s)
    {
        if (Notfallsystem(s)) { Melden(T("Auf dieser Partition liegt das Notfallsystem. Sie lässt sich hier nicht formatieren oder löschen.")); return; }
        if (!Frage(T("Löschen"), T("{0} wirklich löschen? Alle Daten darauf gehen verloren. Das lässt sich nicht rückgängig machen.", Bez(s)), T("Löschen"), true)) return;
        await PartitionAendern(T("Partition wird gelöscht …"), s, () => NotfallPartition.Loeschen(s.Platte, s.Offset), T("Partition gelöscht."));
    }

    /// <summary>
    /// Short description for dialogs, such as the letter, the quoted name and "(Platte 0, …)" with
    /// the size from Groesse. Parts that are missing are left out.
    /// </summary>
    private string Bez(NSeg s) => (s.Buchstabe != null ? s.Buchstabe + ": " : "")
        + (s.Name != "" ? "\"" + s.Name + "\" " : "") + "(" + T("Platte") + " " + s.Platte + ", " + Groesse(s.Groesse) + ")";

    //  ---------------- Daten retten ----------------

    /// <summary>Seite »Daten retten«: Partition durchsuchen und Treffer auf ein anderes Laufwerk kopieren.</summary>
    private void SeiteRetten()
    {
        // Reads the disks once if no page has done so yet.
        if (platten == null) PlattenLaden();
        var karte = new NKarte { Dock = DockStyle.Fill };
        var kopf = new TableLayoutPanel { Dock = DockStyle.Top, Height = 104, ColumnCount = 4, RowCount = 2, BackColor = Th.Flaeche };
        kopf.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 170));
        kopf.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        kopf.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        kopf.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        kopf.RowStyles.Add(new RowStyle(SizeType.Absolute, 54));
        kopf.RowStyles.Add(new RowStyle(SizeType.Absolute, 46));
        rWahl = Feld(new ComboBox());
        rTeile = Segmente().Where(s => !s.Frei).ToList();
        foreach (NSeg s in rTeile)
            rWahl.Items.Add($"{(s.Buchstabe != null ? s.Buchstabe + ":  " : "")}{(s.Name != "" ? s.Name : T("Partition"))}  ·  {Groesse(s.Groesse)}  ·  {s.Fs ?? "?"}  ·  {T("Platte")} {s.Platte}");
        // The partition of the last search is found again by disk and offset; otherwise the first
        // one is selected.
        int vorher = rQuelle != null ? rTeile.FindIndex(s => s.Platte == rQuelle.Platte && s.Offset == rQuelle.Offset) : -1;
        if (rWahl.Items.Count > 0) rWahl.SelectedIndex = vorher >= 0 ? vorher : 0;
        kopf.Controls.Add(Beschriftung(T("Partition"), T("Auf welcher Partition die gelöschten Dateien lagen. Geht bei NTFS, FAT32 und exFAT.")), 0, 0);
        kopf.Controls.Add(rWahl, 1, 0);
        var such = Knopf(T("Gelöschte Dateien suchen"), T("Durchsucht die Partition nach gelöschten Dateien. Es wird nichts auf die Partition geschrieben."), RettenSuchen, haupt: true);
        such.Margin = new Padding(0, 4, 4, 0);
        var abbrechen = Knopf(T("Abbrechen"), T("Hält die Suche oder das Retten an."), () => lauf?.Cancel()); abbrechen.Margin = new Padding(0, 4, 0, 0);
        kopf.Controls.Add(such, 2, 0); kopf.Controls.Add(abbrechen, 3, 0);
        rSuche = Feld(new TextBox());
        rSuche.TextChanged += (_, _) => RettenZeigen();
        kopf.Controls.Add(Beschriftung(T("Suchen"), T("Zeigt nur Dateien, deren Name oder Ordner diesen Text enthält, zum Beispiel .jpg oder Urlaub.")), 0, 1);
        kopf.Controls.Add(rSuche, 1, 1);
        rAnzahl = new Label { Dock = DockStyle.Fill, ForeColor = Th.Leise, BackColor = Th.Flaeche, TextAlign = ContentAlignment.MiddleRight, AutoSize = false, Width = 280 };
        kopf.Controls.Add(rAnzahl, 2, 1); kopf.SetColumnSpan(rAnzahl, 2);
        rListe = new ListView { Dock = DockStyle.Fill, CheckBoxes = true, MultiSelect = true };
        NListe.Faerben(rListe);
        foreach ((string t, int b) in new[] { (T("Name"), 260), (T("Ordner"), 380), (T("Größe"), 100), (T("Geändert"), 140), (T("Zustand"), 120) }) rListe.Columns.Add(t, b);
        rListe.Columns[2].TextAlign = HorizontalAlignment.Right;
        // Checks are mirrored into rHaken by hit number, so they survive filtering, and every
        // change refreshes the counter.
        rListe.ItemChecked += (_, e) => { if (e.Item.Tag is long nr) { if (e.Item.Checked) rHaken.Add(nr); else rHaken.Remove(nr); } RettenZaehlen(); };
        var fuss = new TableLayoutPanel { Dock = DockStyle.Bottom, Height = 180, ColumnCount = 4, RowCount = 4, BackColor = Th.Flaeche, Padding = new Padding(0, 10, 0, 0) };
        fuss.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 170));
        fuss.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 55));
        fuss.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 150));
        fuss.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 45));
        foreach (float hoehe in (float[])[44, 24, 30, 58]) fuss.RowStyles.Add(new RowStyle(SizeType.Absolute, hoehe));
        rZiel = Feld(new ComboBox()); rUnter = Feld(new TextBox { Text = T("Gerettet") });
        foreach (DriveInfo d in DriveInfo.GetDrives())
            try
            {
                if (d.IsReady && d.DriveType != DriveType.CDRom)
                    rZiel.Items.Add($"{d.Name}  {d.VolumeLabel}  ({Groesse(d.AvailableFreeSpace)} {T("frei")})");
            }
            catch { /* Laufwerk ohne Medium */ }
        // Preselects the last drive in the list.
        if (rZiel.Items.Count > 0) rZiel.SelectedIndex = rZiel.Items.Count - 1;
        fuss.Controls.Add(Beschriftung(T("Retten nach"), T("Laufwerk für die geretteten Dateien. Es muss ein anderes sein als die durchsuchte Partition, sonst werden gelöschte Dateien überschrieben.")), 0, 0);
        fuss.Controls.Add(rZiel, 1, 0);
        fuss.Controls.Add(Beschriftung(T("Unterordner"), T("In diesen Ordner auf dem gewählten Laufwerk kommen die Dateien.")), 2, 0);
        fuss.Controls.Add(rUnter, 3, 0);
        rBalken = new NBalken { Dock = DockStyle.Fill, Margin = new Padding(0, 7, 14, 7) };
        fuss.Controls.Add(rBalken, 0, 1); fuss.SetColumnSpan(rBalken, 4);
        var statusZeile = StatusZeile(); meldung = statusZeile;
        fuss.Controls.Add(statusZeile, 0, 2); fuss.SetColumnSpan(statusZeile, 4);
        var reihe = Knopfreihe();
        reihe.Controls.Add(Knopf(T("Angehakte retten"), T("Kopiert die angehakten Dateien mit ihren Ordnern auf das gewählte Laufwerk."), RettenHolen, haupt: true));
        reihe.Controls.Add(Knopf(T("Keine"), T("Nimmt alle Haken weg."), () => { rHaken.Clear(); RettenZeigen(); }));
        // Checking each listed item goes through ItemChecked, so rHaken gets every number. Hits
        // hidden by the filter or by the row limit are not checked.
        reihe.Controls.Add(Knopf(T("Alle angezeigten"), T("Hakt alle Dateien an, die gerade in der Liste stehen."), () => { foreach (ListViewItem it in rListe.Items) it.Checked = true; }));
        fuss.Controls.Add(reihe, 0, 3); fuss.SetColumnSpan(reihe, 4);
        karte.Controls.Add(rListe); karte.Controls.Add(fuss); karte.Controls.Add(kopf); karte.Controls.Add(Titel(T("Gelöschte Dateien retten"), T("Findet gelöschte Dateien, solange ihr Platz noch nicht überschrieben ist.")));
        rListe.BringToFront();
        inhalt.Controls.Add(karte);
        RettenZeigen();
        Melden(rFunde.Count > 0 ? T("{0} gelöschte Dateien gefunden.", rFunde.Count.ToString("N0")) : T("Partition wählen und \"Gelöschte Dateien suchen\" klicken."));
    }

    private void RettenZaehlen()
    {
        if (rAnzahl != null && !rAnzahl.IsDisposed)
            rAnzahl.Text = T("{0} gefunden, {1} angehakt", rFunde.Count.ToString("N0"), rHaken.Count.ToString("N0"));
    }

    /// <summary>Zeigt die Trefferliste, gefiltert nach dem Suchtext, ohne den
    /// Suchlauf noch einmal anzustossen.</summary>
    private void RettenZeigen()
    {
        // The filter matches the folder and name joined together, ignoring case: "urlaub" finds
        // Benutzer\Muster\Bilder\Urlaub_001.jpg. At most RAnzeige rows are listed, and their
        // checkboxes reflect rHaken.
        if (rListe == null || rListe.IsDisposed) return;
        string filter = rSuche?.Text.Trim() ?? "";
        List<Retten.Fund> sicht = filter == "" ? rFunde : rFunde.Where(f => Path.Combine(f.Pfad, f.Name).Contains(filter, StringComparison.OrdinalIgnoreCase)).ToList();
        rListe.BeginUpdate();
        rListe.Items.Clear();
        foreach (Retten.Fund f in sicht.Take(RAnzeige))
        {
            var it = new ListViewItem(new[] { f.Name, f.Pfad, Groesse(f.Groesse), f.Geaendert > DateTime.MinValue ? f.Geaendert.ToString("yyyy-MM-dd HH:mm") : "", Zustand(f.Zustand) }) { Tag = f.Nr, Checked = rHaken.Contains(f.Nr) };
            // Hits in any state other than "gut" are shown in the warning colour.
            if (f.Zustand != "gut") it.ForeColor = Th.Warn;
            rListe.Items.Add(it);
        }
        rListe.EndUpdate();
        RettenZaehlen();
        if (sicht.Count > RAnzeige)
            Melden(T("Es werden die ersten {0} von {1} angezeigt. Bitte das Suchfeld nutzen.", RAnzeige.ToString("N0"), sicht.Count.ToString("N0")));
    }

    /// <summary>
    /// Accepts both the ASCII and the umlaut spelling of the overwritten state. Unknown states
    /// appear as given.
    /// </summary>
    private string Zustand(string z) => z switch { "gut" => T("gut"), "teilweise" => T("teilweise"), "ueberschrieben" or "überschrieben" => T("überschrieben"), _ => z };

    private async void RettenSuchen()
    {
        // The selected index must point into rTeile, which has the same order as the combo items.
        if (rWahl == null || rWahl.SelectedIndex < 0 || rWahl.SelectedIndex >= rTeile.Count) { Melden(T("Bitte zuerst eine Partition wählen.")); return; }
        NSeg s = rTeile[rWahl.SelectedIndex];
        NBalken balken = rBalken!;
        await Ausfuehren(T("Gelöschte Dateien werden gesucht …"), balken, async ct =>
        {
            List<Retten.Fund> fund = await Task.Run(() =>
            {
                // Sector sizes other than 512 or 4096 fall back to 512 when the volume is opened.
                using var leser = new Engine.VolumeLeser(Werkzeuge.Geraet(s.Platte), s.Sektor is 512 or 4096 ? s.Sektor : 512);
                return Retten.Suchen(leser, s.Offset, new Engine.Melder((_, e, ge) => BeginInvoke(new Action(() =>
                {
                    // Posted to the UI thread. With 40 of 160 units done, the bar shows 25; a
                    // total of 0 leaves the bar unchanged.
                    if (!balken.IsDisposed && ge > 0) { balken.Unbestimmt = false; balken.Wert = (int)Math.Min(100, e * 100 / ge); }
                }))), ct, 200000);
            }, ct);
            // Hits are sorted by folder, earlier checks are dropped, and the source is remembered
            // for RettenHolen. The list and status update only if the recovery tab is still shown;
            // otherwise SeiteRetten shows the hits when it is opened.
            rFunde = [.. fund.OrderBy(f => f.Pfad, StringComparer.OrdinalIgnoreCase)];
            rHaken.Clear(); rQuelle = s;
            if (reiter == 2) { RettenZeigen(); if (!balken.IsDisposed) balken.Wert = 100; Melden(rFunde.Count > 0 ? T("{0} gelöschte Dateien gefunden.", rFunde.Count.ToString("N0")) : T("Keine gelöschten Dateien gefunden.")); }
        }, true);
    }

    private async void RettenHolen()
    {
        // Needs a finished search, at least one checked hit and a target drive, in that order.
        if (rQuelle == null || rFunde.Count == 0) { Melden(T("Bitte erst gelöschte Dateien suchen.")); return; }
        if (rHaken.Count == 0) { Melden(T("Bitte erst Dateien anhaken.")); return; }
        string? ziel = rZiel?.SelectedItem as string;
        if (ziel == null) { Melden(T("Bitte ein Laufwerk wählen.")); return; }
        // Am gleichen Laufwerk zu retten waere fatal: die gelöschten Dateien
        // koennen an derselben Stelle wieder zerstoert werden.
        if (rQuelle.Buchstabe != null && ziel.StartsWith(rQuelle.Buchstabe + ":", StringComparison.OrdinalIgnoreCase))
        {
            Melden(T("Bitte ein anderes Laufwerk wählen. Auf der durchsuchten Partition würden die gelöschten Dateien überschrieben.")); return;
        }
        // Each combo item starts with DriveInfo.Name, so the first three characters are the drive
        // root, e.g. "F:\". An empty subfolder field falls back to "Gerettet".
        string nach = Path.Combine(ziel[..3], string.IsNullOrWhiteSpace(rUnter?.Text) ? T("Gerettet") : rUnter!.Text.Trim());
        NSeg s = rQuelle;
        // The numbers and a number-to-folder map are copied here, so the worker does not read
        // collections the UI keeps changing.
        var nummern = rHaken.ToList();
        var pfade = rFunde.ToDictionary(f => f.Nr, f => f.Pfad);
        NBalken balken = rBalken!;
        await Ausfuehren(T("Dateien werden gerettet …"), balken, async ct =>
        {
            var meld = new Engine.Melder((a, e, ge) => BeginInvoke(new Action(() =>
            {
                // Same percentage as in the search: done units times 100 divided by the total,
                // capped at 100 and skipped when the total is 0.
                if (!balken.IsDisposed && ge > 0) { balken.Unbestimmt = false; balken.Wert = (int)Math.Min(100, e * 100 / ge); }
            })));
            JsonObject erg = await Task.Run(() =>
            {
                using var leser = new Engine.VolumeLeser(Werkzeuge.Geraet(s.Platte), s.Sektor is 512 or 4096 ? s.Sektor : 512);
                return Retten.Holen(leser, s.Offset, nummern, pfade, nach, meld, ct);
            }, ct);
            if (!balken.IsDisposed) balken.Wert = 100;
            // The summary shows the target folder, the recovered count and the error count from
            // the result.
            Melden(T("Fertig: {0} Dateien nach {1} gerettet, {2} Fehler.", (int?)erg["dateien"] ?? 0, nach, (int?)erg["fehlerAnzahl"] ?? 0));
        }, true);
    }

    //  ---------------- Sicherungen ----------------

    private void SeiteSicherungen()
    {
        var karte = new NKarte { Dock = DockStyle.Fill };
        // Single selection, because Wiederherstellen restores exactly one backup.
        sListe = new ListView { Dock = DockStyle.Fill, MultiSelect = false };
        NListe.Faerben(sListe);
        foreach ((string t, int b) in new[] { (T("Name"), 230), (T("Datum"), 150), (T("Art"), 130), (T("Rechner"), 130), (T("Größe"), 100), (T("Ort"), 300) }) sListe.Columns.Add(t, b);
        sListe.Columns[4].TextAlign = HorizontalAlignment.Right;
        var fuss = new TableLayoutPanel { Dock = DockStyle.Bottom, Height = 244, ColumnCount = 4, RowCount = 5, BackColor = Th.Flaeche, Padding = new Padding(0, 12, 0, 0) };
        fuss.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 200));
        fuss.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
        fuss.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 180));
        fuss.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
        foreach (float hoehe in (float[])[44, 44, 26, 30, 58]) fuss.RowStyles.Add(new RowStyle(SizeType.Absolute, hoehe));
        sZiel = Feld(new ComboBox()); sModus = Feld(new ComboBox()); sPasswort = Feld(new TextBox { UseSystemPasswordChar = true });
        sUnter = Feld(new TextBox { Text = T("Wiederhergestellt") });
        // Preset to skipping existing files. Wiederherstellen maps the index to a mode keyword in
        // the same order.
        sModus.Items.AddRange(new object[] { T("überschreiben"), T("überspringen"), T("nur wenn neuer") }); sModus.SelectedIndex = 1;
        sZiel.Items.Add(T("Ursprünglicher Ort"));
        foreach (DriveInfo d in DriveInfo.GetDrives())
            try { if (d.IsReady && d.DriveType != DriveType.CDRom) sZiel.Items.Add($"{d.Name}  {d.VolumeLabel}  ({Groesse(d.TotalSize)}, {Groesse(d.AvailableFreeSpace)} {T("frei")})"); }
            catch { /* Laufwerk ohne Medium */ }
        // Index 0 is the original location, and the first real drive is preselected when there is
        // one. Afterwards the subfolder field is enabled only while a real drive is chosen.
        sZiel.SelectedIndex = sZiel.Items.Count > 1 ? 1 : 0;
        sZiel.SelectedIndexChanged += (_, _) => sUnter.Enabled = sZiel.SelectedIndex > 0;
        fuss.Controls.Add(Beschriftung(T("Wiederherstellen nach"), T("Wohin die Dateien kommen. \"Ursprünglicher Ort\" nimmt die Laufwerksbuchstaben aus der Sicherung, die im Notfallmodus andere sein können.")), 0, 0);
        fuss.Controls.Add(sZiel, 1, 0);
        fuss.Controls.Add(Beschriftung(T("Unterordner"), T("In diesen Ordner auf dem gewählten Laufwerk kommen die Dateien.")), 2, 0);
        fuss.Controls.Add(sUnter, 3, 0);
        fuss.Controls.Add(Beschriftung(T("Passwort"), T("Nur bei verschlüsselten Sicherungen nötig.")), 0, 1);
        fuss.Controls.Add(sPasswort, 1, 1);
        fuss.Controls.Add(Beschriftung(T("Vorhandene Dateien"), T("Was passiert, wenn eine Datei schon da ist.")), 2, 1);
        fuss.Controls.Add(sModus, 3, 1);
        sBalken = new NBalken { Dock = DockStyle.Fill, Margin = new Padding(0, 8, 14, 8) };
        fuss.Controls.Add(sBalken, 0, 2); fuss.SetColumnSpan(sBalken, 4);
        var statusZeile = StatusZeile(); meldung = statusZeile;
        fuss.Controls.Add(statusZeile, 0, 3); fuss.SetColumnSpan(statusZeile, 4);
        var reihe = Knopfreihe();
        reihe.Controls.Add(Knopf(T("Wiederherstellen"), T("Holt alle Dateien der gewählten Sicherung zurück. Bei inkrementellen und differentiellen Sicherungen müssen alle Teile im selben Ordner liegen."), Wiederherstellen, haupt: true));
        reihe.Controls.Add(Knopf(T("Abbrechen"), T("Hält den laufenden Vorgang an."), () => lauf?.Cancel()));
        reihe.Controls.Add(Knopf(T("Neu suchen"), T("Sucht noch einmal auf allen Laufwerken, zum Beispiel nach dem Anschließen einer USB-Platte."), SicherungenSuchen));
        fuss.Controls.Add(reihe, 0, 4); fuss.SetColumnSpan(reihe, 4);
        karte.Controls.Add(sListe); karte.Controls.Add(fuss); karte.Controls.Add(Titel(T("Sicherungen"), T("Gefundene Sicherungen (.lanvedor_backup) auf allen Laufwerken, bis drei Ordner tief.")));
        sListe.BringToFront();
        inhalt.Controls.Add(karte);
        SicherungenZeigen();
        if (gesucht) Melden(funde.Count > 0 ? T("{0} Sicherungen gefunden.", funde.Count) : T("Keine Sicherung gefunden. Bitte die Platte oder den USB-Stick mit den Sicherungen anschließen und \"Neu suchen\" klicken."));
    }

    private void SicherungenZeigen()
    {
        if (sListe == null || sListe.IsDisposed) return;
        sListe.BeginUpdate(); sListe.Items.Clear();
        foreach ((string datei, JsonObject? kopf) in funde)
        {
            // Entries without a header are skipped.
            if (kopf == null) continue;
            long gr = (long?)kopf["bspGroesse"] ?? 0;
            // Uses bspGroesse from the header and falls back to the file length when it is 0 or
            // missing; a file that cannot be read shows 0 B.
            if (gr == 0) { try { gr = new FileInfo(datei).Length; } catch { /* weg */ } }
            sListe.Items.Add(new ListViewItem(new[] { (string?)kopf["name"] ?? Path.GetFileNameWithoutExtension(datei),
                ((string?)kopf["erstellt"] ?? "").Replace('T', ' '), (string?)kopf["art"] + " / " + (string?)kopf["typ"], (string?)kopf["rechner"] ?? "", Groesse(gr), datei }));
        }
        // Selects the first and newest backup, so a restore can start right away.
        if (sListe.Items.Count > 0) sListe.Items[0].Selected = true;
        sListe.EndUpdate();
    }

    private async void SicherungenSuchen()
    {
        if (reiter == 0) Melden(T("Sicherungen werden gesucht …"));
        // Scans on a worker thread without cancellation, and drops any file whose header cannot be
        // read. The ISO-style "erstellt" strings sort newest first as plain text.
        funde = await Task.Run(() => Notfall.SicherungenSuchen(CancellationToken.None)
            .Select(d => { try { return (Datei: d, Kopf: Sicherung.KopfLesen(d)); } catch { return (Datei: d, Kopf: null); } })
            .Where(x => x.Kopf != null).OrderByDescending(x => (string?)x.Kopf!["erstellt"]).ToList());
        gesucht = true;
        // Only the backups page is updated here; when another tab is shown, SeiteSicherungen lists
        // the result once that tab opens.
        if (reiter != 0) return;
        SicherungenZeigen();
        Melden(funde.Count > 0 ? T("{0} Sicherungen gefunden.", funde.Count) : T("Keine Sicherung gefunden. Bitte die Platte oder den USB-Stick mit den Sicherungen anschließen und \"Neu suchen\" klicken."));
    }

    private async void Wiederherstellen()
    {
        if (sListe == null || sZiel == null || sModus == null || sPasswort == null || sUnter == null) return;
        // The row index maps straight into funde, because SicherungenZeigen adds one row per entry
        // in order and funde holds only entries with a header.
        if (sListe.SelectedIndices.Count == 0) { Melden(T("Bitte zuerst eine Sicherung wählen.")); return; }
        (string datei, JsonObject? kopf) = funde[sListe.SelectedIndices[0]];
        if ((bool?)kopf?["verschluesselt"] == true && sPasswort.Text == "")
        { Melden(T("Diese Sicherung ist verschlüsselt. Bitte das Passwort eingeben.")); sPasswort.Focus(); return; }
        // An empty target means the original location. Otherwise it is the drive root from the
        // combo text plus the subfolder, or "Wiederhergestellt" when the field is blank.
        string zielOrdner = sZiel.SelectedIndex <= 0 ? "" : Path.Combine(((string)sZiel.SelectedItem!)[..3],
            string.IsNullOrWhiteSpace(sUnter.Text) ? T("Wiederhergestellt") : sUnter.Text.Trim());
        // Index order matches the combo: overwrite, skip, only if newer. An empty password is
        // passed as null.
        string art = new[] { "ueberschreiben", "ueberspringen", "neuer" }[Math.Max(0, sModus.SelectedIndex)];
        string? pw = sPasswort.Text == "" ? null : sPasswort.Text;
        NBalken balken = sBalken!;
        await Ausfuehren(T("Wird wiederhergestellt …"), balken, async ct =>
        {
            JsonObject erg = await Task.Run(() => Sicherung.Wiederherstellen(datei, pw, new List<string>(), zielOrdner, art,
                new Sicherung.Melder((_, text, e, g) => BeginInvoke(new Action(() =>
                {
                    // The bar shows done times 100 divided by the total, or 0 when the total is 0,
                    // and the worker's text goes to the status line.
                    if (!balken.IsDisposed) { balken.Unbestimmt = false; balken.Wert = g > 0 ? (int)Math.Min(100, e * 100 / g) : 0; }
                    Melden(text);
                }))), ct));
            if (!balken.IsDisposed) balken.Wert = 100;
            // Reports restored, skipped and failed counts; keys missing from the result count as
            // 0.
            Melden(T("Fertig: {0} Dateien wiederhergestellt, {1} übersprungen, {2} Fehler.", (int?)erg["dateien"] ?? 0, (int?)erg["uebersprungen"] ?? 0, (int?)erg["fehlerAnzahl"] ?? 0));
        }, true);
    }
}
