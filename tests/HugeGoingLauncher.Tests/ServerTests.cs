/*
 * Tests the server lobby: ServerManager running a one-click server process, ServerPing querying
 * that server's status, and ServerCore fetching a Paper jar and writing server.properties and
 * eula.txt. NewInstance gives each test a fresh root with vanilla 1.20.1 and a saved
 * ServerInstance on a free port. The instance is read back through ServerCore.Load, so tests work
 * with what was persisted. WaitFor polls because server output, ping replies and exits all arrive
 * on other threads.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Threading;
using HugeLauncher;
using HugeLauncher.Ui;
using Xunit;

namespace HugeGoingLauncher.Tests
{
    // 服务器大厅的状态 Ping 与一键开服
    public class ServerTests
    {
        static bool WaitFor(Func<bool> cond, int ms)
        {
            // Checks every 100 ms until ms has elapsed, then checks once more, so a condition met
            // during the last sleep still counts.
            for (int t = 0; t < ms; t += 100) { if (cond()) return true; Thread.Sleep(100); }
            return cond();
        }

        static ServerInstance NewInstance(string name, string core)
        {
            Stubs.NewRoot();
            Stubs.InstallVanilla("1.20.1");   // 也装好了运行时 java.exe
            var inst = new ServerInstance { Name = name, GameVersion = "1.20.1", CoreType = core, Port = Stubs.FreePort(), MaxPlayers = 7, DisplayName = "测试服", Motd = "Hello" };
            ServerCore.Save(inst);
            return ServerCore.Load(name);
        }

        [Fact]
        public void OneClickServerRunsAnswersPingAndCommandsAndStops()
        {
            var inst = NewInstance("srv", "vanilla");
            ServerManager.CreateAndStart(inst);
            // Passing the log text as the failure message shows the server output if startup times
            // out.
            Assert.True(WaitFor(() => ServerManager.GetLogText("srv").Contains("Done ("), 30000), ServerManager.GetLogText("srv"));
            Assert.Contains("Done (", ServerManager.GetLogTail("srv", 0));   // 0 行取默认 50 行，缓冲区不足 50 行时全给

            ServerPingResult r = null;
            // PingAsync reports through a callback, so r is set on another thread and polled
            // below.
            ServerPing.PingAsync("127.0.0.1:" + inst.Port, x => r = x);
            Assert.True(WaitFor(() => r != null, 10000));
            Assert.True(r.Ok, r.Error);
            // The reported motd is DisplayName and Motd joined by a newline.
            Assert.Equal("测试服\nHello", r.Motd);
            Assert.Equal(0, r.Online);
            Assert.Equal(7, r.Max);
            Assert.Equal("1.20.1", r.VersionName);

            Assert.True(ServerManager.SendCommand("srv", "/list"));
            // The reply to /list must reflect the MaxPlayers value of 7 set in NewInstance.
            Assert.True(WaitFor(() => ServerManager.GetLogTail("srv", 5).Contains("max of 7 players"), 10000));

            ServerManager.Stop("srv");
            Assert.True(WaitFor(() => !ServerManager.IsRunning("srv"), 15000));
            int code; bool user;
            // After a stop the user asked for, TakeLastExit must report exit code 0 with the user
            // flag set.
            Assert.True(WaitFor(() => ServerManager.TakeLastExit("srv", out code, out user) && user && code == 0, 5000));

            // java 起不来：启动失败后不留在运行表里，关闭也就无事可做
            File.Delete(Paths.JavaExe);
            // Clearing the log first means the failure text found next can only come from this
            // start.
            ServerManager.ClearLog("srv");
            ServerManager.StartExisting(inst);
            Assert.True(WaitFor(() => ServerManager.GetLogText("srv").Contains("启动失败"), 30000), ServerManager.GetLogText("srv"));
            ServerManager.Stop("srv");
            // Since the failed start left no running entry, Stop writes no shutdown message.
            Assert.DoesNotContain("正在关闭服务器", ServerManager.GetLogText("srv"));
        }

        [Fact]
        public void PingOfClosedPortFails()
        {
            // FreePort returns a port that was just released, so nothing is listening there and
            // Ping fails with a non-empty error.
            var r = ServerPing.Ping("127.0.0.1:" + Stubs.FreePort());
            Assert.False(r.Ok);
            Assert.False(string.IsNullOrEmpty(r.Error));
        }

        [Fact]
        public void PaperTakesTheNewestBuild()
        {
            var inst = NewInstance("paper", "paper");
            ServerCore.EnsureServerJar(inst, e => { });
            using (var z = ZipFile.OpenRead(inst.JarPath))
            using (var rd = new StreamReader(z.GetEntry("paper-build.txt").Open()))
                Assert.Equal("196", rd.ReadToEnd());
        }

        [Fact]
        public void ScaffoldKeepsOtherKeysAndRewritesPortPlayersAndEscapedMotd()
        {
            var inst = NewInstance("props", "vanilla");
            Directory.CreateDirectory(inst.Dir);
            File.WriteAllText(Path.Combine(inst.Dir, "server.properties"), "server-port=1\ndifficulty=hard\nmax-players=2\nmotd=old\n");
            inst.Port = 25570; inst.MaxPlayers = 30; inst.DisplayName = "我的服"; inst.Motd = "a=b";
            ServerCore.ScaffoldInstance(inst);
            var lines = File.ReadAllLines(Path.Combine(inst.Dir, "server.properties"));
            Assert.Equal(new[] { "server-port=25570", "difficulty=hard", "max-players=30", "motd=\\u6211\\u7684\\u670d\\na\\=b" }, lines);
            // eula.txt is overwritten with exactly one accepted line.
            Assert.Equal("eula=true\n", File.ReadAllText(Path.Combine(inst.Dir, "eula.txt")));
        }
    }
}
