/*
 * Lists and installs mod loaders on top of a base game version that is already installed. The list
 * methods read Fabric meta JSON or Maven metadata XML and sort the Maven results newest first with
 * CompareVersion. A Fabric install fetches a ready profile. Forge and NeoForge download an
 * installer jar, write its version JSON through WriteVersionJson, extract its bundled maven/
 * libraries and, for newer installers, run its processors with java. Each stage reports StepEvents
 * numbered 4 to 6 through the caller's report callback and reports Done(false) before throwing on
 * failure.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Web.Script.Serialization;
using System.Xml;

namespace HugeLauncher
{
    // Forge / NeoForge / Fabric：版本列表与安装。步骤序号接在原版安装的 0-3 之后。
    internal static class Loaders
    {
        public const string FabricMeta = "https://meta.fabricmc.net/v2/versions/loader/";
        public const string ForgeMaven = "https://maven.minecraftforge.net/net/minecraftforge/forge/";
        public const string NeoForgeMaven = "https://maven.neoforged.net/releases/net/neoforged/neoforge/";

        public class LoaderVersion
        {
            public string Version { get; set; }
            public string Label { get; set; }   // 显示文字，可为空（显示 Version）
        }

        static readonly JavaScriptSerializer ser = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };

        // ---------- 版本列表（新的在前） ----------

        public static List<LoaderVersion> GetFabricLoaderList(string mcVersion)
        {
            var r = new List<LoaderVersion>();
            // Fabric's list is a JSON array whose items each hold a loader object; the order is
            // kept as served, with no sorting here.
            var arr = Json.Arr(ser.DeserializeObject(Net.GetString(FabricMeta + mcVersion)));
            if (arr == null) return r;
            foreach (object o in arr)
            {
                var loader = Json.Obj(Json.Obj(o)["loader"]);
                string v = Json.Str(loader, "version");
                if (v == null) continue;
                // A loader with no stable flag counts as stable and gets an empty Label; an
                // unstable one gets its version plus a beta suffix.
                r.Add(new LoaderVersion { Version = v, Label = Json.Bool(loader, "stable", true) ? "" : v + "（测试版）" });
            }
            return r;
        }

        public static List<LoaderVersion> GetForgeVersions(string mcVersion)
        {
            var r = new List<LoaderVersion>();
            foreach (string v in MavenVersions(ForgeMaven + "maven-metadata.xml"))
                if (v.StartsWith(mcVersion + "-")) r.Add(new LoaderVersion { Version = v.Substring(mcVersion.Length + 1), Label = "" });
            SortNewestFirst(r);
            return r;
        }

        // NeoForge 版本号 20.4.x 对应 1.20.4，21.0.x 对应 1.21
        public static List<LoaderVersion> GetNeoForgeVersions(string mcVersion)
        {
            var r = new List<LoaderVersion>();
            string[] p = mcVersion.Split('.');
            // Only 1.x game versions map to a prefix; any other version returns an empty list.
            if (p.Length < 2 || p[0] != "1") return r;
            // E.g. 1.20.4 gives the prefix 20.4. and 1.21 gives 21.0., so 20.4.237 matches the
            // first.
            string prefix = p[1] + "." + (p.Length > 2 ? p[2] : "0") + ".";
            foreach (string v in MavenVersions(NeoForgeMaven + "maven-metadata.xml"))
                if (v.StartsWith(prefix)) r.Add(new LoaderVersion { Version = v, Label = "" });
            SortNewestFirst(r);
            return r;
        }

        static List<string> MavenVersions(string url)
        {
            var doc = new XmlDocument();
            doc.LoadXml(Net.GetString(url));
            var r = new List<string>();
            // Reads every version element of the Maven metadata, trimmed; network and XML errors
            // go up to the caller.
            foreach (XmlNode n in doc.SelectNodes("/metadata/versioning/versions/version")) r.Add(n.InnerText.Trim());
            return r;
        }

        static void SortNewestFirst(List<LoaderVersion> list)
        {
            // The arguments are swapped so that the ascending comparison gives descending order.
            list.Sort(delegate(LoaderVersion a, LoaderVersion b) { return CompareVersion(b.Version, a.Version); });
        }

        static int CompareVersion(string a, string b)
        {
            // Splits on dots and dashes and compares segment by segment: as numbers when both
            // sides parse as ints, by ordinal comparison otherwise. A missing segment counts as
            // "0", so 47.2.10 beats 47.2.9 and 1.0 equals 1.0.0.
            string[] x = a.Split('.', '-'), y = b.Split('.', '-');
            for (int i = 0; i < Math.Max(x.Length, y.Length); i++)
            {
                string s = i < x.Length ? x[i] : "0", t = i < y.Length ? y[i] : "0";
                int m, n;
                int c = int.TryParse(s, out m) && int.TryParse(t, out n) ? m.CompareTo(n) : string.CompareOrdinal(s, t);
                if (c != 0) return c;
            }
            return 0;
        }

        // ---------- 安装 ----------

        public static string InstallFabric(string mcVersion, string loaderVersion, Action<StepEvent> report)
        {
            // Fabric's profile JSON is written directly as the version JSON, so no installer or
            // processor step follows.
            report(StepEvent.Start(4, "获取 Fabric " + loaderVersion + " 配置"));
            Dictionary<string, object> profile;
            try { profile = Json.Parse(Net.GetString(FabricMeta + mcVersion + "/" + loaderVersion + "/profile/json")); }
            catch (Exception ex) { report(StepEvent.Done(4, false, ex.Message)); throw new Exception("获取 Fabric 配置失败: " + ex.Message); }
            // The base id looks like 1.20.1-fabric-0.15.0 before GameCore.NextAvailableId picks
            // the final id.
            string id = WriteVersionJson(profile, mcVersion + "-fabric-" + loaderVersion, mcVersion);
            report(StepEvent.Done(4, true, null));
            // No extra library list is passed; libraries come only from the new version JSON
            // through GameCore.EnsureLibraries.
            DownloadLibraries(5, id, null, report);
            return id;
        }

        public static string InstallForge(string mcVersion, string loaderVersion, Action<StepEvent> report)
        {
            string full = mcVersion + "-" + loaderVersion;
            // E.g. 1.20.1 with 47.2.0 downloads forge-1.20.1-47.2.0-installer.jar from the
            // 1.20.1-47.2.0 folder and installs under the base id 1.20.1-forge-47.2.0.
            return InstallFromInstaller(ForgeMaven + full + "/forge-" + full + "-installer.jar",
                mcVersion, mcVersion + "-forge-" + loaderVersion, "Forge " + loaderVersion, report);
        }

        public static string InstallNeoForge(string mcVersion, string loaderVersion, Action<StepEvent> report)
        {
            return InstallFromInstaller(NeoForgeMaven + loaderVersion + "/neoforge-" + loaderVersion + "-installer.jar",
                mcVersion, mcVersion + "-neoforge-" + loaderVersion, "NeoForge " + loaderVersion, report);
        }

        static string InstallFromInstaller(string url, string mcVersion, string baseId, string title, Action<StepEvent> report)
        {
            // 4) 安装器
            report(StepEvent.Start(4, "下载 " + title + " 安装器"));
            // The installer is kept under .minecraft/temp; processors later receive this path as
            // {INSTALLER}.
            string installer = Path.Combine(Paths.McDir, "temp", Path.GetFileName(url));
            var it = new DownloadTask(url, installer, null, 0);
            it.Mirror = GameCore.BmclOf(url);
            // DownloadFile tries the primary URL, then the mirror, and returns -1 when both fail.
            if (Net.DownloadFile(it, null) < 0)
            {
                report(StepEvent.Done(4, false, "安装器下载失败"));
                throw new Exception(title + " 安装器下载失败: " + url);
            }
            string id;
            Dictionary<string, object> profile;
            try
            {
                using (var zip = ZipFile.OpenRead(installer))
                {
                    profile = Json.Parse(ReadEntry(zip, "install_profile.json"));
                    if (profile == null) throw new Exception("安装器里没有 install_profile.json");
                    object installObj;
                    // An install key marks the older installer layout; without it, the newer
                    // layout with processors is assumed.
                    if (profile.TryGetValue("install", out installObj))
                    {
                        // 旧版安装器：versionInfo 即版本 json，install.path 是 universal jar
                        var install = Json.Obj(installObj);
                        id = WriteVersionJson(Json.Obj(profile["versionInfo"]), baseId, mcVersion);
                        // install.path is a Maven coordinate turned into a path under libraries,
                        // and the universal jar is copied there from the zip entry named by
                        // install.filePath.
                        string lib = Path.Combine(Paths.LibrariesDir, GameCore.MavenPath(Json.Str(install, "path")).Replace('/', Path.DirectorySeparatorChar));
                        Directory.CreateDirectory(Path.GetDirectoryName(lib));
                        zip.GetEntry(Json.Str(install, "filePath")).ExtractToFile(lib, true);
                        // Clearing profile marks the older layout: step 5 then gets no extra
                        // libraries, and step 6 is skipped.
                        profile = null;
                    }
                    else
                    {
                        // The name of the version JSON entry comes from the json field, defaulting
                        // to /version.json; the leading slash is stripped because zip entry names
                        // have none.
                        string versionEntry = (Json.Str(profile, "json") ?? "/version.json").TrimStart('/');
                        id = WriteVersionJson(Json.Parse(ReadEntry(zip, versionEntry)), baseId, mcVersion);
                    }
                    // maven/ 下自带的库
                    foreach (var e in zip.Entries)
                    {
                        // Copies the bundled libraries, dropping the six-character maven/ prefix,
                        // so maven/a/b.jar lands at libraries/a/b.jar; existing files are
                        // overwritten and directory entries are skipped.
                        if (!e.FullName.StartsWith("maven/") || e.FullName.EndsWith("/")) continue;
                        string dest = Path.Combine(Paths.LibrariesDir, e.FullName.Substring(6).Replace('/', Path.DirectorySeparatorChar));
                        Directory.CreateDirectory(Path.GetDirectoryName(dest));
                        e.ExtractToFile(dest, true);
                    }
                }
            }
            catch (Exception ex)
            {
                // Any failure while reading the installer, including the exceptions thrown above,
                // is reported on step 4 and rethrown with the title.
                report(StepEvent.Done(4, false, ex.Message));
                throw new Exception(title + " 安装器解析失败: " + ex.Message);
            }
            report(StepEvent.Done(4, true, null));

            // 5) 依赖库（版本 json + install_profile）
            DownloadLibraries(5, id, profile == null ? null : Json.Arr(profile["libraries"]), report);
            if (profile == null) return id;

            // 6) 客户端处理器
            report(StepEvent.Start(6, "运行 " + title + " 安装处理器"));
            // Processor jars and classpaths point into the libraries fetched in step 5, so this
            // runs only after that step succeeds.
            try { RunProcessors(profile, mcVersion, installer); }
            catch (Exception ex)
            {
                report(StepEvent.Done(6, false, ex.Message));
                throw new Exception(title + " 处理器运行失败: " + ex.Message);
            }
            report(StepEvent.Done(6, true, null));
            return id;
        }

        static string ReadEntry(ZipArchive zip, string name)
        {
            var e = zip.GetEntry(name);
            if (e == null) return null;
            using (var r = new StreamReader(e.Open(), Encoding.UTF8)) return r.ReadToEnd();
        }

        // 写入 {id}/{id}.json，id 与 inheritsFrom 改成启动器的命名
        static string WriteVersionJson(Dictionary<string, object> json, string baseId, string mcVersion)
        {
            // The dictionary passed in is changed in place: id becomes the free launcher id and
            // inheritsFrom the base game version, so the loader JSON builds on the installed base
            // version JSON.
            string id = GameCore.NextAvailableId(baseId);
            json["id"] = id;
            json["inheritsFrom"] = mcVersion;
            string dir = Paths.VersionDir(id);
            Directory.CreateDirectory(dir);
            File.WriteAllText(Path.Combine(dir, id + ".json"), ser.Serialize(json), new UTF8Encoding(false));
            return id;
        }

        static void DownloadLibraries(int step, string id, ArrayList extra, Action<StepEvent> report)
        {
            report(StepEvent.Start(step, "下载加载器依赖库"));
            try
            {
                if (extra != null)
                {
                    var tasks = new List<DownloadTask>();
                    foreach (object o in extra)
                    {
                        var t = GameCore.LibToTask(Json.Obj(o));
                        // Only entries that have a URL and whose file does not exist yet are
                        // queued; pool workers still check the size or SHA-1 before downloading.
                        if (t != null && !string.IsNullOrEmpty(t.Url) && !File.Exists(t.Dest)) tasks.Add(t);
                    }
                    // Uses sixteen threads; progress events carry the files done, the file count
                    // and MB/s for this step.
                    var fails = new DownloadPool(tasks, (d, tot, m) => report(StepEvent.Prog(step, d, tot, m))).Run(16);
                    // Any failed file ends the step with the failure count and the first message.
                    if (fails.Count > 0) throw new Exception("有 " + fails.Count + " 个库文件下载失败: " + fails[0]);
                }
                // Runs even when extra is null, handing the libraries of the written version JSON
                // to GameCore.EnsureLibraries.
                GameCore.EnsureLibraries(id, (d, tot, m) => report(StepEvent.Prog(step, d, tot, m)));
            }
            catch (Exception ex)
            {
                report(StepEvent.Done(step, false, ex.Message));
                // Done(false) is reported first; the bare throw then passes the original exception
                // on unchanged.
                throw;
            }
            report(StepEvent.Done(step, true, null));
        }

        // [group:artifact:version[:classifier][@ext]] -> 库文件路径
        static string LibPath(string coord)
        {
            string ext = "jar";
            int at = coord.IndexOf('@');
            // An @ at position 0 is not taken as an extension marker; a:b:1:c@zip gives the
            // extension zip.
            if (at > 0) { ext = coord.Substring(at + 1); coord = coord.Substring(0, at); }
            string p = GameCore.MavenPath(coord);
            // Replaces the last three characters of the path from GameCore.MavenPath, which this
            // code takes to be jar, with the requested extension, so .jar becomes .zip.
            p = p.Substring(0, p.Length - 3) + ext;
            return Path.Combine(Paths.LibrariesDir, p.Replace('/', Path.DirectorySeparatorChar));
        }

        static void RunProcessors(Dictionary<string, object> profile, string mcVersion, string installer)
        {
            string tmp = Path.Combine(Paths.McDir, "temp", "installer-data");
            // Placeholder tokens to replace in processor arguments; {SIDE} is always client, and
            // {MINECRAFT_JAR} points at the base version's jar.
            var data = new Dictionary<string, string>
            {
                { "{SIDE}", "client" },
                { "{MINECRAFT_JAR}", Path.Combine(Paths.VersionDir(mcVersion), mcVersion + ".jar") },
                { "{MINECRAFT_VERSION}", mcVersion },
                { "{ROOT}", Paths.McDir },
                { "{INSTALLER}", installer },
                { "{LIBRARY_DIR}", Paths.LibrariesDir }
            };
            var dataObj = Json.Obj(profile.ContainsKey("data") ? profile["data"] : null);
            if (dataObj != null)
                using (var zip = ZipFile.OpenRead(installer))
                    foreach (var kv in dataObj)
                    {
                        // Each data entry holds values per side; only the client value is used,
                        // and entries without one are skipped.
                        string v = Json.Str(Json.Obj(kv.Value), "client");
                        if (v == null) continue;
                        // Bracketed values are library coordinates, quoted values are literals,
                        // and values starting with / are files inside the installer; any other
                        // value is used as written.
                        if (v.StartsWith("[")) v = LibPath(v.Trim('[', ']'));
                        else if (v.StartsWith("'")) v = v.Trim('\'');
                        else if (v.StartsWith("/"))
                        {
                            // 安装器内的数据文件，解压到临时目录
                            string dest = Path.Combine(tmp, v.TrimStart('/').Replace('/', Path.DirectorySeparatorChar));
                            Directory.CreateDirectory(Path.GetDirectoryName(dest));
                            // The zip entry name is the path without its leading slash.
                            zip.GetEntry(v.TrimStart('/')).ExtractToFile(dest, true);
                            v = dest;
                        }
                        // Keys are stored in braces, so key X becomes {X}, to match the tokens in
                        // the arguments.
                        data["{" + kv.Key + "}"] = v;
                    }

            var procs = Json.Arr(profile.ContainsKey("processors") ? profile["processors"] : null);
            if (procs == null) return;
            foreach (object po in procs)
            {
                var p = Json.Obj(po);
                var sides = Json.Arr(p.ContainsKey("sides") ? p["sides"] : null);
                // A processor without a sides list runs; one with a list runs only if the list
                // names client.
                if (sides != null && !sides.Contains("client")) continue;
                string jar = LibPath(Json.Str(p, "jar"));
                // The processor jar comes first on the classpath, followed by its declared
                // classpath coordinates.
                var cp = new List<string> { jar };
                var cpArr = Json.Arr(p.ContainsKey("classpath") ? p["classpath"] : null);
                if (cpArr != null) foreach (object c in cpArr) cp.Add(LibPath(c.ToString()));
                string mainClass = MainClassOf(jar);
                if (mainClass == null) throw new Exception("处理器没有 Main-Class: " + jar);

                var args = new StringBuilder();
                // Entries are joined with the platform path separator, and the classpath is quoted
                // if it contains a space.
                args.Append("-cp ").Append(Quote(string.Join(Path.PathSeparator.ToString(), cp.ToArray()))).Append(' ').Append(mainClass);
                var argArr = Json.Arr(p.ContainsKey("args") ? p["args"] : null);
                if (argArr != null)
                    foreach (object ao in argArr)
                    {
                        string a = ao.ToString();
                        // An argument that is a whole coordinate becomes a library path; other
                        // arguments get every data token replaced, e.g. {ROOT}/x becomes the
                        // .minecraft path followed by /x.
                        if (a.StartsWith("[") && a.EndsWith("]")) a = LibPath(a.Substring(1, a.Length - 2));
                        else foreach (var kv in data) a = a.Replace(kv.Key, kv.Value);
                        args.Append(' ').Append(Quote(a));
                    }
                // Runs java.exe from the runtime directory, with .minecraft as the working
                // directory and no window.
                var psi = new ProcessStartInfo(Paths.JavaExe, args.ToString())
                {
                    UseShellExecute = false,
                    CreateNoWindow = true,
                    WorkingDirectory = Paths.McDir,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true
                };
                using (var proc = Process.Start(psi))
                {
                    // stderr is read asynchronously while stdout is drained, so neither redirected
                    // pipe fills up and stalls the process.
                    var err = proc.StandardError.ReadToEndAsync();
                    proc.StandardOutput.ReadToEnd();
                    proc.WaitForExit();
                    // A nonzero exit code stops the whole install; processors run in list order,
                    // so later ones are not started.
                    if (proc.ExitCode != 0) throw new Exception(mainClass + " 退出码 " + proc.ExitCode + " " + err.Result);
                }
            }
        }

        static string Quote(string s) { return s.IndexOf(' ') >= 0 ? "\"" + s + "\"" : s; }

        static string MainClassOf(string jar)
        {
            using (var zip = ZipFile.OpenRead(jar))
            {
                string mf = ReadEntry(zip, "META-INF/MANIFEST.MF");
                if (mf == null) return null;
                foreach (string line in mf.Split('\n'))
                    if (line.StartsWith("Main-Class:")) return line.Substring(11).Trim();
            }
            return null;
        }
    }
}
