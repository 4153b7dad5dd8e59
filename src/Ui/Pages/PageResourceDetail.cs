/*
 * Shows one Modrinth project taken from a search hit and lists its files, grouped by loader and
 * game version, with an install button on each file. OnEnter takes the hit and the key of the page
 * to return to, derives the project type from that key and refills the target combo. Unless the
 * same project is already loaded without error, it then starts a background fetch. The fetch
 * result is passed back through the dispatcher to BuildGroups, which runs again from versionsCache
 * whenever the target changes, so the fitting groups follow the selection. Install registers a
 * TaskCenter task and downloads on the thread pool. FindGroupHead and the Ai* methods locate,
 * expand and install groups by loader and game version.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;

namespace HugeLauncher.Ui.Pages
{
    // 资源详情（download:detail）：选择并安装 Modrinth 项目的某个文件。
    // NavParam = new object[] { Modrinth.SearchHit, 来源页 key }
    internal class PageResourceDetail : PageBase
    {
        // 同一加载器 + 游戏版本的一组文件（新的在前）
        private class Group
        {
            /// <summary>
            /// Loader is "" for files that list no loaders. Mc is a single game version string.
            /// </summary>
            public string Loader, Mc;
            /// <summary>
            /// Kept in the order of the fetched list. A single MrVersion appears in several groups
            /// when it lists several loaders or game versions.
            /// </summary>
            public List<Modrinth.MrVersion> Files = new List<Modrinth.MrVersion>();
            public Border Head;
            public StackPanel Body;
            /// <summary>
            /// Filled by AddGroup in step with Files, so Rows[i] is the row for Files[i];
            /// AiPickFile relies on Rows[0] matching Files[0].
            /// </summary>
            public List<FrameworkElement> Rows = new List<FrameworkElement>();
        }

        private Modrinth.SearchHit hit;
        /// <summary>
        /// Kept from the previous entry when NavParam carries no string key; TypeOfPage maps it to
        /// projectType on every OnEnter.
        /// </summary>
        private string backKey = "download:mod";
        private string projectType = "mod";
        /// <summary>
        /// Set only after a successful fetch has built its groups, and cleared when a new fetch
        /// starts; GroupsReadyFor compares against it.
        /// </summary>
        private string loadedProjectId;
        /// <summary>
        /// After BuildGroups this holds the fitting groups first, then the rest, each in order of
        /// first appearance. FindGroup takes groups[0] as the newest when loader and game version
        /// are both null.
        /// </summary>
        private List<Group> groups = new List<Group>();
        /// <summary>
        /// Each StartFetch increments this and captures the new value. A callback whose captured
        /// value no longer matches is dropped, so a slow earlier fetch cannot overwrite a later
        /// one.
        /// </summary>
        private int loadSeq;

        private Image icon;
        private TextBlock titleText, authorText, descText, downloadText, targetHint;
        private DarkComboBox targetCombo;
        private StackPanel groupsPanel;

        /// <summary>
        /// Message of the last failed fetch, or null. While it is set, OnEnter fetches again even
        /// for the same project.
        /// </summary>
        public string FetchError { get; private set; }

        public PageResourceDetail()
        {
            var scroll = new SmoothScrollViewer
            {
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled
            };
            var page = new StackPanel { Margin = new Thickness(16) };
            scroll.Content = page;
            Children.Add(scroll);

            var back = new FlatButton("← 返回");
            back.SetPadding(new Thickness(10, 5, 10, 5));
            back.HorizontalAlignment = HorizontalAlignment.Left;
            back.Margin = new Thickness(0, 0, 0, 10);
            back.Click += delegate { Navigator.Go(backKey); };
            page.Children.Add(back);

            // ---------- 项目信息 ----------
            var head = PageInstanceSetup.Card();
            var row = new Grid();
            row.ColumnDefinitions.Add(UiHelpers.AutoCol());
            row.ColumnDefinitions.Add(UiHelpers.StarCol());
            icon = new Image { Width = 64, Height = 64, Margin = new Thickness(0, 0, 14, 0), VerticalAlignment = VerticalAlignment.Top };
            row.Children.Add(icon);
            var info = new StackPanel();
            titleText = new TextBlock { FontSize = 16, FontWeight = FontWeights.SemiBold, Foreground = Palette.B(Palette.Text) };
            authorText = PageInstanceSetup.DimText("");
            descText = PageInstanceSetup.DimText("");
            descText.Margin = new Thickness(0, 6, 0, 0);
            downloadText = PageInstanceSetup.DimText("");
            downloadText.Margin = new Thickness(0, 6, 0, 0);
            info.Children.Add(titleText);
            info.Children.Add(authorText);
            info.Children.Add(descText);
            info.Children.Add(downloadText);
            Grid.SetColumn(info, 1);
            row.Children.Add(info);
            head.Child = row;
            page.Children.Add(head);

            // ---------- 安装目标 ----------
            var targetCard = PageInstanceSetup.Card();
            var ts = new StackPanel();
            ts.Children.Add(PageInstanceSetup.Title("安装到版本"));
            targetCombo = new DarkComboBox { Width = 260, HorizontalAlignment = HorizontalAlignment.Left };
            // Rebuilds only once a list is cached; while a fetch runs versionsCache is null, so
            // the status text stays in place.
            targetCombo.SelectionChanged += delegate { if (versionsCache != null) BuildGroups(versionsCache); };
            ts.Children.Add(targetCombo);
            targetHint = PageInstanceSetup.DimText("");
            targetHint.Margin = new Thickness(0, 6, 0, 0);
            ts.Children.Add(targetHint);
            targetCard.Child = ts;
            page.Children.Add(targetCard);

            groupsPanel = new StackPanel();
            page.Children.Add(groupsPanel);
        }

        private bool IsPack { get { return projectType == "modpack"; } }
        /// <summary>
        /// The list fetched for loadedProjectId; null while a fetch is running and after a failed
        /// one.
        /// </summary>
        private List<Modrinth.MrVersion> versionsCache;
        /// <summary>
        /// Maps a dependency project id to its title. It is replaced on each successful fetch, and
        /// FileRow shows the raw id for any id that is missing.
        /// </summary>
        private Dictionary<string, string> depNames = new Dictionary<string, string>();

        public override void OnEnter()
        {
            var p = NavParam as object[];
            // A missing or wrongly typed parameter returns without changes, so the previous
            // project stays on screen.
            if (p == null || p.Length < 1 || !(p[0] is Modrinth.SearchHit)) return;
            var h = (Modrinth.SearchHit)p[0];
            if (p.Length > 1 && p[1] is string) backKey = (string)p[1];
            projectType = TypeOfPage(backKey);
            // Runs on every entry, even for the same project, so versions installed in the
            // meantime show up as targets.
            FillTargets();
            // Same project with no prior error: the fetched list is kept, and FillTargets'
            // selection change has already rebuilt the groups from versionsCache.
            if (hit != null && hit.ProjectId == h.ProjectId && FetchError == null) return;
            hit = h;
            titleText.Text = string.IsNullOrEmpty(h.Title) ? h.Slug : h.Title;
            authorText.Text = h.Author ?? "";
            descText.Text = h.Description ?? "";
            downloadText.Text = ResourceUiUtil.FormatDownloads(h.Downloads) + " 次下载";
            ResourceUiUtil.LoadHitIcon(icon, h.IconUrl);
            StartFetch();
        }

        private static string TypeOfPage(string key)
        {
            switch (key)
            {
                case "download:pack": return "modpack";
                case "download:datapack": return "datapack";
                case "download:resourcepack": return "resourcepack";
                case "download:shader": return "shader";
                default: return "mod";
            }
        }

        // 已安装版本，默认选中 cfg.VersionId；整合包会成为新实例，不需要目标
        private void FillTargets()
        {
            targetCombo.Items.Clear();
            targetCombo.IsEnabled = !IsPack;
            if (IsPack) { targetHint.Text = "整合包将导入为新的实例"; return; }
            targetHint.Text = "";
            string cur = Cfg != null ? Cfg.VersionId : null;
            foreach (string v in GameCore.GetInstalledVersions()) targetCombo.Items.Add(v);
            // This selects nothing when cur is null or not installed, and the next line then falls
            // back to the first entry; for example, items [1.20.1, x] with cur "y" select 1.20.1.
            targetCombo.SelectedItem = cur;
            if (targetCombo.SelectedIndex < 0 && targetCombo.Items.Count > 0) targetCombo.SelectedIndex = 0;
            if (targetCombo.Items.Count == 0) targetHint.Text = "还没有已安装的版本";
        }

        /// <summary>
        /// Null for modpacks and when nothing is selected; Fits and Install both treat that as
        /// having no target.
        /// </summary>
        private string Target { get { return IsPack ? null : targetCombo.SelectedItem as string; } }

        /// <summary>
        /// True only once a successful fetch for this id has built its groups, so the Ai* lookups
        /// will see that project's files.
        /// </summary>
        public bool GroupsReadyFor(string projectId)
        {
            return versionsCache != null && loadedProjectId == projectId;
        }

        private void StartFetch()
        {
            int seq = ++loadSeq;
            string pid = hit.ProjectId;
            FetchError = null;
            // Cleared before the worker starts, so GroupsReadyFor reports false and target changes
            // cannot rebuild stale groups in the meantime.
            versionsCache = null;
            loadedProjectId = null;
            ShowStatus("正在获取版本列表...", false);
            ThreadPool.QueueUserWorkItem(delegate
            {
                List<Modrinth.MrVersion> list = null;
                var names = new Dictionary<string, string>();
                string err = null;
                try
                {
                    list = Modrinth.GetVersionList(pid);
                    var ids = new List<string>();
                    // Collects the required dependency ids of all files without duplicates, so the
                    // titles are fetched in one GetProjects call.
                    foreach (var v in list) foreach (string d in v.RequiredDeps) if (!ids.Contains(d)) ids.Add(d);
                    // A failure here is swallowed, leaving names empty or partial; the file list
                    // still shows, with raw ids for the dependencies.
                    try { foreach (var s in Modrinth.GetProjects(ids)) names[s.ProjectId] = s.Title; }
                    catch { }   // 前置名称取不到时显示 id
                }
                catch (Exception ex) { err = ex.Message; }
                Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(delegate
                {
                    // A newer StartFetch has run since this one began, so this result is
                    // discarded.
                    if (seq != loadSeq) return;
                    if (err != null)
                    {
                        FetchError = err;
                        ShowStatus("获取版本列表失败：" + err, true);
                        return;
                    }
                    // BuildGroups reads depNames through FileRow, so the names must be replaced
                    // before the groups are built. The cache and id are set afterwards, once the
                    // groups exist.
                    depNames = names;
                    BuildGroups(list);
                    versionsCache = list;
                    loadedProjectId = pid;
                }));
            });
        }

        /// <summary>
        /// Replaces the group area with a centered message. It also clears groups, so the Ai*
        /// lookups find nothing. With retry set, the button runs StartFetch again for the current
        /// hit.
        /// </summary>
        private void ShowStatus(string text, bool retry)
        {
            groupsPanel.Children.Clear();
            groups.Clear();
            var t = PageInstanceSetup.DimText(text);
            t.HorizontalAlignment = HorizontalAlignment.Center;
            t.Margin = new Thickness(0, 30, 0, 10);
            groupsPanel.Children.Add(t);
            if (!retry) return;
            var btn = new FlatButton("重试");
            btn.HorizontalAlignment = HorizontalAlignment.Center;
            btn.Click += delegate { StartFetch(); };
            groupsPanel.Children.Add(btn);
        }

        // 按加载器 + 游戏版本分组；适配目标版本的组排在前面并展开，其余折叠
        private void BuildGroups(List<Modrinth.MrVersion> list)
        {
            groupsPanel.Children.Clear();
            groups.Clear();
            var byKey = new Dictionary<string, Group>();
            foreach (var v in list)   // GetVersionList 已按发布时间倒序
            {
                // A file with no loaders goes under the loader "" so that it is still listed.
                var loaders = v.Loaders.Count > 0 ? v.Loaders : new List<string> { "" };
                foreach (string l in loaders)
                    foreach (string mc in v.GameVersions)
                    {
                        Group g;
                        // The key joins loader and game version with "|". For example, a file with
                        // loader fabric and game versions 1.20.1 and 1.20.4 joins "fabric|1.20.1"
                        // and "fabric|1.20.4", creating each group the first time its key is seen.
                        if (!byKey.TryGetValue(l + "|" + mc, out g)) { g = new Group { Loader = l, Mc = mc }; byKey[l + "|" + mc] = g; groups.Add(g); }
                        g.Files.Add(v);
                    }
            }
            // Happens when the list is empty or every file has an empty GameVersions.
            if (groups.Count == 0) { ShowStatus("该项目没有可下载的文件", false); return; }

            var fit = new List<Group>(); var other = new List<Group>();
            foreach (var g in groups) (Fits(g) ? fit : other).Add(g);
            if (fit.Count > 0)
            {
                groupsPanel.Children.Add(PageInstanceSetup.Title("适配 " + Target));
                foreach (var g in fit) AddGroup(g, true);
            }
            if (other.Count > 0)
            {
                groupsPanel.Children.Add(PageInstanceSetup.Title(fit.Count > 0 ? "其他版本" : "全部版本"));
                foreach (var g in other) AddGroup(g, false);
            }
            // Reorders groups to match the on-screen order: fitting groups first, then the rest.
            groups = fit;
            groups.AddRange(other);
        }

        /// <summary>
        /// A group fits when its game version equals the target's base version. The loader is
        /// compared only for mods; for example, with a 1.20.1 fabric target a mod group
        /// forge|1.20.1 does not fit, but a resource pack group minecraft|1.20.1 does.
        /// </summary>
        private bool Fits(Group g)
        {
            string t = Target;
            if (string.IsNullOrEmpty(t)) return false;
            if (g.Mc != GameCore.BaseGameVersion(t)) return false;
            return projectType != "mod" || g.Loader == Modrinth.DetectLoader(t);
        }

        private void AddGroup(Group g, bool expanded)
        {
            g.Head = new Border
            {
                Background = Palette.B(Palette.Panel), CornerRadius = new CornerRadius(8),
                Padding = new Thickness(12, 8, 12, 8), Margin = new Thickness(0, 0, 0, 6),
                Cursor = System.Windows.Input.Cursors.Hand
            };
            var headText = new TextBlock
            {
                Text = (string.IsNullOrEmpty(g.Loader) ? "" : LoaderName(g.Loader) + " ") + g.Mc + "（" + g.Files.Count + " 个文件）",
                FontSize = 12.5, FontWeight = FontWeights.SemiBold, Foreground = Palette.B(Palette.Text)
            };
            g.Head.Child = headText;
            // Fitting groups start expanded and the others start collapsed; clicking the header
            // toggles the body.
            g.Body = new StackPanel { Margin = new Thickness(10, 0, 0, 8), Visibility = expanded ? Visibility.Visible : Visibility.Collapsed };
            foreach (var v in g.Files)
            {
                var r = FileRow(v);
                g.Rows.Add(r);
                g.Body.Children.Add(r);
            }
            g.Head.MouseLeftButtonUp += delegate { g.Body.Visibility = g.Body.Visibility == Visibility.Visible ? Visibility.Collapsed : Visibility.Visible; };
            groupsPanel.Children.Add(g.Head);
            groupsPanel.Children.Add(g.Body);
        }

        private static string LoaderName(string l)
        {
            switch (l)
            {
                case "fabric": return "Fabric";
                case "forge": return "Forge";
                case "neoforge": return "NeoForge";
                case "quilt": return "Quilt";
                default: return l;
            }
        }

        private FrameworkElement FileRow(Modrinth.MrVersion v)
        {
            var row = new Grid { Margin = new Thickness(0, 0, 0, 6) };
            row.ColumnDefinitions.Add(UiHelpers.StarCol());
            row.ColumnDefinitions.Add(UiHelpers.AutoCol());
            var info = new StackPanel();
            info.Children.Add(new TextBlock { Text = v.Name ?? v.VersionNumber, FontSize = 12.5, Foreground = Palette.B(Palette.Text), TextTrimming = TextTrimming.CharacterEllipsis });
            // Keeps the date part of the timestamp, e.g. "2023-06-20T10:00:00Z" gives
            // "2023-06-20"; a null or shorter value gives "".
            string date = v.DatePublished != null && v.DatePublished.Length >= 10 ? v.DatePublished.Substring(0, 10) : "";
            info.Children.Add(PageInstanceSetup.DimText(v.VersionNumber + " · " + TypeText(v.VersionType) + " · " + date + " · " + ResourceUiUtil.FormatDownloads(v.Downloads) + " 次下载"));
            if (v.RequiredDeps.Count > 0)
            {
                var names = new List<string>();
                foreach (string d in v.RequiredDeps) { string n; names.Add(depNames.TryGetValue(d, out n) ? n : d); }
                info.Children.Add(PageInstanceSetup.DimText("前置：" + string.Join("、", names.ToArray())));
            }
            row.Children.Add(info);
            var btn = new FlatButton("安装");
            btn.SetColors(ThemeManager.CurrentColor, Palette.Lighten(ThemeManager.CurrentColor, 0.2), Palette.Dark, Palette.Dark);
            btn.VerticalAlignment = VerticalAlignment.Center;
            // Target is read when the button is clicked, so the install follows the current combo
            // selection rather than the one at build time.
            btn.Click += delegate { Install(v, Target); };
            Grid.SetColumn(btn, 1);
            row.Children.Add(btn);
            return row;
        }

        private static string TypeText(string t)
        {
            // Unknown types are shown as they are, and null is shown as "".
            return t == "release" ? "正式版" : t == "beta" ? "测试版" : t == "alpha" ? "早期版" : (t ?? "");
        }

        // 安装一个文件：资源装进目标版本，整合包导入为新实例并设为当前版本
        private DownloadTaskItem Install(Modrinth.MrVersion v, string target)
        {
            if (!IsPack && string.IsNullOrEmpty(target)) { Toast("请先选择要安装到的版本"); return null; }
            string name = "安装 " + (hit.Title ?? hit.Slug) + " " + (v.VersionNumber ?? "");
            // The task item is found by name among the unfinished tasks, under the lock on
            // TaskCenter.Tasks. Two installs of the same file share a name, so the first
            // unfinished match is taken; item stays null if nothing matches.
            var reporter = TaskCenter.Register(name);
            DownloadTaskItem item = null;
            lock (TaskCenter.Tasks)
                foreach (DownloadTaskItem t in TaskCenter.Tasks) if (t.Name == name && !t.Finished) { item = t; break; }
            // Copied before queuing, so a later OnEnter that changes projectType does not affect
            // an install already running.
            string type = projectType;
            bool pack = IsPack;
            ThreadPool.QueueUserWorkItem(delegate
            {
                string msg;
                try
                {
                    if (pack)
                    {
                        string inst = Modrinth.InstallModpackFile(v, null, reporter);
                        // The imported pack becomes the config's current version and is saved at
                        // once.
                        if (Cfg != null) { Cfg.VersionId = inst; Cfg.Save(); }
                        msg = "整合包已导入：" + inst;
                    }
                    else
                    {
                        reporter(StepEvent.Start(0, "下载 " + v.File.Filename));
                        // The base game version and loader are both derived from the target
                        // version id.
                        Modrinth.InstallResourceFile(type, v, GameCore.BaseGameVersion(target), Modrinth.DetectLoader(target), target,
                            delegate(string s) { HglLog.Write(s); });
                        reporter(StepEvent.Done(0, true, null));
                        msg = "已安装到 " + target;
                    }
                    TaskCenter.Complete(item, true, "");
                }
                catch (Exception ex)
                {
                    TaskCenter.Complete(item, false, ex.Message);
                    msg = "安装失败：" + ex.Message;
                }
                Toast(msg);
            });
            // Returns at once; the install finishes on the thread pool and reports through
            // TaskCenter and a toast.
            return item;
        }

        // ---------- AI 史蒂夫 ----------

        // 该加载器 + 游戏版本的组；整合包（两者都为 null）取最新的组
        private Group FindGroup(string loader, string mcVersion)
        {
            if (groups.Count == 0) return null;
            // For modpacks Target is null, so nothing fits and groups stays in order of first
            // appearance; groups[0] therefore comes from the first fetched file.
            if (loader == null && mcVersion == null) return groups[0];
            foreach (var g in groups)
                if (g.Mc == mcVersion && (projectType != "mod" || g.Loader == loader)) return g;
            return null;
        }

        public FrameworkElement FindGroupHead(string loader, string mcVersion)
        {
            var g = FindGroup(loader, mcVersion);
            return g == null ? null : g.Head;
        }

        public bool AiExpandGroup(string loader, string mcVersion)
        {
            var g = FindGroup(loader, mcVersion);
            if (g == null) return false;
            g.Body.Visibility = Visibility.Visible;
            return true;
        }

        public bool AiPickFile(string loader, string mcVersion, out FrameworkElement fileRow)
        {
            fileRow = null;
            var g = FindGroup(loader, mcVersion);
            if (g == null || g.Rows.Count == 0) return false;
            // Picks the first file's row and scrolls it into view; any exception from
            // BringIntoView is ignored.
            fileRow = g.Rows[0];
            try { fileRow.BringIntoView(); } catch { }
            return true;
        }

        public DownloadTaskItem AiInstallFile(string loader, string mcVersion, string targetVersionId, out Modrinth.MrVersion picked)
        {
            picked = null;
            var g = FindGroup(loader, mcVersion);
            if (g == null || g.Files.Count == 0) return null;
            picked = g.Files[0];
            // Installs into the given version id rather than the combo selection, and returns the
            // task item found by Install.
            return Install(picked, targetVersionId);
        }
    }
}
