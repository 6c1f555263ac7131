/*
 * Gets a notice from Windows whenever the console display's state changes. A hidden window
 * registers for these notices, and its hook reads the setting structure passed in lParam. Changes
 * to off or on go to AppManager.GoToSleep.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows.Interop;

namespace PcToPhoneWindow.Common
{
    /// <summary>Listens for the display turning off and on, and tells AppManager.GoToSleep.</summary>
    public class DisplayListener
    {
        private const int WM_POWERBROADCAST = 0x0218;
        private const int PBT_POWERSETTINGCHANGE = 0x8013;
        private static Guid GUID_CONSOLE_DISPLAY_STATE = new Guid("6FE69556-704A-47A0-8F24-C28D936FDA47");
        /// <summary>
        /// The window exists only to own a handle for the registration; a style of 0 leaves it
        /// invisible.
        /// </summary>
        private readonly HwndSource source = new HwndSource(new HwndSourceParameters("DisplayListener") { WindowStyle = 0 });

        [DllImport("user32.dll")]
        private static extern IntPtr RegisterPowerSettingNotification(IntPtr hRecipient, ref Guid powerSettingGuid, int flags);

        /// <summary>
        /// Follows the native layout; only the first data byte is read, since the display state
        /// fits in one byte.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 4)]
        private struct POWERBROADCAST_SETTING
        {
            public Guid PowerSetting;
            public uint DataLength;
            public byte Data;
        }

        public DisplayListener()
        {
            source.AddHook(WndProc);
            // Runs after AddHook, so the hook is already in place when the first notice arrives.
            RegisterPowerSettingNotification(source.Handle, ref GUID_CONSOLE_DISPLAY_STATE, 0);
        }

        /// <summary>The display state is 0 off, 1 on, 2 dimmed; dimming changes nothing.</summary>
        private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            if (msg == WM_POWERBROADCAST && wParam.ToInt32() == PBT_POWERSETTINGCHANGE)
            {
                var setting = (POWERBROADCAST_SETTING)Marshal.PtrToStructure(lParam, typeof(POWERBROADCAST_SETTING));
                if (setting.PowerSetting == GUID_CONSOLE_DISPLAY_STATE && setting.Data != 2)
                {
                    // Passes true when the display comes on and false when it goes off.
                    AppManager.Instance.GoToSleep(setting.Data == 1);
                }
            }
            // Returning zero without setting handled lets other message handling go on.
            return IntPtr.Zero;
        }
    }
}
