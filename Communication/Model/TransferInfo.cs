/*
 * Holds one file transfer: its package, phone, direction and the place a received file is saved.
 * Each time TranState is set it raises PropertyChanged, so bound views follow the transfer.
 */
using System.ComponentModel;

namespace Communication.Model
{
    public class TransferInfo : INotifyPropertyChanged
    {
        private EmTransState tranState;

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Also serves as the uuid in file headers and as the key of WifiWraper's open file
        /// channels.
        /// </summary>
        public string TransId { get; set; }
        public PackageBase Package { get; set; }
        public ShareEndUser EndUser { get; set; }
        public EmTransDir TransDir { get; set; }
        public EmGesture TransGesture { get; set; }
        public EmTransAction TransAction { get; set; }
        public string PackageMd5 { get; set; }
        /// <summary>Folder where a received file is saved.</summary>
        public string SavePath { get; set; }
        public string SaveAsFileName { get; set; }

        public EmTransState TranState
        {
            get { return tranState; }
            set
            {
                tranState = value;
                // Raised on every set, even when the value does not change.
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("TranState"));
            }
        }

        public override string ToString()
        {
            return string.Format("[{0} {1} {2} {3}]", TransId, TransDir, Package?.Name, TranState);
        }
    }
}
