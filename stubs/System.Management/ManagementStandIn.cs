// Stand-in for System.Management (Windows' WMI), which Mono does not implement. It answers
// "select * from <class>" and class names from wmi.txt beside the program, one line a property:
// <class>.<property>=<value>. A class with no lines has no instances; a property with no line reads null.
// It holds no handles, so Dispose has nothing to release.
using System.Collections;
using System.Collections.Generic;
using System.IO;

namespace System.Management
{
    public class ManagementObject : IDisposable
    {
        readonly Dictionary<string, string> properties;

        internal ManagementObject(Dictionary<string, string> properties)
        {
            this.properties = properties;
        }

        public object this[string propertyName] => properties.TryGetValue(propertyName, out string value) ? value : null;

        public void Dispose() { }
    }

    public class ManagementObjectCollection : IEnumerable, IDisposable
    {
        readonly List<ManagementObject> instances = new List<ManagementObject>();

        internal ManagementObjectCollection(string className)
        {
            var properties = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            string data = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "wmi.txt");
            foreach (string line in File.Exists(data) ? File.ReadAllLines(data) : new string[0])
            {
                int dot = line.IndexOf('.'), equals = line.IndexOf('=');
                if (dot > 0 && equals > dot && string.Equals(line.Substring(0, dot), className, StringComparison.OrdinalIgnoreCase))
                    properties[line.Substring(dot + 1, equals - dot - 1)] = line.Substring(equals + 1);
            }
            if (properties.Count > 0)
                instances.Add(new ManagementObject(properties));
        }

        public int Count => instances.Count;

        public IEnumerator GetEnumerator() => instances.GetEnumerator();

        public void Dispose() { }
    }

    public class ManagementClass
    {
        readonly string className;

        public ManagementClass(string path)
        {
            className = path;
        }

        public ManagementObjectCollection GetInstances() => new ManagementObjectCollection(className);
    }

    public class ManagementObjectSearcher : IDisposable
    {
        readonly string className;

        // queryString: "select * from <class>"
        public ManagementObjectSearcher(string queryString)
        {
            className = queryString.Substring(queryString.LastIndexOf(' ') + 1);
        }

        public ManagementObjectCollection Get() => new ManagementObjectCollection(className);

        public void Dispose() { }
    }
}
