namespace TorviVel;

/// <summary>
/// Das Menü am Symbol im Infobereich in den Farben der Oberfläche. Die Farben werden beim Zeichnen gelesen,
/// darum wirkt ein Setzen in Opening sofort.
/// </summary>
internal sealed class Menue
{
    public Color Hg { get; set; } = Color.FromArgb(7, 13, 22);
    public Color Akzent { get; set; } = Color.FromArgb(24, 200, 255);

    public static ContextMenuStrip Neu(Menue farben) => new() { Renderer = new Maler(farben), ShowImageMargin = false };

    /// <summary>Ein Menüeintrag; fett ist der Eintrag, den ein Doppelklick wählen würde.</summary>
    public static ToolStripMenuItem Eintrag(string text, EventHandler klick, bool fett)
    {
        var e = new ToolStripMenuItem(text, null, klick);
        if (fett) e.Font = new Font(e.Font, FontStyle.Bold);
        return e;
    }

    private static Color Mischen(Color a, Color b, double anteil) =>
        Color.FromArgb((int)(a.R + (b.R - a.R) * anteil), (int)(a.G + (b.G - a.G) * anteil), (int)(a.B + (b.B - a.B) * anteil));

    private sealed class Maler(Menue f) : ToolStripProfessionalRenderer
    {
        protected override void OnRenderToolStripBackground(ToolStripRenderEventArgs e)
        {
            using var b = new SolidBrush(f.Hg);
            e.Graphics.FillRectangle(b, e.AffectedBounds);
        }

        protected override void OnRenderToolStripBorder(ToolStripRenderEventArgs e)
        {
            using var p = new Pen(Mischen(f.Hg, f.Akzent, 0.5));
            e.Graphics.DrawRectangle(p, 0, 0, e.ToolStrip.Width - 1, e.ToolStrip.Height - 1);
        }

        protected override void OnRenderMenuItemBackground(ToolStripItemRenderEventArgs e)
        {
            if (!e.Item.Selected || !e.Item.Enabled) return;
            using var b = new SolidBrush(Mischen(f.Hg, f.Akzent, 0.3));
            e.Graphics.FillRectangle(b, 2, 0, e.Item.Width - 4, e.Item.Height);
        }

        protected override void OnRenderItemText(ToolStripItemTextRenderEventArgs e)
        {
            e.TextColor = f.Hg.GetBrightness() > 0.5f ? Color.Black : Color.White;
            base.OnRenderItemText(e);
        }

        protected override void OnRenderSeparator(ToolStripSeparatorRenderEventArgs e)
        {
            int y = e.Item.Height / 2;
            using var p = new Pen(Mischen(f.Hg, f.Akzent, 0.35));
            e.Graphics.DrawLine(p, 8, y, e.Item.Width - 8, y);
        }
    }
}
