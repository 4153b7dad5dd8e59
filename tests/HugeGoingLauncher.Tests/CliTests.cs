/*
 * Drives the built launcher executable through Stubs.RunCli with command-line flags, and checks
 * its exit codes, the text of cli.log and the files it leaves under a fresh temporary root; two
 * tests call GameCore in-process instead. Every test first calls Stubs.NewRoot, which points
 * Paths.Root at a new directory and sets HGL_NET_BASE to the address of the shared WebStub. Launch
 * tests need a vanilla install to exist first, made either by Stubs.InstallVanilla or by the same
 * command's --download step.
 */
using System.IO;
using HugeLauncher;
using Xunit;

namespace HugeGoingLauncher.Tests
{
    // CLI 的各项工作：以进程方式运行构建出的 exe
    public class CliTests
    {
        [Fact]
        public void DownloadInstallsVersionLibrariesAssetsAndRuntime()
        {
            // NewRoot must run before RunCli, because it creates the directory that the executable
            // is copied into.
            string root = Stubs.NewRoot(), log;
            Assert.Equal(0, Stubs.RunCli(root, "--cli --download --version 1.20.1", out log));
            string mc = Path.Combine(root, ".minecraft");
            Assert.True(File.Exists(Path.Combine(mc, "versions", "1.20.1", "1.20.1.json")));
            Assert.True(File.Exists(Path.Combine(mc, "versions", "1.20.1", "1.20.1.jar")));
            Assert.True(File.Exists(Path.Combine(mc, "libraries", "com", "mojang", "brigadier", "1.1.8", "brigadier-1.1.8.jar")));
            // 只给 macOS 的库按规则跳过
            Assert.False(Directory.Exists(Path.Combine(mc, "libraries", "org", "lwjgl", "lwjgl", "3.3.1", "lwjgl-3.3.1-natives-macos.jar")));
            // Exactly three asset objects are expected, and they sit in subfolders, so the count
            // searches all subdirectories.
            Assert.Equal(3, Directory.GetFiles(Path.Combine(mc, "assets", "objects"), "*", SearchOption.AllDirectories).Length);
            Assert.True(File.Exists(Path.Combine(mc, "runtime", "bin", "javaw.exe")));
            Assert.Contains(">> 步骤3: 下载 Java 运行时", log);
            Assert.Contains("最终版本 id: 1.20.1", log);
        }

        [Fact]
        public void DownloadOfUnknownVersionExits3AndMissingVersionExits2()
        {
            string root = Stubs.NewRoot(), log;
            // Exit code 3 means the id is not in the version list, and 2 means the --version flag
            // is missing; both runs share one root.
            Assert.Equal(3, Stubs.RunCli(root, "--cli --download --version 9.9.9", out log));
            Assert.Contains("版本不存在", log);
            Assert.Equal(2, Stubs.RunCli(root, "--cli --download", out log));
            Assert.Contains("缺少 --version", log);
        }

        [Fact]
        public void ListVersionsLogsInstalledVersions()
        {
            string root = Stubs.NewRoot(), log;
            // InstallVanilla writes under the same root that RunCli copies the executable into, so
            // the CLI process sees this install.
            Stubs.InstallVanilla("1.20.1");
            Assert.Equal(0, Stubs.RunCli(root, "--cli --list-versions", out log));
            Assert.Contains("已安装: 1.20.1", log);
        }

        [Fact]
        public void LaunchStartsJavaWithLaunchArgsAndRemembersUser()
        {
            string root = Stubs.NewRoot(), log;
            Stubs.InstallVanilla("1.20.1");
            Assert.Equal(0, Stubs.RunCli(root, "--cli --launch --version 1.20.1 --user Alex", out log));
            Assert.Contains("启动 1.20.1 (玩家: Alex", log);
            // launch.args is read from .minecraft after the CLI exits and holds the arguments
            // handed to Java.
            string args = File.ReadAllText(Path.Combine(root, ".minecraft", "launch.args"));
            Assert.Contains("net.minecraft.client.main.Main", args);
            Assert.DoesNotContain("--demo", args);            // 带 features 的规则不生效
            Assert.DoesNotContain("-XstartOnFirstThread", args); // 仅 macOS 的参数
            string latest = Path.Combine(root, ".minecraft", "instances", "1.20.1", "logs", "latest.log");
            // The game process outlives the CLI, so this polls up to 100 times at 100 ms, about 10
            // seconds, for latest.log to appear.
            for (int i = 0; i < 100 && !File.Exists(latest); i++) System.Threading.Thread.Sleep(100);
            Assert.Contains("Setting user: Alex", File.ReadAllText(latest));
            // The player name must be persisted in HGL/config.json as a quoted JSON string.
            Assert.Contains("\"Alex\"", File.ReadAllText(Path.Combine(root, "HGL", "config.json")));
        }

        [Fact]
        public void OldVersionDownloadsClassifierNativesAndLaunchesWithClasspath()
        {
            string root = Stubs.NewRoot(), log;
            // Download and launch happen in one command, so this passes without any earlier
            // InstallVanilla call.
            Assert.Equal(0, Stubs.RunCli(root, "--cli --download --launch --version 1.12.2 --user Alex", out log));
            string mc = Path.Combine(root, ".minecraft");
            Assert.True(File.Exists(Path.Combine(mc, "libraries", "org", "lwjgl", "lwjgl", "lwjgl-platform", "2.9.4", "lwjgl-platform-2.9.4-natives-windows.jar")));
            string args = File.ReadAllText(Path.Combine(mc, "launch.args"));   // 旧版无 arguments.jvm
            // The expected natives path goes through Paths.Fwd so it matches the text form written
            // into launch.args.
            Assert.Contains("-Djava.library.path=" + Paths.Fwd(Path.Combine(mc, "natives")), args);
            // Carriage returns are stripped, so the check for -cp followed by a line break holds
            // for both CRLF and LF line endings.
            Assert.Contains("-cp\n", args.Replace("\r", ""));
            Assert.Contains("1.12.2/1.12.2.jar", args);
        }

        [Fact]
        public void CopyWhoseIdEndsInHashLaunches()
        {
            Stubs.NewRoot();
            var ve = GameCore.GetVersionList().Find(v => v.Id == "1.20.1");
            GameCore.DownloadVanilla(ve, e => { });
            // The copy's id is the base id with '#' appended.
            string copy = GameCore.DownloadVanilla(ve, e => { });   // 安装页：已安装时装成副本
            Assert.Equal("1.20.1#", copy);
            // WaitForExit returns false after 30 seconds, which fails the assertion instead of
            // hanging the test.
            var p = GameCore.Launch(copy, "Alex", Config.Load(), s => { });
            Assert.True(p.WaitForExit(30000));
            string log = File.ReadAllText(Path.Combine(Paths.InstanceDir(copy), "logs", "latest.log"));
            Assert.Contains("Setting user: Alex", log);
            // The game log reports the copy's id, not the base version it was copied from.
            Assert.Contains("Minecraft version: 1.20.1#", log);
        }

        [Fact]
        public void StartupMigratesOldLoaderIds()
        {
            Stubs.NewRoot();
            foreach (var id in new[] { "fabric-loader-0.15.0-1.20.1", "1.20.1-forge-47.2.0", "neoforge-20.4.237" })
            {
                Directory.CreateDirectory(Paths.VersionDir(id));
                // The neoforge id carries no game version, so migration must take 1.20.4 from
                // inheritsFrom.
                string inherits = id.StartsWith("neoforge") ? "1.20.4" : "1.20.1";
                File.WriteAllText(Path.Combine(Paths.VersionDir(id), id + ".json"), "{\"id\":\"" + id + "\",\"inheritsFrom\":\"" + inherits + "\"}");
            }
            // An instance folder named after the old id, plus an instance whose hgl-instance.txt
            // points at that id, check that both are updated.
            Directory.CreateDirectory(Paths.InstanceDir("fabric-loader-0.15.0-1.20.1"));
            Directory.CreateDirectory(Paths.InstanceDir("pack"));
            File.WriteAllText(Path.Combine(Paths.InstanceDir("pack"), "hgl-instance.txt"), "fabric-loader-0.15.0-1.20.1");

            // The returned map goes from old id to new id and holds only the ids that were
            // actually moved.
            var moved = GameCore.MigrateLoaderVersionIds();

            // The old Fabric form fabric-loader-<loader>-<game> becomes <game>-fabric-<loader>, so
            // fabric-loader-0.15.0-1.20.1 becomes 1.20.1-fabric-0.15.0.
            Assert.Equal("1.20.1-fabric-0.15.0", moved["fabric-loader-0.15.0-1.20.1"]);
            // neoforge-20.4.237, whose parent is 1.20.4, becomes 1.20.4-neoforge-20.4.237.
            Assert.Equal("1.20.4-neoforge-20.4.237", moved["neoforge-20.4.237"]);
            Assert.False(moved.ContainsKey("1.20.1-forge-47.2.0"));   // 已是新式 ID
            Assert.True(File.Exists(Path.Combine(Paths.VersionDir("1.20.1-fabric-0.15.0"), "1.20.1-fabric-0.15.0.json")));
            Assert.True(Directory.Exists(Paths.InstanceDir("1.20.1-fabric-0.15.0")));
            Assert.Equal("1.20.1-fabric-0.15.0", File.ReadAllText(Path.Combine(Paths.InstanceDir("pack"), "hgl-instance.txt")));
        }
    }
}
