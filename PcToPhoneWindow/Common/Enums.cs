/*
 * Enumerations for the window side: layout modes, the phone video connection's state, run-time
 * arch, drop modes, the connected window's layouts and connect types; no member has an explicit
 * value, so each counts up from 0 in listed order.
 */
namespace PcToPhoneWindow.Common
{
    public enum EmLayoutMode
    {
        /// <summary>
        /// Normal is 0, so a field of this type that was never set reads as Normal.
        /// </summary>
        Normal,
        EdgeHide,
        Horizontal,
        FullScreen,
        EasyMode,
    }

    /// <summary>State of the phone's video connection (the mirroring library's).</summary>
    public enum EmSDLConnState
    {
        CleanUp,
        Connected,
        ConnectedFailed,
        Disconnecting,
        Disconnected,
    }

    public enum EmRunTimeArch
    {
        PInvokeDll,
    }

    public enum EmDropMode
    {
        None,
        DropToPc,
    }

    /// <summary>What the connected main window shows.</summary>
    public enum EmConnedLayout
    {
        Normal,
        Setting,
        FileTrans,
        EasyMode,
    }

    public enum ConnectType
    {
        CreateTime,
        HideTime,
    }

    public enum WorkModel
    {
    }
}
