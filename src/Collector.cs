using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Xml.Linq;
using LanmeLio.Kit;

namespace LanmeLio.Fleet
{
    // Reads this PC's battery from the report Windows writes with powercfg.
    // Serial numbers and the computer name in that report are never read.
    internal static class Collector
    {
        static readonly XNamespace Ns = "http://schemas.microsoft.com/battery/2012";
        const int TimeLimitMs = 30000;

        public static ThisPc Collect()
        {
            string path = Path.Combine(Path.GetTempPath(), "battery-report-" + Guid.NewGuid().ToString("N") + ".xml");
            try
            {
                RunPowercfg(path);
                if (!File.Exists(path)) throw new IOException("powercfg did not write the battery report.");
                XElement root = XDocument.Load(path).Root;
                XElement sys = root.Element(Ns + "SystemInformation");
                var r = new LaptopReport();
                r.ReportId = "BR-" + RandomHex(5);
                DateTime now = DateTime.UtcNow;
                r.TestedUtc = new DateTime(now.Year, now.Month, now.Day, now.Hour, now.Minute, now.Second, DateTimeKind.Utc);
                r.Maker = Health.Clean(Text(sys, "SystemManufacturer"), 60);
                r.Model = Health.Clean(Text(sys, "SystemProductName"), 80);
                // At most four batteries, as Codec keeps.
                foreach (XElement be in root.Elements(Ns + "Batteries").Elements(Ns + "Battery").Take(4))
                {
                    var b = new BatteryEntry();
                    b.PartName = Health.Clean(Text(be, "Id"), 60);
                    b.Manufacturer = Health.Clean(Text(be, "Manufacturer"), 60);
                    b.Chemistry = Health.Clean(Text(be, "Chemistry"), 20);
                    b.DesignMWh = Codec.Capacity(Number(be, "DesignCapacity"));
                    b.FullMWh = Codec.Capacity(Number(be, "FullChargeCapacity"));
                    b.Cycles = Codec.CycleCount(Number(be, "CycleCount"));
                    r.Batteries.Add(b);
                }
                var pc = new ThisPc { Machine = new MachineInfo { Maker = r.Maker, Model = r.Model }, Report = r };
                if (r.Batteries.Count == 0) pc.Problem = "No laptop battery was found.";
                return pc;
            }
            finally
            {
                try { File.Delete(path); } catch (IOException) { } catch (UnauthorizedAccessException) { }
            }
        }

        static void RunPowercfg(string output)
        {
            var psi = new ProcessStartInfo("powercfg", "/batteryreport /xml /output \"" + output + "\"")
            {
                UseShellExecute = false, CreateNoWindow = true
            };
            using (Process p = Process.Start(psi))
            {
                if (!p.WaitForExit(TimeLimitMs))
                {
                    try { p.Kill(); } catch (InvalidOperationException) { /* already ended */ }
                    throw new TimeoutException("powercfg did not finish within " + TimeLimitMs / 1000 + " seconds.");
                }
                if (p.ExitCode != 0) throw new IOException("powercfg /batteryreport failed with exit code " + p.ExitCode + ".");
            }
        }

        static string Text(XElement parent, string name)
        {
            XElement e = parent == null ? null : parent.Element(Ns + name);
            return e == null ? null : e.Value.Trim();
        }

        static double? Number(XElement parent, string name)
        {
            double d;
            string s = Text(parent, name);
            return s != null && double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out d) ? d : (double?)null;
        }

        static string RandomHex(int bytes)
        {
            byte[] b = new byte[bytes];
            using (RandomNumberGenerator rng = RandomNumberGenerator.Create()) rng.GetBytes(b);
            return BitConverter.ToString(b).Replace("-", "");
        }
    }
}
