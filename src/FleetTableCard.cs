/*
 * Shows a list of battery records as a sortable, filterable, paged grid and passes row actions to
 * the host through callbacks. SetData stores the rows. Rebuild then applies the wear filter and
 * the search words, sorts, clamps the page, lays out the child controls and repaints.
 * Columns(width) decides which columns fit and where each one sits. Painting and every hit test
 * call it with the same width, so their column indexes agree. The hover, selection and menu-row
 * fields are shared between the mouse and keyboard handlers and PaintRow, which reads them to draw
 * highlights.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using LanmeLio.Kit;

// The fleet table: full-card height (the page scrolls, the card never scrolls inside), uppercase
// headers that sort, a hair divider under the header, and quiet rows.

namespace LanmeLio.Fleet
{
    /// <summary>The whole columnar grid card: wear filter + search, sortable headers, one row per battery.</summary>
    internal sealed class FleetTableCard : CardBase
    {
        /// <summary>
        /// Win32 edit-control message that sets the grey prompt text shown while the box is empty;
        /// used only by SetCue.
        /// </summary>
        private const int EM_SETCUEBANNER = 0x1501;
        /// <summary>
        /// The string lParam is marshalled as UTF-16 because of CharSet.Unicode, which is the form
        /// the wide edit control reads.
        /// </summary>
        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, string lParam);

        // ------------------------------------------------------------------ columns

        private sealed class Col
        {
            /// <summary>
            /// Null only for the link column, so PaintRow may read Sort.Value once it has handled
            /// Link columns and skipped past them.
            /// </summary>
            public SortBy? Sort;
            public string Header;
            public int Width;          // DIPs at 96 DPI; 0 = flexes to fill
            public int  Flex;          // share of remaining space when Width == 0
            /// <summary>
            /// Columns hides only fixed-width columns, lowest Priority first, so the Flex columns'
            /// priorities never decide anything.
            /// </summary>
            public int  Priority;      // higher survives when the window is narrow
            public bool Right;         // numbers line up on the right edge
            public bool Link;          // the rightmost column: pointing-hand link
        }

        // Status first: the part that needs buying comes first, and the thing acted on per row is
        // the link.
        private readonly Col[] cols = new Col[]
        {
            new Col { Sort = SortBy.Status,    Header = "Status",        Width = 96,  Priority = 9 },
            new Col { Sort = SortBy.Label,     Header = "Asset tag / ID", Width = 128, Priority = 8 },
            new Col { Sort = SortBy.Laptop,    Header = "Laptop",        Flex = 55,    Priority = 10 },
            new Col { Sort = SortBy.Part,      Header = "Battery part",  Flex = 45,    Priority = 6 },
            new Col { Sort = SortBy.Chemistry, Header = "Chem.",         Width = 62,  Priority = 1 },
            new Col { Sort = SortBy.Design,    Header = "Design",        Width = 78,  Priority = 3,  Right = true },
            new Col { Sort = SortBy.Full,      Header = "Full charge",   Width = 92,  Priority = 5,  Right = true },
            new Col { Sort = SortBy.Wear,      Header = "Wear",          Width = 116, Priority = 10, Right = true },
            new Col { Sort = SortBy.Cycles,    Header = "Cycles",        Width = 70,  Priority = 7,  Right = true },
            new Col { Sort = SortBy.Tested,    Header = "Tested",        Width = 100, Priority = 2,  Right = true },
            new Col { Header = "",              Width = 112, Priority = 6, Link = true },
        };

        // ------------------------------------------------------------------ state

        private List<FleetRecord> all = new List<FleetRecord>();
        /// <summary>
        /// Filtered and sorted rows; each Rebuild replaces this with a new list rather than
        /// changing it in place.
        /// </summary>
        private List<FleetRecord> view = new List<FleetRecord>();
        /// <summary>
        /// Passed to Health.Judge for every verdict; its WearThreshold and CycleThreshold also pick
        /// the wear and cycle colours in PaintRow.
        /// </summary>
        private FleetSettings settings = new FleetSettings();
        /// <summary>
        /// Starts as SortBy's default value until SetSort or a header click changes it.
        /// </summary>
        private SortBy sort;
        /// <summary>
        /// True means descending; a header click on a new column resets it per column in
        /// OnMouseDown.
        /// </summary>
        private bool desc = true;
        /// <summary>
        /// Zero-based page index; Rebuild pulls it back to the last page whenever the view shrinks.
        /// </summary>
        private int page;

        private readonly Segmented filterBox;
        private readonly TextBox search;
        private readonly FlatButton prev, next;
        private readonly ContextMenuStrip menu;
        /// <summary>
        /// A WinForms timer ticks on the UI thread, so its handler can rebuild and touch controls
        /// directly.
        /// </summary>
        private readonly Timer searchTimer;

        public FleetTableCard(Theme t) : base(t)
        {
            Title = "Fleet";
            // Pages, PageRows and PageCount divide or multiply by this value, so it must stay
            // above zero; Pages divides by it and throws on zero.
            PageSize = 25;

            // The Filter property casts the selected index to FleetFilter, so these three options
            // must stay in that enum's order; Rebuild rewrites their labels with live counts.
            filterBox = new Segmented(t, "Show", "All", "Needs replacement", "OK");
            // A new filter can shrink the list below the current page, so it restarts at page 0
            // and notifies the host to re-measure.
            filterBox.SelectedChanged += delegate { page = 0; Rebuild(true); };
            Controls.Add(filterBox);

            // No border of its own: PaintContent draws the rounded frame and the search glyph
            // inside SearchBox around this control.
            search = new TextBox { BorderStyle = BorderStyle.None, BackColor = Palette.Card, ForeColor = Palette.Text };
            search.AccessibleName = "Search by asset tag, model or battery part";
            // Set the prompt once the control has a handle; without one the message is dropped.
            search.HandleCreated += delegate { SetCue(search, "Search tag, model or part"); };
            // Debounce: each rebuild re-filters and re-sorts the whole list, so wait for a pause in typing.
            searchTimer = new Timer();
            searchTimer.Interval = 250;
            // Stopping inside Tick makes it fire once per pause; page returns to 0 because the old
            // page may not exist in the new result.
            searchTimer.Tick += delegate { searchTimer.Stop(); page = 0; Rebuild(true); };
            // Restarting on every change pushes the tick back 250 ms after each keystroke, so only
            // the last one triggers a rebuild.
            search.TextChanged += delegate { searchTimer.Stop(); searchTimer.Start(); };
            // PaintContent colours the frame by search.Focused, so focus changes must repaint the
            // card.
            search.GotFocus += delegate { Invalidate(); };
            search.LostFocus += delegate { Invalidate(); };
            search.KeyDown += delegate(object s, KeyEventArgs e)
            {
                // Escape is consumed only when there is text to clear; on an empty box it passes
                // on. Clear raises TextChanged, which arms the debounce timer and rebuilds.
                if (e.KeyCode == Keys.Escape && search.TextLength > 0)
                {
                    search.Clear();
                    e.Handled = true;
                    e.SuppressKeyPress = true;
                }
                else if (e.KeyCode == Keys.Down)
                {
                    // Moves focus to the card itself; OnGotFocus then selects the first visible
                    // row if nothing is selected yet.
                    Focus();
                    e.Handled = true;
                }
            };
            Controls.Add(search);

            prev = new FlatButton(t, "Previous", ButtonKind.Secondary, null) { Compact = true };
            next = new FlatButton(t, "Next", ButtonKind.Secondary, null) { Compact = true };
            // The guards keep page inside 0..Pages-1 even if a click lands while the button is
            // still enabled; notify is true because the row count, and so the height, can change.
            prev.Click += delegate { if (page > 0) { page--; Rebuild(true); } };
            next.Click += delegate { if (page < Pages - 1) { page++; Rebuild(true); } };
            AddButton(prev);
            AddButton(next);

            menu = new ContextMenuStrip();
            // Every item acts on menuRow, which OnMouseDown or OnKeyDown sets just before showing
            // the menu; missing host callbacks make the item do nothing.
            menu.Items.Add("Find a replacement battery", null, delegate { if (menuRow != null && OpenBattery != null) OpenBattery(menuRow); });
            menu.Items.Add("Parts for this laptop", null, delegate { if (menuRow != null && OpenLaptop != null) OpenLaptop(menuRow); });
            menu.Items.Add(new ToolStripSeparator());
            menu.Items.Add("Copy report ID", null, delegate { if (menuRow != null) CopyText(menuRow.ReportId); });
            menu.Items.Add("Copy row", null, delegate { if (menuRow != null) CopyText(RowText(menuRow)); });
            menu.Items.Add(new ToolStripSeparator());
            // Only asks the host; the card keeps the row in its own lists until SetData is called
            // again.
            menu.Items.Add("Remove from database…", null, delegate { if (menuRow != null && Remove != null) Remove(new List<FleetRecord> { menuRow }); });

            // Keyboard reachable so a fleet audit doesn't need the mouse.
            SetStyle(ControlStyles.Selectable, true);
            // Together with the Selectable style this lets the card take focus, so OnKeyDown can
            // receive row navigation keys.
            TabStop = true;
        }

        // ------------------------------------------------------------------ host contract

        public int PageSize { get; set; }
        /// <summary>
        /// Raised only by Rebuild(true), after the filter, search, page or sort header changes.
        /// </summary>
        public Action HeightChanged { get; set; }
        /// <summary>
        /// Called from a link click, a double-click, Enter and the first menu item.
        /// </summary>
        public Action<FleetRecord> OpenBattery { get; set; }
        public Action<FleetRecord> OpenLaptop { get; set; }
        /// <summary>
        /// Receives a one-item list from Delete or the menu; the card does not change its data
        /// itself.
        /// </summary>
        public Action<List<FleetRecord>> Remove { get; set; }
        /// <summary>
        /// Used only when there are no records at all; null falls back to the built-in first-run
        /// text.
        /// </summary>
        public string EmptyText { get; set; }

        /// <summary>
        /// Setting it rebuilds without notifying the host, unlike a click on the segmented control.
        /// </summary>
        public FleetFilter Filter
        {
            get { return (FleetFilter)filterBox.Selected; }
            set { filterBox.Selected = (int)value; Rebuild(false); }
        }

        /// <summary>
        /// Trimmed, so a search of only spaces counts as no search both here and in Filtered.
        /// </summary>
        public string SearchText { get { return search.Text.Trim(); } }

        /// <summary>
        /// Returns the current list object; a reference the host keeps is not updated by later
        /// rebuilds, which assign a new list.
        /// </summary>
        public IList<FleetRecord> View { get { return view; } }

        /// <summary>
        /// Drives the "n of total" title note and the choice of empty-state wording.
        /// </summary>
        public bool Filtered { get { return Filter != FleetFilter.All || SearchText.Length > 0; } }

        public void SetData(IEnumerable<FleetRecord> rows, FleetSettings s)
        {
            // ToList copies the sequence, so later changes to the caller's collection do not reach
            // the card; page is not reset but Rebuild clamps it.
            all = rows.ToList();
            settings = s;
            Rebuild(false);
        }

        /// <summary>
        /// Unlike a header click, this keeps the current page number.
        /// </summary>
        public void SetSort(SortBy by, bool descending)
        {
            sort = by;
            desc = descending;
            Rebuild(false);
        }

        // ------------------------------------------------------------------ view building

        private int Pages { get { return Math.Max(1, (view.Count + PageSize - 1) / PageSize); } }

        /// <summary>
        /// Re-enumerates view on every read, so RowRecord and OnKeyDown always see the rows of the
        /// current page.
        /// </summary>
        private IEnumerable<FleetRecord> PageRows
        {
            get { return view.Skip(page * PageSize).Take(PageSize); }
        }

        /// <summary>
        /// Example: 60 rows with PageSize 25 gives Pages (60+24)/25 = 3; on page 2 this is min(25,
        /// 60-50) = 10. An empty view gives 0 here but still 1 page, so page 0 always exists.
        /// </summary>
        private int PageCount { get { return Math.Max(0, Math.Min(PageSize, view.Count - page * PageSize)); } }

        private void Rebuild(bool notify)
        {
            // The segment counts cover all rows whatever the current filter or search, so they
            // tell how many each option would show.
            int replace = all.Count(r => Health.Judge(r, settings) == Verdict.Replace);
            filterBox.SetLabels("All " + all.Count, "Needs replacement " + replace, "OK " + (all.Count - replace));

            IEnumerable<FleetRecord> q = all;
            // "OK" is everything that is not Replace, matching the label count all.Count -
            // replace.
            if (Filter == FleetFilter.Replace) q = q.Where(r => Health.Judge(r, settings) == Verdict.Replace);
            else if (Filter == FleetFilter.Ok) q = q.Where(r => Health.Judge(r, settings) != Verdict.Replace);

            string s = SearchText;
            if (s.Length > 0)
            {
                // Search words are lowercased and split on spaces, and a row must contain every
                // word. Example: "dell 45n" matches a row whose maker holds "dell" and whose part
                // name holds "45n".
                string[] words = s.ToLowerInvariant().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                q = q.Where(r =>
                {
                    // Null fields are skipped. Joining with a space means no single word can match
                    // across the boundary of two fields.
                    string hay = string.Join(" ", new[] { r.AssetTag, r.ReportId, r.Maker, r.Model, r.ProductCode,
                                                          r.PartName, r.Manufacturer, r.Chemistry }
                        .Where(x => x != null)).ToLowerInvariant();
                    return words.All(w => hay.Contains(w));
                });
            }

            // The view is materialised once here, so paging and hit tests do not re-run the filter
            // or the Judge calls.
            view = Sorted(q).ToList();
            // Example: on page 2 (the third page) a search leaves 30 rows, so Pages becomes 2 and
            // page drops to 1.
            if (page >= Pages) page = Pages - 1;
            // Row indexes now refer to different records, so the old hover index is cleared until
            // the mouse moves again.
            hoverRow = -1;

            // When a filter or search is active the note shows the view count against the total;
            // otherwise it shows only the total.
            TitleNote = Filtered ? view.Count + " of " + Fmt.Plural(all.Count, "battery", "batteries")
                                 : Fmt.Plural(all.Count, "battery", "batteries");
            // The pager buttons' visibility, enabled state and position depend on the new Pages
            // and PageCount.
            LayoutChildren();
            Invalidate();
            // Only filter, search, page and header-click changes ask the host to re-measure.
            // SetData, SetSort and the Filter setter do not.
            if (notify && HeightChanged != null) HeightChanged();
        }

        /// <summary>
        /// Missing numbers sort last in both directions: descending keys use -1 and ascending keys
        /// use the type's maximum, or 999 for wear, provided real values lie between those.
        /// </summary>
        private IEnumerable<FleetRecord> Sorted(IEnumerable<FleetRecord> q)
        {
            Func<FleetRecord, double> wear = r => r.Wear ?? -1;
            IOrderedEnumerable<FleetRecord> o;
            switch (sort)
            {
                case SortBy.Status:
                    // Status orders by the verdict's enum value, then by wear in the same
                    // direction, so within one verdict the most worn rows lead when descending.
                    o = desc ? q.OrderByDescending(r => (int)Health.Judge(r, settings)).ThenByDescending(wear)
                             : q.OrderBy(r => (int)Health.Judge(r, settings)).ThenBy(wear);
                    break;
                // Text columns compare ordinal and case-insensitive through Order, so "dell" and
                // "Dell" tie, and the result does not depend on the culture.
                case SortBy.Label:    o = Order(q, r => r.Label ?? ""); break;
                case SortBy.Laptop:   o = Order(q, r => r.Laptop); break;
                case SortBy.Part:     o = Order(q, r => r.PartName ?? ""); break;
                case SortBy.Chemistry:o = Order(q, r => r.Chemistry ?? ""); break;
                // Example ascending: 50000, null, 42000 sort as 42000, 50000, null; descending
                // gives 50000, 42000, null.
                case SortBy.Design:   o = desc ? q.OrderByDescending(r => r.DesignMWh ?? -1) : q.OrderBy(r => r.DesignMWh ?? long.MaxValue); break;
                case SortBy.Full:     o = desc ? q.OrderByDescending(r => r.FullMWh ?? -1) : q.OrderBy(r => r.FullMWh ?? long.MaxValue); break;
                case SortBy.Wear:     o = desc ? q.OrderByDescending(wear) : q.OrderBy(r => r.Wear ?? 999); break;
                case SortBy.Cycles:   o = desc ? q.OrderByDescending(r => r.Cycles ?? -1) : q.OrderBy(r => r.Cycles ?? int.MaxValue); break;
                case SortBy.Tested:
                // Tested is also the fallback for any SortBy value without its own case.
                default:              o = desc ? q.OrderByDescending(r => r.TestedUtc) : q.OrderBy(r => r.TestedUtc); break;
            }
            // Keep equal rows in a stable, scannable order.
            return o.ThenBy(r => r.Label ?? "", StringComparer.OrdinalIgnoreCase).ThenBy(r => r.BatteryIndex);
        }

        /// <summary>
        /// Shares the desc flag with Sorted; string keys use ordinal ignore-case in both
        /// directions.
        /// </summary>
        private IOrderedEnumerable<FleetRecord> Order(IEnumerable<FleetRecord> q, Func<FleetRecord, string> key)
        {
            return desc ? q.OrderByDescending(key, StringComparer.OrdinalIgnoreCase)
                        : q.OrderBy(key, StringComparer.OrdinalIgnoreCase);
        }

        // ------------------------------------------------------------------ layout

        private int ToolbarTop { get { return Pad + TitleHeight; } }
        /// <summary>
        /// Vertical stack in DIPs scaled by T.S: toolbar of 34, a 14 gap, a header of 30, rows of
        /// 48 each, then the footer.
        /// </summary>
        private int ToolbarHeight { get { return T.S(34); } }
        private int HeaderTop { get { return ToolbarTop + ToolbarHeight + T.S(14); } }
        private int HeaderHeight { get { return T.S(30); } }
        private int RowHeight { get { return T.S(48); } }
        private int RowsTop { get { return HeaderTop + HeaderHeight; } }
        /// <summary>
        /// 48 leaves room for the pager buttons placed 12 below the last row; a single page needs
        /// only a 4 sliver.
        /// </summary>
        private int FooterHeight { get { return Pages > 1 ? T.S(48) : T.S(4); } }

        private int EmptyHeight(int width)
        {
            // 30 above and 30 below the wrapped message; the wrap width matches the one
            // PaintContent uses, floored at 100 DIPs so very narrow cards still measure a sane
            // height.
            return T.S(30) + Ui.WrappedHeight(EmptyMessage, T.Body, Math.Max(T.S(100), width - Pad * 2 - T.S(40))) + T.S(30);
        }

        private string EmptyMessage
        {
            get
            {
                // No data at all is told apart from a filter or search that matched nothing.
                if (all.Count == 0) return EmptyText ?? "No battery reports yet.";
                // Quotes the trimmed search text when there is one; otherwise it blames the wear
                // filter.
                return "No batteries match" + (SearchText.Length > 0 ? " “" + SearchText + "”" : " this filter") + ".";
            }
        }

        public override int MeasureHeight(int width)
        {
            // Measures only the current page, so the host's height follows paging. Example at 96
            // DPI with 25 rows on one page: RowsTop + 1200 + 4 + Pad - 4.
            int rows = PageCount == 0 ? EmptyHeight(width) : PageCount * RowHeight;
            return RowsTop + rows + FooterHeight + Pad - T.S(4);
        }

        private List<KeyValuePair<Col, Rectangle>> Columns(int width)
        {
            // Example at 96 DPI with inner 900: all fixed widths are 854 plus ten gaps of 10,
            // giving 954. Dropping Chem, Tested, Design and Full brings it to 582, which leaves
            // the 300 needed. Laptop then gets 318*55/100 = 174 and Part gets 143.
            int inner = width - Pad * 2;
            List<Col> shown = new List<Col>(cols);

            // The gap count includes flex columns, whose Width of 0 adds nothing to the sum.
            Func<int> fixedWidth = () => shown.Sum(c => T.S(c.Width)) + T.S(10) * (shown.Count - 1);
            // At least three columns always survive; once only flex columns are left to drop, the
            // loop stops early.
            while (inner - fixedWidth() < T.S(300) && shown.Count > 3)
            {
                Col drop = shown.Where(c => c.Width > 0).OrderBy(c => c.Priority).FirstOrDefault();
                if (drop == null) break;
                shown.Remove(drop);
            }
            int totalFlex = shown.Sum(c => c.Flex);
            // Floored at 120, so flex columns keep some width even if the row then runs past the
            // card's right edge.
            int rowSpace = Math.Max(T.S(120), inner - fixedWidth());

            List<KeyValuePair<Col, Rectangle>> lay = new List<KeyValuePair<Col, Rectangle>>();
            int x = Pad;
            foreach (Col c in shown)
            {
                // Integer division can leave a pixel or two unused after the last column.
                int w = c.Width > 0 ? T.S(c.Width) : rowSpace * c.Flex / Math.Max(1, totalFlex);
                // Only X and Width are meaningful; callers supply the vertical position.
                lay.Add(new KeyValuePair<Col, Rectangle>(c, new Rectangle(x, 0, w, 0)));
                x += w + T.S(10);
            }
            return lay;
        }

        protected override void LayoutChildren()
        {
            // Skips work until all four child controls have been created.
            if (filterBox == null || search == null || prev == null || next == null) return;
            filterBox.SetTheme(T);
            filterBox.Size = filterBox.Measure();
            filterBox.Location = new Point(Pad, ToolbarTop + (ToolbarHeight - filterBox.Height) / 2);

            // Reassigns the font only when the theme's font object has changed.
            if (!ReferenceEquals(search.Font, T.Body)) search.Font = T.Body;
            Rectangle box = SearchBox;
            // Starts 30 DIPs into the frame to clear the glyph drawn at 10, ends 8 short of the
            // right edge, and is centred vertically with a 1 DIP nudge.
            search.SetBounds(box.Left + T.S(30), box.Top + (box.Height - search.PreferredHeight) / 2 + T.S(1),
                             box.Width - T.S(38), search.PreferredHeight);

            prev.SetTheme(T);
            next.SetTheme(T);
            prev.Compact = true;
            next.Compact = true;
            // The pager appears only with more than one page; the enabled states mirror the click
            // handlers' guards.
            bool multi = Pages > 1;
            prev.Visible = multi;
            next.Visible = multi;
            prev.Enabled = page > 0;
            next.Enabled = page < Pages - 1;

            // Same height arithmetic as MeasureHeight, so the buttons land 12 DIPs below the last
            // row or the empty message.
            int y = RowsTop + (PageCount == 0 ? EmptyHeight(Width) : PageCount * RowHeight) + T.S(12);
            next.Location = new Point(Width - Pad - next.Width, y);
            prev.Location = new Point(next.Left - T.S(8) - prev.Width, y);
        }

        private Rectangle SearchBox
        {
            get
            {
                // Takes what is left to the right of the filter after a 16 DIP gap, clamped to
                // 150–280 DIPs, and is right-aligned in the toolbar.
                int w = Math.Min(T.S(280), Math.Max(T.S(150), Width - Pad * 2 - filterBox.Width - T.S(16)));
                int h = T.S(32);
                return new Rectangle(Width - Pad - w, ToolbarTop + (ToolbarHeight - h) / 2, w, h);
            }
        }

        // ------------------------------------------------------------------ painting

        protected override void PaintContent(Graphics g)
        {
            // Search box.
            Rectangle box = SearchBox;
            // The half-pixel inset and one pixel less in size make the 1px stroke fall on whole
            // pixels instead of blurring across two.
            RectangleF boxF = new RectangleF(box.X + 0.5f, box.Y + 0.5f, box.Width - 1, box.Height - 1);
            Ui.Fill(g, Palette.Card, boxF, T.F(8));
            Ui.Stroke(g, search.Focused ? Palette.Indigo : Palette.Border, 1f, boxF, T.F(8));
            // Without an icon font no glyph is drawn; the text box position stays the same.
            if (T.Icons != null)
            {
                Size iconSize = Ui.Measure("\uE721", T.Icons);
                Ui.TextAt(g, "\uE721", T.Icons, Palette.Faint, box.Left + T.S(10), box.Top + (box.Height - iconSize.Height) / 2 + T.S(1));
            }

            // Column headers + their dividers.
            List<KeyValuePair<Col, Rectangle>> lay = Columns(Width);
            // The divider sits on the header's last pixel row, just above the first row.
            int hy = HeaderTop;
            using (Pen rule = new Pen(Palette.Border, 1f))
                g.DrawLine(rule, Pad, hy + HeaderHeight - 1, Width - Pad, hy + HeaderHeight - 1);

            for (int i = 0; i < lay.Count; i++)
            {
                Col c = lay[i].Key;
                Rectangle r = lay[i].Value;
                // The active sort column is in text colour with an arrow; a hovered sortable
                // header turns indigo; the rest are muted. hoverHeader indexes the same Columns
                // layout, so the two match.
                string label = c.Header.ToUpperInvariant();
                bool active = c.Sort.HasValue && c.Sort.Value == sort;
                if (active) label += desc ? " ▼" : " ▲";
                Color col = active ? Palette.Text : (i == hoverHeader && c.Sort.HasValue ? Palette.Indigo : Palette.Muted);
                Size sz = Ui.Measure(label, T.Label);
                // Right-aligned headers end at the column edge; Math.Max keeps a label wider than
                // its column from starting left of it.
                int tx = c.Right ? r.Right - sz.Width : r.Left;
                Ui.TextFit(g, label, T.Label, col, Math.Max(r.Left, tx), hy + (HeaderHeight - sz.Height) / 2, r.Width);
            }

            int rowTop = RowsTop;
            // The empty state returns early, so no rows and no "Showing" note are painted.
            if (PageCount == 0)
            {
                int w = Width - Pad * 2 - T.S(40);
                // Why nothing is shown: a first-run state is not a bad search result.
                RectangleF disc = new RectangleF(Pad + T.F(4), rowTop + T.F(26), T.F(22), T.F(22));
                // A first-run card gets the Info tone and an empty search result gets Neutral.
                Ui.StatusIcon(g, all.Count == 0 ? Tone.Info : Tone.Neutral, disc);
                int eh = Ui.WrappedHeight(EmptyMessage, T.Body, w);
                Ui.Wrapped(g, EmptyMessage, T.Body, Palette.Muted, new Rectangle(Pad + T.S(40), rowTop + T.S(28), w, eh));
                return;
            }

            int idx = 0;
            foreach (FleetRecord r in PageRows)
            {
                PaintRow(g, r, idx, rowTop, lay);
                rowTop += RowHeight;
                idx++;
            }

            if (Pages > 1)
            {
                // Example: page 1 with PageSize 25 and 60 rows reads "Showing 26–50 of 60".
                string note = "Showing " + (page * PageSize + 1) + "–" + (page * PageSize + PageCount) + " of " + view.Count;
                Ui.TextAt(g, note, T.Small, Palette.Muted, Pad, rowTop + T.S(18));
            }
        }

        private void PaintRow(Graphics g, FleetRecord r, int idx, int y, List<KeyValuePair<Col, Rectangle>> lay)
        {
            // Selection is matched by Key, so it follows a record through re-sorts and page
            // changes.
            bool selected = r.Key == selectedKey;
            // A selected or hovered row gets a rounded fill 8 DIPs wider than Pad on each side; a
            // row with a fill draws no rule.
            if (selected || idx == hoverRow)
            {
                Ui.Fill(g, selected ? Palette.IndigoSoft : Palette.Hover,
                    new RectangleF(Pad - T.F(8), y + T.F(2), Width - Pad * 2 + T.F(16), RowHeight - T.F(4)), T.F(8));
            }
            else if (idx > 0)
            {
                // The hairline goes above every row except the first, which already sits under the
                // header divider.
                using (Pen rule = new Pen(Palette.Track, 1f))
                    g.DrawLine(rule, Pad, y, Width - Pad, y);
            }

            Verdict v = Health.Judge(r, settings);
            Size lh = Ui.Measure("Ag", T.BodyBold);
            // Height of a bold line plus a small line plus 1; top centres that pair in the row and
            // single centres one bold line.
            int two = lh.Height + Ui.Measure("Ag", T.Small).Height + T.S(1);
            int top = y + (RowHeight - two) / 2;
            int single = y + (RowHeight - lh.Height) / 2;

            foreach (KeyValuePair<Col, Rectangle> cell in lay)
            {
                Col c = cell.Key;
                Rectangle area = cell.Value;

                if (c.Link)
                {
                    // Underlined only while the pointer is over the link area of this row; the
                    // temporary font is disposed by the using, and a null is allowed there.
                    bool hot = idx == hoverRow && hoverLink;
                    const string caption = "Find battery ›";
                    Size sz = Ui.Measure(caption, T.Button);
                    using (Font f = hot ? new Font(T.Button, FontStyle.Underline) : null)
                        Ui.TextFit(g, caption, f ?? T.Button, Palette.Indigo, area.Right - Math.Min(area.Width, sz.Width), y + (RowHeight - sz.Height) / 2, area.Width);
                    continue;
                }

                // Safe because the only column without Sort is the Link column, which has already
                // continued.
                switch (c.Sort.Value)
                {
                    case SortBy.Status:
                        Ui.Chip(g, T, Health.VerdictText(v), Health.ToneOf(v), area.Left, y + (RowHeight - Ui.ChipHeight(T)) / 2);
                        break;

                    case SortBy.Label:
                        if (!string.IsNullOrEmpty(r.AssetTag))
                        {
                            Ui.TextFit(g, r.AssetTag, T.BodyBold, Palette.Text, area.Left, top, area.Width);
                            // A BatteryIndex above 1 adds " · #n", so two batteries from one
                            // report can be told apart.
                            Ui.TextFit(g, r.ReportId + (r.BatteryIndex > 1 ? " · #" + r.BatteryIndex : ""), T.Small, Palette.Faint,
                                area.Left, top + lh.Height + T.S(1), area.Width);
                        }
                        else
                        {
                            Ui.TextFit(g, r.ReportId, T.Body, Palette.Text, area.Left, top, area.Width);
                            Ui.TextFit(g, "no asset tag" + (r.BatteryIndex > 1 ? " · #" + r.BatteryIndex : ""), T.Small, Palette.Faint,
                                area.Left, top + lh.Height + T.S(1), area.Width);
                        }
                        break;

                    case SortBy.Laptop:
                        // Without a product code the name is centred as a single line instead of
                        // sitting at the top of a pair.
                        Ui.TextFit(g, r.Laptop, T.BodyBold, Palette.Text, area.Left, string.IsNullOrEmpty(r.ProductCode) ? single : top, area.Width);
                        if (!string.IsNullOrEmpty(r.ProductCode))
                            Ui.TextFit(g, r.ProductCode, T.Small, Palette.Faint, area.Left, top + lh.Height + T.S(1), area.Width);
                        break;

                    case SortBy.Part:
                        Ui.TextFit(g, r.PartName ?? "—", T.Body, Palette.Text, area.Left, string.IsNullOrEmpty(r.Manufacturer) ? single : top, area.Width);
                        if (!string.IsNullOrEmpty(r.Manufacturer))
                            Ui.TextFit(g, r.Manufacturer, T.Small, Palette.Faint, area.Left, top + lh.Height + T.S(1), area.Width);
                        break;

                    case SortBy.Chemistry:
                        Ui.TextFit(g, r.Chemistry ?? "—", T.Body, Palette.Muted, area.Left, single, area.Width);
                        break;

                    case SortBy.Design:
                        RightText(g, Health.Wh(r.DesignMWh), T.Body, Palette.Muted, area, single);
                        break;

                    case SortBy.Full:
                        RightText(g, Health.Wh(r.FullMWh), T.Body, Palette.Text, area, single);
                        break;

                    case SortBy.Wear:
                    {
                        if (r.Wear == null)
                        {
                            RightText(g, "—", T.BodyBold, Palette.Faint, area, single);
                            break;
                        }
                        // Example with WearThreshold 40: 39.95 and up is worn, and 30 up to there
                        // is close. With a threshold of 12, close starts at max(5, 2) = 5. The
                        // 0.05 margin lets a value that shows as the threshold count as worn.
                        bool worn = r.Wear.Value >= settings.WearThreshold - 0.05;
                        bool close = !worn && r.Wear.Value >= Math.Max(5, settings.WearThreshold - 10);
                        Tone wt = worn ? Tone.Bad : (close ? Tone.Warn : Tone.Good);
                        string pct = Health.Pct(r.Wear.Value);
                        int pw = Ui.Measure("100%", T.BodyBold).Width;
                        RightText(g, pct, T.BodyBold, worn || close ? Palette.Ink(wt) : Palette.Text, area, single);
                        // The bar takes the space left of a slot as wide as "100%", but keeps at
                        // least 20 DIPs.
                        float barW = Math.Max(T.F(20), area.Width - pw - T.F(12));
                        RectangleF bar = new RectangleF(area.Right - pw - T.F(8) - barW, y + RowHeight / 2f - T.F(3), barW, T.F(6));
                        // The fill fraction is wear divided by 60; for example, 30% wear gives
                        // 0.5.
                        Ui.Bar(g, bar, r.Wear.Value / 60.0, Palette.Of(wt), Palette.Track);
                        break;
                    }

                    case SortBy.Cycles:
                    {
                        // Only counts strictly above the threshold are highlighted; a count equal
                        // to it is not.
                        bool high = r.Cycles != null && r.Cycles.Value > settings.CycleThreshold;
                        // Invariant "N0" groups thousands with commas, for example 1,234, whatever
                        // the user's locale.
                        RightText(g, r.Cycles != null ? r.Cycles.Value.ToString("N0", System.Globalization.CultureInfo.InvariantCulture) : "—", high ? T.BodyBold : T.Body,
                            high ? Palette.Ink(Tone.Bad) : (r.Cycles != null ? Palette.Text : Palette.Faint), area, single);
                        break;
                    }

                    case SortBy.Tested:
                        // DateTime.MinValue shows a dash; other times are converted to local time
                        // and use English month names from the invariant culture.
                        RightText(g, r.TestedUtc == DateTime.MinValue ? "—" : r.TestedUtc.ToLocalTime().ToString("d MMM yyyy", System.Globalization.CultureInfo.InvariantCulture),
                            T.Small, Palette.Muted, area, single + T.S(1));
                        break;
                }
            }
        }

        /// <summary>
        /// Right-aligns the text, but never starts it left of the cell, so text that is too wide is
        /// clipped on the right.
        /// </summary>
        private static void RightText(Graphics g, string text, Font f, Color c, Rectangle cr, int y)
        {
            Size sz = Ui.Measure(text, f);
            Ui.TextFit(g, text, f, c, Math.Max(cr.Left, cr.Right - sz.Width), y, cr.Width);
        }

        // ------------------------------------------------------------------ interaction

        private int hoverRow = -1, hoverHeader = -1;
        private bool hoverLink;
        /// <summary>
        /// Null until something is picked; it can name a record that is not on the current page.
        /// </summary>
        private string selectedKey;
        /// <summary>
        /// Set just before the context menu opens and read by its item handlers.
        /// </summary>
        private FleetRecord menuRow;

        private int RowAt(Point p)
        {
            // The 8 DIP horizontal slack matches the highlight fill, which reaches past Pad by 8.
            if (p.Y < RowsTop || p.X < Pad - T.S(8) || p.X > Width - Pad + T.S(8)) return -1;
            // Example: a point 100 DIPs below RowsTop with RowHeight 48 gives row 2; anything past
            // PageCount gives -1.
            int i = (p.Y - RowsTop) / RowHeight;
            return i >= 0 && i < PageCount ? i : -1;
        }

        private int HeaderAt(Point p)
        {
            if (p.Y < HeaderTop || p.Y >= HeaderTop + HeaderHeight) return -1;
            List<KeyValuePair<Col, Rectangle>> lay = Columns(Width);
            for (int i = 0; i < lay.Count; i++)
                if (p.X >= lay[i].Value.Left - T.S(5) && p.X < lay[i].Value.Right + T.S(5)) return i;
            return -1;
        }

        private bool LinkAt(Point p)
        {
            // A narrow card can hide the link column, and then nothing counts as the link.
            KeyValuePair<Col, Rectangle> z = Columns(Width).FirstOrDefault(x => x.Key.Link);
            if (z.Key == null) return false;
            int w = Ui.Measure("Find battery ›", T.Button).Width;
            // Checks only X against the right-aligned caption plus 4 DIPs; callers pair it with a
            // row hit.
            return p.X >= z.Value.Right - w - T.S(4) && p.X <= z.Value.Right + T.S(4);
        }

        private FleetRecord RowRecord(int i)
        {
            // An index past the page yields null through FirstOrDefault.
            return i < 0 ? null : PageRows.Skip(i).FirstOrDefault();
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            int row = RowAt(e.Location), head = HeaderAt(e.Location);
            bool link = row >= 0 && LinkAt(e.Location);
            // Repaints and sets the cursor only when the hover state actually changes, not on
            // every pixel of movement.
            if (row != hoverRow || head != hoverHeader || link != hoverLink)
            {
                hoverRow = row;
                hoverHeader = head;
                hoverLink = link;
                List<KeyValuePair<Col, Rectangle>> lay = Columns(Width);
                bool sortable = head >= 0 && head < lay.Count && lay[head].Key.Sort.HasValue;
                Cursor = link || sortable ? Cursors.Hand : Cursors.Default;
                Invalidate();
            }
        }

        protected override void OnMouseLeave(EventArgs e)
        {
            base.OnMouseLeave(e);
            // hoverLink is set only together with a row, so checking the row and header covers it.
            if (hoverRow != -1 || hoverHeader != -1)
            {
                hoverRow = -1; hoverHeader = -1; hoverLink = false;
                Cursor = Cursors.Default;
                Invalidate();
            }
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            // A left click outside the search area takes focus for keyboard navigation; any click
            // in the drawn frame, including on the glyph, focuses the text box.
            if (e.Button == MouseButtons.Left && !search.Bounds.Contains(e.Location) && !SearchBox.Contains(e.Location))
                Focus();
            else if (SearchBox.Contains(e.Location)) search.Focus();

            int h = HeaderAt(e.Location);
            if (e.Button == MouseButtons.Left && h >= 0)
            {
                Col c = Columns(Width)[h].Key;
                if (c.Sort.HasValue)
                {
                    // Clicking the active column flips direction; a new column starts descending
                    // for Status, Wear, Cycles and Tested, and ascending for the text and capacity
                    // columns.
                    if (sort == c.Sort.Value) desc = !desc;
                    else { sort = c.Sort.Value; desc = sort == SortBy.Status || sort == SortBy.Wear || sort == SortBy.Cycles || sort == SortBy.Tested; }
                    page = 0;
                    Rebuild(true);
                }
                // Any header click ends here, sortable or not, so it never changes the selection.
                return;
            }

            int row = RowAt(e.Location);
            FleetRecord r = RowRecord(row);
            if (r == null) return;
            // Both buttons select the row first, so a right-click also moves the highlight to the
            // row its menu acts on.
            selectedKey = r.Key;
            Invalidate();

            // The link fires on mouse down, not on release.
            if (e.Button == MouseButtons.Left && LinkAt(e.Location))
            {
                if (OpenBattery != null) OpenBattery(r);
            }
            else if (e.Button == MouseButtons.Right)
            {
                menuRow = r;
                menu.Font = T.Body;
                menu.Show(this, e.Location);
            }
        }

        protected override void OnMouseDoubleClick(MouseEventArgs e)
        {
            base.OnMouseDoubleClick(e);
            FleetRecord r = RowRecord(RowAt(e.Location));
            // The link already fires on each mouse down, so a double-click there is excluded to
            // avoid opening it again.
            if (r != null && e.Button == MouseButtons.Left && !LinkAt(e.Location) && OpenBattery != null)
                OpenBattery(r);
        }

        protected override bool IsInputKey(Keys keyData)
        {
            switch (keyData)
            {
                // These keys would otherwise be handled as dialog navigation or the menu key and
                // never reach OnKeyDown.
                case Keys.Up: case Keys.Down:
                case Keys.Apps:
                    return true;
            }
            return base.IsInputKey(keyData);
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            base.OnKeyDown(e);
            // Navigation is limited to the rows of the current page.
            List<FleetRecord> vis = PageRows.ToList();
            if (vis.Count == 0) return;
            // With no selection, or one on another page, i is -1, so Down picks index min(n-1, 0)
            // = 0 and Up picks max(0, -2) = 0: both start at the first row.
            int i = vis.FindIndex(r => r.Key == selectedKey);
            if (e.KeyCode == Keys.Down)
            {
                selectedKey = vis[Math.Min(vis.Count - 1, i + 1)].Key;
                Invalidate();
                e.Handled = true;
            }
            else if (e.KeyCode == Keys.Up)
            {
                selectedKey = vis[Math.Max(0, i - 1)].Key;
                Invalidate();
                e.Handled = true;
            }
            else if (i >= 0 && e.KeyCode == Keys.Delete && Remove != null)
            {
                // Only the host decides; the list is unchanged until SetData is called again.
                Remove(new List<FleetRecord> { vis[i] });
                e.Handled = true;
            }
            else if (i >= 0 && e.KeyCode == Keys.Return && OpenBattery != null)
            {
                OpenBattery(vis[i]);
                e.Handled = true;
            }
            else if (i >= 0 && (e.KeyCode == Keys.Apps || (e.KeyCode == Keys.F10 && e.Shift)))
            {
                menuRow = vis[i];
                menu.Font = T.Body;
                menu.Show(this, new Point(Pad + T.S(40), RowsTop + i * RowHeight + RowHeight / 2));
                e.Handled = true;
            }
            else if (i >= 0 && e.Control && e.KeyCode == Keys.C)
            {
                CopyText(RowText(vis[i]));
                e.Handled = true;
            }
        }

        protected override void OnGotFocus(EventArgs e)
        {
            base.OnGotFocus(e);
            // Focus without a selection selects the first row, so arrows, Enter and Delete have a
            // target right away.
            if (selectedKey == null && PageCount > 0)
            {
                selectedKey = PageRows.First().Key;
                Invalidate();
            }
        }

        // ------------------------------------------------------------------ clipboard / native bits

        private string RowText(FleetRecord r)
        {
            // Ten tab-separated cells, so the row pastes into a spreadsheet as one row. Missing
            // values become empty cells, and cycles have no thousands separator here.
            return string.Join("\t", new[]
            {
                Health.VerdictText(Health.Judge(r, settings)), r.AssetTag ?? "", r.ReportId, r.Laptop,
                r.PartName ?? "", r.Manufacturer ?? "", Health.Wh(r.DesignMWh), Health.Wh(r.FullMWh),
                r.Wear != null ? Health.Pct(r.Wear.Value) : "",
                r.Cycles != null ? r.Cycles.Value.ToString(System.Globalization.CultureInfo.InvariantCulture) : ""
            });
        }

        private static void CopyText(string s)
        {
            // Nothing is copied for empty text. A clipboard that cannot be opened raises
            // ExternalException, which is caught, so the copy then does nothing.
            if (string.IsNullOrEmpty(s)) return;
            try { Clipboard.SetText(s); }
            catch (ExternalException) { }
        }

        /// <summary>An in-box prompt that disappears as soon as the user types.</summary>
        public static void SetCue(TextBox box, string cue)
        {
            // A wParam of 1 keeps the prompt visible even while the box has focus; a missing entry
            // point is ignored and the box shows no prompt.
            try { SendMessage(box.Handle, EM_SETCUEBANNER, (IntPtr)1, cue); }
            catch (EntryPointNotFoundException) { }
        }

        protected override void Dispose(bool disposing)
        {
            // The menu and the timer are not in Controls, so the base class does not dispose them;
            // they are disposed here.
            if (disposing) { menu.Dispose(); searchTimer.Dispose(); }
            base.Dispose(disposing);
        }
    }
}
