/*
 * Installs and launches game versions, working out of the directory layout that Paths provides.
 * Metadata JSON is fetched through GetJson, which tries the mirror copy first. Download lists are
 * turned into DownloadTask lists and handed to DownloadPool. Resolve merges a version's
 * inheritsFrom chain into one ResolvedVersion, which both EnsureLibraries and Launch build on.
 * Launch needs the version JSON, its libraries and the Java runtime already on disk. It writes
 * every JVM and game argument into an argument file and starts javaw with it.
 * MigrateLoaderVersionIds renames old loader version directories, the instance directories named
 * after them and the instance marker files.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Diagnostics;

namespace HugeLauncher
{
    // 版本下载 / 库 / 资产 / 运行时 / 参数拼装 / 启动
    internal static class GameCore
    {
        /// <summary>
        /// Read once per call by GetVersionList; each entry's url field is the per-version JSON
        /// that DownloadVanillaTo later fetches.
        /// </summary>
        public const string VersionManifestUrl = "https://piston-meta.mojang.com/mc/game/version_manifest_v2.json";
        /// <summary>
        /// Only the windows-x64 section of this list is read, by DownloadRuntime.
        /// </summary>
        public const string RuntimeListUrl = "https://launchermeta.mojang.com/v1/products/java-runtime/2ec0cc96c44e5a76b9c8b7c39df7210883d12871/all.json";
        /// <summary>
        /// Asset object URLs are built as this prefix plus the first two hash characters, a slash
        /// and the full hash; BmclOf maps this prefix first.
        /// </summary>
        public const string AssetBase = "https://resources.download.minecraft.net/";

        // mojang 原始 URL -> BMCLAPI 镜像；返回 null 表示不是可映射的 URL
        static string Swap(string url, string from, string to)
        {
            return url.StartsWith(from) ? to + url.Substring(from.Length) : null;
        }
        public static string BmclOf(string url)
        {
            if (string.IsNullOrEmpty(url)) return null;
            // Pairs are tried in order and the first prefix that matches wins; a URL on any other
            // host, such as a loader's own maven, yields null.
            return Swap(url, AssetBase, "https://bmclapi2.bangbang93.com/assets/") ??
                   Swap(url, "https://libraries.minecraft.net/", "https://bmclapi2.bangbang93.com/maven/") ??
                   Swap(url, "https://piston-data.mojang.com/", "https://bmclapi2.bangbang93.com/") ??
                   Swap(url, "https://piston-meta.mojang.com/", "https://bmclapi2.bangbang93.com/") ??
                   Swap(url, "https://launchermeta.mojang.com/", "https://bmclapi2.bangbang93.com/") ??
                   Swap(url, "https://launcher.mojang.com/", "https://bmclapi2.bangbang93.com/");
        }
        /// <summary>
        /// Swaps a task to the mirror URL and keeps the original URL in Mirror; tasks with no URL
        /// or an unmappable URL are left as they are.
        /// </summary>
        static void PreferMirror(DownloadTask t)
        {
            if (t == null || string.IsNullOrEmpty(t.Url)) return;
            var m = BmclOf(t.Url);
            if (m == null) return;
            t.Mirror = t.Url;
            t.Url = m;
        }

        // 元数据 JSON：优先 BMCLAPI 镜像
        static string GetJson(string url)
        {
            var m = BmclOf(url);
            // Any exception from the mirror request is swallowed, so a mirror outage only costs
            // one failed attempt before the original URL is fetched; a failure there propagates to
            // the caller.
            if (m != null) { try { return Net.GetString(m); } catch { } }
            return Net.GetString(url);
        }

        // 大文件优先下载（长尾任务早收尾）
        static void BigFirst(System.Collections.Generic.List<DownloadTask> tasks)
        {
            // Descending by Size; maven-form library tasks built with size 0 by LibToTask end up
            // last.
            tasks.Sort((a, b) => b.Size.CompareTo(a.Size));
        }

        public class VersionEntry { public string Id; public string Type; public string Url; }
        /// <summary>
        /// Only id, type and url are taken from each manifest entry, in manifest order; any failure
        /// to fetch or parse propagates.
        /// </summary>
        public static List<VersionEntry> GetVersionList()
        {
            var result = new List<VersionEntry>();
            var root = Json.Parse(GetJson(VersionManifestUrl));
            foreach (var v in Json.Arr(root["versions"]))
            {
                var m = Json.Obj(v);
                result.Add(new VersionEntry { Id = Json.Str(m, "id"), Type = Json.Str(m, "type"), Url = Json.Str(m, "url") });
            }
            return result;
        }

        /// <summary>
        /// A subdirectory counts as installed only if it holds &lt;dirname&gt;.json; a missing or
        /// unreadable versions directory yields an empty list instead of an error.
        /// </summary>
        public static List<string> GetInstalledVersions()
        {
            var result = new List<string>();
            try
            {
                foreach (var dir in Directory.GetDirectories(Paths.VersionsDir))
                {
                    var id = Path.GetFileName(dir);
                    if (File.Exists(Path.Combine(dir, id + ".json"))) result.Add(id);
                }
            }
            catch { }
            result.Sort();
            return result;
        }

        /// <summary>
        /// Checks the version JSON alone, not the jar or libraries, so a half-finished download
        /// whose JSON was already written counts as ready.
        /// </summary>
        public static bool IsVersionReady(string id)
        {
            return File.Exists(Path.Combine(Paths.VersionDir(id), id + ".json"));
        }

        // 已存在同名版本时在末尾追加 #，直到找到未占用的 ID
        public static string NextAvailableId(string baseId)
        {
            // E.g. with "1.20.1" and "1.20.1#" both installed, "1.20.1" becomes "1.20.1##".
            string id = baseId;
            while (IsVersionReady(id)) id += "#";
            return id;
        }

        // 版本目录 + json / jar 文件名 + 内部 id 字段一起改名
        public static void RenameVersion(string oldId, string newId)
        {
            string oldDir = Paths.VersionDir(oldId), newDir = Paths.VersionDir(newId);
            // The directory is moved first, so both files are then looked up inside newDir under
            // their old names.
            Directory.Move(oldDir, newDir);
            string newJson = Path.Combine(newDir, newId + ".json"), oldJson = Path.Combine(newDir, oldId + ".json");
            // Renaming the JSON is what makes IsVersionReady see the new ID.
            if (File.Exists(oldJson))
            {
                File.Move(oldJson, newJson);
                try
                {
                    var ser = new System.Web.Script.Serialization.JavaScriptSerializer { MaxJsonLength = int.MaxValue };
                    var m = Json.Parse(File.ReadAllText(newJson, Encoding.UTF8));
                    m["id"] = newId;
                    // If parsing or serializing fails, the file keeps its new name but still has
                    // the old id field inside.
                    File.WriteAllText(newJson, ser.Serialize(m), new UTF8Encoding(false));
                }
                catch { }
            }
            string oldJar = Path.Combine(newDir, oldId + ".jar");
            if (File.Exists(oldJar)) File.Move(oldJar, Path.Combine(newDir, newId + ".jar"));
        }

        // 基础游戏版本：优先取 inheritsFrom，否则去掉末尾的 #
        public static string BaseGameVersion(string id)
        {
            // Returns the ID itself on null or empty input, before any file access.
            if (string.IsNullOrEmpty(id)) return id;
            try
            {
                string f = Path.Combine(Paths.VersionDir(id), id + ".json");
                if (File.Exists(f))
                {
                    string inherits = Json.Str(Json.Parse(File.ReadAllText(f, Encoding.UTF8)), "inheritsFrom");
                    if (!string.IsNullOrEmpty(inherits)) return inherits;
                }
            }
            catch { }
            // Fallback when there is no JSON, no inheritsFrom or a read error: "1.20.1##" gives
            // "1.20.1".
            return id.TrimEnd('#');
        }

        // 把 Forge/NeoForge/Fabric 旧式 ID 改名为「基础版本-加载器-加载器版本」
        // （同步重命名实例目录并更新实例标记文件）。
        public static Dictionary<string, string> MigrateLoaderVersionIds()
        {
            // Only versions that were really renamed go in here; later passes use it to move
            // instance directories and rewrite marker files.
            var result = new Dictionary<string, string>(); // oldId -> newId
            string[] dirs;
            try { dirs = Directory.GetDirectories(Paths.VersionsDir); }
            catch { return result; }
            foreach (var verDir in dirs)
            {
                string id = Path.GetFileName(verDir);
                // Trailing # marks added by NextAvailableId are split off into sfx and appended
                // again to the new ID, so duplicates stay apart.
                string baseId = id.TrimEnd('#');
                string sfx = id.Substring(baseId.Length);
                string loader = null, baseBefore = null, after = null;
                // E.g. "fabric-loader-0.15.7-1.20.1" gives loader version "0.15.7" and game
                // version "1.20.1". IDs already in the new "game-loader-version" form do not start
                // with any of these prefixes, so a second run leaves them alone.
                if (baseId.StartsWith("fabric-loader-"))
                {
                    string rest = baseId.Substring("fabric-loader-".Length);
                    int i = rest.IndexOf('-');
                    if (i <= 0) continue;
                    loader = "fabric"; baseBefore = rest.Substring(0, i); after = rest.Substring(i + 1);
                }
                else if (baseId.StartsWith("neoforge-")) { loader = "neoforge"; baseBefore = baseId.Substring("neoforge-".Length); }
                else if (baseId.StartsWith("forge-")) { loader = "forge"; baseBefore = baseId.Substring("forge-".Length); }
                else continue;
                // For Forge and NeoForge the game version is known only from inheritsFrom; for
                // Fabric a non-empty inheritsFrom overrides the one parsed from the ID.
                try { string f = Path.Combine(verDir, id + ".json"); if (File.Exists(f)) { string inherits = Json.Str(Json.Parse(File.ReadAllText(f, Encoding.UTF8)), "inheritsFrom"); if (!string.IsNullOrEmpty(inherits)) after = inherits; } }
                catch { }
                // Forge or NeoForge IDs whose JSON has no inheritsFrom are skipped here.
                if (string.IsNullOrEmpty(after) || string.IsNullOrEmpty(baseBefore)) continue;
                // E.g. "forge-1.20.1-47.2.0" inheriting "1.20.1" gives "47.2.0", so the result is
                // "1.20.1-forge-47.2.0" rather than repeating the game version.
                if (loader == "forge" && baseBefore.StartsWith(after + "-")) baseBefore = baseBefore.Substring(after.Length + 1);
                string newId = after + "-" + loader + "-" + baseBefore + sfx;
                // Such an ID is already in the target form.
                if (newId == id) continue;
                // Any ID already taken gets # appended, so an existing version of that name is not
                // overwritten.
                newId = NextAvailableId(newId);
                try
                {
                    // A copy of the old JSON is kept under the launcher cache before renaming; the
                    // copy overwrites an earlier backup of the same name and its failure does not
                    // stop the migration.
                    string bakDir = Path.Combine(Paths.LauncherDir, "cache", "migration-backup");
                    Directory.CreateDirectory(bakDir);
                    string bakSrc = Path.Combine(verDir, id + ".json");
                    if (File.Exists(bakSrc)) File.Copy(bakSrc, Path.Combine(bakDir, id + ".json"), true);
                }
                catch { }
                // Failed renames are left out of result, so their instances and markers are not
                // touched either.
                try { RenameVersion(id, newId); result[id] = newId; }
                catch { continue; }
            }
            if (result.Count == 0) return result;
            foreach (var kv in result)
            {
                try
                {
                    string oldInst = Paths.InstanceDir(kv.Key), newInst = Paths.InstanceDir(kv.Value);
                    // Instance data is moved only when the new name is free, so an existing
                    // instance is never merged into or replaced.
                    if (Directory.Exists(oldInst) && !Directory.Exists(newInst)) Directory.Move(oldInst, newInst);
                }
                catch { }
            }
            try
            {
                foreach (var dir in Directory.GetDirectories(Paths.InstancesDir))
                {
                    string marker = Path.Combine(dir, "hgl-instance.txt");
                    if (!File.Exists(marker)) continue;
                    // A marker whose trimmed content names a migrated old ID is rewritten to the
                    // new ID; other markers are left as they were.
                    string v = File.ReadAllText(marker, Encoding.UTF8).Trim();
                    string newId;
                    if (result.TryGetValue(v, out newId)) File.WriteAllText(marker, newId, new UTF8Encoding(false));
                }
            }
            catch { }
            return result;
        }

        // 规则过滤（os name + features）
        public static bool RuleAllowed(Dictionary<string, object> lib)
        {
            // Rules are applied in order and each one that runs overwrites the result, so the last
            // one decides. No rules key, or an empty array, leaves the result true.
            var allowed = true;
            object rulesObj;
            // Also used by CollectArgs on argument objects, which carry rules the same way
            // libraries do.
            if (!lib.TryGetValue("rules", out rulesObj) || rulesObj == null) return true;
            foreach (var r in Json.Arr(rulesObj))
            {
                var rule = Json.Obj(r);
                var act = Json.Str(rule, "action") == "allow";
                object feat;
                // A rule with features always makes the result false, whatever its action. A later
                // rule without features can still set it back.
                if (rule.TryGetValue("features", out feat) && feat != null) { allowed = false; continue; } // 含特性 -> 不生效
                object osObj;
                var os = rule.TryGetValue("os", out osObj) ? Json.Obj(osObj) : null;
                // With an os block, the action applies only when os.name is "windows" and is
                // inverted otherwise. E.g. a single allow rule for "osx" gives false, and a single
                // disallow rule for "osx" gives true.
                if (os == null) allowed = act;
                else { var n = Json.Str(os, "name"); allowed = n == "windows" ? act : !act; }
            }
            return allowed;
        }

        public static string DownloadVanilla(VersionEntry ve, Action<StepEvent> report)
        {
            // Installs alongside any existing copy under a #-suffixed ID instead of replacing it.
            string id = NextAvailableId(ve.Id); // 已存在时使用新的 ID
            DownloadVanillaTo(ve, id, report);
            return id;
        }

        // 未安装时才按原 ID 下载
        public static void EnsureVanilla(VersionEntry ve, Action<StepEvent> report)
        {
            // Used where the exact original ID is needed. An existing JSON alone counts as
            // installed, so nothing is verified or completed.
            if (IsVersionReady(ve.Id)) return;
            DownloadVanillaTo(ve, ve.Id, report);
        }

        /// <summary>
        /// Runs four stages, reported to report as steps 0 to 3. A library or asset download
        /// failure reports the first failure and throws, so later stages are not reached.
        /// </summary>
        static void DownloadVanillaTo(VersionEntry ve, string id, Action<StepEvent> report)
        {
            var verDir = Paths.VersionDir(id);
            Directory.CreateDirectory(verDir);

            // 1) 版本 json（带重命名后的 id）
            report(StepEvent.Start(0, "获取版本信息 " + ve.Id));
            string verJson = Path.Combine(verDir, id + ".json");
            string json = GetJson(ve.Url);
            // Only a renamed install has its id field rewritten before saving; otherwise the
            // downloaded text is stored unchanged.
            if (id != ve.Id)
            {
                var jsObj = Json.Parse(json);
                jsObj["id"] = id;
                json = new System.Web.Script.Serialization.JavaScriptSerializer { MaxJsonLength = int.MaxValue }.Serialize(jsObj);
            }
            File.WriteAllText(verJson, json, new UTF8Encoding(false));

            // The saved file is read back from disk, so everything below parses the JSON as
            // stored.
            var root = Json.Parse(File.ReadAllText(verJson, Encoding.UTF8));
            report(StepEvent.Done(0, true, null));

            // 2) client.jar + libraries
            report(StepEvent.Start(1, "下载客户端与依赖库"));
            var tasks = new List<DownloadTask>();
            var client = Json.Obj(Json.Obj(root["downloads"])["client"]);
            // The client jar is saved under the install ID, which is the jar name Launch and
            // EnsureOptionsTxt look for.
            var ct = new DownloadTask(Json.Str(client, "url"), Path.Combine(verDir, id + ".jar"), Json.Str(client, "sha1"), Json.Long(client, "size"));
            // Unlike PreferMirror, this keeps the official URL as Url and puts the mirrored URL in
            // Mirror, which is null if the URL cannot be mapped.
            ct.Mirror = BmclOf(ct.Url);
            tasks.Add(ct);
            foreach (var l in Json.Arr(root["libraries"]))
            {
                var lib = Json.Obj(l);
                // Libraries ruled out for this platform are not downloaded.
                if (!RuleAllowed(lib)) continue;
                var t = LibToTask(lib);
                if (t != null && !string.IsNullOrEmpty(t.Url)) tasks.Add(t);
            }
            // Sorted after the client jar has been added, so it is ordered by size along with the
            // libraries.
            BigFirst(tasks);
            var fails = new DownloadPool(tasks, (d, tot, m) => report(StepEvent.Prog(1, d, tot, m))).Run(24);
            // The whole install fails, with the count and the first failure in the message.
            if (fails.Count > 0) { report(StepEvent.Done(1, false, fails[0])); throw new Exception("有 " + fails.Count + " 个库文件下载失败: " + fails[0]); }
            report(StepEvent.Done(1, true, null));

            // 3) assets
            report(StepEvent.Start(2, "下载游戏资产"));
            var ai = Json.Obj(root["assetIndex"]);
            // The index is saved under its own asset index id, so versions that share an index use
            // the same file.
            string idxPath = Path.Combine(Paths.AssetsDir, "indexes", Json.Str(ai, "id") + ".json");
            Directory.CreateDirectory(Path.GetDirectoryName(idxPath));
            File.WriteAllText(idxPath, GetJson(Json.Str(ai, "url")), new UTF8Encoding(false));

            var idxRoot = Json.Parse(File.ReadAllText(idxPath, Encoding.UTF8));
            var objects = Json.Obj(idxRoot["objects"]);
            var assetTasks = new List<DownloadTask>();
            foreach (var kv in objects)
            {
                var o = Json.Obj(kv.Value);
                var hash = Json.Str(o, "hash");
                // E.g. a hash starting "3f" gives the URL AssetBase + "3f/" + hash and the file
                // objects\3f\<hash>.
                var sub = hash.Substring(0, 2);
                var at = new DownloadTask(AssetBase + sub + "/" + hash,
                    Path.Combine(Paths.AssetsDir, "objects", sub, hash), null, Json.Long(o, "size"));
                PreferMirror(at); // 资产优先走镜像
                assetTasks.Add(at);
            }
            // No SHA-1 is passed for asset tasks, only the size from the index.
            fails = new DownloadPool(assetTasks, (d, tot, m) => report(StepEvent.Prog(2, d, tot, m))).Run(48);
            if (fails.Count > 0) { report(StepEvent.Done(2, false, fails[0])); throw new Exception("有 " + fails.Count + " 个资产下载失败: " + fails[0]); }
            report(StepEvent.Done(2, true, null));

            // 4) Java 运行时
            report(StepEvent.Start(3, "下载 Java 运行时"));
            var jv = Json.Obj(root["javaVersion"]);
            // Any failure in DownloadRuntime propagates as an exception, so step 3 never reports a
            // failed Done.
            DownloadRuntime(Json.Str(jv, "component"), (d, tot, m) => report(StepEvent.Prog(3, d, tot, m)));
            report(StepEvent.Done(3, true, null));
        }

        public static void DownloadRuntime(string component, Action<long, long, double> progress)
        {
            // Any existing javaw skips the whole download, whatever component is requested, so one
            // runtime directory serves every version.
            if (File.Exists(Paths.JavawExe)) return;
            var all = Json.Parse(GetJson(RuntimeListUrl));
            var winrt = Json.Obj(all["windows-x64"]);
            var arr = Json.Arr(winrt[component]);
            // If the windows-x64 section has no entries for the component, the
            // "java-runtime-epsilon" list is used instead.
            if (arr == null || arr.Count == 0) arr = Json.Arr(winrt["java-runtime-epsilon"]);
            var manifestUrl = Json.Str(Json.Obj(Json.Obj(arr[0])["manifest"]), "url");
            var manifest = Json.Parse(GetJson(manifestUrl));
            var files = Json.Obj(manifest["files"]);
            var tasks = new List<DownloadTask>();
            foreach (var kv in files)
            {
                var f = Json.Obj(kv.Value);
                // Only plain file entries are downloaded; entries of any other type are skipped.
                if (Json.Str(f, "type") != "file") continue;
                var raw = Json.Obj(Json.Obj(f["downloads"])["raw"]);
                if (raw == null) continue;
                // Manifest keys are paths relative to the runtime root with forward slashes, e.g.
                // "bin/javaw.exe" becomes RuntimeDir\bin\javaw.exe.
                var t = new DownloadTask(Json.Str(raw, "url"), Path.Combine(Paths.RuntimeDir, kv.Key.Replace('/', Path.DirectorySeparatorChar)), Json.Str(raw, "sha1"), Json.Long(raw, "size"));
                PreferMirror(t);
                tasks.Add(t);
            }
            BigFirst(tasks);
            var fails = new DownloadPool(tasks, progress).Run(24);
            if (fails.Count > 0) throw new Exception("有 " + fails.Count + " 个运行时文件下载失败: " + fails[0]);
        }

        internal static DownloadTask LibToTask(Dictionary<string, object> lib)
        {
            object dlObj;
            if (lib.TryGetValue("downloads", out dlObj) && dlObj != null)
            {
                var dl = Json.Obj(dlObj);
                object artObj, natObj;
                // This branch applies only when there is no artifact entry at all; a library with
                // both an artifact and natives gets just the artifact.
                if (dl != null && !dl.ContainsKey("artifact") && lib.TryGetValue("natives", out natObj)) // 旧版本地库只有 classifiers：按 natives.windows 取对应 jar
                {
                    var cls = Json.Str(Json.Obj(natObj), "windows");
                    if (cls == null) return null;
                    // The windows classifier name has ${arch} replaced with "64", e.g.
                    // "natives-windows-${arch}" becomes "natives-windows-64", and that classifier
                    // entry is then handled as if it were the artifact.
                    dl = new Dictionary<string, object> { { "artifact", Json.Obj(dl["classifiers"])[cls.Replace("${arch}", "64")] } };
                }
                if (dl != null && dl.TryGetValue("artifact", out artObj) && artObj != null)
                {
                    var art = Json.Obj(artObj);
                    var path = Json.Str(art, "path");
                    var url = Json.Str(art, "url");
                    // With no path there is nowhere to store the file, so no task is made.
                    if (string.IsNullOrEmpty(path)) return null;
                    // A missing URL becomes an empty Url. DownloadVanillaTo and EnsureLibraries
                    // skip such tasks, but Resolve still keeps them, so an existing file still
                    // joins the classpath.
                    var at = new DownloadTask(url ?? "", Path.Combine(Paths.LibrariesDir, path.Replace('/', Path.DirectorySeparatorChar)), Json.Str(art, "sha1"), Json.Long(art, "size"));
                    PreferMirror(at);
                    return at;
                }
            }
            // Forge / Fabric 的 name(坐标) + url(仓库根 URL) 形式
            var name = Json.Str(lib, "name");
            if (name == null) return null;
            var p = MavenPath(name);
            if (p == null) return null;
            // With no repository URL the default library host is used; a trailing slash is added
            // so the maven path joins cleanly.
            var baseUrl = Json.Str(lib, "url"); if (string.IsNullOrEmpty(baseUrl)) baseUrl = "https://libraries.minecraft.net/";
            if (!baseUrl.EndsWith("/")) baseUrl += "/";
            var url2 = baseUrl + p;
            // This form carries no hash or size, so the task has size 0 and no SHA-1.
            var task = new DownloadTask(url2, Path.Combine(Paths.LibrariesDir, p.Replace('/', Path.DirectorySeparatorChar)), null, 0);
            PreferMirror(task);
            return task;
        }

        // group:artifact:version[:classifier] -> group/path/artifact/version/artifact-version[-cls].jar
        public static string MavenPath(string name)
        {
            // E.g. "net.fabricmc:fabric-loader:0.15.7" gives
            // "net/fabricmc/fabric-loader/0.15.7/fabric-loader-0.15.7.jar". Names with fewer than
            // three parts give null.
            var seg = name.Split(':');
            if (seg.Length < 3) return null;
            var groupPath = seg[0].Replace('.', '/');
            var artifact = seg[1];
            var version = seg[2];
            // A fourth part becomes a classifier suffix, e.g. "a:b:1:natives" gives
            // "b-1-natives.jar"; parts after the fourth are ignored.
            var fn = artifact + "-" + version + (seg.Length > 3 ? "-" + seg[3] : "") + ".jar";
            return groupPath + "/" + artifact + "/" + version + "/" + fn;
        }

        // 合并继承链（Forge/Fabric -> 原版）
        public class ResolvedVersion
        {
            public string Id;                       // 用户看到的版本 ID
            public string RootId;                   // 原版 ID（基础 jar / 资产 / 主类）
            public string MainClass;
            public string AssetIndexId;
            public string JavaComponent;
            public List<DownloadTask> Libraries = new List<DownloadTask>();
            public List<string> JvmArgs = new List<string>();
            public List<string> GameArgs = new List<string>();
            /// <summary>
            /// Used only when no game array was collected; Launch splits it on single spaces.
            /// </summary>
            public string LegacyGameArgs;           // 旧版 minecraftArguments
        }
        /// <summary>
        /// Reads each JSON up the inheritsFrom chain and merges them with the root version first.
        /// Scalar fields from later versions override earlier ones, argument lists are added to in
        /// chain order, and a library path seen earlier keeps the earlier entry.
        /// </summary>
        public static ResolvedVersion Resolve(string id)
        {
            // 收集继承链（原版排在前）
            var chain = new List<Dictionary<string, object>>();
            var cur = id;
            while (true)
            {
                var f = Path.Combine(Paths.VersionDir(cur), cur + ".json");
                // Any missing link in the chain, including a missing parent version, aborts the
                // whole resolve.
                if (!File.Exists(f)) throw new Exception("版本 " + cur + " 未安装");
                var rj = Json.Parse(File.ReadAllText(f, Encoding.UTF8));
                // Inserting at the front makes the root, the version without inheritsFrom, come
                // first in the chain.
                chain.Insert(0, rj);
                var inherits = Json.Str(rj, "inheritsFrom");
                if (string.IsNullOrEmpty(inherits)) break;
                cur = inherits;
            }
            var rv = new ResolvedVersion { Id = id };
            var libs = new List<DownloadTask>();
            var libSeen = new HashSet<string>();
            bool seenArgs = false;
            foreach (var rj in chain)
            {
                var verId = Json.Str(rj, "id");
                // RootId comes from the id field inside the root JSON, not from its directory
                // name.
                if (rv.RootId == null) rv.RootId = verId;
                // Null values do not override, so a child without mainClass keeps the parent's.
                var mc = Json.Str(rj, "mainClass"); if (mc != null) rv.MainClass = mc;
                object aiObj;
                var ai = rj.TryGetValue("assetIndex", out aiObj) ? Json.Obj(aiObj) : null;
                if (ai != null && Json.Str(ai, "id") != null) rv.AssetIndexId = Json.Str(ai, "id");
                object jvObj;
                var jv = rj.TryGetValue("javaVersion", out jvObj) ? Json.Obj(jvObj) : null;
                if (jv != null && Json.Str(jv, "component") != null) rv.JavaComponent = Json.Str(jv, "component");
                object libsObj;
                var ls = rj.TryGetValue("libraries", out libsObj) ? Json.Arr(libsObj) : null;
                if (ls != null)
                    foreach (var l in ls)
                    {
                        var lib = Json.Obj(l);
                        if (!RuleAllowed(lib)) continue;
                        var t = LibToTask(lib);
                        if (t == null) continue;
                        // 同一路径以先加入者为准
                        if (libSeen.Add(t.Dest)) libs.Add(t);
                    }
                object argsObj;
                var ao = rj.TryGetValue("arguments", out argsObj) ? Json.Obj(argsObj) : null;
                if (ao != null)
                {
                    // Set even when the arguments object has neither list, which stops the default
                    // legacy string below from being used.
                    seenArgs = true;
                    object jvmO; if (ao.TryGetValue("jvm", out jvmO)) CollectArgs(jvmO, rv.JvmArgs);
                    object gameO; if (ao.TryGetValue("game", out gameO)) CollectArgs(gameO, rv.GameArgs);
                }
                // A child's minecraftArguments replaces the parent's string entirely, with no
                // merging.
                var ma = Json.Str(rj, "minecraftArguments"); if (ma != null) rv.LegacyGameArgs = ma;
            }
            // Used when no version in the chain has arguments or minecraftArguments.
            if (!seenArgs && rv.LegacyGameArgs == null)
                rv.LegacyGameArgs = "--username ${auth_player_name} --version ${version_name} --gameDir ${game_directory} --assetsDir ${assets_root} --assetIndex ${assets_index_name} --uuid ${auth_uuid} --accessToken ${auth_access_token} --userType ${user_type} --versionType ${version_type}";
            rv.Libraries = libs;
            return rv;
        }

        // 补齐缺失库文件（复制已安装版本后，依赖链库可能不完整）
        public static void EnsureLibraries(string id, Action<long, long, double> progress)
        {
            // Resolving again also throws if any JSON in the chain is missing.
            var rv = Resolve(id);
            var tasks = new List<DownloadTask>();
            // Only files missing on disk are fetched; files already present are not checked
            // against their hashes, and entries without a URL are skipped.
            foreach (var lib in rv.Libraries)
                if (!File.Exists(lib.Dest) && !string.IsNullOrEmpty(lib.Url)) tasks.Add(lib);
            if (tasks.Count == 0) return;
            var fails = new DownloadPool(tasks, progress).Run(16);
            if (fails.Count > 0) throw new Exception("有 " + fails.Count + " 个库文件下载失败: " + fails[0]);
        }

        /// <summary>
        /// Plain strings are taken as they are. Objects must pass RuleAllowed and then add their
        /// value, which is either one string or an array of strings.
        /// </summary>
        static void CollectArgs(object arrObj, List<string> output)
        {
            var arr = Json.Arr(arrObj);
            if (arr == null) return;
            foreach (var e in arr)
            {
                var s = e as string;
                if (s != null) { output.Add(s); continue; }
                var m = Json.Obj(e);
                if (m == null) continue;
                if (!RuleAllowed(m)) continue;
                var v = m["value"];
                var vs = v as string;
                if (vs != null) output.Add(vs);
                else foreach (var x in Json.Arr(v)) output.Add(x.ToString());
            }
        }

        /// <summary>
        /// Plain text replacement of each map key, in map order.
        /// </summary>
        static string Sub(string s, Dictionary<string, string> map)
        {
            foreach (var kv in map) s = s.Replace(kv.Key, kv.Value);
            return s;
        }

        public static Process Launch(string id, string username, Config cfg, Action<string> log, string instanceName = null)
        {
            // Resolve runs first, so a missing version JSON is reported before the runtime check.
            var rv = Resolve(id);
            if (!File.Exists(Paths.JavawExe)) throw new Exception("Java 运行时未安装，请先下载版本");
            // 每个版本需要独立的实例目录（mods / saves）；可重命名实例彼此隔离
            var instDir = Paths.InstanceDir(instanceName ?? id);
            Directory.CreateDirectory(instDir);
            foreach (var d in new[] { "mods", "resourcepacks", "shaderpacks", "saves" })
                Directory.CreateDirectory(Path.Combine(instDir, d));

            // Called before the classpath is built; it reads the root jar only when options.txt is
            // missing.
            EnsureOptionsTxt(instDir, rv.RootId); // 首次启动预置 options.txt，存在后完全不动

            var cp = new List<string>();
            // Only libraries present on disk enter the classpath, in Resolve's order.
            foreach (var lib in rv.Libraries) if (File.Exists(lib.Dest)) cp.Add(Paths.Fwd(lib.Dest));
            // The root version's jar goes last; children in the chain add no jar of their own
            // here.
            string baseJar = Path.Combine(Paths.VersionDir(rv.RootId), rv.RootId + ".jar"); // 用原版 jar
            if (File.Exists(baseJar)) cp.Add(Paths.Fwd(baseJar));
            // Joined with ";", the same value given for ${classpath_separator}.
            var classpath = string.Join(";", cp.ToArray());

            var natives = Path.Combine(Paths.McDir, "natives");
            Directory.CreateDirectory(natives);

            // Every ${...} placeholder found in the version's argument templates is replaced from
            // this table by Sub; placeholders missing from the table stay in the text as written.
            var mapping = new Dictionary<string, string>
            {
                {"${auth_player_name}", username},
                {"${auth_uuid}", "069a79f4-44e9-4726-a5be-fca90e38aaf5"},
                {"${auth_access_token}", "0"},
                {"${auth_xuid}", "0"},
                {"${clientid}", "0"},
                {"${user_type}", "legacy"},
                {"${version_name}", id},
                {"${game_directory}", Paths.Fwd(instDir)},
                {"${assets_root}", Paths.Fwd(Paths.AssetsDir)},
                {"${assets_index_name}", rv.AssetIndexId ?? ""},
                {"${version_type}", "AlroRex"},
                {"${natives_directory}", Paths.Fwd(natives)},
                {"${launcher_name}", "AlroRex"},
                {"${launcher_version}", "3.0"},
                {"${library_directory}", Paths.Fwd(Paths.LibrariesDir)},
                {"${classpath_separator}", ";"},
                {"${classpath}", classpath}
            };

            var jvmArgs = new List<string>();
            // Heap size comes from the config in megabytes, e.g. MemoryMb 4096 gives "-Xmx4096M".
            // The fixed GC flags follow and come before the version's own JVM arguments.
            jvmArgs.Add("-Xmx" + cfg.MemoryMb + "M");
            // G1 GC 调优参数
            jvmArgs.Add("-XX:+UnlockExperimentalVMOptions");
            jvmArgs.Add("-XX:+UseG1GC");
            jvmArgs.Add("-XX:G1NewSizePercent=20");
            jvmArgs.Add("-XX:G1ReservePercent=20");
            jvmArgs.Add("-XX:MaxGCPauseMillis=50");
            jvmArgs.Add("-XX:G1HeapRegionSize=32M");
            jvmArgs.Add("-Dminecraft.launcher.brand=AlroRex");
            // Version JVM arguments normally carry -cp ${classpath} and the natives path
            // themselves, filled in from the mapping.
            foreach (var a in rv.JvmArgs) jvmArgs.Add(Sub(a, mapping));
            // Without version JVM arguments, the classpath and native library path would otherwise
            // never be passed.
            if (rv.JvmArgs.Count == 0) // 旧版没有 arguments.jvm：本地库路径与类路径由启动器给出
            { jvmArgs.Add("-Djava.library.path=" + Paths.Fwd(natives)); jvmArgs.Add("-cp"); jvmArgs.Add(classpath); }

            jvmArgs.Add(rv.MainClass);
            // The main class sits between the JVM and game arguments, which is how the java
            // launcher tells them apart.
            if (rv.GameArgs.Count > 0)
            {
                foreach (var a in rv.GameArgs) jvmArgs.Add(Sub(a, mapping));
            }
            else
            {
                // The legacy string is split on single spaces and each token is substituted on its
                // own, so a value such as a username that contains a space stays a single
                // argument.
                foreach (var a in rv.LegacyGameArgs.Split(new[] { ' ' })) jvmArgs.Add(Sub(a, mapping));
            }

            // 参数写入参数文件（@launch.args），避免命令行引号被 Windows 吃掉
            string argFile = Path.Combine(Paths.McDir, "launch.args");
            var sb = new StringBuilder();
            // One argument per line; arguments containing a space or # are wrapped in double
            // quotes.
            foreach (var a in jvmArgs) { sb.AppendLine(a.IndexOf(' ') >= 0 || a.IndexOf('#') >= 0 ? "\"" + a + "\"" : a); } // # 在引号外是 Java 的注释
            File.WriteAllText(argFile, sb.ToString(), new UTF8Encoding(false));

            log("启动 " + id + " (玩家: " + username + ", 内存: " + cfg.MemoryMb + "M)");
            // The flag is changed on cfg here and persisted by the Save call after the process
            // starts, so the tip is logged only once.
            if (!cfg.DefenderTipShown)
            {
                cfg.DefenderTipShown = true;
                log("小提示：把 .minecraft 目录加进 Windows 安全中心的「排除项」，启动和加载会明显更快（只需设置一次）");
            }
            var psi = new ProcessStartInfo
            {
                FileName = Paths.JavawExe,
                Arguments = "@\"" + argFile + "\"",
                WorkingDirectory = instDir,
                UseShellExecute = false,
                CreateNoWindow = true
            };
            // The process is started with no window and its working directory set to the instance
            // folder.
            var p = Process.Start(psi);
            try
            {
                // Only these two config values change priority; any other value leaves the
                // default, and a failure to set it is ignored.
                switch (cfg.Priority)
                {
                    case "高于正常": p.PriorityClass = ProcessPriorityClass.AboveNormal; break;
                    case "高": p.PriorityClass = ProcessPriorityClass.High; break;
                }
            }
            catch { }
            // History and config are saved only after Process.Start returns, so a start failure
            // leaves them unchanged.
            cfg.PushUserHistory(username);
            cfg.Save();
            return p;
        }

        // options.txt：文件不存在时生成一次（语言 / FOV / 界面缩放 / 帧率上限 / 窗口模式 / version），
        // 之后永不改写。
        static void EnsureOptionsTxt(string instDir, string rootId)
        {
            string path = Path.Combine(instDir, "options.txt");
            // An existing file is never read or changed, so the player's own settings survive
            // every later launch.
            if (File.Exists(path)) return;
            string version = null; // 读原版 jar 内 version.json 的 world_version
            try
            {
                string jar = Path.Combine(Paths.VersionDir(rootId), rootId + ".jar");
                // Any failure opening the jar or reading version.json only leaves out the version
                // line; the file is still written.
                using (var z = System.IO.Compression.ZipFile.OpenRead(jar))
                {
                    var e = z.GetEntry("version.json");
                    if (e != null) using (var sr = new System.IO.StreamReader(e.Open(), Encoding.UTF8))
                        {
                            // Only a positive world_version is used; a missing or zero value adds
                            // no version line.
                            long wv = Json.Long(Json.Parse(sr.ReadToEnd()), "world_version");
                            if (wv > 0) version = wv.ToString();
                        }
                }
            }
            catch { }
            // Fixed starting values for a new instance; version is added last when it was found.
            var lines = new List<string> { "lang:zh_cn", "fov:0.5", "guiScale:0", "maxFps:120", "fullscreen:false" };
            if (version != null) lines.Add("version:" + version);
            File.WriteAllLines(path, lines.ToArray(), new UTF8Encoding(false));
        }
    }
}
