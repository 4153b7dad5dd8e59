/*
 * Checks per-version memory and priority settings through VersionSettings, and the scan,
 * enable/disable and delete operations of LocalMods on an instance's mods folder, each test on a
 * fresh root.
 */
using System.IO;
using HugeLauncher;
using Xunit;

namespace HugeGoingLauncher.Tests
{
    // 版本独立设置与版本的 Mod
    public class VersionTests
    {
        [Fact]
        public void VersionSettingsRoundTripAndAbsentForOtherVersion()
        {
            Stubs.NewRoot();
            VersionSettings.Save("1.20.1", 4096, "高于正常");
            int mem; string pri;
            Assert.True(VersionSettings.TryLoad("1.20.1", out mem, out pri));
            Assert.Equal(4096, mem);
            Assert.Equal("高于正常", pri);
            // TryLoad returns false for a version that has no saved settings.
            Assert.False(VersionSettings.TryLoad("1.12.2", out mem, out pri));
        }

        [Fact]
        public void ModsAreScannedEnabledDisabledAndDeleted()
        {
            Stubs.NewRoot();
            string mods = Path.Combine(Paths.InstanceDir("1.20.1-fabric-0.15.0"), "mods");
            Directory.CreateDirectory(mods);
            File.WriteAllText(Path.Combine(mods, "a.jar"), "a");
            File.WriteAllText(Path.Combine(mods, "b.jar.disabled"), "b");
            File.WriteAllText(Path.Combine(mods, "readme.txt"), "x");

            // Scan counts .jar and .jar.disabled files but skips readme.txt; the enabled a.jar is
            // listed before the disabled b.jar.
            var list = LocalMods.Scan("1.20.1-fabric-0.15.0");
            Assert.Equal(2, list.Count);
            Assert.True(list[0].Enabled);
            Assert.False(list[1].Enabled);

            // Toggling renames the file, adding or stripping the .disabled suffix.
            LocalMods.SetEnabled(list[0], false);
            LocalMods.SetEnabled(list[1], true);
            Assert.True(File.Exists(Path.Combine(mods, "a.jar.disabled")));
            Assert.True(File.Exists(Path.Combine(mods, "b.jar")));

            // Deleting the first entry of a fresh scan leaves one mod.
            LocalMods.Delete(LocalMods.Scan("1.20.1-fabric-0.15.0")[0]);
            Assert.Single(LocalMods.Scan("1.20.1-fabric-0.15.0"));
        }
    }
}
