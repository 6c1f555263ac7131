/*
 * Tracks active transfers in two collections. A concurrent dictionary, keyed by remote name,
 * "$$$", bare file name and TransId, serves lookups, counts and state queries. An
 * ObservableCollection keeps insertion order for the UI. Register adds to both, with the list
 * updated synchronously on the UI thread. UnRegister removes from the dictionary only, so the list
 * keeps finished or cancelled items until ClearAll. PickNextTrans and FindHasTransedFile scan the
 * list, and the other queries use the dictionary.
 */
using Communication.Model;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Linq;
using System.Text;
using System.Windows;
using NLog;
using Communication.Util;
using System.IO;

namespace Communication.Common
{
    public class TransQueue
    {
        private static NLog.Logger _logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// 传输过程中.保存的字典
        /// </summary>
        ConcurrentDictionary<string, TransferInfo> dicNameTrans = new ConcurrentDictionary<string, TransferInfo>();
        /// <summary>
        /// 用于界面的显示
        /// </summary>
        ObservableCollection<TransferInfo> backuplist = new ObservableCollection<TransferInfo>();



        /// <summary>
        /// Returns the live collection that the UI binds to, not a copy.
        /// </summary>
        internal ObservableCollection<TransferInfo> GetAllTrans()
        {
            return backuplist;
        }

        /// <summary>
        /// Counts dictionary entries, so items already unregistered but still listed are excluded.
        /// </summary>
        public int Count { get { return dicNameTrans.Count; } }

        /// <summary>
        /// Defaults to counting PcSend transfers.
        /// </summary>
        public int TransDirCount(EmTransDir etd = EmTransDir.PcSend)
        {
            if (dicNameTrans == null)
            {
                return 0;
            }

            return dicNameTrans.Where(s => s.Value.TransDir == etd).Count();
        }

        public TransferInfo Find(string guid)
        {
            // "" and "---" act as wildcards, matching the first Transmitting entry, else the first
            // WillTransmit one. If neither exists, the search falls through and matches TransId
            // against the guid text itself. Dictionary order is unspecified, so "first" is
            // arbitrary.
            if (guid == "" || guid == "---")
            {
                //先找正在传输的文件
                var trans = dicNameTrans.Values.FirstOrDefault(t => t.TranState == EmTransState.Transmitting);
                if (trans == null)
                {
                    //再找准备传输的文件
                    trans = dicNameTrans.Values.FirstOrDefault(t => t.TranState == EmTransState.WillTransmit);
                }

                if (trans != null)
                {
                    return trans;
                }
            }


            return dicNameTrans.Values.FirstOrDefault(t => t.TransId == guid);
        }

       

        /// <summary>
        /// Path.GetFileName drops directories, so "C:\a\b.txt" and "b.txt" give the same key.
        /// Example: device "Phone" and id "42" match the key "Phone$$$b.txt42".
        /// </summary>
        public TransferInfo Find(string devicename, string filename)
        {
            // Register appends TransId to its key, so each entry is matched with its own id.
            string key = devicename + "$$$" + Path.GetFileName(filename);
            TransferInfo ret = dicNameTrans.FirstOrDefault(t => t.Key == key + t.Value.TransId).Value;

            if (ret != null)
            {
                _logger.Debug(string.Format("队列查询 >> {0}  {1}>>", ret.Package.Name, ret.Package.Size));
            }
            return ret;
        }

        /// <summary>
        /// A repeated remote name, file name and TransId is logged and ignored, and is not added to
        /// the list either. Dispatcher.Invoke blocks until the UI thread has appended the item.
        /// </summary>
        public void Register(string remotename, string dataname, TransferInfo trInfo)
        {
            string key = remotename + "$$$" + Path.GetFileName(dataname) + trInfo.TransId;
            if (!this.dicNameTrans.ContainsKey(key))
            {
                this.dicNameTrans.TryAdd(key, trInfo);//基本控制数据
                _logger.Debug(string.Format("队列增加 << {0}  {1}>>", trInfo, trInfo.Package.Size));
            }
            else
            {
                _logger.Info("已经存在文件.. 不能再传");
                return;
            }

            Application.Current.Dispatcher.Invoke(new Action(() =>
            {
                backuplist.Add(trInfo);
                _logger.Debug(string.Format("队列增加 over {0} . {1}", backuplist.Count, dicNameTrans.Count));
            }));

        }

        /// <summary>
        /// Removes the first entry with that TransId. The UI list is untouched, and an unknown id
        /// does nothing.
        /// </summary>
        public void UnRegister(string guid)
        {
            var pair = dicNameTrans.FirstOrDefault(t => t.Value.TransId == guid);
            if (pair.Key != null)
            {
                _logger.Debug(string.Format("队列移除 << {0} >>", pair.Value));
                dicNameTrans.TryRemove(pair.Key, out _);
            }
        }

        internal TransferInfo GetWillPostData()
        {
            // Returns a PcSend transfer that is either not yet started or in progress.
            return dicNameTrans.Values.FirstOrDefault(t => (t.TranState == EmTransState.InIt || t.TranState == EmTransState.Transmitting) && t.TransDir == EmTransDir.PcSend);
        }

        internal int TransingNum
        {
            get
            {
                return dicNameTrans.Values.Count(t => t.TranState == EmTransState.Transmitting);
            }
        }

        internal TransferInfo PickNextTrans()
        {
            // Returns nothing once four or more transfers are Transmitting.
            if (TransingNum > 3)
            {
                return null;
            }
            ///网络操作出错后，会出错并行传输多个同一文件。暂时屏蔽此功能避免此问题
            for (int i = 0; i < backuplist.Count; i++)
            {
                var trinfo = backuplist[i];
                if (trinfo.TranState == EmTransState.Transmitting)
                {
                    return null;
                }
                else
                {
                    if (trinfo.TranState == EmTransState.InIt) //0 表示未传输
                    {
                        if (trinfo.TransDir == EmTransDir.PcSend)
                        {
                            _logger.Info(string.Format("找到下一个要传输的 {0}", trinfo));
                            return trinfo;
                        }
                        else
                        {
                            _logger.Info(string.Format("找不到下一个要传输的 {0}", trinfo));
                            return null;
                        }
                    }
                }

            }
            return null;
        }

        [Obsolete("临时方案:根据蓝牙id,查找对应的guid")]
        internal string findOneByAddr(ulong blueaddr, EmTransDir dir)
        {
            // Matches the end user's ReadIPAddr against blueaddr. An empty string means no match.
            var trinfo = dicNameTrans.Values.FirstOrDefault(t => t.TransDir == dir && t.EndUser.ReadIPAddr == blueaddr);
            if (trinfo != null)
            {
                return trinfo.TransId;
            }

            _logger.Warn(string.Format("没有找到对应的id {0} {1}", blueaddr, dir));
            return string.Empty;
        }

        internal void ClearAll()
        {
            // Asynchronous: both collections are cleared later on the UI thread, so entries are
            // still visible right after this returns.
            Application.Current.Dispatcher.BeginInvoke(new Action(() =>
            {
                dicNameTrans.Clear();
                backuplist.Clear();
                _logger.Debug("全部清空传输列表");
            }));
        }

        /// <summary>
        /// The Conditional attribute removes calls from builds without DEBUG. The output looks like
        /// "0_a||1_b||".
        /// </summary>
        [Conditional("DEBUG")]
        internal void DebugPrintList()
        {
            StringBuilder sb = new StringBuilder();

            for (int i = 0; i < backuplist.Count; i++)
            {
                sb.Append(i);
                sb.Append("_");
                sb.Append(backuplist[i].ToString());
                sb.Append("||");
            }

            _logger.Debug(sb.ToString());
        }

        /// <summary>
        /// The state, direction and action conditions test trans, not item. So unless trans is a
        /// finished, non-PcSend transfer with a non-default action, the result is null; otherwise
        /// it is the first other listed item with the same md5.
        /// </summary>
        internal TransferInfo FindHasTransedFile(TransferInfo trans)
        {
            if (string.IsNullOrEmpty(trans.PackageMd5))
            {
                return null;
            }

            TransferInfo redir = null;
            foreach (var item in backuplist)
            {
                if (item == trans)
                {
                    continue;
                }

                if (trans.TranState == EmTransState.Finish && trans.TransDir != EmTransDir.PcSend && trans.TransAction != default(EmTransAction))
                {
                    if (item.PackageMd5 == trans.PackageMd5)
                    {
                        redir = item;
                        break;
                    }
                }
            }
            return redir;
        }
    }
}
