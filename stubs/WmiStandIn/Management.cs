// Stand-in for WMI (the framework's System.Management), which Mono does not implement. It holds
// only the members BatteryTest calls, and answers WQL queries of the form
// "SELECT * | Prop[, Prop] FROM Class [WHERE Prop='value']" from a data file that describes one
// machine: its namespaces, classes and instances (wmi-data.xml beside this assembly, or the file
// named by the WMI_STANDIN_DATA environment variable). The file is read at each query.
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace System.Management
{
    public class ManagementException : SystemException
    {
        public ManagementException(string message) : base(message)
        {
        }
    }

    public class ManagementScope
    {
        public ManagementScope(string path)
        {
            Path = path;
        }

        internal string Path { get; private set; }
    }

    public class ObjectQuery
    {
        public ObjectQuery(string queryString)
        {
            QueryString = queryString;
        }

        internal string QueryString { get; private set; }
    }

    public class PropertyData
    {
        internal PropertyData(string name, object value)
        {
            Name = name;
            Value = value;
        }

        internal string Name { get; private set; }

        public object Value { get; private set; }
    }

    public class PropertyDataCollection
    {
        private readonly List<PropertyData> properties;

        internal PropertyDataCollection(List<PropertyData> properties)
        {
            this.properties = properties;
        }

        public PropertyData this[string propertyName]
        {
            get
            {
                PropertyData property = properties.FirstOrDefault(p => string.Equals(p.Name, propertyName, StringComparison.OrdinalIgnoreCase));
                if (property == null)
                {
                    throw new ManagementException("Not found");
                }
                return property;
            }
        }
    }

    public class ManagementObject
    {
        internal ManagementObject(List<PropertyData> properties)
        {
            Properties = new PropertyDataCollection(properties);
        }

        public PropertyDataCollection Properties { get; private set; }
    }

    public class ManagementObjectCollection : IEnumerable<ManagementObject>
    {
        private readonly List<ManagementObject> objects;

        internal ManagementObjectCollection(List<ManagementObject> objects)
        {
            this.objects = objects;
        }

        public IEnumerator<ManagementObject> GetEnumerator()
        {
            return objects.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    public class ManagementObjectSearcher
    {
        public const string DataFileVariable = "WMI_STANDIN_DATA";
        private const string DefaultScope = "root\\cimv2";

        private static readonly Regex Wql = new Regex(
            @"^\s*SELECT\s+(?<props>\*|\w+(\s*,\s*\w+)*)\s+FROM\s+(?<class>\w+)(\s+WHERE\s+(?<key>\w+)\s*=\s*'(?<value>[^']*)')?\s*$",
            RegexOptions.IgnoreCase);

        private readonly string scope;
        private readonly string query;

        public ManagementObjectSearcher(string queryString) : this(DefaultScope, queryString)
        {
        }

        public ManagementObjectSearcher(string scope, string queryString)
        {
            this.scope = scope;
            this.query = queryString;
        }

        public ManagementObjectSearcher(ManagementScope scope, ObjectQuery query) : this(scope.Path, query.QueryString)
        {
        }

        public ManagementObjectCollection Get()
        {
            // Only this one WQL shape is accepted, with at most one equality test on a quoted
            // value; WMI also takes forms such as AND, LIKE or unquoted numbers, which throw
            // "Invalid query" here.
            Match match = Wql.Match(query);
            if (!match.Success)
            {
                throw new ManagementException("Invalid query");
            }

            // The scope is compared to the namespace name as plain text, so a path with a machine
            // prefix, which WMI accepts, throws "Invalid namespace" here.
            XElement ns = LoadMachine().Elements("namespace")
                .FirstOrDefault(n => string.Equals((string)n.Attribute("name"), scope, StringComparison.OrdinalIgnoreCase));
            if (ns == null)
            {
                throw new ManagementException("Invalid namespace");
            }
            XElement cls = ns.Elements("class")
                .FirstOrDefault(c => string.Equals((string)c.Attribute("name"), match.Groups["class"].Value, StringComparison.OrdinalIgnoreCase));
            if (cls == null)
            {
                throw new ManagementException("Invalid class");
            }

            string[] selected = match.Groups["props"].Value == "*" ? null : match.Groups["props"].Value.Split(',').Select(p => p.Trim()).ToArray();
            List<ManagementObject> result = new List<ManagementObject>();
            foreach (XElement instance in cls.Elements("instance"))
            {
                List<PropertyData> properties = instance.Elements("property")
                    .Select(p => new PropertyData((string)p.Attribute("name"), ParseValue(p))).ToList();
                if (match.Groups["key"].Success)
                {
                    PropertyData key = properties.FirstOrDefault(p => string.Equals(p.Name, match.Groups["key"].Value, StringComparison.OrdinalIgnoreCase));
                    if (key == null || !string.Equals(Convert.ToString(key.Value), match.Groups["value"].Value, StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }
                }
                if (selected != null)
                {
                    // A selected property that the instance lacks is simply dropped, and reading
                    // it later throws "Not found", whereas WMI rejects such a query.
                    properties = properties.Where(p => selected.Contains(p.Name, StringComparer.OrdinalIgnoreCase)).ToList();
                }
                result.Add(new ManagementObject(properties));
            }
            return new ManagementObjectCollection(result);
        }

        private static XElement LoadMachine()
        {
            string path = Environment.GetEnvironmentVariable(DataFileVariable);
            if (string.IsNullOrEmpty(path))
            {
                path = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(typeof(ManagementObjectSearcher).Assembly.Location), "wmi-data.xml");
            }
            return XDocument.Load(path).Root;
        }

        /// <summary>
        /// A property's text is its value: a string, or for type="uint8[]" a byte array written
        /// in hex. An element with nil="true" has a null value.
        /// </summary>
        private static object ParseValue(XElement property)
        {
            if ((bool?)property.Attribute("nil") == true)
            {
                return null;
            }
            if ((string)property.Attribute("type") == "uint8[]")
            {
                string hex = Regex.Replace(property.Value, @"\s", "");
                return Enumerable.Range(0, hex.Length / 2).Select(i => Convert.ToByte(hex.Substring(i * 2, 2), 16)).ToArray();
            }
            // Every value except uint8[] comes back as a string, whereas WMI returns the CIM type,
            // such as a UInt32 for uint32.
            return property.Value;
        }
    }
}
