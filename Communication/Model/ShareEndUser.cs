using Communication.BlueTooth;

namespace Communication.Model
{
    /// <summary>A phone: its Bluetooth address and name, its states and where its services listen.</summary>
    public class ShareEndUser
    {
        public ulong ReadIPAddr { get; set; }
        public string UserName { get; set; } = string.Empty;
        /// <summary>The saved ID of the last phone is its Bluetooth name (SaveLastBlueID).</summary>
        public string DeviceId { get { return UserName; } }
        public EmUserUIState UserState { get; set; }
        public EmConnState ConntionState { get; set; }
        public EmWifiWay WifiWay { get; set; }
        public EmTask NextTask { get; set; }
        public bool IsVisibaly { get; set; } = true;
        public BlueToothClient BlueClient { get; set; }
        public EquipmentInfo Equipment { get; } = new EquipmentInfo();

        public override string ToString()
        {
            return UserName;
        }
    }

    public class EquipmentInfo
    {
        public string SDLHostIP { get; set; }
        public string SDLVideoPort { get; set; }
        /// <summary>Over USB no hello answer arrives, so the ports the phone app listens on by default stand here.</summary>
        public int CommandPort { get; set; } = 8990;
        public int TransFilePort { get; set; } = 8992;
        public int VideoCodec { get; set; }
    }
}
