/*
 * Keeps the video codec file beside the program and records its path under a current-user registry
 * key. CheckIsReady counts the codec as ready only when the file exists and the key holds exactly
 * this path. SynDownloadAndRegistDll downloads the file, writes the key and then runs that check
 * again.
 */
using System;
using System.Configuration;
using System.IO;
using System.Net;
using Microsoft.Win32;
using NLog;

namespace PcToPhoneWindow.Common
{
    /// <summary>
    /// The video codec: downloaded from the CodecUrl setting beside the program, and registered by
    /// writing its path under CodecKey, where the mirroring library looks for it.
    /// </summary>
    public class CodecHelper
    {
        private static NLog.Logger _logger = LogManager.GetCurrentClassLogger();
        public const string CodecKey = @"Software\Evritra\PCManager\Codec";

        public static CodecHelper Instance { get; } = new CodecHelper();

        public string Url { get; set; } = ConfigurationManager.AppSettings["CodecUrl"];
        /// <summary>
        /// The CodecFile setting names the file relative to the program folder; codec.dll is used
        /// when the setting is missing.
        /// </summary>
        public string FilePath { get; set; } = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, ConfigurationManager.AppSettings["CodecFile"] ?? "codec.dll");

        public bool IsReady { get; private set; }

        public void CheckIsReady()
        {
            // Adding "" turns a null value into a string, so the check is a plain, case-sensitive
            // string equality.
            IsReady = File.Exists(FilePath) && RegeditReadHelper.GetCurrentUserRegValue(CodecKey, "Path", "") + "" == FilePath;
        }

        public bool SynDownloadAndRegistDll()
        {
            try
            {
                using (var client = new WebClient())
                {
                    // Blocks until the download ends and overwrites any file already at FilePath.
                    client.DownloadFile(Url, FilePath);
                }
                RegeditReadHelper.SetOrCreateCurrentUser(CodecKey, "Path", FilePath, RegistryValueKind.String);
                CheckIsReady();
            }
            catch (Exception ex)
            {
                // Any failure, in the download or in the registry write, leaves IsReady false and
                // makes the method return false.
                _logger.Error(ex, $"codec download from {Url}");
                IsReady = false;
            }
            return IsReady;
        }
    }
}
