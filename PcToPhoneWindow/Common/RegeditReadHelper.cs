/*
 * Reads and writes string values under HKEY_CURRENT_USER, and stores the current time in one. A
 * read falls back to the given default, and a write creates the key first when it is absent.
 * SaveTime writes under the main view model's KeyPath.
 */
using System;
using Microsoft.Win32;

namespace PcToPhoneWindow.Common
{
    /// <summary>Values under HKEY_CURRENT_USER.</summary>
    public static class RegeditReadHelper
    {
        public static object GetCurrentUserRegValue(string keyPath, string name, string defaultValue)
        {
            using (var key = Registry.CurrentUser.OpenSubKey(keyPath))
            {
                // A missing key makes key null and a missing value returns defaultValue, so both
                // cases give the default.
                return key?.GetValue(name, defaultValue) ?? defaultValue;
            }
        }

        public static void SetOrCreateCurrentUser(string keyPath, string name, string value, RegistryValueKind kind)
        {
            using (var key = Registry.CurrentUser.CreateSubKey(keyPath))
            {
                key.SetValue(name, value, kind);
            }
        }
    }

    /// <summary>Keeps when the phone was last shown and when the window was last collapsed.</summary>
    public class ConnectTimeHelper
    {
        public static ConnectTimeHelper Instance { get; } = new ConnectTimeHelper();

        public void SaveTime(ConnectType type)
        {
            // The value's name is the ConnectType member's name, so each type keeps one value and
            // a later save overwrites it; "o" is the round-trip date format.
            RegeditReadHelper.SetOrCreateCurrentUser(AppManager.Instance.MainViewModel.KeyPath, type.ToString(), DateTime.Now.ToString("o"), RegistryValueKind.String);
        }
    }
}
