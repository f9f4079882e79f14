/*
 * Keeps one merged list of battery records in memory, fills it from whichever database file
 * exists, and writes it back in the configured CSV or JSON format. Load reads settings first,
 * picks the file, and passes every row through Merge. If the file cannot be read, Load records the
 * problem and its path, and the next Save uses them to move that file aside before writing. The
 * static ReadPaths walks import files and folders into a caller's list without touching the
 * database. The caller then feeds that list to AddRange, which merges and counts it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using LanmeLio.Kit;

namespace LanmeLio.Fleet
{
    // One merged row per (System, Battery), ready for display, export and rating.
    // A re-read file does not stack duplicates: a row is identified by its key and
    // replaced only by a newer test.
    //
    // The file is read fully before anything is written; the write is atomic.

    internal sealed class FleetDb
    {
        /// <summary>
        /// Walk checks this before reading each .json or .csv file; once FilesSeen reaches it,
        /// Truncated is set and ReadPaths skips any remaining roots.
        /// </summary>
        public const int MaxFiles = 20000; // per-scan safety cap

        /// <summary>
        /// Every insertion in this class goes through Merge, which scans this list by key, so rows
        /// added here stay unique by Key.
        /// </summary>
        readonly List<FleetRecord> records = new List<FleetRecord>();
        /// <summary>
        /// Path of the file that failed in Load; Save renames this exact file.
        /// </summary>
        string problemPath;
        /// <summary>
        /// In-memory mode makes Save, LoadSettings and SaveSettings return at once, but Load still
        /// reads an existing database file.
        /// </summary>
        public FleetDb(bool inMemory) { InMemory = inMemory; Settings = new FleetSettings(); }
        public bool InMemory { get; private set; }
        public FleetSettings Settings { get; private set; }
        public IList<FleetRecord> Records { get { return records; } }
        // Set by Load when an existing file could not be read. The next Save moves that
        // file aside under a new name before writing, so its content is not overwritten.
        public string LoadProblem { get; private set; }

        public void Load()
        {
            LoadSettings();
            records.Clear();
            LoadProblem = null;
            problemPath = null;
            // The configured format is tried first and the other format second; for example, with
            // Csv configured and only the JSON file present, the JSON rows load and the next Save
            // writes CSV and deletes the JSON file.
            string first = Settings.Format == DbFormat.Csv ? Paths.CsvDb : Paths.JsonDb;
            string other = Settings.Format == DbFormat.Csv ? Paths.JsonDb : Paths.CsvDb;
            string path = File.Exists(first) ? first : (File.Exists(other) ? other : null);
            // With neither file present the database starts empty and no problem is recorded.
            if (path == null) return;
            try
            {
                string text = File.ReadAllText(path, Encoding.UTF8);
                // The parser is chosen by the extension of the file found, not by Settings.Format.
                List<FleetRecord> read = path.EndsWith(".csv", StringComparison.OrdinalIgnoreCase)
                    ? Codec.ParseCsv(text) : Codec.ParseDbJson(text);
                // A null result means the text is not in the expected format; records stays empty
                // and the file is kept for Save to move aside.
                if (read == null)
                {
                    LoadProblem = "The database file is not in the expected format. It was left untouched; new data is saved next to it.";
                    problemPath = path;
                    return;
                }
                // No result object is passed, so nothing is counted; repeated keys within the file
                // collapse to the row with the newest test.
                foreach (FleetRecord r in read) Merge(r, null);
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is FormatException)
            {
                // Exceptions of any other type propagate out of Load.
                LoadProblem = "The database could not be read: " + ex.Message;
                problemPath = path;
            }
        }

        public void Save()
        {
            if (InMemory) return;
            Directory.CreateDirectory(Paths.DataDir);
            if (LoadProblem != null)
            {
                // When problemPath is null, the configured database path is used.
                string bad = problemPath ?? (Settings.Format == DbFormat.Csv ? Paths.CsvDb : Paths.JsonDb);
                if (File.Exists(bad))
                {
                    // The suffix is the local date and time to the second, so each failed file
                    // gets its own name beside the original.
                    try { File.Move(bad, bad + ".unreadable-" + DateTime.Now.ToString("yyyyMMdd-HHmmss")); }
                    // Saving over a file that could not be moved aside would lose it, so the
                    // problem stays and the save fails.
                    catch (IOException ex) { throw new IOException("The unreadable database file could not be moved aside: " + ex.Message, ex); }
                }
                // The problem is cleared only after the move succeeded or when the file no longer
                // exists.
                LoadProblem = null;
                problemPath = null;
            }
            if (Settings.Format == DbFormat.Csv)
            {
                Codec.WriteCsv(Sorted(), Settings, Paths.CsvDb);
                // Deleting the other format leaves a single database file; if the delete fails,
                // that stale file is only read again while the configured file is missing.
                TryDelete(Paths.JsonDb);
            }
            else
            {
                // Written as UTF-8 without a byte-order mark.
                Codec.WriteAtomic(Paths.JsonDb, Codec.DbJson(Sorted()), new UTF8Encoding(false));
                TryDelete(Paths.CsvDb);
            }
        }

        IEnumerable<FleetRecord> Sorted()
        {
            // Oldest test first, with ties broken by ordinal ReportId and then battery index, so
            // output order does not depend on the order rows were merged.
            return records.OrderBy(r => r.TestedUtc).ThenBy(r => r.ReportId, StringComparer.Ordinal)
                .ThenBy(r => r.BatteryIndex);
        }

        public void LoadSettings()
        {
            if (InMemory) return;
            try
            {
                // A missing settings file leaves the current values in place.
                if (!File.Exists(Paths.Settings)) return;
                object o = Json.Parse(File.ReadAllText(Paths.Settings, Encoding.UTF8));
                double? w = Json.Num(o, "wearThreshold");
                double? c = Json.Num(o, "cycleThreshold");
                // A missing or out-of-range value keeps the current setting; in-range values are
                // truncated, so 20.7 becomes 20.
                if (w.HasValue && w.Value >= 5 && w.Value <= 90) Settings.WearThreshold = (int)w.Value;
                if (c.HasValue && c.Value >= 50 && c.Value <= 5000) Settings.CycleThreshold = (int)c.Value;
                // Any value other than "csv", in any letter case, selects JSON, including a
                // missing key.
                Settings.Format = string.Equals(Json.Str(o, "databaseFormat"), "csv", StringComparison.OrdinalIgnoreCase)
                    ? DbFormat.Csv : DbFormat.Json;
            }
            catch (IOException) { /* keep defaults */ }
            catch (UnauthorizedAccessException) { /* keep defaults */ }
            catch (FormatException) { /* keep defaults */ }
        }

        public void SaveSettings()
        {
            if (InMemory) return;
            // Writes the same three keys that LoadSettings reads back.
            var o = new JsonObject { { "wearThreshold", Settings.WearThreshold }, { "cycleThreshold", Settings.CycleThreshold },
                { "databaseFormat", Settings.Format == DbFormat.Csv ? "csv" : "json" } };
            Codec.WriteAtomic(Paths.Settings, Json.Serialize(o, true) + "\n", new UTF8Encoding(false));
        }

        // Insert or replace keyed by the record key; an existing row is replaced only
        // by a newer test report, as a whole unit.
        void Merge(FleetRecord r, ImportResult res)
        {
            int existing = records.FindIndex(x => x.Key == r.Key);
            if (existing < 0)
            {
                records.Add(r);
                if (res != null) res.Added++;
                return;
            }
            // Only a strictly newer test replaces a row; an equal TestedUtc counts as a duplicate
            // and the earlier row stays.
            if (r.TestedUtc > records[existing].TestedUtc)
            {
                records[existing] = r;
                if (res != null) res.Updated++;
            }
            else if (res != null)
                res.Duplicates++;
        }

        public void Add(LaptopReport report, ImportResult res)
        {
            // Each battery in the report becomes its own row and is merged separately.
            foreach (FleetRecord r in report.ToRecords()) Merge(r, res);
        }

        public void AddRange(IEnumerable<FleetRecord> rows, ImportResult res)
        {
            foreach (FleetRecord r in rows) Merge(r, res);
        }

        public int Remove(IEnumerable<FleetRecord> rows)
        {
            // Matching is by key, not by reference, and the set makes repeated keys in the input
            // harmless; the return value is the number of rows removed.
            HashSet<string> keys = new HashSet<string>(rows.Select(r => r.Key));
            return records.RemoveAll(r => keys.Contains(r.Key));
        }

        public void Clear() { records.Clear(); }

        // Reads import files and folders. A file that is not a report is skipped and
        // counted, not treated as an error.
        public static ImportResult ReadPaths(IEnumerable<string> paths, List<FleetRecord> into)
        {
            // Rows are only appended to the list here; counts of added and updated rows come
            // later, from AddRange.
            ImportResult res = new ImportResult();
            foreach (string root in paths)
            {
                if (res.Truncated) break;
                if (Directory.Exists(root)) Walk(root, res, into, 0);
                else if (File.Exists(root)) ReadFile(root, res, into);
            }
            return res;
        }

        static void Walk(string dir, ImportResult res, List<FleetRecord> into, int depth)
        {
            // The root is depth 0, so folders more than 12 levels below it are not read.
            if (depth > 12 || res.Truncated) return;
            // Empty defaults let a folder that cannot be listed be skipped instead of failing the
            // scan.
            string[] files = new string[0], dirs = new string[0];
            try { files = Directory.GetFiles(dir); }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException) { /* skip */ }
            // Files and subfolders are visited in case-insensitive name order, so repeated scans
            // read files in the same order.
            foreach (string f in files.OrderBy(x => x, StringComparer.OrdinalIgnoreCase))
            {
                string ext = Path.GetExtension(f).ToLowerInvariant();
                if (ext != ".json" && ext != ".csv") continue;
                if (res.FilesSeen >= MaxFiles) { res.Truncated = true; return; }
                ReadFile(f, res, into);
            }
            try { dirs = Directory.GetDirectories(dir); }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException) { /* skip */ }
            foreach (string d in dirs.OrderBy(x => x, StringComparer.OrdinalIgnoreCase))
            {
                try
                {
                    // If the folder's attributes cannot be read, the folder is skipped.
                    if ((new DirectoryInfo(d).Attributes & FileAttributes.ReparsePoint) != 0) continue; // links and junctions are not followed
                }
                catch (IOException) { continue; }
                Walk(d, res, into, depth + 1);
            }
        }

        static void ReadFile(string path, ImportResult res, List<FleetRecord> into)
        {
            // Counted before any read, so files that fail or are not reports still count toward
            // MaxFiles.
            res.FilesSeen++;
            try
            {
                FileInfo fi = new FileInfo(path);
                // Files above Codec.MaxFileBytes are counted as non-reports without being read.
                if (fi.Length > Codec.MaxFileBytes) { res.NotReports++; return; } // not a report
                string text = Codec.ReadSmall(path);
                if (path.EndsWith(".csv", StringComparison.OrdinalIgnoreCase))
                {
                    List<FleetRecord> rows = Codec.ParseCsv(text);
                    if (rows == null) { res.NotReports++; return; }
                    res.Reports++;
                    into.AddRange(rows);
                    return;
                }
                // .json file: a battery-readout report or the database format.
                // Anything else is not a report.
                string body = text.TrimStart('\uFEFF', ' ', '\r', '\n', '\t');
                if (!body.StartsWith("{", StringComparison.Ordinal)) { res.NotReports++; return; }
                // A report is read whole or not at all.
                LaptopReport rep;
                // A null report means the object is not a battery-readout report, so the database
                // JSON format is tried next.
                try { rep = Codec.ParseReport(text); }
                catch (FormatException) { res.NotReports++; return; }
                if (rep == null)
                {
                    List<FleetRecord> db = null;
                    try { db = Codec.ParseDbJson(text); } catch (FormatException) { /* not either format */ }
                    if (db == null) { res.NotReports++; return; }
                    res.Reports++;
                    into.AddRange(db);
                    return;
                }
                // A report without an id gets one derived from its full text, so the same file
                // always receives the same id.
                if (rep.ReportId == null) rep.ReportId = "BR-" + StableId(text);
                res.Reports++;
                into.AddRange(rep.ToRecords());
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is System.Security.SecurityException || ex is NotSupportedException)
            {
                // Failed counts every failure, but only the first five messages are kept.
                res.Failed++; if (res.Errors.Count < 5) res.Errors.Add(ex.Message);
            }
        }

        static string StableId(string text)
        {
            using (SHA1 sha = SHA1.Create())
            {
                byte[] h = sha.ComputeHash(Encoding.UTF8.GetBytes(text));
                // The first 5 bytes of the SHA-1 hash become 10 uppercase hex characters once the
                // dashes are removed.
                return BitConverter.ToString(h, 0, 5).Replace("-", "");
            }
        }

        static void TryDelete(string path)
        {
            try { if (File.Exists(path)) File.Delete(path); }
            catch (IOException) { /* keep the old file */ }
            catch (UnauthorizedAccessException) { /* keep the old file */ }
        }
    }
}
