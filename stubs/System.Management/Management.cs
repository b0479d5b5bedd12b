// Stands in for Windows' WMI (System.Management), which Mono does not implement. It answers just
// what the wrapper asks: Win32_OperatingSystem's TotalVisibleMemorySize in KB, read from
// /proc/meminfo's MemTotal.
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace System.Management
{
    public class ManagementObjectSearcher : IDisposable
    {
        private readonly string queryString;

        public ManagementObjectSearcher(string queryString)
        {
            this.queryString = queryString;
        }

        public ManagementObjectCollection Get()
        {
            ManagementObjectCollection collection = new ManagementObjectCollection();
            // Other queries give an empty collection and only TotalVisibleMemorySize is set here,
            // unlike System.Management, which runs any WMI query.
            if (queryString.EndsWith("FROM Win32_OperatingSystem", StringComparison.OrdinalIgnoreCase))
            {
                string memTotal = File.ReadLines("/proc/meminfo").First(line => line.StartsWith("MemTotal:"));
                ManagementObject os = new ManagementObject();
                os.properties["TotalVisibleMemorySize"] = ulong.Parse(memTotal.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries)[1]);
                collection.Add(os);
            }
            return collection;
        }

        public void Dispose()
        {
        }
    }

    public class ManagementObjectCollection : List<ManagementObject>, IDisposable
    {
        public void Dispose()
        {
        }
    }

    public class ManagementObject
    {
        internal readonly Dictionary<string, object> properties = new Dictionary<string, object>();

        public object this[string propertyName] => properties[propertyName];
    }
}
