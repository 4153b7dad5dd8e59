using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Web.Script.Serialization;

namespace HugeLauncher
{
    /// <summary>Modrinth 搜索与资源/整合包安装。</summary>
    internal static class Modrinth
    {
        public const string ApiBase = "https://api.modrinth.com/v2";

        public class SearchHit
        {
            public string ProjectId;
            public string Slug;
            public string Title;
            public string Author;
            public string Description;
            public string IconUrl;
            public long Downloads;
        }

        public class MrFile
        {
            public string Url;
            public string Filename;
            public string Sha1;
            public long Size;
        }

        public class MrVersion
        {
            public string Id;
            public string Name;
            public string VersionNumber;
            public string VersionType;
            public List<string> GameVersions = new List<string>();
            public List<string> Loaders = new List<string>();
            public long Downloads;
            public string DatePublished;
            public List<string> RequiredDeps = new List<string>();
            public MrFile File;
        }

        /// <summary>按项目类型与游戏版本搜索。</summary>
        public static List<SearchHit> Search(string projectType, string query, string gameVersion, string loader = null)
        {
            // Outer facet groups are ANDed. For example, mod, 1.20.1 and fabric give
            // [["project_type:mod"],["versions:1.20.1"],["categories:fabric"]].
            string facets = "[[\"project_type:" + projectType + "\"]";
            if (!string.IsNullOrEmpty(gameVersion))
                facets += ",[\"versions:" + gameVersion + "\"]";
            // The loader is sent as a category facet and is left out for vanilla.
            if (!string.IsNullOrEmpty(loader) && loader != "vanilla")
                facets += ",[\"categories:" + loader + "\"]";
            facets += "]";
            // Returns at most 30 hits; a null query becomes an empty search.
            string url = ApiBase + "/search?limit=30&query=" + Uri.EscapeDataString(query ?? "") +
                         "&facets=" + Uri.EscapeDataString(facets);
            var resp = Json.Parse(Net.GetString(url));
            List<SearchHit> list = new List<SearchHit>();
            foreach (object o in Json.Arr(resp["hits"]))
            {
                var h = Json.Obj(o);
                SearchHit s = new SearchHit();
                s.ProjectId = Json.Str(h, "project_id");
                s.Slug = Json.Str(h, "slug");
                s.Title = Json.Str(h, "title");
                s.Author = Json.Str(h, "author");
                s.Description = Json.Str(h, "description");
                s.IconUrl = Json.Str(h, "icon_url");
                s.Downloads = Json.Long(h, "downloads");
                list.Add(s);
            }
            return list;
        }

        // ---------- 资源版本选择 ----------

        /// <summary>项目全部版本（原始 JSON）。</summary>
        private static ArrayList GetProjectVersions(string projectId)
        {
            JavaScriptSerializer ser = new JavaScriptSerializer();
            // Raised from the serializer's default limit, because version lists for large projects
            // can be very long.
            ser.MaxJsonLength = int.MaxValue;
            return ser.Deserialize<ArrayList>(Net.GetString(ApiBase + "/project/" + projectId + "/version"));
        }

        private static List<string> StrList(object arrObj)
        {
            List<string> r = new List<string>();
            ArrayList arr = Json.Arr(arrObj);
            if (arr != null)
                foreach (object o in arr) r.Add(o.ToString());
            return r;
        }

        /// <summary>匹配最佳版本：游戏版本与加载器都匹配时取最新的；否则取加载器匹配中最新的并标记 adjacent；都没有则返回 null。</summary>
        public static Dictionary<string, object> MatchVersion(string projectId, string gameVersion, string loader, out bool adjacent)
        {
            adjacent = false;
            Dictionary<string, object> best = null, fb = null;
            DateTime bestTime = DateTime.MinValue, fbTime = DateTime.MinValue;
            foreach (object o in GetProjectVersions(projectId))
            {
                var v = Json.Obj(o);
                var gv = StrList(v["game_versions"]);
                var ld = StrList(v["loaders"]);
                DateTime dt;
                // An unparseable date becomes MinValue. Selection needs a strictly later date, so
                // such a version is never chosen.
                if (!DateTime.TryParse(Json.Str(v, "date_published"), out dt)) dt = DateTime.MinValue;
                bool gOk = string.IsNullOrEmpty(gameVersion) || gv.Contains(gameVersion);
                // The loader passes when none is requested, it is vanilla, or the version lists no
                // loaders.
                bool lOk = string.IsNullOrEmpty(loader) || loader == "vanilla" || ld.Count == 0 || ld.Contains(loader);
                if (gOk && lOk)
                {
                    if (dt > bestTime) { bestTime = dt; best = v; }
                }
                else if (lOk)
                {
                    if (dt > fbTime) { fbTime = dt; fb = v; }
                }
            }
            if (best != null) return best;
            // Also set when fb is null; callers check for null before reading adjacent.
            adjacent = true;
            return fb;
        }

        /// <summary>项目全部可下载版本（按发布时间倒序）。</summary>
        public static List<MrVersion> GetVersionList(string projectId)
        {
            List<MrVersion> r = new List<MrVersion>();
            foreach (object o in GetProjectVersions(projectId))
            {
                var v = Json.Obj(o);
                MrVersion mv = new MrVersion();
                mv.Id = Json.Str(v, "id");
                mv.Name = Json.Str(v, "name");
                mv.VersionNumber = Json.Str(v, "version_number");
                mv.VersionType = Json.Str(v, "version_type");
                mv.GameVersions = StrList(v["game_versions"]);
                mv.Loaders = StrList(v["loaders"]);
                mv.Downloads = Json.Long(v, "downloads");
                mv.DatePublished = Json.Str(v, "date_published");
                ArrayList deps = Json.Arr(v["dependencies"]);
                if (deps != null)
                    foreach (object d in deps)
                    {
                        var dm = Json.Obj(d);
                        if (Json.Str(dm, "dependency_type") != "required") continue;
                        string pid = Json.Str(dm, "project_id");
                        if (!string.IsNullOrEmpty(pid)) mv.RequiredDeps.Add(pid);
                    }
                mv.File = PrimaryFile(v);
                r.Add(mv);
            }
            // Sorts newest first by ordinal comparison of the ISO date text. Versions missing a
            // date sort last.
            r.Sort(delegate(MrVersion a, MrVersion b) { return string.CompareOrdinal(b.DatePublished ?? "", a.DatePublished ?? ""); });
            return r;
        }

        /// <summary>按项目 ID 批量获取简要信息。</summary>
        public static List<SearchHit> GetProjects(List<string> ids)
        {
            List<SearchHit> r = new List<SearchHit>();
            if (ids == null || ids.Count == 0) return r;
            StringBuilder sb = new StringBuilder("[");
            for (int i = 0; i < ids.Count; i++)
            {
                if (i > 0) sb.Append(',');
                // Builds a JSON array such as ["a","b"], which is then URL-escaped as the ids
                // parameter.
                sb.Append('"').Append(ids[i]).Append('"');
            }
            sb.Append(']');
            JavaScriptSerializer ser = new JavaScriptSerializer();
            ser.MaxJsonLength = int.MaxValue;
            ArrayList arr = ser.Deserialize<ArrayList>(Net.GetString(ApiBase + "/projects?ids=" + Uri.EscapeDataString(sb.ToString())));
            foreach (object o in arr)
            {
                var p = Json.Obj(o);
                SearchHit s = new SearchHit();
                s.ProjectId = Json.Str(p, "id");
                s.Slug = Json.Str(p, "slug");
                s.Title = Json.Str(p, "title");
                s.Description = Json.Str(p, "description");
                s.IconUrl = Json.Str(p, "icon_url");
                s.Downloads = Json.Long(p, "downloads");
                r.Add(s);
            }
            return r;
        }

        private static MrFile PrimaryFile(Dictionary<string, object> version)
        {
            MrFile first = null;
            foreach (object f in Json.Arr(version["files"]))
            {
                var fm = Json.Obj(f);
                MrFile mf = new MrFile();
                mf.Url = Json.Str(fm, "url");
                mf.Filename = Json.Str(fm, "filename");
                mf.Size = Json.Long(fm, "size");
                mf.Sha1 = Json.Str(Json.Obj(fm["hashes"]), "sha1");
                if (first == null) first = mf;
                // A file flagged primary wins. Otherwise the first listed file is used, and null
                // is returned when there are no files.
                if (Json.Bool(fm, "primary", false)) return mf;
            }
            return first;
        }

        /// <summary>按 sha1 查 Modrinth 上同一文件的下载地址（导出整合包用）；查不到返回 null。</summary>
        public static string FileUrlBySha1(string sha1)
        {
            try
            {
                // A version can hold several files, so the one whose sha1 equals the lookup hash
                // supplies the URL. Any error returns null.
                foreach (object f in Json.Arr(Json.Parse(Net.GetString(ApiBase + "/version_file/" + sha1 + "?algorithm=sha1"))["files"]))
                    if (Json.Str(Json.Obj(Json.Obj(f)["hashes"]), "sha1") == sha1) return Json.Str(Json.Obj(f), "url");
            }
            catch { }
            return null;
        }

        /// <summary>从版本 ID（如 1.20.1-forge-47.2.0）判断加载器。</summary>
        public static string DetectLoader(string versionId)
        {
            string id = (versionId ?? "").ToLowerInvariant();
            // neoforge is checked before forge because "neoforge" contains "forge".
            if (id.Contains("neoforge")) return "neoforge";
            if (id.Contains("fabric")) return "fabric";
            if (id.Contains("forge")) return "forge";
            return "vanilla";
        }

        /// <summary>资源类型对应的实例子目录（mod/resourcepack/shader）。</summary>
        private static string SubDirForType(string projectType)
        {
            switch (projectType)
            {
                case "resourcepack": return "resourcepacks";
                case "shader": return "shaderpacks";
                default: return "mods";
            }
        }

        /// <summary>把相对路径拼到基准目录下，并确认结果仍位于该目录内。</summary>
        private static string ResolveInside(string baseDir, string rel)
        {
            // The trailing separator stops a sibling folder from passing the prefix check. For
            // example, base "C:\x\mods" rejects "..\mods2\a.jar".
            string root = Path.GetFullPath(baseDir).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            string full = Path.GetFullPath(Path.Combine(root, rel ?? ""));
            // Rejects "..\" escapes, rooted paths (Path.Combine keeps a rooted rel), and rel
            // values that resolve to the base itself.
            if (!full.StartsWith(root, StringComparison.OrdinalIgnoreCase))
                throw new Exception("非法的文件路径: " + rel);
            return full;
        }

        /// <summary>按版本匹配后下载主文件（mod 自动装必装前置）。</summary>
        public static string InstallResource(string projectType, string projectId,
            string gameVersion, string loader, string instanceName, Action<string> log, int depth = 0)
        {
            bool adjacent;
            var v = MatchVersion(projectId, gameVersion, loader, out adjacent);
            // null means no version passed the loader check.
            if (v == null) throw new HglException("HGL 找不到可用的游戏版本");
            if (adjacent) log("警告：没有完全适配的版本，将安装最近版本 " + Json.Str(v, "name"));
            MrFile mf = PrimaryFile(v);
            if (mf == null) throw new Exception("该版本没有可下载的文件");
            string dir = Paths.InstanceDir(instanceName);
            string target = ResolveInside(Path.Combine(dir, SubDirForType(projectType)), mf.Filename);
            Directory.CreateDirectory(Path.GetDirectoryName(target));
            log("下载 " + mf.Filename + " ...");
            // A negative return from DownloadFile means the download failed.
            if (Net.DownloadFile(new DownloadTask(mf.Url, target, mf.Sha1, mf.Size), null) < 0)
                throw new Exception("下载失败: " + mf.Filename);
            // Only mods pull in dependencies, using the same game version and loader as the
            // parent.
            if (projectType == "mod") InstallDependencies(v, gameVersion, loader, instanceName, log, depth);
            return Json.Str(v, "name");
        }

        /// <summary>安装前置模组（Modrinth required 依赖）。</summary>
        private static void InstallDependencies(Dictionary<string, object> version,
            string gameVersion, string loader, string instanceName, Action<string> log, int depth)
        {
            // Top level is depth 0, so dependencies are followed two levels down. This also stops
            // dependency cycles from recursing forever.
            if (depth >= 3) return;
            ArrayList deps = Json.Arr(version["dependencies"]);
            if (deps == null) return;
            foreach (object d in deps)
            {
                var dm = Json.Obj(d);
                if (Json.Str(dm, "dependency_type") != "required") continue;
                string pid = Json.Str(dm, "project_id");
                if (string.IsNullOrEmpty(pid)) continue;
                try
                {
                    log("安装依赖: " + pid);
                    InstallResource("mod", pid, gameVersion, loader, instanceName, log, depth + 1);
                }
                catch (Exception ex)
                {
                    log("依赖安装失败（跳过）: " + ex.Message);
                }
            }
        }

        /// <summary>把已确定的指定版本安装到实例目录（资源版本选择用）。</summary>
        public static string InstallResourceFile(string projectType,
            MrVersion v, string gameVersion, string loader, string instanceName, Action<string> log)
        {
            if (v == null || v.File == null) throw new Exception("该版本没有可下载的文件");
            if (projectType == "mod")
            {
                // These are warnings only; the file is installed anyway.
                if (!string.IsNullOrEmpty(gameVersion) && v.GameVersions.Count > 0 && !v.GameVersions.Contains(gameVersion))
                    log("警告：该文件未标注适配游戏版本 " + gameVersion);
                if (!string.IsNullOrEmpty(loader) && loader != "vanilla" && v.Loaders.Count > 0 && !v.Loaders.Contains(loader))
                    log("警告：该文件未标注适配加载器 " + loader);
            }
            MrFile mf = v.File;
            string dir = Paths.InstanceDir(instanceName);
            string target = ResolveInside(Path.Combine(dir, SubDirForType(projectType)), mf.Filename);
            Directory.CreateDirectory(Path.GetDirectoryName(target));
            log("下载 " + mf.Filename + " ...");
            if (Net.DownloadFile(new DownloadTask(mf.Url, target, mf.Sha1, mf.Size), null) < 0)
                throw new Exception("下载失败: " + mf.Filename);
            if (projectType == "mod" && v.RequiredDeps.Count > 0)
                foreach (string pid in v.RequiredDeps)
                {
                    // Starts at depth 1, so from here the dependency chain is one level shorter
                    // than from InstallResource at depth 0.
                    try { log("安装依赖: " + pid); InstallResource("mod", pid, gameVersion, loader, instanceName, log, 1); }
                    catch (Exception ex) { log("依赖安装失败（跳过）: " + ex.Message); }
                }
            // Display name: the version name, then the version number, then the file name.
            return v.Name ?? v.VersionNumber ?? mf.Filename;
        }

        // ---------- 整合包 ----------

        /// <summary>安装 Modrinth 整合包。</summary>
        public static string InstallModpack(string projectId, string packName, Action<StepEvent> report)
        {
            report(StepEvent.Start(0, "解析整合包信息"));
            bool adjacent;
            // With no game version or loader, every version qualifies and the newest one wins.
            var v = MatchVersion(projectId, null, null, out adjacent);
            if (v == null) throw new HglException("HGL 找不到可用的游戏版本");
            MrFile mf = PrimaryFile(v);
            if (mf == null) throw new Exception("整合包没有可下载的文件");
            report(StepEvent.Done(0, true, null));
            return InstallModpackCore(mf, packName, report);
        }

        /// <summary>安装指定的整合包 Modrinth 版本。</summary>
        public static string InstallModpackFile(MrVersion v, string packName, Action<StepEvent> report)
        {
            if (v == null || v.File == null) throw new Exception("整合包没有可下载的文件");
            return InstallModpackCore(v.File, packName, report);
        }

        /// <summary>下载 mrpack、校验游戏版本就绪、并行下载文件、应用 overrides。</summary>
        private static string InstallModpackCore(MrFile mf, string packName, Action<StepEvent> report)
        {
            report(StepEvent.Start(1, "下载整合包 " + mf.Filename));
            string tempDir = Path.Combine(Paths.McDir, "temp");
            Directory.CreateDirectory(tempDir);
            string packPath = ResolveInside(tempDir, mf.Filename);
            if (Net.DownloadFile(new DownloadTask(mf.Url, packPath, mf.Sha1, mf.Size), null) < 0)
                throw new Exception("整合包下载失败");
            report(StepEvent.Done(1, true, null));

            report(StepEvent.Start(2, "解析整合包清单"));
            Dictionary<string, object> index;
            using (ZipArchive zip = ZipFile.OpenRead(packPath))
            {
                ZipArchiveEntry idx = zip.GetEntry("modrinth.index.json");
                if (idx == null) throw new Exception("不是有效的 Modrinth 整合包");
                using (StreamReader r = new StreamReader(idx.Open(), Encoding.UTF8))
                    index = Json.Parse(r.ReadToEnd());
            }
            string name = string.IsNullOrEmpty(packName) ? Json.Str(index, "name") : packName;
            // Characters not allowed in file names become '_'.
            foreach (char c in Path.GetInvalidFileNameChars()) name = name.Replace(c, '_');
            string instanceDir = Paths.InstanceDir(name);
            Directory.CreateDirectory(instanceDir);
            report(StepEvent.Done(2, true, null));

            // 校验整合包依赖的游戏/加载器版本，并记住启动版本 id
            object depsObj;
            Dictionary<string, object> deps = index.TryGetValue("dependencies", out depsObj) ? Json.Obj(depsObj) : null;
            string mcVer = Json.Str(deps, "minecraft");
            // The game version must already be installed; this installer does not install it.
            if (mcVer == null || !GameCore.IsVersionReady(mcVer))
                throw new HglException("该整合包需要游戏版本 " + (mcVer ?? "?") + "，请先在版本选择中安装它");
            string launchId = mcVer;
            string fabricVer = Json.Str(deps, "fabric-loader");
            if (fabricVer != null)
            {
                // Tries "<mc>-fabric-<ver>" first, then "fabric-loader-<ver>-<mc>"; whichever is
                // chosen is checked again below.
                launchId = mcVer + "-fabric-" + fabricVer;
                if (!GameCore.IsVersionReady(launchId))
                    launchId = "fabric-loader-" + fabricVer + "-" + mcVer;
            }
            // Each loader found overwrites launchId, and the later one in this list wins. For
            // example, 1.20.1 with forge 47.2.0 gives "1.20.1-forge-47.2.0".
            foreach (string loader in new[] { "forge", "neoforge", "quilt" })
            {
                string loaderVer = Json.Str(deps, loader == "quilt" ? "quilt-loader" : loader);
                if (loaderVer != null) launchId = mcVer + "-" + loader + "-" + loaderVer;
            }
            if (!GameCore.IsVersionReady(launchId))
                throw new HglException("该整合包需要 " + launchId + "，请先在版本选择中安装对应版本与加载器");

            report(StepEvent.Start(3, "下载整合包内容"));
            ArrayList files = Json.Arr(index["files"]);
            List<DownloadTask> tasks = new List<DownloadTask>();
            foreach (object o in files)
            {
                var fm = Json.Obj(o);
                ArrayList urls = Json.Arr(fm["downloads"]);
                // Entries without download URLs are skipped, and only the first URL is used.
                if (urls == null || urls.Count == 0) continue;
                string rel = Json.Str(fm, "path").Replace('/', Path.DirectorySeparatorChar);
                // Paths from the index are kept inside the instance directory.
                tasks.Add(new DownloadTask(urls[0].ToString(), ResolveInside(instanceDir, rel),
                    Json.Str(Json.Obj(fm["hashes"]), "sha1"), Json.Long(fm, "fileSize")));
            }
            DownloadPool pool = new DownloadPool(tasks, (d, t, m) => report(StepEvent.Prog(3, d, t, m)));
            // Runs 16 downloads in parallel. Any failure throws before overrides are applied and
            // before the id file is written.
            List<string> fail = pool.Run(16);
            if (fail.Count > 0) { report(StepEvent.Done(3, false, fail[0])); throw new Exception("有 " + fail.Count + " 个文件下载失败"); }
            report(StepEvent.Done(3, true, null));

            report(StepEvent.Start(4, "应用覆盖文件"));
            using (ZipArchive zip = ZipFile.OpenRead(packPath))
            {
                foreach (ZipArchiveEntry e in zip.Entries)
                {
                    // Only entries under "overrides/" are applied.
                    if (!e.FullName.StartsWith("overrides/")) continue;
                    string rel = e.FullName.Substring("overrides/".Length);
                    if (rel.Length == 0) continue;
                    string target = ResolveInside(instanceDir, rel.Replace('/', Path.DirectorySeparatorChar));
                    // A name ending in "/" is a directory entry.
                    if (e.FullName.EndsWith("/")) Directory.CreateDirectory(target);
                    else
                    {
                        Directory.CreateDirectory(Path.GetDirectoryName(target));
                        // Overrides run after the downloads and overwrite, so an override replaces
                        // a downloaded file with the same path.
                        e.ExtractToFile(target, true);
                    }
                }
            }
            // Deleting the temporary pack is best-effort.
            try { File.Delete(packPath); } catch { }
            report(StepEvent.Done(4, true, null));

            // 记录启动版本 id
            File.WriteAllText(Path.Combine(instanceDir, "hgl-instance.txt"), launchId, new UTF8Encoding(false));
            report(StepEvent.LogLine("整合包安装完成: " + name + " (启动版本: " + launchId + ")"));
            return name;
        }

        /// <summary>从实例目录读取记住的启动版本 id。</summary>
        public static string GetInstanceLaunchId(string instanceName)
        {
            try
            {
                string f = Path.Combine(Paths.InstanceDir(instanceName), "hgl-instance.txt");
                // The value is trimmed; null is returned when the file is missing or unreadable.
                if (File.Exists(f)) return File.ReadAllText(f, Encoding.UTF8).Trim();
            }
            catch { }
            return null;
        }
    }
}
