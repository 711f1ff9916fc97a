// Stand-in for WMI: answers WQL "SELECT <properties | *> FROM <Class> [WHERE <prop> = <value> [AND ...]]"
// from a repository file of instances per namespace and class: the file WINSTUB_WMI names, else
// wmi.xml beside this assembly. Without a scope the namespace is root\cimv2.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml;

namespace System.Management
{
    public class ManagementObjectSearcher : IDisposable
    {
        private static readonly Regex Select = new Regex(@"^\s*SELECT\s+(?<props>.+?)\s+FROM\s+(?<class>\w+)(\s+WHERE\s+(?<where>.+?))?\s*$", RegexOptions.IgnoreCase);
        private static readonly Regex Condition = new Regex(@"^\s*(?<prop>\w+)\s*=\s*(?<value>'[^']*'|\S+)\s*$");
        private readonly string scope;
        private readonly string query;

        public ManagementObjectSearcher(string query) : this(@"root\cimv2", query)
        {
        }

        public ManagementObjectSearcher(string scope, string query)
        {
            this.scope = scope;
            this.query = query;
        }

        public ManagementObjectCollection Get()
        {
            Match m = Select.Match(query);
            if (!m.Success)
                throw new ArgumentException("Invalid query " + query);
            var conditions = m.Groups["where"].Success
                ? Regex.Split(m.Groups["where"].Value, @"\s+AND\s+", RegexOptions.IgnoreCase).Select(c => Condition.Match(c)).ToList()
                : new List<Match>();
            if (conditions.Any(c => !c.Success))
                throw new ArgumentException("Invalid query " + query);
            string[] props = m.Groups["props"].Value.Trim() == "*" ? null : m.Groups["props"].Value.Split(',').Select(p => p.Trim()).ToArray();

            var result = new List<ManagementObject>();
            foreach (XmlElement instance in Repository().SelectNodes("/repository/namespace/instance"))
            {
                if (!string.Equals(((XmlElement)instance.ParentNode).GetAttribute("name"), scope, StringComparison.OrdinalIgnoreCase)
                    || !string.Equals(instance.GetAttribute("class"), m.Groups["class"].Value, StringComparison.OrdinalIgnoreCase))
                    continue;
                var values = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
                foreach (XmlElement property in instance.SelectNodes("property"))
                    values[property.GetAttribute("name")] = Typed(property.GetAttribute("type"), property.InnerText);
                if (conditions.All(c => Matches(values, c.Groups["prop"].Value, c.Groups["value"].Value)))
                    result.Add(new ManagementObject(props == null ? values : values.Where(v => props.Contains(v.Key, StringComparer.OrdinalIgnoreCase)).ToDictionary(v => v.Key, v => v.Value, StringComparer.OrdinalIgnoreCase)));
            }
            return new ManagementObjectCollection(result);
        }

        public void Dispose()
        {
        }

        private static XmlDocument Repository()
        {
            string path = Environment.GetEnvironmentVariable("WINSTUB_WMI");
            if (string.IsNullOrEmpty(path))
                path = Path.Combine(Path.GetDirectoryName(typeof(ManagementObjectSearcher).Assembly.Location), "wmi.xml");
            var doc = new XmlDocument();
            doc.Load(path);
            return doc;
        }

        private static object Typed(string type, string text)
        {
            switch (type)
            {
                case "boolean": return bool.Parse(text);
                case "uint16": return ushort.Parse(text, CultureInfo.InvariantCulture);
                case "uint32": return uint.Parse(text, CultureInfo.InvariantCulture);
                case "uint64": return ulong.Parse(text, CultureInfo.InvariantCulture);
                default: return text;
            }
        }

        private static bool Matches(Dictionary<string, object> values, string prop, string literal)
        {
            object value;
            if (!values.TryGetValue(prop, out value) || value == null)
                return false;
            if (literal.StartsWith("'"))
                return string.Equals(Convert.ToString(value, CultureInfo.InvariantCulture), literal.Trim('\''), StringComparison.OrdinalIgnoreCase);
            bool flag;
            if (bool.TryParse(literal, out flag))
                return value is bool && (bool)value == flag;
            decimal number;
            return decimal.TryParse(literal, NumberStyles.Number, CultureInfo.InvariantCulture, out number)
                && !(value is string) && !(value is bool) && Convert.ToDecimal(value, CultureInfo.InvariantCulture) == number;
        }
    }

    public class ManagementObjectCollection : IEnumerable
    {
        private readonly List<ManagementObject> objects;

        internal ManagementObjectCollection(List<ManagementObject> objects)
        {
            this.objects = objects;
        }

        public IEnumerator GetEnumerator()
        {
            return objects.GetEnumerator();
        }
    }

    public class ManagementObject
    {
        private readonly Dictionary<string, object> values;

        internal ManagementObject(Dictionary<string, object> values)
        {
            this.values = values;
        }

        public object this[string propertyName]
        {
            get
            {
                object value;
                if (!values.TryGetValue(propertyName, out value))
                    throw new ArgumentException("Not found", propertyName);
                return value;
            }
        }
    }
}
