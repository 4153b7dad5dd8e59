/*
 * Tests the Modrinth calls behind the resource detail page. These are: search with type, text,
 * game version and an optional loader filter; installing a mod together with its required
 * dependencies; installing one chosen version of a resource pack; and installing a modpack into a
 * named instance with its files, overrides and a recorded launch id. Modpack installs need the
 * pack's game version, and the loader it names, to be installed beforehand, and refuse otherwise.
 * The last test serves a cut-off chunked HTTP response from a local TcpListener, to check that
 * IconCache keeps no half-written icon.
 */
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using HugeLauncher;
using HugeLauncher.Ui;
using Xunit;

namespace HugeGoingLauncher.Tests
{
    // 资源详情页依赖的 Modrinth：搜索、资源安装、整合包
    public class ModrinthTests
    {
        [Fact]
        public void SearchFiltersByTypeQueryAndGameVersion()
        {
            Stubs.NewRoot();
            // Results come back in the order the assertion lists, and a game version with no
            // matching hits gives an empty list.
            var hits = Modrinth.Search("mod", "chat", "1.20.1");
            Assert.Equal(new[] { "betterchat", "chatlib" }, hits.ConvertAll(h => h.Slug).ToArray());
            Assert.Empty(Modrinth.Search("mod", "chat", "1.12.2"));
            Assert.Equal(new[] { "betterchat" }, Modrinth.Search("mod", "chat", "1.20.1", "forge").ConvertAll(h => h.Slug).ToArray());   // AI 搜索的加载器筛选
            Assert.Equal("faithful", Modrinth.Search("resourcepack", "", "1.12.2")[0].Slug);
        }

        [Fact]
        public void InstallResourceAlsoInstallsRequiredMod()
        {
            Stubs.NewRoot();
            // The required dependency lands in the same instance mods folder, under its own
            // versioned file name.
            Modrinth.InstallResource("mod", "betterchat", "1.20.1", "fabric", "inst", s => { });
            string mods = Path.Combine(Paths.InstanceDir("inst"), "mods");
            Assert.True(File.Exists(Path.Combine(mods, "betterchat-2.0.0.jar")));
            Assert.True(File.Exists(Path.Combine(mods, "chatlib-1.1.0.jar")));
            Modrinth.InstallResource("mod", "twincore", "1.20.1", "fabric", "inst", s => { });   // 互为前置：深度上限止住递归
            Assert.True(File.Exists(Path.Combine(mods, "twinaddon-1.0.0.jar")));
        }

        [Fact]
        public void InstallResourceFileInstallsTheChosenVersion()
        {
            Stubs.NewRoot();
            var v = Modrinth.GetVersionList("faithful")[0];
            // The file name shows the chosen version is installed as given, even though 1.12.2 is
            // passed as the game version.
            Modrinth.InstallResourceFile("resourcepack", v, "1.12.2", "vanilla", "inst", s => { });
            Assert.True(File.Exists(Path.Combine(Paths.InstanceDir("inst"), "resourcepacks", "faithful-1.20-r1.zip")));
        }

        [Fact]
        public void ModpackInstallsFilesOverridesAndLaunchId()
        {
            Stubs.NewRoot();
            Stubs.InstallVanilla("1.20.1");
            Loaders.InstallFabric("1.20.1", "0.15.0", e => { });
            // The returned name is the pack's display name, and it doubles as the instance folder
            // name.
            string name = Modrinth.InstallModpack("adventure", null, e => { });
            Assert.Equal("Adventure Pack", name);
            string dir = Paths.InstanceDir(name);
            Assert.True(File.Exists(Path.Combine(dir, "mods", "chatlib-1.1.0.jar")));
            // Override files are copied into the instance with their exact contents.
            Assert.Equal("difficulty=hard", File.ReadAllText(Path.Combine(dir, "config", "adventure.txt")));
            // The launch id combines the pack's game version with the installed Fabric loader.
            Assert.Equal("1.20.1-fabric-0.15.0", Modrinth.GetInstanceLaunchId(name));

            Loaders.InstallForge("1.20.1", "47.2.0", e => { });   // 依赖 forge 的整合包记住 Forge 版本
            Assert.Equal("1.20.1-forge-47.2.0", Modrinth.GetInstanceLaunchId(Modrinth.InstallModpack("forge-adventure", null, e => { })));
        }

        [Fact]
        public void ModpackIsRefusedWhenItsGameVersionIsMissing()
        {
            Stubs.NewRoot();
            // Without 1.20.1 installed, the call throws HglException naming the missing version.
            var ex = Assert.Throws<HglException>(() => Modrinth.InstallModpack("adventure", null, e => { }));
            Assert.Contains("1.20.1", ex.Message);
        }

        [Fact]
        public void IconCutOffMidDownloadIsNotKept()
        {
            Stubs.NewRoot();
            // Port 0 lets the OS pick a free port, and the URL is built from the port actually
            // bound.
            var server = new TcpListener(IPAddress.Loopback, 0);
            server.Start();
            string url = "http://127.0.0.1:" + ((IPEndPoint)server.LocalEndpoint).Port + "/icon.png";
            var serve = new Thread(() =>
            {
                using (var c = server.AcceptTcpClient())
                {
                    var st = c.GetStream();
                    // The request is read once and ignored, so any path gets the same reply.
                    st.Read(new byte[4096], 0, 4096);
                    byte[] reply = Encoding.ASCII.GetBytes("HTTP/1.1 200 OK\r\nTransfer-Encoding: chunked\r\n\r\n3e8\r\n0123456789");
                    st.Write(reply, 0, reply.Length);   // 1000 字节的块只发了 10 字节就断开
                }
                // Stopping the listener after one client means the second Get below cannot reach
                // the server.
                server.Stop();
            });
            serve.Start();
            // The first fetch receives the cut-off body and must return null.
            Assert.Null(IconCache.Get(url, null));
            serve.Join();
            // After the server thread ends and a one-second pause, a second Get must still return
            // null, so nothing kept from the broken download counts as a cached icon.
            Thread.Sleep(1000);
            Assert.Null(IconCache.Get(url, null));   // 断在半路的文件不算图标
        }
    }
}
