/*
 * Exercises how Loaders lists and installs Fabric, Forge (both modern and legacy) and NeoForge
 * against WebStub data, each test on a fresh root with the needed vanilla version installed first.
 * AssertInstalled is the check every successful install must pass: the profile JSON inherits from
 * the base version, a key library jar exists, GameCore.BaseGameVersion maps the id back to that
 * version, and GameCore.Resolve returns libraries. Install ids take the form
 * <game>-<loader>-<loaderVersion>, and installing the same loader version twice yields that id
 * with '#' appended.
 */
using System.IO;
using HugeLauncher;
using Xunit;

namespace HugeGoingLauncher.Tests
{
    // Forge / NeoForge / Fabric 的版本列表与安装
    public class LoaderTests
    {
        /// <summary>
        /// library is written with '/' separators and converted to the platform separator; it also
        /// serves as the assertion message, so a failure names the missing jar.
        /// </summary>
        static void AssertInstalled(string id, string inherits, string library)
        {
            string json = File.ReadAllText(Path.Combine(Paths.VersionDir(id), id + ".json"));
            Assert.Equal(inherits, Json.Str(Json.Parse(json), "inheritsFrom"));
            Assert.True(File.Exists(Path.Combine(Paths.LibrariesDir, library.Replace('/', Path.DirectorySeparatorChar))), library);
            Assert.Equal(inherits, GameCore.BaseGameVersion(id));
            // Resolve must return a non-empty library list for the new id.
            Assert.NotEmpty(GameCore.Resolve(id).Libraries);
        }

        [Fact]
        public void FabricInstallsProfileAndLibraries()
        {
            Stubs.NewRoot();
            Stubs.InstallVanilla("1.20.1");
            var list = Loaders.GetFabricLoaderList("1.20.1");
            Assert.Equal("0.15.0", list[0].Version);
            // Loader 0.15.0 is expected to carry an empty label.
            Assert.Equal("", list[0].Label);
            string id = Loaders.InstallFabric("1.20.1", "0.15.0", e => { });
            Assert.Equal("1.20.1-fabric-0.15.0", id);
            AssertInstalled(id, "1.20.1", "net/fabricmc/fabric-loader/0.15.0/fabric-loader-0.15.0.jar");
        }

        [Fact]
        public void ForgeInstallsFromInstallerAndRunsClientProcessor()
        {
            Stubs.NewRoot();
            Stubs.InstallVanilla("1.20.1");
            var list = Loaders.GetForgeVersions("1.20.1");
            // Forge versions for 1.20.1 are listed newest first.
            Assert.Equal(new[] { "47.2.0", "47.1.0" }, list.ConvertAll(v => v.Version).ToArray());
            var steps = new System.Collections.Generic.List<string>();
            // Only StepDone events are recorded, as index:success, to show which install steps
            // finished and whether each succeeded.
            string id = Loaders.InstallForge("1.20.1", "47.2.0", e => { if (e.EventKind == StepEvent.Kind.StepDone) steps.Add(e.StepIndex + ":" + e.Success); });
            Assert.Equal("1.20.1-forge-47.2.0", id);
            AssertInstalled(id, "1.20.1", "net/minecraftforge/forge/1.20.1-47.2.0/forge-1.20.1-47.2.0-universal.jar");
            // The installertools jar must be downloaded for the client processor step.
            Assert.True(File.Exists(Path.Combine(Paths.LibrariesDir, "net", "minecraftforge", "installertools", "1.3.0", "installertools-1.3.0.jar")));
            // Steps 4, 5 and 6 must each succeed in that order, and no other step may report
            // StepDone.
            Assert.Equal(new[] { "4:True", "5:True", "6:True" }, steps.ToArray());
            // 同一版本再装一次得到新 ID
            Assert.Equal("1.20.1-forge-47.2.0#", Loaders.InstallForge("1.20.1", "47.2.0", e => { }));
        }

        [Fact]
        public void LegacyForgeInstallsVersionInfoAndUniversalJar()
        {
            Stubs.NewRoot();
            Stubs.InstallVanilla("1.12.2");
            // For legacy Forge the installed jar has no -universal suffix, unlike the modern
            // install above.
            string id = Loaders.InstallForge("1.12.2", "14.23.5.2859", e => { });
            Assert.Equal("1.12.2-forge-14.23.5.2859", id);
            AssertInstalled(id, "1.12.2", "net/minecraftforge/forge/1.12.2-14.23.5.2859/forge-1.12.2-14.23.5.2859.jar");
            // The resolved legacy game arguments must include FMLTweaker.
            Assert.Contains("FMLTweaker", GameCore.Resolve(id).LegacyGameArgs);
        }

        [Fact]
        public void NeoForgeListsVersionsOfItsMinecraftAndInstalls()
        {
            Stubs.NewRoot();
            Stubs.InstallVanilla("1.20.4");
            var list = Loaders.GetNeoForgeVersions("1.20.4");
            // Only versions for 1.20.4 are listed, newest first.
            Assert.Equal(new[] { "20.4.237", "20.4.200" }, list.ConvertAll(v => v.Version).ToArray());
            string id = Loaders.InstallNeoForge("1.20.4", "20.4.237", e => { });
            Assert.Equal("1.20.4-neoforge-20.4.237", id);
            AssertInstalled(id, "1.20.4", "net/neoforged/neoforge/20.4.237/neoforge-20.4.237-universal.jar");
        }

        [Fact]
        public void UnsupportedMinecraftVersionGivesEmptyLists()
        {
            Stubs.NewRoot();
            // Unsupported game and loader combinations give empty lists instead of throwing.
            Assert.Empty(Loaders.GetFabricLoaderList("1.12.2"));
            Assert.Empty(Loaders.GetForgeVersions("1.20.4"));
            Assert.Empty(Loaders.GetNeoForgeVersions("1.12.2"));
        }

        [Fact]
        public void MissingInstallerFailsNamingWhatFailed()
        {
            Stubs.NewRoot();
            Stubs.InstallVanilla("1.20.1");
            // Version 1.0.0 has no installer on the server, and the exception message must name
            // both the loader and the version that failed.
            var ex = Assert.ThrowsAny<System.Exception>(() => Loaders.InstallForge("1.20.1", "1.0.0", e => { }));
            Assert.Contains("Forge 1.0.0 安装器下载失败", ex.Message);
        }
    }
}
