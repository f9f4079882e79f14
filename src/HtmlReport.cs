/*
 * Turns a list of battery records into one standalone HTML page returned as a string. Build first
 * derives counts and averages from the rows, then writes inline CSS, a header that states the
 * thresholds, four summary tiles, a per-model table from ModelGroup.Build and a sorted per-battery
 * table, and ends with a footer. Every verdict comes from Health.Judge with the same settings, so
 * the tiles, chips and sort order agree with each other. Text from records and settings goes
 * through H before it is placed in markup, and Part and Tile are the helpers that build the
 * repeated pieces.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Text;

namespace LanmeLio.Fleet {

    /// <summary>Builds the shareable fleet health report: one self-contained HTML page with a summary,
    /// the by-model table and the full per-battery list. Printable to PDF from a browser.</summary>
    internal static class HtmlReport {

        /// <summary>
        /// If rows is empty, the tiles show "0" and dashes, and both tables keep their headings
        /// with empty bodies. The title date uses now as passed, while the header converts it with
        /// ToLocalTime.
        /// </summary>
        public static string Build(IList<FleetRecord> rows, FleetSettings s, string scope, DateTime now) {
            StringBuilder sb = new StringBuilder(32 * 1024);
            // Each row gets exactly one Verdict, so a row counted in bad is never also counted in
            // watch.
            int bad = rows.Count(r => Health.Judge(r, s) == Verdict.Replace);
            int watch = rows.Count(r => Health.Judge(r, s) == Verdict.Watch);
            // Rows with no wear or no cycle count are left out, so the averages cover only
            // reported values. For example, wears of 10, 30 and null average to 20.
            List<double> wears = rows.Where(r => r.Wear.HasValue).Select(r => r.Wear.Value).ToList();
            List<int> cycleList = rows.Where(r => r.Cycles.HasValue).Select(r => r.Cycles.Value).ToList();
            // One laptop can supply several rows that share a ReportId (see BatteryIndex below).
            // For that reason the tile caption counts distinct report IDs, while the tile value
            // counts rows.
            int laptops = rows.Select(r => r.ReportId).Distinct().Count();

            sb.Append("<!doctype html>\n<html lang=\"en\"><head><meta charset=\"utf-8\">\n");
            sb.Append("<meta name=\"viewport\" content=\"width=device-width, initial-scale=1\">\n");
            sb.Append("<title>Battery fleet report ").Append(H(now.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture))).Append("</title>\n");
            sb.Append("<style>\n");
            // These page rules only take effect when the page is printed or saved as PDF through
            // the print button.
            sb.Append("@page { size: A4 landscape; margin: 12mm; }\n");
            sb.Append("* { box-sizing: border-box; }\n");
            sb.Append("body { font: 13px/1.45 'Segoe UI', system-ui, -apple-system, Arial, sans-serif; color: #0c1220; background: #f6f7fb; margin: 0; padding: 24px; }\n");
            sb.Append(".sheet { max-width: 1180px; margin: 0 auto; background: #fff; border: 1px solid #e3e7ef; border-radius: 14px; padding: 28px 32px; }\n");
            sb.Append("header { display: flex; justify-content: space-between; align-items: flex-start; gap: 16px; border-bottom: 1px solid #e3e7ef; padding-bottom: 14px; margin-bottom: 18px; }\n");
            sb.Append("h1 { font-size: 22px; margin: 0 0 4px; }\nh2 { font-size: 16px; margin: 26px 0 10px; }\n");
            sb.Append(".muted { color: #5b6579; }\n.small { font-size: 11.5px; }\n");
            sb.Append(".tiles { display: grid; grid-template-columns: repeat(4, 1fr); gap: 12px; }\n");
            sb.Append(".tile { border: 1px solid #e3e7ef; border-radius: 10px; padding: 12px 14px; }\n");
            sb.Append(".tile b { display: block; font-size: 24px; line-height: 1.2; }\n.tile.bad b { color: #c53030; }\n");
            sb.Append("table { width: 100%; border-collapse: collapse; }\n");
            sb.Append("th { text-align: left; font-size: 11px; text-transform: uppercase; letter-spacing: .03em; color: #5b6579; border-bottom: 1.5px solid #cfd5e1; padding: 6px 8px; }\n");
            sb.Append("td { border-bottom: 1px solid #eef0f6; padding: 6px 8px; vertical-align: top; }\n");
            sb.Append("td.n, th.n { text-align: right; white-space: nowrap; }\n");
            // Keeps a table row on one printed page instead of splitting it across a page break.
            sb.Append("tr { break-inside: avoid; }\n");
            sb.Append(".chip { display: inline-block; border-radius: 99px; padding: 1px 9px; font-size: 11.5px; font-weight: 600; white-space: nowrap; }\n");
            // The battery table sets each chip's class from VerdictText. These colours therefore
            // apply only when that text is exactly one of these four names.
            sb.Append(".Replace { background: #fdeced; color: #c53030; }\n.Watch { background: #fef6e8; color: #b45309; }\n.OK { background: #e9f8f1; color: #0c995c; }\n.Unknown { background: #f1f3f7; color: #5b6579; }\n");
            sb.Append(".bar { display: inline-block; width: 60px; height: 6px; border-radius: 3px; background: #eef0f6; vertical-align: middle; margin-right: 6px; overflow: hidden; }\n");
            sb.Append(".bar i { display: block; height: 6px; border-radius: 3px; }\n");
            sb.Append("a { color: #4338ca; text-decoration: none; }\n");
            sb.Append(".print { float: right; border: 1px solid #e3e7ef; background: #fff; border-radius: 8px; padding: 6px 14px; font: inherit; cursor: pointer; }\n");
            sb.Append("footer { margin-top: 24px; border-top: 1px solid #e3e7ef; padding-top: 10px; }\n");
            // The print button is hidden in print output, so it does not show up in the PDF.
            sb.Append("@media print { body { background: #fff; padding: 0; } .sheet { border: 0; padding: 0; max-width: none; } .print { display: none; } a { color: #0c1220; } }\n");
            sb.Append("@media (max-width: 760px) { .tiles { grid-template-columns: repeat(2, 1fr); } body { padding: 8px; } .sheet { padding: 16px; } }\n");
            sb.Append("</style>\n</head><body><div class=\"sheet\">\n");

            sb.Append("<header><div><h1>Battery fleet report</h1><div class=\"muted\">")
              .Append(H(scope)).Append(" · created ").Append(H(now.ToLocalTime().ToString("d MMMM yyyy, HH:mm", CultureInfo.InvariantCulture)))
              .Append("</div>");
            // The thresholds come from settings. The cycle limit is written with invariant N0
            // grouping, so 1000 appears as "1,000".
            sb.Append("<div class=\"muted small\">Needs replacement: wear ").Append(s.WearThreshold).Append("% or more, or more than ")
              .Append(s.CycleThreshold.ToString("N0", CultureInfo.InvariantCulture)).Append(" charge cycles.</div></div>");
            sb.Append("<div><button class=\"print\" onclick=\"window.print()\">Print / Save as PDF</button></div></header>\n");

            sb.Append("<div class=\"tiles\">");
            Tile(sb, "Batteries", rows.Count.ToString(CultureInfo.InvariantCulture), Kit.Fmt.Plural(laptops, "laptop", "laptops"), false);
            // The rows.Count check avoids 0/0, which would give NaN. For example, 3 replacements
            // out of 40 batteries passes 7.5 to Health.Pct.
            Tile(sb, "Need replacement", bad.ToString(CultureInfo.InvariantCulture), rows.Count > 0 ? Health.Pct(100.0 * bad / rows.Count) + " of the fleet" : "", bad > 0);
            Tile(sb, "Average wear", wears.Count > 0 ? Health.Pct(wears.Average()) : "—", wears.Count > 0 ? "highest " + Health.Pct(wears.Max()) : "", false);
            // Average of ints returns a double, and Math.Round rounds halves to even by default.
            // So cycles of 300 and 301 average 300.5 and display as "300".
            Tile(sb, "Average cycles", cycleList.Count > 0 ? Math.Round(cycleList.Average()).ToString("N0", CultureInfo.InvariantCulture) : "—", cycleList.Count > 0 ? "highest " + cycleList.Max().ToString("N0", CultureInfo.InvariantCulture) : "", false);
            sb.Append("</div>\n");
            // This line appears only when at least one battery is judged Watch.
            if (watch > 0) sb.Append("<p class=\"muted small\">").Append(Kit.Fmt.Plural(watch, "more battery is", "more batteries are")).Append(" close to the limit (marked Watch).</p>\n");

            // Grouped
            List<ModelGroup> groups = ModelGroup.Build(rows, s);
            // Each ModelGroup becomes one row, and its counts and averages are shown as ModelGroup
            // computed them.
            sb.Append("<h2>By model and battery part</h2>\n<table><thead><tr><th>Laptop</th><th>Battery part</th><th class=\"n\">Batteries</th><th class=\"n\">Replace</th><th class=\"n\">Watch</th><th class=\"n\">Avg wear</th><th class=\"n\">Avg cycles</th><th></th></tr></thead><tbody>\n");
            foreach (ModelGroup m in groups) {
                sb.Append("<tr><td><b>").Append(H(m.Laptop)).Append("</b></td><td>").Append(H(Part(m.PartName, m.Manufacturer))).Append("</td>");
                sb.Append("<td class=\"n\">").Append(m.Count).Append("</td>");
                // A nonzero replacement count is wrapped in a red chip, and zero is written as
                // plain text.
                sb.Append("<td class=\"n\">").Append(m.Replace > 0 ? "<span class=\"chip Replace\">" + m.Replace + "</span>" : "0").Append("</td>");
                sb.Append("<td class=\"n\">").Append(m.Watch).Append("</td>");
                sb.Append("<td class=\"n\">").Append(m.AvgWear.HasValue ? Health.Pct(m.AvgWear.Value) : "—").Append("</td>");
                sb.Append("<td class=\"n\">").Append(m.AvgCycles.HasValue ? Math.Round(m.AvgCycles.Value).ToString("N0", CultureInfo.InvariantCulture) : "—").Append("</td>");
                // The link is encoded as an attribute value. An & becomes &amp;, which the browser
                // reads back as &.
                sb.Append("<td class=\"n\"><a href=\"").Append(H(m.BatteryLink())).Append("\">Find battery ›</a></td></tr>\n");
            }
            sb.Append("</tbody></table>\n");

            // All batteries
            sb.Append("<h2>All batteries</h2>\n<table><thead><tr><th>Status</th><th>Asset tag / ID</th><th>Laptop</th><th>Battery part</th><th>Chem.</th><th class=\"n\">Design</th><th class=\"n\">Full charge</th><th class=\"n\">Wear</th><th class=\"n\">Cycles</th><th class=\"n\">Tested</th></tr></thead><tbody>\n");
            // Rows are sorted by the Verdict's numeric value from high to low, so the order
            // follows the enum's values. Ties are broken by wear from high to low, where missing
            // wear counts as -1 and sorts after any reported wear, and then by label ignoring
            // case.
            foreach (FleetRecord r in rows.OrderByDescending(r2 => (int)Health.Judge(r2, s)).ThenByDescending(r2 => r2.Wear ?? -1).ThenBy(r2 => r2.Label, StringComparer.OrdinalIgnoreCase)) {
                Verdict v = Health.Judge(r, s);
                string vt = Health.VerdictText(v);
                double? w = r.Wear;
                // Only the wear bar uses this colour. Any verdict other than Replace or Watch,
                // Unknown included, gets green.
                string color = v == Verdict.Replace ? "#e5484d" : v == Verdict.Watch ? "#d97706" : "#10b26c";
                sb.Append("<tr><td><span class=\"chip ").Append(vt).Append("\">").Append(vt).Append("</span>");
                if (v == Verdict.Replace) sb.Append("<div class=\"muted small\">").Append(H(Health.Reason(r, s))).Append("</div>");
                // The line break is added only when an asset tag exists. The battery number is
                // shown only from 2 upward, so a laptop's first battery shows just its report ID.
                sb.Append("</td><td><b>").Append(H(r.AssetTag ?? "")).Append("</b>").Append(string.IsNullOrEmpty(r.AssetTag) ? "" : "<br>").Append("<span class=\"muted small\">").Append(H(r.ReportId)).Append(r.BatteryIndex > 1 ? " · battery " + r.BatteryIndex : "").Append("</span></td>");
                sb.Append("<td>").Append(H(r.Laptop)).Append(string.IsNullOrEmpty(r.ProductCode) ? "" : "<br><span class=\"muted small\">" + H(r.ProductCode) + "</span>").Append("</td>");
                sb.Append("<td>").Append(H(Part(r.PartName, r.Manufacturer))).Append("</td>");
                sb.Append("<td>").Append(H(r.Chemistry ?? "—")).Append("</td>");
                sb.Append("<td class=\"n\">").Append(H(Health.Wh(r.DesignMWh))).Append("</td>");
                sb.Append("<td class=\"n\">").Append(H(Health.Wh(r.FullMWh))).Append("</td>");
                sb.Append("<td class=\"n\">");
                // The bar width is capped at 100 and uses the invariant culture, so the CSS never
                // gets a comma decimal. For example, wear 112.4 gives width 100% and wear 37.6
                // gives 38%.
                if (w.HasValue) sb.Append("<span class=\"bar\"><i style=\"width:").Append(Math.Round(Math.Min(100, w.Value)).ToString(CultureInfo.InvariantCulture)).Append("%;background:").Append(color).Append("\"></i></span>").Append(Health.Pct(w.Value));
                else sb.Append("—");
                sb.Append("</td><td class=\"n\">").Append(r.Cycles.HasValue ? r.Cycles.Value.ToString("N0", CultureInfo.InvariantCulture) : "—").Append("</td>");
                // DateTime.MinValue marks a record with no test time and is shown as a dash.
                sb.Append("<td class=\"n\">").Append(r.TestedUtc == DateTime.MinValue ? "—" : r.TestedUtc.ToLocalTime().ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)).Append("</td></tr>\n");
            }
            sb.Append("</tbody></table>\n");

            // The footer link is built from AppInfo.SiteUrl and encoded like the other href
            // values.
            sb.Append("<footer class=\"muted small\">Wear = how much capacity the battery has lost since new (full-charge vs design capacity, as reported by Windows on each laptop). ")
              .Append("Reports contain no serial numbers: each laptop has a random report ID and an optional asset tag. ")
              .Append("Created with ").Append(H(Kit.AppInfo.ProductName)).Append(" — free from <a href=\"")
              .Append(H(Kit.AppInfo.SiteUrl("/apps/battery-fleet-manager"))).Append("\">lanmelio.com</a>.</footer>\n");
            sb.Append("</div></body></html>\n");
            return sb.ToString();
        }

        /// <summary>
        /// The label, value and caption are all encoded here, so callers pass plain text. The bad
        /// flag adds the class that turns the big number red.
        /// </summary>
        private static void Tile(StringBuilder sb, string label, string value, string caption, bool bad) {
            sb.Append("<div class=\"tile").Append(bad ? " bad" : "").Append("\"><span class=\"muted small\">").Append(H(label)).Append("</span><b>")
              .Append(H(value)).Append("</b><span class=\"muted small\">").Append(H(caption)).Append("</span></div>");
        }

        /// <summary>
        /// Joins the part name and the maker with " · ". Only a null maker falls back to the dash:
        /// (null, null) gives "—", while ("", "") gives an empty string. ("X", "") gives "X".
        /// </summary>
        public static string Part(string part, string maker) {
            if (string.IsNullOrEmpty(part)) return maker ?? "—";
            return string.IsNullOrEmpty(maker) ? part : part + " · " + maker;
        }

        /// <summary>
        /// A null string becomes empty before encoding. HtmlEncode also escapes quotes, which is
        /// why the same helper is used for text and for href attribute values.
        /// </summary>
        private static string H(string s) { return WebUtility.HtmlEncode(s ?? ""); }
    }
}
