using System.Web.Script.Serialization;
using LanmeLio.Kit;

namespace LanmeLio.Fleet
{
    /// <summary>
    /// Unknown is value 0, so a default or unset Verdict reads as Unknown.
    /// </summary>
    internal enum Verdict { Unknown, Ok, Watch, Replace }
    internal enum SortBy { Status, Label, Laptop, Part, Chemistry, Design, Full, Wear, Cycles, Tested }
    internal enum FleetFilter { All, Replace, Ok }
    internal enum DbFormat { Json, Csv }
}
