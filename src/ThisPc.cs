using System.Windows.Forms;
using LanmeLio.Kit;

namespace LanmeLio.Fleet
{
    // State of the test of this computer: machine data, its battery report and any problem.
    internal sealed class ThisPc
    {
        public MachineInfo Machine { get; set; }
        public LaptopReport Report { get; set; }
        public string Problem { get; set; }
        /// <summary>
        /// This is false both when no report exists and when the report lists no batteries.
        /// </summary>
        public bool HasBattery { get { return Report != null && Report.Batteries.Count > 0; } }
    }
}
