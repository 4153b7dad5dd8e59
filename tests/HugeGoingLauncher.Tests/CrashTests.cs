/*
 * Covers the parts of launching and crash handling that the main window depends on: launching a
 * modpack instance by its recorded launch id, turning crash reports and logs into readable reasons
 * with CrashReport.Analyze, and packing diagnostics into a zip with ExportReport. The Inst helper
 * builds an instance folder in a fresh root with an optional crash report and an optional
 * latest.log, so each Analyze case controls exactly which files exist.
 */
using System.IO;
using System.IO.Compression;
using System.Threading;
using HugeLauncher;
using Xunit;

namespace HugeGoingLauncher.Tests
{
    // 主窗口启动与崩溃处理所依赖的部分（窗口本身是 WPF，不在这里）
    public class CrashTests
    {
        /// <summary>
        /// Passing null for crash or latest leaves that file out. Each call starts a new root, so
        /// instances made by earlier calls are no longer under Paths.Root.
        /// </summary>
        static string Inst(string name, string crash, string latest)
        {
            Stubs.NewRoot();
            string dir = Paths.InstanceDir(name);
            Directory.CreateDirectory(Path.Combine(dir, "logs"));
            if (crash != null)
            {
                Directory.CreateDirectory(Path.Combine(dir, "crash-reports"));
                // The report's file name ends in client.txt, which the DirectFile assertion below
                // relies on.
                File.WriteAllText(Path.Combine(dir, "crash-reports", "crash-2026-12-10_20.00.00-client.txt"), crash);
            }
            if (latest != null) File.WriteAllText(Path.Combine(dir, "logs", "latest.log"), latest);
            return dir;
        }

        [Fact]
        public void ModpackInstanceLaunchesItsLaunchId()
        {
            Stubs.NewRoot();
            Stubs.InstallVanilla("1.20.1");
            // The modpack refuses to install unless its game version and the Fabric loader are
            // already present.
            Loaders.InstallFabric("1.20.1", "0.15.0", e => { });
            string name = Modrinth.InstallModpack("adventure", null, e => { });
            // 主窗口的做法：hgl-instance.txt 里的版本 + 实例名
            var p = GameCore.Launch(Modrinth.GetInstanceLaunchId(name), "Steve", Config.Load(), s => { }, name);
            Assert.True(p.WaitForExit(30000));
            // Exit code 0 shows the game ran through to the end rather than failing.
            Assert.Equal(0, p.ExitCode);
            string log = File.ReadAllText(Path.Combine(Paths.InstanceDir(name), "logs", "latest.log"));
            Assert.Contains("Minecraft version: 1.20.1-fabric-0.15.0", log);
            Assert.Contains("KnotClient", log);
        }

        [Fact]
        public void AnalyzeFindsMissingDependencyOutOfMemoryOrNothing()
        {
            // A crash report naming both the missing mod and the mod that requested it produces a
            // missing-dependency reason that names both.
            var r = CrashReport.Analyze(Inst("a", "Mod ID: 'fabric-api', Requested by: 'betterchat'", "[main/ERROR]: Incompatible mods found!"));
            Assert.Contains(r.Reasons, x => x.StartsWith("缺少前置 Mod"));
            Assert.Contains(r.Reasons, x => x.Contains("'betterchat' 需要 'fabric-api'"));
            Assert.EndsWith("client.txt", r.DirectFile);

            // A heap-exhaustion line in latest.log alone, with no crash report, becomes the first
            // reason.
            r = CrashReport.Analyze(Inst("b", null, "java.lang.OutOfMemoryError: Java heap space"));
            Assert.StartsWith("内存不足", r.Reasons[0]);

            // With neither file present, DirectFile is null and the fallback reason comes first.
            r = CrashReport.Analyze(Inst("c", null, null));
            Assert.Null(r.DirectFile);
            Assert.StartsWith("未能识别出具体原因", r.Reasons[0]);
        }

        [Fact]
        public void ExportReportWithAndWithoutInstanceFolder()
        {
            string dir = Inst("pack", "crash here", "game log");
            Directory.CreateDirectory(Paths.VersionDir("1.20.1"));
            // A minimal version JSON gives ExportReport something to store as the version-info
            // entry.
            File.WriteAllText(Path.Combine(Paths.VersionDir("1.20.1"), "1.20.1.json"), "{}");
            string zip = Path.Combine(Paths.Root, "r.zip");
            CrashReport.ExportReport(dir, "1.20.1", zip);
            using (var z = ZipFile.OpenRead(zip))
                foreach (var e in new[] { "游戏日志.txt", "崩溃报告.txt", "版本信息.json", "环境信息.txt" }) Assert.NotNull(z.GetEntry(e));

            // launch.args under McDir is the source of the launch-arguments entry.
            File.WriteAllText(Path.Combine(Paths.McDir, "launch.args"), "-Xmx2048M");
            // With a null instance and version, the zip still gets the launch arguments and
            // environment info but no game log.
            CrashReport.ExportReport(null, null, zip);
            using (var z = ZipFile.OpenRead(zip))
            {
                Assert.NotNull(z.GetEntry("启动参数.txt"));
                Assert.NotNull(z.GetEntry("环境信息.txt"));
                Assert.Null(z.GetEntry("游戏日志.txt"));
            }
        }
    }
}
