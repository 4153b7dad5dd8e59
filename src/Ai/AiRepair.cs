using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace HugeLauncher.Ai
{
    /// <summary>
    /// AI 故障修复：把崩溃分析的结果接到 Steve 上。
    ///
    /// 有两条路
    ///   1) 已知崩溃类型走剧本（含 DoSwing、Navigate、Run 回调，能真做事的那种）。
    ///   2) 其余情况把分析摘要作为一条 system 消息交给 AI 助手，让它决定要不要调工具修。
    /// </summary>
    internal static class AiRepair
    {
        /// <summary>最近一次游戏崩溃的上下文 —— 工具调用要靠它知道在修哪个实例。</summary>
        public static string LastVersionId;
        /// <summary>
        /// These static fields are shared by every repair path and read on the worker thread
        /// started by StartInteractiveFix.
        /// </summary>
        public static string LastInstanceName;
        public static string LastInstanceDir;
        public static CrashReport.CrashResult LastResult;

        /// <summary>
        /// Sets all four fields together so that the version, name, directory and analysis always
        /// describe the same crash.
        /// </summary>
        public static void SetLastCrash(string versionId, string instanceName, string instDir, CrashReport.CrashResult result)
        {
            LastVersionId = versionId; LastInstanceName = instanceName;
            LastInstanceDir = instDir; LastResult = result;
        }

        // ---------- 崩溃分类 ----------

        public enum CrashKind { Unknown, ModConflict, OutOfMemory, JavaVersion, MissingDependency }

        /// <summary>
        /// Each pattern is case-insensitive and matches anywhere in the combined crash report and
        /// log text.
        /// </summary>
        static readonly Regex RxConflict = new Regex("requires .* between|incompatible with|mixin apply failed", RegexOptions.IgnoreCase);
        static readonly Regex RxOom = new Regex("outofmemoryerror: java heap space", RegexOptions.IgnoreCase);
        static readonly Regex RxJava = new Regex("unsupported class file version|a jni error", RegexOptions.IgnoreCase);
        /// <summary>
        /// "requires .*fabric-api" can also satisfy RxConflict's "requires .* between"; because
        /// Classify tests RxMissing first, such text counts as MissingDependency.
        /// </summary>
        static readonly Regex RxMissing = new Regex("requires .*fabric-api|missing dependency|could not find required mod|missing or unsupported mandatory", RegexOptions.IgnoreCase);

        /// <summary>大小写不敏感的正则匹配，按优先级给出崩溃类型。</summary>
        public static CrashKind Classify(string corpus)
        {
            // Order is priority: text containing both "OutOfMemoryError: Java heap space" and
            // "missing dependency" classifies as OutOfMemory.
            if (string.IsNullOrEmpty(corpus)) return CrashKind.Unknown;
            if (RxOom.IsMatch(corpus)) return CrashKind.OutOfMemory;
            if (RxJava.IsMatch(corpus)) return CrashKind.JavaVersion;
            if (RxMissing.IsMatch(corpus)) return CrashKind.MissingDependency;
            if (RxConflict.IsMatch(corpus)) return CrashKind.ModConflict;
            return CrashKind.Unknown;
        }

        /// <summary>
        /// Concatenates the tail of the newest crash-*.txt with the tail of logs/latest.log, each
        /// read through CrashReport.ReadTail with a 262144 limit. Returns null when LastInstanceDir
        /// is empty or nothing was read. An IO exception stops reading but keeps whatever was
        /// already appended.
        /// </summary>
        static string LoadCorpus()
        {
            if (string.IsNullOrEmpty(LastInstanceDir)) return null;
            var sb = new StringBuilder();
            try
            {
                string crashDir = Path.Combine(LastInstanceDir, "crash-reports");
                if (Directory.Exists(crashDir))
                {
                    // Picks the report with the latest write time; on a tie the first file
                    // enumerated wins.
                    string newest = null; DateTime best = DateTime.MinValue;
                    foreach (string f in Directory.GetFiles(crashDir, "crash-*.txt"))
                    {
                        DateTime wt = File.GetLastWriteTime(f);
                        if (wt > best) { best = wt; newest = f; }
                    }
                    string tail = CrashReport.ReadTail(newest, 262144);
                    if (tail != null) sb.Append(tail);
                }
                string log = CrashReport.ReadTail(Path.Combine(LastInstanceDir, "logs", "latest.log"), 262144);
                // The newline keeps the last crash-report line and the first log line from running
                // together for the regexes.
                if (log != null) sb.Append('\n').Append(log);
            }
            catch { }
            return sb.Length == 0 ? null : sb.ToString();
        }

        // ---------- 给启动器调用：启动 AI 修复 ----------

        /// <summary>
        /// 崩溃后玩家点「让 AI Steve 尝试解决」。已知模式走剧本（能真点按钮），其余交给 AI 助手。
        /// </summary>
        public static void StartInteractiveFix()
        {
            // Runs on a background thread so the file reads and Modrinth calls don't block the UI,
            // and IsBackground means the thread won't keep the process alive.
            new Thread(() =>
            {
                try
                {
                    string corpus = LoadCorpus();
                    CrashKind kind = Classify(corpus);
                    List<ScriptStep> steps = null;
                    // Shared by the Run and SayFunc closures: Run stores the repair message, and
                    // SayFunc reads it when invoked, falling back to "处理完了。" if it is still null.
                    string result = null;
                    switch (kind)
                    {
                        case CrashKind.OutOfMemory:
                            steps = new List<ScriptStep>
                            {
                                ScriptStep.Say("看起来是内存不够用了，我来帮你把内存加 1G。"),
                                ScriptStep.DoSwing(),
                                ScriptStep.Run(delegate { result = AiRepair.FixMemory(); return result; }),
                                ScriptStep.SayFunc(delegate { return result ?? "处理完了。"; })
                            };
                            break;
                        // The Java mismatch path only explains; it changes nothing.
                        case CrashKind.JavaVersion:
                            steps = new List<ScriptStep>
                            {
                                ScriptStep.Say("这次是 Java 版本不兼容：游戏或 Mod 需要的 Java 与当前运行时不同。" +
                                               "最省事的办法：到「版本选择」里删掉这个版本重新下载，HGL 会自动配上合适的 Java。")
                            };
                            break;
                        case CrashKind.MissingDependency:
                            steps = new List<ScriptStep>
                            {
                                ScriptStep.Say("看起来是缺了前置 Mod，我去 Modrinth 帮你找来装上。"),
                                ScriptStep.Navigate("instance:mod", LastVersionId),    // 跳到本实例 Mod 管理，让玩家看到现场
                                ScriptStep.DoSwing(),
                                ScriptStep.Run(delegate { result = AiRepair.InstallMissingDependency(corpus); return result; }),
                                ScriptStep.SayFunc(delegate { return result ?? "处理完了。"; })
                            };
                            break;
                        case CrashKind.ModConflict:
                            steps = new List<ScriptStep>
                            {
                                ScriptStep.Say("看起来是模组之间打架了，我去 Modrinth 找兼容版本换上。"),
                                ScriptStep.Navigate("instance:mod", LastVersionId),
                                ScriptStep.DoSwing(),
                                ScriptStep.Run(delegate { result = AiRepair.FixModConflict(); return result; }),
                                ScriptStep.SayFunc(delegate { return result ?? "处理完了。"; })
                            };
                            break;
                        default:
                            // 规则说不清的，交给 AI 助手
                            AiSteve.SendSystem(BuildCrashPrompt());
                            return;
                    }
                    SteveDirector.Play(steps, null);
                }
                catch (Exception ex)
                {
                    // Errors are only logged; the player gets no message from this path.
                    HglLog.Write("AI 修复流程异常: " + ex.Message);
                }
            })
            { IsBackground = true }.Start();
        }

        /// <summary>
        /// Builds a hidden system prompt holding up to three local analysis reasons. It lists the
        /// tool names the model may call and tells it to only explain hardware, authentication or
        /// remote-server problems.
        /// </summary>
        static string BuildCrashPrompt()
        {
            var sb = new StringBuilder();
            sb.Append("【后台消息，不用原样复述】游戏刚刚崩溃了。以下是 HGL 的崩溃分析摘要：\n");
            // With five reasons recorded, only Reasons[0] to Reasons[2] are included.
            if (LastResult != null && LastResult.Reasons.Count > 0)
                for (int i = 0; i < Math.Min(3, LastResult.Reasons.Count); i++)
                    sb.Append(LastResult.Reasons[i]).Append('\n');
            else
                sb.Append("（本地规则没有识别出原因）\n");
            sb.Append("请用中文向玩家简要解释最可能的原因，并在合适时调用工具修复")
              .Append("（fix_memory / fix_mod_conflict / repair_game_files / install_resource）。")
              .Append("如果只是玩家硬件、正版验证或对方服务器的问题，就只解释，不要动任何东西。");
            return sb.ToString();
        }

        // ---------- 工具：内存不足 ----------

        [StructLayout(LayoutKind.Sequential)]
        class MemStatus
        {
            /// <summary>
            /// Sequential layout mirrors the Win32 MEMORYSTATUSEX structure, and Length must hold
            /// the struct size before the call.
            /// </summary>
            public uint Length;
            public uint MemoryLoad;
            public ulong TotalPhys;
            public ulong AvailPhys;
            public ulong TotalPageFile;
            public ulong AvailPageFile;
            public ulong TotalVirtual;
            public ulong AvailVirtual;
            public ulong AvailExtendedVirtual;
        }

        /// <summary>
        /// The kernel32 call fills the MemStatus instance and returns false on failure.
        /// </summary>
        [DllImport("kernel32.dll")]
        static extern bool GlobalMemoryStatusEx(MemStatus ms);

        /// <summary>
        /// Converts total physical bytes to MB by dividing by 1048576, so 17179869184 bytes gives
        /// 16384. Returns 0 when the call fails or throws.
        /// </summary>
        static ulong TotalPhysMb()
        {
            try
            {
                var ms = new MemStatus();
                ms.Length = (uint)Marshal.SizeOf(typeof(MemStatus));
                if (GlobalMemoryStatusEx(ms)) return ms.TotalPhys / 1048576UL;
            }
            catch { }
            return 0UL;
        }

        /// <summary>
        /// 把游戏内存 +1024 MB，上限为物理内存的 80%。直接改配置，不需要 HTTP。
        /// </summary>
        public static string FixMemory()
        {
            var cfg = AiSteve.Cfg;
            if (cfg == null) return "配置未就绪";
            int cur = cfg.MemoryMb;
            ulong totalMb = TotalPhysMb();
            // The cap is 80% of physical memory, so 16384 MB gives 13107. When physical memory is
            // unknown (0), the cap is 32768.
            int cap = totalMb > 0 ? (int)(totalMb * 8 / 10) : 32768;
            // With a cap of 13107, 4096 becomes 5120 and 12800 becomes 13107, but 13107 stays
            // 13107 and is refused below.
            int newMb = Math.Min(cur + 1024, cap);
            // This also covers a current value already above the cap, because then newMb is
            // smaller than cur.
            if (newMb <= cur) return "内存已经分到 " + cur + " MB 了（接近本机上限 " + cap + " MB），不能再加了。建议移除一些吃内存的 Mod，或降低画质。";
            cfg.MemoryMb = newMb;
            // Saved at once; the new amount applies from the next game launch.
            cfg.Save();
            return "已把游戏内存从 " + cur + " MB 调到 " + newMb + " MB，重新启动游戏试试吧。";
        }

        // ---------- 工具：前置缺失 ----------

        /// <summary>从崩溃摘要里抽出「缺了/出问题的前置模组 id」。</summary>
        static List<string> ExtractRequiredModIds(string corpus)
        {
            // Collects ids from two patterns in order of first appearance, without duplicates; a
            // null corpus gives an empty list.
            var ids = new List<string>();
            if (corpus == null) return ids;

            // "Mod ID: 'xxx', Requested by: 'yyy'"
            foreach (Match m in Regex.Matches(corpus, "Mod ID: '([^']+)', Requested by: '([^']+)'"))
                AddId(ids, m.Groups[1].Value);
            // 通用 "requires mod-id" 行
            foreach (Match m in Regex.Matches(corpus, "requires (?:any version of |version \\S+ of )?(?:mod )?'?([a-z0-9_\\-]+)'?", RegexOptions.IgnoreCase))
                AddId(ids, m.Groups[1].Value);
            return ids;
        }

        /// <summary>
        /// Lowercases the id and drops empty ids, the game id and the loader ids so that only real
        /// mod ids get searched.
        /// </summary>
        static void AddId(List<string> ids, string id)
        {
            id = (id ?? "").ToLowerInvariant();
            if (id.Length == 0 || id == "minecraft" || id == "forge" || id == "fabric" || id == "fabricloader") return;
            if (!ids.Contains(id)) ids.Add(id);
        }

        /// <summary>
        /// Returns the SHA-1 of the file as 40 lowercase hex characters with no dashes.
        /// </summary>
        static string Sha1Of(string path)
        {
            using (var sha1 = SHA1.Create())
            using (var fs = File.OpenRead(path)) return BitConverter.ToString(sha1.ComputeHash(fs)).Replace("-", "").ToLowerInvariant();
        }

        /// <summary>按本地 jar 的 sha1 反查 Modrinth 项目 id（精确匹配，比关键词搜索靠谱）。</summary>
        static string LookupProjectByFile(string jarPath)
        {
            try
            {
                // The body is built by concatenation; the hash is hex-only, so it needs no JSON
                // escaping.
                string body = "{\"hash\":\"" + Sha1Of(jarPath) + "\",\"algorithm\":\"sha1\"}";
                var req = (HttpWebRequest)WebRequest.Create(Net.Map("https://api.modrinth.com/v2/version_file"));
                req.Method = "POST"; req.ContentType = "application/json";
                req.UserAgent = "HugeGoingLauncher/3.0"; req.Timeout = 30000;
                byte[] data = Encoding.UTF8.GetBytes(body);
                using (var w = req.GetRequestStream()) w.Write(data, 0, data.Length);
                using (var resp = req.GetResponse())
                using (var r = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
                {
                    var root = Json.Parse(r.ReadToEnd());
                    // Any failure, including a non-success HTTP status or a reply without
                    // project_id, ends as null so the caller falls back to name search.
                    return Json.Str(root, "project_id");
                }
            }
            catch { return null; }
        }

        /// <summary>按关键词搜 Modrinth（退而求其次：精确反查不到时用）。</summary>
        static string LookupProjectByName(string modId, string gameVersion)
        {
            try
            {
                var hits = Modrinth.Search("mod", modId, gameVersion);
                // Only the top search hit is used.
                if (hits.Count > 0) return hits[0].ProjectId;
            }
            catch { }
            return null;
        }

        /// <summary>
        /// 解析崩溃报告里的缺失前置，按 modId 搜 Modrinth，再装进实例。
        /// 返回拼好的中文结果。
        /// </summary>
        static string InstallMissingDependency(string corpus)
        {
            if (string.IsNullOrEmpty(LastVersionId))
                return "没有崩溃现场可查，先把游戏再跑一次试试？";
            var ids = ExtractRequiredModIds(corpus);
            if (ids.Count == 0)
                return "日志里没指出具体缺哪个前置，建议把错误报告导出发给懂行的人看看。";

            // When no instance name was recorded, the version id is used as the instance name.
            string instName = LastInstanceName ?? LastVersionId;
            string gameVer = GameCore.BaseGameVersion(LastVersionId);
            string loader = Modrinth.DetectLoader(LastVersionId);
            var ok = new List<string>(); var fail = new List<string>();
            foreach (string id in ids)
            {
                // Counts successes and failures together, so at most two ids are tried in total.
                if (ok.Count + fail.Count >= 2) break;   // 保守：最多加两个，不要瞎加一堆
                try
                {
                    // Only keyword search is used here; a missing mod has no local jar to hash.
                    string projectId = LookupProjectByName(id, gameVer);
                    if (null == projectId) { fail.Add(id + "（Modrinth 上没找到）"); continue; }
                    // 用同一条安装路径装前置
                    string installedTitle = Modrinth.InstallResource("mod", projectId, gameVer, loader, instName,
                        s => HglLog.Write("[H史] " + s));
                    ok.Add(id + " → " + installedTitle);
                }
                catch (Exception ex) { fail.Add(id + "（" + ex.Message + "）"); }
            }
            // ids is non-empty, so at least one id lands in ok or fail, and the fallback message
            // below always lists at least one failure.
            if (ok.Count > 0)
                return "已经帮你装好前置：" + string.Join("、", ok.ToArray()) +
                    (fail.Count > 0 ? "；没搞定的：" + string.Join("、", fail.ToArray()) : "") + "。重新启动游戏试试。";
            return "前置没能自动装上：" + string.Join("、", fail.ToArray()) + "。可以让我用 search_resources 再找找。";
        }

        // ---------- 工具：模组冲突 ----------

        public static string FixModConflict()
        {
            // Re-reads the crash text itself instead of reusing the corpus from
            // StartInteractiveFix.
            if (string.IsNullOrEmpty(LastInstanceDir) || string.IsNullOrEmpty(LastVersionId))
                return "最近没有记录到游戏崩溃，没有可修复的现场。";

            string corpus = LoadCorpus();
            var bad = ExtractRequiredModIds(corpus);   // 这两类日志也会提到肇事方
            if (bad.Count == 0) return "没能从崩溃报告里抽出打架的模组。建议导出错误报告，发给 Mod 作者求助。";

            string dir = Path.Combine(LastInstanceDir, "mods");
            if (!Directory.Exists(dir)) return "这个实例还没有 mods 文件夹。";
            string gameVer = GameCore.BaseGameVersion(LastVersionId);
            string loader = Modrinth.DetectLoader(LastVersionId);
            var done = new List<string>(); var skipped = new List<string>();

            foreach (string bid in bad)
            {
                // Successes and skips together cap this at two replacements.
                if (done.Count + skipped.Count >= 2) break;   // 最多换两个，别动太多
                try
                {
                    // 1) 先按文件名找本地 jar
                    string jarPath = null;
                    // Matches the first jar whose lowercase file name contains the id, so "sodium"
                    // matches "sodium-fabric-0.5.jar".
                    foreach (string f in Directory.GetFiles(dir, "*.jar"))
                        if (Path.GetFileName(f).ToLowerInvariant().Contains(bid)) { jarPath = f; break; }
                    // An exact hash lookup is tried first when a local jar was found, and keyword
                    // search is the fallback.
                    string pid = jarPath != null ? LookupProjectByFile(jarPath) : null;
                    if (null == pid) pid = LookupProjectByName(bid, gameVer);
                    if (null == pid) { skipped.Add(bid + "（Modrinth 上没找到对应项目）"); continue; }

                    // 2) 按当前游戏版本 + 加载器挑一个可用版本
                    Modrinth.MrVersion pick = null;
                    foreach (var v in Modrinth.GetVersionList(pid))
                    {
                        // A version passes when its game-version list is empty or contains
                        // gameVer; the first passing version in list order is taken.
                        if (!string.IsNullOrEmpty(gameVer) && v.GameVersions.Count > 0 && !v.GameVersions.Contains(gameVer)) continue;
                        // For "vanilla" the loader filter is skipped, and an empty loader list
                        // also passes.
                        if (loader != "vanilla" && v.Loaders.Count > 0 && !v.Loaders.Contains(loader)) continue;
                        if (v.File == null) continue;
                        pick = v; break;
                    }
                    if (pick == null) { skipped.Add(bid + "（没有适配 " + gameVer + " 的版本）"); continue; }

                    // 3) 下载新 jar，下载成功后再删旧的
                    string fileName = Path.GetFileName(pick.File.Filename ?? "");
                    if (string.IsNullOrEmpty(fileName) || fileName == "." || fileName == "..")
                    { skipped.Add(bid + "（文件名无效）"); continue; }
                    string dest = Path.Combine(dir, fileName);
                    // A negative return from DownloadFile counts as a failed download.
                    long got = Net.DownloadFile(new DownloadTask(pick.File.Url, dest, pick.File.Sha1, pick.File.Size), null);
                    if (got < 0) { skipped.Add(bid + "（下载失败）"); continue; }
                    // The old jar is removed only after a successful download and only when its
                    // path differs from dest; a failed delete is ignored.
                    if (jarPath != null && !string.Equals(jarPath, dest, StringComparison.OrdinalIgnoreCase))
                    {
                        try { File.Delete(jarPath); } catch { }
                    }
                    // Shows the version's Name, or its VersionNumber when Name is null.
                    done.Add(bid + " → " + (pick.Name ?? pick.VersionNumber));
                }
                catch (Exception ex) { skipped.Add(bid + "（" + ex.Message + "）"); }
            }

            // Lists the replaced mods and, when present, the skipped ones; when nothing was
            // replaced, only the skip reasons are reported.
            if (done.Count > 0)
                return "已经把冲突模组换成兼容版本：" + string.Join("、", done.ToArray()) +
                    (skipped.Count > 0 ? "；没搞定的：" + string.Join("、", skipped.ToArray()) : "") + "。重新启动游戏试试。";
            return "自动替换没成功：" + string.Join("、", skipped.ToArray()) + "。建议到 版本设置 → Mod 管理 里手动更新或移除它们。";
        }
    }
}
