using System.Collections.Generic;

namespace Multilanguage
{
    /// <summary>The program's texts by key; a key with no text is shown as it is.</summary>
    public static class GlobalClass
    {
        private static readonly Dictionary<string, string> strings = new Dictionary<string, string>
        {
            ["电脑"] = "电脑",
            ["手机"] = "手机",
            ["MessageWindow.Sending"] = "正在发送",
            ["MessageWindow.FileTo"] = "个文件到",
        };

        public static string GetString(string key)
        {
            string text;
            return strings.TryGetValue(key, out text) ? text : key;
        }
    }
}
