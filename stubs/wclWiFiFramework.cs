// Stand-in for the Wi-Fi adapter and Wi-Fi Direct library (a device host that these machines lack).
// The adapter's answers come from the program's settings (appSettings WiFi.Ssid, WiFi.Supports5GHz,
// WiFi.P2PInUse) as the program starts; without them it is an adapter with no SSID, no 5 GHz band and a free P2P side.
// The Wi-Fi Direct server only keeps its running state.
using System.Configuration;

namespace wclWiFiFramework
{
    public static class WiFiAdapter
    {
        public static string Ssid { get; set; } = ConfigurationManager.AppSettings["WiFi.Ssid"] ?? string.Empty;

        public static bool Supports5GHz { get; set; } = ConfigurationManager.AppSettings["WiFi.Supports5GHz"] == "true";

        public static bool P2PInUse { get; set; } = ConfigurationManager.AppSettings["WiFi.P2PInUse"] == "true";
    }

    public class WiFiDirectServer
    {
        public bool Active { get; private set; }

        public void Start() { Active = true; }

        public void Stop() { Active = false; }
    }
}
