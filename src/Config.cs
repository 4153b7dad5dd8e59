/*
 * Holds the launcher's user settings and saves and loads them as JSON in config.json under
 * Paths.LauncherDir. Load falls back to a newly constructed instance, so the constructor values
 * are the defaults when the file is missing, unreadable or unparsable. PushUserHistory only
 * changes memory, so callers must call Save afterwards to keep the change.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Web.Script.Serialization;

namespace HugeLauncher
{
    // 启动器设置：JSON 存在 LauncherDir/config.json
    internal class Config
    {
        public string VersionId { get; set; }
        public string Username { get; set; }
        public List<string> UserHistory { get; set; }
        public int MemoryMb { get; set; }
        public string Priority { get; set; }
        public string Theme { get; set; }
        public bool LiquidGlass { get; set; }
        public bool DefenderTipShown { get; set; }
        public bool ShowSnapshots { get; set; }
        public bool AiEnabled { get; set; }
        public string AiApiKey { get; set; }
        public string AiEndpoint { get; set; }

        /// <summary>
        /// JavaScriptSerializer builds objects through this constructor, so keys absent from the
        /// file keep these values.
        /// </summary>
        public Config()
        {
            Username = "Player";
            UserHistory = new List<string>();
            MemoryMb = 2048;
            Priority = "正常";
            Theme = "绿";
            AiEndpoint = "https://api.deepseek.com/v1";
        }

        static string FilePath { get { return Path.Combine(Paths.LauncherDir, "config.json"); } }

        // 文件不存在或损坏时给默认值
        public static Config Load()
        {
            try
            {
                if (File.Exists(FilePath))
                {
                    var c = new JavaScriptSerializer().Deserialize<Config>(File.ReadAllText(FilePath, Encoding.UTF8));
                    if (c != null)
                    {
                        // A file containing "UserHistory": null would otherwise leave the list
                        // null, and PushUserHistory would throw.
                        if (c.UserHistory == null) c.UserHistory = new List<string>();
                        return c;
                    }
                }
            }
            catch { }
            return new Config();
        }

        public void Save()
        {
            lock (this)
            {
                Directory.CreateDirectory(Paths.LauncherDir);
                // Serializes every public instance property, written as UTF-8 without a byte order
                // mark.
                File.WriteAllText(FilePath, new JavaScriptSerializer().Serialize(this), new UTF8Encoding(false));
            }
        }

        // 最近使用的玩家名，最新的在前
        public void PushUserHistory(string username)
        {
            if (string.IsNullOrEmpty(username)) return;
            Username = username;
            UserHistory.Remove(username);
            UserHistory.Insert(0, username);
            // Moves the name to the front without duplicates and keeps at most ten entries; e.g.
            // pushing B onto [A, B, C] gives [B, A, C].
            if (UserHistory.Count > 10) UserHistory.RemoveRange(10, UserHistory.Count - 10);
        }
    }
}
