using System;
using System.Collections.Generic;
using System.Globalization;
using LanmeLio.Kit;

namespace LanmeLio.Fleet
{
    // The sample fleet of a repair shop: fixed values, so the demo looks the same each time.
    internal static class DemoFleet
    {
        // Maker | model | product code | batteries "part,maker,chemistry,design mWh" separated by ';'.
        static readonly string[] Models =
        {
            "LENOVO|ThinkPad T14 Gen 2|20W0004GUS|5B10W13930,SMP,LiP,50490",
            "LENOVO|ThinkPad X1 Carbon Gen 9|20XW004JUS|5B10W13975,Sunwoda,LiP,57000",
            "LENOVO|ThinkPad E14 Gen 2|20TA002KUS|L19M3PD1,Celxpert,LiP,45000",
            "LENOVO|ThinkPad T480|20L5000UUS|01AV421,SMP,LiP,24048;SB10K97580,SANYO,LION,23480",
            "HP|HP EliteBook 840 G8 Notebook PC|336D5EA#ABD|BN03XL,LGC,LION,53000",
            "Dell Inc.|Latitude 5420|0A1F|DELL 7FHHV1A,BYD,LiP,54000",
            "Microsoft Corporation|Surface Laptop 4|Surface_Laptop_4_1952:1953|DYNM03,SMP,LiP,47400"
        };

        // Report ID | asset tag | model | days before today | time | "full mWh,cycles" per battery.
        static readonly string[] Laptops =
        {
            "85675EE8A8|SHOP-0101|0|2|09:12|47210,142",
            "63F6BC1499|SHOP-0102|0|3|10:40|44880,268",
            "A09ABBE313|SHOP-0103|0|5|14:05|36920,455",
            "C8169EAF97|SHOP-0104|1|6|11:30|53940,96",
            "8B126CAD13|SHOP-0105|1|8|15:20|38160,533",
            "C23E4C502F|SHOP-0106|1|9|09:45|49870,301",
            "2E8A679081|SHOP-0107|2|10|13:10|40110,210",
            "3E47D43391|SHOP-0108|2|12|16:35|29850,588",
            "13DF1B977B|SHOP-0109|2|13|10:05|35550,352",
            "86042669E9|SHOP-0110|3|14|09:25|21620,318;19950,402",
            "CC64FAC073|SHOP-0111|3|16|14:50|15870,611;20180,377",
            "085C135F18|SHOP-0112|4|17|11:15|50210,188",
            "09E05BBBA2|SHOP-0113|4|19|15:40|46370,274",
            "A5C69ACA16|SHOP-0114|4|20|10:30|41020,426",
            "8AF08D0930||4|22|13:55|51880,",
            "3CDA146843|SHOP-0116|5|23|09:05|51350,164",
            "8D828024A9|SHOP-0117|5|24|12:20|47020,297",
            "E6B40A2BAC|SHOP-0118|5|26|16:10|35640,489",
            "AEE80EAE89|SHOP-0119|5|27|11:45|49930,233",
            "AD70957C86|SHOP-0120|6|29|14:30|44910,121",
            "03D81FC64A||6|30|10:15|41230,347",
            "A110982168|SHOP-0122|0|33|15:05|46010,251",
            "34339517F3|SHOP-0123|1|35|09:50|51360,389",
            "AE9C5EDBBC|SHOP-0124|5|38|13:25|38050,402",
            "87C9F1650A|SHOP-0125|2|41|11:00|42390,77"
        };

        public static List<LaptopReport> Reports()
        {
            var list = new List<LaptopReport>();
            foreach (string row in Laptops) list.Add(Build(row));
            return list;
        }

        // Not one of the 25, so adding it to the demo fleet adds a row.
        public static ThisPc ThisLaptop()
        {
            LaptopReport r = Build("2ECDB94B52||0|1|08:30|38370,421");
            return new ThisPc { Machine = new MachineInfo { Maker = r.Maker, Model = r.Model }, Report = r };
        }

        static LaptopReport Build(string row)
        {
            string[] f = row.Split('|');
            string[] m = Models[int.Parse(f[2], CultureInfo.InvariantCulture)].Split('|');
            var r = new LaptopReport
            {
                ReportId = "BR-" + f[0], AssetTag = f[1].Length > 0 ? f[1] : null, Demo = true,
                Maker = m[0], Model = m[1], ProductCode = m[2],
                TestedUtc = DateTime.UtcNow.Date.AddDays(-int.Parse(f[3], CultureInfo.InvariantCulture))
                    + TimeSpan.ParseExact(f[4], "hh\\:mm", CultureInfo.InvariantCulture)
            };
            string[] parts = m[3].Split(';'), figures = f[5].Split(';');
            for (int i = 0; i < parts.Length; i++)
            {
                string[] p = parts[i].Split(','), n = figures[i].Split(',');
                r.Batteries.Add(new BatteryEntry
                {
                    PartName = p[0], Manufacturer = p[1], Chemistry = p[2],
                    DesignMWh = long.Parse(p[3], CultureInfo.InvariantCulture),
                    FullMWh = long.Parse(n[0], CultureInfo.InvariantCulture),
                    Cycles = n[1].Length > 0 ? int.Parse(n[1], CultureInfo.InvariantCulture) : (int?)null
                });
            }
            return r;
        }
    }
}
