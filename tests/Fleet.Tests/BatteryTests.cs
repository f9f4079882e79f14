/*
 * These tests run the battery collector with a powercfg script from a stubs folder put first on
 * PATH. BATTERY_REPORT is set or cleared for each test body. WithStandIn restores both variables
 * afterwards. The tests also check that the built-in demo fleet, loaded into a database, yields
 * Replace, Watch and Ok verdicts.
 */
using System;
using System.IO;
using System.Linq;
using LanmeLio.Fleet;
using Xunit;

namespace Fleet.Tests
{
    // One class, so the tests that change PATH and BATTERY_REPORT never run in parallel.
    public class BatteryTests
    {
        static void WithStandIn(string batteryReport, Action body)
        {
            // This walks up from the test binary folder, one parent at a time, until a folder
            // holds stubs/powercfg.
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            while (!File.Exists(Path.Combine(dir, "stubs", "powercfg"))) dir = Path.GetDirectoryName(dir.TrimEnd(Path.DirectorySeparatorChar));
            string path = Environment.GetEnvironmentVariable("PATH"), report = Environment.GetEnvironmentVariable("BATTERY_REPORT");
            // Prepending the stubs folder means a program started by the name powercfg is found
            // there before any system copy.
            Environment.SetEnvironmentVariable("PATH", Path.Combine(dir, "stubs") + Path.PathSeparator + path);
            Environment.SetEnvironmentVariable("BATTERY_REPORT", batteryReport);
            // The finally block puts both variables back even when an assertion throws, so the
            // next test sees the original PATH.
            try { body(); }
            finally
            {
                Environment.SetEnvironmentVariable("PATH", path);
                Environment.SetEnvironmentVariable("BATTERY_REPORT", report);
            }
        }

        [Fact]
        public void ReadsTheBatteryThroughPowercfgWithoutSerialOrComputerName()
        {
            // Passing null removes BATTERY_REPORT for the duration of the body.
            WithStandIn(null, delegate
            {
                ThisPc pc = Collector.Collect();
                Assert.True(pc.HasBattery);
                Assert.Null(pc.Problem);
                Assert.Equal("Latitude 5410", pc.Report.Model);
                BatteryEntry b = pc.Report.Batteries.Single();
                // Wear is compared to one decimal place.
                Assert.Equal(31.0, b.Wear.Value, 1);
                Assert.Equal(612, b.Cycles);
                string json = Codec.ReportJson(pc.Report);
                // The serial number and the computer name must not appear anywhere in the report
                // JSON.
                Assert.DoesNotContain("29KR4831", json);
                Assert.DoesNotContain("DESKTOP-7KQ2M9X", json);
            });
        }

        [Fact]
        public void AReportWithoutBatteryGivesTheProblem()
        {
            // A unique temp name keeps runs apart. The XML has system information but an empty
            // Batteries element.
            string xml = Path.Combine(Path.GetTempPath(), "no-battery-" + Guid.NewGuid().ToString("N") + ".xml");
            File.WriteAllText(xml, "<BatteryReport xmlns=\"http://schemas.microsoft.com/battery/2012\"><SystemInformation>" +
                "<SystemManufacturer>Dell Inc.</SystemManufacturer><SystemProductName>OptiPlex 7090</SystemProductName>" +
                "</SystemInformation><Batteries /></BatteryReport>");
            try
            {
                WithStandIn(xml, delegate
                {
                    ThisPc pc = Collector.Collect();
                    Assert.False(pc.HasBattery);
                    Assert.Equal("No laptop battery was found.", pc.Problem);
                });
            }
            finally { File.Delete(xml); }
        }

        [Fact]
        public void DemoFleetHoldsTwentyFiveLaptopsWithEachVerdict()
        {
            var reports = DemoFleet.Reports();
            Assert.Equal(25, reports.Select(r => r.ReportId).Distinct().Count());
            // Every demo report is marked as demo and carries an ID in the accepted report-ID
            // form.
            Assert.All(reports, r => Assert.True(r.Demo && Health.LooksLikeReportId(r.ReportId)));
            var db = new FleetDb(true);
            foreach (LaptopReport r in reports) db.Add(r, null);
            var verdicts = db.Records.Select(r => Health.Judge(r, db.Settings)).ToList();
            Assert.Contains(Verdict.Replace, verdicts);
            Assert.Contains(Verdict.Watch, verdicts);
            Assert.Contains(Verdict.Ok, verdicts);
        }
    }
}
