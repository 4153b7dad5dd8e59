/*
 * Drives the Modrinth search pages for mods, modpacks, data packs, resource packs and shaders. On
 * the first OnEnter the page fills the version combo, starts a one-time background fetch of
 * release versions and runs an initial search. StartSearch calls Modrinth.Search on the thread
 * pool and posts the result back to the dispatcher. A sequence counter drops any result that a
 * newer search has superseded. RenderList turns the stored results into cards in pages of 20, and
 * the "load more" button only widens the shown range over the list already fetched. The five
 * subclasses differ only in project type, title and route key.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using HugeLauncher.Ai;

namespace HugeLauncher.Ui.Pages
{
    internal static class ResourceUiUtil
    {
        // 下载量格式化：中文习惯，>=1亿 用「亿」，>=1万 用「万」
        public static string FormatDownloads(long n)
        {
            // Values are scaled and rounded to one decimal, e.g. 250000000 becomes "2.5 亿".
            if (n >= 100000000) return (n / 100000000.0).ToString("0.0") + " 亿";
            // For example, 15000 becomes "1.5 万", while 9999 drops through and prints as "9999".
            if (n >= 10000)     return (n / 10000.0).ToString("0.0") + " 万";
            return n.ToString();
        }

        /// <summary>
        /// The result comes from GameCore.BaseGameVersion(versionId) alone.
        /// </summary>
        public static string ExtractGameVersion(string versionId, string loader)
        {
            return GameCore.BaseGameVersion(versionId);
        }

        public static void SetImageSafe(Image img, string path)
        {
            try
            {
                // A null, empty or missing path returns without touching Source, so whatever image
                // was already shown stays.
                if (string.IsNullOrEmpty(path) || !System.IO.File.Exists(path)) return;
                img.Source = new BitmapImage(new Uri(path, UriKind.Absolute));
            }
            catch { }
        }

        public static void LoadHitIcon(Image img, string url)
        {
            // Tag records the URL this Image most recently asked for; the callback below compares
            // against it, so a late download for an earlier URL cannot replace a newer icon.
            img.Tag = url;
            // The placeholder is set first, so it stays visible while the icon downloads and
            // whenever the URL is empty.
            SetImageSafe(img, System.IO.Path.Combine(Paths.LauncherDir, "Images", "Blocks", "Egg.png"));
            if (string.IsNullOrEmpty(url)) return;
            // A non-null return is a cached local path that is used at once. Otherwise the
            // callback delivers the path later and marshals onto the image's dispatcher before
            // touching the control.
            string c = IconCache.Get(url, delegate(string u, string p)
            {
                img.Dispatcher.BeginInvoke(new Action(delegate
                {
                    if (object.Equals(img.Tag as string, u)) SetImageSafe(img, p);
                }));
            });
            if (c != null) SetImageSafe(img, c);
        }
    }

    // Mod / Modpack / DataPack / ResourcePack / Shader 五个下载页共用这套搜索框 + 列表
    internal abstract class PageResourceBase : PageBase
    {
        /// <summary>
        /// This is both the number of cards shown after each new search and the step added by every
        /// "load more" click.
        /// </summary>
        private const int PageSize = 20;

        protected readonly string ProjectType;  // mod/modpack/datapack/resourcepack/shader，给 Modrinth 搜 API 用
        protected readonly string TypeName;     // 顶栏副标题
        protected readonly string PageKey;       // 注册到 Navigator 的路由名

        private HintTextBox searchBox;
        private DarkComboBox versionCombo;
        private StackPanel listPanel;
        private FlatButton moreButton;

        /// <summary>
        /// Holds the full result list of the last accepted search. A failed search does not clear
        /// it.
        /// </summary>
        private List<Modrinth.SearchHit> allResults;
        /// <summary>
        /// Can exceed allResults.Count; RenderList clamps it with Math.Min.
        /// </summary>
        private int shownCount;
        /// <summary>
        /// True from StartSearch until the newest search's result is applied; results from
        /// superseded searches leave it set.
        /// </summary>
        private bool loading;
        /// <summary>
        /// Incremented once per StartSearch so that callbacks can tell whether they are still the
        /// latest search.
        /// </summary>
        private int searchSeq;
        /// <summary>
        /// Becomes true once any search has finished, whether it succeeded or failed, and no newer
        /// search is pending.
        /// </summary>
        public bool AiResultsReady
        {
            get { return !loading && searchedOnce; }
        }

        private bool searchedOnce;
        private bool comboInit;
        /// <summary>
        /// While set, the SelectionChanged handler ignores changes caused by filling the combo.
        /// </summary>
        private bool populating;  // Items.Add 时置位，屏住 SelectionChanged 免得填下拉时误触搜索
        /// <summary>
        /// Ensures the release list is fetched only once per page instance. A failed fetch is not
        /// retried.
        /// </summary>
        private bool versionsStarted;
        private List<string> versionValues = new List<string>(); // 与 combo 下拉项一一对应，SelectionChanged 时按 SelectedIndex 取

        public FrameworkElement SearchBoxElement { get { return searchBox; } }

        protected PageResourceBase(string projectType, string typeName, string pageKey)
        {
            ProjectType = projectType;
            TypeName = typeName;
            PageKey = pageKey;
            BuildUi();
            // The lambda reads the field at call time, so the registered lookup always returns
            // this page's current search box.
            HugeLauncher.Ai.UiMap.Register("res:search:" + projectType, () => searchBox);
        }

        // AI 代搜入口
        public void AiSearch(string query)
        {
            // A null query becomes an empty string, then the same path as the Search button runs.
            searchBox.Text = query ?? "";
            StartSearch();
        }

        /// <summary>
        /// Returns the first Border child of the result list after trying to scroll it into view,
        /// or null when there is none. Errors from BringIntoView are ignored.
        /// </summary>
        public FrameworkElement AiFirstItem()
        {
            foreach (object o in listPanel.Children)
            {
                Border b = o as Border;
                if (b == null) continue;
                try { b.BringIntoView(); } catch { }
                return b;
            }
            return null;
        }

        public Modrinth.SearchHit AiFirstHit()
        {
            // Reads the full result list rather than only the cards shown. It returns null before
            // any result set is stored or when the last one was empty.
            if (allResults == null || allResults.Count == 0) return null;
            return allResults[0];
        }

        /// <summary>
        /// Layout: scroll viewer, then a page stack, then the search card, then listPanel. The
        /// search row has a star column for the box and auto columns for the combo and button.
        /// moreButton is created here but is only placed in listPanel by RenderList.
        /// </summary>
        private void BuildUi()
        {
            SmoothScrollViewer scroll = new SmoothScrollViewer();
            scroll.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
            scroll.HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled;
            StackPanel page = new StackPanel();
            page.Margin = new Thickness(16);
            scroll.Content = page;
            Children.Add(scroll);

            Border card = MakeCard();
            card.Margin = new Thickness(0, 0, 0, 10);
            StackPanel cardInner = new StackPanel();
            card.Child = cardInner;

            TextBlock searchTitle = new TextBlock();
            searchTitle.Text = "搜索 " + TypeName;
            searchTitle.FontSize = 13;
            searchTitle.FontWeight = FontWeights.SemiBold;
            searchTitle.Foreground = Palette.B(Palette.Text);
            searchTitle.Margin = new Thickness(0, 0, 0, 10);
            cardInner.Children.Add(searchTitle);

            Grid row = new Grid();
            row.ColumnDefinitions.Add(UiHelpers.StarCol());
            row.ColumnDefinitions.Add(UiHelpers.AutoCol());
            row.ColumnDefinitions.Add(UiHelpers.AutoCol());

            searchBox = new HintTextBox("搜索名称...");
            searchBox.Margin = new Thickness(0, 0, 10, 0);
            searchBox.Box.KeyDown += delegate(object s, KeyEventArgs e)
            {
                // Handled stops Enter from routing further once it has started a search.
                if (e.Key == Key.Return) { e.Handled = true; StartSearch(); }
            };
            Grid.SetColumn(searchBox, 0);
            row.Children.Add(searchBox);

            versionCombo = new DarkComboBox();
            versionCombo.Width = 200;
            versionCombo.Margin = new Thickness(0, 0, 10, 0);
            // Only user-driven changes after the first OnEnter trigger a search. Programmatic
            // fills are masked by the populating flag.
            versionCombo.SelectionChanged += delegate { if (!populating && comboInit) StartSearch(); };
            Grid.SetColumn(versionCombo, 1);
            row.Children.Add(versionCombo);

            FlatButton searchBtn = new FlatButton("搜索");
            searchBtn.SetBold(true);
            searchBtn.Click += delegate { StartSearch(); };
            Grid.SetColumn(searchBtn, 2);
            row.Children.Add(searchBtn);

            cardInner.Children.Add(row);
            page.Children.Add(card);

            listPanel = new StackPanel();
            page.Children.Add(listPanel);

            moreButton = new FlatButton("加载更多");
            moreButton.HorizontalAlignment = HorizontalAlignment.Center;
            moreButton.Margin = new Thickness(0, 4, 0, 10);
            moreButton.Click += delegate
            {
                // No network request is made; the same allResults is re-rendered with 20 more
                // cards allowed.
                shownCount += PageSize;
                RenderList();
            };
        }

        private static Border MakeCard()
        {
            return new Border
            {
                Background = Palette.B(Palette.Panel),
                CornerRadius = new CornerRadius(8),
                Padding = new Thickness(14)
            };
        }

        public override void OnEnter()
        {
            // The first entry builds the fixed items. "当前版本" appears only when a version is
            // configured, so index 0 is that entry if present and "全部版本" otherwise.
            if (!comboInit)
            {
                comboInit = true;
                populating = true;
                string verId = Cfg != null ? Cfg.VersionId : null;
                if (!string.IsNullOrEmpty(verId))
                {
                    versionCombo.Items.Add("当前版本 (" + verId + ")");
                    // versionValues must stay index-aligned with versionCombo.Items, because
                    // SelectedGameVersion maps SelectedIndex through it.
                    versionValues.Add(ResourceUiUtil.ExtractGameVersion(verId, Modrinth.DetectLoader(verId)));
                }
                versionCombo.Items.Add("全部版本");
                // The empty string means no game_version filter.
                versionValues.Add("");
                versionCombo.SelectedIndex = 0;
                populating = false;
            }

            if (!versionsStarted)
            {
                versionsStarted = true;
                // Only entries of type "release" are kept. The list is appended after the fixed
                // items on the UI thread at Background priority, and the current selection is left
                // as it is.
                ThreadPool.QueueUserWorkItem(delegate
                {
                    List<string> releases = new List<string>();
                    Exception err = null;
                    try
                    {
                        foreach (GameCore.VersionEntry v in GameCore.GetVersionList())
                        {
                            if (v.Type == "release") releases.Add(v.Id);
                        }
                    }
                    catch (Exception ex) { err = ex; }
                    Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background, new Action(delegate
                    {
                        // On failure a toast is shown and the combo keeps just the fixed items.
                        if (err != null) { Toast("获取版本列表失败：" + err.Message); }
                        else
                        {
                            populating = true;
                            foreach (string id in releases)
                            {
                                versionCombo.Items.Add(id);
                                versionValues.Add(id);
                            }
                            populating = false;
                        }
                    }));
                });
            }

            // Runs only if no search has ever completed and none is in flight. Re-entering the
            // page therefore keeps earlier results, and a failed first search is retried only
            // through the retry button.
            if (!searchedOnce && !loading) StartSearch();
        }

        // 当前下拉值 ⇒ Modrinth game_version；空串 = 全部版本，不过滤
        private string SelectedGameVersion()
        {
            int i = versionCombo.SelectedIndex;
            // Any out-of-range index, such as -1 with nothing selected, maps to "" and searches
            // all versions.
            return (i >= 0 && i < versionValues.Count) ? versionValues[i] : "";
        }

        private void StartSearch()
        {
            // Example: search A gets seq 1 and search B gets seq 2. When A's result arrives, 1 !=
            // 2, so it is dropped and loading stays true until B's result arrives.
            int seq = ++searchSeq;   // 加载中再搜：以最新一次为准
            loading = true;
            // The query and version are read on the UI thread before queuing, because the worker
            // thread must not touch controls.
            string q = (searchBox.Text ?? "").Trim();
            string v = SelectedGameVersion();
            // The current list is replaced by the loading text immediately, so older cards
            // disappear while the search runs.
            ShowStatus("加载中...", false);
            ThreadPool.QueueUserWorkItem(delegate
            {
                List<Modrinth.SearchHit> res = null;
                Exception err = null;
                try { res = Modrinth.Search(ProjectType, q, v); }
                catch (Exception ex) { err = ex; }
                Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background, new Action(delegate
                {
                    if (seq != searchSeq) return;   // 已有更新的搜索，丢掉旧结果
                    loading = false;
                    searchedOnce = true;
                    if (err != null)
                    {
                        Toast(err.Message);
                        ShowStatus("加载失败：" + err.Message, true);
                    }
                    else
                    {
                        allResults = res;
                        // Every accepted result set restarts at the first page of 20.
                        shownCount = PageSize;
                        RenderList();
                    }
                }));
            });
        }

        /// <summary>
        /// Clears the list and shows a centred message. With retry set, it adds a button that
        /// reruns StartSearch using whatever the box and combo hold at click time.
        /// </summary>
        private void ShowStatus(string text, bool retry)
        {
            listPanel.Children.Clear();
            TextBlock info = new TextBlock();
            info.Text = text;
            info.Foreground = Palette.B(Palette.Dim);
            info.FontSize = 12;
            info.HorizontalAlignment = HorizontalAlignment.Center;
            info.Margin = new Thickness(0, 40, 0, retry ? 10 : 40);
            listPanel.Children.Add(info);
            if (retry)
            {
                FlatButton btn = new FlatButton("重试");
                btn.HorizontalAlignment = HorizontalAlignment.Center;
                btn.Margin = new Thickness(0, 0, 0, 40);
                btn.Click += delegate { StartSearch(); };
                listPanel.Children.Add(btn);
            }
        }

        private void RenderList()
        {
            listPanel.Children.Clear();
            if (allResults == null || allResults.Count == 0)
            {
                ShowStatus("未找到相关资源", false);
                return;
            }
            // Example with 45 hits: 20 cards are shown first, then 40; on the third click
            // shownCount is 60, so 45 cards are shown and moreButton is no longer appended.
            int count = Math.Min(shownCount, allResults.Count);
            for (int i = 0; i < count; i++) listPanel.Children.Add(BuildHitCard(allResults[i]));
            if (shownCount < allResults.Count) listPanel.Children.Add(moreButton);
        }

        /// <summary>
        /// Builds one clickable card in a three-column grid: a 48px icon, then the title, optional
        /// author line and description, then the download count and a details button.
        /// </summary>
        private Border BuildHitCard(Modrinth.SearchHit hit)
        {
            Border card = new Border();
            // The brush is kept in a local so the hover handlers animate exactly the instance
            // assigned to this card's Background.
            SolidColorBrush cardBrush = Palette.B(Palette.Panel);
            card.Background = cardBrush;
            card.CornerRadius = new CornerRadius(8);
            card.Padding = new Thickness(14);
            card.Margin = new Thickness(0, 0, 0, 10);
            card.Cursor = Cursors.Hand;

            Grid row = new Grid();
            row.ColumnDefinitions.Add(UiHelpers.AutoCol());
            row.ColumnDefinitions.Add(UiHelpers.StarCol());
            row.ColumnDefinitions.Add(UiHelpers.AutoCol());
            card.Child = row;

            Image icon = new Image();
            icon.Width = 48; icon.Height = 48;
            icon.Margin = new Thickness(0, 0, 12, 0);
            icon.VerticalAlignment = VerticalAlignment.Top;
            ResourceUiUtil.LoadHitIcon(icon, hit.IconUrl);
            Grid.SetColumn(icon, 0);
            row.Children.Add(icon);

            StackPanel textPanel = new StackPanel();
            textPanel.VerticalAlignment = VerticalAlignment.Center;

            TextBlock titleText = new TextBlock();
            // Falls back to the slug when the title is null or empty.
            titleText.Text = string.IsNullOrEmpty(hit.Title) ? hit.Slug : hit.Title;
            titleText.FontSize = 13;
            titleText.FontWeight = FontWeights.SemiBold;
            titleText.Foreground = Palette.B(Palette.Text);
            titleText.TextTrimming = TextTrimming.CharacterEllipsis;
            textPanel.Children.Add(titleText);

            // The author line is omitted entirely when the author is empty, rather than shown
            // blank.
            if (!string.IsNullOrEmpty(hit.Author))
            {
                TextBlock authorText = new TextBlock();
                authorText.Text = hit.Author;
                authorText.FontSize = 11;
                authorText.Foreground = Palette.B(Palette.Dim);
                authorText.Margin = new Thickness(0, 2, 0, 0);
                textPanel.Children.Add(authorText);
            }

            TextBlock descText = new TextBlock();
            descText.Text = hit.Description ?? "";
            descText.FontSize = 12;
            descText.Foreground = Palette.B(Palette.Dim);
            descText.TextTrimming = TextTrimming.CharacterEllipsis;
            descText.Margin = new Thickness(0, 4, 0, 0);
            textPanel.Children.Add(descText);

            Grid.SetColumn(textPanel, 1);
            row.Children.Add(textPanel);

            StackPanel rightPanel = new StackPanel();
            rightPanel.VerticalAlignment = VerticalAlignment.Center;
            rightPanel.Margin = new Thickness(12, 0, 0, 0);

            TextBlock downloadText = new TextBlock();
            downloadText.Text = ResourceUiUtil.FormatDownloads(hit.Downloads) + " 次下载";
            downloadText.FontSize = 11;
            downloadText.Foreground = Palette.B(Palette.Dim);
            downloadText.HorizontalAlignment = HorizontalAlignment.Right;
            downloadText.Margin = new Thickness(0, 0, 0, 8);
            rightPanel.Children.Add(downloadText);

            FlatButton detailBtn = new FlatButton("详情");
            detailBtn.Click += delegate { OpenDetail(hit); };
            rightPanel.Children.Add(detailBtn);

            Grid.SetColumn(rightPanel, 2);
            row.Children.Add(rightPanel);

            card.MouseEnter += delegate { ThemeManager.AnimateColor(cardBrush, Palette.BtnHover, 150); };
            card.MouseLeave += delegate { ThemeManager.AnimateColor(cardBrush, Palette.Panel, 180); };
            // Clicking anywhere on the card opens the same detail view as the 详情 button.
            card.MouseLeftButtonUp += delegate { OpenDetail(hit); };

            return card;
        }

        private void OpenDetail(Modrinth.SearchHit hit)
        {
            // Passes the hit together with this page's route key, so the detail page receives the
            // key of the list page that opened it.
            Navigator.Go("download:detail", new object[] { hit, PageKey });
        }
    }

    // 按右栏点进来的子类型，五个路由共用 PageResourceBase
    internal class PageDownloadMod : PageResourceBase { public PageDownloadMod() : base("mod", "Mod", "download:mod") { } }
    /// <summary>
    /// Each subclass fixes the Modrinth project type, the title text and the route key passed to
    /// the shared base page.
    /// </summary>
    internal class PageDownloadPack : PageResourceBase { public PageDownloadPack() : base("modpack", "整合包", "download:pack") { } }
    internal class PageDownloadDataPack : PageResourceBase { public PageDownloadDataPack() : base("datapack", "数据包", "download:datapack") { } }
    internal class PageDownloadResourcePack : PageResourceBase { public PageDownloadResourcePack() : base("resourcepack", "资源包", "download:resourcepack") { } }
    internal class PageDownloadShader : PageResourceBase { public PageDownloadShader() : base("shader", "光影包", "download:shader") { } }
}
