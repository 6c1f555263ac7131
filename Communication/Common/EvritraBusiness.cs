/*
 * Gathers what the hello tells about this PC: its machine name, its BIOS product name, the MAC and
 * IPv4 address of the first Wi-Fi adapter that is up, the IPv4 address of an interface with a
 * gateway, the SSID and the program version. Initialize must run before LocalWifiAddr and
 * LocalWifiIP are read. Until then, or when no Wi-Fi adapter is up, both stay null.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Reflection;
using Microsoft.Win32;
using wclWiFiFramework;

namespace Communication.Common
{
    /// <summary>What the hello tells of this PC: its name, type, addresses and Wi-Fi side.</summary>
    public static class EvritraBusiness
    {
        /// <summary>True when another program holds Wi-Fi P2P, so the phone must reach this PC's soft AP.</summary>
        public static bool OccupyByOther { get { return WiFiAdapter.P2PInUse; } }
        public static string LocalWifiAddr { get; private set; }
        public static string LocalWifiIP { get; private set; }

        public static void Initialize()
        {
            var wifi = NetworkInterface.GetAllNetworkInterfaces().FirstOrDefault(n => n.NetworkInterfaceType == NetworkInterfaceType.Wireless80211 && n.OperationalStatus == OperationalStatus.Up);
            if (wifi != null)
            {
                // Each byte becomes two uppercase hex digits joined by colons. For example, the
                // bytes 0x0A and 0x1B give "0A:1B".
                LocalWifiAddr = string.Join(":", wifi.GetPhysicalAddress().GetAddressBytes().Select(b => b.ToString("X2")));
                LocalWifiIP = IPv4Of(wifi);
            }
        }

        public static string GetDeviceName()
        {
            return Environment.MachineName;
        }

        public static string GetMachineType()
        {
            // The result is null when the key or the value is missing, or when the value is not a
            // string.
            return Registry.LocalMachine.OpenSubKey(@"HARDWARE\DESCRIPTION\System\BIOS")?.GetValue("SystemProductName") as string;
        }

        /// <summary>The address of the interface that leads to the network (has a gateway).</summary>
        public static string GetLocalIP()
        {
            // This takes the first match in the order the interfaces are listed, and loopback
            // interfaces are never chosen.
            var nic = NetworkInterface.GetAllNetworkInterfaces().FirstOrDefault(n => n.OperationalStatus == OperationalStatus.Up
                && n.NetworkInterfaceType != NetworkInterfaceType.Loopback && n.GetIPProperties().GatewayAddresses.Count > 0);
            return nic == null ? null : IPv4Of(nic);
        }

        private static string IPv4Of(NetworkInterface nic)
        {
            // This gives null when the interface has only non-IPv4 addresses.
            return nic.GetIPProperties().UnicastAddresses.FirstOrDefault(a => a.Address.AddressFamily == AddressFamily.InterNetwork)?.Address.ToString();
        }

        /// <summary>
        /// The SSID is both stored in the ref argument and returned.
        /// </summary>
        public static string GetSSID(ref string ssid)
        {
            ssid = WiFiAdapter.Ssid;
            return ssid;
        }

        public static string GetAppVersion()
        {
            // GetEntryAssembly can be null when the process was not started from a managed entry
            // point. In that case this library's own version is used.
            return (Assembly.GetEntryAssembly() ?? typeof(EvritraBusiness).Assembly).GetName().Version.ToString();
        }

        /// <summary>Whether a file can be written in the folder.</summary>
        public static bool IsDirectoryAccessed(string path)
        {
            try
            {
                // The GUID name keeps the probe from clashing with an existing file. Any
                // exception, such as denied access or a missing folder, gives false.
                string probe = Path.Combine(path, Guid.NewGuid().ToString("N"));
                File.WriteAllText(probe, string.Empty);
                File.Delete(probe);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
