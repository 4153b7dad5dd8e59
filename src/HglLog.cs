/*
 * Keeps a rotating set of launcher log files in the logs folder and appends timestamped lines to
 * the current one. Init rotates the files once per process under the shared lock. Write,
 * CurrentFile and a direct Init call can each trigger that first rotation. WriteEnvironment writes
 * a start banner and crash-report environment details through Write.
 */
using System;
using System.IO;
using System.Text;

namespace HugeLauncher
{
    internal static class HglLog
    {
        static object sync = new object();
        static bool inited;
        static string curFile;

        public static string LogDir
        {
            get { return Path.Combine(Paths.LauncherDir, "logs"); }
        }
        public static string CurrentFile
        {
            get { Init(); return curFile; }
        }

        public static void Init()
        {
            lock (sync)
            {
                if (inited) return;
                // The flag is set before any file work, so a rotation that throws is never
                // attempted again.
                inited = true;
                try
                {
                    Directory.CreateDirectory(LogDir);
                    string hgl4 = Path.Combine(LogDir, "hgl.4.log");
                    if (File.Exists(hgl4)) File.Delete(hgl4);
                    // Descending order frees each target first (hgl.3 to hgl.4, then 2 to 3, then
                    // 1 to 2), because File.Move fails when the destination already exists.
                    for (int i = 3; i >= 1; i--)
                    {
                        string o = Path.Combine(LogDir, "hgl." + i + ".log");
                        if (File.Exists(o))
                            File.Move(o, Path.Combine(LogDir, "hgl." + (i + 1) + ".log"));
                    }
                    string cur = Path.Combine(LogDir, "hgl.log");
                    if (File.Exists(cur))
                        File.Move(cur, Path.Combine(LogDir, "hgl.1.log"));
                    curFile = cur;
                }
                catch { curFile = Path.Combine(LogDir, "hgl.log"); }   // 轮转失败也接着写当前日志
            }
        }

        public static void Write(string msg)
        {
            // Init takes the same lock again inside this one, which works because Monitor locks
            // are reentrant on the owning thread.
            lock (sync)
            {
                try
                {
                    Init();
                    string line = "[" + DateTime.Now.ToString("HH:mm:ss.fff") + "] " + msg + "\r\n";
                    File.AppendAllText(curFile, line, new UTF8Encoding(false));
                }
                catch { }
            }
        }

        public static void WriteEnvironment()
        {
            Write("====== Huge Going Launcher 启动 ======");
            Write(CrashReport.EnvironmentInfo());
        }
    }
}
