/*
 * Exercises the AI assistant pieces against stubbed network endpoints: the chat client, the send
 * gate in AiSteve, crash-text classification, and two automatic repairs. AiSteve keeps static
 * state (Cfg and its events), so each test sets Cfg itself and detaches any handlers it adds. The
 * helpers build messages and tool lists as string-keyed dictionaries, which is the shape Chat
 * takes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using HugeLauncher;
using HugeLauncher.Ai;
using Xunit;

namespace HugeGoingLauncher.Tests
{
    // AI 史蒂夫：对话客户端、开启 / Key 检查、崩溃分类与自动修复
    public class AiTests
    {
        /// <summary>
        /// Builds a one-message history whose only entry has the user role.
        /// </summary>
        static List<Dictionary<string, object>> User(string text)
        {
            return new List<Dictionary<string, object>> { new Dictionary<string, object> { { "role", "user" }, { "content", text } } };
        }

        /// <summary>
        /// Builds a single function tool with a placeholder description and an empty object
        /// parameter schema.
        /// </summary>
        static List<Dictionary<string, object>> Tool(string name)
        {
            var fn = new Dictionary<string, object> { { "name", name }, { "description", "d" }, { "parameters", new Dictionary<string, object> { { "type", "object" } } } };
            return new List<Dictionary<string, object>> { new Dictionary<string, object> { { "type", "function" }, { "function", fn } } };
        }

        [Fact]
        public void ChatGivesTextToolCallsAndExplains401()
        {
            // The assertions expect this stub endpoint to echo plain text as "你说：" plus the user
            // text, with no tool calls.
            string ep = Stubs.NetBase + "/api.deepseek.com/v1";
            var text = AiClient.Chat(ep, "sk-test", User("你好"), Tool("launch_game"));
            Assert.Equal("你说：你好", text.Content);
            Assert.Empty(text.ToolCalls);

            // A message made of a tool name followed by JSON gets a tool call back, and its
            // arguments stay the raw JSON string.
            var call = AiClient.Chat(ep, "sk-test", User("launch_game {\"versionId\":\"1.20.1\"}"), Tool("launch_game"));
            Assert.Equal("launch_game", call.ToolCalls[0].Name);
            Assert.Equal("{\"versionId\":\"1.20.1\"}", call.ToolCalls[0].Arguments);

            // An empty key gets a 401, which Chat must raise as an exception explaining that the
            // key is invalid or expired.
            var ex = Assert.ThrowsAny<Exception>(() => AiClient.Chat(ep, "", User("你好"), Tool("launch_game")));
            Assert.Contains("API Key 无效或已过期（401）", ex.Message);
        }

        [Fact]
        public void SendRefusesWhenAiOffOrKeyMissing()
        {
            Stubs.NewRoot();
            var errors = new List<string>();
            int finished = 0;
            Action<string> onError = e => errors.Add(e);
            Action onDone = () => finished++;
            // These are static events, so the finally block removes the handlers and later tests
            // do not receive them.
            AiSteve.ErrorOccurred += onError;
            AiSteve.TurnFinished += onDone;
            try
            {
                AiSteve.Cfg = new Config { AiEnabled = false };
                AiSteve.Send("你好");
                // A key of only a space counts as missing.
                AiSteve.Cfg = new Config { AiEnabled = true, AiApiKey = " " };
                AiSteve.Send("你好");
            }
            finally { AiSteve.ErrorOccurred -= onError; AiSteve.TurnFinished -= onDone; }
            // Each refused send still raises TurnFinished, giving 2, and errors arrive in call
            // order.
            Assert.Equal(2, finished);
            Assert.Contains("开启AI史蒂夫", errors[0]);
            Assert.Contains("API Key", errors[1]);
        }

        [Fact]
        public void ClassifyFollowsPriorityOrder()
        {
            // Each input mixes signals of two kinds. The earlier kind in the order OutOfMemory,
            // JavaVersion, MissingDependency, ModConflict wins, so heap space plus mixin failure
            // gives OutOfMemory.
            Assert.Equal(AiRepair.CrashKind.OutOfMemory, AiRepair.Classify("java.lang.OutOfMemoryError: Java heap space; mixin apply failed"));
            Assert.Equal(AiRepair.CrashKind.JavaVersion, AiRepair.Classify("Unsupported class file version 65; missing dependency"));
            Assert.Equal(AiRepair.CrashKind.MissingDependency, AiRepair.Classify("Mod 'x' requires fabric-api; incompatible with y"));
            Assert.Equal(AiRepair.CrashKind.ModConflict, AiRepair.Classify("Mixin apply failed for mod y"));
            Assert.Equal(AiRepair.CrashKind.Unknown, AiRepair.Classify("all good"));
            Assert.Equal(AiRepair.CrashKind.Unknown, AiRepair.Classify(null));
        }

        [Fact]
        public void FixMemoryRaisesBy1024AndSaves()
        {
            Stubs.NewRoot();
            AiSteve.Cfg = Config.Load();
            AiSteve.Cfg.MemoryMb = 2048;
            // 2048 plus 1024 gives 3072, which appears in the returned message and survives a
            // fresh Config.Load.
            Assert.Contains("3072", AiRepair.FixMemory());
            Assert.Equal(3072, Config.Load().MemoryMb);
        }

        [Fact]
        public void FixModConflictReplacesJarFoundBySha1()
        {
            Stubs.NewRoot();
            const string id = "1.20.1-fabric-0.15.0";
            Directory.CreateDirectory(Paths.VersionDir(id));
            File.WriteAllText(Path.Combine(Paths.VersionDir(id), id + ".json"), "{\"id\":\"" + id + "\",\"inheritsFrom\":\"1.20.1\"}");
            string inst = Paths.InstanceDir(id), mods = Path.Combine(inst, "mods");
            // 旧版 ChatLib 1.0.0 的 jar（本地文件名与 Modrinth 上的不同）
            var old = Modrinth.GetVersionList("chatlib").Find(v => v.VersionNumber == "1.0.0");
            // The jar is saved under a local name, so the repair has to find it by SHA-1 rather
            // than by file name.
            Assert.True(Net.DownloadFile(new DownloadTask(old.File.Url, Path.Combine(mods, "chatlib-local.jar"), old.File.Sha1, old.File.Size), null) > 0);
            Directory.CreateDirectory(Path.Combine(inst, "crash-reports"));
            // The report names the mod id and its requester and contains "incompatible with",
            // which the fix reads to choose the mod.
            File.WriteAllText(Path.Combine(inst, "crash-reports", "crash-2026-12-10.txt"), "Mod ID: 'chatlib', Requested by: 'betterchat'\nincompatible with");
            // This must run before FixModConflict, which works on the version and instance
            // recorded here.
            AiRepair.SetLastCrash(id, id, inst, null);

            string r = AiRepair.FixModConflict();

            // The old jar must be gone, and the newer release must be saved under its own file
            // name.
            Assert.Contains("chatlib → ChatLib 1.1.0", r);
            Assert.False(File.Exists(Path.Combine(mods, "chatlib-local.jar")));
            Assert.True(File.Exists(Path.Combine(mods, "chatlib-1.1.0.jar")));
        }
    }
}
