/*
 * Registers a fixed set of AI-callable launcher tools, publishes their JSON schemas for a
 * chat/completions tools array, and turns each tool call into a scripted sequence of ScriptStep
 * animations and actions. The static constructor fills the ordered list and the name map once.
 * SchemasForApi reads the list, and Find reads the map when the model names a tool. Each
 * BuildScript reads its arguments with ArgStr or ArgLong and returns steps that move the camera,
 * navigate pages, do the work in Run steps and then speak a result that those Run steps stored.
 * Pages are reached through SteveDirector.PageFinder, UI work is marshalled with OnUi and OnUiGet,
 * and Cfg supplies the selected version and stores memory and theme changes.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using HugeLauncher.Ui;
using HugeLauncher.Ui.Pages;

namespace HugeLauncher.Ai
{
    // ═══════════ AI 工具注册表 + 脚本构造器 ═══════════
    // 每个工具由 BuildScript 构造动画脚本 List<ScriptStep>；
    // 实际动作在 ScriptStep.Run 里执行，需要界面线程的操作经 OnUi / OnUiGet 转发；
    // 破坏性动作通过 NeedConfirm / NeedConfirmIf + ConfirmText 先向用户确认。

    internal static class AiTools
    {
        /// <summary>
        /// Launcher configuration assigned from outside this class. Every use here null-checks it:
        /// a null Cfg either reports an error message or skips saving.
        /// </summary>
        public static Config Cfg;

        /// <summary>
        /// Keeps registration order, so SchemasForApi lists the tools in the order the static
        /// constructor calls the Register methods.
        /// </summary>
        static readonly List<AiTool> tools = new List<AiTool>();
        /// <summary>
        /// Lookup for Find, keyed by AiTool.Name exactly as registered. The default dictionary
        /// comparer is case-sensitive, so the model must use the exact name.
        /// </summary>
        static readonly Dictionary<string, AiTool> byName = new Dictionary<string, AiTool>();

        /// <summary>
        /// Runs once before the class is first used. These 15 calls add 16 tools, because
        /// RegisterFixTools registers two, and this order is the order the model sees.
        /// </summary>
        static AiTools()
        {
            RegisterSearch();
            RegisterInstallResource();
            RegisterListVersions();
            RegisterDownloadGame();
            RegisterLaunchGame();
            RegisterSetMemory();
            RegisterSetTheme();
            RegisterListServers();
            RegisterStartServer();
            RegisterStopServer();
            RegisterReadServerConsole();
            RegisterSendServerCommand();
            RegisterReadCrash();
            RegisterFixTools();
            RegisterRepairGameFiles();
        }

        // ─────────── 注册表 ───────────
        public static AiTool Find(string name)
        {
            AiTool t;
            // A null name or an unregistered name yields null instead of throwing, so the caller
            // must handle an unknown tool name coming from the model.
            return name != null && byName.TryGetValue(name, out t) ? t : null;
        }

        /// <summary>发给模型 tools[] 的 schema 列表（chat/completions 格式）。</summary>
        public static List<Dictionary<string, object>> SchemasForApi()
        {
            // Each tool becomes {"type":"function","function":{name, description, parameters}}.
            // The parameters entry is the same dictionary object that Schema() built for that
            // tool.
            var list = new List<Dictionary<string, object>>();
            foreach (var t in tools)
            {
                var fn = new Dictionary<string, object>();
                fn["name"] = t.Name;
                fn["description"] = t.Description;
                fn["parameters"] = t.Schema;
                var entry = new Dictionary<string, object>();
                entry["type"] = "function";
                entry["function"] = fn;
                list.Add(entry);
            }
            return list;
        }

        // 参数 schema 构造小工具：string / number / integer / boolean
        static Dictionary<string, object> Prop(string type, string desc, string enumCsv)
        {
            var p = new Dictionary<string, object>();
            p["type"] = type;
            p["description"] = desc;
            // The enum list is a plain comma split with no trimming. "a,b" gives ["a","b"], but
            // "a, b" would keep the leading space in " b".
            if (enumCsv != null) p["enum"] = new List<string>(enumCsv.Split(','));
            return p;
        }

        /// <summary>
        /// Builds a JSON-schema object of type object. Each row is {name, type, description} with
        /// an optional fourth comma-separated enum list, and a repeated name keeps its last row.
        /// Required names are copied as given, without checking that they appear in props.
        /// </summary>
        static Dictionary<string, object> Schema(string[][] props, params string[] required)
        {
            // props: 每项 {name, type, desc[, enumCsv]}
            var properties = new Dictionary<string, object>();
            foreach (var p in props) properties[p[0]] = Prop(p[1], p[2], p.Length > 3 ? p[3] : null);
            var root = new Dictionary<string, object>();
            root["type"] = "object";
            root["properties"] = properties;
            root["required"] = new List<string>(required);
            return root;
        }

        // 从工具实参字典取字符串（缺省或空白时返回 null）
        static string ArgStr(Dictionary<string, object> args, string key)
        {
            // Any value is converted with ToString, so a numeric argument comes back as its text.
            // Missing keys, null values and whitespace-only strings all collapse to null, which
            // lets callers write ?? for defaults.
            object o;
            if (args != null && args.TryGetValue(key, out o) && o != null)
            {
                var s = o.ToString().Trim();
                if (s.Length > 0) return s;
            }
            return null;
        }
        /// <summary>
        /// Parses the value's text as a whole number. A missing key, a null value, or text such as
        /// "2.5" or "2g" returns def instead; for example set_memory passes -1, which its range
        /// check then rejects.
        /// </summary>
        static long ArgLong(Dictionary<string, object> args, string key, long def)
        {
            object o;
            if (args != null && args.TryGetValue(key, out o) && o != null)
            {
                long v;
                if (long.TryParse(o.ToString(), out v)) return v;
            }
            return def;
        }

        /// <summary>
        /// Adds the tool to both the ordered list and the name map. It is only called from the
        /// Register* methods run by the static constructor.
        /// </summary>
        static void Register(AiTool t)
        {
            tools.Add(t);
            byName[t.Name] = t;
        }

        /// <summary>按界面控件名取元素，让镜头看过去。</summary>
        static ScriptStep Gaze(string uiMapKey)
        {
            // The lookup is wrapped in a lambda, so UiMap.Find runs when the step executes, after
            // earlier Navigate steps have changed the page, not when the script is built.
            return ScriptStep.LookAt(() => UiMap.Find(uiMapKey));
        }

        // ─────────── 跨线程小工具 ───────────

        /// <summary>必要时 Dispatch 到 UI 线程执行。</summary>
        static void OnUi(Action a)
        {
            var app = Application.Current;
            // With no WPF Application (Application.Current is null), or when already on the
            // dispatcher thread, the action runs inline. Otherwise Dispatcher.Invoke runs it
            // synchronously on the UI thread and blocks the caller until it returns, so later code
            // in the same Run step sees its effects.
            if (app == null || app.Dispatcher.CheckAccess()) a();
            else app.Dispatcher.Invoke(a);
        }
        /// <summary>
        /// Same dispatch rule as OnUi, but returns the function's value. Run, Wait and LookAt
        /// callbacks use it to read page state that belongs to the UI thread.
        /// </summary>
        static T OnUiGet<T>(Func<T> f)
        {
            var app = Application.Current;
            if (app == null || app.Dispatcher.CheckAccess()) return f();
            return app.Dispatcher.Invoke(new Func<T>(f));
        }

        /// <summary>
        /// Returns null when no page finder is installed or the registered page is not a
        /// PageDownloadInstall. Callers treat null as not ready.
        /// </summary>
        static PageDownloadInstall InstallPage()
        {
            var f = SteveDirector.PageFinder;
            return f == null ? null : f("download:install") as PageDownloadInstall;
        }

        /// <summary>
        /// Resource search pages, keyed by the value PageKeyFor returns. The null rules are the
        /// same as InstallPage.
        /// </summary>
        static PageResourceBase ResPage(string pageKey)
        {
            var f = SteveDirector.PageFinder;
            return f == null ? null : f(pageKey) as PageResourceBase;
        }

        /// <summary>
        /// The project detail page opened by install_resource. Returns null under the same
        /// conditions as the other page getters.
        /// </summary>
        static PageResourceDetail DetailPage()
        {
            var f = SteveDirector.PageFinder;
            return f == null ? null : f("download:detail") as PageResourceDetail;
        }

        // ═══════════ 资源 / 整合包工具 ═══════════
        // category（mod/modpack/resourcepack/shader/datapack）→ 下载页 key / 类型名 / 侧边栏标签

        static string PageKeyFor(string category)
        {
            // Any category other than the four listed, including null or a typo, maps to the mod
            // page; for example "plugin" gives "download:mod". TypeNameFor and SubLabelFor use the
            // same fallback, so all three agree.
            switch (category)
            {
                case "modpack": return "download:pack";
                case "resourcepack": return "download:resourcepack";
                case "shader": return "download:shader";
                case "datapack": return "download:datapack";
                default: return "download:mod";
            }
        }
        /// <summary>
        /// Noun used inside spoken messages; for example shader makes the empty-search reply read
        /// 没搜到相关的光影包.
        /// </summary>
        static string TypeNameFor(string category)
        {
            switch (category)
            {
                case "modpack": return "整合包";
                case "resourcepack": return "资源包";
                case "shader": return "光影包";
                case "datapack": return "数据包";
                default: return "Mod";
            }
        }
        /// <summary>
        /// Builds the UiMap key "sub:&lt;label&gt;" that Gaze looks up for the sidebar entry. It
        /// differs from TypeNameFor only for mods.
        /// </summary>
        static string SubLabelFor(string category)
        {
            switch (category)
            {
                case "modpack": return "整合包";
                case "resourcepack": return "资源包";
                case "shader": return "光影包";
                case "datapack": return "数据包";
                default: return "模组";
            }
        }

        /// <summary>
        /// search_resources runs two searches: the visible search on the page and a separate
        /// Modrinth.Search call. The model receives a numbered top-five list, while the user hears
        /// a one-line summary.
        /// </summary>
        static void RegisterSearch()
        {
            Register(new AiTool
            {
                Name = "search_resources",
                Description = "在 Modrinth 搜索社区资源（模组/整合包/资源包/光影/数据包）",
                Schema = Schema(new[]
                {
                    new[] { "category", "string", "资源类型", "mod,modpack,resourcepack,shader,datapack" },
                    new[] { "query", "string", "搜索关键词（英文效果更好）" },
                    new[] { "gameVersion", "string", "游戏版本筛选，如 1.21.1，可空" },
                    new[] { "loader", "string", "加载器筛选，可空", "vanilla,forge,fabric,neoforge" },
                }, "category", "query"),
                BuildScript = args =>
                {
                    // category falls back to mod and query to an empty string, so a call missing
                    // either still builds a script. gameVersion and loader stay null when absent
                    // and are passed to Modrinth.Search unchanged.
                    var cat = ArgStr(args, "category") ?? "mod";
                    var query = ArgStr(args, "query") ?? "";
                    var gv = ArgStr(args, "gameVersion");
                    var loader = ArgStr(args, "loader");
                    var key = PageKeyFor(cat);
                    // 搜索结果摘要，由 Run 步骤写入、SayFunc 步骤播报
                    string summary = null;
                    // Each Gaze is followed by a swing. The page is navigated again after the
                    // sidebar gaze, so the category page is current when the search-box lookup
                    // runs.
                    return new List<ScriptStep>
                    {
                        Gaze("tab:下载"), ScriptStep.DoSwing(),
                        ScriptStep.Navigate(key),
                        Gaze("sub:" + SubLabelFor(cat)), ScriptStep.DoSwing(),
                        ScriptStep.Navigate(key),
                        Gaze("res:search:" + cat), ScriptStep.DoSwing(),
                        ScriptStep.Run(() =>
                        {
                            // AiSearch only fills in the page so the user sees results. The hits
                            // reported back come from Modrinth.Search, which runs on the calling
                            // thread, not through OnUi.
                            var p = ResPage(key);
                            if (p != null) OnUi(() => p.AiSearch(query));
                            var hits = Modrinth.Search(cat, query, gv, loader);
                            // With no hits, the same text becomes both the step result and the
                            // spoken summary.
                            if (hits.Count == 0)
                            {
                                summary = "没搜到相关的" + TypeNameFor(cat) + "，换个关键词试试？";
                                return summary;
                            }
                            var sb = new System.Text.StringBuilder();
                            sb.Append("搜索到 ").Append(hits.Count).Append(" 个结果，前 5 个：");
                            // At most five hits are listed; for example 12 hits give entries 1 to
                            // 5. Each entry carries a formatted download count and the slug, which
                            // install_resource accepts as projectId.
                            int n = Math.Min(5, hits.Count);
                            for (int i = 0; i < n; i++)
                            {
                                var h = hits[i];
                                sb.Append("\n").Append(i + 1).Append(". ").Append(h.Title)
                                  .Append("（下载 ").Append(ResourceUiUtil.FormatDownloads(h.Downloads))
                                  .Append("，slug: ").Append(h.Slug).Append("）");
                            }
                            // The spoken line names only hits[0] as the most popular, so it relies
                            // on the order Modrinth.Search returns. The detailed list is returned
                            // as the step result instead.
                            summary = "帮你搜到啦！最热门的是「" + hits[0].Title + "」，共 " + hits.Count + " 个结果，列表已经摆在你面前了。";
                            return sb.ToString();
                        }),
                        ScriptStep.SayFunc(() => summary ?? "搜索完成。"),
                    };
                },
            });
        }

        /// <summary>
        /// install_resource always asks for confirmation first. It then drives the search page, the
        /// project detail page and its version groups one step at a time, lets the detail page pick
        /// and start the file download, and finally watches the download task.
        /// </summary>
        static void RegisterInstallResource()
        {
            Register(new AiTool
            {
                Name = "install_resource",
                Description = "把 Modrinth 上的资源（模组/资源包/光影/数据包）安装到指定游戏版本；整合包则下载导入为新实例",
                NeedConfirm = true,
                ConfirmText = args =>
                    "我准备把「" + (ArgStr(args, "projectId") ?? ArgStr(args, "slug") ?? "?") +
                    "」安装到版本「" + (ArgStr(args, "gameVersion") ?? "?") + "」，要现在开始下载安装吗？",
                Schema = Schema(new[]
                {
                    new[] { "projectId", "string", "Modrinth 项目 ID 或 slug（优先用 search_resources 拿到的 slug）" },
                    new[] { "gameVersion", "string", "目标游戏版本 id（启动器里的版本名，不是 MC 版本号也可）；整合包可空" },
                    new[] { "category", "string", "资源类型", "mod,modpack,resourcepack,shader,datapack" },
                }, "projectId", "category"),
                BuildScript = args =>
                {
                    // projectId may also arrive under slug, a key that is not in the schema.
                    // category defaults to mod, and only modpack switches to the pack path, where
                    // no target version is resolved.
                    var pid = ArgStr(args, "projectId") ?? ArgStr(args, "slug");
                    var gv = ArgStr(args, "gameVersion");
                    var cat = ArgStr(args, "category") ?? "mod";
                    bool isPack = cat == "modpack";
                    var key = PageKeyFor(cat);

                    // 后台可变状态
                    string targetId = null, mcVer = null, loaderName = null;
                    // These locals are captured by every step closure. Run steps fill them in
                    // sequence, and later LookAt, Wait and SayFunc steps read them, so the step
                    // order matters. For packs, targetId, mcVer and loaderName stay null and reach
                    // the detail page as null.
                    Modrinth.SearchHit hit = null;
                    Modrinth.MrVersion pickedFile = null;
                    DownloadTaskItem item = null;

                    return new List<ScriptStep>
                    {
                        Gaze("tab:下载"), ScriptStep.DoSwing(),
                        ScriptStep.Navigate(key),
                        Gaze("res:search:" + cat), ScriptStep.DoSwing(),
                        ScriptStep.Run(() =>
                        {
                            // Failures in this script are reported by throwing an exception whose
                            // message is worded for the user.
                            if (string.IsNullOrEmpty(pid)) throw new Exception("缺少项目 id");
                            if (!isPack)
                            {
                                var tgt = gv;
                                // The target is the explicit gameVersion if given, otherwise the
                                // version currently selected in the launcher.
                                if (string.IsNullOrEmpty(tgt) && Cfg != null) tgt = Cfg.VersionId;
                                if (string.IsNullOrEmpty(tgt)) throw new Exception("没说装到哪个版本，当前也没有选中版本");
                                // 容错：传的是 MC 版本号且该 id 没安装时，找一个同版本（或当前选中）的已装版本
                                if (!GameCore.IsVersionReady(tgt))
                                {
                                    // When the target is not an installed version id, it is
                                    // treated as a base Minecraft version. The selected version
                                    // wins if it is ready and its base matches; otherwise the
                                    // first installed version with a matching base is used. For
                                    // example, "1.20.1" resolves to an installed "fabric-1.20.1"
                                    // if BaseGameVersion maps that id to "1.20.1".
                                    string found = null;
                                    var curId = Cfg != null ? Cfg.VersionId : null;
                                    if (!string.IsNullOrEmpty(curId) && GameCore.IsVersionReady(curId) && GameCore.BaseGameVersion(curId) == tgt) found = curId;
                                    else foreach (var v in GameCore.GetInstalledVersions()) if (GameCore.BaseGameVersion(v) == tgt) { found = v; break; }
                                    if (found == null) throw new Exception("版本 " + tgt + " 还没有安装，先下载它吧");
                                    tgt = found;
                                }
                                targetId = tgt;
                                // mcVer and loaderName are the keys the detail page uses later to
                                // find the matching version group and file.
                                mcVer = GameCore.BaseGameVersion(targetId);
                                loaderName = Modrinth.DetectLoader(targetId);
                                // 原版没有加载器，模组装上也不会生效，提前挡掉
                                if (loaderName == "vanilla" && cat == "mod")
                                    throw new Exception("「" + targetId + "」是原版，没装加载器，模组不会生效；要我帮你装对应加载器吗");
                            }
                            // Only the visible search is triggered here. The hit that gets
                            // installed is read back from the page after the Wait that follows.
                            OnUi(() => { var p = ResPage(key); if (p != null) p.AiSearch(pid); });
                            return "已在界面搜索 " + pid;
                        }),
                        // 等搜索结果就绪，再看镜头去首张资源卡
                        ScriptStep.Wait(() => { var p = ResPage(key); return p != null && p.AiResultsReady; }, 12000),
                        ScriptStep.LookAt(() => { var p = ResPage(key); return p == null ? null : p.AiFirstItem(); }),
                        ScriptStep.DoSwing(),
                        ScriptStep.Run(() =>
                        {
                            // hit is the page's first result, read on the UI thread. The tool
                            // therefore installs whatever ranks first for the query, which need
                            // not be an exact match for the id.
                            hit = OnUiGet(() => { var p = ResPage(key); return p == null ? null : p.AiFirstHit(); });
                            if (hit == null) throw new Exception("没搜到「" + pid + "」，换个关键词试试");
                            // The detail page receives both the hit and the key of the search page
                            // it came from.
                            OnUi(() => Navigator.Go("download:detail", new object[] { hit, key }));
                            return "已打开「" + (string.IsNullOrEmpty(hit.Title) ? hit.Slug : hit.Title) + "」的详情页";
                        }),
                        ScriptStep.Wait(() => { var d = DetailPage(); return d != null && ((hit != null && d.GroupsReadyFor(hit.ProjectId)) || d.FetchError != null); }, 20000),
                        ScriptStep.Run(() =>
                        {
                            var d = DetailPage();
                            if (d == null || hit == null || !d.GroupsReadyFor(hit.ProjectId))
                                throw new Exception("获取版本列表失败：" + (d != null && d.FetchError != null ? d.FetchError : "页面未就绪"));
                            return "版本分组加载完成";
                        }),
                        // 自动展开「适配」区里目标 MC 版本这一分组
                        ScriptStep.LookAt(() => { var d = DetailPage(); return d == null ? null : OnUiGet(() => d.FindGroupHead(loaderName, mcVer)); }),
                        ScriptStep.DoSwing(),
                        ScriptStep.Run(() =>
                        {
                            // Group expansion and file picking are both keyed by loaderName and
                            // mcVer. false means no group matched, reported either as a pack with
                            // no files or as a mod with no build for that loader and version.
                            var ok = OnUiGet(() => { var d = DetailPage(); return d != null && d.AiExpandGroup(loaderName, mcVer); });
                            if (!ok) throw new Exception(isPack ? "该整合包没有可下载的文件" : ("HGL 找不到该模组支持 " + loaderName + " " + mcVer + " 的版本"));
                            return "已展开目标分组";
                        }),
                        // 按 loader + MC 版本挑最新的兼容文件
                        ScriptStep.LookAt(() => { var d = DetailPage(); if (d == null) return null; return OnUiGet(() => { FrameworkElement r = null; d.AiPickFile(loaderName, mcVer, out r); return r; }); }),
                        ScriptStep.DoSwing(),
                        ScriptStep.Run(() =>
                        {
                            // AiInstallFile reports the chosen version through the pickedFile out
                            // parameter, which writes the captured local from inside the UI
                            // lambda. A null pickedFile means no compatible file; a null item
                            // alongside a file means the task could not be created.
                            item = OnUiGet(() => { var d = DetailPage(); return d == null ? null : d.AiInstallFile(loaderName, mcVer, targetId, out pickedFile); });
                            if (pickedFile == null) throw new Exception(isPack ? "该整合包没有可下载的文件" : ("HGL 找不到该模组支持 " + loaderName + " " + mcVer + " 的版本"));
                            if (item == null) throw new Exception("下载任务创建失败");
                            return "已开始下载 " + (pickedFile.Name ?? pickedFile.VersionNumber ?? "");
                        }),
                        ScriptStep.Watch(() => SteveDirector.FloatBall != null ? SteveDirector.FloatBall() : null,
                                         () => item == null || item.Finished, 20 * 60 * 1000),
                        ScriptStep.SayFunc(() =>
                        {
                            // Messages are checked in order: no task, still running after the
                            // timeout, failed, then success with wording for a pack or for a mod.
                            if (item == null) return "下载任务没建成。";
                            if (!item.Finished) return "下载还在继续，右下角悬浮球能看进度，完了我再向你汇报。";
                            if (item.Failed) return "下载失败了：" + item.FailMessage + "。网络不稳的话可以让我再试一次。";
                            return isPack ? ("搞定！整合包「" + (hit == null ? "" : hit.Title) + "」已经下载导入成新实例了，回主页就能选它启动。")
                                          : ("搞定！「" + (hit == null ? "" : hit.Title) + "」已经装进 " + targetId + " 了。");
                        }),
                    };
                },
            });
        }

        // ═══════════ 游戏管理工具 ═══════════

        static void RegisterListVersions()
        {
            // result is declared outside BuildScript, so every script this tool builds shares it,
            // and each Run overwrites the previous value.
            string result = null;
            // Schema(new string[0][]) yields an object schema with no properties and an empty
            // required list, the form every argument-free tool here uses.
            Register(new AiTool
            {
                Name = "list_versions",
                Description = "列出启动器里已安装的游戏版本",
                Schema = Schema(new string[0][]),
                BuildScript = args => new List<ScriptStep>
                {
                    ScriptStep.DoSwing(),
                    ScriptStep.Run(() =>
                    {
                        var list = GameCore.GetInstalledVersions();
                        // Versions are joined with 、. SayFunc recognises the empty-list text by
                        // its 还没有 prefix and speaks it without the list prefix.
                        result = list.Count == 0 ? "还没有安装任何游戏版本" : string.Join("、", list.ToArray());
                        return result;
                    }),
                    ScriptStep.SayFunc(() => result == null ? "查询完成。" : (result.StartsWith("还没有") ? result : ("你现在装了这些版本：" + result))),
                },
            });
        }

        /// <summary>
        /// download_game confirms first, then walks the vanilla install page. It waits for the
        /// version list, opens the confirm view for the version, optionally selects a loader and
        /// waits for its versions, starts the install, and watches the download.
        /// </summary>
        static void RegisterDownloadGame()
        {
            Register(new AiTool
            {
                Name = "download_game",
                Description = "下载一个 Minecraft 游戏版本（可选带加载器），走原版游戏下载页的完整安装链路",
                NeedConfirm = true,
                ConfirmText = args =>
                {
                    // An empty or vanilla loader is shown as 原版. Any other value is shown as
                    // given; for example loader "fabric" adds （fabric）.
                    var loader = ArgStr(args, "loader");
                    return "我准备下载 Minecraft " + (ArgStr(args, "version") ?? "?") +
                           (string.IsNullOrEmpty(loader) || loader == "vanilla" ? "（原版）" : "（" + loader + "）") + "，文件有点大，要现在开始吗？";
                },
                Schema = Schema(new[]
                {
                    new[] { "version", "string", "Minecraft 版本号，如 1.21.1" },
                    new[] { "loader", "string", "加载器，可空（默认 vanilla 原版）", "vanilla,forge,fabric,neoforge" },
                }, "version"),
                BuildScript = args =>
                {
                    var mc = ArgStr(args, "version");
                    // The loader is lowercased, so "Fabric" matches the vanilla checks and page
                    // lookups. An absent loader means vanilla.
                    var loader = (ArgStr(args, "loader") ?? "vanilla").ToLowerInvariant();
                    DownloadTaskItem item = null;
                    // Steps are built into a list because the loader steps are appended only for
                    // non-vanilla installs.
                    var steps = new List<ScriptStep>
                    {
                        Gaze("tab:下载"), ScriptStep.DoSwing(),
                        ScriptStep.Navigate("download:install"),
                        Gaze("sub:原版游戏"), ScriptStep.DoSwing(),
                        ScriptStep.Navigate("download:install"),
                        ScriptStep.Wait(() => { var pg = InstallPage(); return pg != null && pg.VersionsLoaded; }, 25000),
                        // 找目标版本 → 走到它身上 → 选中（自动进入确认视图）
                        ScriptStep.LookAt(() => { var pg = InstallPage(); return pg == null ? null : pg.FindVersionItem(mc); }),
                        ScriptStep.DoSwing(),
                        ScriptStep.Run(() =>
                        {
                            // A missing version fails in this step. AiOpenConfirm returning false
                            // means the page could not find that id in its loaded list.
                            if (string.IsNullOrEmpty(mc)) throw new Exception("缺少版本号");
                            var ok = OnUiGet(() => { var pg = InstallPage(); return pg != null && pg.AiOpenConfirm(mc); });
                            if (!ok) throw new Exception("版本清单里没有 " + mc + "，它可能不是正式版 id");
                            return "已选中 " + mc + "，确认视图已打开";
                        }),
                    };
                    // Non-vanilla installs add steps that look at the loader card, select it on
                    // the UI thread, and wait up to 25 seconds for that loader's versions.
                    if (loader != "vanilla")
                    {
                        steps.Add(ScriptStep.LookAt(() => { var pg = InstallPage(); return pg == null ? null : pg.LoaderCardElement(loader); }));
                        steps.Add(ScriptStep.DoSwing());
                        steps.Add(ScriptStep.Run(() =>
                        {
                            OnUi(() => { var pg = InstallPage(); if (pg != null) pg.AiSelectLoader(loader); });
                            return "已勾选 " + loader + " 加载器";
                        }));
                        // 等加载器版本加载完
                        steps.Add(ScriptStep.Wait(() => OnUiGet(() => { var pg = InstallPage(); return pg != null && pg.AiLoaderReady(loader); }), 25000));
                    }
                    steps.Add(ScriptStep.LookAt(() => { var pg = InstallPage(); return pg == null ? null : pg.ConfirmButton; }));
                    steps.Add(ScriptStep.DoSwing());
                    steps.Add(ScriptStep.Run(() =>
                    {
                        // AiLoaderReady is checked again because the earlier Wait may have ended
                        // by timeout. If no loader build is available, the install is never
                        // started.
                        if (loader != "vanilla")
                        {
                            var ready = OnUiGet(() => { var pg = InstallPage(); return pg != null && pg.AiLoaderReady(loader); });
                            if (!ready) throw new Exception(mc + " 没有可用的 " + loader + " 加载器版本");
                        }
                        item = OnUiGet(() => { var pg = InstallPage(); return pg == null ? null : pg.AiStartInstall(); });
                        if (item == null) throw new Exception("下载任务创建失败");
                        return "已开始下载 " + mc + (loader == "vanilla" ? "" : "-" + loader);
                    }));
                    // After starting, the script moves to download:speed before watching, with the
                    // same 20-minute limit as install_resource.
                    steps.Add(ScriptStep.Navigate("download:speed"));
                    steps.Add(ScriptStep.Watch(() => SteveDirector.FloatBall != null ? SteveDirector.FloatBall() : null,
                                              () => item == null || item.Finished, 20 * 60 * 1000));
                    steps.Add(ScriptStep.SayFunc(() =>
                    {
                        if (item == null) return "下载任务没建成。";
                        if (!item.Finished) return "下载还在继续，右下角悬浮球能看进度，完了我再向你汇报。";
                        if (item.Failed) return "下载失败了：" + item.FailMessage + "。网络不稳的话可以让我再试一次。";
                        return "下载完成！已经帮你把当前版本切好，点启动就能玩了。";
                    }));
                    return steps;
                },
            });
        }

        static void RegisterLaunchGame()
        {
            Register(new AiTool
            {
                Name = "launch_game",
                Description = "启动游戏（不传版本则用当前选中的版本）",
                Schema = Schema(new[] { new[] { "version", "string", "要启动的版本 id，可空" } }),
                BuildScript = args =>
                {
                    // A missing version is passed to RequestLaunch as an empty string. The spoken
                    // line is fixed when the script is built, since ver never changes.
                    var ver = ArgStr(args, "version");
                    var steps = new List<ScriptStep>
                    {
                        ScriptStep.LookAt(() => { var f = SteveDirector.LaunchButton; return f == null ? null : f(); }),
                        ScriptStep.DoSwing(),
                        ScriptStep.Run(() =>
                        {
                            OnUi(() => PageBase.RequestLaunch(ver ?? ""));
                            return ver == null ? "已触发启动当前版本" : ("已触发启动 " + ver);
                        }),
                        ScriptStep.Say(ver == null ? "好嘞，正在为你启动游戏！" : ("好嘞，正在为你启动 " + ver + "！")),
                    };
                    return steps;
                },
            });
        }

        static void RegisterSetMemory()
        {
            // Shared by every set_memory script built, like the other tools that declare result
            // outside BuildScript.
            string result = null;
            Register(new AiTool
            {
                Name = "set_memory",
                Description = "设置游戏运行内存（MB）",
                Schema = Schema(new[] { new[] { "mb", "integer", "内存大小 MB（512~32768）" } }, "mb"),
                BuildScript = args =>
                {
                    // A missing or non-integer mb becomes -1, which the range check below rejects.
                    long mb = ArgLong(args, "mb", -1);
                    return new List<ScriptStep>
                    {
                        Gaze("tab:设置"), ScriptStep.DoSwing(),
                        ScriptStep.Navigate("settings:game"),
                        Gaze("sub:游戏设置"), ScriptStep.DoSwing(),
                        ScriptStep.Navigate("settings:game"),
                        Gaze("setup:memory"), ScriptStep.DoSwing(),
                        ScriptStep.Run(() =>
                        {
                            // The valid range is 512 to 32768 MB inclusive. Out-of-range values
                            // only set the reply; nothing is saved.
                            if (mb < 512 || mb > 32768)
                            {
                                result = "内存要在 512 ~ 32768 MB 之间哦。";
                                return result;
                            }
                            // 在滑块范围内时同步游戏设置页上的滑块，再写配置
                            if (mb >= 1024 && mb <= 16384)
                                OnUi(() => { var f = SteveDirector.PageFinder; var p = f == null ? null : f("settings:game") as SettingsGamePanel; if (p != null) p.AiSetMemory((int)mb); });
                            // The slider is moved only for 1024 to 16384 MB, but the config is
                            // written for the whole allowed range; for example 600 MB or 20000 MB
                            // is saved without touching the slider. With no Cfg nothing is saved,
                            // even if the slider already moved. The (int) cast cannot overflow
                            // because mb is at most 32768.
                            if (Cfg == null) { result = "配置未就绪"; return result; }
                            Cfg.MemoryMb = (int)mb;
                            Cfg.Save();
                            result = "已把游戏内存调成 " + mb + " MB 了。";
                            return result;
                        }),
                        ScriptStep.SayFunc(() => result ?? "设置完成。"),
                    };
                },
            });
        }

        static void RegisterSetTheme()
        {
            string result = null;
            Register(new AiTool
            {
                Name = "set_theme",
                Description = "设置启动器主题色（十六进制颜色，如 #4A90D9；或 绿/蓝/紫/橙/红/白）",
                Schema = Schema(new[] { new[] { "color", "string", "十六进制颜色，如 #4A90D9；也可说 绿/蓝/紫/橙/红/白" } }, "color"),
                BuildScript = args =>
                {
                    var color = ArgStr(args, "color");
                    return new List<ScriptStep>
                    {
                        Gaze("tab:设置"), ScriptStep.DoSwing(),
                        ScriptStep.Navigate("settings:launcher"),
                        Gaze("sub:启动器设置"), ScriptStep.DoSwing(),
                        ScriptStep.Navigate("settings:launcher"),
                        Gaze("setup:theme"), ScriptStep.DoSwing(),
                        ScriptStep.Run(() =>
                        {
                            // Accepts either a #-prefixed string that ThemeManager.IsValidHex
                            // approves or one of six exact colour names. The value is passed on
                            // unchanged, so turning a name into a colour is left to
                            // ThemeManager.ApplyTheme.
                            if (string.IsNullOrEmpty(color)) { result = "要告诉我颜色哦"; return result; }
                            string finalName = color;
                            if (color.StartsWith("#"))
                            {
                                if (!ThemeManager.IsValidHex(color)) { result = "「" + color + "」不是有效的颜色，格式像 #4A90D9 这样。"; return result; }
                            }
                            else
                            {
                                switch (color)
                                {
                                    case "绿": case "蓝": case "紫": case "橙": case "红": case "白": break;
                                    default: result = "支持 绿/蓝/紫/橙/红/白，或者十六进制颜色如 #4A90D9。"; return result;
                                }
                            }
                            // The theme is applied on the UI thread first and persisted only when
                            // Cfg is set.
                            OnUi(() => ThemeManager.ApplyTheme(finalName));
                            if (Cfg != null) { Cfg.Theme = finalName; Cfg.Save(); }
                            result = "主题色换好啦，喜欢吗？";
                            return result;
                        }),
                        ScriptStep.SayFunc(() => result ?? "完成。"),
                    };
                },
            });
        }

        // ═══════════ 服务器工具 ═══════════

        static void RegisterListServers()
        {
            string result = null;
            Register(new AiTool
            {
                Name = "list_servers",
                Description = "列出一键开服的服务器实例与运行状态",
                Schema = Schema(new string[0][]),
                BuildScript = args => new List<ScriptStep>
                {
                    Gaze("tab:服务器"), ScriptStep.DoSwing(),
                    ScriptStep.Navigate("server:oneclick"),
                    ScriptStep.Run(() =>
                    {
                        // Each instance name is tagged 运行中 or 已停止 according to
                        // ServerManager.IsRunning at the moment of the call.
                        var list = ServerCore.GetInstances();
                        if (list.Count == 0) { result = "还没有服务器实例。"; return result; }
                        var parts = new List<string>();
                        foreach (var n in list)
                            parts.Add(n + (ServerManager.IsRunning(n) ? "（运行中）" : "（已停止）"));
                        result = string.Join("、", parts.ToArray());
                        return result;
                    }),
                    ScriptStep.SayFunc(() => result == null ? "查询完成。" : ("服务器情况：" + result)),
                },
            });
        }

        static void RegisterStartServer()
        {
            string result = null;
            Register(new AiTool
            {
                Name = "start_server",
                Description = "启动一个已存在的服务器实例",
                Schema = Schema(new[] { new[] { "name", "string", "服务器实例名" } }, "name"),
                BuildScript = args =>
                {
                    var name = ArgStr(args, "name");
                    return new List<ScriptStep>
                    {
                        Gaze("tab:服务器"), ScriptStep.DoSwing(),
                        ScriptStep.Navigate("server:oneclick"),
                        Gaze("server:instances"), Gaze("server:action"), ScriptStep.DoSwing(),
                        ScriptStep.Run(() =>
                        {
                            // Checks run in order: the name must be an existing instance, then it
                            // must not already be running. Only then is the instance loaded and
                            // passed to StartExisting.
                            if (string.IsNullOrEmpty(name) || !ServerCore.InstanceExists(name))
                            {
                                result = "没有找到叫「" + (name ?? "?") + "」的服务器，先用 list_servers 看看有哪些吧。";
                                return result;
                            }
                            if (ServerManager.IsRunning(name)) { result = "「" + name + "」已经在运行了。"; return result; }
                            ServerManager.StartExisting(ServerCore.Load(name));
                            result = "开始启动「" + name + "」，第一次开服要下载核心，稍等一下。";
                            return result;
                        }),
                        ScriptStep.SayFunc(() => result ?? "已处理。"),
                    };
                },
            });
        }

        static void RegisterStopServer()
        {
            string result = null;
            Register(new AiTool
            {
                Name = "stop_server",
                Description = "关闭一个正在运行的服务器实例（优雅关服）",
                Schema = Schema(new[] { new[] { "name", "string", "服务器实例名" } }, "name"),
                BuildScript = args =>
                {
                    var name = ArgStr(args, "name");
                    return new List<ScriptStep>
                    {
                        Gaze("tab:服务器"), ScriptStep.DoSwing(),
                        ScriptStep.Navigate("server:oneclick"),
                        Gaze("server:instances"), Gaze("server:action"), ScriptStep.DoSwing(),
                        ScriptStep.Run(() =>
                        {
                            // Only running state is checked, so an unknown name and a stopped
                            // server get the same reply.
                            if (string.IsNullOrEmpty(name) || !ServerManager.IsRunning(name))
                            {
                                result = "「" + (name ?? "?") + "」没有在运行。";
                                return result;
                            }
                            // The reply is set as soon as ServerManager.Stop returns.
                            ServerManager.Stop(name);
                            result = "正在关闭「" + name + "」（先存档再停，最多等 10 秒）。";
                            return result;
                        }),
                        ScriptStep.SayFunc(() => result ?? "已处理。"),
                    };
                },
            });
        }

        /// <summary>根据服务器日志尾部归类崩溃原因。</summary>
        public static string ClassifyServerCrash(string tail)
        {
            // Checks run in priority order and the first match wins: out of memory, port bind
            // errors, mod resolution, the last Caused by line, then any Exception line. For
            // example, a tail containing both OutOfMemoryError and a Caused by line reports
            // memory.
            if (string.IsNullOrEmpty(tail)) return "日志里没看到线索。";
            if (tail.Contains("OutOfMemoryError")) return "看日志是内存不够（OutOfMemoryError）";
            if (tail.Contains("Address already in use") || tail.Contains("BindException") || tail.Contains("Failed to bind to port")) return "看日志是端口被占用了";
            var mod = PickLogLine(tail, "Incompatible mod set");
            if (mod == null) mod = PickLogLine(tail, "ModResolutionException");
            if (mod != null) return "看日志是模组加载失败：" + mod;
            var ex = PickLogLine(tail, "Caused by");
            if (ex == null) ex = PickLogLine(tail, "Exception");
            if (ex != null) return "日志里的关键行：" + ex;
            return "日志里没看到明确原因";
        }

        static string PickLogLine(string tail, string marker)
        {
            // Scans from the last line backwards, so the most recent match is returned. The line
            // is trimmed (which also drops a trailing \r) and cut to 80 characters plus …. null
            // means no line contains the marker, letting the caller fall through to its next
            // check.
            var lines = tail.Split('\n');
            for (int i = lines.Length - 1; i >= 0; i--)
            {
                var l = lines[i].Trim();
                if (l.Contains(marker)) return l.Length > 80 ? l.Substring(0, 80) + "…" : l;
            }
            return null;
        }

        /// <summary>
        /// Returns null under the same rules as the other page getters when the one-click server
        /// page is unavailable.
        /// </summary>
        static PageServerOneClick ServerPage()
        {
            var f = SteveDirector.PageFinder;
            return f == null ? null : f("server:oneclick") as PageServerOneClick;
        }

        /// <summary>向服务器发指令前判一下是否危险（踢人/封禁/改权限/停服 等）。</summary>
        static bool IsDangerousCommand(string cmd)
        {
            // Only the first word is compared, after trimming, removing one leading slash and
            // lowercasing. For example "/Ban Steve" gives "ban" and is dangerous, while "banlist"
            // or "say stop" is not. Null or empty is never dangerous.
            if (string.IsNullOrEmpty(cmd)) return false;
            var c = cmd.Trim();
            if (c.StartsWith("/")) c = c.Substring(1).Trim();
            int sp = c.IndexOf(' ');
            var head = (sp < 0 ? c : c.Substring(0, sp)).ToLowerInvariant();
            foreach (var d in DangerousCmds)
                if (head == d) return true;
            return false;
        }
        /// <summary>
        /// Entries are bare lowercase command words matched whole, so "ban-ip" has to be listed
        /// separately from "ban".
        /// </summary>
        static readonly string[] DangerousCmds = new[]
        {
            "stop", "ban", "ban-ip", "kick", "op", "deop", "whitelist", "pardon", "reload", "save-off",
            "kill", "clear"
        };

        static void RegisterReadServerConsole()
        {
            string summary = null;
            Register(new AiTool
            {
                Name = "read_server_console",
                Description = "读取服务器控制台日志尾部（运行中或已停止的实例都能读）",
                Schema = Schema(new[]
                {
                    new[] { "name", "string", "服务器实例名" },
                    new[] { "lines", "integer", "读取的行数（默认 50，最多 500）" },
                }, "name"),
                BuildScript = args =>
                {
                    var name = ArgStr(args, "name");
                    int lines = (int)ArgLong(args, "lines", 50);
                    // lines defaults to 50; values below 1 also become 50, and values above 500
                    // are capped. For example 0 gives 50 and 1000 gives 500.
                    if (lines < 1) lines = 50; if (lines > 500) lines = 500;
                    return new List<ScriptStep>
                    {
                        Gaze("tab:服务器"), ScriptStep.DoSwing(),
                        ScriptStep.Navigate("server:oneclick"),
                        Gaze("server:console"), ScriptStep.DoSwing(),
                        ScriptStep.Run(() =>
                        {
                            if (string.IsNullOrEmpty(name) || !ServerCore.InstanceExists(name))
                            {
                                summary = "没有找到叫「" + (name ?? "?") + "」的服务器，先用 list_servers 看看有哪些吧。";
                                return summary;
                            }
                            // 切到该实例的控制台视图（界面上的选择）
                            OnUi(() => { var pg = ServerPage(); if (pg != null) pg.AiSelectInstance(name); });
                            var tail = ServerManager.GetLogTail(name, lines);
                            if (tail.Length == 0)
                            {
                                summary = "「" + name + "」还没有控制台日志。";
                                return summary;
                            }
                            // 取最后 1-2 行作摘要
                            var lns = tail.Split('\n');
                            // The spoken summary uses the last two lines, or one if the tail has
                            // only one, joined with ；. The step result carries the full tail.
                            int take = Math.Min(2, lns.Length);
                            var parts = new List<string>();
                            for (int i = lns.Length - take; i < lns.Length; i++) parts.Add(lns[i].Trim());
                            summary = "「" + name + "」最新的日志：" + string.Join("；", parts.ToArray());
                            return "以下是「" + name + "」控制台最后 " + lines + " 行：\n" + tail;
                        }),
                        ScriptStep.SayFunc(() => summary ?? "读完了。"),
                    };
                },
            });
        }

        static void RegisterSendServerCommand()
        {
            string summary = null;
            // Confirmation depends on the command: NeedConfirmIf asks only when IsDangerousCommand
            // matches, and ConfirmText is worded for that case.
            Register(new AiTool
            {
                Name = "send_server_command",
                Description = "向运行中的服务器发送控制台命令（不用打 /）；危险命令会先向用户确认",
                NeedConfirmIf = args =>
                {
                    // 仅当命令命中「危险指令」列表时才需要确认；普通指令直接发
                    return IsDangerousCommand(ArgStr(args, "command"));
                },
                ConfirmText = args =>
                    "我准备向服务器「" + (ArgStr(args, "name") ?? "?") + "」发送危险命令「" + (ArgStr(args, "command") ?? "?") + "」，确定要发吗？",
                Schema = Schema(new[]
                {
                    new[] { "name", "string", "服务器实例名" },
                    new[] { "command", "string", "控制台命令（不用打 /），如 say 你好 / list" },
                }, "name", "command"),
                BuildScript = args =>
                {
                    var name = ArgStr(args, "name");
                    var command = ArgStr(args, "command");
                    return new List<ScriptStep>
                    {
                        Gaze("tab:服务器"), ScriptStep.DoSwing(),
                        ScriptStep.Navigate("server:oneclick"),
                        Gaze("server:console"), Gaze("server:cmd"), ScriptStep.DoSwing(),
                        ScriptStep.Run(() =>
                        {
                            // Checks run in order: the instance exists, the command is non-empty,
                            // the server is running. Each failure only sets the spoken reply.
                            if (string.IsNullOrEmpty(name) || !ServerCore.InstanceExists(name))
                            {
                                summary = "没有找到叫「" + (name ?? "?") + "」的服务器。";
                                return summary;
                            }
                            if (string.IsNullOrEmpty(command)) { summary = "没说要发什么命令哦。"; return summary; }
                            if (!ServerManager.IsRunning(name))
                            {
                                summary = "「" + name + "」没有在运行，命令发不出去。要我先帮你启动吗？";
                                return summary;
                            }
                            // 复用界面自己的发送逻辑
                            var ok = OnUiGet(() => { var pg = ServerPage(); return pg != null && pg.AiSendCommand(name, command); });
                            // false also covers an unavailable server page, because the lambda
                            // returns false for a null page.
                            if (!ok)
                            {
                                summary = "命令发送失败，控制台好像没准备好。";
                                return summary;
                            }
                            // 发完后读最近几行回显，作为给用户的真实反馈
                            System.Threading.Thread.Sleep(800);
                            // The 800 ms sleep before this line blocks the step's thread so the
                            // server has time to log output. The last 4 lines return as the echo
                            // in the step result, while the user only hears that the command was
                            // sent.
                            var echo = ServerManager.GetLogTail(name, 4);
                            summary = "已发送「" + command + "」。";
                            return "已发送命令 " + command + "\n回显：\n" + echo;
                        }),
                        ScriptStep.SayFunc(() => summary ?? "已处理。"),
                    };
                },
            });
        }

        static void RegisterReadCrash()
        {
            string result = null;
            Register(new AiTool
            {
                Name = "read_crash",
                Description = "读取最近一次游戏崩溃的分析摘要",
                Schema = Schema(new string[0][]),
                BuildScript = args => new List<ScriptStep>
                {
                    ScriptStep.DoSwing(),
                    ScriptStep.Run(() =>
                    {
                        // Uses the analysis AiRepair stored last. A missing result or zero reasons
                        // counts as no crash; otherwise up to the first three reasons are joined
                        // one per line, so five reasons yield three lines.
                        var cr = AiRepair.LastResult;
                        if (cr == null || cr.Reasons.Count == 0) { result = "最近没有记录到游戏崩溃。"; return result; }
                        var parts = new List<string>();
                        int n = Math.Min(3, cr.Reasons.Count);
                        for (int i = 0; i < n; i++) parts.Add(cr.Reasons[i]);
                        result = string.Join("\n", parts.ToArray());
                        return result;
                    }),
                    ScriptStep.SayFunc(() => result ?? "查完了。"),
                },
            });
        }

        static void RegisterFixTools()
        {
            Register(new AiTool
            {
                Name = "fix_mod_conflict",
                Description = "修复模组冲突：从最近崩溃报告抽取冲突模组，经 Modrinth 找到兼容版本并下载替换",
                Schema = Schema(new string[0][]),
                BuildScript = args =>
                {
                    // This result is local to each built script, unlike memResult below, which all
                    // fix_memory scripts share.
                    string result = null;
                    return new List<ScriptStep>
                    {
                        ScriptStep.Run(() => { result = AiRepair.FixModConflict(); return result; }),
                        ScriptStep.SayFunc(() => result ?? "处理完了。"),
                    };
                },
            });

            string memResult = null;
            Register(new AiTool
            {
                Name = "fix_memory",
                Description = "修复内存不足崩溃：把游戏内存上调 1024MB（不超过物理内存 80%）",
                Schema = Schema(new string[0][]),
                BuildScript = args => new List<ScriptStep>
                {
                    ScriptStep.DoSwing(),
                    ScriptStep.Run(() => { memResult = AiRepair.FixMemory(); return memResult; }),
                    ScriptStep.SayFunc(() => memResult ?? "处理完了。"),
                },
            });
        }

        static void RegisterRepairGameFiles()
        {
            string result = null;
            Register(new AiTool
            {
                Name = "repair_game_files",
                Description = "校验并补齐指定游戏版本的依赖库文件",
                Schema = Schema(new[] { new[] { "version", "string", "要校验的版本 id" } }, "version"),
                BuildScript = args =>
                {
                    var ver = ArgStr(args, "version");
                    return new List<ScriptStep>
                    {
                        ScriptStep.DoSwing(),
                        ScriptStep.Run(() =>
                        {
                            // Only versions GameCore reports as ready are checked. A missing or
                            // unknown id just sets a message.
                            if (string.IsNullOrEmpty(ver) || !GameCore.IsVersionReady(ver))
                            {
                                result = "版本 " + (ver ?? "?") + " 没有安装。";
                                return result;
                            }
                            // 校验补缺（库缺失时自动下载）
                            GameCore.EnsureLibraries(ver, null);
                            // The success reply is set only after EnsureLibraries returns.
                            result = "已经把「" + ver + "」的库文件校验补齐了，重新启动试试。";
                            return result;
                        }),
                        ScriptStep.SayFunc(() => result ?? "校验完成。"),
                    };
                },
            });
        }
    }
}
