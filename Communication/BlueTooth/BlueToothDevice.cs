using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using BlueToothStack;
using Communication.Common;
using Communication.Model;
using Newtonsoft.Json.Linq;
using NLog;

namespace Communication.BlueTooth
{
    /// <summary>The Bluetooth side: the radio, the list of phones found, and the links to them.</summary>
    public class BlueToothDevice
    {
        private static NLog.Logger _logger = LogManager.GetCurrentClassLogger();
        private static readonly BlueToothDevice instance = new BlueToothDevice();
        private readonly Dictionary<ulong, ShareEndUser> found = new Dictionary<ulong, ShareEndUser>();

        public static BlueToothDevice GetInstance()
        {
            return instance;
        }

        /// <summary>The phones found; the window binds it, so it changes on the UI thread.</summary>
        public ObservableCollection<ShareEndUser> DeviceList { get; } = new ObservableCollection<ShareEndUser>();

        public bool IsOpen { get { return BtRadio.IsOn; } }

        internal void Open(bool open)
        {
            if (open)
            {
                BtRadio.TurnOn();
            }
            else
            {
                BtRadio.TurnOff();
            }
        }

        /// <summary>One discovery pass: phones newly in range are added, phones gone and not linked are dropped.</summary>
        internal void Discover()
        {
            var now = BtRadio.Discover();
            foreach (var info in now.Where(d => !found.ContainsKey(d.Address)))
            {
                found[info.Address] = new ShareEndUser { ReadIPAddr = info.Address, UserName = info.Name };
                UpdateList(found[info.Address], true);
            }
            foreach (var user in found.Values.Where(u => u.BlueClient == null && !now.Any(d => d.Address == u.ReadIPAddr)).ToList())
            {
                found.Remove(user.ReadIPAddr);
                UpdateList(user, false);
            }
        }

        /// <summary>The list changes, and the change is told, on the UI thread.</summary>
        private void UpdateList(ShareEndUser user, bool add)
        {
            CommunicationLayer.Instance.OnUiThread(() =>
            {
                if (add)
                {
                    DeviceList.Add(user);
                }
                else
                {
                    DeviceList.Remove(user);
                }
                CommunicationLayer.Instance.FireDeviceListChanged(user, add);
            }, true);
        }

        internal void ClearList()
        {
            found.Clear();
            CommunicationLayer.Instance.OnUiThread(() => DeviceList.Clear(), true);
        }

        internal void Connect(ShareEndUser user)
        {
            var info = BtRadio.Discover().FirstOrDefault(d => d.Address == user.ReadIPAddr);
            if (info == null)
            {
                throw new InvalidOperationException($"{user} is not in range");
            }
            user.BlueClient = new BlueToothClient(user, BtRadio.Connect(info));
        }

        public void SendMessage(ShareEndUser user, string json, int flag)
        {
            _logger.Debug($"bluetooth send ({flag}) to {user}: {json}");
            user.BlueClient.Send(json);
        }

        /// <summary>The hello answer goes to the context; any other message is a command.</summary>
        internal void OnMessage(BlueToothClient client, ShareEndUser user, string json)
        {
            var job = JObject.Parse(json);
            if (job["type"].Value<int>() == (int)EmPackageType.Send_Hello)
            {
                client.Answered = true;
                TransManager.Instance.OnHelloResponse(user, job);
            }
            else
            {
                CommunicationLayer.Instance.OnCommandMessage(user, json);
            }
        }

        /// <summary>A link lost while the phone is projecting means it went out of range; before that, the connect failed.</summary>
        internal void OnLinkLost(ShareEndUser user)
        {
            user.BlueClient = null;
            if (user.ConntionState == EmConnState.Wifi_Connected)
            {
                user.ConntionState = EmConnState.Wifi_Connedted_With_BlueErr;
                CommunicationLayer.Instance.FireLongDistanced(user);
            }
            else
            {
                CommunicationLayer.Instance.FireConnectStatusChanged(user, EmUserUIState.LinkFailed);
            }
        }
    }
}
