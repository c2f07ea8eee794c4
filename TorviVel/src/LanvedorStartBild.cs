namespace LanvedorGemeinsam;

/// <summary>
/// Kleines Startbild mit Ladebalken, solange das Hauptfenster lädt. Schritt 1 ist mit dem Anlegen erreicht.
/// Schritt und Fertig dürfen beliebig oft und auch nach Fertig kommen.
/// </summary>
internal sealed class LanvedorStartBild
{
    private readonly Bild? bild;
    private int schritt = 1;

    public LanvedorStartBild(Form fenster, string titel, Icon? symbol, Color hg, Color akzent, bool englisch, int schritte, bool zeigen)
    {
        if (!zeigen) return;
        bild = new Bild(this, titel, symbol, hg, akzent, englisch ? "Starting …" : "Wird gestartet …", Math.Max(1, schritte));
        fenster.FormClosed += (_, _) => Fertig();
        bild.Show();
    }

    public void Schritt(int n)
    {
        if (bild is null || bild.IsDisposed || n <= schritt) return;
        schritt = n;
        bild.Invalidate();
    }

    public void Fertig()
    {
        if (bild is null || bild.IsDisposed) return;
        bild.Close();
        bild.Dispose();
    }

    /// <summary>Randloses Fenster oben auf, das den Fokus nicht nimmt.</summary>
    private sealed class Bild : Form
    {
        private readonly LanvedorStartBild besitzer;
        private readonly string titel, text;
        private readonly Icon? symbol;
        private readonly Color akzent;
        private readonly int schritte;

        public Bild(LanvedorStartBild besitzer, string titel, Icon? symbol, Color hg, Color akzent, string text, int schritte)
        {
            this.besitzer = besitzer; this.titel = titel; this.symbol = symbol; this.akzent = akzent; this.text = text; this.schritte = schritte;
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.CenterScreen;
            ShowInTaskbar = false;
            TopMost = true;
            BackColor = hg;
            ForeColor = hg.GetBrightness() > 0.5f ? Color.Black : Color.White;
            Font = new Font("Segoe UI", 10f);
            ClientSize = new Size(DeviceDpi * 420 / 96, DeviceDpi * 150 / 96);
            DoubleBuffered = true;
        }

        protected override bool ShowWithoutActivation => true;

        protected override void OnPaint(PaintEventArgs e)
        {
            var g = e.Graphics;
            float f = DeviceDpi / 96f;
            int rand = (int)(24 * f), sym = (int)(32 * f);
            if (symbol is not null) g.DrawIcon(symbol, new Rectangle(rand, rand, sym, sym));
            using (var gross = new Font(Font.FontFamily, 15f, FontStyle.Bold))
                TextRenderer.DrawText(g, titel, gross, new Point(rand + sym + (int)(12 * f), rand), ForeColor);
            TextRenderer.DrawText(g, text, Font, new Point(rand, ClientSize.Height - rand - (int)(34 * f)), ForeColor);
            var balken = new Rectangle(rand, ClientSize.Height - rand - (int)(8 * f), ClientSize.Width - 2 * rand, (int)(6 * f));
            using (var leer = new SolidBrush(Color.FromArgb(60, ForeColor))) g.FillRectangle(leer, balken);
            using (var voll = new SolidBrush(akzent))
                g.FillRectangle(voll, balken.X, balken.Y, balken.Width * Math.Min(besitzer.schritt, schritte) / schritte, balken.Height);
            using var linie = new Pen(Color.FromArgb(90, akzent));
            g.DrawRectangle(linie, 0, 0, ClientSize.Width - 1, ClientSize.Height - 1);
        }
    }
}
