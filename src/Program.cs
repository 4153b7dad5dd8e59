/*
 * Runs once per launch and chooses between a console mode and the window UI. It first prepares
 * directories and the crash log and hooks the handlers for background exceptions, then remaps a
 * saved version id through the loader-id migration. After that it parses the arguments. With --cli
 * it lists, installs or launches versions, writes progress to the CLI log file and returns an exit
 * code. Without --cli it ignores the other options and starts the UI.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using HugeLauncher.Ui;

namespace HugeLauncher
{
    internal static class Program
    {
        /// <summary>
        /// Adds a local HH:mm:ss timestamp and appends the line to the CLI log as UTF-8 without a
        /// BOM. Any write failure is swallowed, so logging can never abort a CLI run.
        /// </summary>
        private static void CliLog(string msg)
        {
            string line = "[" + DateTime.Now.ToString("HH:mm:ss") + "] " + msg;
            try { File.AppendAllText(Paths.CliLogFile, line + "\r\n", new UTF8Encoding(false)); } catch { }
        }

        /// <summary>
        /// Turns installer step events into CLI log lines. Progress is written only when Total is
        /// positive, and the speed uses one decimal, so 3.456 becomes "3.5 MB/s". Event kinds not
        /// listed here are dropped.
        /// </summary>
        private static void CliStep(StepEvent e)
        {
            switch (e.EventKind)
            {
                case StepEvent.Kind.StepStart: CliLog(">> 步骤" + e.StepIndex + ": " + e.StepName); break;
                case StepEvent.Kind.StepProgress:
                    if (e.Total > 0) CliLog("   " + e.Current + "/" + e.Total + "  " + e.MbPerSec.ToString("F1") + " MB/s");
                    break;
                case StepEvent.Kind.StepDone: CliLog("   " + (e.Success ? "完成" : "失败: " + e.Message)); break;
                case StepEvent.Kind.Log: CliLog(e.Message); break;
            }
        }

        [STAThread]
        private static int Main(string[] args)
        {
            Paths.EnsureDirs();
            HglLog.Init();   // 崩溃日志
            // 全局未处理异常也记录到崩溃日志（后台/定时任务异常，避免进程静默退出）
            AppDomain.CurrentDomain.UnhandledException += delegate(object s, UnhandledExceptionEventArgs ea)
            {
                try { HglLog.Write("未处理异常(后台): " + CrashReport.FormatException(ea.ExceptionObject as Exception)); } catch { }
            };
            TaskScheduler.UnobservedTaskException += delegate(object s, UnobservedTaskExceptionEventArgs ea)
            {
                try { HglLog.Write("未观察任务异常: " + CrashReport.FormatException(ea.Exception)); } catch { }
                // Marking the exception observed keeps the runtime from applying its
                // unobserved-task escalation policy after the exception is logged.
                ea.SetObserved();
            };

            // 启动时升级旧版加载器版本 ID 并迁移选中版本
            try
            {
                // The migration returns a map from old ids to new ids. The config is loaded only
                // when that map is non-empty, and it is saved only if the selected VersionId was
                // one of the old ids. Any failure is ignored so startup goes on.
                Dictionary<string, string> migrated = GameCore.MigrateLoaderVersionIds();
                if (migrated.Count > 0)
                {
                    Config c = Config.Load();
                    string nid;
                    if (c.VersionId != null && migrated.TryGetValue(c.VersionId, out nid)) { c.VersionId = nid; c.Save(); }
                }
            }
            catch { }

            // Options may come in any order, and a later occurrence overwrites an earlier one. An
            // option that takes a value consumes the next argument only if one exists, so a
            // trailing "--version" leaves version null. Unknown arguments are skipped.
            bool cli = false, download = false, launch = false, listVers = false;
            string version = null, user = "Player", fabric = null, forge = null, neoforge = null;
            for (int i = 0; i < args.Length; i++)
            {
                switch (args[i])
                {
                    case "--cli": cli = true; break;
                    case "--download": download = true; break;
                    case "--launch": launch = true; break;
                    case "--list-versions": listVers = true; break;
                    case "--version": if (i + 1 < args.Length) version = args[++i]; break;
                    case "--user": if (i + 1 < args.Length) user = args[++i]; break;
                    case "--fabric": if (i + 1 < args.Length) fabric = args[++i]; break;
                    case "--forge": if (i + 1 < args.Length) forge = args[++i]; break;
                    case "--neoforge": if (i + 1 < args.Length) neoforge = args[++i]; break;
                }
            }
            // Exit codes are 0 for success, 1 for any exception, 2 for a missing --version and 3
            // for a version absent from the version list.
            if (cli)
            {
                try
                {
                    // Truncates the CLI log so each run starts with an empty file.
                    File.WriteAllText(Paths.CliLogFile, "", new UTF8Encoding(false));
                    // Listing returns before the --version check, so it needs no version.
                    if (listVers)
                    {
                        foreach (string v in GameCore.GetInstalledVersions()) CliLog("已安装: " + v);
                        return 0;
                    }
                    if (string.IsNullOrEmpty(version)) { CliLog("缺少 --version"); return 2; }
                    // finalId starts as the requested id, so --launch without --download launches
                    // that id unchanged.
                    string finalId = version;
                    if (download)
                    {
                        CliLog("查找版本 " + version + " ...");
                        GameCore.VersionEntry entry = null;
                        foreach (GameCore.VersionEntry e in GameCore.GetVersionList()) if (e.Id == version) { entry = e; break; }
                        if (entry == null) { CliLog("版本不存在"); return 3; }
                        // Vanilla is installed before any loader. At most one loader is installed,
                        // with Fabric checked first, then Forge, then NeoForge, and the loader
                        // installer's returned id replaces finalId.
                        GameCore.EnsureVanilla(entry, CliStep);
                        if (fabric != null) finalId = Loaders.InstallFabric(version, fabric, CliStep);
                        else if (forge != null) finalId = Loaders.InstallForge(version, forge, CliStep);
                        else if (neoforge != null) finalId = Loaders.InstallNeoForge(version, neoforge, CliStep);
                        CliLog("最终版本 id: " + finalId);
                    }
                    if (launch)
                    {
                        Config c = Config.Load();
                        // CliLog is passed as the launch log callback.
                        GameCore.Launch(finalId, user, c, CliLog, null);
                    }
                    CliLog("CLI 完成");
                    return 0;
                }
                catch (Exception ex)
                {
                    CliLog("CLI 错误: " + ex);
                    return 1;
                }
            }
            UiEntry.Run();
            return 0;
        }
    }
}
