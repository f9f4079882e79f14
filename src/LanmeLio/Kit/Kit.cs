/*
 * Shared helpers for the Windows Forms screens and the fleet code. Json reads text through
 * JavaScriptSerializer into dictionaries, lists and primitives and offers getters that tolerate
 * missing parts of that tree. It writes values back with its own serializer, so key order and
 * indentation follow the caller's objects. AppInfo and SiteLinks build site addresses from the
 * assembly's product name and query pairs, and Links hands them to the shell. KitProgram's
 * CaptureDir and Background flags decide whether a link failure may show a dialog, and LogError
 * appends exceptions to a file in the folder Fleet.Paths names.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Windows.Forms;
using System.Web.Script.Serialization;

namespace LanmeLio.Kit
{
    // Segoe Fluent Icons codes used here.
    internal static class Glyphs
    {
        /// <summary>
        /// Each value is a single character, shown as an icon only when drawn in that icon font.
        /// </summary>
        public const string Refresh = "\uE72C";
        public const string Play = "\uE768";
        public const string Stop = "\uE71A";
        public const string Globe = "\uE774";
        public const string More = "\uE712";
        public const string Save = "\uE74E";
        public const string Share = "\uE72D";
        public const string Copy = "\uE8C8";
        public const string Open = "\uE8E5";

        public const string Computer = "\uE7F8";
        public const string Battery = "\uE850";
        public const string Keyboard = "\uE765";
        public const string Camera = "\uE714";
        public const string Microphone = "\uE720";
        public const string Speaker = "\uE767";
        public const string Display = "\uE7F4";
        public const string Wifi = "\uE701";
        public const string Bluetooth = "\uE702";
        public const string Usb = "\uE88E";
        public const string HardDrive = "\uEDA2";
        public const string Memory = "\uE964";
        public const string Processor = "\uE950";

        public const string Settings    = "\uE713";
        public const string Shield      = "\uEA18";
        public const string Warning     = "\uE7BA";
        public const string Info        = "\uE946";
        public const string CheckMark   = "\uE73E";
        public const string Cancel      = "\uE711";
        public const string Cart        = "\uE7BF";
        public const string Link        = "\uE71B";
        public const string Plug        = "\uE83E";
        public const string Lightning   = "\uE945";
        public const string Fan         = "\uE9CA";
        public const string Temperature = "\uE9CA";
        public const string Chart       = "\uE9D2";
        public const string Clock       = "\uE823";
        public const string Mouse       = "\uE962";
        public const string Touchpad    = "\uEFA5";

        public const string Upload      = "\uE898";
        public const string Download    = "\uE896";
        public const string Help        = "\uE897";
        public const string Star        = "\uE734";
    }

    // Little vector figures drawn in place of an icon font glyph.
    internal enum MarkGlyph
    {
        Bolt,
        Magnifier,
        ArrowUp,
        Disk,
        Plug,
        Thermo,
        Usb,
        Wifi,
        Display,
        Info,
        Gauge,
        Pie,
        Chip,
        Alert,
        Keys,
        Scan,
        Bell,
        Pulse,
        Moon,
        Calibrate,
        BatteryCheck,
        Fleet,
    }

    /// <summary>
    /// Health.ToneOf maps Replace to Bad, Watch to Warn, Ok to Good and anything else to Neutral;
    /// that mapping never yields Info.
    /// </summary>
    internal enum Tone { Neutral, Good, Warn, Bad, Info }

    internal enum ButtonKind { Primary, Secondary, Link }

    internal enum ChartKind { Line, Bars }
    // JSON through the framework's serializer; every parse error becomes a FormatException.
    internal static class Json
    {
        public static object Parse(string text)
        {
            // MaxJsonLength is raised so large database files pass the serializer's default size
            // limit; the original exception stays as InnerException.
            try { return new JavaScriptSerializer { MaxJsonLength = int.MaxValue }.DeserializeObject(text); }
            catch (ArgumentException ex) { throw new FormatException(ex.Message, ex); }
            catch (InvalidOperationException ex) { throw new FormatException(ex.Message, ex); }
        }

        static object Get(object o, string key)
        {
            IDictionary<string, object> d = o as IDictionary<string, object>;
            object v;
            // Null both when o is not a JSON object and when the key is absent, so the getters
            // below can be used on missing parts of the tree.
            return d != null && d.TryGetValue(key, out v) ? v : null;
        }

        public static string Str(object o, string key) { return Get(o, key) as string; }
        /// <summary>
        /// A missing or non-boolean value reads as false; Arr likewise gives an empty sequence
        /// instead of null.
        /// </summary>
        public static bool Bool(object o, string key) { return Get(o, key) as bool? ?? false; }
        public static IDictionary<string, object> Obj(object o, string key) { return Get(o, key) as IDictionary<string, object>; }
        public static IEnumerable<object> Arr(object o, string key) { return Get(o, key) as IEnumerable<object> ?? new object[0]; }

        public static double? Num(object o, string key)
        {
            object v = Get(o, key);
            // Strings and booleans are refused although both implement IConvertible, so "5" or
            // true never become numbers; other numeric values are widened to double.
            if (v == null || v is string || v is bool || !(v is IConvertible)) return null;
            return Convert.ToDouble(v, CultureInfo.InvariantCulture);
        }

        public static string Serialize(object value, bool indent)
        {
            StringBuilder sb = new StringBuilder();
            // Indented output starts with a bare line break as the indent, and each nesting level
            // adds two spaces.
            Write(sb, value, indent ? "\n" : null);
            return sb.ToString();
        }

        // nl is null for compact output, else the line break plus the current indent.
        static void Write(StringBuilder sb, object v, string nl)
        {
            // inner is the break and indent for children; in compact mode it stays null, so
            // Append(inner) adds nothing.
            string inner = nl == null ? null : nl + "  ";
            // Test order matters: string and bool are IConvertible, string is also enumerable, and
            // a dictionary is enumerable too, so each must be caught before the broader branch.
            if (v == null) sb.Append("null");
            else if (v is string) Quote(sb, (string)v);
            else if (v is bool) sb.Append((bool)v ? "true" : "false");
            else if (v is double || v is float) sb.Append(Convert.ToDouble(v).ToString("R", CultureInfo.InvariantCulture));
            else if (v is IConvertible) sb.Append(Convert.ToString(v, CultureInfo.InvariantCulture));
            else if (v is IDictionary)
            {
                IDictionary d = (IDictionary)v;
                sb.Append('{');
                int n = 0;
                foreach (DictionaryEntry e in d)
                {
                    sb.Append(n++ > 0 ? "," : "").Append(inner);
                    Quote(sb, e.Key.ToString());
                    sb.Append(nl == null ? ":" : ": ");
                    Write(sb, e.Value, inner);
                }
                // The closing brace moves to its own line at the parent's indent only after at
                // least one entry, so empty containers print as {} and [].
                sb.Append(n > 0 ? nl : "").Append('}');
            }
            else
            {
                sb.Append('[');
                int n = 0;
                // Whatever no earlier branch matched is written as a JSON array of its items.
                foreach (object x in (IEnumerable)v) { sb.Append(n++ > 0 ? "," : "").Append(inner); Write(sb, x, inner); }
                sb.Append(n > 0 ? nl : "").Append(']');
            }
        }

        static void Quote(StringBuilder sb, string s)
        {
            sb.Append('"');
            foreach (char c in s)
            {
                if (c == '"' || c == '\\') sb.Append('\\').Append(c);
                else if (c < ' ') sb.Append("\\u").Append(((int)c).ToString("x4"));
                else sb.Append(c);
            }
            sb.Append('"');
        }
    }

    // An ordered JSON object for Json.Serialize.
    internal sealed class JsonObject : OrderedDictionary { }

    internal static class Fmt
    {
        public static string Plural(int n, string one, string many)
        {
            // Invariant thousands separators: 1 gives "1 file", 1200 gives "1,200 files", and 0
            // takes the plural form.
            return n.ToString("N0", CultureInfo.InvariantCulture) + " " + (n == 1 ? one : many);
        }
    }

    // Name and version from the assembly attributes, and the site the texts name.
    internal static class AppInfo
    {
        /// <summary>
        /// Read from AssemblyProductAttribute; it also names the data folder in Fleet.Paths and the
        /// title of link error dialogs.
        /// </summary>
        public static string ProductName { get { return Assembly.GetExecutingAssembly().GetCustomAttribute<AssemblyProductAttribute>().Product; } }
        /// <summary>
        /// ToString(3) keeps the first three version fields and drops the revision.
        /// </summary>
        public static string Version { get { return Assembly.GetExecutingAssembly().GetName().Version.ToString(3); } }
        public static string SiteUrl(string path) { return "https://lanmelio.com" + path; }
    }

    // Site links carry the model and battery part only.
    internal static class SiteLinks
    {
        public static Dictionary<string, string> P(params string[] pairs)
        {
            Dictionary<string, string> p = new Dictionary<string, string>();
            // Reads arguments as key, value pairs: a trailing key without a value is ignored, a
            // null or empty value drops its pair, a repeated key keeps the last value. P("model",
            // "X1", "part", null) gives only model=X1.
            for (int i = 0; i + 1 < pairs.Length; i += 2)
                if (!string.IsNullOrEmpty(pairs[i + 1])) p[pairs[i]] = pairs[i + 1];
            return p;
        }

        public static string Go(string page, Dictionary<string, string> p)
        {
            // Keys and values are percent-escaped with Uri.EscapeDataString; a null or empty map
            // leaves the address without a question mark.
            string q = p == null || p.Count == 0 ? ""
                : "?" + string.Join("&", p.Select(kv => Uri.EscapeDataString(kv.Key) + "=" + Uri.EscapeDataString(kv.Value)));
            return AppInfo.SiteUrl("/" + page) + q;
        }
    }

    internal static class Links
    {
        public static void Open(IWin32Window owner, string url)
        {
            // UseShellExecute lets the system open the address with its default handler; the
            // returned Process, which may be null, is disposed at once because nothing waits on
            // it.
            try { using (Process.Start(new ProcessStartInfo(url) { UseShellExecute = true })) { } }
            catch (Exception ex) when (ex is Win32Exception || ex is InvalidOperationException || ex is FileNotFoundException)
            {
                // Stays silent when CaptureDir is set or Background is on; exception types outside
                // the filter are not caught and reach the caller.
                if (KitProgram.CaptureDir != null || KitProgram.Background) return;
                MessageBox.Show(owner, "Could not open the link: " + ex.Message + "\n\n" + url, AppInfo.ProductName, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }
    }

    // The laptop's maker and model.
    internal sealed class MachineInfo
    {
        public string Maker { get; set; }
        public string Model { get; set; }
    }

    // Start options and the error log.
    internal static class KitProgram
    {
        /// <summary>
        /// Non-null CaptureDir, like a true Background, keeps Links.Open from showing its error
        /// dialog.
        /// </summary>
        public static string CaptureDir { get; set; }
        public static bool Background { get; set; }

        public static void LogError(Exception ex)
        {
            try
            {
                // The folder is created first because AppendAllText fails when it is missing; each
                // entry is a timestamp followed by the exception's full text.
                Directory.CreateDirectory(Fleet.Paths.DataDir);
                File.AppendAllText(Path.Combine(Fleet.Paths.DataDir, "errors.log"), DateTime.Now.ToString("u", CultureInfo.InvariantCulture) + " " + ex + Environment.NewLine);
            }
            catch (Exception) { /* the log must never throw */ }
        }
    }
}
