// Stand-in for the PC's Bluetooth stack (a device host that these machines lack). It keeps a radio
// state, "discovers" the phones listed in BlueToothDevices.txt beside the program (one line a phone:
// 12 hex digits of its address, its name and the host:port where its stand-in listens, separated by
// '|'), and opens a link to a phone as a TCP connection to that host:port, over which bytes go both ways.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net.Sockets;

namespace BlueToothStack
{
    public class BtDeviceInfo
    {
        public ulong Address { get; set; }
        public string Name { get; set; }
        public string Endpoint { get; set; }
    }

    public static class BtRadio
    {
        public static bool IsOn { get; private set; }

        public static void TurnOn() { IsOn = true; }

        public static void TurnOff() { IsOn = false; }

        public static List<BtDeviceInfo> Discover()
        {
            var found = new List<BtDeviceInfo>();
            string file = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "BlueToothDevices.txt");
            if (!IsOn || !File.Exists(file))
            {
                return found;
            }
            foreach (var line in File.ReadAllLines(file))
            {
                var parts = line.Split('|');
                if (parts.Length == 3)
                {
                    found.Add(new BtDeviceInfo { Address = ulong.Parse(parts[0].Trim(), NumberStyles.HexNumber), Name = parts[1].Trim(), Endpoint = parts[2].Trim() });
                }
            }
            return found;
        }

        public static BtLink Connect(BtDeviceInfo device)
        {
            if (!IsOn)
            {
                throw new IOException("Bluetooth radio is off");
            }
            int colon = device.Endpoint.LastIndexOf(':');
            var client = new TcpClient(device.Endpoint.Substring(0, colon), int.Parse(device.Endpoint.Substring(colon + 1)));
            return new BtLink(client);
        }
    }

    public class BtLink
    {
        private readonly TcpClient client;

        internal BtLink(TcpClient client)
        {
            this.client = client;
        }

        public Stream Stream { get { return client.GetStream(); } }

        public void Close()
        {
            client.Close();
        }
    }
}
