/*
 * Keeps per-version data on disk: memory and priority settings as JSON in each version's
 * directory, and the mod files in that version's instance folder; also checks for a system Java.
 * Mods are enabled or disabled by renaming between .jar and .jar.disabled, and LocalMod.Enabled is
 * read from the current file name.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace HugeLauncher
{
    // 版本独立设置（内存 / 进程优先级），存在该版本目录的 hgl-settings.json
    internal static class VersionSettings
    {
        static string FileOf(string versionId) { return Path.Combine(Paths.VersionDir(versionId), "hgl-settings.json"); }

        public static bool TryLoad(string versionId, out int memoryMb, out string priority)
        {
            memoryMb = 0; priority = null;
            try
            {
                if (!File.Exists(FileOf(versionId))) return false;
                var m = Json.Parse(File.ReadAllText(FileOf(versionId), Encoding.UTF8));
                memoryMb = (int)Json.Long(m, "memoryMb");
                priority = Json.Str(m, "priority") ?? "正常";
                // Only a positive memory value counts as saved settings; a missing priority falls
                // back to the normal label, and any read or parse error returns false.
                return memoryMb > 0;
            }
            catch { return false; }
        }

        public static void Save(string versionId, int memoryMb, string priority)
        {
            Directory.CreateDirectory(Paths.VersionDir(versionId));
            // Uses the same keys that TryLoad reads back.
            var m = new Dictionary<string, object> { { "memoryMb", memoryMb }, { "priority", priority } };
            File.WriteAllText(FileOf(versionId), new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(m), new UTF8Encoding(false));
        }
    }

    // 版本游戏目录 mods/ 下的一个模组；.jar.disabled 为已禁用
    internal class LocalMod
    {
        public string FilePath { get; set; }
        public string FileName { get { return Path.GetFileName(FilePath); } }
        public bool Enabled { get { return FilePath.EndsWith(".jar", StringComparison.OrdinalIgnoreCase); } }
    }

    internal static class LocalMods
    {
        /// <summary>
        /// Mods live under the instance directory named after the version id, not under versions/.
        /// </summary>
        public static string ModsDir(string versionId) { return Path.Combine(Paths.InstanceDir(versionId), "mods"); }

        public static List<LocalMod> Scan(string versionId)
        {
            var r = new List<LocalMod>();
            if (!Directory.Exists(ModsDir(versionId))) return r;
            // Only the top level of the folder is scanned, and other files are ignored; the result
            // is sorted by file name, ignoring case.
            foreach (string f in Directory.GetFiles(ModsDir(versionId)))
                if (f.EndsWith(".jar", StringComparison.OrdinalIgnoreCase) || f.EndsWith(".jar.disabled", StringComparison.OrdinalIgnoreCase))
                    r.Add(new LocalMod { FilePath = f });
            r.Sort(delegate(LocalMod a, LocalMod b) { return string.Compare(a.FileName, b.FileName, StringComparison.OrdinalIgnoreCase); });
            return r;
        }

        // 启用 / 禁用：.jar <-> .jar.disabled
        public static void SetEnabled(LocalMod mod, bool enabled)
        {
            if (mod.Enabled == enabled) return;
            // E.g. x.jar.disabled becomes x.jar when enabling, and x.jar becomes x.jar.disabled
            // when disabling.
            string to = enabled ? mod.FilePath.Substring(0, mod.FilePath.Length - ".disabled".Length) : mod.FilePath + ".disabled";
            // File.Move throws if the target exists, and FilePath is updated only after the rename
            // succeeds.
            File.Move(mod.FilePath, to);
            mod.FilePath = to;
        }

        public static void Delete(LocalMod mod)
        {
            File.Delete(mod.FilePath);
        }
    }

    internal static class Env
    {
        // 系统是否装了 Java（PATH 里的 java，或 JAVA_HOME）
        public static bool SystemJavaPresent()
        {
            var dirs = new List<string>();
            string home = Environment.GetEnvironmentVariable("JAVA_HOME");
            if (!string.IsNullOrEmpty(home)) dirs.Add(Path.Combine(home, "bin"));
            // JAVA_HOME\bin is checked before the PATH entries; an unset PATH adds one empty
            // entry, which is skipped.
            dirs.AddRange((Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator));
            foreach (string d in dirs)
            {
                try
                {
                    if (d.Length == 0) continue;
                    // Entries that Path.Combine or File.Exists rejects are skipped by the catch
                    // below.
                    if (File.Exists(Path.Combine(d, "java.exe")) || File.Exists(Path.Combine(d, "java"))) return true;
                }
                catch { }
            }
            return false;
        }
    }
}
