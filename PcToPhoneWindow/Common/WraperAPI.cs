using System;
using System.Runtime.InteropServices;

namespace PcToPhoneWindow.Common
{
    /// <summary>The native mirroring library that shows the phone's video in a window of its own, and the Win32 calls around it.</summary>
    public static class WraperAPI
    {
        private const string MirrorDll = "ScreenMirror.dll";

        [UnmanagedFunctionPointer(CallingConvention.StdCall, CharSet = CharSet.Unicode)]
        public delegate int fp_scr_callback(IntPtr handle, int category, [MarshalAs(UnmanagedType.LPTStr)] string content, [MarshalAs(UnmanagedType.BStr)] string response);

        [DllImport(MirrorDll, CallingConvention = CallingConvention.StdCall)]
        public static extern int scr_initalize(fp_scr_callback callback);

        [DllImport(MirrorDll, CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode)]
        public static extern int scr_do_action(IntPtr handle, int category, [MarshalAs(UnmanagedType.LPTStr)] string content, [MarshalAs(UnmanagedType.BStr)] ref string response);

        [DllImport("user32.dll")]
        public static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);

        [DllImport("shell32.dll")]
        public static extern void DragAcceptFiles(IntPtr hWnd, bool accept);
    }

    /// <summary>Commands to the mirroring library.</summary>
    public enum CmdType
    {
        DROP_TARGET_INIT = 1,
        CMD_STR_SDL_BACK = 2,
        CMD_STR_SDL_HOME = 3,
        CMD_STR_SDL_MENU = 4,
        CMD_STR_SHOW_SDL_NOTIFICATION = 5,
        CMD_STR_HIDE_SDL_NOTIFICATION = 6,
        CMD_STR_WINDOW_FULLSCREEN = 7,
        CMD_STR_WINDOW_QUIT_FULLSCREEN = 8,
        CMD_STR_SEND_EXPAND_SDL = 9,
        /// <summary>Content {"ip","port","codec","vbr"}: open the phone's video.</summary>
        CMD_STR_CONNECT = 10,
        SCR_CATEGORY_START_SDL_QUIT = 100,
    }

    /// <summary>Callbacks of the mirroring library.</summary>
    public enum CategoryType
    {
        SCR_CATEGORY_FILE_DRAG_BEGIN = 1,
        SCR_CATEGORY_FILE_DRAG_DROP = 2,
        SCR_CATEGORY_FILE_DRAG_LEAVE = 3,
        SCR_CATEGORY_FILE_DRAG_OVER = 4,
        SCR_CATEGORY_WIN_CHG_OVER = 5,
        /// <summary>Handle: the phone window; content: the picture's size as "width,height".</summary>
        SCR_CATEGORY_FIRST_FRAME = 6,
        SCR_CATEGORY_WINDOW_SIZECHANGED = 7,
        SCR_CATEGORY_SERVER_INFO = 8,
        SCR_CATEGORY_FULLSCREEN = 9,
        SCR_CATEGORY_QUIT_FULLSCREEN = 10,
        SCR_CATEGORY_LOG = 11,
        SCR_CATEGORY_START_CONNECT_SERVER = 12,
        SCR_CATEGORY_CONNECT_OK = 13,
        SCR_CATEGORY_START_SERVER_INFO = 14,
        SCR_CATEGORY_START_SDL_QUIT = 100,
        SCR_CATEGORY_START_SDL_QUIT_FINISH = 101,
    }

    public static class WinConstant
    {
        public const int SW_HIDE = 0;
        public const int SW_SHOW = 5;
    }

    /// <summary>The PC's state as told to the phone.</summary>
    public enum AirPlayStateFlag
    {
        INIT,
    }
}
