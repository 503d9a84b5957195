/*
 * Draws the live log card. SetData clips incoming readings to the last Window of time and keeps
 * the newest events. PaintContent then lays out, from top to bottom, a charger lane, a battery
 * lane, a power chart, time ticks, a colour legend and the event list. Both lanes and the chart
 * share one time-to-x mapping built in PaintContent, so they line up vertically. MeasureHeight
 * adds the same vertical pieces that PaintContent uses, so the two must change together.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using LanmeLio.Kit;

namespace LanmeLio.Charging
{
    /// <summary>
    /// The picture this tool exists to produce: two time lanes, charger first
    /// and battery second, over the same recent minutes, plus a filled chart
    /// of net battery power underneath on the same time axis.
    ///
    /// Reading it: if the charger lane stays green, the wall side is fine;
    /// if every swell in the power chart lines up with a red gap of the same
    /// length in the charger lane, the cable is what's lying to you.
    /// </summary>
    sealed class TimelineCard : CardBase
    {
        /// <summary>
        /// SetData keeps at most this many of the newest events.
        /// </summary>
        const int MaxEvents = 6;

        static readonly CultureInfo C = CultureInfo.InvariantCulture;

        readonly List<PowerSample> samples = new List<PowerSample>();
        readonly List<LogEvent> events = new List<LogEvent>();

        public TimelineCard(Theme t) : base(t)
        {
            Title = "Live charging log";
            Window = TimeSpan.FromMinutes(10);
        }

        /// <summary>How far back the lanes go. Anything older in the buffer is clipped.</summary>
        public TimeSpan Window { get; set; }

        /// <summary>
        /// Clips relative to the last reading's time, treating the list's final element as the
        /// newest; with a 10-minute Window, readings more than ten minutes before it are dropped.
        /// Events keep the final MaxEvents, reversed so the newest is painted first. A null list
        /// leaves its buffer empty. Both buffers are the card's own lists, so later changes to the
        /// caller's lists need another call.
        /// </summary>
        public void SetData(IList<PowerSample> list, IList<LogEvent> ev)
        {
            samples.Clear();
            if (list != null && list.Count > 0)
            {
                DateTime from = list[list.Count - 1].Time - Window;
                samples.AddRange(list.Where(s => s.Time >= from));
            }
            events.Clear();
            if (ev != null) events.AddRange(ev.Skip(Math.Max(0, ev.Count - MaxEvents)).Reverse());
            Invalidate();
        }

        /// <summary>
        /// Number of events held, at most MaxEvents.
        /// </summary>
        public int EventCount { get { return events.Count; } }

        int LabelWidth { get { return T.S(92); } }
        int LaneHeight { get { return T.S(22); } }
        int PlotHeight { get { return T.S(150); } }
        /// <summary>
        /// Height of one event row: a line of small text plus spacing.
        /// </summary>
        int LineHeight { get { return Ui.Measure("Ag", T.Small).Height + T.S(6); } }

        public override int MeasureHeight(int width)
        {
            int h = Pad + TitleHeight;
            h += LaneHeight * 2 + T.S(10) + T.S(14); // lanes + legend
            h += PlotHeight + T.S(6) + T.S(22);     // chart, gap, axis labels
            h += Ui.Measure("Ag", T.Small).Height + T.S(14); // power legend
            // Reserves at least one row, which PaintContent fills with the no-events message when
            // the list is empty.
            h += T.S(8) + Ui.Measure("Ag", T.SmallBold).Height + T.S(6)
               + Math.Max(1, events.Count) * LineHeight;
            return h + Pad - T.S(4);
        }

        protected override void PaintContent(Graphics g)
        {
            int left = Pad + LabelWidth;
            int right = Width - Pad;
            // Keeps the plot at least T.S(60) wide even when the card is narrower than the padding
            // plus the label column.
            int plotW = Math.Max(T.S(60), right - left);
            int y = Pad + TitleHeight;

            if (samples.Count == 0)
            {
                Ui.TextFit(g, "Waiting for the first reading…", T.Body, Palette.Muted,
                    Pad, y + T.S(6), Width - Pad * 2);
                return;
            }

            // Time axis covers the buffered span, with a floor so a single
            // sample doesn't stretch the lanes into one colour block.
            DateTime t1 = samples[samples.Count - 1].Time;
            DateTime t0 = samples[0].Time;
            // Example: two readings 10 s apart put t0 50 s before the first of them, so both sit
            // in the right sixth of the lanes.
            if ((t1 - t0).TotalSeconds < 60) t0 = t1.AddSeconds(-60);
            // The 1-second floor keeps X from dividing by zero.
            double span = Math.Max(1, (t1 - t0).TotalSeconds);
            Func<DateTime, float> X = d => left + (float)((d - t0).TotalSeconds / span * plotW);

            // Uses the track colour where the charger state is unknown, green on AC and red off
            // it.
            PaintLane(g, "Charger", y, X, s => !s.AcKnown ? Palette.Track
                : (s.OnAc ? Palette.Green : Palette.Red));
            y += LaneHeight + T.S(10);
            // The checks run in this order, so a reading that is draining on AC shows amber even
            // if Charging is also set. Faint means on AC but neither draining nor charging, and
            // sky means on battery.
            PaintLane(g, "Battery", y, X, s => !s.HasBattery ? Palette.Track
                : (s.DrainOnAc ? Palette.Amber
                : s.Charging ? Palette.Green
                : s.OnAc ? Palette.Faint
                : Palette.Sky));
            y += LaneHeight + T.S(14);

            // Power chart.
            var rated = samples.Where(s => s.RateW.HasValue).ToList();
            Ui.TextAt(g, "Power", T.SmallBold, Palette.Muted, Pad, y);
            Ui.TextAt(g, "watts", T.Small, Palette.Faint, Pad, y + Ui.Measure("Ag", T.SmallBold).Height);

            var plot = new Rectangle(left, y, plotW, PlotHeight);
            using (var b = new SolidBrush(Palette.Page)) g.FillRectangle(b, plot);

            // Only readings with a RateW value count here. With none, the chart explains why,
            // telling a battery that hides its rate apart from no battery at all.
            if (rated.Count == 0)
            {
                Ui.TextCentered(g, samples.Any(s => s.HasBattery)
                    ? "This battery doesn't report its charge rate"
                    : "No battery detected: no charging power to show",
                    T.Small, Palette.Muted, plot.Left, plot.Top + plot.Height / 2 - T.S(8), plot.Width);
            }
            else
            {
                // Scale around zero with some headroom above the largest reading.
                double need = Math.Max(10, rated.Max(s => Math.Abs(s.RateW.Value)) * 1.15);
                // Example: a largest magnitude of 16.8 W gives need = 19.32, and max is need
                // rounded up to a whole multiple of the step NiceStep picks for half of it.
                // Smaller readings still get at least a ±10 W scale.
                double step = Ui.NiceStep(need / 2);
                double max = Math.Ceiling(need / step) * step;
                // Readings within ±0.2 W count as neither. Drain-only data spans 0 down to −max,
                // charge-only or all-near-zero data spans +max down to 0, and mixed data spans
                // ±max.
                bool hasDrain = rated.Any(s => s.RateW.Value < -0.2);
                bool hasCharge = rated.Any(s => s.RateW.Value > 0.2);
                double top = hasDrain && !hasCharge ? 0 : max;
                double bottom = hasDrain ? -max : 0;

                // Maps top to the plot's top edge and bottom to its bottom edge.
                Func<double, float> Y = v =>
                    plot.Top + (float)((top - v) / (top - bottom) * plot.Height);

                using (var grid = new Pen(Palette.Border))
                {
                    // The 1e-9 slack lets the top gridline through when repeated adding of step
                    // lands a hair above top.
                    for (double v = bottom; v <= top + 1e-9; v += step)
                    {
                        float yy = Y(v);
                        g.DrawLine(grid, plot.Left, yy, plot.Right, yy);
                        // Labels carry an explicit sign and whole watts, formatted with the
                        // invariant culture.
                        string lab = (v > 0 ? "+" : v < 0 ? "−" : "") + Math.Abs(v).ToString("0", C);
                        Size lsz = Ui.Measure(lab, T.Small);
                        Ui.TextAt(g, lab, T.Small, Palette.Faint, plot.Left - lsz.Width - T.S(6), (int)yy - lsz.Height / 2);
                    }
                }
                using (var zero = new Pen(Palette.Faint)) g.DrawLine(zero, plot.Left, Y(0), plot.Right, Y(0));

                // Walks all samples, not just the rated ones, so a reading without a rate breaks
                // the area instead of being bridged. Each segment takes its colour from the sign
                // of its two endpoints' average: +3 and −1 average +1, so the segment draws green.
                for (int i = 1; i < samples.Count; i++)
                {
                    var a = samples[i - 1];
                    var b = samples[i];
                    if (!a.RateW.HasValue || !b.RateW.HasValue) continue;
                    float x0 = X(a.Time), x1 = X(b.Time);
                    double mid = (a.RateW.Value + b.RateW.Value) / 2;
                    Color c = mid >= 0 ? Palette.Green : Palette.Red;
                    // Draws a translucent fill from the zero line to the segment, then the segment
                    // line on top in full colour.
                    using (var fill = new SolidBrush(Color.FromArgb(40, c)))
                        g.FillPolygon(fill, new[]
                        {
                            new PointF(x0, Y(0)), new PointF(x0, Y(a.RateW.Value)),
                            new PointF(x1, Y(b.RateW.Value)), new PointF(x1, Y(0))
                        });
                    using (var line = new Pen(c, Math.Max(1.5f, T.F(2))) { LineJoin = System.Drawing.Drawing2D.LineJoin.Round })
                        g.DrawLine(line, x0, Y(a.RateW.Value), x1, Y(b.RateW.Value));
                }
            }
            y += PlotHeight + T.S(6);

            // Axis times: five evenly spaced ticks from start to end.
            for (int i = 0; i <= 4; i++)
            {
                // Ticks fall at 0, ¼, ½, ¾ and the full span.
                DateTime tk = t0.AddSeconds(span * i / 4);
                string lab = tk.ToString("HH:mm:ss", C);
                Size tsz = Ui.Measure(lab, T.Small);
                // The first label is left-aligned and the last right-aligned on their ticks, so
                // neither spills past the plot; the middle three are centred.
                int x = (int)X(tk) - (i == 0 ? 0 : i == 4 ? tsz.Width : tsz.Width / 2);
                Ui.TextAt(g, lab, T.Small, Palette.Faint, x, y);
            }
            y += T.S(22);
            int lx = left;
            // Legend returns the x after each entry, so the entries chain left to right on one
            // row.
            lx = Legend(g, lx, y, Palette.Green, "Connected / charging");
            lx = Legend(g, lx, y, Palette.Red, "Charger disconnected");
            lx = Legend(g, lx, y, Palette.Faint, "Not charging");
            lx = Legend(g, lx, y, Palette.Amber, "Draining on charger");
            Legend(g, lx, y, Palette.Sky, "On battery");
            y += Ui.Measure("Ag", T.Small).Height + T.S(14);

            using (var rule = new Pen(Palette.Track)) g.DrawLine(rule, Pad, y, Width - Pad, y);
            y += T.S(8);
            Ui.TextAt(g, "Latest events", T.SmallBold, Palette.Text, Pad, y);
            y += Ui.Measure("Ag", T.SmallBold).Height + T.S(6);
            // The empty message fills the single row that MeasureHeight reserved for this case.
            if (events.Count == 0)
            {
                Ui.TextFit(g, "No changes yet. Plug in, unplug or wiggle the charger: every change shows up here.",
                    T.Small, Palette.Muted, Pad, y, Width - Pad * 2);
                return;
            }
            foreach (LogEvent e in events)
            {
                int lineH = Ui.Measure("Ag", T.Small).Height;
                Ui.Dot(g, Palette.Of(e.Tone), Pad + T.F(4), y + lineH / 2f, T.F(4));
                string when = e.Time.ToString("HH:mm:ss", C);
                Ui.TextAt(g, when, T.Small, Palette.Muted, Pad + T.S(16), y);
                // The text column starts after the width of a full HH:mm:ss label, so event texts
                // align however narrow a given time renders.
                int wx = Pad + T.S(16) + Ui.Measure("00:00:00", T.Small).Width + T.S(12);
                Ui.TextFit(g, e.Text, T.Small, Palette.Text, wx, y, Width - Pad - wx);
                y += LineHeight;
            }
        }

        /// <summary>
        /// Draws a rounded swatch and its text, and returns the x where the next entry should
        /// start.
        /// </summary>
        int Legend(Graphics g, int x, int y, Color c, string text)
        {
            int sz = Ui.Measure("Ag", T.Small).Height;
            Ui.Fill(g, c, new RectangleF(x, y + sz / 2f - T.F(5), T.F(10), T.F(10)), T.F(3));
            Ui.TextAt(g, text, T.Small, Palette.Muted, x + T.S(15), y);
            return x + T.S(15) + Ui.Measure(text, T.Small).Width + T.S(18);
        }

        /// <summary>
        /// Paints the lane in runs: consecutive samples with the same colour become one rectangle,
        /// from the first sample's time to the time of the next sample with a different colour. The
        /// final run reaches the lane's right edge. The rounded clip trims these rectangles to the
        /// lane shape. Saving and restoring the Graphics state removes the clip before later
        /// drawing.
        /// </summary>
        void PaintLane(Graphics g, string name, int y, Func<DateTime, float> X, Func<PowerSample, Color> color)
        {
            Size nsz = Ui.Measure(name, T.SmallBold);
            Ui.TextAt(g, name, T.SmallBold, Palette.Muted, Pad, y + (LaneHeight - nsz.Height) / 2);
            float laneLeft = Pad + LabelWidth;
            float laneRight = Width - Pad;
            var lane = new RectangleF(laneLeft, y, laneRight - laneLeft, LaneHeight);

            var state = g.Save();
            using (System.Drawing.Drawing2D.GraphicsPath clip = Ui.Rounded(lane, T.F(5)))
            {
                g.SetClip(clip);
                using (var track = new SolidBrush(Palette.Track)) g.FillRectangle(track, lane);
                int i = 0;
                while (i < samples.Count)
                {
                    Color c = color(samples[i]);
                    int j = i + 1;
                    while (j < samples.Count && color(samples[j]) == c) j++;
                    float x0 = X(samples[i].Time);
                    float x1 = j < samples.Count ? X(samples[j].Time) : laneRight;
                    // Gives each run at least one pixel, so a run whose two times map to the same
                    // x stays visible.
                    if (x1 <= x0) x1 = x0 + 1;
                    using (var b = new SolidBrush(c)) g.FillRectangle(b, x0, y, x1 - x0, LaneHeight);
                    i = j;
                }
            }
            g.Restore(state);
        }
    }
}
