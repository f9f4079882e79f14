/*
 * Shows and edits the replacement thresholds and the database file format on one card. Set loads
 * the current settings and switches the card between its demo and database states. After that, the
 * steppers and the segmented control report edits outward through the Action properties, which do
 * nothing while unassigned. Layout is a chain of computed tops (rule rows, note, format row, path
 * text, buttons) that MeasureHeight, LayoutChildren and PaintContent all read, so the drawn labels
 * line up with the placed controls.
 */
using System;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;
using LanmeLio.Kit;

namespace LanmeLio.Fleet
{
    /// <summary>
    /// The replacement rule and the database location, on one card.
    /// </summary>
    internal sealed class SettingsCard : CardBase
    {
        /// <summary>
        /// Raised with both the wear and the cycle value whenever either stepper changes, so a
        /// handler always receives the pair together.
        /// </summary>
        public System.Action<int, int> ThresholdsChanged { get; set; }
        public System.Action<DbFormat> FormatChanged { get; set; }
        public System.Action OpenFolder { get; set; }
        public System.Action ClearDb { get; set; }

        private readonly Stepper wear, cycles;
        private readonly Segmented format;
        private readonly FlatButton openFolder, clear;

        /// <summary>Demo data is not written anywhere, so the database controls are switched off.</summary>
        private bool demo;

        public SettingsCard(Theme t) : base(t)
        {
            Title = "Replacement rule";
            Span = 6;

            wear = new Stepper(t, "Needs replacement at wear of", 10, 60, 1, 30, false,
                               v => v + "%", "100%");
            cycles = new Stepper(t, "or more charge cycles than", 100, 3000, 50, 500, false,
                                 v => v.ToString("N0", CultureInfo.InvariantCulture), "3,000");
            format = new Segmented(t, "Save the database as", "JSON", "CSV");
            openFolder = new FlatButton(t, "Open folder", ButtonKind.Link, Glyphs.Open);
            clear = new FlatButton(t, "Clear database…", ButtonKind.Secondary, Glyphs.Cancel);
            openFolder.Compact = clear.Compact = true;

            wear.ValueChanged += (s, e) => Changed();
            cycles.ValueChanged += (s, e) => Changed();
            format.SelectedChanged += (s, e) =>
            {
                // Segment 1 is CSV and any other selection maps to JSON, the same mapping Set uses
                // in reverse. Invalidate repaints the path text, whose file extension follows the
                // selection.
                if (FormatChanged != null) FormatChanged(format.Selected == 1 ? DbFormat.Csv : DbFormat.Json);
                Invalidate();
            };
            openFolder.Click += (s, e) => { if (OpenFolder != null) OpenFolder(); };
            clear.Click += (s, e) => { if (ClearDb != null) ClearDb(); };

            Controls.Add(wear);
            Controls.Add(cycles);
            Controls.Add(format);
            AddButton(openFolder);
            AddButton(clear);
        }

        /// <summary>
        /// Loads the settings into the controls and records the demo flag. In demo mode the format
        /// control stays visible but disabled and the folder button is hidden. The clear button is
        /// enabled only when count is above zero, and its caption names demo data in demo mode.
        /// Layout runs again because the path text, and so the card height, differs between the two
        /// states.
        /// </summary>
        public void Set(FleetSettings s, bool isDemo, int count)
        {
            demo = isDemo;
            wear.Value = s.WearThreshold;
            cycles.Value = s.CycleThreshold;
            format.Selected = s.Format == DbFormat.Csv ? 1 : 0;
            format.Enabled = !demo;
            openFolder.Visible = !demo;
            clear.Enabled = count > 0;
            clear.SetText(demo ? "Clear demo data" : "Clear database…");
            LayoutChildren();
            Invalidate();
        }

        private void Changed() { if (ThresholdsChanged != null) ThresholdsChanged(wear.Value, cycles.Value); }

        /// <summary>
        /// The three row labels in row order; PaintContent indexes them 0 to 2 and LabelWidth
        /// measures all of them.
        /// </summary>
        private string[] Labels { get { return new[] { "Needs replacement at wear of", "or more charge cycles than", "Save the database as" }; } }

        private int LabelWidth
        {
            // Widest label plus a 16-unit gap, measured afresh on each access, so it follows the
            // theme's current font and scale.
            get { return Labels.Max(l => Ui.Measure(l, T.Body).Width) + T.S(16); }
        }

        private int RowH { get { return T.S(40); } }

        private const string RuleNote = "Batteries within 10 points of the wear limit, or above 80% of the cycle limit, are marked Watch.";

        private string PathText
        {
            get
            {
                if (demo) return "Demo data stays in memory and is never saved. Switch to your database with “My database” at the top.";
                // Outside demo mode the shown path is the display folder plus fleet.json or
                // fleet.csv, chosen from the current segment rather than from the saved settings.
                return Paths.DisplayDir + "\\" + "fleet." + (format.Selected == 1 ? "csv" : "json");
            }
        }

        // ---- layout ----------------------------------------------------------------------

        private int FirstRowTop { get { return Pad + TitleHeight; } }
        /// <summary>
        /// Two stepper rows follow the title, so the note starts two RowH bands plus a 2-unit gap
        /// below FirstRowTop. For example, if RowH is 40 and the first row starts at 60, the note
        /// begins at 142.
        /// </summary>
        private int NoteTop { get { return FirstRowTop + RowH * 2 + T.S(2); } }
        private int NoteH(int width) { return Ui.WrappedHeight(RuleNote, T.Small, width - Pad * 2); }

        /// <summary>
        /// The 18-unit gap above the format row holds the divider line that PaintContent draws 9
        /// units above FormatTop.
        /// </summary>
        private int FormatTop(int width) { return NoteTop + NoteH(width) + T.S(18); }
        private int PathTop(int width) { return FormatTop(width) + RowH + T.S(2); }
        private int PathH(int width) { return Ui.WrappedHeight(PathText, T.Small, width - Pad * 2); }

        /// <summary>
        /// Adds the path text, a 6-unit gap and the clear button with a 4-unit margin, matching
        /// where LayoutChildren puts the buttons. Because NoteH and PathH wrap their text, the
        /// height grows as the width narrows.
        /// </summary>
        public override int MeasureHeight(int width)
        {
            int y = PathTop(width) + PathH(width) + T.S(6);
            y += clear.Height + T.S(4);
            return y + Pad;
        }

        protected override void LayoutChildren()
        {
            // Skips layout while clear is still unassigned, so a call that arrives before the
            // constructor has created the controls does nothing.
            if (clear == null) return;
            foreach (Control c in new Control[] { wear, cycles, format })
            {
                ThemedControl kit = c as ThemedControl;
                // Each kit control takes the current theme and is resized to its own measured size
                // before any position is computed.
                if (kit != null) { kit.SetTheme(T); kit.Size = kit.Measure(); }
            }
            openFolder.SetTheme(T); clear.SetTheme(T);
            openFolder.Compact = clear.Compact = true;

            int col = Pad + LabelWidth;
            // Controls start one label width in from the left. If the format control would then
            // cross the right padding, the column moves left, but never past Pad. For example,
            // with Width 300, Pad 16, LabelWidth 200 and a format control 120 wide, 336 exceeds
            // 284, so col becomes 164.
            if (col + format.Width > Width - Pad) col = Math.Max(Pad, Width - Pad - format.Width);

            // Each control is centred vertically in its RowH band using its own measured height.
            wear.Location = new Point(col, FirstRowTop + (RowH - wear.Height) / 2);
            cycles.Location = new Point(col, FirstRowTop + RowH + (RowH - cycles.Height) / 2);
            // the format segmented sits on its own row, aligned with the fields above it
            format.Location = new Point(col, FormatTop(Width) + (RowH - format.Height) / 2);

            // Uses the same y that MeasureHeight counts, so the buttons end just above the bottom
            // padding; the folder button sits 10 units right of the clear button.
            int y = PathTop(Width) + PathH(Width) + T.S(6);
            clear.Location = new Point(Pad, y);
            openFolder.Location = new Point(clear.Right + T.S(10), y);
        }

        protected override void PaintContent(Graphics g)
        {
            string[] labels = Labels;
            // The height of a sample with an ascender and a descender gives the line height used
            // to centre each label in its row.
            int lh = Ui.Measure("Ag", T.Body).Height;
            int usable = Width - Pad * 2;

            // Labels are clipped 8 units short of LabelWidth so that they stop before the control
            // column.
            Ui.TextFit(g, labels[0], T.Body, Palette.Text, Pad, FirstRowTop + (RowH - lh) / 2, LabelWidth - T.S(8));
            Ui.TextFit(g, labels[1], T.Body, Palette.Text, Pad, FirstRowTop + RowH + (RowH - lh) / 2, LabelWidth - T.S(8));
            Ui.Wrapped(g, RuleNote, T.Small, Palette.Muted, new Rectangle(Pad, NoteTop, usable, NoteH(Width)));

            int formatY = FormatTop(Width);
            using (Pen track = new Pen(Palette.Track, 1))
                g.DrawLine(track, Pad, formatY - T.S(9), Width - Pad, formatY - T.S(9));
            // In demo mode the format label is drawn faint to match the disabled control beside
            // it.
            Ui.TextFit(g, labels[2], T.Body, demo ? Palette.Faint : Palette.Text, Pad,
                       formatY + (RowH - lh) / 2, LabelWidth - T.S(8));

            Ui.Wrapped(g, PathText, T.Small, Palette.Muted, new Rectangle(Pad, PathTop(Width), usable, PathH(Width)));
        }
    }
}
