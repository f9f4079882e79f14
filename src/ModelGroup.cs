/*
 * Collapses fleet rows into one summary per GroupKey and builds links to battery and laptop pages.
 * Each group takes its identity fields from its newest row, counts Replace and Watch verdicts
 * under the given settings, and averages wear and cycles over the rows that report them. The
 * groups are then sorted so that those needing the most attention come first.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using LanmeLio.Kit;

namespace LanmeLio.Fleet
{
    // Rows of the same device model collapse into one group.
    internal sealed class ModelGroup
    {
        /// <summary>
        /// Copied from the group's newest row.
        /// </summary>
        public string Maker, Model, ProductCode, PartName, Manufacturer;
        /// <summary>
        /// First non-null capacity in input order, which need not come from the newest row.
        /// </summary>
        public long? DesignMWh;
        public int Count, Replace, Watch;
        public double? AvgWear;
        public double? AvgCycles;
        public int? MaxCycles;

        public string Laptop { get { return Health.Laptop(Maker, Model); } }

        public static List<ModelGroup> Build(IEnumerable<FleetRecord> rows, FleetSettings s)
        {
            var list = new List<ModelGroup>();
            foreach (IGrouping<string, FleetRecord> g in rows.GroupBy(r => r.GroupKey))
            {
                // OrderByDescending is stable, so among rows with equal TestedUtc the earliest in
                // input order is used.
                FleetRecord first = g.OrderByDescending(r => r.TestedUtc).First();
                // Rows without a value are left out, so the averages are null only when no row in
                // the group has one.
                var wear = g.Where(r => r.Wear.HasValue).Select(r => r.Wear.Value).ToList();
                var cy = g.Where(r => r.Cycles.HasValue).Select(r => r.Cycles.Value).ToList();
                list.Add(new ModelGroup
                {
                    Maker = first.Maker, Model = first.Model, ProductCode = first.ProductCode,
                    PartName = first.PartName, Manufacturer = first.Manufacturer,
                    DesignMWh = g.Select(r => r.DesignMWh).FirstOrDefault(d => d.HasValue),
                    Count = g.Count(),
                    Replace = g.Count(r => Health.Judge(r, s) == Verdict.Replace),
                    Watch = g.Count(r => Health.Judge(r, s) == Verdict.Watch),
                    AvgWear = wear.Count > 0 ? (double?)wear.Average() : null,
                    AvgCycles = cy.Count > 0 ? (double?)cy.Average() : null,
                    MaxCycles = cy.Count > 0 ? (int?)cy.Max() : null
                });
            }
            // Most Replace verdicts first, then most Watch, then largest group, then laptop name
            // ignoring case.
            return list.OrderByDescending(x => x.Replace).ThenByDescending(x => x.Watch)
                .ThenByDescending(x => x.Count).ThenBy(x => x.Laptop, StringComparer.OrdinalIgnoreCase).ToList();
        }

        // Battery page link with the model prefilled from the group's newest row.
        public string BatteryLink()
        {
            return FleetLinks.Battery(Maker, Model, ProductCode, PartName, DesignMWh);
        }
    }

    internal static class FleetLinks
    {
        public static string Battery(string maker, string model, string mtm, string partName, long? designMWh)
        {
            // The array holds name and value pairs.
            var p = SiteLinks.P(new[] { "maker", maker, "model", model, "mtm", mtm });
            string pn = Health.PartNumber(partName);
            if (pn != null) p["pn"] = pn;
            // Capacity is sent in whole watt-hours; 45000 mWh gives "45", and 56500 mWh gives "56"
            // because Math.Round rounds halves to even. Zero or negative capacity is left out.
            if (designMWh.HasValue && designMWh.Value > 0)
                p["wh"] = Math.Round(designMWh.Value / 1000.0).ToString(CultureInfo.InvariantCulture);
            return SiteLinks.Go("battery", p);
        }

        public static string Battery(FleetRecord r)
        {
            return Battery(r.Maker, r.Model, r.ProductCode, r.PartName, r.DesignMWh);
        }

        public static string Laptop(FleetRecord r)
        {
            return SiteLinks.Go("laptop", SiteLinks.P(new[] { "maker", r.Maker, "model", r.Model, "mtm", r.ProductCode }));
        }
    }
}
