/*
 * Tests registry reads that fall back to defaults for missing values or keys, and a codec download
 * that fails against a dead port and succeeds against a one-shot local HTTP server.
 */
using System;
using System.IO;
using System.Net;
using System.Threading.Tasks;
using Microsoft.Win32;
using PcToPhoneWindow.Common;
using Xunit;

namespace Tests
{
    public class ProgramTests
    {
        private const string KeyPath = @"Software\Evritra\PCManager\Tests";

        [Fact]
        public void RegistryValuesComeBackAndMissingOnesGiveTheDefault()
        {
            RegeditReadHelper.SetOrCreateCurrentUser(KeyPath, "AToWLastBlue", "phone", RegistryValueKind.String);
            Assert.Equal("phone", RegeditReadHelper.GetCurrentUserRegValue(KeyPath, "AToWLastBlue", "") + "");
            // A missing value name, and on the next line a missing subkey, both yield the supplied
            // default.
            Assert.Equal("2019-08-19", RegeditReadHelper.GetCurrentUserRegValue(KeyPath, "Missing", "2019-08-19") + "");
            Assert.Equal("x", RegeditReadHelper.GetCurrentUserRegValue(KeyPath + @"\None", "Missing", "x") + "");
        }

        [Fact]
        public void CodecIsDownloadedAndRegisteredOrReportedNotReady()
        {
            var codec = CodecHelper.Instance;
            codec.FilePath = Files.Path("codec.dll");
            // Deleting first ensures the later byte check sees the freshly downloaded file.
            File.Delete(codec.FilePath);
            // Port 1 on loopback is expected to have no listener, so the download must fail and
            // return false.
            codec.Url = "http://127.0.0.1:1/codec.dll";
            Assert.False(codec.SynDownloadAndRegistDll());

            var listener = new HttpListener();
            // Binding port 0 and then releasing it finds a free port number for the HTTP listener.
            var probe = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            listener.Prefixes.Add($"http://127.0.0.1:{port}/");
            listener.Start();
            try
            {
                // Answers exactly one request with three bytes, which the download must write to
                // FilePath unchanged.
                Task.Run(() =>
                {
                    var context = listener.GetContext();
                    context.Response.OutputStream.Write(new byte[] { 1, 2, 3 }, 0, 3);
                    context.Response.Close();
                });
                codec.Url = $"http://127.0.0.1:{port}/codec.dll";
                Assert.True(codec.SynDownloadAndRegistDll());
                Assert.Equal(new byte[] { 1, 2, 3 }, File.ReadAllBytes(codec.FilePath));
                codec.CheckIsReady();
                Assert.True(codec.IsReady);
            }
            finally
            {
                listener.Stop();
            }
        }
    }
}
