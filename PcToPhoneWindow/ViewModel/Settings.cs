/*
 * Reads test switches and window bar sizes from the program's appSettings, once, when each object
 * is built.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;

namespace PcToPhoneWindow.ViewModel
{
    /// <summary>Test switches from the program's settings.</summary>
    public class TestStatus
    {
        /// <summary>
        /// Only the exact lowercase "true" turns a switch on; a missing key gives false.
        /// </summary>
        public bool ShowTestBlueList { get; } = ConfigurationManager.AppSettings["Test.ShowTestBlueList"] == "true";
        public bool ShowHotKey { get; } = ConfigurationManager.AppSettings["Test.ShowHotKey"] == "true";
        /// <summary>
        /// A missing key gives an empty list; "a,,b" gives "a" and "b".
        /// </summary>
        public List<string> TestBlue { get; } = (ConfigurationManager.AppSettings["Test.TestBlue"] ?? string.Empty).Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).ToList();
    }

    /// <summary>Sizes of the main window's bars, from the program's settings.</summary>
    public class ViewSetting
    {
        /// <summary>
        /// A missing key gives 0; text that is not a number makes the constructor throw.
        /// </summary>
        public double TopFrame { get; } = Convert.ToDouble(ConfigurationManager.AppSettings["TopFrame"]);
        public double BottomFrame { get; } = Convert.ToDouble(ConfigurationManager.AppSettings["BottomFrame"]);
    }
}
