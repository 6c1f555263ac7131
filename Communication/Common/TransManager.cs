/*
 * Keeps every transfer, in either direction, in the shared TransQueue and sends the session
 * messages through the screen-copy context. Each registered transfer forwards its property changes
 * to the UI. Once its state passes Transmitting, it calls StartNext, which offers the next
 * PC-to-phone transfer. Phone messages arrive through OnTransMessage: a file offer registers a new
 * incoming transfer, a confirm starts or fails an outgoing one, and a notice cancels one. Finish
 * removes a transfer from the queue before it sets the final state.
 */
using System;
using System.Linq;
using Communication.Model;
using Communication.Wifi;
using Newtonsoft.Json.Linq;
using NLog;

namespace Communication.Common
{
    /// <summary>
    /// Drives the transfer queue in both directions, one transfer at a time, through the context's
    /// messages.
    /// </summary>
    public class TransManager
    {
        private static NLog.Logger _logger = LogManager.GetCurrentClassLogger();
        private readonly TransMngScreenCopy screenCopy = new TransMngScreenCopy();

        public static TransManager Instance { get; } = new TransManager();
        public static bool IsLogDetail { get; set; }
        public static TransQueue Queue { get; } = new TransQueue();

        public ITransContext Context { get { return screenCopy; } }

        internal void OnHelloResponse(ShareEndUser user, JObject job)
        {
            screenCopy.ParseMessage_SDLHelloResp(user, job);
        }

        public void SendFile(ShareEndUser user, PackageBase package)
        {
            Register(new TransferInfo { TransId = Guid.NewGuid().ToString("N"), Package = package, EndUser = user, TransDir = EmTransDir.PcSend });
            StartNext();
        }

        private void Register(TransferInfo trans)
        {
            trans.PropertyChanged += (s, e) =>
            {
                CommunicationLayer.Instance.FireTransferStatusChanged(trans);
                // Any property change is reported to the UI. When the state moves past
                // Transmitting, the next queued transfer is started.
                if (trans.TranState > EmTransState.Transmitting)
                {
                    StartNext();
                }
            };
            Queue.Register(trans.EndUser.UserName, trans.Package.Name, trans);
        }

        /// <summary>The next PC-to-phone transfer is offered once none is accepted or running.</summary>
        private void StartNext()
        {
            // The lock makes callers on different threads, such as SendFile and a Wi-Fi send
            // continuation, run the check and the pick one at a time.
            lock (this)
            {
                if (Queue.Find("") != null)
                {
                    return;
                }
                var next = Queue.PickNextTrans();
                if (next != null)
                {
                    // Setting WillTransmit raises the change handler on this same thread. The lock
                    // is re-entrant, so the handler does not block here.
                    next.TranState = EmTransState.WillTransmit;
                    Context.StartPackageTrans(next);
                }
            }
        }

        /// <summary>Handles the phone's transfer messages; returns the transfer that a file offer registers.</summary>
        internal TransferInfo OnTransMessage(ShareEndUser user, EmPackageType type, JObject job)
        {
            // A missing uuid becomes the empty string.
            string uuid = job["uuid"]?.Value<string>() ?? string.Empty;
            if (type == EmPackageType.Enum_File)
            {
                long size = job["filesize"].Value<long>();
                string name = job["filename"].Value<string>();
                var offer = new TransferInfo
                {
                    TransId = uuid,
                    EndUser = user,
                    TransDir = EmTransDir.PhoneSend,
                    Package = job["count"]?.Value<int>() > 1 ? new PacketMultiFile { Name = name, Size = size } : new PacketFile { Name = name, Size = size, FileSize = size },
                    TransGesture = (EmGesture)(job["gesture"]?.Value<int>() ?? 0),
                    TransAction = (EmTransAction)(job["action"]?.Value<int>() ?? 0),
                    PackageMd5 = job["md5"]?.Value<string>(),
                };
                Register(offer);
                return offer;
            }
            var trans = Queue.Find(uuid);
            if (trans == null)
            {
                _logger.Warn($"no transfer for {job}");
            }
            else if (type == EmPackageType.Trans_Confirm && job["status"].Value<int>() == (int)EmTransferAction.CONFIRM)
            {
                Context.OnMsgFileAccepted(trans);
                trans.TranState = EmTransState.Transmitting;
                // The continuation runs after the Wi-Fi send completes. A faulted send ends as
                // Failed, and any other completion ends as Finish.
                WifiWraper.GetInstance().SendFile(trans).ContinueWith(t =>
                {
                    if (t.IsFaulted)
                    {
                        _logger.Error(t.Exception, $"send {trans}");
                    }
                    Finish(trans, t.IsFaulted ? EmTransState.Failed : EmTransState.Finish);
                });
            }
            else if (type == EmPackageType.Trans_Confirm)
            {
                // A confirm with any other status ends the transfer as Failed.
                Finish(trans, EmTransState.Failed);
            }
            else if (type == EmPackageType.Trans_Notice)
            {
                // The state is set before the Wi-Fi send is stopped, so the Finish from that
                // send's continuation leaves Cancel in place.
                trans.TranState = EmTransState.Cancel;
                WifiWraper.GetInstance().SendFileNettyCanel(trans);
                Queue.UnRegister(trans.TransId);
            }
            return null;
        }

        /// <summary>Ends an accepted or running transfer; one cancelled meanwhile keeps Cancel.</summary>
        internal void Finish(TransferInfo trans, EmTransState state = EmTransState.Finish)
        {
            // The transfer is removed before its state changes, so the StartNext that the change
            // triggers runs with it already out of the queue.
            Queue.UnRegister(trans.TransId);
            if (trans.TranState == EmTransState.WillTransmit || trans.TranState == EmTransState.Transmitting)
            {
                trans.TranState = state;
            }
        }

        public void DoAcceptTrans(TransferInfo trans)
        {
            Context.SendAcceptPackage(trans);
        }

        public void DoRejectTrans(TransferInfo trans)
        {
            Context.SendRejectPackage(trans);
        }

        public void DoCancelTrans(TransferInfo trans)
        {
            Context.SendCancelPackage(trans);
        }

        /// <summary>The phone ended the session: its open transfers are cancelled and both links closed.</summary>
        public void DisposeAllDevice(ShareEndUser user)
        {
            // Only transfers at or below Transmitting, meaning those not yet ended, are cancelled.
            // ToList takes a fixed copy to loop over.
            foreach (var trans in Queue.GetAllTrans().Where(t => t.EndUser == user && t.TranState <= EmTransState.Transmitting).ToList())
            {
                Context.SendCancelPackage(trans);
            }
            user.BlueClient?.DisConnect();
            WifiWraper.GetInstance().DisConnect(user);
        }

        /// <summary>The phone still holds this PC's last session: the Bluetooth link is made anew and the hello sent as a retry.</summary>
        public void BreakBlueAndConn(ShareEndUser user)
        {
            user.BlueClient?.DisConnect();
            // Connect with isRetry true starts a new session id and sends the hello as a retry.
            CommunicationLayer.Instance.Connect(user, true);
        }
    }
}
