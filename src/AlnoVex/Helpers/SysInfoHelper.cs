/*
 * Reads identifying facts about the local machine: the MAC address of the first active network
 * adapter, the C: volume serial number and size through WMI, the first processor's ID, the machine
 * name and the current Windows user. Each call queries the system again, and nothing is cached.
 */
using System;

using System.Management;
using System.Net.NetworkInformation;

namespace AlnoVex.Helpers
{
    public class SysInfoHelper
    {
        /// <summary>
        /// Возвращает MAC-адрес компьютера
        /// </summary>
        /// <returns></returns>
        public static string GetMACAddress()
        {
            string macAddresses = null;

            // The first adapter in enumeration order whose status is Up is used, whatever its
            // type. If no adapter is Up, the result is null.
            foreach (NetworkInterface nic in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (nic.OperationalStatus == OperationalStatus.Up)
                {
                    // PhysicalAddress.ToString gives hex digits with no separators, which is 12
                    // characters for a 6-byte address.
                    macAddresses = nic.GetPhysicalAddress().ToString();
                    break;
                }
            }

            return macAddresses;
        }


        /// <summary>
        /// Возвращает Volume Serial Number диска C:
        /// </summary>
        /// <returns></returns>
        public static string GetHDSerial()
        {
            string sn = null;

            // Binds to the WMI object for the C: logical disk. Get throws if the disk or WMI is
            // not available.
            ManagementObject mo = new ManagementObject(@"Win32_LogicalDisk.DeviceID=""C:""");
            mo.Get();
            PropertyData prop = mo.Properties["VolumeSerialNumber"];
            // If the property Value is null, ToString throws here.
            sn = prop.Value.ToString();

            return sn;
        }

        public static string GetHDSize()
        {
            string sn = null;

            ManagementObject mo = new ManagementObject(@"Win32_LogicalDisk.DeviceID=""C:""");
            mo.Get();
            // The disk size in bytes, returned as decimal text. WMI property names ignore case, so
            // "size" matches.
            PropertyData prop = mo.Properties["size"];
            sn = prop.Value.ToString();

            return sn;
        }

        /// <summary>
        /// Возвращает идентификатор процессора.
        /// </summary>
        /// <returns></returns>
        public static string GetCPUId()
        {

            string Id = string.Empty;
            ManagementClass mc = new ManagementClass("win32_processor");
            ManagementObjectCollection moc = mc.GetInstances();

            foreach (ManagementObject mo in moc)
            {
                // Id is empty only on the first pass and the loop breaks right after, so only the
                // first processor instance is read. With no instances, the method returns an empty
                // string.
                if (Id == "")
                {
                    Id = mo.Properties["processorID"].Value.ToString();
                    break;
                }
            }

            return Id;
        }

        /// <summary>
        /// Возвращает имя компьютера 
        /// </summary>
        /// <returns></returns>
        public static string GetComputerName()
        {
            return System.Environment.MachineName;
        }

        public static string GetCurrentUser()
        {
            return System.Security.Principal.WindowsIdentity.GetCurrent().Name.ToString();
        }
    }
}
