/*
 * These tests drive import, save, load, removal, CSV export and the HTML report through FleetDb,
 * Codec and HtmlReport. Each test instance points XDG_DATA_HOME into its own temp folder, and
 * Dispose restores the variable and deletes that folder. Test parallelization is switched off for
 * the whole assembly, so the environment variables changed here and in the battery tests never
 * overlap. Report builds batteries with a chosen wear, and Import mirrors the two-step
 * read-then-merge that the tests check.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using LanmeLio.Fleet;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Fleet.Tests
{
    // The database jobs through FleetDb, Codec and HtmlReport as MainWindow joins them, on a
    // local app data folder of the test's own.
    public class FleetDbTests : IDisposable
    {
        /// <summary>
        /// xUnit creates a new instance for each test, so every test gets a fresh folder.
        /// </summary>
        readonly string dir = Path.Combine(Path.GetTempPath(), "fleet-tests-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// The old value is read before the constructor overwrites it, so Dispose can put it back.
        /// </summary>
        readonly string oldXdg = Environment.GetEnvironmentVariable("XDG_DATA_HOME");

        public FleetDbTests()
        {
            Directory.CreateDirectory(dir);
            // The data home now lies inside the folder that Dispose deletes recursively.
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(dir, "data"));
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", oldXdg);
            Directory.Delete(dir, true);
        }

        /// <summary>
        /// Full charge is derived from the wear. For example, wear 25 gives (long)(50000 × 0.75) =
        /// 37500 mWh on each of the copied batteries.
        /// </summary>
        static LaptopReport Report(string id, double wear, int cycles, int batteries = 1)
        {
            var r = new LaptopReport { ReportId = id, AssetTag = "TAG-" + id, Maker = "LENOVO", Model = "ThinkPad T14",
                TestedUtc = new DateTime(2026, 11, 2, 9, 0, 0, DateTimeKind.Utc) };
            for (int i = 0; i < batteries; i++)
                r.Batteries.Add(new BatteryEntry { PartName = "5B10W13930", Chemistry = "LiP", DesignMWh = 50000,
                    FullMWh = (long)(50000 * (1 - wear / 100)), Cycles = cycles });
            return r;
        }

        string Write(string name, string text)
        {
            string path = Path.Combine(dir, name);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            // The file is written as UTF-8 without a byte-order mark.
            File.WriteAllText(path, text, new UTF8Encoding(false));
            return path;
        }

        /// <summary>
        /// ReadPaths fills the list and the file counts. AddRange then gets the same result object,
        /// which ends up carrying the Added and Duplicates counts.
        /// </summary>
        static ImportResult Import(FleetDb db, params string[] paths)
        {
            var found = new List<FleetRecord>();
            ImportResult res = FleetDb.ReadPaths(paths, found);
            db.AddRange(found, res);
            return res;
        }

        [Fact]
        public void ImportsReportFilesAndCountsDuplicatesOnReimport()
        {
            string a = Path.Combine(dir, "a.json");
            // One file with two batteries becomes two records, so Added is 2 while the summary
            // counts one file.
            Codec.WriteReport(Report("BR-00000000A1", 34.2, 120, 2), a);
            var db = new FleetDb(false);
            ImportResult first = Import(db, a);
            Assert.Equal(2, first.Added);
            Assert.Equal("Read 1 report file: 2 batteries added.", first.Summary);
            FleetRecord r = db.Records.First();
            Assert.Equal("TAG-BR-00000000A1", r.AssetTag);
            // Wear of 34.2% is past the default 30% limit, so the verdict is Replace.
            Assert.Equal(Verdict.Replace, Health.Judge(r, db.Settings));

            // Reading the same file again adds nothing. Both of its batteries count as duplicates,
            // and the database still holds 2 records.
            ImportResult again = Import(db, a);
            Assert.Equal(0, again.Added);
            Assert.Equal(2, again.Duplicates);
            Assert.Equal(2, db.Records.Count);
        }

        [Fact]
        public void ImportsAWholeFolderWithSubfolders()
        {
            Codec.WriteReport(Report("BR-00000000B1", 10, 100), Path.Combine(dir, "usb", "a.json"));
            Codec.WriteReport(Report("BR-00000000B2", 22, 100), Path.Combine(dir, "usb", "shop", "deep", "b.json"));
            // A JSON file without the report format counts as seen but not a report. The .txt file
            // is not counted at all, so FilesSeen is 3.
            Write("usb/notes.json", "{\"hello\": 1}");
            Write("usb/readme.txt", "not read");
            var db = new FleetDb(false);
            ImportResult res = Import(db, Path.Combine(dir, "usb"));
            Assert.Equal(2, res.Added);
            Assert.Equal(3, res.FilesSeen);
            Assert.Equal("Read 2 report files: 2 batteries added. 1 file was not a battery report.", res.Summary);
        }

        [Fact]
        public void ExportedCsvImportsAgainWithCommaOrSemicolon()
        {
            var settings = new FleetSettings();
            List<FleetRecord> rows = Report("BR-00000000C1", 31, 40, 2).ToRecords();
            // A value starting with = is exported with a leading apostrophe, and reimport must
            // give back the original text.
            rows[0].AssetTag = "=SUM(A1)";
            string csvPath = Path.Combine(dir, "export.csv");
            Codec.WriteCsv(rows, settings, csvPath);
            string csv = File.ReadAllText(csvPath);
            // The exported row holds, in order, the verdict, the reason, the escaped tag, the
            // report ID and the battery number.
            Assert.Contains("Replace,Wear 31.0% (limit 30%),'=SUM(A1),BR-00000000C1,1", csv);

            // This file is semicolon-separated, and the full charge is quoted with a digit-group
            // space. 45000 of 50000 is 10% wear, which is checked below.
            Write("semi.csv", "Report ID;Battery #;Model;Design capacity (mWh);Full charge capacity (mWh);Cycles\r\nBR-00000000C2;1;T14;50000;\"45 000\";12\r\n");
            var db = new FleetDb(false);
            ImportResult res = Import(db, csvPath, Path.Combine(dir, "semi.csv"));
            // The export contributes two rows and the semicolon file one, so 3 are added.
            Assert.Equal(3, res.Added);
            Assert.Equal("=SUM(A1)", db.Records[0].AssetTag);
            // Records[2] is the semicolon row, because that file was read last.
            Assert.Equal(10.0, db.Records[2].Wear.Value, 3);
        }

        [Fact]
        public void SavesAndReloadsTheDatabaseInEitherFormat()
        {
            var db = new FleetDb(false);
            db.Add(Report("BR-00000000D1", 25, 450), null);
            db.Save();
            Assert.True(File.Exists(Paths.JsonDb));

            // A database JSON file imports on another database.
            var other = new FleetDb(true);
            // The saved database JSON is itself accepted by the import path.
            Assert.Equal(1, Import(other, Paths.JsonDb).Added);

            db.Settings.Format = DbFormat.Csv;
            db.Settings.WearThreshold = 24;
            db.Settings.CycleThreshold = 400;
            db.SaveSettings();
            // After switching to CSV, Save writes the CSV database and removes the JSON one, so
            // only one format stays on disk.
            db.Save();
            Assert.True(File.Exists(Paths.CsvDb));
            Assert.False(File.Exists(Paths.JsonDb));

            var next = new FleetDb(false);
            next.Load();
            Assert.Equal(DbFormat.Csv, next.Settings.Format);
            Assert.Equal(24, next.Settings.WearThreshold);
            Assert.Equal(400, next.Settings.CycleThreshold);
            // 25% wear is over the lowered 24% limit and 450 cycles are over 400, so the reloaded
            // settings give Replace.
            Assert.Equal(Verdict.Replace, Health.Judge(next.Records.Single(), next.Settings));
        }

        [Fact]
        public void RemovedRowsAndAClearedDatabaseStaySoAfterSaveAndLoad()
        {
            var db = new FleetDb(false);
            db.Add(Report("BR-00000000G1", 10, 100, 2), null);
            db.Add(Report("BR-00000000G2", 12, 100), null);
            List<FleetRecord> rows = db.Records.Where(r => r.ReportId == "BR-00000000G1").ToList();
            // Removing the two G1 batteries returns 2. The same rows give 0 the second time,
            // because they are already gone.
            Assert.Equal(2, db.Remove(rows));
            Assert.Equal(0, db.Remove(rows));
            db.Save();
            var next = new FleetDb(false);
            next.Load();
            Assert.Equal("BR-00000000G2", next.Records.Single().ReportId);

            // A cleared database must save and reload as empty, with no load problem.
            next.Clear();
            next.Save();
            var empty = new FleetDb(false);
            empty.Load();
            Assert.Null(empty.LoadProblem);
            Assert.Empty(empty.Records);
        }

        [Fact]
        public void AnUnreadableDatabaseIsMovedAsideAtTheNextSave()
        {
            Directory.CreateDirectory(Paths.DataDir);
            // Invalid JSON makes Load set LoadProblem instead of throwing.
            File.WriteAllText(Paths.JsonDb, "{ not json");
            var db = new FleetDb(false);
            db.Load();
            Assert.NotNull(db.LoadProblem);
            db.Add(Report("BR-00000000E1", 5, 10), null);
            // While the file cannot be moved aside, the save fails and the file stays as it was.
            DateTime now = DateTime.Now;
            // Folders take the ten timestamped names the unreadable file could be renamed to over
            // the next ten seconds, so the rename cannot happen.
            var blocked = Enumerable.Range(0, 10).Select(i => Paths.JsonDb + ".unreadable-" + now.AddSeconds(i).ToString("yyyyMMdd-HHmmss")).ToList();
            blocked.ForEach(p => Directory.CreateDirectory(p));
            Assert.Throws<IOException>(() => db.Save());
            Assert.Equal("{ not json", File.ReadAllText(Paths.JsonDb));
            blocked.ForEach(p => Directory.Delete(p));
            // With the names free, Save renames the broken file aside and then writes the new
            // database.
            db.Save();
            Assert.Single(Directory.GetFiles(Paths.DataDir, "fleet.json.unreadable-*"));
            var again = new FleetDb(false);
            again.Load();
            Assert.Null(again.LoadProblem);
            Assert.Single(again.Records);
        }

        [Fact]
        public void PrintableReportListsAllOrOnlyReplacements()
        {
            var s = new FleetSettings();
            List<FleetRecord> rows = Report("BR-00000000F1", 40, 100).ToRecords().Concat(Report("BR-00000000F2", 5, 1020).ToRecords())
                .Concat(Report("BR-00000000F3", 3, 30).ToRecords()).ToList();
            string all = HtmlReport.Build(rows, s, "All batteries", DateTime.UtcNow);
            Assert.Contains("<span class=\"chip OK\">OK</span>", all);
            Assert.Contains("Wear 40.0% (limit 30%)", all);
            // 1,020 cycles over the 500 limit is shown with a thousands separator. This battery
            // reaches Replace by cycles alone, despite its 5% wear.
            Assert.Contains("1,020 cycles (limit 500)", all);
            // The escaped link carries only maker, model, part and capacity in whole watt-hours:
            // 50000 mWh gives wh=50.
            Assert.Contains("https://lanmelio.com/battery?maker=LENOVO&amp;model=ThinkPad%20T14&amp;pn=5B10W13930&amp;wh=50", all);

            // F1 qualifies by wear and F2 by cycles, so only F3 drops out of the replacement list.
            string replace = HtmlReport.Build(rows.Where(r => Health.Judge(r, s) == Verdict.Replace).ToList(), s, "Batteries that need replacement", DateTime.UtcNow);
            Assert.DoesNotContain("BR-00000000F3", replace);
            Assert.Contains("BR-00000000F2", replace);
        }

        [Fact]
        public void JudgeWearAndCleanAtTheirEdges()
        {
            var s = new FleetSettings();
            Func<long?, long?, int?, Verdict> judge = (d, f, c) => Health.Judge(new FleetRecord { DesignMWh = d, FullMWh = f, Cycles = c }, s);
            Assert.Equal(Verdict.Replace, judge(100000, 70050, null));   // 29.95% counts as 30%
            // 70060 of 100000 is 29.94% wear, which stays under the limit but in the watch band.
            Assert.Equal(Verdict.Watch, judge(100000, 70060, null));
            Assert.Equal(Verdict.Ok, judge(100000, 80010, null));        // under 20%
            // With no capacities, cycles alone decide: 501 passes the 500 limit, while 500 itself
            // is only Watch.
            Assert.Equal(Verdict.Replace, judge(null, null, 501));
            Assert.Equal(Verdict.Watch, judge(null, null, 500));
            Assert.Equal(Verdict.Ok, judge(null, null, 400));
            // A design capacity without a full charge gives Unknown.
            Assert.Equal(Verdict.Unknown, judge(50000, null, null));
            s.WearThreshold = 10;                                        // watch never starts under 5%
            // 95100 is 4.9% wear, under the 5% floor, while 95000 is exactly 5%.
            Assert.Equal(Verdict.Ok, judge(100000, 95100, null));
            Assert.Equal(Verdict.Watch, judge(100000, 95000, null));

            // A full charge above the design capacity gives wear 0, not a negative value.
            Assert.Equal(0, new FleetRecord { DesignMWh = 40000, FullMWh = 42000 }.Wear);
            Assert.Equal(30, new BatteryEntry { DesignMWh = 50000, FullMWh = 35000 }.Wear);

            // Tabs, line breaks, control characters and runs of spaces collapse to single spaces,
            // and both ends are trimmed.
            Assert.Equal("Think Pad T14", Health.Clean("  Think\t\r\nPad \u0001 T14 ", 60));
            // Cutting to 4 characters leaves no trailing space in the result.
            Assert.Equal("abc", Health.Clean("abc def", 4));
            // Input that is only whitespace gives null, not an empty string.
            Assert.Null(Health.Clean(" \t ", 10));
        }

        [Fact]
        public void ReadPathsSkipsNonReportsAndOversizedFiles()
        {
            // The file passes 4 MiB of padding, so it counts as not a report even though it
            // carries the format marker.
            string big = Write("big.json", "{\"format\":\"lanmelio-battery-report\"," + new string(' ', 4 * 1024 * 1024) + "}");
            string list = Write("list.json", "[1, 2]");
            string broken = Write("broken.json", "{ \"format\": ");
            string other = Write("other.csv", "a,b\r\n1,2\r\n");
            // A report with no batteries yields no records and is also counted among the
            // non-reports.
            string none = Write("none.json", "{\"format\":\"lanmelio-battery-report\",\"reportId\":\"BR-1234\",\"batteries\":[]}");
            var found = new List<FleetRecord>();
            ImportResult res = FleetDb.ReadPaths(new[] { big, list, broken, other, none }, found);
            Assert.Equal(5, res.NotReports);
            // Broken JSON and a CSV without report columns count as non-reports, not failures, so
            // Failed stays 0.
            Assert.Equal(0, res.Failed);
            Assert.Empty(found);
            Assert.Equal("Read 0 report files. 5 files were not battery reports.", res.Summary);
        }
    }
}
