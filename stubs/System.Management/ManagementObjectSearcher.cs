// Stand-in for WMI (System.Management), compiled in its place off Windows, where Mono's
// ManagementObjectSearcher.Get throws NotImplementedException. Only the members that
// UsbDeviceInfo calls. This machine has no Windows device manager: a query lists no instance
// unless a caller adds one to Instances, as a test plugs a device in.
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace System.Management
{
    public class ManagementBaseObject
    {
        readonly IDictionary<string, object> properties;

        public ManagementBaseObject(string className, IDictionary<string, object> properties)
        {
            ClassName = className;
            this.properties = properties;
        }

        public string ClassName { get; }

        public object this[string propertyName] => properties[propertyName];
    }

    public class ManagementObjectSearcher : IDisposable
    {
        /// <summary>
        /// The instances that WMI lists on this machine
        /// </summary>
        public static readonly List<ManagementBaseObject> Instances = new List<ManagementBaseObject>();

        readonly string className;

        public ManagementObjectSearcher(string queryString)
        {
            className = Regex.Match(queryString, @"\bFROM\s+(\w+)", RegexOptions.IgnoreCase).Groups[1].Value;
        }

        public IEnumerable<ManagementBaseObject> Get()
        {
            return Instances.Where(x => x.ClassName.Equals(className, StringComparison.OrdinalIgnoreCase)).ToList();
        }

        public void Dispose()
        {
        }
    }
}
