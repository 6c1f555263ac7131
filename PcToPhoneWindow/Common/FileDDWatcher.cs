using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows;
using NLog;

namespace PcToPhoneWindow.Common
{
    /// <summary>
    /// Finds where a file dragged out of the phone view is dropped: an empty file of that name is
    /// dragged from a temporary folder, and the copy that the drop makes on a fixed drive is looked
    /// for; that copy is removed, since the real file is then saved in its folder.
    /// </summary>
    public class FileDDWatcher
    {
        private static NLog.Logger _logger = LogManager.GetCurrentClassLogger();

        public static FileDDWatcher Instance { get; } = new FileDDWatcher();

        /// <summary>The path where the file was dropped, or null when it was dropped nowhere on disk.</summary>
        public string GetFileDrop(string fileName)
        {
            string tempDir = Path.Combine(Path.GetTempPath(), "PcToPhoneDrag");
            Directory.CreateDirectory(tempDir);
            string placeholder = Path.Combine(tempDir, fileName);
            File.WriteAllBytes(placeholder, new byte[0]);
            string dropped = null;
            var watchers = DriveInfo.GetDrives().Where(d => d.DriveType == DriveType.Fixed && d.IsReady)
                .Select(d => new FileSystemWatcher(d.RootDirectory.FullName, fileName) { IncludeSubdirectories = true }).ToList();
            foreach (var watcher in watchers)
            {
                watcher.Created += (s, e) => { if (!e.FullPath.StartsWith(tempDir, StringComparison.OrdinalIgnoreCase)) dropped = e.FullPath; };
                watcher.EnableRaisingEvents = true;
            }
            var effect = DragDrop.DoDragDrop(AppManager.Instance.MainView, new DataObject(DataFormats.FileDrop, new[] { placeholder }), DragDropEffects.Copy);
            for (int i = 0; dropped == null && effect != DragDropEffects.None && i < 40; i++)
            {
                Thread.Sleep(50);
            }
            watchers.ForEach(w => w.Dispose());
            File.Delete(placeholder);
            if (dropped != null)
            {
                File.Delete(dropped);
            }
            _logger.Info($"{fileName} dropped at {dropped}");
            return dropped;
        }
    }
}
