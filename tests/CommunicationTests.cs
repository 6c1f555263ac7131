/*
 * Drives the program's communication singletons (CommunicationLayer, WifiWraper, TransManager,
 * BlueToothDevice) and checks what they produce. MessageTests only parse the JSON that the
 * TransMngScreenCopy builders return. ChannelTests use a Peer on a local port as the phone: they
 * connect a channel to it, then read what the PC sends and write the phone's messages back. All
 * tests share these singletons, the static WiFiAdapter settings, the BlueToothDevices.txt file
 * beside the program and a temp folder, so the assembly turns off parallel runs. Tests that change
 * shared state put it back in finally blocks and unsubscribe their event handlers.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Communication;
using Communication.BlueTooth;
using Communication.Common;
using Communication.Model;
using Communication.Util;
using Communication.Wifi;
using Newtonsoft.Json.Linq;
using wclWiFiFramework;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>
    /// Message shapes only: each test builds a message and inspects its JSON fields, with no
    /// channel open.
    /// </summary>
    public class MessageTests
    {
        /// <summary>
        /// A Wi-Fi hello built with true carries retry, the file server's own port and heartbeat,
        /// and has no usb field. In USB mode the hello carries usb, the fixed port 8991 and no
        /// heartbeat.
        /// </summary>
        [Fact]
        public void HelloTellsFilePortAndHeartbeatOverWifiAndFixedPortOverUsb()
        {
            var wifi = JObject.Parse(TransMngScreenCopy.Build_Hello_MSG(true));
            Assert.Equal((int)EmPackageType.Send_Hello, (int)wifi["type"]);
            Assert.True((bool)wifi["retry"]);
            Assert.Equal(WifiWraper.GetInstance().FileServerPort, (int)wifi["fileport"]);
            Assert.True((bool)wifi["heartbeat"]);
            Assert.Null(wifi["usb"]);

            // USB mode is held by the WifiWraper singleton, so the finally block turns it off
            // again; otherwise hellos built by later tests would take the USB form.
            WifiWraper.GetInstance().SetConnectByUsb(usb: true);
            try
            {
                var usb = JObject.Parse(TransMngScreenCopy.Build_Hello_MSG(false));
                Assert.True((bool)usb["usb"]);
                Assert.Equal(8991, (int)usb["fileport"]);
                Assert.Null(usb["heartbeat"]);
            }
            finally
            {
                WifiWraper.GetInstance().SetConnectByUsb(usb: false);
            }
        }

        /// <summary>
        /// An SSID alone adds nothing to the hello. The soft AP fields appear only once the P2P
        /// side is reported as busy.
        /// </summary>
        [Fact]
        public void HelloSendsSoftApFieldsOnlyWhenP2PIsOccupied()
        {
            WiFiAdapter.Ssid = "office";
            Assert.Null(JObject.Parse(TransMngScreenCopy.Build_Hello_MSG(false))["ssid"]);
            WiFiAdapter.P2PInUse = true;
            try
            {
                var hello = JObject.Parse(TransMngScreenCopy.Build_Hello_MSG(false));
                Assert.Equal("office", (string)hello["ssid"]);
                // Property checks that the key is present, so these pass even when wifiip or apip
                // hold a null value.
                Assert.NotNull(hello.Property("wifiip"));
                Assert.NotNull(hello.Property("apip"));
            }
            finally
            {
                // WiFiAdapter is static and lives for the whole test run, so the busy flag is
                // cleared for the tests that follow.
                WiFiAdapter.P2PInUse = false;
            }
        }

        /// <summary>
        /// Sizes are the byte counts of the texts: "abc" gives 3, and "abc" plus "defg" gives 3 + 4
        /// = 7 across a count of 2. The gesture given to the transfer is copied into the offer.
        /// </summary>
        [Fact]
        public void FileOfferCarriesSizeCountAndMd5OfSingleAndMultiFilePackages()
        {
            string a = Files.Write("a.txt", "abc"), b = Files.Write("b.txt", "defg");
            var layer = CommunicationLayer.Instance;
            var single = JObject.Parse(TransMngScreenCopy.Build_Trans_File_MSG(new TransferInfo { TransId = "t1", Package = layer.CreatePackageFrom(a), TransGesture = EmGesture.ShakeHand }));
            Assert.Equal((int)EmPackageType.Enum_File, (int)single["type"]);
            Assert.Equal("a.txt", (string)single["filename"]);
            Assert.Equal(3, (long)single["filesize"]);
            Assert.Equal(1, (int)single["count"]);
            Assert.Equal((int)EmGesture.ShakeHand, (int)single["gesture"]);
            // The hex digest expected for a file whose content is "abc".
            Assert.Equal("900150983cd24fb0d6963f7d28e17f72", (string)single["md5"]);

            var multi = JObject.Parse(TransMngScreenCopy.Build_Trans_File_MSG(new TransferInfo { TransId = "t2", Package = layer.CreatePackageFrom(new[] { a, b }) }));
            Assert.Equal(7, (long)multi["filesize"]);
            Assert.Equal(2, (int)multi["count"]);
            // The multi-file md5 must equal the md5 of one file holding both contents joined in
            // order ("abcdefg"). So the hash runs over the package's files as one stream, not per
            // file.
            Assert.Equal(Files.Write("ab.txt", "abcdefg").GetMd5FromFile(), (string)multi["md5"]);
        }

        /// <summary>
        /// A single-file package names its file, and breaknet follows the transfer state: true
        /// here, because the state is Transmitting. A two-file package (the same file twice) has no
        /// filename field, and with no state set breaknet is false.
        /// </summary>
        [Fact]
        public void CancelNamesTheSingleFileAndTellsWhetherBytesWereMoving()
        {
            string a = Files.Write("c.txt", "x");
            var layer = CommunicationLayer.Instance;
            var single = JObject.Parse(TransMngScreenCopy.Build_Cancel_File_MSG(new TransferInfo { TransId = "c1", Package = layer.CreatePackageFrom(a), TranState = EmTransState.Transmitting }));
            Assert.Equal((int)EmPackageType.Trans_Notice, (int)single["type"]);
            Assert.Equal((int)EmTransferAction.CANCEL, (int)single["status"]);
            Assert.Equal("c.txt", (string)single["filename"]);
            Assert.True((bool)single["breaknet"]);

            var multi = JObject.Parse(TransMngScreenCopy.Build_Cancel_File_MSG(new TransferInfo { TransId = "c2", Package = layer.CreatePackageFrom(new[] { a, a }) }));
            Assert.Null(multi["filename"]);
            Assert.False((bool)multi["breaknet"]);
        }

        /// <summary>
        /// Known keys read from the language table. A key missing from the table comes back
        /// unchanged instead of failing.
        /// </summary>
        [Fact]
        public void TextsComeFromTheTableAndUnknownKeysShowAsThemselves()
        {
            Assert.Equal("正在发送", Multilanguage.GlobalClass.GetString("MessageWindow.Sending"));
            Assert.Equal("no.such.key", Multilanguage.GlobalClass.GetString("no.such.key"));
        }
    }

    /// <summary>
    /// Each test opens real loopback connections through the singletons and waits at most 10 s for
    /// each event or frame, so a broken path fails rather than hangs.
    /// </summary>
    public class ChannelTests
    {
        /// <summary>
        /// Returns the user whose command channel points at the peer's port, together with the
        /// first connect state reported for that user. The 48-bit ReadIPAddr gives the user a
        /// Bluetooth-style address.
        /// </summary>
        private static ShareEndUser ConnectCommandChannel(Peer phone, out EmUserUIState state)
        {
            var user = new ShareEndUser { UserName = "phone", ReadIPAddr = 0x1A2B3C4D5E6F };
            user.Equipment.CommandPort = phone.Port;
            var reported = new TaskCompletionSource<EmUserUIState>();
            // Filters by reference to this user, because the shared CommunicationLayer also raises
            // the event for users from other tests. TrySetResult keeps only the first report when
            // the event fires more than once.
            Action<string, ShareEndUser, EmUserUIState> handler = (session, u, s) => { if (u == user) reported.TrySetResult(s); };
            CommunicationLayer.Instance.OnDeviceConnectStatusChanged += handler;
            WifiWraper.GetInstance().ConnectAdapter("127.0.0.1", user);
            Assert.True(reported.Task.Wait(10000));
            // Unsubscribing here stops this handler from seeing later state changes, so tests that
            // need them add their own handler.
            CommunicationLayer.Instance.OnDeviceConnectStatusChanged -= handler;
            state = reported.Task.Result;
            return user;
        }

        /// <summary>
        /// Walks one PC-side transfer through the command channel. The offer carries the TransId as
        /// uuid, accept sends CONFIRM and sets WillTransmit, reject sends REJECT, and cancel sends
        /// a Trans_Notice that names the file and sets Cancel.
        /// </summary>
        [Fact]
        public void TransferMessagesReachThePhoneOverTheCommandChannel()
        {
            using (var phone = new Peer())
            {
                EmUserUIState state;
                var user = ConnectCommandChannel(phone, out state);
                Assert.Equal(EmUserUIState.ShouldConnect, state);
                Assert.Equal(EmConnState.Wifi_Connected, user.ConntionState);
                var context = TransManager.Instance.Context;
                var trans = new TransferInfo { TransId = "m1", EndUser = user, Package = CommunicationLayer.Instance.CreatePackageFrom(Files.Write("m.txt", "abc")) };

                context.StartPackageTrans(trans);
                Assert.Equal("m1", (string)phone.Read()["uuid"]);

                context.SendAcceptPackage(trans);
                var accept = phone.Read();
                Assert.Equal((int)EmPackageType.Trans_Confirm, (int)accept["type"]);
                Assert.Equal((int)EmTransferAction.CONFIRM, (int)accept["status"]);
                Assert.Equal(EmTransState.WillTransmit, trans.TranState);

                context.SendRejectPackage(trans);
                Assert.Equal((int)EmTransferAction.REJECT, (int)phone.Read()["status"]);

                context.SendCancelPackage(trans);
                var cancel = phone.Read();
                Assert.Equal((int)EmPackageType.Trans_Notice, (int)cancel["type"]);
                Assert.Equal("m.txt", (string)cancel["filename"]);
                Assert.Equal(EmTransState.Cancel, trans.TranState);

                // A second cancel while bytes are moving. After its frame is read, the state is
                // set to Finish, and the 500 ms wait checks that nothing started by that cancel
                // writes the state over afterwards.
                trans.TranState = EmTransState.Transmitting;
                context.SendCancelPackage(trans);
                phone.Read();
                trans.TranState = EmTransState.Finish;
                Thread.Sleep(500);
                Assert.Equal(EmTransState.Finish, trans.TranState);
            }
        }

        /// <summary>
        /// Two ways a command channel fails. A peer disposed before the connect leaves nothing
        /// listening on its port, and a peer that accepts and then closes drops a live channel.
        /// Both must be reported as LinkFailed.
        /// </summary>
        [Fact]
        public void ChannelThatCannotConnectOrIsLostIsReportedAsLinkFailed()
        {
            EmUserUIState state;
            var phone = new Peer();
            phone.Dispose();
            ConnectCommandChannel(phone, out state);
            Assert.Equal(EmUserUIState.LinkFailed, state);

            using (phone = new Peer())
            {
                var user = ConnectCommandChannel(phone, out state);
                var lost = new TaskCompletionSource<EmUserUIState>();
                CommunicationLayer.Instance.OnDeviceConnectStatusChanged += (session, u, s) => { if (u == user) lost.TrySetResult(s); };
                // The peer takes the PC's connection first, so the later Dispose closes a channel
                // that was really open, not just a listener.
                phone.Accept();
                phone.Dispose();
                Assert.True(lost.Task.Wait(10000));
                Assert.Equal(EmUserUIState.LinkFailed, lost.Task.Result);
                // Once the channel is lost, a send on it reports false instead of throwing.
                Assert.False(WifiWraper.GetInstance().CommandChnlSendMsg(user, "{}"));
            }
        }

        /// <summary>
        /// Sends 200000 bytes over the file channel and compares them with what the peer receives.
        /// The first frame is a JSON header with the uuid and file name, and the data frames follow
        /// it.
        /// </summary>
        [Fact]
        public void FileCrossesTheFileChannelByteForByte()
        {
            using (var phone = new Peer())
            {
                var user = new ShareEndUser { UserName = "phone" };
                user.Equipment.SDLHostIP = "127.0.0.1";
                user.Equipment.TransFilePort = phone.Port;
                // i * 7 cast to byte wraps modulo 256 (for example i = 40 gives 280, which is 24).
                // So the file is not one repeated byte, and a lost or reordered frame shows up in
                // the comparison.
                var bytes = Enumerable.Range(0, 200000).Select(i => (byte)(i * 7)).ToArray();
                string path = Files.Path("big.bin");
                File.WriteAllBytes(path, bytes);
                var trans = new TransferInfo { TransId = "f1", EndUser = user, Package = CommunicationLayer.Instance.CreatePackageFrom(path) };

                var sending = WifiWraper.GetInstance().SendFile(trans);
                var header = JObject.Parse(Encoding.UTF8.GetString(phone.ReadFrame()));
                Assert.Equal("f1", (string)header["uuid"]);
                Assert.Equal("big.bin", (string)header["filename"]);
                var received = new List<byte>();
                byte[] frame;
                // Reading stops at a null or empty frame, so either way of ending the stream is
                // accepted.
                while ((frame = phone.ReadFrame()) != null && frame.Length > 0)
                {
                    received.AddRange(frame);
                }
                // SendFile runs on its own, so the wait makes sure the sending task has finished
                // within 10 s before the bytes are compared.
                Assert.True(sending.Wait(10000));
                Assert.Equal(bytes, received.ToArray());
            }
        }

        /// <summary>Puts a transfer in the queue as Register does, without its UI list.</summary>
        private static void Queue(TransferInfo trans)
        {
            // Reads the queue's private dicNameTrans field by reflection and adds the transfer
            // under the key user name + "$$$" + file name + TransId. That is the key Find uses
            // just below, when it looks the transfer up by user and path.
            var queued = (IDictionary<string, TransferInfo>)typeof(TransQueue).GetField("dicNameTrans", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(TransManager.Queue);
            queued[trans.EndUser.UserName + "$$$" + Path.GetFileName(trans.Package.Name) + trans.TransId] = trans;
        }

        /// <summary>
        /// While the PC sends a file, the phone cancels it over the command channel and then sends
        /// a setting. The transfer must become Cancel, the sending task must end, and the command
        /// channel must keep serving later messages.
        /// </summary>
        [Fact]
        public void PhoneCancellingASendClosesItsFileChannelAndTheCommandChannelGoesOn()
        {
            using (var phone = new Peer())
            using (var fileSink = new Peer())
            {
                EmUserUIState state;
                var user = ConnectCommandChannel(phone, out state);
                user.Equipment.TransFilePort = fileSink.Port;
                string path = Files.Path("cancelled.bin");
                // 32 MiB of zeros, so the send is still going when the cancel arrives.
                File.WriteAllBytes(path, new byte[32 * 1024 * 1024]);
                var trans = new TransferInfo { TransId = "n1", EndUser = user, TransDir = EmTransDir.PcSend, Package = CommunicationLayer.Instance.CreatePackageFrom(path), TranState = EmTransState.Transmitting };
                Queue(trans);
                Assert.Same(trans, TransManager.Queue.Find("phone", path));
                var sending = WifiWraper.GetInstance().SendFile(trans);
                // Only the header frame is read, which shows the file channel is open before the
                // cancel is sent.
                fileSink.ReadFrame();
                var settings = new TaskCompletionSource<bool>();
                Action<Dictionary<string, string>> onSettings = d => settings.TrySetResult(true);
                CommunicationLayer.Instance.OnSettingConfigChanged += onSettings;
                try
                {
                    phone.Write(new JObject { ["type"] = (int)EmPackageType.Trans_Notice, ["status"] = (int)EmTransferAction.CANCEL, ["uuid"] = "n1" });
                    phone.Write(new JObject { ["type"] = (int)EmPackageType.Setting_Config, ["navbar"] = "0" });
                    // The setting message is written after the cancel on the same channel, so its
                    // event also shows that the cancel ahead of it was read and that the channel
                    // still works.
                    Assert.True(settings.Task.Wait(10000));
                    Assert.Equal(EmTransState.Cancel, trans.TranState);
                    // ContinueWith makes a faulted or cancelled sending task count as ended as
                    // well, because a send cut off by closing its channel may end in an exception.
                    Assert.True(sending.ContinueWith(t => { }).Wait(10000));
                }
                finally
                {
                    CommunicationLayer.Instance.OnSettingConfigChanged -= onSettings;
                }
            }
        }

        /// <summary>
        /// The phone sends a 300-byte file and stops partway. Once the PC has opened the file and
        /// the state is set to Cancel, the PC must close the connection and delete the partial
        /// file.
        /// </summary>
        [Fact]
        public void CancelledReceiveClosesItsConnectionAndKeepsNoPartOfTheFile()
        {
            WifiWraper.GetInstance().StartFileServer();
            var trans = new TransferInfo { TransId = "r1", TransDir = EmTransDir.PhoneSend, EndUser = new ShareEndUser(), Package = new PacketFile { Name = "part.bin", Size = 300, FileSize = 300 }, SavePath = Files.Path("received"), TransAction = EmTransAction.SaveAndOpen };
            // The receiver matches the incoming header's uuid r1 against this queued transfer,
            // which gives the save path and size.
            Queue(trans);
            using (var phone = new TcpClient("127.0.0.1", WifiWraper.GetInstance().FileServerPort))
            {
                var stream = phone.GetStream();
                BlueToothClient.WriteFrame(stream, new JObject { ["uuid"] = "r1", ["filename"] = "part.bin", ["filesize"] = 300 }.ToString());
                BlueToothClient.WriteFrame(stream, new byte[100], 100);
                // Waits until 100 of the 300 bytes have gone in and the target file exists, so the
                // cancel happens in the middle of a receive.
                Assert.True(SpinWait.SpinUntil(() => trans.TranState == EmTransState.Transmitting && File.Exists(trans.SaveAsFileName), 10000));
                trans.TranState = EmTransState.Cancel;
                // A second frame after the state change, so the receiver has something more to
                // read once the transfer is cancelled.
                BlueToothClient.WriteFrame(stream, new byte[100], 100);
                stream.ReadTimeout = 10000;
                // A read that returns 0 means the PC closed the connection. With the 10 s timeout,
                // a connection left open fails the test instead of blocking it.
                Assert.Equal(0, stream.Read(new byte[1], 0, 1));
                Assert.True(SpinWait.SpinUntil(() => !File.Exists(trans.SaveAsFileName), 10000));
            }
        }

        /// <summary>
        /// The phone's Setting_Config and Game_Mode messages must come out as events. The settings
        /// dictionary keeps the message's fields but not its type, and the mode arrives as a bool.
        /// </summary>
        [Fact]
        public void PhoneMessagesOnTheCommandChannelBecomeSettingAndGameModeEvents()
        {
            using (var phone = new Peer())
            {
                EmUserUIState state;
                ConnectCommandChannel(phone, out state);
                var settings = new TaskCompletionSource<Dictionary<string, string>>();
                var gameMode = new TaskCompletionSource<bool>();
                Action<Dictionary<string, string>> onSettings = d => settings.TrySetResult(d);
                Action<bool> onGameMode = m => gameMode.TrySetResult(m);
                CommunicationLayer.Instance.OnSettingConfigChanged += onSettings;
                CommunicationLayer.Instance.OnGameModeChanged += onGameMode;
                try
                {
                    phone.Write(new JObject { ["type"] = (int)EmPackageType.Setting_Config, ["navbar"] = "1" });
                    phone.Write(new JObject { ["type"] = (int)EmPackageType.Game_Mode, ["mode"] = true });
                    Assert.True(settings.Task.Wait(10000) && gameMode.Task.Wait(10000));
                    Assert.Equal("1", settings.Task.Result["navbar"]);
                    Assert.False(settings.Task.Result.ContainsKey("type"));
                    Assert.True(gameMode.Task.Result);
                }
                finally
                {
                    CommunicationLayer.Instance.OnSettingConfigChanged -= onSettings;
                    CommunicationLayer.Instance.OnGameModeChanged -= onGameMode;
                }
            }
        }

        /// <summary>
        /// Discovery reads BlueToothDevices.txt. The first hex field, 0000000000A1, becomes
        /// ReadIPAddr 0xA1.
        /// </summary>
        [Fact]
        public void DiscoveryAddsPhonesInRangeAndDropsThemWhenGone()
        {
            string devices = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "BlueToothDevices.txt");
            var changes = new List<Tuple<string, bool>>();
            Action<ShareEndUser, bool> onChange = (u, add) => changes.Add(Tuple.Create(u.UserName, add));
            CommunicationLayer.Instance.OnDeviceListChanged += onChange;
            // The radio is turned on first, since discovery returns no phones while it is off.
            CommunicationLayer.Instance.OpenBlueTooth(true);
            try
            {
                File.WriteAllText(devices, "0000000000A1|near|127.0.0.1:1\n");
                BlueToothDevice.GetInstance().Discover();
                // Discovering twice while the phone stays listed must raise only one add. The
                // expected changes list below holds exactly one add and one remove.
                BlueToothDevice.GetInstance().Discover();
                Assert.Contains(CommunicationLayer.Instance.GetDeviceList(), u => u.UserName == "near" && u.ReadIPAddr == 0xA1);
                // An empty file means the phone is gone, so the next discovery drops it from the
                // list and raises the remove.
                File.WriteAllText(devices, "");
                BlueToothDevice.GetInstance().Discover();
                Assert.DoesNotContain(CommunicationLayer.Instance.GetDeviceList(), u => u.UserName == "near");
                Assert.Equal(new[] { Tuple.Create("near", true), Tuple.Create("near", false) }, changes);
            }
            finally
            {
                CommunicationLayer.Instance.OnDeviceListChanged -= onChange;
            }
        }

        /// <summary>
        /// The devices file points the phone's Bluetooth address at the peer's port. This address
        /// equals the user's ReadIPAddr, so connecting sends the hello over that link, and the user
        /// waits in Wifi_PreConnect.
        /// </summary>
        [Fact]
        public void HelloReachesThePhoneOverTheBluetoothLink()
        {
            using (var phone = new Peer())
            {
                File.WriteAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "BlueToothDevices.txt"), $"1A2B3C4D5E6F|phone|127.0.0.1:{phone.Port}\n");
                CommunicationLayer.Instance.OpenBlueTooth(true);
                var user = new ShareEndUser { UserName = "phone", ReadIPAddr = 0x1A2B3C4D5E6F };
                CommunicationLayer.Instance.Connect(user, true);

                var hello = phone.Read();
                Assert.Equal((int)EmPackageType.Send_Hello, (int)hello["type"]);
                Assert.True((bool)hello["retry"]);
                Assert.Equal(EmConnState.Wifi_PreConnect, user.ConntionState);
                // Disconnects, so the open link does not carry over into the tests that follow.
                CommunicationLayer.Instance.DisConnect(user);
            }
        }

        /// <summary>
        /// Runs once for each case. Closing the Bluetooth link during a connect must report
        /// LinkFailed. Closing it while the user is Wifi_Connected, as when projecting, must raise
        /// OnLongDistanced and move the user to Wifi_Connedted_With_BlueErr.
        /// </summary>
        [Fact]
        public void LostBluetoothLinkFailsAConnectAndMeansTooFarWhenProjecting()
        {
            foreach (var projecting in new[] { false, true })
            {
                using (var phone = new Peer())
                {
                    File.WriteAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "BlueToothDevices.txt"), $"0000000000B2|far|127.0.0.1:{phone.Port}\n");
                    CommunicationLayer.Instance.OpenBlueTooth(true);
                    var user = new ShareEndUser { UserName = "far", ReadIPAddr = 0xB2 };
                    var failed = new TaskCompletionSource<EmUserUIState>();
                    var tooFar = new TaskCompletionSource<bool>();
                    Action<string, ShareEndUser, EmUserUIState> onState = (s, u, st) => { if (u == user) failed.TrySetResult(st); };
                    Action<ShareEndUser> onFar = u => { if (u == user) tooFar.TrySetResult(true); };
                    CommunicationLayer.Instance.OnDeviceConnectStatusChanged += onState;
                    CommunicationLayer.Instance.OnLongDistanced += onFar;
                    CommunicationLayer.Instance.Connect(user, false);
                    // Reading the hello confirms the link is open before the peer closes it.
                    phone.Read();
                    if (projecting)
                    {
                        // Sets the connected state directly, as if Wi-Fi had already come up.
                        user.ConntionState = EmConnState.Wifi_Connected;
                    }
                    phone.Dispose();
                    if (projecting)
                    {
                        Assert.True(tooFar.Task.Wait(10000));
                        Assert.Equal(EmConnState.Wifi_Connedted_With_BlueErr, user.ConntionState);
                    }
                    else
                    {
                        Assert.True(failed.Task.Wait(10000));
                        Assert.Equal(EmUserUIState.LinkFailed, failed.Task.Result);
                    }
                    CommunicationLayer.Instance.OnDeviceConnectStatusChanged -= onState;
                    CommunicationLayer.Instance.OnLongDistanced -= onFar;
                }
            }
        }

        /// <summary>
        /// Each case expects the adb forward of tcp:5556 to be run against a given serial. The
        /// Bluetooth address C3 should give the serial R58M, and emulator-5554 should be used as it
        /// stands. D4 gives no attached phone, so the call returns false.
        /// </summary>
        [Fact]
        public void UsbTunnelGoesToTheAttachedPhoneNamedBySerialOrByBluetoothAddress()
        {
            string log = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "adb.log");
            foreach (var named in new[] { new[] { "C3", "R58M" }, new[] { "emulator-5554", "emulator-5554" } })
            {
                // The log is deleted first, so the check sees only the commands of this call.
                File.Delete(log);
                Assert.True(CommunicationLayer.Instance.InitAdbConnection(named[0]));
                Assert.Contains($"-s {named[1]} forward tcp:5556 tcp:5556", File.ReadAllLines(log));
            }
            Assert.False(CommunicationLayer.Instance.InitAdbConnection("D4"));
        }

        /// <summary>
        /// The temp folder can be written to. A folder that was never created counts as not
        /// accessed. Files.Path creates only its parent folder, never the named entry.
        /// </summary>
        [Fact]
        public void OnlyAWritableFolderCountsAsAccessed()
        {
            Assert.True(EvritraBusiness.IsDirectoryAccessed(Path.GetTempPath()));
            Assert.False(EvritraBusiness.IsDirectoryAccessed(Files.Path("no-such-folder")));
        }
    }

    /// <summary>
    /// Test files live in a pctophone-tests folder under the system temp path, and the folder is
    /// created on every call, so callers need no setup.
    /// </summary>
    internal static class Files
    {
        public static string Path(string name)
        {
            string dir = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "pctophone-tests");
            Directory.CreateDirectory(dir);
            return System.IO.Path.Combine(dir, name);
        }

        /// <summary>
        /// Overwrites any file left from an earlier run and returns its full path.
        /// </summary>
        public static string Write(string name, string text)
        {
            File.WriteAllText(Path(name), text);
            return Path(name);
        }
    }
}
