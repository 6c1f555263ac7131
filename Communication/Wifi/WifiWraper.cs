/*
 * Keeps the PC's Wi-Fi links to phones in one shared instance. ConnectAdapter opens and registers
 * a command channel per ShareEndUser, and CommandChnlSendMsg writes JSON frames over it. The
 * channel leaves the registry through DisConnect, or when it is lost, which is reported as
 * LinkFailed. StartFileServer must run before a phone sends files. SendFile opens its own channel
 * per transfer, registered by TransId so SendFileNettyCanel can close it. Close takes all of these
 * down.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using Communication.Common;
using Communication.Model;
using Communication.Tcp;
using DotNetty.Buffers;
using DotNetty.Transport.Channels;
using Newtonsoft.Json.Linq;
using NLog;
using wclWiFiFramework;

namespace Communication.Wifi
{
    /// <summary>
    /// The Wi-Fi side: the command channel to each phone, the file server that receives the phone's
    /// files, the file channels that send files to the phone, and the Wi-Fi Direct server.
    /// </summary>
    public class WifiWraper
    {
        private static NLog.Logger _logger = LogManager.GetCurrentClassLogger();
        private static readonly WifiWraper instance = new WifiWraper();
        /// <summary>
        /// Keyed by the ShareEndUser object itself; it overrides no equality, so two objects with
        /// the same name are different keys.
        /// </summary>
        private readonly ConcurrentDictionary<ShareEndUser, IChannel> commandChannels = new ConcurrentDictionary<ShareEndUser, IChannel>();
        /// <summary>
        /// Outgoing file channels by TransId, present only while SendFile runs.
        /// </summary>
        private readonly ConcurrentDictionary<string, IChannel> fileChannels = new ConcurrentDictionary<string, IChannel>();
        private readonly WiFiDirectServer wifiDirect = new WiFiDirectServer();
        /// <summary>
        /// Null until StartFileServer binds it, and null again after Close.
        /// </summary>
        private IChannel fileServer;
        private bool connectByUsb;

        public static WifiWraper GetInstance()
        {
            return instance;
        }

        /// <summary>Port of the file server; 0 takes a free one when the server starts.</summary>
        public int FileServerPort { get; set; } = 8991;

        internal bool IsWifiServerActive { get { return wifiDirect.Active; } }

        public bool IsConnectByUsb()
        {
            return connectByUsb;
        }

        public void SetConnectByUsb(bool usb)
        {
            connectByUsb = usb;
        }

        public void StartFileServer()
        {
            lock (this)
            {
                // Only the first call binds; later calls find the server and do nothing, and the
                // lock stops two threads from binding at once.
                if (fileServer == null)
                {
                    // Blocks the caller until the bind ends; a failed bind throws here and leaves
                    // fileServer null. Each accepted connection gets a fresh FileReceiveHandler
                    // because that handler keeps one transfer's state.
                    fileServer = NettyChannels.ListenAsync(FileServerPort, () => new FileReceiveHandler()).Result;
                    // Reads back the bound port, so a FileServerPort of 0 becomes the port the
                    // system chose, e.g. 0 turns into 52113.
                    FileServerPort = ((IPEndPoint)fileServer.LocalAddress).Port;
                    _logger.Info($"file server on {FileServerPort}");
                }
            }
        }

        internal void StartWifiServer()
        {
            wifiDirect.Start();
        }

        public void StopWifiServer()
        {
            wifiDirect.Stop();
        }

        /// <summary>
        /// A phone has answered the hello: the command channels of earlier sessions are closed, so
        /// their late messages are not taken for the new one.
        /// </summary>
        public void UpdateResponseConfirm()
        {
            DisConnectAll();
        }

        private void DisConnectAll()
        {
            // The keys are copied first because DisConnect removes entries while the loop runs.
            foreach (var user in commandChannels.Keys.ToList())
            {
                DisConnect(user);
            }
        }

        public void ConnectAdapter(string ip, ShareEndUser user)
        {
            // Stored before connecting because SendFile later dials the same host for files.
            user.Equipment.SDLHostIP = ip;
            // Returns at once; the outcome comes later on another thread through
            // FireConnectStatusChanged.
            NettyChannels.ConnectAsync(ip, user.Equipment.CommandPort, new CommandChannelHandler(user)).ContinueWith(t =>
            {
                if (t.IsFaulted)
                {
                    _logger.Error(t.Exception, $"command channel to {ip}:{user.Equipment.CommandPort}");
                    user.ConntionState = EmConnState.Wifi_ConnectError;
                    CommunicationLayer.Instance.FireConnectStatusChanged(user, EmUserUIState.LinkFailed);
                    return;
                }
                // Replaces any channel already stored for this user; from here on, only this one
                // counts as the user's channel.
                commandChannels[user] = t.Result;
                user.ConntionState = EmConnState.Wifi_Connected;
                CommunicationLayer.Instance.FireConnectStatusChanged(user, EmUserUIState.ShouldConnect);
            });
        }

        public bool CommandChnlSendMsg(ShareEndUser user, string msg)
        {
            IChannel channel;
            // Returns false for a null user, an unregistered user or an inactive channel; the
            // message is then dropped, not queued.
            if (user == null || !commandChannels.TryGetValue(user, out channel) || !channel.Active)
            {
                _logger.Warn($"no command channel to {user}: {msg}");
                return false;
            }
            // Not awaited, so true means the frame was handed to the channel, not that it reached
            // the phone.
            channel.WriteAndFlushAsync(NettyChannels.Frame(msg));
            return true;
        }

        internal void DisConnect(ShareEndUser user)
        {
            IChannel channel;
            // Removing before closing leaves OnCommandChannelClosed nothing to find, so a
            // requested disconnect is not reported as a lost link.
            if (commandChannels.TryRemove(user, out channel))
            {
                user.ConntionState = EmConnState.DisConnecting;
                channel.CloseAsync();
            }
        }

        internal void BreakCommandChannel(ShareEndUser user)
        {
            IChannel channel;
            // Leaves the channel registered, so OnCommandChannelClosed handles its close as a lost
            // link and fires LinkFailed.
            if (commandChannels.TryGetValue(user, out channel))
            {
                channel.CloseAsync();
            }
        }

        /// <summary>A channel that closes while it is still registered was lost, not closed by DisConnect.</summary>
        internal void OnCommandChannelClosed(ShareEndUser user, IChannel channel)
        {
            // The pair form removes the entry only when the user still maps to this very channel.
            // A stale channel that closes after the user got a new one therefore leaves the new
            // one in place.
            if (((ICollection<KeyValuePair<ShareEndUser, IChannel>>)commandChannels).Remove(new KeyValuePair<ShareEndUser, IChannel>(user, channel)))
            {
                user.ConntionState = EmConnState.Wifi_ConnectError;
                CommunicationLayer.Instance.FireConnectStatusChanged(user, EmUserUIState.LinkFailed);
            }
        }

        /// <summary>Sends the package's files to the phone's file port, each as a header frame and its bytes.</summary>
        internal async Task SendFile(TransferInfo trans)
        {
            var user = trans.EndUser;
            // A handler that does nothing, since this side reads nothing from the file channel.
            var channel = await NettyChannels.ConnectAsync(user.Equipment.SDLHostIP, user.Equipment.TransFilePort, new ChannelHandlerAdapter());
            // Registered so that SendFileNettyCanel can close the channel in mid-transfer.
            fileChannels[trans.TransId] = channel;
            try
            {
                // A package that is neither PacketMultiFile nor PacketFile throws
                // InvalidCastException here; the finally block still closes the channel.
                var files = trans.Package is PacketMultiFile ? ((PacketMultiFile)trans.Package).InnerFiles : new List<string> { ((PacketFile)trans.Package).FileFullPath };
                foreach (var path in files)
                {
                    // Only the bare file name is sent, and filesize is the length when the header
                    // is made; the receiver reads exactly that many bytes before it expects the
                    // next header.
                    var header = new JObject { ["uuid"] = trans.TransId, ["filename"] = Path.GetFileName(path), ["filesize"] = new FileInfo(path).Length };
                    await channel.WriteAndFlushAsync(NettyChannels.Frame(header.ToString(Newtonsoft.Json.Formatting.None)));
                    using (var stream = File.OpenRead(path))
                    {
                        var buffer = new byte[64 * 1024];
                        int read;
                        while ((read = stream.Read(buffer, 0, buffer.Length)) > 0)
                        {
                            // CopiedBuffer is needed because the next Read overwrites the array;
                            // awaiting each write keeps only one piece in flight.
                            await channel.WriteAndFlushAsync(Unpooled.CopiedBuffer(buffer, 0, read));
                        }
                    }
                }
            }
            finally
            {
                IChannel removed;
                // Runs on success, failure and cancel alike, so the entry never outlives the send.
                fileChannels.TryRemove(trans.TransId, out removed);
                await channel.CloseAsync();
            }
        }

        public async Task SendFileNettyCanel(TransferInfo trans)
        {
            IChannel channel;
            // TryRemove makes a second cancel, or a cancel after the send has ended, do nothing.
            if (fileChannels.TryRemove(trans.TransId, out channel))
            {
                await channel.CloseAsync();
            }
        }

        internal void Close()
        {
            DisConnectAll();
            // Waits until the port is released; setting the field back to null lets
            // StartFileServer bind again.
            fileServer?.CloseAsync().Wait();
            fileServer = null;
            StopWifiServer();
        }
    }
}
