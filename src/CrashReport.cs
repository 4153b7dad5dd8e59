using System;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Text.RegularExpressions;
using System.Collections.Generic;

namespace HugeLauncher {
    internal static class CrashReport {
        public class CrashResult {
            public string Excerpt;      // 脱敏后的日志摘录
            public string DirectFile;   // 触发崩溃的那份日志
            public List<string> Reasons = new List<string>(); // 自动识别出的人话原因（可多条）
        }

        // 启动器/系统一行：方便排查时一眼看出电脑环境
        public static string EnvironmentInfo() {
            var sb = new StringBuilder();
            sb.Append("系统: ").Append(Environment.OSVersion.VersionString)
              .Append(Environment.Is64BitOperatingSystem ? " (64 位)" : " (32 位)").Append("\r\n");
            try {
                var mem = new MemStatus();
                // GlobalMemoryStatusEx requires Length to hold the struct size before the call.
                mem.Length = (uint)System.Runtime.InteropServices.Marshal.SizeOf(mem);
                if (GlobalMemoryStatusEx(mem))
                    sb.Append("内存: 可用 ")
                      .Append(mem.AvailPhys / (1024 * 1024)).Append(" MB / 共 ")
                      .Append(mem.TotalPhys / (1024 * 1024)).Append(" MB\r\n");
            } catch {}
            sb.Append(".NET: ").Append(Environment.Version).Append("\r\n");
            // Paths are masked so the user name does not appear in the report.
            sb.Append("启动器路径: ").Append(Mask(Paths.Root)).Append("\r\n");
            sb.Append("MC 目录: ").Append(Mask(Paths.McDir)).Append("\r\n");
            return sb.ToString().TrimEnd();
        }

        [System.Runtime.InteropServices.DllImport("kernel32.dll", EntryPoint = "GlobalMemoryStatusEx")]
        private static extern bool GlobalMemoryStatusEx(MemStatus ms);
        [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential)]
        private class MemStatus {
            public uint Length;
            public uint MemoryLoad;
            public ulong TotalPhys, AvailPhys, TotalPageFile, AvailPageFile, TotalVirtual, AvailVirtual, AvailExtendedVirtual;
        }

        // 把日志里的真实用户名抹掉，能安全上传给别人排查
        private static readonly Regex RxUserName = new Regex(@"[A-Za-z]:\\Users\\[^\\\/]+", RegexOptions.Compiled);
        public static string Mask(string s) {
            if (s == null) return null;
            // Substring(0, 3) keeps the drive prefix. For example, "D:\Users\name\AppData" becomes
            // "D:\Users\***\AppData". The pattern stops at the next slash, so the rest of the path
            // is kept.
            return RxUserName.Replace(s, m => m.Value.Substring(0, 3) + "Users\\***");
        }

        // 文件尾巴读取
        public static string ReadTail(string path, int maxBytes) {
            try {
                if (!File.Exists(path)) return null;
                // ReadWrite sharing allows reading a log that the game still has open for writing.
                using (FileStream fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)) {
                    // Only the last maxBytes bytes are read. For example, a 300 KB file with a 256
                    // KB limit skips its first 44 KB.
                    long start = Math.Max(0, fs.Length - maxBytes);
                    fs.Seek(start, SeekOrigin.Begin);
                    // leaveOpen is true because the outer using already disposes the stream.
                    using (var sr = new StreamReader(fs, Encoding.UTF8, true, 4096, true)) {
                        return sr.ReadToEnd();
                    }
                }
            } catch { return null; }
        }

        // 取目录里某后缀最近修改且在时间窗口内的文件
        private static string NewestFile(string dir, string pattern, TimeSpan maxAge) {
            try {
                if (!Directory.Exists(dir)) return null;
                string best = null;
                DateTime bestTime = DateTime.MinValue;
                foreach (string f in Directory.GetFiles(dir, pattern)) {
                    var t = File.GetLastWriteTime(f);
                    // Files older than maxAge are skipped. The result is null if nothing qualifies
                    // or the directory is missing.
                    if (DateTime.Now - t > maxAge) continue;
                    if (t > bestTime) { bestTime = t; best = f; }
                }
                return best;
            } catch { return null; }
        }

        // ——————————————————————————————————————————————
        // 提取更具体的上下文（带出具体 Mod / 缺失前置这些真正关键的信息）
        // ——————————————————————————————————————————————
        private static void Enrich(StringBuilder corpus, List<string> reasons) {
            // 缺失前置：Mod ID: 'Y', Requested by: 'X'
            foreach (System.Text.RegularExpressions.Match m in System.Text.RegularExpressions.Regex.Matches(
                corpus.ToString(), @"Mod ID: '([^']+)', Requested by: '([^']+)'")) {
                // The regex captures the missing mod in group 1 and the mod that needs it in group
                // 2, so they are used in that order.
                AddReason(reasons, "缺少前置：'" + m.Groups[2].Value + "' 需要 '" + m.Groups[1].Value + "' 才能运行。\r\n解决：下载页 → Mod 搜索 '" + m.Groups[1].Value + "' 安装到当前版本。");
            }
            // 缺失前置：Mod 'X' requires 'Y'
            foreach (System.Text.RegularExpressions.Match m in System.Text.RegularExpressions.Regex.Matches(
                corpus.ToString(), @"Mod '([^']+)' requires (?:any version of )?(?:mod )?'?([a-z0-9_\-]+)'?")) {
                AddReason(reasons, "缺少前置：'" + m.Groups[1].Value + "' 需要 '" + m.Groups[2].Value + "' 才能运行。\r\n解决：下载页 → Mod 搜索 '" + m.Groups[2].Value + "' 安装到当前版本。");
            }
            // Mod 加载异常：Caught exception from
            foreach (System.Text.RegularExpressions.Match m in System.Text.RegularExpressions.Regex.Matches(
                corpus.ToString(), @"Caught exception from ([a-zA-Z0-9_\-]+)")) {
                AddReason(reasons, "Mod '" + m.Groups[1].Value + "' 在加载时出错。\r\n解决：更新或移除该 Mod。");
            }
            // Sodium 兼容性等勾名：in mixins.xxx.json:foo from mod SODIUM failed injection check → 把 mixin 配置名里的可读词带出来
            foreach (System.Text.RegularExpressions.Match m in System.Text.RegularExpressions.Regex.Matches(
                corpus.ToString(), @"in\s+(mixins\.[A-Za-z0-9_.\-]+\.json):[A-Za-z0-9_]+\s+from mod ([A-Za-z0-9_\-]+) failed injection check")) {
                AddReason(reasons, "肇事 Mod：'" + m.Groups[2].Value + "'（注入配置 " + m.Groups[1].Value +
                    "）。\r\n解决：这通常是它与另一个 Mod（配置名里有提示，如 sodium）的版本搭配不当——把 '" +
                    m.Groups[2].Value + "' 和对方都更新到适配当前游戏版本的构建，或先移除其中一个。");
            }
            // Class file version（需要某 Java 版本）
            var mv = System.Text.RegularExpressions.Regex.Match(corpus.ToString(), @"major version (\d+)");
            if (mv.Success) {
                // If the number does not parse, major stays 0 and falls into the generic "newer
                // Java" text.
                int major; int.TryParse(mv.Groups[1].Value, out major);
                // Class file major version minus 44 gives the Java version: 61 gives Java 17, and
                // 65 gives Java 21.
                string need = major >= 61 ? "Java " + (major - 44) : "更高版本 Java";
                AddReason(reasons, "（补充：class 文件版本 " + mv.Groups[1].Value + " ≈ 需要 " + need + " 编译/运行。）");
            }
        }

        // 从 hs_err 里的 Problematic frame 判定显卡品牌（intel/nvidia/amd 各有特征 DLL 名）
        private static string GpuBrandFromHsErr(string hserr) {
            if (hserr == null) return null;
            // Looks up to 150 characters past "Problematic frame:" for the first bracketed .dll
            // name.
            var m = System.Text.RegularExpressions.Regex.Match(hserr, @"Problematic frame:[\s\S]{0,150}?\[([a-zA-Z0-9_\.]+\.dll)");
            if (!m.Success) return null;
            string dll = m.Groups[1].Value.ToLowerInvariant();
            // Prefixes are tested in order, so a name is given the first brand whose prefix
            // matches.
            if (dll.StartsWith("ig")) return "Intel";
            if (dll.StartsWith("nvoglv") || dll.StartsWith("nv")) return "NVIDIA";
            if (dll.StartsWith("atio") || dll.StartsWith("amd") || dll.StartsWith("ati")) return "AMD";
            return null;
        }

        /// <summary>
        /// Matched against the first package segment after com/net/org/io or the TRANSFORMER/ name,
        /// so framework and library frames never count as suspects.
        /// </summary>
        private static readonly HashSet<string> PackageBlacklist = new HashSet<string>(new[] {
            "mojang","minecraft","minecraftforge","fabricmc","fabric","forge","fml","cpw","lwjgl","google",
            "gson","apache","fasterxml","googlecode","jcraft","joptsimple","spongepowered","llamalad7",
            "oshi","jline","jna","sun","jdk","jetbrains","neoforged","mcp","mixinextras","log4j","slf4j","typesafe","netty","jetbrains"
        });

        // 只从 MixinTransformerError / 崩溃栈里的 com.xxx 包前缀推断嫌疑 Mod（不按时间，而是看事故现场出现的包名）
        private static List<string> SuspiciousMods(string corpus, string instDir) {
            var found = new List<string>();
            // The first pass reads TRANSFORMER/ frames case-insensitively and lowercases the
            // names.
            foreach (System.Text.RegularExpressions.Match m in System.Text.RegularExpressions.Regex.Matches(
                corpus, @"^\s*at TRANSFORMER/([a-z0-9_.\-]+)@", System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.Multiline)) {
                string p = m.Groups[1].Value.ToLowerInvariant();
                if (PackageBlacklist.Contains(p) || found.Contains(p)) continue;
                found.Add(p);
                if (found.Count >= 3) break;
            }
            // The second pass is case-sensitive; it only takes package names that start with a
            // lowercase letter.
            foreach (System.Text.RegularExpressions.Match m in System.Text.RegularExpressions.Regex.Matches(
                corpus, @"^\s*at (?:com|net|org|io)\.([a-z][a-z0-9_]+)\.", System.Text.RegularExpressions.RegexOptions.Multiline)) {
                string p = m.Groups[1].Value;
                if (PackageBlacklist.Contains(p) || found.Contains(p)) continue;
                found.Add(p);
                if (found.Count >= 3) break;
            }
            // 把推断出的包名映射到实际 jar 文件名（额外借助 mods 目录里的文件名）
            var names = new List<string>();
            try {
                string modsDir = Path.Combine(instDir, "mods");
                foreach (string pkg in found) {
                    string key = pkg;
                    string foundJar = null;
                    if (Directory.Exists(modsDir))
                        foreach (string f in Directory.GetFiles(modsDir, "*.jar")) {
                            string low = Path.GetFileName(f).ToLowerInvariant();
                            // A jar matches when its lowercased file name contains the package
                            // name, and the first jar found wins. If none matches, the package
                            // name itself is reported.
                            if (low.Contains(key)) { foundJar = Path.GetFileName(f); break; }
                        }
                    names.Add(foundJar ?? key);
                    // At most two suspects are returned.
                    if (names.Count >= 2) break;
                }
            } catch {}
            return names;
        }

        private static void AddReason(List<string> reasons, string r) {
            // Duplicates are detected by exact text, and reasons keep the order they were first
            // added.
            if (!reasons.Contains(r)) reasons.Add(r);
        }

        // ——————————————————————————————————————————————
        // 核心：读最近的崩溃文件，识别原因
        // ——————————————————————————————————————————————
        public static CrashResult Analyze(string instDir) {
            var result = new CrashResult();

            // Only files written in the last 30 minutes are used, so crash files from earlier
            // sessions are ignored. latest.log has no age limit.
            string crashFile = NewestFile(Path.Combine(instDir, "crash-reports"), "crash-*.txt", TimeSpan.FromMinutes(30));
            string jvmCrash = NewestFile(instDir, "hs_err_pid*.log", TimeSpan.FromMinutes(30));
            string latestLog = Path.Combine(instDir, "logs", "latest.log");

            string crashTail = ReadTail(crashFile, 256 * 1024);
            string jvmTail = ReadTail(jvmCrash, 128 * 1024);
            string latestTail = ReadTail(latestLog, 256 * 1024);

            // Preference order: crash report, then the JVM crash log, then latest.log.
            result.DirectFile = crashFile ?? jvmCrash ?? (File.Exists(latestLog) ? latestLog : null);

            var sb = new StringBuilder();
            if (crashTail != null) sb.Append(crashTail);
            if (latestTail != null) sb.Append('\n').Append(latestTail);
            string corpus = sb.ToString();
            string lower = corpus.ToLowerInvariant();
            // The hs_err text stays outside the corpus. Only HsErrOnly rules and the GPU check
            // read it; Enrich and SuspiciousMods never do.
            string jlow = jvmTail == null ? "" : jvmTail.ToLowerInvariant();

            foreach (var rule in Rules) {
                string target = rule.HsErrOnly ? jlow : lower;
                // Skips a rule whose source is empty, for example an HsErrOnly rule when there is
                // no hs_err file.
                if (target.Length == 0) continue;
                foreach (string key in rule.Any) {
                    // Case-insensitive substring match. The first matching key adds the rule's
                    // reason once.
                    if (target.Contains(key.ToLowerInvariant())) { AddReason(result.Reasons, rule.Reason); break; }
                }
            }

            // sb holds the same text as corpus.
            Enrich(sb, result.Reasons);   // 不管原因有没有匹配上，都尝试提取更精确的上下文

            if (GpuBrandFromHsErr(jvmTail) is string g)
                AddReason(result.Reasons, "显卡驱动崩溃（识别为 " + g + " 显卡）。\r\n解决：到 " + g + " 官网更新显卡驱动后重启电脑。");

            // 根据栈中出现的包名推断疑似 Mod
            foreach (string susp in SuspiciousMods(corpus, instDir)) {
                AddReason(result.Reasons, "疑似 Mod '" + susp + "' 导致崩溃（从堆栈推断，仅供参考）。\r\n解决：版本设置 → Mod 管理，先禁用它再启动验证。");
            }

            // Added only when nothing else matched, so Reasons is never empty.
            if (result.Reasons.Count == 0)
                result.Reasons.Add("未能识别出具体原因。\r\n建议：导出错误报告 zip，发给懂行的人或 Mod 作者求助。");

            // 摘录日志尾巴：优先崩溃文件，其次 latest.log，最后 JVM 崩溃日志
            string excerptSrc = crashTail ?? latestTail ?? jvmTail;
            if (excerptSrc != null) {
                string[] all = excerptSrc.Split('\n');
                var lines = new List<string>();
                // Takes the last 25 lines. Blank lines are dropped afterward, so the excerpt can
                // be shorter, and lines over 300 characters are cut to 300.
                for (int i = Math.Max(0, all.Length - 25); i < all.Length; i++) {
                    string ln = all[i].TrimEnd('\r');
                    if (ln.Length > 0) lines.Add(ln.Length > 300 ? ln.Substring(0, 300) : ln);
                }
                result.Excerpt = Mask(string.Join("\r\n", lines.ToArray()));
            }

            return result;
        }

        // 把异常（含内部异常链）格式化为人话提示 + 技术细节，用于底层定位到调用点
        public static string FormatException(Exception ex) {
            if (ex == null) return "未知错误";
            var sb = new StringBuilder();
            var seen = new HashSet<string>();
            int depth = 0;
            // Follows at most 8 exceptions down the InnerException chain.
            for (Exception cur = ex; cur != null && depth < 8; cur = cur.InnerException, depth++) {
                if (depth > 0) sb.Append("\r\n→ ");
                sb.Append(cur.GetType().FullName).Append(": ").Append(cur.Message);
                if (cur.StackTrace != null) {
                    foreach (string line in cur.StackTrace.Split('\n')) {
                        string t = line.Trim();
                        // seen is shared across the chain, so frames already printed for an outer
                        // exception are not repeated.
                        if (t.Length == 0 || !seen.Add(t)) continue;
                        sb.Append("\r\n   ").Append(t);
                    }
                }
            }
            string tip = null;
            // The tip is chosen from the innermost exception.
            Exception leaf = ex; while (leaf.InnerException != null) leaf = leaf.InnerException;
            if (leaf is UnauthorizedAccessException) tip = "常见原因：文件被占用或权限不足，尝试以管理员身份运行。";
            else if (leaf is OutOfMemoryException) tip = "常见原因：系统内存不足，关闭一些程序再试。";
            else if (leaf is System.Net.WebException || leaf is System.Net.Sockets.SocketException) tip = "常见原因：网络环境不佳，检查网络或稍后再试。";
            else if (leaf is TypeLoadException || leaf is BadImageFormatException || leaf is MissingMethodException) tip = "常见原因：.NET Framework 运行库损坏，建议重装 .NET Framework 4.8。";
            else if (leaf is IOException) tip = "常见原因：磁盘读写失败，检查磁盘空间与文件占用。";
            // The tip goes in front of the details that were already built.
            if (tip != null) sb.Insert(0, tip + "\r\n\r\n—————— 详细信息 ——————\r\n");
            return Mask(sb.ToString());
        }

        // ——————————————————————————————————————————————
        // 导出错误报告 zip
        // ——————————————————————————————————————————————
        public static void ExportReport(string instDir, string versionId, string destZip) {
            // Create mode cannot open an existing file, so an old zip is removed first.
            if (File.Exists(destZip)) File.Delete(destZip);

            using (ZipArchive zip = ZipFile.Open(destZip, ZipArchiveMode.Create)) {
                // 启动器自身出错时没有实例目录，只打包启动器日志与环境信息
                if (!String.IsNullOrEmpty(instDir)) {
                    AddFileEntry(zip, Path.Combine(instDir, "logs", "latest.log"), "游戏日志.txt");

                    // This uses a one-day window, wider than the 30 minutes used by Analyze.
                    var crash = NewestFile(Path.Combine(instDir, "crash-reports"), "crash-*.txt", TimeSpan.FromDays(1));
                    AddFileEntry(zip, crash, "崩溃报告.txt");

                    var jvm = NewestFile(instDir, "hs_err_pid*.log", TimeSpan.FromDays(1));
                    AddFileEntry(zip, jvm, "JVM崩溃日志.log");
                }

                if (!String.IsNullOrEmpty(versionId)) {
                    var json = Path.Combine(Paths.VersionDir(versionId), versionId + ".json");
                    AddFileEntry(zip, json, "版本信息.json");
                }

                // 启动器日志：脱敏用户名
                AddFileEntry(zip, HglLog.CurrentFile, "启动器日志.txt");

                // MC 目录下的命令行参数
                AddFileEntry(zip, Path.Combine(Paths.McDir, "launch.args"), "启动参数.txt");

                // 顶层 system 信息
                var infoEntry = zip.CreateEntry("环境信息.txt");
                // UTF-8 without a BOM, matching the other entries.
                using (var w = new StreamWriter(infoEntry.Open(), new UTF8Encoding(false))) {
                    w.Write(EnvironmentInfo());
                }
            }
        }

        private static void AddFileEntry(ZipArchive zip, string srcPath, string entryName) {
            try {
                if (srcPath == null || !File.Exists(srcPath)) return;
                // Each file is limited to its last 2 MB, and its contents are masked before
                // writing.
                string content = ReadTail(srcPath, 2 * 1024 * 1024);
                if (content == null) return;
                var entry = zip.CreateEntry(entryName);
                using (var w = new StreamWriter(entry.Open(), new UTF8Encoding(false))) {
                    w.Write(Mask(content));
                }
            } catch {}
        }

        // ——————————————————————————————————————————————
        // 规则库（精细化版）
        // reason 用中文、写成一步步可操作的人话。
        // 只收录"确定性"的错误现象，避免误报劝人乱改文件。
        // ——————————————————————————————————————————————
        private class Rule {
            public string[] Any;
            public string Reason;
            /// <summary>
            /// When true, the rule checks only hs_err text, never the crash report or latest.log.
            /// </summary>
            public bool HsErrOnly;
        }
        /// <summary>
        /// Every matching rule adds its reason, in array order, so the order here is the order
        /// users see.
        /// </summary>
        private static readonly Rule[] Rules = new Rule[] {
            new Rule {
                // 堆内存顶不住，这是最常见的"大整合包"崩溃原因
                Any = new[] { "OutOfMemoryError", "Could not reserve enough space", "Out of Memory Error", "insufficient memory" },
                Reason = "内存不足：游戏分配的运行内存不够。\r\n解决：版本设置 → 把内存调到 4096M 以上再启动；Mod 很多时建议 6144M。"
            },
            new Rule {
                // Mod 前置缺失或 Mod 之间不兼容：最常见的"必须装某个 Mod"
                Any = new[] { "Missing or unsupported mandatory dependencies", "Incompatible mods found!", "could not find required mod" },
                Reason = "缺少前置 Mod 或 Mod 之间不兼容（详见下方提取信息）。\r\n解决：按提示去 下载 → Mod 搜索安装缺失的前置；或更新/移除冲突的 Mod。"
            },
            new Rule {
                // 同一个 Mod 装了两份
                Any = new[] { "DuplicateModsFoundException", "Duplicate mods found" },
                Reason = "同一个 Mod 重复安装了。\r\n解决：版本设置 → Mod 管理，删除重复的那一份。"
            },
            new Rule {
                // Mixin 注入失败（各种 Mod 之间 / 与游戏版本不兼容的常见报错）
                Any = new[] { "Mixin apply failed", "MixinApplyError", "Critical injection failure", "MixinTargetError" },
                Reason = "某个 Mod 的 Mixin 注入失败：Mod 之间或 Mod 与游戏版本不兼容。\r\n解决：确认所有 Mod 都支持当前游戏版本与加载器；逐个禁用最近装的 Mod 定位问题。"
            },
            new Rule {
                // 显卡驱动问题（非常常见的真实崩溃原因）
                Any = new[] { "The driver does not appear to support OpenGL", "Couldn't set pixel format", "GLFW error 65542",
                              "WGL: The driver does not appear", "Pixel format not accelerated" },
                Reason = "显卡驱动过旧或不支持 OpenGL。\r\n解决：到显卡官网（Intel / NVIDIA / AMD）下载安装最新驱动后重启电脑再试。"
            },
            new Rule {
                // Java 版本问题
                Any = new[] { "Unsupported class file major version", "UnsupportedClassVersionError",
                              "has been compiled by a more recent version of the Java Runtime" },
                Reason = "Java 版本不兼容：游戏或 Mod 需要的 Java 与当前运行时不同。\r\n解决：删除该版本后重新下载（HGL 会自动安装匹配的 Java 运行时）。"
            },
            new Rule {
                // 模组文件夹里有非法文件（被杀毒软件隔离/下载损坏）
                Any = new[] { "has found a non-mod file", "Found a non-mod file", "is not a valid mod file" },
                Reason = "mods 文件夹里有不是 Mod 的文件（下载损坏或放错了东西）。\r\n解决：版本设置 → Mod 管理，检查并移除可疑文件。"
            },
            new Rule {
                // Mod 通常是 Forge 版但装了 Fabric 专用的
                Any = new[] { "needs language provider", "Cannot load class", "no constructor with 0 args" },
                Reason = "Mod 与当前加载器不匹配（比如把 Forge 版 Mod 装到了 Fabric 上）。\r\n解决：下载与当前加载器对应的 Mod 版本。"
            },
            new Rule {
                // 配置文件损坏
                Any = new[] { "nightconfig", "Failed to load config", "ParsingException" },
                Reason = "某个 Mod 的配置文件损坏。\r\n解决：删除实例目录 config 文件夹里对应 Mod 的配置文件后重启。"
            },
            new Rule {
                // 手动触发的调试崩溃（F3+C）——不是真故障
                Any = new[] { "Manually triggered debug crash" },
                Reason = "这是按 F3+C 手动触发的调试崩溃，不是真的故障，不用处理。"
            },
            // ―― 通用兜底特征：Mod 加载时抛出异常（几乎所有"装了 Mod 就崩"的场景都会出现）
            new Rule {
                Any = new[] { "Caught exception from" },
                Reason = "某个 Mod 在加载阶段抛出异常（详见下方提取信息）。\r\n解决：更新或移除该 Mod。"
            },
            new Rule {
                // JVM 原生崩溃
                Any = new[] { "EXCEPTION_ACCESS_VIOLATION" },
                HsErrOnly = true,
                Reason = "JVM 原生崩溃（访问违例），最常见于显卡驱动问题。\r\n解决：优先更新显卡驱动；其次降低内存分配、移除可疑 Mod 再试。"
            }
        };
    }
}
