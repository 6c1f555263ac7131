/*
 * Builds the JSON control messages for file-transfer negotiation and the connection handshake,
 * sends them, and parses the peer's hello reply. Accept, reject, cancel and start-transfer
 * messages go as compact JSON over WifiWraper's command channel to the transfer's EndUser. The
 * hello goes over Bluetooth through BlueToothDevice. Reject and cancel also remove the transfer
 * from TransManager.Queue. A hello reply updates the end user's connection and UI state and raises
 * status events through CommunicationLayer; for an accepted reply it hands the peer's addresses
 * and ports to the UI dispatcher, which stores them and connects the adapter. The retryTime field
 * carries the in-use retry count from one hello reply to the next.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;
using Communication.BlueTooth;
using Communication.Model;
using Communication.Tcp;
using Communication.Util;
using Communication.Wifi;
using DotNetty.Buffers;
using DotNetty.Common.Utilities;
using DotNetty.Transport.Channels;
using Multilanguage;
using Newtonsoft.Json.Linq;
using wclWiFiFramework;
using NLog;

namespace Communication.Common
{
    /// <summary>
    /// Holds per-instance state (retryTime), so retry counting is not shared between instances.
    /// </summary>
    public class TransMngScreenCopy : ITransContext
    {
        #region interface ITransContext

        private static NLog.Logger _logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Counts consecutive INUSED replies that carry this device's own name. It is reset to 0 by
        /// REJECTED, CANCELED and ACCEPTED replies, and capped at 3 reconnect attempts.
        /// </summary>
        int retryTime = 0;

        public void SendAcceptPackage(TransferInfo trans)
        {
            _logger.Info(string.Format("I am accept file {0}", trans.Package.Name));
            var pack = trans.Package;
            {
                string j_msg = new JObject
                {
                    ["type"] = (int)EmPackageType.Trans_Confirm,
                    ["status"] = (int)EmTransferAction.CONFIRM,
                    ["uuid"] = trans.TransId,
                    ["filename"] = pack.Name,
                }.ToString(Newtonsoft.Json.Formatting.None);
                if (TransManager.IsLogDetail)
                {
                    _logger.Debug(trans.EndUser.ReadIPAddr.ToString("X12") + " " + j_msg);
                }
                // The state is set before the confirm goes out, so TransQueue.Find with "" or
                // "---" can already return this transfer as its WillTransmit fallback.
                trans.TranState = EmTransState.WillTransmit;

                WifiWraper.GetInstance().CommandChnlSendMsg(trans.EndUser, j_msg);
            }
        }



        /// <summary>
        /// Uses the same Trans_Confirm type as accept but with REJECT status, and also sends this
        /// device's name. The queue entry is dropped before sending; UnRegister clears only the
        /// dictionary, so the UI list keeps the item.
        /// </summary>
        public void SendRejectPackage(TransferInfo trans)
        {
            var pack = trans.Package;
            {

                string j_msg = new JObject
                {
                    ["type"] = (int)EmPackageType.Trans_Confirm,
                    ["status"] = (int)EmTransferAction.REJECT,
                    ["uuid"] = trans.TransId,
                    ["filename"] = pack.Name,
                    ["devicename"] = EvritraBusiness.GetDeviceName(),
                }.ToString(Newtonsoft.Json.Formatting.None);
                if (TransManager.IsLogDetail)
                {
                    _logger.Debug(trans.EndUser.ReadIPAddr.ToString("X12") + " " + j_msg);
                }

                TransManager.Queue.UnRegister(trans.TransId);

                WifiWraper.GetInstance().CommandChnlSendMsg(trans.EndUser, j_msg);


            }
        }


        /// <summary>
        /// A single file includes its filename and a multi-file package omits it. Any other package
        /// type yields only the breaknet field.
        /// </summary>
        public static string Build_Cancel_File_MSG(TransferInfo trInfo)
        {
            JObject config = new JObject();
            if (trInfo.Package is Communication.Model.PacketFile)
            {
                var fp = trInfo.Package as Communication.Model.PacketFile;
                config["type"] = (int)EmPackageType.Trans_Notice;
                config["status"] = (int)EmTransferAction.CANCEL;
                config["uuid"] = trInfo.TransId;
                config["filename"] = fp.Name;
            }
            else if (trInfo.Package is Communication.Model.PacketMultiFile)
            {
                config["type"] = (int)EmPackageType.Trans_Notice;
                config["status"] = (int)EmTransferAction.CANCEL;
                config["uuid"] = trInfo.TransId;
            }

            // Reflects the state at build time. SendCancelPackage builds this before it changes
            // TranState, so a transfer that is mid-transmission reports breaknet true.
            config["breaknet"] = trInfo.TranState == EmTransState.Transmitting;//传输过程中 断网

            return config.ToString(Newtonsoft.Json.Formatting.None);
        }

        /// <summary>
        /// Announces a package as Enum_File. A single file sends count 1 and an md5 from the file
        /// at FileFullPath; a multi-file package sends InnerFiles.Count and an md5 over the inner
        /// files. Any other package type returns "{}".
        /// </summary>
        public static string Build_Trans_File_MSG(TransferInfo trInfo)
        {
            JObject config = new JObject();

            if (trInfo.Package is Communication.Model.PacketFile)
            {
                var fp = trInfo.Package as Communication.Model.PacketFile;
                config["type"] = (int)EmPackageType.Enum_File;
                config["name"] = EvritraBusiness.GetDeviceName();
                config["uuid"] = trInfo.TransId;
                config["filename"] = fp.Name;
                config["filesize"] = fp.FileSize;
                config["count"] = 1;
                config["gesture"] = (int)trInfo.TransGesture;

                config["md5"] = fp.FileFullPath.GetMd5FromFile();

                if (System.IO.File.Exists(trInfo.Package.ICO))
                {

                }

            }
            else if (trInfo.Package is Communication.Model.PacketMultiFile)
            {
                var fp = trInfo.Package as Communication.Model.PacketMultiFile;
                config["type"] = (int)EmPackageType.Enum_File;
                config["name"] = EvritraBusiness.GetDeviceName();
                config["uuid"] = trInfo.TransId;
                config["filename"] = fp.Name;
                config["filesize"] = fp.Size;
                config["count"] = fp.InnerFiles.Count;
                config["gesture"] = (int)trInfo.TransGesture;
                config["md5"] = fp.InnerFiles.GetMd5FromFiles();
            }

            return config.ToString(Newtonsoft.Json.Formatting.None);
        }

        /// <summary>
        /// mt, name and netip are added only when non-empty, and retry echoes the caller's flag.
        /// Example for a USB link: usb is true, fileport becomes 8991 in place of FileServerPort,
        /// and heartbeat is left out. Without USB, fileport is FileServerPort and heartbeat is
        /// true.
        /// </summary>
        public static string Build_Hello_MSG(bool isrety)
        {
            JObject j_msg = new JObject();


            ///消息的基础属性
            {
                j_msg["type"] = (int)EmPackageType.Send_Hello;
                j_msg["status"] = 0;

                if (!string.IsNullOrEmpty(EvritraBusiness.GetMachineType()))
                {
                    j_msg["mt"] = EvritraBusiness.GetMachineType();
                }

                string devName = EvritraBusiness.GetDeviceName();
                if (!string.IsNullOrEmpty(devName))
                {
                    j_msg["name"] = devName;
                }
                j_msg["retry"] = isrety;///是否是重连
                j_msg["p2p"] = true;

                if (WifiWraper.GetInstance().IsConnectByUsb())
                {
                    j_msg["usb"] = true;
                }
               
                int freqint = 0;
                // freq is always sent as 0.
                j_msg["freq"] = freqint;
                _logger.Debug(string.Format("===>freq {0}", freqint));

                j_msg["fileport"] = WifiWraper.GetInstance().FileServerPort;///文件服务器端口
                // This overwrites the fileport set just above, so a USB link never reports
                // FileServerPort.
                if (WifiWraper.GetInstance().IsConnectByUsb())
                {
                    j_msg["fileport"] = 8991;///文件服务器端口
                }
                if (!WifiWraper.GetInstance().IsConnectByUsb())
                {
                    j_msg["heartbeat"] = true;
                }

                if (!string.IsNullOrEmpty(EvritraBusiness.GetLocalIP()))
                {
                    j_msg["netip"] = EvritraBusiness.GetLocalIP();///和SDL通信的 本地物理地址
                }



                // When OccupyByOther is set, wifiip and apip are both written with LocalWifiIP
                // even if it is empty, and ssid is filled in. Otherwise wifiaddr and wifiip are
                // each added only when non-empty.
                if (EvritraBusiness.OccupyByOther)//p2p被占用,创建软ap
                {
                    _logger.Warn("P2p被占用");
                    if (!string.IsNullOrEmpty(EvritraBusiness.LocalWifiAddr))
                    {
                        j_msg["wifiaddr"] = EvritraBusiness.LocalWifiAddr;///本机wifi地址
                    }
                    j_msg["wifiip"] = EvritraBusiness.LocalWifiIP;///本机wifi地址


                    // curssid is passed by ref, but only the return value of GetSSID is put into
                    // the message.
                    string curssid = string.Empty;
                    j_msg["ssid"] = EvritraBusiness.GetSSID(ref curssid);///本机wifi SSID
                    j_msg["apip"] = EvritraBusiness.LocalWifiIP;///本软AP的ip
                }
                else
                {
                    if (!string.IsNullOrEmpty(EvritraBusiness.LocalWifiAddr))
                    {
                        j_msg["wifiaddr"] = EvritraBusiness.LocalWifiAddr;///本机wifi地址
                    }
                    if (!string.IsNullOrEmpty(EvritraBusiness.LocalWifiIP))
                    {
                        j_msg["wifiip"] = EvritraBusiness.LocalWifiIP;///本机wifi地址
                    }
                }



            }

            return j_msg.ToString(Newtonsoft.Json.Formatting.None);
        }

        /// <summary>
        /// Being async void, callers cannot await completion. The cancel notice is sent first, then
        /// local state is settled, and the transfer is unregistered on every path, including one
        /// that ends in Finish.
        /// </summary>
        public async void SendCancelPackage(TransferInfo trans)
        {
            string j_msg = Build_Cancel_File_MSG(trans);

            if (TransManager.IsLogDetail)
            {
                _logger.Debug(string.Format("send cancel {0} + {1}", trans.EndUser.ReadIPAddr.ToString("X12"), j_msg));
            }
            WifiWraper.GetInstance().CommandChnlSendMsg(trans.EndUser, j_msg);



            if (trans.TranState == EmTransState.Transmitting)//传输过程中 断网
            {
                _logger.Warn(string.Format("传输过程中, 断网取消传输. {0}  {1}", trans.TranState, trans.Package.Name));
                // The delay lets a transfer that is just completing reach Finish. Example: if it
                // finishes within the 100 ms, the Netty cancel is skipped and the state stays
                // Finish.
                await Task.Delay(100);
                if (trans.TranState != EmTransState.Finish)
                {
                    trans.TranState = EmTransState.Cancel;
                    await WifiWraper.GetInstance().SendFileNettyCanel(trans);
                }
                else
                {
                    _logger.Info("取消状态发生改变.已经传输完成.");
                }
            }
            // A transfer that reached Finish during the delay keeps it.
            if (trans.TranState != EmTransState.Finish)
            {
                trans.TranState = EmTransState.Cancel;
            }

            TransManager.Queue.UnRegister(trans.TransId);
        }

        /// <summary>
        /// Only sends the announcement; TranState is left unchanged here.
        /// </summary>
        public void StartPackageTrans(TransferInfo trInfo)
        {
            string j_msg = Build_Trans_File_MSG(trInfo);

            ///发送数据
            if (TransManager.IsLogDetail)
            {
                _logger.Debug(
                    string.Format("[{0}]StartTrans to ip:{1} {2} with {3}",
                    trInfo.TransDir,
                    trInfo.EndUser.ReadIPAddr.ToString("X12"),
                    trInfo.TransDir, j_msg));
            }
            WifiWraper.GetInstance().CommandChnlSendMsg(trInfo.EndUser, j_msg);

        }

        /// <summary>
        /// When status is missing it defaults to COMPLETED, which matches no branch. Such a reply
        /// falls through to port parsing like ACCEPTED, but does not set Connecting or reset
        /// retryTime. REJECTED, CANCELED and INUSED return early, and only the fall-through path
        /// reaches the dispatcher.
        /// </summary>
        internal void ParseMessage_SDLHelloResp(ShareEndUser bendpoint, JObject job)
        {
            string ip = String.Empty;
            string videoport = String.Empty;
            int fileport = 0;
            int nettype = 0;
            int commandport = 0;

            EmBlueStateType state = EmBlueStateType.COMPLETED;
            if (job["status"] != null)
            {
                state = (EmBlueStateType)job["status"].Value<int>();
            }

            if (state == EmBlueStateType.REJECTED)
            {
                _logger.Info("对方拒绝了连接");
                bendpoint.UserState = EmUserUIState.ConnectRefuse;
                // The Bluetooth link is dropped before the refusal is reported, and the retry
                // count is cleared so a later attempt starts fresh.
                bendpoint.BlueClient.DisConnect();

                CommunicationLayer.Instance.FireConnectStatusChanged(bendpoint, EmUserUIState.ConnectRefuse);

                retryTime = 0;
                return;
            }
            else if (state == EmBlueStateType.CANCELED)
            {
                if (retryTime != 0)
                {
                    _logger.Warn("retryTime reset");
                    retryTime = 0;

                }
                // Peers already in a Wifi_* connected or error state are reported as a remote
                // disconnect; any other state, such as Wifi_PreConnect set by
                // SendHelloWhenConntected, is reported as a cancel. Both paths then dispose the
                // devices.
                if (bendpoint.ConntionState == EmConnState.Wifi_Connected || bendpoint.ConntionState == EmConnState.Wifi_Connedted_With_BlueErr || bendpoint.ConntionState == EmConnState.Wifi_ConnectError)
                {
                    _logger.Info(string.Format("对方中断了连接 {0}", bendpoint.ConntionState));
                    bendpoint.ConntionState = EmConnState.DisConnecting;
                    bendpoint.UserState = EmUserUIState.DisConnectRemote;
                    CommunicationLayer.Instance.FireConnectStatusChanged(bendpoint, EmUserUIState.DisConnectRemote);
                }
                else
                {
                    _logger.Info(string.Format("对方取消了连接 {0}", bendpoint.UserState));
                    bendpoint.ConntionState = EmConnState.DisConnecting;
                    bendpoint.UserState = EmUserUIState.ConnectCancel;
                    CommunicationLayer.Instance.FireConnectStatusChanged(bendpoint, EmUserUIState.ConnectCancel);
                }

                TransManager.Instance.DisposeAllDevice(bendpoint);

                return;
            }
            else if (state == EmBlueStateType.INUSED)
            {
                _logger.Info(string.Format("对方正在使用 {0} retry:{1}", bendpoint.ConntionState, retryTime));

                string name = job["name"].Value<string>();
                string mydevname = EvritraBusiness.GetDeviceName();
                // The reconnect is retried only when the peer reports this device's own name.
                // Example: with retryTime at 3, a fourth such reply is reported as ConnectInUsed
                // instead of reconnecting.
                if (name == mydevname && retryTime < 3)
                {
                    retryTime++;
                    TransManager.Instance.BreakBlueAndConn(bendpoint);
                    return;
                }

                bendpoint.UserState = EmUserUIState.ConnectInUsed;

                CommunicationLayer.Instance.FireConnectStatusChanged(bendpoint, EmUserUIState.ConnectInUsed);

                return;
            }
            else if (state == EmBlueStateType.ACCEPTED)
            {

                // VBR is static, shared across users, and true only when the key is present and
                // true.
                CommunicationLayer.VBR = job.ContainsKey("vbr") && job["vbr"].Value<bool>();

                _logger.Info(string.Format("对方接受了连接 {0}, vbr:{1}", bendpoint.ConntionState, CommunicationLayer.VBR));

                bendpoint.UserState = EmUserUIState.Connecting;

                retryTime = 0;
            }


            // Absent fields keep their defaults: empty ip and videoport, commandport 0 (logged as
            // an error), fileport 0, nettype 0 and codec 27.
            if (job["ip"] != null)
            {
                ip = job["ip"].Value<string>();
            }

            if (job["port"] != null)
            {
                videoport = job["port"].Value<string>();
            }

            if (job["commandport"] != null)
            {
                // commandport is read as text and parsed, so non-numeric text makes int.Parse
                // throw a FormatException.
                commandport = int.Parse(job["commandport"].Value<string>());
            }
            else
            {
                _logger.Error("no commandport");
            }

            if (job["fileport"] != null)
            {
                fileport = job["fileport"].Value<int>();
            }


            if (job["nettype"] != null)
            {
                nettype = job["nettype"].Value<int>();
            }

            int codec = 27;
            if (job["codec"] != null)
            {
                codec = job["codec"].Value<int>();
            }

            // BeginInvoke queues the work on the WPF dispatcher, so this method returns before
            // Equipment is updated and ConnectAdapter is called.
            Application.Current.Dispatcher.BeginInvoke((Action)(() =>
            {
                OnMessageSDRRevicePhoneInfo(bendpoint, ip, commandport, videoport, fileport, nettype, codec);
            }));
        }

        public void OnMessageSDRRevicePhoneInfo(ShareEndUser user,
            string ip, int cmdport, string videoport, int fileport, int nettype, int codec)
        {
            // nettype is cast directly to EmWifiWay, so with the default of 0 it becomes that
            // enum's zero value.
            user.WifiWay = (EmWifiWay)nettype;

            user.Equipment.SDLHostIP = ip;
            user.Equipment.SDLVideoPort = videoport;
            user.Equipment.CommandPort = cmdport;
            user.Equipment.TransFilePort = fileport;
            user.Equipment.VideoCodec = codec;



            // On a LocalNetWork peer the Wi-Fi server is stopped before any connect attempt.
            // UpdateResponseConfirm runs before ConnectAdapter.
            if (user.WifiWay == EmWifiWay.LocalNetWork)
            {
                _logger.Debug("局域网已存在,暂停WifiDirect");
                WifiWraper.GetInstance().StopWifiServer();

            }



            ///处理连接过程中的消息
            WifiWraper.GetInstance().UpdateResponseConfirm();

            _logger.Info(string.Format("=============ConnectAdapter====2222 {0}", ip));
            WifiWraper.GetInstance().ConnectAdapter(ip, user);

        }

        /// <summary>
        /// Wifi_PreConnect is set before the hello is sent over Bluetooth, so a CANCELED reply
        /// arriving in this state is reported as ConnectCancel.
        /// </summary>
        public void SendHelloWhenConntected(ShareEndUser btep, bool isretry)
        {
            string json = Build_Hello_MSG(isretry);
            btep.ConntionState = EmConnState.Wifi_PreConnect;
            BlueToothDevice.GetInstance().SendMessage(btep, json, 0);

            btep.NextTask = EmTask.None;

        }

        /// <summary>
        /// Only logs; no state changes.
        /// </summary>
        public void OnMsgFileAccepted(TransferInfo trinfo)
        {
            _logger.Info("[发送端]收到接受端同意的消息 " + trinfo.ToString());
        }

        public void OnMsgHelloResponse(TransferInfo trinfo)
        {
            _logger.Info("[发送端]收 到接受端同意的消息 " + trinfo.ToString());
        }



        #endregion
    }
}
