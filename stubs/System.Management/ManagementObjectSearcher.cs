// Stand-in for WMI (System.Management), whose searcher Mono does not implement: only the members
// that HardwareSpecsMonitor calls. "select * from CLASS" answers the instances of CLASS in the
// JSON file named by WMI_DATA, none without it. A string, boolean or null is given as it is; a
// number as its CIM type and value, such as {"uint32": 8}.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;

namespace System.Management
{
    public class ManagementObjectSearcher
    {
        private static readonly Regex SelectAll = new Regex(@"^\s*select\s+\*\s+from\s+(\w+)\s*$", RegexOptions.IgnoreCase);

        private readonly string _query;

        public ManagementObjectSearcher(string query)
        {
            _query = query;
        }

        public ManagementObjectCollection Get()
        {
            var match = SelectAll.Match(_query);
            if (!match.Success)
            {
                throw new ArgumentException("Invalid query: " + _query);
            }
            var file = Environment.GetEnvironmentVariable("WMI_DATA");
            var classes = string.IsNullOrEmpty(file) ? new JObject() : JObject.Parse(File.ReadAllText(file));
            var instances = classes.Properties()
                .Where(p => string.Equals(p.Name, match.Groups[1].Value, StringComparison.OrdinalIgnoreCase))
                .SelectMany(p => p.Value.Children<JObject>())
                .Select(o => new ManagementObject(o));
            return new ManagementObjectCollection(instances.ToList());
        }
    }

    public class ManagementObjectCollection : IEnumerable
    {
        private readonly List<ManagementObject> _objects;

        internal ManagementObjectCollection(List<ManagementObject> objects)
        {
            _objects = objects;
        }

        public IEnumerator GetEnumerator()
        {
            return _objects.GetEnumerator();
        }
    }

    public class ManagementBaseObject
    {
        private readonly JObject _properties;

        internal ManagementBaseObject(JObject properties)
        {
            _properties = properties;
        }

        /// <summary>
        /// The property boxed as its CIM type; one that the file leaves out is null.
        /// </summary>
        public object this[string propertyName]
        {
            get
            {
                var value = _properties.GetValue(propertyName, StringComparison.OrdinalIgnoreCase);
                var typed = value as JObject;
                if (typed == null)
                {
                    return (value as JValue)?.Value;
                }
                var cim = typed.Properties().Single();
                switch (cim.Name)
                {
                    case "uint16":
                        return cim.Value.ToObject<ushort>();
                    case "uint32":
                        return cim.Value.ToObject<uint>();
                    case "uint64":
                        return cim.Value.ToObject<ulong>();
                    default:
                        throw new InvalidCastException("Unknown CIM type: " + cim.Name);
                }
            }
        }
    }

    public class ManagementObject : ManagementBaseObject
    {
        internal ManagementObject(JObject properties) : base(properties)
        {
        }
    }
}
