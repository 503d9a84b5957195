// STAND-IN for System.Management (WMI). Mono's System.Management throws NotImplementedException
// and no WMI runs outside Windows, so this small library answers the WQL that Probe sends from
// the class instances in a JSON file named by the environment variable WMI_STANDIN_DATA. The file
// is read again on every query, so editing it while the program runs plays unplugging and plugging
// in. Only the members that Probe calls are here; a Windows build uses the real library instead.
//
// The file: { "root\\cimv2": { "Win32_Battery": [ { "Name": "…", … } ], … }, "root\\wmi": { … } }
// A namespace or class that the file lacks fails as WMI does for a class it doesn't support.
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

namespace System.Management
{
    /// <summary>What a failed query throws, as the real library does.</summary>
    public class ManagementException : Exception
    {
        public ManagementException(string message) : base(message) { }
    }

    /// <summary>One class instance, with the properties the query selected.</summary>
    public class ManagementBaseObject
    {
        private readonly IDictionary<string, object> values;
        private readonly ICollection<string> selected;

        internal ManagementBaseObject(IDictionary<string, object> values, ICollection<string> selected)
        {
            this.values = values;
            this.selected = selected;
        }

        /// <summary>Null for a property the instance leaves out; a property the query didn't select
        /// fails with "Not found", as it does in WMI.</summary>
        public object this[string propertyName]
        {
            get
            {
                if (selected != null && !selected.Contains(propertyName)) throw new ManagementException("Not found");
                object value;
                return values.TryGetValue(propertyName, out value) ? value : null;
            }
        }
    }

    public class ManagementObjectCollection : IEnumerable, IDisposable
    {
        private readonly List<ManagementBaseObject> items;

        internal ManagementObjectCollection(List<ManagementBaseObject> items) { this.items = items; }

        public int Count { get { return items.Count; } }
        public IEnumerator GetEnumerator() { return items.GetEnumerator(); }
        public void Dispose() { }
    }

    public class ManagementObjectSearcher : IDisposable
    {
        public const string DataVariable = "WMI_STANDIN_DATA";

        private static readonly Regex Select = new Regex(
            @"^\s*SELECT\s+(?<props>.+?)\s+FROM\s+(?<cls>\w+)(\s+WHERE\s+(?<where>.+?))?\s*$",
            RegexOptions.IgnoreCase | RegexOptions.Singleline);
        private static readonly Regex Condition = new Regex(
            @"^\s*(?<prop>\w+)\s*(?<op>=|<>|!=)\s*(?:'(?<text>[^']*)'|""(?<text>[^""]*)""|(?<word>[\w.-]+))\s*$",
            RegexOptions.IgnoreCase);

        private readonly string scope;
        private readonly string query;

        public ManagementObjectSearcher(string scope, string queryString)
        {
            this.scope = scope;
            query = queryString;
        }

        /// <summary>Reads the data file and answers the query from it.</summary>
        public ManagementObjectCollection Get()
        {
            Match m = Select.Match(query ?? "");
            if (!m.Success) throw new ManagementException("Invalid query");
            string props = m.Groups["props"].Value.Trim();
            HashSet<string> selected = props == "*" ? null
                : new HashSet<string>(props.Split(',').Select(p => p.Trim()), StringComparer.OrdinalIgnoreCase);
            var conditions = new List<Match>();
            if (m.Groups["where"].Success)
            {
                foreach (string part in Regex.Split(m.Groups["where"].Value, @"\s+AND\s+", RegexOptions.IgnoreCase))
                {
                    Match c = Condition.Match(part);
                    if (!c.Success) throw new ManagementException("Invalid query");
                    conditions.Add(c);
                }
            }

            var space = (IDictionary<string, object>)Find(Load(), scope.TrimStart('\\', '.'), "Invalid namespace");
            object[] instances = Find(space, m.Groups["cls"].Value, "Invalid class") as object[];
            if (instances == null) throw new ManagementException("Invalid class");

            var found = new List<ManagementBaseObject>();
            foreach (IDictionary<string, object> instance in instances.OfType<IDictionary<string, object>>())
            {
                // WQL compares strings without regard to case.
                var values = new Dictionary<string, object>(instance, StringComparer.OrdinalIgnoreCase);
                if (conditions.All(c => Holds(values, c)))
                    found.Add(new ManagementBaseObject(values, selected));
            }
            return new ManagementObjectCollection(found);
        }

        public void Dispose() { }

        private static IDictionary<string, object> Load()
        {
            string path = Environment.GetEnvironmentVariable(DataVariable);
            if (string.IsNullOrEmpty(path) || !File.Exists(path))
                throw new ManagementException("WMI did not answer: the stand-in has no data file (" + DataVariable + ").");
            var data = new JavaScriptSerializer().DeserializeObject(File.ReadAllText(path)) as IDictionary<string, object>;
            if (data == null) throw new ManagementException("WMI did not answer: the data file holds no namespaces.");
            return data;
        }

        private static object Find(IDictionary<string, object> map, string name, string error)
        {
            foreach (var pair in map)
                if (string.Equals(pair.Key, name, StringComparison.OrdinalIgnoreCase)) return pair.Value;
            throw new ManagementException(error);
        }

        private static bool Holds(IDictionary<string, object> values, Match c)
        {
            object value;
            values.TryGetValue(c.Groups["prop"].Value, out value);
            string wanted = c.Groups["text"].Success ? c.Groups["text"].Value : c.Groups["word"].Value;
            bool equal = value != null && string.Equals(Convert.ToString(value, Globalization.CultureInfo.InvariantCulture),
                wanted, StringComparison.OrdinalIgnoreCase);
            return c.Groups["op"].Value == "=" ? equal : !equal;
        }
    }
}
