/*
 * Shows one diagnosis. Set stores the tone, icon glyph, label, headline and summary, shows only
 * the buttons that were given text, then re-lays out and repaints. Height, button placement and
 * painting all stack the same pieces: the label, the wrapped headline, the wrapped summary, then
 * the button row. ContentHeight, LayoutChildren and PaintContent must therefore add the same
 * measures. Button clicks are passed on to PrimaryAction and SecondaryAction.
 */
using System;
using System.Drawing;
using LanmeLio.Kit;

namespace LanmeLio.Charging
{
    /// <summary>
    /// The big "here's what's going on" card at the top: a coloured circle
    /// with an icon, the headline, a family-specific paragraph of exactly
    /// what happened and what to do, and up to two buttons.
    ///
    /// The paragraph is already a plain sentence by the time it gets here
    /// (see Verdict), so this card lays it out across as many lines as it
    /// wants and grows to fit whatever it's given rather than assuming
    /// every verdict reads the same width.
    /// </summary>
    sealed class VerdictCard : CardBase
    {
        readonly FlatButton primary;
        readonly FlatButton secondary;
        string glyph = null;
        string headline = null;
        string summary = null;
        Tone tone = Tone.Info;
        string label = "DIAGNOSIS";

        public VerdictCard(Theme t) : base(t)
        {
            // These initial texts are replaced by Set, which also decides each button's
            // visibility. A click does nothing while its action is null.
            primary = new FlatButton(t, "Action", ButtonKind.Primary, "\uE7BF");
            secondary = new FlatButton(t, "More", ButtonKind.Secondary, null);
            primary.Click += delegate { if (PrimaryAction != null) PrimaryAction(); };
            secondary.Click += delegate { if (SecondaryAction != null) SecondaryAction(); };
            AddButton(primary);
            AddButton(secondary);
        }

        public Action PrimaryAction { get; set; }
        public Action SecondaryAction { get; set; }

        /// <summary>
        /// A null or empty button text hides that button, and primaryGlyph is applied only when the
        /// primary button shows. LayoutChildren runs after the texts are set, so the secondary
        /// button is placed after the primary's current width.
        /// </summary>
        public void Set(Tone newTone, string newGlyph, string newLabel, string newHeadline, string newSummary,
            string primaryText, string primaryGlyph, string secondaryText)
        {
            tone = newTone;
            glyph = newGlyph;
            label = newLabel;
            headline = newHeadline;
            summary = newSummary;
            Accent = Palette.Of(tone);

            primary.Visible = !string.IsNullOrEmpty(primaryText);
            if (primary.Visible) { primary.SetText(primaryText); primary.Glyph = primaryGlyph; }
            secondary.Visible = !string.IsNullOrEmpty(secondaryText);
            if (secondary.Visible) secondary.SetText(secondaryText);
            LayoutChildren();
            Invalidate();
        }

        int IconSize { get { return T.S(56); } }
        int TextLeft { get { return Pad + T.S(6) + IconSize + T.S(18); } }
        bool HasButtons { get { return primary.Visible || secondary.Visible; } }

        /// <summary>
        /// The floor of T.S(120) leaves room to wrap text on very narrow cards.
        /// </summary>
        int TextWidth(int width) { return Math.Max(T.S(120), width - TextLeft - Pad); }

        int ContentHeight(int width)
        {
            int w = TextWidth(width);
            int h = Ui.Measure("A", T.Label).Height + T.S(4);
            // A null headline or summary is measured as a single space, so it still reserves one
            // line.
            h += Ui.WrappedHeight(headline ?? " ", T.AppTitle, w) + T.S(6);
            h += Ui.WrappedHeight(summary ?? " ", T.Body, w);
            if (HasButtons) h += T.S(14) + primary.Height;
            // The result is never shorter than the icon circle, so a short verdict does not clip
            // it.
            return Math.Max(h, IconSize);
        }

        public override int MeasureHeight(int width)
        {
            return Pad + T.S(4) + ContentHeight(width) + Pad + T.S(2);
        }

        protected override void LayoutChildren()
        {
            int w = TextWidth(Width);
            // Uses the same sum as ContentHeight, starting from PaintContent's top offset, so the
            // buttons sit T.S(14) below the summary text.
            int y = Pad + T.S(4) + Ui.Measure("A", T.Label).Height + T.S(4)
                + Ui.WrappedHeight(headline ?? " ", T.AppTitle, w) + T.S(6)
                + Ui.WrappedHeight(summary ?? " ", T.Body, w) + T.S(14);
            int x = TextLeft;
            if (primary.Visible) { primary.Location = new Point(x, y); x += primary.Width + T.S(10); }
            if (secondary.Visible) secondary.Location = new Point(x, y);
        }

        protected override void PaintContent(Graphics g)
        {
            var icon = new RectangleF(Pad + T.S(6), Pad + T.S(6), IconSize, IconSize);
            // A Neutral tone borrows Info's soft and ink colours for the circle and glyph; the
            // label below still uses Ink(tone) itself.
            Ui.Dot(g, Palette.Soft(tone == Tone.Neutral ? Tone.Info : tone),
                icon.X + icon.Width / 2f, icon.Y + icon.Height / 2f, icon.Width / 2f);
            if (!string.IsNullOrEmpty(glyph) && T.IconsLarge != null)
            {
                Size sz = Ui.Measure(glyph, T.IconsLarge);
                Ui.TextAt(g, glyph, T.IconsLarge,
                    Palette.Ink(tone == Tone.Neutral ? Tone.Info : tone),
                    (int)(icon.X + (icon.Width - sz.Width) / 2),
                    (int)(icon.Y + (icon.Height - sz.Height) / 2 + T.F(1)));
            }
            else
            {
                // Without a glyph or an icon font, a status icon is drawn inset 22 % on each side.
                // That leaves 56 % of the circle's width, so a 56-wide circle gives about 31.4.
                float inset = icon.Width * 0.22f;
                Ui.StatusIcon(g, tone, new RectangleF(icon.X + inset, icon.Y + inset,
                    icon.Width - inset * 2, icon.Height - inset * 2));
            }

            int left = TextLeft;
            int w = TextWidth(Width);
            int y = Pad + T.S(4);
            Ui.TextAt(g, label, T.Label, Palette.Ink(tone), left, y);
            y += Ui.Measure("A", T.Label).Height + T.S(4);
            int hh = Ui.WrappedHeight(headline ?? " ", T.AppTitle, w);
            Ui.Wrapped(g, headline, T.AppTitle, Palette.Text, new Rectangle(left, y, w, hh));
            y += hh + T.S(6);
            int sh = Ui.WrappedHeight(summary ?? " ", T.Body, w);
            Ui.Wrapped(g, summary, T.Body, Palette.Muted, new Rectangle(left, y, w, sh));
        }
    }
}
