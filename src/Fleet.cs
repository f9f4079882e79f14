/*
 * Holds the fleet's battery rows and the rule that judges them. A LaptopReport flattens its
 * BatteryEntry list into FleetRecord rows through ToRecords, and each row gets a 1-based
 * BatteryIndex so Key stays unique within a report. Health.Judge weighs each row's wear and cycle
 * count against the limits in FleetSettings. Wear comes from Health.WearOf, using design and full
 * capacity. Reason, VerdictText and ToneOf turn that verdict into text and a tone. ImportResult
 * counts what an import did and phrases it, and Paths places the database and settings files under
 * the user's local application data folder.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using LanmeLio.Kit;

namespace LanmeLio.Fleet
{
    /// <summary>
    /// Judge returns Unknown only when a row has neither a wear value nor a cycle count; the other
    /// three follow the thresholds.
    /// </summary>
    internal enum Verdict { Unknown, Ok, Watch, Replace }
    internal enum SortBy { Status, Label, Laptop, Part, Chemistry, Design, Full, Wear, Cycles, Tested }
    internal enum FleetFilter { All, Replace, Ok }
    internal enum DbFormat { Json, Csv }
    // One battery of one laptop: a row of the fleet database.
    internal sealed class FleetRecord
    {
        public string ReportId, AssetTag, Maker, Model, ProductCode, Manufacturer, PartName, Chemistry;
        public int BatteryIndex = 1;
        public long? DesignMWh, FullMWh;
        public int? Cycles;
        public DateTime TestedUtc;

        public double? Wear { get { return Health.WearOf(DesignMWh, FullMWh); } }
        /// <summary>
        /// ReportId, a hash sign, then the battery number: report "AB12" battery 2 gives "AB12#2".
        /// </summary>
        public string Key { get { return ReportId + "#" + BatteryIndex; } }
        /// <summary>
        /// Lower-cased with the invariant culture so rows differing only in letter case share a
        /// group; a null part concatenates as an empty string.
        /// </summary>
        public string GroupKey { get { return (Maker + "|" + Model + "|" + PartName).ToLowerInvariant(); } }
        /// <summary>
        /// Falls back to ReportId when no asset tag was given.
        /// </summary>
        public string Label { get { return string.IsNullOrEmpty(AssetTag) ? ReportId : AssetTag; } }
        public string Laptop { get { return Health.Laptop(Maker, Model); } }
    }

    // One laptop's report file: the laptop and its batteries.
    internal sealed class LaptopReport
    {
        public string ReportId, AssetTag, Maker, Model, ProductCode;
        public bool Demo;
        public DateTime TestedUtc;
        public readonly List<BatteryEntry> Batteries = new List<BatteryEntry>();

        public string DisplayModel { get { return Health.Laptop(Maker, Model); } }

        public List<FleetRecord> ToRecords()
        {
            // The indexed Select overload gives the zero-based position, so the first battery gets
            // index 1; every row copies the laptop's fields and TestedUtc.
            return Batteries.Select((b, i) => new FleetRecord
            {
                ReportId = ReportId, BatteryIndex = i + 1, AssetTag = AssetTag, Maker = Maker, Model = Model,
                ProductCode = ProductCode, Manufacturer = b.Manufacturer, PartName = b.PartName, Chemistry = b.Chemistry,
                DesignMWh = b.DesignMWh, FullMWh = b.FullMWh, Cycles = b.Cycles, TestedUtc = TestedUtc
            }).ToList();
        }
    }

    internal sealed class BatteryEntry
    {
        public string Manufacturer, PartName, Chemistry;
        public long? DesignMWh, FullMWh;
        public int? Cycles;
        public double? Wear { get { return Health.WearOf(DesignMWh, FullMWh); } }
    }

    internal sealed class FleetSettings
    {
        /// <summary>
        /// With these defaults a battery is marked Replace at 30% wear or more than 500 cycles, per
        /// Health.Judge.
        /// </summary>
        public int WearThreshold = 30;
        public int CycleThreshold = 500;
        public DbFormat Format = DbFormat.Json;
    }

    // What one import read and changed.
    internal sealed class ImportResult
    {
        public int Reports, FilesSeen, Added, Updated, Duplicates, NotReports, Failed;
        public bool Truncated;
        public readonly List<string> Errors = new List<string>();

        public string Summary
        {
            get
            {
                if (FilesSeen == 0) return "No report files were found.";
                var done = new List<string>();
                if (Added > 0) done.Add(Fmt.Plural(Added, "battery", "batteries") + " added");
                if (Updated > 0) done.Add(Updated + " updated");
                if (Duplicates > 0) done.Add(Duplicates + " already in the database");
                // Reports 3, Added 5 and Duplicates 1 give "Read 3 report files: 5 batteries
                // added, 1 already in the database."; with nothing changed the colon part is left
                // out.
                string text = "Read " + Fmt.Plural(Reports, "report file", "report files") + (done.Count > 0 ? ": " + string.Join(", ", done) : "") + ".";
                if (NotReports > 0) text += " " + Fmt.Plural(NotReports, "file was not a battery report.", "files were not battery reports.");
                if (Failed > 0) text += " " + Fmt.Plural(Failed, "file", "files") + " could not be read.";
                if (Truncated) text += " The scan stopped after " + Fmt.Plural(FleetDb.MaxFiles, "file", "files") + ".";
                return text;
            }
        }
    }

    // Where the database and the settings live.
    internal static class Paths
    {
        public static string DataDir { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "LanmeLio", AppInfo.ProductName); } }
        /// <summary>
        /// A text form of DataDir that keeps the %LOCALAPPDATA% variable unresolved instead of
        /// going through Path.Combine.
        /// </summary>
        public static string DisplayDir { get { return "%LOCALAPPDATA%\\LanmeLio\\" + AppInfo.ProductName; } }
        public static string JsonDb { get { return Path.Combine(DataDir, "fleet.json"); } }
        public static string CsvDb { get { return Path.Combine(DataDir, "fleet.csv"); } }
        public static string Settings { get { return Path.Combine(DataDir, "settings.json"); } }
    }

    // The replacement rule and the texts around it.
    internal static class Health
    {
        public static Verdict Judge(FleetRecord r, FleetSettings s)
        {
            // Comparisons with a null wear or null cycle count are false in C#, so a missing value
            // never triggers Replace or Watch by itself.
            double? w = r.Wear;
            // The 0.05 slack makes a wear that Pct would print as the limit count as reached: with
            // threshold 30, 29.95% already means Replace.
            if (w >= s.WearThreshold - 0.05 || r.Cycles > s.CycleThreshold) return Verdict.Replace;
            // Watch starts 10 points below the wear limit but never under 5%, or above 80% of the
            // cycle limit: with 30 and 500 that is 20% wear or over 400 cycles.
            if (w >= Math.Max(5, s.WearThreshold - 10) || r.Cycles > s.CycleThreshold * 0.8) return Verdict.Watch;
            // One known value is enough for Ok, so a row with a low cycle count and no capacities
            // is Ok.
            return w.HasValue || r.Cycles.HasValue ? Verdict.Ok : Verdict.Unknown;
        }

        public static string Reason(FleetRecord r, FleetSettings s)
        {
            Verdict v = Judge(r, s);
            if (v == Verdict.Unknown) return "No capacity or cycle data";
            if (v == Verdict.Ok) return null;
            bool replace = v == Verdict.Replace;
            // Rebuilds the same boundaries Judge used so the text names exactly the condition that
            // fired.
            double wearFrom = replace ? s.WearThreshold - 0.05 : Math.Max(5, s.WearThreshold - 10);
            string limit = replace ? " (limit " : " (watch from ";
            var why = new List<string>();
            // Math.Round shows 29.95 as 30. With limits 30 and 500, wear 25% and 450 cycles give
            // "Wear 25.0% (watch from 20%), 450 cycles (watch from 400)".
            if (r.Wear >= wearFrom) why.Add("Wear " + Pct(r.Wear.Value) + limit + Math.Round(wearFrom) + "%)");
            if (r.Cycles > (replace ? s.CycleThreshold : s.CycleThreshold * 0.8))
                why.Add(N(r.Cycles.Value) + " cycles" + limit + N(replace ? s.CycleThreshold : (int)(s.CycleThreshold * 0.8)) + ")");
            return string.Join(", ", why);
        }

        public static string VerdictText(Verdict v)
        {
            return v == Verdict.Replace ? "Replace" : v == Verdict.Watch ? "Watch" : v == Verdict.Ok ? "OK" : "Unknown";
        }

        public static Tone ToneOf(Verdict v)
        {
            return v == Verdict.Replace ? Tone.Bad : v == Verdict.Watch ? Tone.Warn : v == Verdict.Ok ? Tone.Good : Tone.Neutral;
        }

        public static string Pct(double v) { return v.ToString("0.0", CultureInfo.InvariantCulture) + "%"; }

        public static string Wh(long? mWh)
        {
            // Milliwatt-hours to watt-hours with one decimal, so 45230 becomes "45.2 Wh"; a
            // missing value shows as a dash.
            return mWh.HasValue ? (mWh.Value / 1000.0).ToString("0.0", CultureInfo.InvariantCulture) + " Wh" : "—";
        }

        static string N(int v) { return v.ToString("N0", CultureInfo.InvariantCulture); }

        // Capacity lost since new, in percent; never below zero.
        public static double? WearOf(long? design, long? full)
        {
            if (!design.HasValue || !full.HasValue || design.Value <= 0) return null;
            // Design 50000 and full 40000 give 20.0. A missing capacity or a design of zero or
            // less returns null, which also prevents division by zero.
            return Math.Max(0, 100.0 * (design.Value - full.Value) / design.Value);
        }

        public static string Laptop(string maker, string model)
        {
            if (string.IsNullOrEmpty(model)) return string.IsNullOrEmpty(maker) ? "Unknown laptop" : maker;
            // Skips repeating the maker when the model already begins with it, ignoring case:
            // maker "X" with model "x 13" gives "x 13", with model "13" gives "X 13".
            if (string.IsNullOrEmpty(maker) || model.StartsWith(maker, StringComparison.OrdinalIgnoreCase)) return model;
            return maker + " " + model;
        }

        public static string PartNumber(string partName)
        {
            if (partName == null) return null;
            // Takes runs of letters, digits and hyphens, trims edge hyphens, keeps runs of five or
            // more characters mixing letters and digits, and returns the longest. The stable sort
            // keeps the earliest on a tie. "Li-ion AB12345-01 pack" yields "AB12345-01"; no match
            // gives null.
            return Regex.Matches(partName, "[A-Za-z0-9-]+").Cast<Match>().Select(m => m.Value.Trim('-'))
                .Where(w => w.Length >= 5 && w.Any(char.IsLetter) && w.Any(char.IsDigit))
                .OrderByDescending(w => w.Length).FirstOrDefault();
        }

        public static string Clean(string s, int max)
        {
            if (s == null) return null;
            // Runs of whitespace or control characters collapse to one space before the length
            // cut, so max applies to the collapsed text; an empty result becomes null.
            s = Regex.Replace(s, @"[\s\p{Cc}]+", " ").Trim();
            if (s.Length > max) s = s.Substring(0, max).TrimEnd();
            return s.Length == 0 ? null : s;
        }

        public static bool LooksLikeReportId(string id)
        {
            // Anchored, so the whole id must be 4 to 40 letters, digits or hyphens.
            return id != null && Regex.IsMatch(id, "^[A-Za-z0-9-]{4,40}$");
        }
    }
}
