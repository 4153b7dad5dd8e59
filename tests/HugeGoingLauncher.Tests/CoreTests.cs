/*
 * Checks the shared helpers that other code builds on: the Json accessors, Config loading and its
 * recent-user list, single downloads through Net with mirror fallback and SHA-1 checking, and the
 * concurrent DownloadPool. Tests that touch disk start from Stubs.NewRoot, so their files land in
 * a fresh temporary root while HGL_NET_BASE holds the WebStub address.
 */
using System.Collections.Generic;
using System.IO;
using HugeLauncher;
using Xunit;

namespace HugeGoingLauncher.Tests
{
    // 核心类型里各任务依赖的规则
    public class CoreTests
    {
        [Fact]
        public void JsonGivesNullForOtherKindsAndToleratesMissingKeys()
        {
            // 12345678901 is beyond int range, so Json.Long must keep it as a 64-bit value.
            var m = Json.Parse("{\"a\":[1,2],\"o\":{\"x\":\"y\"},\"n\":12345678901,\"b\":true}");
            Assert.Equal(2, Json.Arr(m["a"]).Count);
            // Asking for the wrong kind returns null instead of throwing: an array is not an
            // object, and an object is not an array.
            Assert.Null(Json.Obj(m["a"]));
            Assert.Null(Json.Arr(m["o"]));
            Assert.Equal("y", Json.Str(Json.Obj(m["o"]), "x"));
            Assert.Equal(12345678901L, Json.Long(m, "n"));
            // Missing input gives a default: null from Str on a null map, 0 from Long for an
            // absent key, and the caller's fallback from Bool.
            Assert.Null(Json.Str(null, "x"));
            Assert.Equal(0, Json.Long(m, "missing"));
            Assert.True(Json.Bool(m, "b", false));
            Assert.True(Json.Bool(m, "missing", true));
        }

        [Fact]
        public void ConfigDefaultsWhenBrokenAndKeepsRecentUsersNewestFirst()
        {
            Stubs.NewRoot();
            // Malformed config text must not throw; Load falls back to the defaults checked below.
            File.WriteAllText(Path.Combine(Paths.LauncherDir, "config.json"), "{broken");
            var c = Config.Load();
            Assert.Equal("Player", c.Username);
            Assert.Equal(2048, c.MemoryMb);
            Assert.Equal("正常", c.Priority);
            Assert.Equal("绿", c.Theme);
            // Pushing a name that is already present moves it to the front without duplicating it,
            // so Alex, Steve, Alex leaves [Alex, Steve].
            c.PushUserHistory("Alex");
            c.PushUserHistory("Steve");
            c.PushUserHistory("Alex");
            c.Save();
            Assert.Equal(new List<string> { "Alex", "Steve" }, Config.Load().UserHistory);
        }

        [Fact]
        public void DownloadFallsBackToMirrorAndRejectsWrongSha1()
        {
            string root = Stubs.NewRoot();
            string good = "https://piston-meta.mojang.com/mc/game/version_manifest_v2.json";
            string dest = Path.Combine(root, "m.json");
            // The expected hash is null here, so only the primary-then-Mirror order is being
            // tested.
            var t = new DownloadTask("https://bmclapi2.bangbang93.com/mc/game/version_manifest_v2.json", dest, null, 0) { Mirror = good };
            // DownloadFile returns a positive value on success.
            Assert.True(Net.DownloadFile(t, null) > 0);
            Assert.True(File.Exists(dest));

            string bad = Path.Combine(root, "bad.json");
            // When an expected SHA-1 is given and the file does not match it, DownloadFile returns
            // -1 and leaves no file at the destination.
            Assert.Equal(-1, Net.DownloadFile(new DownloadTask(good, bad, "0000000000000000000000000000000000000000", 0), null));
            Assert.False(File.Exists(bad));
        }

        [Fact]
        public void PoolSkipsValidFilesAndReportsEachFailure()
        {
            string root = Stubs.NewRoot();
            string url = "https://piston-meta.mojang.com/mc/game/version_manifest_v2.json";
            string kept = Path.Combine(root, "kept.json");
            File.WriteAllText(kept, "local");
            var tasks = new List<DownloadTask>
            {
                new DownloadTask(url, kept, Net.Sha1Of(kept), 0),       // 已存在且 sha1 相符：不再下载
                new DownloadTask(url, Path.Combine(root, "a", "new.json"), null, 0),
                new DownloadTask("https://piston-meta.mojang.com/none1", Path.Combine(root, "x1"), null, 0),
                new DownloadTask("https://piston-meta.mojang.com/none2", Path.Combine(root, "x2"), null, 0)
            };
            long lastDone = 0, lastTotal = 0;
            // The progress callback receives done, total and a message; the last values seen are
            // kept so the total can be checked.
            var fails = new DownloadPool(tasks, (d, tot, m) => { lastDone = d; lastTotal = tot; }).Run(4);
            // The two tasks pointing at paths the server lacks are the only failures.
            Assert.Equal(2, fails.Count);
            // The kept file still holds its local text, so its matching hash stopped the download.
            Assert.Equal("local", File.ReadAllText(kept));
            Assert.True(File.Exists(Path.Combine(root, "a", "new.json")));
            // The total counts all four tasks, including the one that was skipped.
            Assert.Equal(4, lastTotal);
        }
    }
}
