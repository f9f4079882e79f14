/*
 * Shows the battery of the computer the program runs on, along with the actions for its report.
 * The card has three states: loading, no battery, and battery read. SetLoading and SetPc switch
 * the state, and Apply then sets which controls are visible, lays them out and repaints. Measure
 * turns the state and width into a Geo of row tops that MeasureHeight, LayoutChildren and
 * PaintContent share, so drawn text and placed controls agree. Clicks and Enter in the tag box go
 * out through Action properties, and Combined reduces a report to the record used for the verdict.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;
using LanmeLio.Kit;

namespace LanmeLio.Fleet
{
    /// <summary>
    /// Reports this PC's own battery and offers the ways to get the record out. Where no battery
    /// could be read it offers a demo and the import of report files instead.
    /// </summary>
    internal sealed class ThisLaptopCard : CardBase
    {
        public System.Action SaveFile { get; set; }
        public System.Action AddToDb { get; set; }
        public System.Action SaveUsb { get; set; }
        public System.Action ShowDemo { get; set; }
        public System.Action Import { get; set; }

        /// <summary>
        /// Root of the USB drive passed to SetPc, or null when none was given; it decides whether
        /// the USB button is offered.
        /// </summary>
        public string UsbDrive { get; private set; }

        /// <summary>
        /// Starts true, so the card shows the spinner and hides the tag box and every button until
        /// SetPc is called.
        /// </summary>
        private bool loading = true;

        private ThisPc pc;
        private bool demo;
        private string note;
        private Tone noteTone;

        private readonly TextBox tag;
        private readonly FlatButton save, add, usb, demoButton, importButton;

        private const string HelpText =
            "Run Battery Fleet Manager on each laptop you check, type an asset tag and save its " +
            "report file to a USB stick or a network share. Then import all the files on this PC.";

        public ThisLaptopCard(Theme t) : base(t)
        {
            Title = "This laptop";
            Span = 6;

            tag = new TextBox { BorderStyle = BorderStyle.None, BackColor = Palette.Card,
                ForeColor = Palette.Text, MaxLength = 40, AccessibleName = "Asset tag (optional)" };
            // The cue text is applied in HandleCreated, so it is set again whenever the box's
            // window handle is created.
            tag.HandleCreated += (s, e) => FleetTableCard.SetCue(tag, "e.g. SHOP-0142");
            // Focus changes repaint the card because PaintContent draws the tag box border in
            // indigo while the box has focus.
            tag.GotFocus += (s, e) => Invalidate();
            tag.LostFocus += (s, e) => Invalidate();
            tag.KeyDown += (s, e) =>
            {
                // Enter saves the report file; marking the key handled and suppressed keeps it
                // from also reaching the text box.
                if (e.KeyCode == Keys.Return && SaveFile != null) { e.Handled = true; e.SuppressKeyPress = true; SaveFile(); }
            };
            Controls.Add(tag);

            save = new FlatButton(t, "Save report file…", ButtonKind.Primary, Glyphs.Save);
            add = new FlatButton(t, "Add to the fleet", ButtonKind.Secondary, Glyphs.Download);
            usb = new FlatButton(t, "Save to USB drive", ButtonKind.Secondary, Glyphs.Usb);
            demoButton = new FlatButton(t, "Show demo", ButtonKind.Primary, Glyphs.Play);
            importButton = new FlatButton(t, "Import reports…", ButtonKind.Secondary, Glyphs.Open);
            save.Click += (s, e) => { if (SaveFile != null) SaveFile(); };
            add.Click += (s, e) => { if (AddToDb != null) AddToDb(); };
            usb.Click += (s, e) => { if (SaveUsb != null) SaveUsb(); };
            demoButton.Click += (s, e) => { if (ShowDemo != null) ShowDemo(); };
            importButton.Click += (s, e) => { if (Import != null) Import(); };
            // All five buttons are added once here, and Apply later decides which of them are
            // visible.
            foreach (FlatButton b in AllButtons) AddButton(b);

            Apply();
        }

        /// <summary>
        /// Reads the tag through Health.Clean with a limit of 40, the same as MaxLength; assigning
        /// null empties the box.
        /// </summary>
        public string AssetTag { get { return Health.Clean(tag.Text, 40); } set { tag.Text = value ?? ""; } }

        private IEnumerable<FlatButton> AllButtons { get { return new[] { save, add, usb, demoButton, importButton }; } }

        /// <summary>The buttons in the row depend on whether a battery was read and a USB drive was found.</summary>
        private IEnumerable<FlatButton> RowButtons
        {
            get
            {
                // With no battery, demo mode offers only import and the normal state offers demo
                // and import. With a battery, the row holds save and add, with the USB button
                // between them when a drive is known.
                if (!HasBattery) return demo ? new[] { importButton } : new[] { demoButton, importButton };
                if (UsbDrive == null) return new[] { save, add };
                return new[] { save, usb, add };
            }
        }

        /// <summary>
        /// False while loading or while no PC is set, regardless of the last reading.
        /// </summary>
        private bool HasBattery { get { return !loading && pc != null && pc.HasBattery; } }

        /// <summary>
        /// Drops the previous reading so nothing stale is drawn while a new one is taken.
        /// </summary>
        public void SetLoading() { loading = true; pc = null; Apply(); }

        public void SetPc(ThisPc value, bool isDemo, string usbDrive)
        {
            loading = false; pc = value; demo = isDemo; UsbDrive = usbDrive;
            // The trailing backslash is removed for the caption, so a drive root of E:\ shows as
            // Save to USB E:.
            usb.SetText(usbDrive == null ? "Save to USB drive" : "Save to USB " + usbDrive.TrimEnd('\\'));
            Apply();
        }

        public void SetNote(string text, Tone tone) { note = text; noteTone = tone; Invalidate(); }

        /// <summary>
        /// Visibility here mirrors RowButtons, so the flow layout only receives buttons that are
        /// shown. The title note is set only when a battery was read, and it names the demo laptop
        /// in demo mode.
        /// </summary>
        private void Apply()
        {
            tag.Visible = HasBattery;
            save.Visible = HasBattery;
            add.Visible = HasBattery;
            usb.Visible = HasBattery && UsbDrive != null;
            demoButton.Visible = !loading && !HasBattery && !demo;
            importButton.Visible = !loading && !HasBattery;
            TitleNote = HasBattery ? (demo ? "Demo laptop · report preview" : "Report preview") : null;
            LayoutChildren();
            Invalidate();
        }

        // ---- layout ----------------------------------------------------------------------

        private int TilesHeight { get { return T.S(70); } }

        /// <summary>
        /// Holds the top of each block for one width; ButtonsH, BodyH and HelpH are heights, and
        /// Bottom is the total card height. Fields left unset stay 0 for states that do not use
        /// them.
        /// </summary>
        private sealed class Geo
        {
            public int Name, Sub, Tiles, TagRow, Buttons, ButtonsH, Note, Foot, Bottom;

            // No-battery state
            public int Body, BodyH;
            public int Help, HelpH;
        }

        private Geo Measure(int width)
        {
            Geo g = new Geo();
            // Text wraps in a width of at least 100 scaled units, so a very narrow card yields
            // tall text rather than a zero or negative width.
            int avail = Math.Max(T.S(100), width - Pad * 2);
            int y = Pad + TitleHeight;

            // While loading, only the spinner row is reserved, a fixed 40 units under the title.
            if (loading) { g.Bottom = y + T.S(40) + Pad; return g; }

            if (!HasBattery)
            {
                g.Name = y; y += Ui.Measure("Ag", T.BodyBold).Height + T.S(6);
                g.Body = y; g.BodyH = Ui.WrappedHeight(Problem, T.Body, avail); y += g.BodyH + T.S(10);
                g.Help = y; g.HelpH = Ui.WrappedHeight(HelpText, T.Small, avail); y += g.HelpH + T.S(16);
                // Flow.Place is called here with false, and its returned height reserves the
                // button rows. LayoutChildren repeats the call with true at the same top to
                // position the buttons.
                g.Buttons = y; g.ButtonsH = Flow.Place(RowButtons, Pad, y, avail, T.S(8), false);
                y += g.ButtonsH;
                g.Bottom = y + Pad;
                return g;
            }

            g.Name = y; y += Ui.Measure("Ag", T.CardTitle).Height + T.S(2);
            g.Sub = y;  y += Ui.Measure("Ag", T.Small).Height + T.S(14);
            g.Tiles = y; y += TilesHeight + T.S(16);

            // asset tag
            g.TagRow = y; y += T.S(32) + T.S(14);

            g.Buttons = y;
            g.ButtonsH = Flow.Place(RowButtons, Pad, y, avail, T.S(8), false);
            y += g.ButtonsH + T.S(12);

            g.Note = y;
            // The status note takes space only when one is set, so an empty note leaves no gap
            // before the footer.
            if (!string.IsNullOrEmpty(note)) y += Ui.WrappedHeight(note, T.SmallBold, avail) + T.S(6);
            g.Foot = y; y += Ui.WrappedHeight(FootText, T.Small, avail);

            g.Bottom = y + Pad;
            return g;
        }

        /// <summary>
        /// Falls back to a fixed sentence when there is no PC or it reports no problem text.
        /// </summary>
        private string Problem { get { return pc != null && pc.Problem != null ? pc.Problem : "No laptop battery was found."; } }

        private string FootText
        {
            // With no report the ID is empty, leaving two spaces after Report ID.
            get { string id = pc != null && pc.Report != null ? pc.Report.ReportId : ""; return "Report ID " + id + " is random. The report holds the model, the battery part, capacity, wear and cycles only: no serial numbers, user or computer names."; }
        }

        public override int MeasureHeight(int width) { return Measure(width).Bottom; }

        /// <summary>
        /// The text box starts after the Asset tag label plus 14 units. Its width is at most 260
        /// and at most the room left, but never under 80. For example, with Width 500, Pad 16 and a
        /// label 66 wide, lw is 80 and the width is min(260, 388) = 260.
        /// </summary>
        private Rectangle TagBox(Geo g)
        {
            int lw = Ui.Measure("Asset tag", T.BodyBold).Width + T.S(14);
            int w = Math.Min(T.S(260), Width - Pad * 2 - lw);
            return new Rectangle(Pad + lw, g.TagRow, Math.Max(T.S(80), w), T.S(32));
        }

        protected override void LayoutChildren()
        {
            // Skips layout until the constructor has assigned the text box and the buttons.
            if (tag == null || importButton == null) return;

            foreach (FlatButton b in AllButtons) b.SetTheme(T);
            Geo g = Measure(Width);

            if (HasBattery)
            {
                // The font is assigned only when it differs, so repeated layouts leave the text
                // box's font untouched.
                if (!ReferenceEquals(tag.Font, T.Body)) tag.Font = T.Body;
                Rectangle r = TagBox(g);
                // Keep the text box centred in the box that carries its border.
                tag.SetBounds(r.Left + T.S(10), r.Top + (r.Height - tag.PreferredHeight) / 2 + T.S(1),
                              r.Width - T.S(20), tag.PreferredHeight);
            }

            Flow.Place(RowButtons, Pad, g.Buttons, Width - Pad * 2, T.S(8), true);
        }

        protected override void PaintContent(Graphics gr)
        {
            Geo g = Measure(Width);
            int usable = Width - Pad * 2;

            if (loading)
            {
                Ui.Spinner(gr, new RectangleF(Pad, Pad + TitleHeight + T.F(4), T.F(22), T.F(22)), 40, Palette.Indigo, T.F(3));
                Ui.TextAt(gr, "Reading this PC's battery…", T.Body, Palette.Muted, Pad + T.S(34), Pad + TitleHeight + T.S(6));
                return;
            }

            if (!HasBattery)
            {
                Ui.TextFit(gr, "No laptop battery on this PC", T.BodyBold, Palette.Text, Pad, g.Name, usable);
                Ui.Wrapped(gr, Problem, T.Body, Palette.Muted, new Rectangle(Pad, g.Body, usable, g.BodyH));
                Ui.Wrapped(gr, HelpText, T.Small, Palette.Muted, new Rectangle(Pad, g.Help, usable, g.HelpH));
                return;
            }

            LaptopReport r = pc.Report;
            // The verdict is judged from the combined record and the current settings, or from
            // default settings while none are assigned.
            FleetRecord rec = Combined(r);
            Verdict v = Health.Judge(rec, Settings ?? new FleetSettings());
            string chip = Health.VerdictText(v);
            int chipW = Ui.ChipWidth(T, chip);

            // The model name is clipped to leave room for the verdict chip, which is right-aligned
            // on the same line.
            Ui.TextFit(gr, r.DisplayModel, T.CardTitle, Palette.Text, Pad, g.Name, usable - chipW - T.S(10));
            Ui.Chip(gr, T, chip, Health.ToneOf(v), Width - Pad - chipW, g.Name);

            // Each battery becomes its non-empty part name, maker and chemistry joined by a dot,
            // and batteries with none of these are dropped. For example, if the first battery has
            // part A and maker LG and the second only part B, the text is 2 batteries: A · LG   ·
            // B.
            string batt = string.Join("   ·   ", r.Batteries.Select(b => string.Join(" · ", new[] { b.PartName, b.Manufacturer, b.Chemistry }.Where(x => !string.IsNullOrEmpty(x)))).Where(x => x.Length > 0));
            if (r.Batteries.Count > 1) batt = r.Batteries.Count + " batteries: " + batt;
            Ui.TextFit(gr, batt.Length == 0 ? "Battery part not reported" : "Battery " + batt, T.Small, Palette.Muted, Pad, g.Sub, usable);

            // Four equal tiles separated by three gaps; with usable 400 and a gap of 10, each tile
            // is (400 − 30) / 4 = 92 wide.
            int gap = T.S(10), w = (usable - gap * 3) / 4;
            string[] labels = { "Design", "Full charge", "Wear", "Cycles" };
            string[] values =
            {
                Health.Wh(rec.DesignMWh), Health.Wh(rec.FullMWh),
                rec.Wear.HasValue ? Health.Pct(rec.Wear.Value) : "—",
                rec.Cycles.HasValue ? rec.Cycles.Value.ToString("N0", CultureInfo.InvariantCulture) : "—"
            };

            FleetSettings s = Settings ?? new FleetSettings();
            for (int i = 0; i < 4; i++)
            {
                RectangleF tile = new RectangleF(Pad + i * (w + gap), g.Tiles, w, TilesHeight);
                Ui.Fill(gr, Palette.GreySoft, tile, T.F(10));
                int tx = (int)tile.X + T.S(12);
                Ui.TextFit(gr, labels[i].ToUpperInvariant(), T.Label, Palette.Muted, tx, (int)tile.Y + T.S(10), w - T.S(24));

                Color col = Palette.Text;
                // Wear within 0.05 below the threshold already counts as reached, while cycles
                // count only when strictly above their threshold.
                if (i == 2 && rec.Wear.HasValue && rec.Wear.Value >= s.WearThreshold - 0.05) col = Palette.Ink(Tone.Bad);
                if (i == 3 && rec.Cycles.HasValue && rec.Cycles.Value > s.CycleThreshold) col = Palette.Ink(Tone.Bad);
                Ui.TextFit(gr, values[i], T.CardTitle, col, tx, (int)tile.Y + T.S(28), w - T.S(24));

                if (i == 2 && rec.Wear.HasValue)
                {
                    // The wear bar is Bad at the threshold, Warn from ten points below it but
                    // never under 5, and Good otherwise; with a threshold of 30, 20 is Warn and
                    // 29.96 is Bad. The fill is wear divided by 60, so 30% fills half the bar.
                    Tone t = rec.Wear.Value >= s.WearThreshold - 0.05 ? Tone.Bad : (rec.Wear.Value >= Math.Max(5, s.WearThreshold - 10) ? Tone.Warn : Tone.Good);
                    Ui.Bar(gr, new RectangleF(tx, tile.Bottom - T.F(12), w - T.F(24), T.F(5)), rec.Wear.Value / 60.0, Palette.Of(t), Palette.Card);
                }
            }

            Rectangle tb = TagBox(g);
            Ui.TextAt(gr, "Asset tag", T.BodyBold, Palette.Text, Pad, tb.Top + (tb.Height - Ui.Measure("Ag", T.BodyBold).Height) / 2);
            // The border rectangle is inset by half a pixel so that the 1-pixel stroke falls on
            // whole pixels.
            RectangleF box = new RectangleF(tb.X + 0.5f, tb.Y + 0.5f, tb.Width - 1, tb.Height - 1);
            Ui.Fill(gr, Palette.Card, box, T.F(8));
            Ui.Stroke(gr, tag.Focused ? Palette.Indigo : Palette.Border, 1, box, T.F(8));
            int hx = tb.Right + T.S(10);
            // The hint is drawn only when more than 50 units remain to the right of the box.
            if (hx + T.S(50) < Width - Pad) Ui.TextFit(gr, "optional, saved in the report", T.Small, Palette.Faint, hx, tb.Top + (tb.Height - Ui.Measure("Ag", T.Small).Height) / 2, Width - Pad - hx);

            if (!string.IsNullOrEmpty(note))
            {
                int nh = Ui.WrappedHeight(note, T.SmallBold, usable);
                Ui.Wrapped(gr, note, T.SmallBold, Palette.Ink(noteTone), new Rectangle(Pad, g.Note, usable, nh));
            }

            int ft = Ui.WrappedHeight(FootText, T.Small, usable);
            Ui.Wrapped(gr, FootText, T.Small, Palette.Faint, new Rectangle(Pad, g.Foot, usable, ft));
        }

        /// <summary>
        /// Thresholds used for the verdict and the tile colours; while null, PaintContent uses a
        /// new FleetSettings.
        /// </summary>
        public FleetSettings Settings { get; set; }

        /// <summary>
        /// Reduces a parsed report to one fleet row: design and full capacity added up over the
        /// batteries, cycles the highest.
        /// </summary>
        public static FleetRecord Combined(LaptopReport r)
        {
            FleetRecord rec = new FleetRecord();
            List<BatteryEntry> d = r.Batteries.Where(b => b.DesignMWh.HasValue).ToList();
            List<BatteryEntry> f = r.Batteries.Where(b => b.FullMWh.HasValue).ToList();
            rec.DesignMWh = d.Count > 0 ? d.Sum(b => b.DesignMWh.Value) : (long?)null;
            // Full capacity is summed only when as many batteries report it as report design
            // capacity; otherwise it stays null, so a partial full total is never set against a
            // complete design total. For example, two batteries that both report design capacity
            // but only one full capacity give null.
            rec.FullMWh = f.Count > 0 && f.Count == d.Count ? f.Sum(b => b.FullMWh.Value) : (long?)null;
            List<BatteryEntry> c = r.Batteries.Where(b => b.Cycles.HasValue).ToList();
            rec.Cycles = c.Count > 0 ? c.Max(b => b.Cycles.Value) : (int?)null;
            return rec;
        }
    }
}
