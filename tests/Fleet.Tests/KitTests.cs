using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using LanmeLio.Fleet;
using LanmeLio.Kit;
using Xunit;

namespace Fleet.Tests
{
    // The window, the summary, the table and the settings card on the demo fleet, driven the way
    // a user drives them: clicks and keys go through the controls' own protected handlers.
    public class KitTests
    {
        static readonly Theme T = new Theme();

        static object Call(object target, string method, params object[] args)
        {
            return target.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public)
                .Invoke(target, args);
        }

        static void Click(Control c, int x, int y)
        {
            Call(c, "OnMouseDown", new MouseEventArgs(MouseButtons.Left, 1, x, y, 0));
            Call(c, "OnMouseUp", new MouseEventArgs(MouseButtons.Left, 1, x, y, 0));
        }

        static FleetDb Demo()
        {
            FleetDb db = new FleetDb(true);
            foreach (LaptopReport r in DemoFleet.Reports()) db.Add(r, null);
            return db;
        }

        static FleetTableCard Table(FleetDb db, Action heightChanged)
        {
            FleetTableCard table = new FleetTableCard(T);
            table.HeightChanged = heightChanged;
            table.SetData(db.Records, db.Settings);
            table.Size = new Size(T.S(1200), table.MeasureHeight(T.S(1200)));
            return table;
        }

        static void Search(FleetTableCard table, string text)
        {
            table.Controls.OfType<TextBox>().Single().Text = text;
            // The debounce timer's tick, as 250 ms after the last keystroke.
            Timer timer = (Timer)typeof(FleetTableCard).GetField("searchTimer", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(table);
            Call(timer, "OnTick", EventArgs.Empty);
        }

        static void ClickHeader(FleetTableCard table, int x)
        {
            int top = (int)typeof(FleetTableCard).GetProperty("HeaderTop", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(table);
            Click(table, x, top + T.S(10));
        }

        [Fact]
        public void TheTableFiltersSearchesSortsAndPages()
        {
            FleetDb db = Demo();
            int heights = 0;
            FleetTableCard table = Table(db, () => heights++);
            Func<FleetRecord, bool> replace = r => Health.Judge(r, db.Settings) == Verdict.Replace;
            Assert.Equal(db.Records.Count, table.View.Count);
            Assert.False(table.Filtered);

            // The middle segment, "Needs replacement", is the widest of the three.
            Segmented filter = table.Controls.OfType<Segmented>().Single();
            Click(filter, filter.Width / 2, filter.Height / 2);
            Assert.Equal(FleetFilter.Replace, table.Filter);
            Assert.Equal(db.Records.Count(replace), table.View.Count);
            Assert.True(table.View.All(replace));
            Assert.True(table.Filtered);
            Assert.Equal(1, heights);

            // Every word must match, in any order, within the filter.
            Search(table, "t480 LENOVO");
            Assert.Equal(db.Records.Where(replace).Where(r => r.Model == "ThinkPad T480").Select(r => r.Key), table.View.Select(r => r.Key));
            Assert.Single(table.View);
            Assert.Equal(2, heights);

            // Setting the filter from code neither raises the event nor asks the host to re-measure.
            table.Filter = FleetFilter.All;
            Assert.Equal(2, heights);
            Search(table, "  ");
            Assert.False(table.Filtered);

            // The Laptop header sorts ascending, a second click descending.
            int laptopX = T.S(20 + 96 + 10 + 128 + 10) + T.S(5);
            ClickHeader(table, laptopX);
            List<string> names = table.View.Select(r => r.Laptop).ToList();
            Assert.Equal(names.OrderBy(n => n, StringComparer.OrdinalIgnoreCase), names);
            ClickHeader(table, laptopX);
            names = table.View.Select(r => r.Laptop).ToList();
            Assert.Equal(names.OrderByDescending(n => n, StringComparer.OrdinalIgnoreCase), names);
            Assert.NotEqual(names.First(), names.Last());

            // 27 batteries make two pages; the first row of the second is the 26th of the view.
            Assert.True(db.Records.Count > 25);
            FlatButton prev = table.Controls.OfType<FlatButton>().Single(b => b.Text == "Previous");
            FlatButton next = table.Controls.OfType<FlatButton>().Single(b => b.Text == "Next");
            Assert.False(prev.Enabled);
            Call(next, "OnClick", EventArgs.Empty);
            Assert.True(prev.Enabled);
            Assert.False(next.Enabled);
            // The blank search, both header clicks and the page change asked too.
            Assert.Equal(6, heights);
            List<FleetRecord> removed = null;
            table.Remove = rows => removed = rows;
            Call(table, "OnGotFocus", EventArgs.Empty);
            Call(table, "OnKeyDown", new KeyEventArgs(Keys.Delete));
            Assert.Same(table.View[25], removed.Single());
        }

        // Started as Program.Main starts it with --demo --capture DIR.
        [Fact]
        public void TheDemoWindowStartsCapturesItselfAndCloses()
        {
            string old = KitProgram.CaptureDir, dir = Path.Combine(Path.GetTempPath(), "fleet-capture-" + Guid.NewGuid().ToString("N"));
            KitProgram.CaptureDir = dir;
            try
            {
                MainWindow window = new MainWindow(true);
                Application.Run(window);
                Assert.True(new FileInfo(Directory.GetFiles(dir, "*.png").Single()).Length > 0);
                Assert.Equal("Demo fleet · 27 batteries · 4 need replacement", window.Header.Subtitle);
            }
            finally
            {
                KitProgram.CaptureDir = old;
                if (Directory.Exists(dir)) Directory.Delete(dir, true);
            }
        }

        [Fact]
        public void TheSummaryGroupsTheDemoFleetByModelAndPart()
        {
            FleetDb db = Demo();
            List<ModelGroup> groups = ModelGroup.Build(db.Records, db.Settings);
            // Most replacements first, then most to watch, then the larger group, then the name.
            Assert.Equal(new[]
            {
                "Dell Inc. Latitude 5420 DELL 7FHHV1A 1/1", "LENOVO ThinkPad E14 Gen 2 L19M3PD1 1/1",
                "LENOVO ThinkPad X1 Carbon Gen 9 5B10W13975 1/0", "LENOVO ThinkPad T480 01AV421 1/0",
                "HP EliteBook 840 G8 Notebook PC BN03XL 0/1", "LENOVO ThinkPad T14 Gen 2 5B10W13930 0/1",
                "LENOVO ThinkPad T480 SB10K97580 0/1", "Microsoft Corporation Surface Laptop 4 DYNM03 0/0"
            }, groups.Select(g => g.Laptop + " " + g.PartName + " " + g.Replace + "/" + g.Watch));
            // Maker, model and part only: no report ID or asset tag leaves the program.
            Assert.Equal("https://lanmelio.com/battery?maker=Dell%20Inc.&model=Latitude%205420&mtm=0A1F&pn=7FHHV1A&wh=54", groups[0].BatteryLink());
        }

        [Fact]
        public void SteppersAndTheFormatSwitchReportUserClicksOnly()
        {
            SettingsCard card = new SettingsCard(T);
            List<string> calls = new List<string>();
            card.ThresholdsChanged = (w, c) => calls.Add(w + "/" + c);
            card.FormatChanged = f => calls.Add(f.ToString());
            card.Size = new Size(T.S(600), card.MeasureHeight(T.S(600)));
            FleetSettings s = new FleetSettings { WearThreshold = 40, CycleThreshold = 1000, Format = DbFormat.Csv };

            // Set runs on every render; it must not write the settings back.
            card.Set(s, false, 5);
            Assert.Empty(calls);

            Stepper wear = card.Controls.OfType<Stepper>().First(), cycles = card.Controls.OfType<Stepper>().Last();
            Segmented format = card.Controls.OfType<Segmented>().Single();
            Click(wear, wear.Width - 2, wear.Height / 2);
            Click(cycles, 2, cycles.Height / 2);
            Click(format, T.S(6), format.Height / 2);
            // A click on the segment already chosen changes nothing.
            Click(format, T.S(6), format.Height / 2);
            Assert.Equal(new[] { "41/1000", "41/950", "Json" }, calls);

            // At the top of the range the plus button does nothing.
            s.WearThreshold = 60;
            card.Set(s, false, 5);
            Click(wear, wear.Width - 2, wear.Height / 2);
            Assert.Equal(3, calls.Count);
            Assert.Equal(60, wear.Value);
        }
    }
}
