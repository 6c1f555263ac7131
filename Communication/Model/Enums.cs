using System;

namespace Communication.Model
{
    /// <summary>Kind of a JSON message, sent as "type".</summary>
    public enum EmPackageType
    {
        Send_Hello = 1,
        Enum_File = 2,
        Trans_Confirm = 3,
        Trans_Notice = 4,
        Setting_Config = 5,
        Game_Mode = 6,
        Video_Stream = 7,
        Open_Screen = 8,
        Nav_File = 9,
    }

    /// <summary>The "status" of a hello answer.</summary>
    public enum EmBlueStateType
    {
        COMPLETED = 0,
        ACCEPTED = 1,
        REJECTED = 2,
        CANCELED = 3,
        INUSED = 4,
    }

    /// <summary>The "status" of a transfer answer sent on the wire.</summary>
    public enum EmTransferAction
    {
        CONFIRM = 0,
        REJECT = 1,
        CANCEL = 2,
    }

    /// <summary>What to do with a received file; 0 means no action was asked for.</summary>
    public enum EmTransAction
    {
        SaveAndOpen = 1,
        SaveToDesk = 2,
    }

    public enum EmTransState
    {
        InIt,
        WillTransmit,
        Transmitting,
        Finish,
        Cancel,
        Failed,
        NoRight,
        EError_NoInternet,
        EError_PhoneNotEnoughSpace,
    }

    public enum EmTransDir
    {
        PcSend,
        PhoneSend,
    }

    /// <summary>The gesture that started a transfer; 0 means none.</summary>
    public enum EmGesture
    {
        SingleClick = 1,
        BoardCaseRClick = 2,
        ShakeHand = 3,
    }

    public enum EmConnState
    {
        Wifi_PreConnect,
        Wifi_Connected,
        Wifi_Connedted_With_BlueErr,
        Wifi_ConnectError,
        DisConnecting,
    }

    public enum EmUserUIState
    {
        NoFind,
        Connecting,
        ConnectRefuse,
        ConnectCancel,
        ConnectInUsed,
        DisConnectRemote,
        ShouldConnect,
        NoTerminalResponed,
        BlueTimeoutReject,
        NotAllowConnect,
        EntTerminalRejected,
        LinkFailed,
        TestBlue,
        LastBlueConnect,
        confirm,
        connection,
        connectFail,
        HaveConn,
        HaveFail,
        HaveDis,
    }

    /// <summary>The "nettype" of a hello answer: how the phone reaches this PC.</summary>
    public enum EmWifiWay
    {
        LocalNetWork,
        ByUsbLan,
    }

    public enum EmTask
    {
        None,
    }

    [Flags]
    public enum EmDeviceState
    {
        Wifi = 1,
        BlueTooth = 2,
    }
}
