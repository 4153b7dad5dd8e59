/*
 * Derives every launcher and game directory from one root: the application base directory without
 * its trailing separator. Each property recomputes its path from Root on every access, so setting
 * Root redirects all of them at once.
 */
using System;
using System.IO;

namespace HugeLauncher
{
    // 便携式启动器：一切都放在 exe 所在目录下。
    internal static class Paths
    {
        static string root = AppDomain.CurrentDomain.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);

        // exe 所在目录（测试可改到临时目录）
        public static string Root { get { return root; } set { root = value; } }
        public static string LauncherDir { get { return Path.Combine(Root, "HGL"); } }
        public static string McDir { get { return Path.Combine(Root, ".minecraft"); } }
        public static string VersionsDir { get { return Path.Combine(McDir, "versions"); } }
        public static string InstancesDir { get { return Path.Combine(McDir, "instances"); } }
        public static string AssetsDir { get { return Path.Combine(McDir, "assets"); } }
        public static string LibrariesDir { get { return Path.Combine(McDir, "libraries"); } }
        public static string RuntimeDir { get { return Path.Combine(McDir, "runtime"); } }
        /// <summary>
        /// Both executables sit in the bin folder of the runtime under .minecraft; the loader
        /// processors use java.exe.
        /// </summary>
        public static string JavawExe { get { return Path.Combine(RuntimeDir, "bin", "javaw.exe"); } }
        public static string JavaExe { get { return Path.Combine(RuntimeDir, "bin", "java.exe"); } }
        public static string CliLogFile { get { return Path.Combine(LauncherDir, "cli.log"); } }

        public static string VersionDir(string versionId) { return Path.Combine(VersionsDir, versionId); }
        public static string InstanceDir(string instanceName) { return Path.Combine(InstancesDir, instanceName); }

        // JVM 参数里统一用正斜杠
        public static string Fwd(string path) { return path == null ? null : path.Replace('\\', '/'); }

        public static void EnsureDirs()
        {
            // Creates these six directories, and .minecraft along with them as their parent;
            // directories that already exist are left alone.
            foreach (var d in new[] { LauncherDir, VersionsDir, InstancesDir, AssetsDir, LibrariesDir, RuntimeDir })
                Directory.CreateDirectory(d);
        }
    }
}
