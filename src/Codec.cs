/*
 * Converts battery test results to and from three forms: a per-laptop JSON report, a fleet
 * database JSON with one record per battery, and a CSV export. Writers build JsonObject trees or
 * CSV text and pass them to WriteAtomic, which writes a .tmp sibling and then swaps it into place.
 * Readers parse with Json or ReadCsv and return null when the format marker or required headers do
 * not match. Every text field goes through Health.Clean with a per-field limit, and every number
 * goes through Capacity or CycleCount, so out-of-range values become null. ReadSmall caps what may
 * be read at 4 MB.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using LanmeLio.Kit;

namespace LanmeLio.Fleet
{
    // Report file, database file and CSV (opens correctly in Excel, comma or semicolon).
    // Written atomically: temporary file, replace, then only delete any previous file.
    internal static class Codec
    {
        public const string ReportFormat = "lanmelio-battery-report";
        public const string DbFormatName = "lanmelio-battery-fleet";
        /// <summary>
        /// 4 * 1024 * 1024 = 4,194,304 bytes; ReadSmall rejects any file longer than this before
        /// reading its content.
        /// </summary>
        public const long MaxFileBytes = 4 * 1024 * 1024;       // single file 4 MB
        /// <summary>
        /// JSON files are written without a byte order mark; the CSV uses the BOM variant so
        /// spreadsheet programs detect UTF-8.
        /// </summary>
        static readonly UTF8Encoding Utf8NoBom = new UTF8Encoding(false);
        static readonly UTF8Encoding Utf8Bom = new UTF8Encoding(true);

        /// <summary>
        /// Csv writes its row cells in this same order, and ParseCsv finds columns by these exact
        /// names (case-insensitive), so a renamed header here also stops ParseCsv from reading that
        /// column.
        /// </summary>
        public static readonly string[] CsvHeader = new[] {
            "Status","Reason","Asset tag","Report ID","Battery #","Maker","Model","Product code",
            "Battery maker","Battery part","Chemistry","Design capacity (mWh)","Full charge capacity (mWh)",
            "Design capacity (Wh)","Full charge capacity (Wh)","Wear %","Cycles","Tested (UTC)"
        };

        // ---------------- Report ----------------
        public static string ReportJson(LaptopReport r)
        {
            // Wear is rounded to one decimal (23.456 becomes 23.5) and written as null when
            // unknown; capacities and cycles are written as they are.
            var bats = new List<object>();
            foreach (var b in r.Batteries)
                bats.Add(new JsonObject {
                    { "manufacturer", b.Manufacturer }, { "partName", b.PartName },
                    { "chemistry", b.Chemistry }, { "designCapacityMWh", b.DesignMWh },
                    { "fullChargeCapacityMWh", b.FullMWh },
                    { "wearPercent", b.Wear.HasValue ? (object)Math.Round(b.Wear.Value, 1) : null },
                    { "cycleCount", b.Cycles }
                });
            // The timestamp pattern with a literal Z is also the first pattern ParseDate tries, so
            // written reports read back exactly.
            var o = new JsonObject {
                { "format", ReportFormat }, { "version", 1 }, { "reportId", r.ReportId },
                { "assetTag", r.AssetTag ?? "" },
                { "testedAt", r.TestedUtc.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture) },
                { "laptop", new JsonObject { { "maker", r.Maker }, { "model", r.Model }, { "productCode", r.ProductCode } } },
                { "batteries", bats },
                { "app", AppInfo.ProductName + " " + AppInfo.Version },
                { "privacy", "No serial numbers, user or computer names. The report ID is random." }
            };
            // The demo key is only written when true, so normal reports do not carry it.
            if (r.Demo) o["demo"] = true;
            return Json.Serialize(o, true) + "\n";
        }

        public static void WriteReport(LaptopReport r, string path)
        {
            WriteAtomic(path, ReportJson(r), Utf8NoBom);
        }

        // Clear, safe name for the file save dialog.
        public static string ReportFileName(LaptopReport r)
        {
            // The fallback to Maker and then "laptop" applies only to null; an empty Model is
            // kept, and Safe turns it into "x".
            string model = Safe(r.Model ?? r.Maker ?? "laptop", 40);
            // The asset tag names the file when it is non-empty; otherwise the random report ID is
            // used.
            string tag = Safe(string.IsNullOrEmpty(r.AssetTag) ? r.ReportId : r.AssetTag, 30);
            return "battery-report_" + model + "_" + tag + ".json";
        }
        /// <summary>
        /// Keeps ASCII letters and digits and collapses each run of other characters into one
        /// hyphen; last starts as '-' so leading junk emits nothing. Example: "ThinkPad X1 (Gen 9)"
        /// gives "ThinkPad-X1-Gen-9", because the space before "(" already produced the hyphen and
        /// ")" leaves one trailing hyphen that is then trimmed.
        /// </summary>
        static string Safe(string s, int max)
        {
            var sb = new StringBuilder(); char last = '-';
            foreach (char ch in s)
            {
                bool good = char.IsLetterOrDigit(ch) && ch < 128;
                if (good) { sb.Append(ch); last = ch; }
                else if (last != '-') { sb.Append('-'); last = '-'; }
            }
            string t = sb.ToString().Trim('-');
            // Cutting at max can end on a hyphen, so the result is trimmed again.
            if (t.Length > max) t = t.Substring(0, max).Trim('-');
            return t.Length == 0 ? "x" : t;
        }

        // Accept only our format; every value is cleaned and bounded.
        public static LaptopReport ParseReport(string json)
        {
            // Any JSON whose root is not an object yields null.
            var root = Json.Parse(json) as IDictionary<string, object>;
            if (root == null) return null;
            string fmt = Json.Str(root, "format");
            if (!string.Equals(fmt, ReportFormat, StringComparison.OrdinalIgnoreCase)) return null;
            var r = new LaptopReport();
            r.ReportId = Health.Clean(Json.Str(root, "reportId"), 40);
            // An ID that fails the check does not reject the report; the report is kept with a
            // null ID.
            if (!Health.LooksLikeReportId(r.ReportId)) r.ReportId = null;
            r.AssetTag = Health.Clean(Json.Str(root, "assetTag"), 40);
            r.Demo = Json.Bool(root, "demo");
            // A missing or unreadable date becomes DateTime.MinValue, which Csv writes as an empty
            // cell.
            r.TestedUtc = ParseDate(Json.Str(root, "testedAt")) ?? DateTime.MinValue;
            var lap = Json.Obj(root, "laptop");
            r.Maker = Health.Clean(Json.Str(lap, "maker"), 60);
            r.Model = Health.Clean(Json.Str(lap, "model"), 80);
            r.ProductCode = Health.Clean(Json.Str(lap, "productCode"), 40);
            foreach (var be in Json.Arr(root, "batteries"))
            {
                var b = new BatteryEntry();
                b.Manufacturer = Health.Clean(Json.Str(be, "manufacturer"), 60);
                b.PartName = Health.Clean(Json.Str(be, "partName"), 60);
                b.Chemistry = Health.Clean(Json.Str(be, "chemistry"), 20);
                b.DesignMWh = Capacity(Json.Num(be, "designCapacityMWh"));
                b.FullMWh = Capacity(Json.Num(be, "fullChargeCapacityMWh"));
                b.Cycles = CycleCount(Json.Num(be, "cycleCount"));
                r.Batteries.Add(b);
                // At most four batteries are kept; any later entries in the array are ignored.
                if (r.Batteries.Count >= 4) break;          // four batteries is plenty
            }
            // A report without a single battery entry is rejected as a whole.
            if (r.Batteries.Count == 0) return null;
            return r;
        }

        // Only realistic values (one pack); anything else counts as unknown.
        public static long? Capacity(double? v)
        {
            // Accepts 500 to 500000 mWh inclusive and rounds, so 45123.6 gives 45124, while 400,
            // NaN or infinity give null.
            if (!v.HasValue || double.IsNaN(v.Value) || v.Value < 500 || v.Value > 500000) return null;
            return (long)Math.Round(v.Value);
        }
        public static int? CycleCount(double? v)
        {
            // Accepts 0 to 20000. Math.Round uses round-half-to-even, so 12.5 gives 12 and 13.5
            // gives 14.
            if (!v.HasValue || double.IsNaN(v.Value) || v.Value < 0 || v.Value > 20000) return null;
            return (int)Math.Round(v.Value);
        }

        // ---------------- Dates --
        public static DateTime? ParseDate(string s)
        {
            if (string.IsNullOrWhiteSpace(s)) return null;
            DateTime dt;
            string[] fmts = { "yyyy-MM-dd'T'HH:mm:ss'Z'", "yyyy-MM-dd'T'HH:mm:ssK", "yyyy-MM-dd HH:mm", "yyyy-MM-dd HH:mm:ss", "yyyy-MM-dd" };
            // Text without an offset is assumed to be UTC, and text with an offset is converted,
            // so 10:00 at +02:00 becomes 08:00 UTC.
            if (DateTime.TryParseExact(s.Trim(), fmts, CultureInfo.InvariantCulture,
                DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out dt))
                return DateTime.SpecifyKind(dt, DateTimeKind.Utc);
            // Anything the exact patterns miss gets one lenient invariant-culture attempt before
            // giving up.
            if (DateTime.TryParse(s.Trim(), CultureInfo.InvariantCulture,
                DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out dt))
                return DateTime.SpecifyKind(dt, DateTimeKind.Utc);
            return null;
        }

        // ---------------- Database (portable file, one record per battery) ----------------
        public static string DbJson(IEnumerable<FleetRecord> records)
        {
            // One entry per record in input order; wear is not stored here.
            var list = new List<object>();
            foreach (var k in records)
                list.Add(new JsonObject {
                    { "reportId", k.ReportId }, { "battery", k.BatteryIndex }, { "assetTag", k.AssetTag ?? "" },
                    { "maker", k.Maker }, { "model", k.Model }, { "productCode", k.ProductCode },
                    { "manufacturer", k.Manufacturer }, { "partName", k.PartName }, { "chemistry", k.Chemistry },
                    { "designCapacityMWh", k.DesignMWh }, { "fullChargeCapacityMWh", k.FullMWh },
                    { "cycleCount", k.Cycles },
                    { "testedAt", k.TestedUtc.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture) }
                });
            return Json.Serialize(new JsonObject { { "format", DbFormatName }, { "version", 1 }, { "records", list } }, true) + "\n";
        }

        public static List<FleetRecord> ParseDbJson(string json)
        {
            var root = Json.Parse(json);
            // Only a wrong or missing format marker returns null; a file with zero usable records
            // returns an empty list.
            if (!string.Equals(Json.Str(root, "format"), DbFormatName, StringComparison.OrdinalIgnoreCase)) return null;
            var res = new List<FleetRecord>();
            foreach (var o in Json.Arr(root, "records"))
            {
                var r = new FleetRecord();
                r.ReportId = Health.Clean(Json.Str(o, "reportId"), 40);
                // Unlike ParseReport, a record with an unrecognised report ID is dropped rather
                // than kept.
                if (!Health.LooksLikeReportId(r.ReportId)) continue;
                // Battery numbers outside 1 to 9 or missing default to 1; a fraction is truncated
                // by the cast, so 2.7 gives 2.
                double? bi = Json.Num(o, "battery"); r.BatteryIndex = bi.HasValue && bi.Value >= 1 && bi.Value <= 9 ? (int)bi.Value : 1;
                r.AssetTag = Health.Clean(Json.Str(o, "assetTag"), 40);
                r.Maker = Health.Clean(Json.Str(o, "maker"), 60);
                r.Model = Health.Clean(Json.Str(o, "model"), 80);
                r.ProductCode = Health.Clean(Json.Str(o, "productCode"), 40);
                r.Manufacturer = Health.Clean(Json.Str(o, "manufacturer"), 60);
                r.PartName = Health.Clean(Json.Str(o, "partName"), 60);
                r.Chemistry = Health.Clean(Json.Str(o, "chemistry"), 20);
                r.DesignMWh = Capacity(Json.Num(o, "designCapacityMWh"));
                r.FullMWh = Capacity(Json.Num(o, "fullChargeCapacityMWh"));
                r.Cycles = CycleCount(Json.Num(o, "cycleCount"));
                r.TestedUtc = ParseDate(Json.Str(o, "testedAt")) ?? DateTime.MinValue;
                res.Add(r);
            }
            return res;
        }

        // ---------------- CSV writing (comma separated, UTF-8 BOM) ----------------
        public static string Csv(IEnumerable<FleetRecord> records, FleetSettings s)
        {
            var sb = new StringBuilder();
            // Header cells pass text=false, so they are quoted when needed but never get the
            // formula prefix.
            sb.Append(string.Join(",", CsvHeader.Select(h => Cell(h, false)))).Append("\r\n");
            foreach (var r in records)
            {
                // Status and Reason come from Health with the given settings, so the same records
                // can export with different verdicts under different settings.
                double? w = r.Wear;
                // Numeric cells skip Cell because invariant digits contain no comma or quote. Wh
                // is mWh / 1000 with two decimals, so 45124 gives "45.12". The date uses
                // "yyyy-MM-dd HH:mm", which ParseDate accepts when the file is read back.
                var row = new[] {
                    Cell(Health.VerdictText(Health.Judge(r, s)), true), Cell(Health.Reason(r, s), true),
                    Cell(r.AssetTag, true), Cell(r.ReportId, true), r.BatteryIndex.ToString(CultureInfo.InvariantCulture),
                    Cell(r.Maker, true), Cell(r.Model, true), Cell(r.ProductCode, true),
                    Cell(r.Manufacturer, true), Cell(r.PartName, true), Cell(r.Chemistry, true),
                    r.DesignMWh.HasValue ? r.DesignMWh.Value.ToString(CultureInfo.InvariantCulture) : "",
                    r.FullMWh.HasValue ? r.FullMWh.Value.ToString(CultureInfo.InvariantCulture) : "",
                    r.DesignMWh.HasValue ? (r.DesignMWh.Value / 1000.0).ToString("0.00", CultureInfo.InvariantCulture) : "",
                    r.FullMWh.HasValue ? (r.FullMWh.Value / 1000.0).ToString("0.00", CultureInfo.InvariantCulture) : "",
                    w.HasValue ? w.Value.ToString("0.0", CultureInfo.InvariantCulture) : "",
                    r.Cycles.HasValue ? r.Cycles.Value.ToString(CultureInfo.InvariantCulture) : "",
                    r.TestedUtc == DateTime.MinValue ? "" : r.TestedUtc.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture)
                };
                // Rows end in CRLF, matching the header line.
                sb.Append(string.Join(",", row)).Append("\r\n");
            }
            return sb.ToString();
        }

        public static void WriteCsv(IEnumerable<FleetRecord> records, FleetSettings s, string path)
        {
            WriteAtomic(path, Csv(records, s), Utf8Bom);
        }

        // Excel may interpret formulas. In free text fields we neutralise
        // leading = + - @ and TAB/CR. Summary only: the header stays plain text.
        static string Cell(string v, bool text)
        {
            // Null and empty both become an empty cell.
            if (string.IsNullOrEmpty(v)) return "";
            // A leading apostrophe goes before = + - @, tab or CR, so a text value "-5" is written
            // as '-5; ParseCsv removes that apostrophe again.
            if (text && "=+-@\t\r".IndexOf(v[0]) >= 0) v = "'" + v; // prevent formulas, harmless output
            // Quoting is needed for commas, quotes, line breaks and leading or trailing spaces,
            // and inner quotes are doubled, so He said "hi" becomes "He said ""hi""".
            bool q = v.IndexOfAny(new[] { ',', '"', '\r', '\n' }) >= 0 || v.StartsWith(" ", StringComparison.Ordinal) || v.EndsWith(" ", StringComparison.Ordinal);
            return q ? "\"" + v.Replace("\"", "\"\"") + "\"" : v;
        }

        // ---------------- CSV reading (comma or semicolon) ----------------
        public static List<string[]> ReadCsv(string text)
        {
            var rows = new List<string[]>();
            if (string.IsNullOrEmpty(text)) return rows;
            // A leading BOM character is dropped so that it does not end up in the first header
            // name.
            if (text[0] == '\uFEFF') text = text.Substring(1);
            int nl = text.IndexOfAny(new[] { '\r', '\n' });
            string firstLine = nl < 0 ? text : text.Substring(0, nl);
            // The separator is chosen from the first line only: more semicolons than commas gives
            // ';', and a tie gives ','.
            char sep = firstLine.Count(c => c == ';') > firstLine.Count(c => c == ',') ? ';' : ',';
            var row = new List<string>(); var sb = new StringBuilder(); bool q = false;
            for (int i = 0; i < text.Length; i++)
            {
                char ch = text[i];
                if (q)
                {
                    // Inside quotes a doubled quote yields one literal quote and a single quote
                    // ends quoting; separators and line breaks inside quotes stay in the field.
                    if (ch == '"') { if (i + 1 < text.Length && text[i + 1] == '"') { sb.Append('"'); i++; } else q = false; }
                    else sb.Append(ch);
                }
                else if (ch == '"' && sb.Length == 0) q = true;
                else if (ch == sep) { row.Add(sb.ToString()); sb.Clear(); }
                else if (ch == '\r' || ch == '\n')
                {
                    // CRLF counts as a single break; a lone CR or LF also ends the row.
                    if (ch == '\r' && i + 1 < text.Length && text[i + 1] == '\n') i++;
                    row.Add(sb.ToString()); sb.Clear();
                    // Rows holding a single empty field, i.e. blank lines, are skipped.
                    if (row.Count > 1 || row[0].Length > 0) rows.Add(row.ToArray());
                    row = new List<string>();
                }
                else sb.Append(ch);
            }
            // Saves the last row when the text does not end in a line break.
            if (sb.Length > 0 || row.Count > 0) { row.Add(sb.ToString()); if (row.Count > 1 || row[0].Length > 0) rows.Add(row.ToArray()); }
            return rows;
        }

        public static bool IsFleetCsv(List<string[]> rows)
        {
            if (rows.Count == 0) return false;
            // Header names are trimmed and compared ignoring case; both columns must be present.
            var head = rows[0].Select(x => x.Trim()).ToList();
            return head.Contains("Report ID", StringComparer.OrdinalIgnoreCase)
                && head.Contains("Design capacity (mWh)", StringComparer.OrdinalIgnoreCase);
        }

        public static List<FleetRecord> ParseCsv(string text)
        {
            var rows = ReadCsv(text);
            if (!IsFleetCsv(rows)) return null;
            var head = rows[0].Select(x => x.Trim()).ToArray();
            Func<string[], string, string> col = (row, name) =>
            {
                // Columns are found by header name, so column order and extra columns do not
                // matter; a missing column or a short row gives null.
                int i = Array.FindIndex(head, h => string.Equals(h, name, StringComparison.OrdinalIgnoreCase));
                if (i < 0 || i >= row.Length) return null;
                string v = row[i].Trim();
                // The apostrophe is only removed when the next character is one of the guarded
                // ones, so a plain value like 'abc keeps it.
                if (v.Length > 1 && v[0] == '\'' && "=+-@\t\r".IndexOf(v[1]) >= 0) v = v.Substring(1); // reverse the guard
                return v.Length > 0 ? v : null;
            };
            var res = new List<FleetRecord>();
            for (int n = 1; n < rows.Count; n++)
            {
                var row = rows[n];
                var r = new FleetRecord();
                r.ReportId = Health.Clean(col(row, "Report ID"), 40);
                if (!Health.LooksLikeReportId(r.ReportId)) continue;
                // Only an integer from 1 to 9 is accepted; "2.0" fails the integer parse and gives
                // 1.
                int bi; r.BatteryIndex = int.TryParse(col(row, "Battery #"), NumberStyles.Integer, CultureInfo.InvariantCulture, out bi) && bi >= 1 && bi <= 9 ? bi : 1;
                r.AssetTag = Health.Clean(col(row, "Asset tag"), 40);
                r.Maker = Health.Clean(col(row, "Maker"), 60);
                r.Model = Health.Clean(col(row, "Model"), 80);
                r.ProductCode = Health.Clean(col(row, "Product code"), 40);
                r.Manufacturer = Health.Clean(col(row, "Battery maker"), 60);
                r.PartName = Health.Clean(col(row, "Battery part"), 60);
                r.Chemistry = Health.Clean(col(row, "Chemistry"), 20);
                r.DesignMWh = Capacity(Number(col(row, "Design capacity (mWh)")));
                r.FullMWh = Capacity(Number(col(row, "Full charge capacity (mWh)")));
                r.Cycles = CycleCount(Number(col(row, "Cycles")));
                r.TestedUtc = ParseDate(col(row, "Tested (UTC)")) ?? DateTime.MinValue;
                res.Add(r);
            }
            return res;
        }

        static double? Number(string s)
        {
            if (string.IsNullOrWhiteSpace(s)) return null;
            double d;
            // Spaces are removed, so "45 124" reads as 45124; NumberStyles.Float has no thousands
            // separator, so "45,124" fails and becomes null.
            if (double.TryParse(s.Trim().Replace(" ", ""), NumberStyles.Float, CultureInfo.InvariantCulture, out d)) return d;
            return null;
        }

        // ---------------- Atomic writing ----------------
        public static void WriteAtomic(string path, string content, Encoding enc)
        {
            // Creates the target folder first so that both the temporary file and the final file
            // can be written.
            string dir = Path.GetDirectoryName(Path.GetFullPath(path));
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            // The temporary file sits next to the target, and any stale .tmp file is overwritten.
            string tmp = path + ".tmp";
            File.WriteAllText(tmp, content, enc);
            if (File.Exists(path))
            {
                // File.Replace swaps the new file in with no backup; if that fails with
                // IOException or is not supported, the old file is deleted and the temporary file
                // is moved into place.
                try { File.Replace(tmp, path, null); }
                catch (IOException) { File.Delete(path); File.Move(tmp, path); }
                catch (PlatformNotSupportedException) { File.Delete(path); File.Move(tmp, path); }
            }
            else File.Move(tmp, path);
        }

        public static string ReadSmall(string path)
        {
            var fi = new FileInfo(path);
            // FileInfo.Length is checked before any content is read, so a file over the limit
            // never gets loaded.
            if (fi.Length > MaxFileBytes) throw new IOException("The file is larger than 4 MB.");
            return File.ReadAllText(path, Encoding.UTF8);
        }
    }
}
