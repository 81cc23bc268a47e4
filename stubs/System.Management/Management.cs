// Stand-in for System.Management (WMI), which is part of the Windows host and which Mono only
// throws NotImplementedException for. It holds just the members SysInfoHelper calls and reads
// their values from this machine: Win32_LogicalDisk from the root file system, win32_processor
// from /proc/cpuinfo.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace System.Management
{
    public class PropertyData
    {
        public PropertyData(object value)
        {
            Value = value;
        }

        public object Value { get; private set; }
    }

    /// <summary>
    /// Property names match without regard to case, as WMI's do.
    /// </summary>
    public class PropertyDataCollection : Dictionary<string, PropertyData>
    {
        public PropertyDataCollection() : base(StringComparer.OrdinalIgnoreCase)
        {
        }
    }

    public class ManagementObjectCollection : List<ManagementObject>
    {
    }

    public class ManagementObject
    {
        private string path;

        public ManagementObject(string path)
        {
            this.path = path;
            Properties = new PropertyDataCollection();
        }

        public PropertyDataCollection Properties { get; private set; }

        /// <summary>
        /// Fills Properties for the class the path names.
        /// </summary>
        public void Get()
        {
            if (path.StartsWith("Win32_LogicalDisk", StringComparison.OrdinalIgnoreCase))
            {
                Properties["VolumeSerialNumber"] = new PropertyData(File.ReadAllText("/etc/machine-id").Trim());
                Properties["Size"] = new PropertyData((ulong)new DriveInfo("/").TotalSize);
            }
            else if (path.StartsWith("win32_processor", StringComparison.OrdinalIgnoreCase))
            {
                // The identifying fields of the first processor, x86 and Arm alike.
                string[] fields = { "vendor_id", "cpu family", "model", "stepping",
                    "CPU implementer", "CPU architecture", "CPU variant", "CPU part", "CPU revision" };
                var values = File.ReadLines("/proc/cpuinfo")
                    .TakeWhile(line => line.Trim() != "")
                    .Select(line => line.Split(new[] { ':' }, 2))
                    .Where(pair => pair.Length == 2 && fields.Contains(pair[0].Trim()))
                    .Select(pair => pair[1].Trim());
                Properties["ProcessorId"] = new PropertyData(string.Join("-", values));
            }
        }
    }

    public class ManagementClass
    {
        private string className;

        public ManagementClass(string className)
        {
            this.className = className;
        }

        public ManagementObjectCollection GetInstances()
        {
            var mo = new ManagementObject(className);
            mo.Get();
            return new ManagementObjectCollection { mo };
        }
    }
}
