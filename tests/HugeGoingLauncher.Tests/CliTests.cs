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
            string root = Stubs.NewRoot(), log;
            Assert.Equal(0, Stubs.RunCli(root, "--cli --download --version 1.20.1", out log));
            string mc = Path.Combine(root, ".minecraft");
            Assert.True(File.Exists(Path.Combine(mc, "versions", "1.20.1", "1.20.1.json")));
            Assert.True(File.Exists(Path.Combine(mc, "versions", "1.20.1", "1.20.1.jar")));
            Assert.True(File.Exists(Path.Combine(mc, "libraries", "com", "mojang", "brigadier", "1.1.8", "brigadier-1.1.8.jar")));
            // 只给 macOS 的库按规则跳过
            Assert.False(Directory.Exists(Path.Combine(mc, "libraries", "org", "lwjgl", "lwjgl", "3.3.1", "lwjgl-3.3.1-natives-macos.jar")));
            Assert.Equal(3, Directory.GetFiles(Path.Combine(mc, "assets", "objects"), "*", SearchOption.AllDirectories).Length);
            Assert.True(File.Exists(Path.Combine(mc, "runtime", "bin", "javaw.exe")));
            Assert.Contains(">> 步骤3: 下载 Java 运行时", log);
            Assert.Contains("最终版本 id: 1.20.1", log);
        }

        [Fact]
        public void DownloadOfUnknownVersionExits3AndMissingVersionExits2()
        {
            string root = Stubs.NewRoot(), log;
            Assert.Equal(3, Stubs.RunCli(root, "--cli --download --version 9.9.9", out log));
            Assert.Contains("版本不存在", log);
            Assert.Equal(2, Stubs.RunCli(root, "--cli --download", out log));
            Assert.Contains("缺少 --version", log);
        }
    }
}
