/*
 * Shows a fleet of laptop battery reports and this PC's own battery in one window. On show, Open
 * either fills an in-session FleetDb from DemoFleet or loads the saved database and then reads
 * this PC's battery through Collector. Render turns db.Records and db.Settings into stat cards, a
 * table, a per-model summary, a wear chart and the other cards, and rebuilds the page order every
 * time. ContentReady fires only once both flags are true: rendered is set by Render and pcReady by
 * the PC read. User actions (save report, import, remove, clear, settings, export) change db,
 * persist it through SaveDb, and report through the result notice followed by a rerender.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;

using LanmeLio.Kit;

namespace LanmeLio.Fleet {
    // Battery Fleet Manager: collects a laptop's battery locally, saves a report
    // file to carry to a USB stick or network share, and imports reports into a
    // local fleet database that shows batteries needing replacement with buy links.
    internal sealed class MainWindow : AppWindow {
        /// <summary>
        /// The mode requested at construction; it is applied only in OnShown, so the window is
        /// visible before any loading starts.
        /// </summary>
        private readonly bool startDemo;
        /// <summary>
        /// Current mode; only Open changes it, either from OnShown, F5, retry or ToggleDemo.
        /// </summary>
        private bool demo;
        /// <summary>
        /// Null until the first Open finishes loading, which is why the import, export, settings
        /// and clear handlers return early when it is null.
        /// </summary>
        private FleetDb db;
        /// <summary>
        /// The battery the laptop card shows: the DemoFleet sample in demo mode, otherwise realPc.
        /// </summary>
        private ThisPc pc;
        private ThisPc realPc;        // this PC's battery, even while the demo is shown
        /// <summary>
        /// True once pc is settled for the current mode; together with rendered it gates Ready.
        /// </summary>
        private bool pcReady;

        // Header.
        private readonly FlatButton saveButton;
        private readonly FlatButton importButton;
        private readonly FlatButton exportButton;
        private readonly FlatButton demoButton;

        // Cards, in page order.
        private readonly NoticeCard demoNotice;
        private readonly NoticeCard result;
        private readonly StatCard statTotal;
        private readonly StatCard statReplace;
        private readonly StatCard statWear;
        private readonly StatCard statWatch;
        private readonly FleetTableCard table;
        private readonly ItemsCard summary;
        private readonly ChartCard chart;
        private readonly ThisLaptopCard laptop;
        private readonly SettingsCard settingsCard;
        private readonly CtaCard cta;
        private readonly ToolsCard tools;
        private readonly ContextMenuStrip importMenu;
        private readonly ContextMenuStrip exportMenu;

        /// <summary>
        /// Cleared at the start of Open and set at the end of Render, so Ready cannot signal
        /// content before the first render of the current mode.
        /// </summary>
        private bool rendered;

        public MainWindow(bool demo)
            : base(MarkGlyph.Fleet) {
            this.startDemo = demo;
            InitialSize = new Size(1280, 860);
            MinimumWindowSize = new Size(860, 600);
            PrivacyText = "Battery Fleet Manager works with files only and never uses the network. A battery report holds the laptop maker and model, the battery part, capacities, wear, cycle count, chemistry and the test date, with a random report ID and an optional asset tag you type. It never contains serial numbers, user or computer names. The fleet database stays in your local app data folder. Links open lanmelio.com in your browser with the model and battery part only.";

            // saveButton is enabled or disabled later by UpdateLaptop from pc.HasBattery.
            saveButton = AddHeaderButton("Save report", Glyphs.Save, ButtonKind.Primary, "Save this laptop's battery report file (Ctrl+S)", SaveReportFile);
            importButton = AddHeaderButton("Import", Glyphs.Open, ButtonKind.Secondary, "Import report files or a whole folder (Ctrl+O)", ShowImportMenu);
            exportButton = AddHeaderButton("Export", Glyphs.Share, ButtonKind.Secondary, "Export to CSV for Excel or a printable report (Ctrl+E)", ShowExportMenu);
            demoButton = AddHeaderButton("Demo", Glyphs.Play, ButtonKind.Secondary, "Switch between the demo fleet and your database", ToggleDemo);
            AddStandardButtons("/apps/battery-fleet-manager");

            demoNotice = new NoticeCard(T);
            result = new NoticeCard(T);

            statTotal = new StatCard(T, "Batteries");
            statReplace = new StatCard(T, "Need replacement");
            statWear = new StatCard(T, "Average wear");
            statWatch = new StatCard(T, "Close to the limit");

            table = new FleetTableCard(T);
            // The table reports height changes so the page can lay out the cards again.
            table.HeightChanged = Relayout;
            table.OpenBattery = r => Links.Open(this, FleetLinks.Battery(r));
            table.OpenLaptop = r => Links.Open(this, FleetLinks.Laptop(r));
            // Receives the records picked in the table; RemoveRows asks for confirmation before
            // changing the database.
            table.Remove = RemoveRows;

            summary = new ItemsCard(T, "Replacement summary by model and part");
            summary.Span = 8;
            chart = new ChartCard(T, "Wear across the fleet");
            chart.Span = 4;
            chart.Kind = ChartKind.Bars;
            chart.YFormat = "0";

            laptop = new ThisLaptopCard(T);
            laptop.SaveFile = SaveReportFile;
            laptop.SaveUsb = SaveReportUsb;
            laptop.AddToDb = AddThisLaptop;
            // Only switches when not already in demo mode, so this button never takes the user
            // back to the database.
            laptop.ShowDemo = delegate { if (!this.demo) ToggleDemo(); };
            laptop.Import = ImportFiles;

            settingsCard = new SettingsCard(T);
            settingsCard.ThresholdsChanged = ThresholdsChanged;
            settingsCard.FormatChanged = FormatChanged;
            settingsCard.OpenFolder = OpenDataFolder;
            settingsCard.ClearDb = ClearDatabase;

            cta = new CtaCard(T);
            tools = new ToolsCard(T, this);

            importMenu = new ContextMenuStrip();
            importMenu.Items.Add("Report files (.json, .csv)…", null, delegate { ImportFiles(); });
            importMenu.Items.Add("A whole folder (USB stick, network share)…", null, delegate { ImportFolder(); });
            exportMenu = new ContextMenuStrip();
            // A single item is added so the menu has content; BuildExportMenu clears and refills
            // the items on every Opening, so counts and enabled states match the database at that
            // moment.
            exportMenu.Items.Add("…");
            exportMenu.Opening += delegate { BuildExportMenu(); };

            // Importing by drag and drop works anywhere on the window.
            AllowDrop = true;
            // Only file drops are accepted; anything else shows the no-drop cursor.
            DragEnter += delegate(object s, DragEventArgs e) {
                e.Effect = e.Data.GetDataPresent(DataFormats.FileDrop) ? DragDropEffects.Copy : DragDropEffects.None;
            };
            DragDrop += delegate(object s, DragEventArgs e) {
                string[] files = e.Data.GetData(DataFormats.FileDrop) as string[];
                // Dropped paths can be files or folders, the same input ImportFolder passes.
                // BeginInvoke lets the DragDrop handler return before the import starts.
                if (files != null && files.Length > 0) BeginInvoke(new MethodInvoker(delegate { Import(files); }));
            };
        }

        protected override void OnShown(EventArgs e) {
            base.OnShown(e);
            // Loading starts here rather than in the constructor, so the window and its busy
            // display are on screen first.
            Open(startDemo);
        }

        /// <summary>
        /// Ctrl+S, Ctrl+O and Ctrl+E mirror the header buttons; F5 reopens the current mode, which
        /// reloads the database from disk outside demo mode.
        /// </summary>
        protected override bool ProcessCmdKey(ref Message msg, Keys keyData) {
            switch (keyData) {
                case Keys.Control | Keys.S: SaveReportFile(); return true;
                case Keys.Control | Keys.O: ImportFiles(); return true;
                case Keys.Control | Keys.E: ShowExportMenu(); return true;
                case Keys.F5: Open(demo); return true;
                default: return base.ProcessCmdKey(ref msg, keyData);
            }
        }

        // ----- open / reload -----

        private void Open(bool asDemo) {
            // Sets the mode, relabels the demo button to name the other mode, and resets the
            // result notice and the rendered flag before any data is shown.
            demo = asDemo;
            Header.Relabel(demoButton, demo ? "My database" : "Demo");
            SetSubtitle(demo ? "Demo fleet · 25 sample laptops" : "Opening the battery database…");
            // Passing no text clears the result notice, so a message from the previous mode does
            // not carry over.
            result.Set(Tone.Info, null, null, null);
            rendered = false;

            if (demo) {
                // A new demo database is built on every switch into demo mode, so changes made
                // there last only until the next switch.
                FleetDb d = new FleetDb(true);
                foreach (LaptopReport r in DemoFleet.Reports()) d.Add(r, null);
                db = d;
                // The sample laptop is ready at once, so Ready right after Render signals content
                // without waiting for a battery read.
                pc = DemoFleet.ThisLaptop();
                pcReady = true;
                Render(true);
                Ready();
            } else {
                ShowBusy("Opening the battery database", "Reading the fleet database and this PC's battery…");
                this.RunAsync<FleetDb>(
                    delegate {
                        // Reading happens inside the work delegate; db is only assigned in the
                        // success delegate, so the old database (or null) stays in place until
                        // loading succeeds.
                        FleetDb d = new FleetDb(false);
                        d.Load();
                        return d;
                    },
                    delegate(FleetDb d) {
                        db = d;
                        // realPc survives mode switches, so after the first read it is reused and
                        // CollectPc runs only while no read has finished yet.
                        pcReady = realPc != null;
                        pc = realPc;
                        Render(true);
                        // With no reading yet, Ready is left to PcCollected, which runs after the
                        // battery is collected.
                        if (realPc == null) CollectPc(); else Ready();
                    },
                    delegate(Exception ex) {
                        KitProgram.LogError(ex);
                        // On failure db is left as it was and the message offers a retry that
                        // reopens the database mode.
                        ShowMessage(Tone.Bad, "Could not open the battery database", ex.Message)
                            .AddAction("Try again", ButtonKind.Primary, Glyphs.Refresh, delegate { Open(false); });
                    });
            }
        }

        private void CollectPc() {
            // A failed read is turned into a ThisPc whose Problem holds the error text, so the
            // rest of the flow runs the same way and SaveReportFile can show that text.
            this.RunAsync<ThisPc>(delegate { return Collector.Collect(); }, delegate(ThisPc p) { PcCollected(p); }, delegate(Exception ex) {
                KitProgram.LogError(ex);
                PcCollected(new ThisPc { Problem = "The battery could not be read: " + ex.Message });
            }, true);
        }

        private void PcCollected(ThisPc p) {
            // Stored even in demo mode so that switching back to the database reuses it; in demo
            // mode the shown sample laptop is left untouched.
            realPc = p;
            if (demo) return;
            pc = p;
            pcReady = true;
            UpdateLaptop();
            // The laptop card's content changed size, so the cards are laid out again.
            Relayout();
            Ready();
        }

        private void Ready() {
            if (pcReady && rendered) ContentReady();
        }

        // ----- rendering -----

        private void Render(bool scrollTop) {
            // Every figure is recomputed from the current records and settings, so any change to
            // thresholds or records only needs another Render.
            FleetSettings s = db.Settings;
            IList<FleetRecord> rows = db.Records;
            int total = rows.Count;
            // Each record is judged twice, once for replace and once for watch, with the current
            // thresholds.
            int replace = rows.Count(r => Health.Judge(r, s) == Verdict.Replace);
            int watch = rows.Count(r => Health.Judge(r, s) == Verdict.Watch);
            // Laptops are counted by distinct ReportId, so a report holding several batteries
            // counts once: three records where two share a ReportId give two laptops.
            int laptops = rows.Select(r => r.ReportId).Distinct().Count();
            List<ModelGroup> groups = ModelGroup.Build(rows, s);
            // Records without a wear value are left out of the average, the extremes and the
            // chart.
            List<double> wears = rows.Where(r => r.Wear.HasValue).Select(r => r.Wear.Value).ToList();

            if (demo) {
                demoNotice.Set(Tone.Info, "Demo data — 25 sample laptops of a repair shop. Nothing is saved; import and export work on the sample fleet.",
                    "Use my database", delegate { ToggleDemo(); });
                SetSubtitle("Demo fleet · " + Fmt.Plural(total, "battery", "batteries") + " · " + replace + " need replacement");
            } else {
                demoNotice.Set(Tone.Info, null, null, null);
                SetSubtitle(total == 0 ? "No reports imported yet"
                    : Fmt.Plural(total, "battery", "batteries") + " · " + Fmt.Plural(laptops, "laptop", "laptops") + " · " + replace + " need replacement");
                // The load problem is shown only when no other result is on screen, so it does not
                // overwrite an import or save message.
                if (db.LoadProblem != null && !result.HasContent) result.Set(Tone.Warn, db.LoadProblem, null, null);
            }

            statTotal.Set(total.ToString("N0", CultureInfo.InvariantCulture), null,
                total == 0 ? "Import report files to start" : Fmt.Plural(laptops, "laptop", "laptops") + " · " + Fmt.Plural(groups.Count, "model", "models"), Tone.Neutral);
            statReplace.Set(replace.ToString("N0", CultureInfo.InvariantCulture), total > 0 ? "of " + total : null,
                "Wear " + s.WearThreshold + "% or more, or over " + s.CycleThreshold.ToString("N0", CultureInfo.InvariantCulture) + " cycles",
                replace > 0 ? Tone.Warn : total > 0 ? Tone.Good : Tone.Neutral);
            // The cast makes the division floating point: 3 of 12 gives 0.25. With no records the
            // fraction is null, which also avoids dividing by zero.
            statReplace.Fraction = total > 0 ? (double?)replace / total : null;
            statReplace.ChipText = total > 0 ? Health.Pct(100.0 * replace / total) : null;

            if (wears.Count > 0) {
                double avg = wears.Average();
                statWear.Set(Health.Pct(avg), null, "Highest " + Health.Pct(wears.Max()) + " · lowest " + Health.Pct(wears.Min()),
                    avg >= s.WearThreshold ? Tone.Warn : avg >= s.WearThreshold - 10 ? Tone.Info : Tone.Good);
                // 60% average wear fills the bar: 30% gives 0.5, and 75% is capped at 1.0.
                statWear.Fraction = Math.Min(1.0, avg / 60.0);
            } else {
                statWear.Set("—", null, "Wear = capacity lost since new", Tone.Neutral);
                statWear.Fraction = null;
            }
            statWatch.Set(watch.ToString("N0", CultureInfo.InvariantCulture), null,
                "Within 10 points of the wear limit or 80% of the cycle limit", watch > 0 ? Tone.Info : Tone.Neutral);

            table.EmptyText = demo ? "The demo fleet is empty." : "No battery reports yet. Run Battery Fleet Manager on each laptop and save its report to a USB stick or a network share, then use Import (or drop the files or a folder on this window). Or look around with the demo first.";
            table.SetData(rows, s);

            List<Item> items = new List<Item>();
            // Only the first eight groups in the order ModelGroup.Build returns become items.
            foreach (ModelGroup g in groups.Take(8)) {
                // A group's tone follows its worst case: any replace is Warn, else any watch is
                // Info, else Good.
                Tone verdictTone = g.Replace > 0 ? Tone.Warn : g.Watch > 0 ? Tone.Info : Tone.Good;
                Item it = new Item(verdictTone, g.Laptop, null);
                it.Value = g.Replace > 0 ? g.Replace + " of " + g.Count + " to replace"
                    : g.Watch > 0 ? g.Watch + " of " + g.Count + " to watch" : g.Count + " OK";
                if (!string.IsNullOrEmpty(g.PartName)) it.Chip(g.PartName, Tone.Info);
                // The watch count gets its own chip only when the value line already shows the
                // replace count; otherwise the value itself names the watch count.
                if (g.Watch > 0 && g.Replace > 0) it.Chip(g.Watch + " to watch", Tone.Warn);
                if (g.AvgWear.HasValue) it.Chip("avg wear " + Health.Pct(g.AvgWear.Value), g.AvgWear.Value >= s.WearThreshold ? Tone.Warn : Tone.Neutral);
                if (g.AvgCycles.HasValue) it.Chip("avg " + Math.Round(g.AvgCycles.Value).ToString("N0", CultureInfo.InvariantCulture) + " cycles", Tone.Neutral);
                List<string> note = new List<string>();
                if (!string.IsNullOrEmpty(g.Manufacturer)) note.Add("Battery by " + g.Manufacturer);
                if (g.DesignMWh.HasValue) note.Add(Health.Wh(g.DesignMWh) + " design");
                note.Add(Fmt.Plural(g.Count, "battery", "batteries") + " in the fleet");
                it.Detail = string.Join(" · ", note.ToArray());
                // Each Find battery action keeps its own group, so every button opens the link for
                // its own model.
                ModelGroup captured = g;
                it.WithAction("Find battery", Glyphs.Cart, delegate { Links.Open(this, captured.BatteryLink()); });
                items.Add(it);
            }
            // With 11 groups this adds a single "3 more models" item after the eight shown.
            if (groups.Count > 8) items.Add(new Item(Tone.Neutral, Fmt.Plural(groups.Count - 8, "more model", "more models"), "See all of them in the table (sort by Laptop).") { Glyph = Glyphs.More });
            summary.EmptyText = "The summary appears once reports are imported.";
            summary.TitleNote = total > 0 ? replace + " of " + total + " need replacement" : null;
            summary.SetItems(items);

            string[] bands = { "0–9%", "10–19%", "20–29%", "30–39%", "40–49%", "50%+" };
            double[] okCounts = new double[6];
            double[] failCounts = new double[6];
            foreach (FleetRecord r in rows) {
                if (!r.Wear.HasValue) continue;
                // The band is the wear divided by ten, truncated and capped at 5: 37.5% lands in
                // band 3 (30–39%), 64% lands in band 5 (50%+).
                int b = Math.Min(5, (int)(r.Wear.Value / 10.0));
                // Every record with wear is counted in exactly one of the two series, so the
                // stacked height of a band is its total battery count.
                if (Health.Judge(r, s) == Verdict.Replace) failCounts[b]++; else okCounts[b]++;
            }
            chart.EmptyText = "No wear data yet.";
            // With no wear data at all, no series are passed and the chart has its empty text set.
            chart.SetData(wears.Count == 0 ? null : new[] {
                new ChartSeries("OK / watch", Palette.Green, okCounts),
                new ChartSeries("Needs replacement", Palette.Red, failCounts)
            }, bands);

            UpdateLaptop();
            settingsCard.Set(s, demo, total);

            // The first group in summary order that has batteries to replace drives the call to
            // action.
            ModelGroup top = groups.FirstOrDefault(g => g.Replace > 0);
            if (top != null) {
                cta.Set("Replacement batteries for the " + top.Laptop,
                    Fmt.Plural(top.Replace, "battery", "batteries") + " of this model need replacing. See batteries that fit, by part number" + (Health.PartNumber(top.PartName) != null ? " (" + Health.PartNumber(top.PartName) + ")" : "") + ", on lanmelio.com. Every model in the summary has its own link.",
                    "Find batteries", "Battery care tips");
                cta.PrimaryAction = delegate { Links.Open(this, top.BatteryLink()); };
            } else {
                cta.Set("Replacement batteries by laptop model",
                    "When a battery is worn, lanmelio.com shows replacements that fit that exact model and part number.",
                    "Browse batteries", "Battery care tips");
                cta.PrimaryAction = delegate { Links.Open(this, SiteLinks.Go("battery", null)); };
            }
            cta.SecondaryAction = delegate { Links.Open(this, SiteLinks.Go("guide", SiteLinks.P("topic", "battery-life"))); };

            // Page order, built fresh each time. With no data yet, this laptop and the
            // settings come first; otherwise the table and the summary lead.
            List<CardBase> cards = new List<CardBase>();
            // Cleared notices have no content and drop out of the page, so they take no space.
            if (demoNotice.HasContent) cards.Add(demoNotice);
            if (result.HasContent) cards.Add(result);
            cards.AddRange(new CardBase[] { statTotal, statReplace, statWear, statWatch });
            if (total == 0) cards.AddRange(new CardBase[] { laptop, settingsCard, table });
            else cards.AddRange(new CardBase[] { table, summary, chart, laptop, settingsCard });
            cards.Add(cta);
            cards.Add(tools);

            // scrollTop is true after Open and false from Rerender, so updates after an action
            // keep the current scroll position.
            ShowCards(scrollTop, cards.ToArray());
            rendered = true;
        }

        private void UpdateLaptop() {
            // Settings are passed even while the PC is still loading.
            laptop.Settings = db == null ? null : db.Settings;
            // Until the battery is read, the card shows its loading state and the save button
            // keeps its previous state.
            if (!pcReady || pc == null) { laptop.SetLoading(); return; }
            // The USB drive is looked up only outside demo mode, so the demo card never offers a
            // real drive.
            laptop.SetPc(pc, demo, demo ? null : UsbDrive());
            saveButton.Enabled = pc.HasBattery;
        }

        /// <summary>
        /// Returns the root of the first removable drive that is ready, for example "E:\", or null
        /// when there is none or drive enumeration throws.
        /// </summary>
        private static string UsbDrive() {
            try {
                DriveInfo[] drives = DriveInfo.GetDrives();
                DriveInfo usb = drives.FirstOrDefault(x => x.DriveType == DriveType.Removable && x.IsReady);
                return usb == null ? null : usb.RootDirectory.FullName;
            } catch (IOException) { return null; } catch (UnauthorizedAccessException) { return null; }
        }

        private void Rerender() { Render(false); }

        private void ShowResult(Tone tone, string text, string action, Action onAction) {
            result.Set(tone, text, action, onAction);
            Rerender();
        }

        /// <summary>
        /// While capturing or running in the background, actions that would open a modal dialog
        /// return early so nothing blocks.
        /// </summary>
        private static bool Quiet { get { return KitProgram.CaptureDir != null || KitProgram.Background; } }

        // ----- this laptop: save the report -----

        private LaptopReport CurrentReport() {
            // Null while the battery is unread or when the PC has no battery; callers use that to
            // fall back or return.
            if (pc == null || !pc.HasBattery) return null;
            LaptopReport r = pc.Report;
            // The asset tag is taken from the laptop card at each call, so the latest typed value
            // goes into the report.
            r.AssetTag = laptop.AssetTag;
            return r;
        }

        private void SaveReportFile() {
            if (Quiet) return;
            LaptopReport r = CurrentReport();
            if (r == null) {
                // Null pc means the read has not finished; a pc without a battery shows its
                // Problem text, or a default when there is none.
                MessageBox.Show(this, (pc != null ? pc.Problem ?? "No laptop battery was found." : "Still reading this PC's battery.") +
                    "\n\nRun Battery Fleet Manager on each laptop to save its report, then import the files here.",
                    AppInfo.ProductName, MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            using (SaveFileDialog dlg = new SaveFileDialog()) {
                dlg.Title = "Save the battery report";
                dlg.Filter = "Battery report (*.json)|*.json";
                dlg.FileName = Codec.ReportFileName(r);
                string drive = UsbDrive();
                // The dialog starts on the detected USB stick when there is one, otherwise on the
                // desktop.
                dlg.InitialDirectory = drive ?? Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
                if (dlg.ShowDialog(this) != DialogResult.OK) return;
                WriteReport(r, dlg.FileName);
            }
        }

        // Writes straight to a Battery reports folder on the detected USB stick.
        private void SaveReportUsb() {
            if (Quiet) return;
            LaptopReport r = CurrentReport();
            // The drive the card shows is preferred; without a report or a drive the dialog path
            // is used, which also shows the no-battery message.
            string drive = laptop.UsbDrive ?? UsbDrive();
            if (r == null || drive == null) { SaveReportFile(); return; }
            // For a stick at "E:\" the file goes to "E:\Battery reports\" under the name
            // Codec.ReportFileName gives it.
            WriteReport(r, Path.Combine(Path.Combine(drive, "Battery reports"), Codec.ReportFileName(r)));
        }

        private void WriteReport(LaptopReport r, string path) {
            try {
                Codec.WriteReport(r, path);
                // The note changes the card's height, hence the Relayout after both outcomes.
                laptop.SetNote("Saved " + Path.GetFileName(path) + " to " + ShortDir(path) + ". Import it on the PC that keeps your fleet database.", Tone.Good);
            } catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is NotSupportedException || ex is ArgumentException) {
                laptop.SetNote("Could not save the report: " + ex.Message, Tone.Bad);
            }
            Relayout();
        }

        private static string ShortDir(string path) {
            string dir = Path.GetDirectoryName(path) ?? "";
            // Paths in the desktop or Documents folders get a friendly name instead of the full
            // path.
            if (string.Equals(dir, Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), StringComparison.OrdinalIgnoreCase)) return "the desktop";
            if (string.Equals(dir, Environment.GetFolderPath(Environment.SpecialFolder.Personal), StringComparison.OrdinalIgnoreCase)) return "Documents";
            // Longer paths keep their last 58 characters behind an ellipsis, 59 characters in all.
            return dir.Length <= 60 ? dir : "…" + dir.Substring(dir.Length - 58);
        }

        // ----- import -----

        private void AddThisLaptop() {
            LaptopReport r = CurrentReport();
            if (r == null || db == null) return;
            ImportResult res = new ImportResult();
            // res.Added stays 0 when the database already holds this report, which selects the
            // "Already" wording below.
            db.Add(r, res);
            // When saving fails, SaveDb has already shown the error, so nothing else is reported.
            if (!SaveDb()) return;
            laptop.SetNote(res.Added > 0 ? "Added to your database." : "Already in your database.", Tone.Good);
            ShowResult(Tone.Good, "Added " + r.DisplayModel + (r.AssetTag != null ? " (" + r.AssetTag + ")" : "") + " to the fleet.", null, null);
        }

        private void ShowImportMenu() {
            importMenu.Font = T.Body;
            // Opens the menu just below the Import button.
            importMenu.Show(importButton, new Point(0, importButton.Height));
        }

        private void ImportFiles() {
            if (Quiet) return;
            using (OpenFileDialog dlg = new OpenFileDialog()) {
                dlg.Title = "Import battery reports";
                dlg.Filter = "Battery reports and fleet CSV (*.json;*.csv)|*.json;*.csv|All files (*.*)|*.*";
                dlg.Multiselect = true;
                string drive = UsbDrive();
                // Prefers the Battery reports folder that SaveReportUsb writes to, else the
                // stick's root; with no stick the dialog's default folder is used.
                if (drive != null) dlg.InitialDirectory = Directory.Exists(Path.Combine(drive, "Battery reports")) ? Path.Combine(drive, "Battery reports") : drive;
                if (dlg.ShowDialog(this) != DialogResult.OK) return;
                Import(dlg.FileNames);
            }
        }

        private void ImportFolder() {
            if (Quiet) return;
            using (FolderBrowserDialog dlg = new FolderBrowserDialog()) {
                dlg.Description = "Choose a folder with battery reports (a USB stick or a network share). Subfolders are included.";
                dlg.ShowNewFolderButton = false;
                if (dlg.ShowDialog(this) != DialogResult.OK) return;
                // The folder goes through the same Import path as single files.
                Import(new[] { dlg.SelectedPath });
            }
        }

        private void Import(string[] paths) {
            if (db == null) return;
            // The notice and rerender show progress at once, before the work delegate runs.
            result.Set(Tone.Info, "Importing…", null, null);
            Rerender();
            Cursor = Cursors.WaitCursor;
            this.RunAsync<KeyValuePair<ImportResult, List<FleetRecord>>>(
                delegate {
                    List<FleetRecord> found = new List<FleetRecord>();
                    // Files are read into a separate list; the database itself is only changed in
                    // the success delegate.
                    ImportResult r = FleetDb.ReadPaths(paths, found);
                    return new KeyValuePair<ImportResult, List<FleetRecord>>(r, found);
                },
                delegate(KeyValuePair<ImportResult, List<FleetRecord>> kv) {
                    Cursor = Cursors.Default;
                    ImportResult r = kv.Key;
                    // AddRange records its added and updated counts in the same ImportResult that
                    // reading filled.
                    db.AddRange(kv.Value, r);
                    // Only a changed database is saved; on failure SaveDb's error stays on screen
                    // instead of the import summary.
                    if (r.Added > 0 || r.Updated > 0) { if (!SaveDb()) return; }
                    string text = r.Summary;
                    // Only the first error is appended so the notice stays one line of summary
                    // plus one example.
                    if (r.Errors.Count > 0) text = text + " " + r.Errors[0];
                    // Changes with some failures or non-reports give Info, clean changes give
                    // Good, no changes with failures give Bad, and no changes at all (only
                    // duplicates) give Info.
                    Tone tone = r.Added + r.Updated > 0 ? (r.Failed > 0 || r.NotReports > 0 ? Tone.Info : Tone.Good) : (r.Failed > 0 || r.NotReports > 0 ? Tone.Bad : Tone.Info);
                    ShowResult(tone, text, null, null);
                },
                delegate(Exception ex) {
                    Cursor = Cursors.Default;
                    KitProgram.LogError(ex);
                    ShowResult(Tone.Bad, "Import failed: " + ex.Message, null, null);
                }, true);
        }

        /// <summary>
        /// Returns false after showing the error, so callers stop before reporting success; other
        /// exception types propagate.
        /// </summary>
        private bool SaveDb() {
            try { db.Save(); return true; }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException) { ShowResult(Tone.Bad, "The database could not be saved: " + ex.Message, null, null); return false; }
        }

        // ----- settings -----

        private void RemoveRows(List<FleetRecord> rows) {
            // Removal asks for confirmation, so it is skipped in quiet mode and on an empty
            // selection.
            if (rows == null || rows.Count == 0 || Quiet) return;
            FleetRecord first = rows[0];
            // One row names its laptop and label; three rows read "3 batteries".
            string what = rows.Count == 1 ? first.Laptop + " (" + first.Label + ")" : Fmt.Plural(rows.Count, "battery", "batteries");
            bool yes = MessageBox.Show(this, "Remove " + what + " from the fleet database?\n\nThe report file itself is not deleted, so you can import it again.",
                AppInfo.ProductName, MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) == DialogResult.Yes;
            if (!yes) return;
            // The message uses the count db.Remove returns, not the number of rows passed in.
            int removed = db.Remove(rows);
            if (!SaveDb()) return;
            ShowResult(Tone.Info, "Removed " + Fmt.Plural(removed, "battery", "batteries") + " from the database.", null, null);
        }

        private void ClearDatabase() {
            if (Quiet || db == null) return;
            // The demo wording says only this session is affected.
            string text = demo ? "Remove all demo data from this session?"
                : "Remove all " + Fmt.Plural(db.Records.Count, "battery", "batteries") + " from the fleet database?\n\nReport files on USB sticks or shares are not touched; you can import them again.";
            bool yes = MessageBox.Show(this, text, AppInfo.ProductName, MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) == DialogResult.Yes;
            if (!yes) return;
            // The cleared database is saved in both modes, as in every other change.
            db.Clear();
            if (!SaveDb()) return;
            ShowResult(Tone.Info, "The fleet database is empty.", null, null);
        }

        private void ThresholdsChanged(int wear, int cycles) {
            if (db == null) return;
            // Thresholds are set directly on the live settings, so the rerender below judges every
            // record again with them.
            db.Settings.WearThreshold = wear;
            db.Settings.CycleThreshold = cycles;
            // A failed settings save is ignored; the new thresholds still apply for this session.
            try { db.SaveSettings(); } catch (IOException) { } catch (UnauthorizedAccessException) { }
            Rerender();
        }

        private void FormatChanged(DbFormat f) {
            // An in-memory database has no file, so the format choice is ignored for it.
            if (db == null || db.InMemory) return;
            db.Settings.Format = f;
            try { db.SaveSettings(); } catch (IOException) { } catch (UnauthorizedAccessException) { }
            // The whole database is saved after the settings, and the message names the file for
            // the chosen format.
            if (!SaveDb()) return;
            ShowResult(Tone.Good, "The database is now saved as " + (f == DbFormat.Csv ? "fleet.csv (it opens in Excel)." : "fleet.json."), null, null);
        }

        private void OpenDataFolder() {
            try {
                // The folder is created first so the shell has something to open on a fresh
                // install.
                Directory.CreateDirectory(Paths.DataDir);
                ProcessStartInfo psi = new ProcessStartInfo(Paths.DataDir);
                psi.UseShellExecute = true;
                // The using block disposes the Process object that Process.Start returns; a null
                // result is allowed by using.
                using (Process.Start(psi)) { }
            } catch (Exception ex) when (ex is Win32Exception || ex is IOException || ex is UnauthorizedAccessException) {
                MessageBox.Show(this, "Could not open the folder: " + ex.Message, AppInfo.ProductName, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        // ----- export -----

        private void ShowExportMenu() {
            // Without a database the menu is not shown, so BuildExportMenu can use db freely.
            if (db == null) return;
            exportMenu.Font = T.Body;
            exportMenu.Show(exportButton, new Point(0, exportButton.Height));
        }

        private void BuildExportMenu() {
            exportMenu.Items.Clear();
            // Counts are taken at menu opening time and shown in the item labels.
            int total = db.Records.Count;
            int replace = db.Records.Count(r => Health.Judge(r, db.Settings) == Verdict.Replace);
            exportMenu.Items.Add("CSV for Excel — all " + Fmt.Plural(total, "battery", "batteries") + "…", null,
                (object s, EventArgs e) => ExportCsv(db.Records.ToList(), false)).Enabled = total > 0;
            // The filtered option appears only while the table has a filter, exporting exactly the
            // rows the table shows.
            if (table.Filtered) {
                exportMenu.Items.Add("CSV for Excel — the " + table.View.Count + " shown in the table…", null,
                    (object s, EventArgs e) => ExportCsv(table.View.ToList(), true)).Enabled = table.View.Count > 0;
            }
            exportMenu.Items.Add(new ToolStripSeparator());
            exportMenu.Items.Add("Printable report — all batteries…", null,
                (object s, EventArgs e) => ExportHtml(db.Records.ToList(), "All batteries")).Enabled = total > 0;
            exportMenu.Items.Add("Printable report — needs replacement only (" + replace + ")…", null,
                (object s, EventArgs e) => ExportHtml(db.Records.Where(r => Health.Judge(r, db.Settings) == Verdict.Replace).ToList(), "Batteries that need replacement")).Enabled = replace > 0;
        }

        private void ExportCsv(List<FleetRecord> rows, bool filtered) {
            if (Quiet) return;
            using (SaveFileDialog dlg = new SaveFileDialog()) {
                dlg.Title = "Export to CSV (opens in Excel)";
                dlg.Filter = "CSV for Excel (*.csv)|*.csv";
                // The default name carries the local date in yyyy-MM-dd, formatted with the
                // invariant culture, plus "-filtered" for a filtered export.
                dlg.FileName = "battery-fleet" + (filtered ? "-filtered" : "") + "_" + DateTime.Now.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) + ".csv";
                dlg.InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
                if (dlg.ShowDialog(this) != DialogResult.OK) return;
                string path = dlg.FileName;
                try {
                    Codec.WriteCsv(rows, db.Settings, path);
                    // The Open action keeps the chosen path so the exported file can be opened
                    // from the notice.
                    ShowResult(Tone.Good, "Exported " + Fmt.Plural(rows.Count, "battery", "batteries") + " to " + Path.GetFileName(path) + ".", "Open", delegate { OpenFile(path); });
                } catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException) {
                    ShowResult(Tone.Bad, "Could not export: " + ex.Message, null, null);
                }
            }
        }

        private void ExportHtml(List<FleetRecord> rows, string scope) {
            if (Quiet) return;
            using (SaveFileDialog dlg = new SaveFileDialog()) {
                dlg.Title = "Save the printable report";
                dlg.Filter = "Web page (*.html)|*.html";
                dlg.FileName = "battery-fleet-report_" + DateTime.Now.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) + ".html";
                dlg.InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
                if (dlg.ShowDialog(this) != DialogResult.OK) return;
                string path = dlg.FileName;
                try {
                    // The title gets a demo prefix in demo mode, the report is stamped with UTC
                    // time, and the page is written as UTF-8 with a byte order mark.
                    Codec.WriteAtomic(path, HtmlReport.Build(rows, db.Settings, (demo ? "Demo fleet · " : "") + scope, DateTime.UtcNow), new UTF8Encoding(true));
                    ShowResult(Tone.Good, "Saved the printable report " + Path.GetFileName(path) + ". Press Ctrl+P in the browser to print it or save it as PDF.", "Open", delegate { OpenFile(path); });
                    // The report is opened right away as well as offered through the notice's Open
                    // action.
                    OpenFile(path);
                } catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException) {
                    ShowResult(Tone.Bad, "Could not save the report: " + ex.Message, null, null);
                }
            }
        }

        /// <summary>
        /// Opens a file with its associated program; only Win32Exception, as from a missing
        /// association, becomes a message.
        /// </summary>
        private void OpenFile(string path) {
            try {
                ProcessStartInfo psi = new ProcessStartInfo(path);
                psi.UseShellExecute = true;
                using (Process.Start(psi)) { }
            } catch (Win32Exception ex) {
                MessageBox.Show(this, "Could not open the file: " + ex.Message, AppInfo.ProductName, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        // ----- misc -----

        private void ToggleDemo() { Open(!demo); }

        protected override void Dispose(bool disposing) {
            // The two context menus are not children of the window, so they are disposed here with
            // it.
            if (disposing) { importMenu.Dispose(); exportMenu.Dispose(); }
            base.Dispose(disposing);
        }
    }
}
