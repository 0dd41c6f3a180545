// Stand-in for WMI (System.Management), which Mono does not implement: only the members this
// program calls. Instances are read from this machine's /proc and /sys; Win32_USBControllerDevice
// creation and deletion events come from polling /sys/bus/usb/devices and the folder of the USB key
// stand-in (environment variable GX_UKEY_DIR).
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Text.RegularExpressions;
using System.Threading;

namespace System.Management
{
    public class PropertyData
    {
        internal PropertyData(object value) { Value = value; }
        public object Value { get; }
    }

    public class PropertyDataCollection
    {
        private readonly Dictionary<string, object> _values;
        internal PropertyDataCollection(Dictionary<string, object> values) { _values = values; }
        /// <summary>
        /// An unknown name gives a PropertyData whose Value is null in this stub, unlike
        /// System.Management, which throws a ManagementException for a property the object does not
        /// have.
        /// </summary>
        public PropertyData this[string name] => new PropertyData(_values.TryGetValue(name, out var v) ? v : null);
    }

    public class ManagementBaseObject
    {
        private readonly Dictionary<string, object> _values;
        internal ManagementBaseObject(Dictionary<string, object> values) { _values = values; }
        public object this[string name] => Properties[name].Value;
        public PropertyDataCollection Properties => new PropertyDataCollection(_values);
    }

    public class ManagementObject : ManagementBaseObject
    {
        internal ManagementObject(Dictionary<string, object> values) : base(values) { }
    }

    public class ManagementObjectCollection : IEnumerable
    {
        private readonly List<ManagementObject> _items;
        internal ManagementObjectCollection(IEnumerable<ManagementObject> items) { _items = items.ToList(); }
        public int Count => _items.Count;
        public ManagementObjectEnumerator GetEnumerator() => new ManagementObjectEnumerator(_items.GetEnumerator());
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        public class ManagementObjectEnumerator : IEnumerator
        {
            private List<ManagementObject>.Enumerator _inner;
            internal ManagementObjectEnumerator(List<ManagementObject>.Enumerator inner) { _inner = inner; }
            public ManagementBaseObject Current => _inner.Current;
            object IEnumerator.Current => Current;
            public bool MoveNext() => _inner.MoveNext();
            public void Reset() => throw new NotSupportedException();
        }
    }

    public class ManagementClass
    {
        private readonly string _className;
        public ManagementClass(string className) { _className = className; }
        /// <summary>
        /// A class this stub does not know gives an empty collection, unlike System.Management,
        /// where an unknown class fails with a ManagementException when its instances are
        /// enumerated.
        /// </summary>
        public ManagementObjectCollection GetInstances() => new ManagementObjectCollection(Machine.Instances(_className));
    }

    public class ManagementObjectSearcher
    {
        private readonly string _className;

        public ManagementObjectSearcher(string query)
        {
            // Only the class name after FROM is kept, and the selected properties and any WHERE
            // clause are ignored, so every instance comes back, unlike System.Management, which
            // filters instances by the full WQL query.
            _className = Regex.Match(query, @"FROM\s+(\w+)", RegexOptions.IgnoreCase).Groups[1].Value;
        }

        public ManagementObjectCollection Get() => new ManagementObjectCollection(Machine.Instances(_className));
    }

    /// <summary>Reads the WMI classes the program asks for from this machine.</summary>
    internal static class Machine
    {
        private static readonly string[] EdxFlags =
        {
            "fpu", "vme", "de", "pse", "tsc", "msr", "pae", "mce", "cx8", "apic", "", "sep", "mtrr", "pge", "mca", "cmov",
            "pat", "pse36", "pn", "clflush", "", "dts", "acpi", "mmx", "fxsr", "sse", "sse2", "ss", "ht", "tm", "ia64", "pbe"
        };

        private static string Read(string path) => File.Exists(path) ? File.ReadAllText(path).Trim() : null;

        private static ManagementObject Object(params (string, object)[] values) =>
            new ManagementObject(values.ToDictionary(v => v.Item1, v => v.Item2));

        public static IEnumerable<ManagementObject> Instances(string className)
        {
            switch (className)
            {
                case "Win32_Processor":
                    // ProcessorId as WMI forms it: the CPUID signature and feature words, from cpuinfo.
                    var info = File.Exists("/proc/cpuinfo") ? File.ReadAllLines("/proc/cpuinfo") : new string[0];
                    string Field(string name) => info.FirstOrDefault(l => l.StartsWith(name))?.Split(':')[1].Trim();
                    var family = Field("cpu family"); var model = Field("model"); var stepping = Field("stepping");
                    if (family == null)
                    {
                        // ARM has no CPUID: its main ID register (MIDR) as cpuinfo spells it out stands for the signature.
                        int Midr(string name, int shift) => Field(name) is string v ? Convert.ToInt32(v, v.StartsWith("0x") ? 16 : 10) << shift : 0;
                        var midr = Midr("CPU implementer", 24) | Midr("CPU variant", 20) | Midr("CPU architecture", 16) | Midr("CPU part", 4) | Midr("CPU revision", 0);
                        return midr == 0 ? new ManagementObject[0] : new[] { Object(("ProcessorId", string.Format("{0:X8}{1:X8}", 0, midr))) };
                    }
                    // A family over 15 is 0xF in bits 11:8 plus the extended family (family - 15) in bits 27:20.
                    var signature = (int.Parse(stepping ?? "0") & 0xF) | ((int.Parse(model) & 0xF) << 4) |
                                    (Math.Min(int.Parse(family), 0xF) << 8) | ((int.Parse(model) >> 4) << 16) |
                                    (Math.Max(int.Parse(family) - 0xF, 0) << 20);
                    // CPUID leaf 1 EDX: the feature flags cpuinfo names, at their bit positions.
                    var flags = (Field("flags") ?? "").Split(' ');
                    var edx = EdxFlags.Select((f, bit) => flags.Contains(f) ? 1u << bit : 0u).Aggregate(0u, (a, b) => a | b);
                    return new[] { Object(("ProcessorId", string.Format("{0:X8}{1:X8}", edx, signature))) };
                case "Win32_BaseBoard":
                    return new[] { Object(("SerialNumber", Read("/sys/class/dmi/id/board_serial") ?? Read("/etc/machine-id"))) };
                case "Win32_PhysicalMedia":
                    return Directory.Exists("/sys/block")
                        ? Directory.GetDirectories("/sys/block").Where(d => File.Exists(Path.Combine(d, "device/serial")) || File.Exists(Path.Combine(d, "serial")))
                            .Select(d => Object(("SerialNumber", Read(Path.Combine(d, "device/serial")) ?? Read(Path.Combine(d, "serial")))))
                        : new ManagementObject[0];
                case "Win32_NetworkAdapterConfiguration":
                    return NetworkInterface.GetAllNetworkInterfaces()
                        .Where(n => n.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                        .Select(n => Object(("IPEnabled", n.OperationalStatus == OperationalStatus.Up),
                            ("MacAddress", string.Join(":", n.GetPhysicalAddress().GetAddressBytes().Select(b => b.ToString("X2"))))));
                default:
                    return new ManagementObject[0];
            }
        }

        /// <summary>Device ids of the USB devices present now, the key stand-in among them.</summary>
        public static HashSet<string> UsbDevices()
        {
            var set = new HashSet<string>();
            if (Directory.Exists("/sys/bus/usb/devices"))
                foreach (var dir in Directory.GetDirectories("/sys/bus/usb/devices"))
                {
                    var vendor = Read(Path.Combine(dir, "idVendor"));
                    if (vendor != null)
                        set.Add(string.Format("USB\\VID_{0}&PID_{1}\\{2}", vendor.ToUpper(), Read(Path.Combine(dir, "idProduct"))?.ToUpper(), Path.GetFileName(dir)));
                }
            var key = Environment.GetEnvironmentVariable("GX_UKEY_DIR");
            if (!string.IsNullOrEmpty(key) && Directory.Exists(key))
                set.Add("USB\\VID_GXUK&PID_0001\\" + (Read(Path.Combine(key, "serial")) ?? "0"));
            return set;
        }
    }

    public class WqlEventQuery
    {
        public WqlEventQuery(string eventClassName, TimeSpan withinInterval, string condition)
        {
            EventClassName = eventClassName;
            WithinInterval = withinInterval;
            Condition = condition;
        }

        public string EventClassName { get; }
        public TimeSpan WithinInterval { get; }
        public string Condition { get; }
    }

    public class EventArrivedEventArgs : EventArgs
    {
        internal EventArrivedEventArgs(ManagementBaseObject newEvent) { NewEvent = newEvent; }
        public ManagementBaseObject NewEvent { get; }
    }

    public delegate void EventArrivedEventHandler(object sender, EventArrivedEventArgs e);

    /// <summary>
    /// Raises __InstanceCreationEvent / __InstanceDeletionEvent for Win32_USBControllerDevice by
    /// polling the devices at the query's interval.
    /// </summary>
    public class ManagementEventWatcher
    {
        private readonly WqlEventQuery _query;
        private Timer _timer;
        private HashSet<string> _known;

        public ManagementEventWatcher(WqlEventQuery query) { _query = query; }

        public event EventArrivedEventHandler EventArrived;

        public void Start()
        {
            _known = Machine.UsbDevices();
            var period = _query.WithinInterval > TimeSpan.Zero ? _query.WithinInterval : TimeSpan.FromSeconds(1);
            _timer = new Timer(_ => Poll(), null, period, period);
        }

        public void Stop()
        {
            _timer?.Dispose();
            _timer = null;
        }

        private void Poll()
        {
            var now = Machine.UsbDevices();
            // The query's Condition is never read, so changes are reported from the USB device
            // list whatever the condition names, and any class other than deletion counts as
            // creation; System.Management evaluates the condition instead.
            var changed = _query.EventClassName == "__InstanceDeletionEvent" ? _known.Except(now) : now.Except(_known);
            _known = now;
            foreach (var device in changed.ToList())
            {
                var target = new ManagementBaseObject(new Dictionary<string, object>
                {
                    ["Antecedent"] = "\\\\.\\root\\cimv2:Win32_USBController.DeviceID=\"USB_ROOT\"",
                    ["Dependent"] = "\\\\.\\root\\cimv2:Win32_PnPEntity.DeviceID=\"" + device.Replace("\\", "\\\\") + "\""
                });
                EventArrived?.Invoke(this, new EventArrivedEventArgs(new ManagementBaseObject(new Dictionary<string, object> { ["TargetInstance"] = target })));
            }
        }
    }
}
