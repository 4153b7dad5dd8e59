/*
 * Shows game versions fetched on a background thread, grouped into release, snapshot and other
 * cards, and switches to an install confirmation view when a row is clicked. The confirmation view
 * is rebuilt by OpenConfirm. It creates three LoaderCard objects (Forge, NeoForge, Fabric). Each
 * card fetches its own version list on the thread pool only when expanded or checked, and applies
 * the result on the UI thread through the Dispatcher; checking one card clears the others through
 * OnLoaderChecked. StartInstall takes the first card that has a selection, registers a TaskCenter
 * task, jumps to the download page and runs the vanilla and loader install on a worker thread. The
 * public Ai members drive these same paths and depend on OpenConfirm having run, since _selected
 * and the card fields are only set there.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Threading;
using System.Windows.Threading;
using System.Windows.Media.Imaging;
using System.IO.Compression;

namespace HugeLauncher.Ui.Pages
{
    // 下载 / 安装页：版本列表（Release / Snapshot / Old 分卡）+ 安装确认（纯原版 / 加载器 / Mod）
    internal class PageDownloadInstall : PageBase
    {
        /// <summary>
        /// True only after a successful fetch; the refresh button sets it back to false before
        /// fetching again.
        /// </summary>
        public bool VersionsLoaded { get { return _versionsLoaded; } }
        /// <summary>
        /// Returns the row that BuildVersionRow registered for this exact id, or null when the
        /// cards are not built yet, the id is unknown, or the id is in a snapshot or old group that
        /// is hidden, because no row is created for those.
        /// </summary>
        public FrameworkElement FindVersionItem(string version)
        {
            Border b;
            if (version == null || !_rowByVersion.TryGetValue(version, out b)) return null;
            // A failure to scroll is ignored so the caller still gets the row.
            try { b.BringIntoView(); }
            catch { }
            return b;
        }
        /// <summary>
        /// Null until OpenConfirm has run once; after that it is the button of the most recently
        /// built confirmation view.
        /// </summary>
        public FrameworkElement ConfirmButton { get { return _btnInstall; } }

        // AI 兼容：直接打开某个版本的安装确认页（找到就跳转，没找到返回 false）
        public bool AiOpenConfirm(string versionId)
        {
            // Scans every fetched entry, hidden groups included, so it can open the confirmation
            // for a version that has no visible row.
            foreach (GameCore.VersionEntry ve in _versions)
                if (ve.Id == versionId) { OpenConfirm(ve); return true; }
            return false;
        }

        // ---- 安装确认页 · 加载器支持（AI 兼容）----
        // 按名称索引加载器卡片（不区分大小写）
        private LoaderCard CardFor(string loader)
        {
            // Null becomes an empty string and lowercasing makes "Forge" and "FORGE" match;
            // unknown names fall through to null.
            string key = (loader ?? "").ToLowerInvariant();
            switch (key)
            {
                // These fields are replaced on every OpenConfirm, so the lookup always returns the
                // cards of the current confirmation view, or null before the first one.
                case "forge": return _cardForge;
                case "neoforge": return _cardNeoForge;
                case "fabric": return _cardFabric;
                default: return null; // OptiFine/OptiFabric/LiteLoader 暂不支持
            }
        }

        // 取出加载器卡片的 UI，供 AI 框选定位（卡片存在时才有）
        public FrameworkElement LoaderCardElement(string loader)
        {
            // Null for unsupported or unknown loader names, so callers must check the result.
            LoaderCard card = CardFor(loader);
            if (card == null) return null;
            try { card.Card.BringIntoView(); }
            catch { }
            return card.Card;
        }

        // AI 选择指定加载器（会自动展开卡片并选用最新版本，同组互斥）
        public void AiSelectLoader(string loader)
        {
            LoaderCard card = CardFor(loader);
            // Unknown names are ignored silently.
            if (card != null) card.AiPickLatest();
        }

        // 该加载器是否已就绪（已勾选 + 已从列表中选定版本）
        public bool AiLoaderReady(string loader)
        {
            LoaderCard card = CardFor(loader);
            // Stays false while the card's version list is still being fetched, so a caller can
            // poll this after AiSelectLoader.
            return card != null && card.HasSelection;
        }

        // AI 发起安装（沿用后台安装流程），返回对应的下载任务项供轮询
        DownloadTaskItem _lastInstallItem;
        /// <summary>
        /// StartInstall sets _lastInstallItem before it queues the worker, so the item is available
        /// as soon as this returns; it is null when no unfinished task with the expected name was
        /// found.
        /// </summary>
        public DownloadTaskItem AiStartInstall()
        {
            StartInstall();
            return _lastInstallItem;
        }

        // 加载器种类
        private enum LoaderKind { Forge, NeoForge, Fabric }

        // 一个加载器卡片的控件与数据
        private class LoaderCard
        {
            /// <summary>
            /// Root border returned by MakeCard; OpenConfirm adds it to the confirmation panel.
            /// </summary>
            public Border Card;        // 整张加载器卡片（含折叠内容）
            public MiniCheckBox Chk;   // 是否启用
            public DarkComboBox Combo; // 可用版本下拉
            public LoaderKind Kind;    // 加载器种类
            PageDownloadInstall _owner;// 回调到页面
            TextBlock _status;         // 标题行右侧状态（已选 / 可以添加 / 获取中 / 加载失败）
            Border _content;           // 可折叠的展开内容
            TextBlock _chevron;        // 展开/收起指示（▾ / ▴）
            /// <summary>
            /// Item i of Combo shows Vers[i], and SelectedVersion relies on this shared index.
            /// </summary>
            public List<Loaders.LoaderVersion> Vers; // 该加载器可用版本（null=未加载）
            /// <summary>
            /// Set when a fetch throws; UpdateStatus checks it before any other state.
            /// </summary>
            public bool Failed;        // 加载失败
            public string Title;       // 标题（报错提示用）
            bool _expanded;            // 是否已展开
            /// <summary>
            /// _loading stops a second fetch while one is in flight; _loaded stops any fetch after
            /// a success.
            /// </summary>
            bool _loading, _loaded;    // 异步获取版本列表状态

            /// <summary>
            /// Builds the header and the collapsed content without fetching anything. For the
            /// Fabric kind it also creates the owner's Fabric API checkbox, which ties that page
            /// field to the current Fabric card.
            /// </summary>
            public LoaderCard(PageDownloadInstall owner, string title, string icon, LoaderKind kind)
            {
                _owner = owner;
                Title = title;
                Kind = kind;

                StackPanel root;
                // MakeCard hands back its inner StackPanel through the out parameter, and the
                // header and content are stacked into it.
                Card = MakeCard(out root);
                Card.Margin = new Thickness(16, 5, 16, 5);

                // 标题栏：图标 + 名称 + 右侧"可以添加"状态 + 下拉箭头（折叠）
                Grid head = new Grid();
                // Four columns: icon, title taking the remaining width, status text and chevron.
                head.Height = 40;
                head.Cursor = Cursors.Hand;
                head.ColumnDefinitions.Add(UiHelpers.AutoCol());
                head.ColumnDefinitions.Add(UiHelpers.StarCol());
                head.ColumnDefinitions.Add(UiHelpers.AutoCol()); // 状态
                head.ColumnDefinitions.Add(UiHelpers.AutoCol()); // 箭头
                Image ic = BlockIcon(icon, 16);
                ic.Margin = new Thickness(0, 0, 10, 0); ic.VerticalAlignment = VerticalAlignment.Center;
                head.Children.Add(ic);
                TextBlock t = MakeText(title, 13, Palette.Text, true);
                Grid.SetColumn(t, 1); head.Children.Add(t);
                _status = MakeText("可以添加", 11, Palette.Dim, false);
                _status.Margin = new Thickness(0, 0, 12, 0);
                Grid.SetColumn(_status, 2); head.Children.Add(_status);
                _chevron = MakeText("▾", 12, Palette.Dim, false);
                Grid.SetColumn(_chevron, 3); head.Children.Add(_chevron);
                // A click anywhere on the header row toggles the card, not only a click on the
                // chevron.
                head.MouseLeftButtonUp += (s, e) => Toggle();
                root.Children.Add(head);

                // 展开内容：开关 + 版本下拉
                StackPanel content = new StackPanel();
                content.Margin = new Thickness(4, 4, 4, 6);
                StackPanel opts = new StackPanel();
                opts.Orientation = Orientation.Horizontal;
                opts.Margin = new Thickness(0, 0, 0, 8);
                Chk = new MiniCheckBox();
                Chk.VerticalAlignment = VerticalAlignment.Center;
                // Every check change, whether made by the user or in code, goes through
                // OnCheckChanged.
                Chk.Changed += delegate { OnCheckChanged(); };
                opts.Children.Add(Chk);
                TextBlock opt = MakeText("安装 " + title, 12, Palette.Text, false);
                opt.Margin = new Thickness(8, 0, 0, 0);
                opts.Children.Add(opt);
                content.Children.Add(opts);
                Combo = new DarkComboBox();
                Combo.Height = 26;
                // Selection changes may check the card; see OnSelectionChanged.
                Combo.SelectionChanged += delegate { OnSelectionChanged(); };
                content.Children.Add(Combo);

                // Only the Fabric card gets the extra API option. StartInstall reads it only when
                // Fabric is the chosen loader.
                if (kind == LoaderKind.Fabric)
                {
                    StackPanel apiOpts = new StackPanel();
                    apiOpts.Orientation = Orientation.Horizontal;
                    apiOpts.Margin = new Thickness(0, 8, 0, 0);
                    // OpenConfirm sets this field to null before it creates the cards, so after
                    // construction it refers to this card's checkbox.
                    owner._chkFabricApi = new MiniCheckBox();
                    owner._chkFabricApi.VerticalAlignment = VerticalAlignment.Center;
                    apiOpts.Children.Add(owner._chkFabricApi);
                    TextBlock apiOpt = MakeText("同时安装 Fabric API（大多数 Mod 需要）", 12, Palette.Text, false);
                    apiOpt.Margin = new Thickness(8, 0, 0, 0);
                    apiOpts.Children.Add(apiOpt);
                    content.Children.Add(apiOpts);
                }

                _content = new Border();
                _content.Child = content;
                // Starts hidden; the version list is not requested until Toggle or a check calls
                // StartLoad.
                _content.Visibility = Visibility.Collapsed;
                root.Children.Add(_content);
            }

            // 展开 / 收起（展开时内容淡入并开始获取版本）
            void Toggle()
            {
                // Flips state first so the chevron and the branch below both use the new value.
                _expanded = !_expanded;
                _chevron.Text = _expanded ? "▴" : "▾";
                if (_expanded)
                {
                    // Opacity is reset to 0 before the content is shown so that the fade always
                    // starts from transparent.
                    _content.Opacity = 0;
                    _content.Visibility = Visibility.Visible;
                    ThemeManager.AnimateDouble(_content, UIElement.OpacityProperty, 1, 150);
                    // Safe to call on every expand because StartLoad returns early when a fetch is
                    // running or done.
                    StartLoad();
                }
                else _content.Visibility = Visibility.Collapsed;
            }

            // 异步获取该加载器可用版本（按当前游戏版本过滤）
            void StartLoad()
            {
                // Guard against duplicate fetches. After a failure both flags are false, so
                // expanding or checking again retries.
                if (_loaded || _loading) return;
                _loading = true;
                _status.Text = "获取中……";
                // Kind and the game version id are copied on the UI thread so the worker never
                // reads page fields that a later OpenConfirm could replace.
                LoaderKind k = Kind; string mc = _owner._selected.Id;
                // The network or disk work runs on a pool thread; any exception is kept in err and
                // not thrown there.
                ThreadPool.QueueUserWorkItem(delegate
                {
                    List<Loaders.LoaderVersion> list = null; Exception err = null;
                    try
                    {
                        if (k == LoaderKind.Forge) list = Loaders.GetForgeVersions(mc);
                        else if (k == LoaderKind.NeoForge) list = Loaders.GetNeoForgeVersions(mc);
                        else list = Loaders.GetFabricLoaderList(mc);
                    }
                    catch (Exception ex) { err = ex; }
                    // All control and field updates are marshalled back to the UI thread at
                    // Background priority.
                    _owner.Dispatcher.BeginInvoke(DispatcherPriority.Background, (Action)delegate
                    {
                        _loading = false;
                        if (err != null)
                        {
                            Failed = true;
                            _status.Text = "加载失败";
                            Toast(Title + " 版本列表获取失败：" + err.Message);
                        }
                        else
                        {
                            _loaded = true;
                            // A null result is treated as an empty list, so the Count checks
                            // elsewhere never meet a null after a success.
                            Vers = list ?? new List<Loaders.LoaderVersion>();
                            Combo.Items.Clear();
                            // Shows the label when there is one and falls back to the raw version
                            // string; items are added in Vers order.
                            foreach (Loaders.LoaderVersion lv in Vers) Combo.Items.Add(string.IsNullOrEmpty(lv.Label) ? lv.Version : lv.Label);
                            if (Vers.Count == 0) { _status.Text = "无可用版本"; }
                            else
                            {
                                _status.Text = "可以添加";
                                // If the box was checked while the fetch was running, the first
                                // entry is picked now. Setting SelectedIndex raises
                                // SelectionChanged, which refreshes the status text to that label.
                                if (Chk.IsChecked) Combo.SelectedIndex = 0;
                            }
                        }
                    });
                });
            }

            // 开关变动：同组互斥取消其他加载器；立即原地刷新状态；
            // 勾选时若版本尚未加载则立刻开始获取
            void OnCheckChanged()
            {
                if (Chk.IsChecked)
                {
                    // Clears every other loader card before this card continues, so at most one
                    // card stays checked.
                    _owner.OnLoaderChecked(this);
                    // Checking a card that was never expanded starts the fetch too, so the list
                    // can arrive without the user opening it.
                    if (!_loaded && !_loading) StartLoad();
                    // With a list already loaded and nothing chosen, the first entry becomes the
                    // default.
                    if (Vers != null && Vers.Count > 0 && Combo.SelectedIndex < 0) Combo.SelectedIndex = 0;
                }
                UpdateStatus();
            }

            void OnSelectionChanged()
            {
                // Choosing a version while unchecked checks the card, and the check path refreshes
                // the status. Otherwise, including when OnLoaderChecked clears the selection to
                // -1, only the status text is refreshed.
                if (Combo.SelectedIndex >= 0 && !Chk.IsChecked) Chk.SetChecked(true, true);
                else UpdateStatus();
            }

            // 标题行右侧状态说明
            void UpdateStatus()
            {
                // Order of precedence: failure, then an empty list, then the chosen label when
                // checked, then the default text.
                if (Failed) _status.Text = "加载失败";
                else if (Vers != null && Vers.Count == 0) _status.Text = "无可用版本";
                else if (Chk.IsChecked && Combo.SelectedIndex >= 0) _status.Text = Combo.SelectedItem as string;
                else _status.Text = "可以添加";
            }

            // 该卡片是否已选定可安装的版本（已勾选且已加载、选中）
            public bool HasSelection
            {
                // All four conditions must hold. For example, a card that is checked while its
                // list is still loading reports false, and StartInstall then treats it as not
                // chosen.
                get { return Chk.IsChecked && Vers != null && Vers.Count > 0 && Combo.SelectedIndex >= 0; }
            }

            // AI 使用：展开卡片、启用开关并选用最新版本（版本需已加载完成）
            public void AiPickLatest()
            {
                // Expanding starts the fetch if needed. If the list has not arrived, only the
                // checkbox is set here, and StartLoad's completion picks index 0 because the box
                // is already checked.
                if (!_expanded) Toggle();
                Chk.SetChecked(true, true);
                if (Vers != null && Vers.Count > 0 && Combo.SelectedIndex < 0) Combo.SelectedIndex = 0;
            }

            // 当前选中的加载器版本号（未选中/未就绪则为 null）
            public string SelectedVersion
            {
                // Returns the raw Version, not the display label, using the index that Combo and
                // Vers share.
                get { if (!HasSelection) return null; return Vers[Combo.SelectedIndex].Version; }
            }
        }

        private ScrollViewer _listView, _confirmView;
        private StackPanel _listPanel, _confirmPanel;
        private TextBlock _loadingText;
        /// <summary>
        /// _versionsLoading stops OnEnter from starting a second fetch; _cardsBuilt lets OnEnter
        /// only refresh the tags instead of rebuilding the rows.
        /// </summary>
        private bool _versionsLoaded, _versionsLoading, _cardsBuilt;
        private MiniCheckBox _chkSnapshots;
        /// <summary>
        /// Version whose confirmation view is open; set by OpenConfirm and read by StartInstall and
        /// the loader cards.
        /// </summary>
        private GameCore.VersionEntry _selected;
        private LoaderCard _cardForge, _cardNeoForge, _cardFabric; // 三个加载器折叠卡片
        private MiniCheckBox _chkFabricApi; // Fabric 附带 Fabric API（勾选则安装完成后一并装）
        private FlatButton _btnInstall;
        private List<GameCore.VersionEntry> _versions = new List<GameCore.VersionEntry>();
        /// <summary>
        /// Replaced as a whole by RefreshInstalled; the previous set is kept when reading the
        /// installed versions fails.
        /// </summary>
        private HashSet<string> _installed = new HashSet<string>();
        /// <summary>
        /// Maps a version id to its row; cleared and refilled by each BuildVersionCards, and also
        /// read for the row's installed tag.
        /// </summary>
        private readonly Dictionary<string, Border> _rowByVersion = new Dictionary<string, Border>();
        /// <summary>
        /// Shared by all instances and keyed by the relative path, so each image file is decoded
        /// once per process.
        /// </summary>
        private static readonly Dictionary<string, BitmapImage> iconCache = new Dictionary<string, BitmapImage>();

        /// <summary>
        /// Both scroll views sit in the same page, and only one of them is visible at a time.
        /// </summary>
        public PageDownloadInstall()
        {
            _listPanel = new StackPanel();
            _listView = new SmoothScrollViewer();
            _listView.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
            _listView.HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled;
            _listView.Content = _listPanel;
            Children.Add(_listView);

            _confirmPanel = new StackPanel();
            _confirmView = new SmoothScrollViewer();
            _confirmView.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
            _confirmView.HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled;
            _confirmView.Content = _confirmPanel;
            _confirmView.Visibility = Visibility.Collapsed;
            Children.Add(_confirmView);

            // The skeleton must exist before OnEnter, because BuildVersionCards keeps its first
            // two children.
            BuildListSkeleton();
        }

        /// <summary>
        /// Refreshes installed state on every visit, then fetches the list, builds the rows, or
        /// only updates the installed tags, depending on the load flags.
        /// </summary>
        public override void OnEnter()
        {
            RefreshInstalled();
            if (!_versionsLoaded && !_versionsLoading) StartLoadVersions();
            else if (_versionsLoaded)
            {
                // Rows already built are kept, and only their installed labels change.
                if (!_cardsBuilt) BuildVersionCards();
                else RefreshInstalledTags();
            }
        }

        // 从 Launcher 目录读取方块材质图标
        private static Image BlockIcon(string relPath, double size)
        {
            // Returns a sized Image even when loading fails, so layouts keep their spacing without
            // an icon.
            Image img = new Image();
            try
            {
                BitmapImage bi;
                if (!iconCache.TryGetValue(relPath, out bi))
                {
                    bi = new BitmapImage();
                    bi.BeginInit();
                    // relPath begins with "/", so it is appended directly to the launcher
                    // directory to form an absolute file URI.
                    bi.UriSource = new Uri(Paths.LauncherDir + relPath, UriKind.Absolute);
                    // OnLoad decodes the file during EndInit, and Freeze makes the bitmap
                    // immutable so one cached instance can be shared by many Image controls.
                    bi.CacheOption = BitmapCacheOption.OnLoad;
                    bi.EndInit();
                    bi.Freeze();
                    iconCache[relPath] = bi;
                }
                img.Source = bi;
            }
            catch { }
            img.Width = size; img.Height = size;
            return img;
        }

        /// <summary>
        /// Any type other than release or snapshot gets the old-version icon.
        /// </summary>
        private static string IconForType(string type)
        {
            if (type == "release") return "/Images/Blocks/Grass.png";
            if (type == "snapshot") return "/Images/Blocks/CommandBlock.png";
            return "/Images/Blocks/CobbleStone.png";
        }

        /// <summary>
        /// Same three-way split as IconForType and BuildVersionCards; any other type is labelled as
        /// old.
        /// </summary>
        private static string LabelForType(string type)
        {
            if (type == "release") return "正式版";
            if (type == "snapshot") return "快照版";
            return "远古版";
        }

        /// <summary>
        /// Gives the caller the inner panel through the out parameter so that it can fill the card.
        /// </summary>
        private static Border MakeCard(out StackPanel content)
        {
            Border card = new Border();
            card.Background = Palette.B(Palette.Panel);
            card.CornerRadius = new CornerRadius(8);
            card.Padding = new Thickness(14);

            StackPanel sp = new StackPanel();
            card.Child = sp;
            content = sp;
            return card;
        }

        private static TextBlock MakeText(string text, double size, Color color, bool bold)
        {
            TextBlock tb = new TextBlock();
            tb.Text = text;
            tb.FontSize = size;
            tb.Foreground = Palette.B(color);
            if (bold) tb.FontWeight = FontWeights.SemiBold;
            tb.VerticalAlignment = VerticalAlignment.Center;
            return tb;
        }

        // 初始版本列表骨架：标题栏 + 加载提示
        private void BuildListSkeleton()
        {
            // Children after this method: index 0 is the title card and index 1 is the loading
            // text; BuildVersionCards removes only what comes after them.
            _listPanel.Children.Clear();

            StackPanel content;
            Border titleCard = MakeCard(out content);
            titleCard.Margin = new Thickness(16, 16, 16, 5);

            Grid grid = new Grid();
            grid.ColumnDefinitions.Add(UiHelpers.StarCol());
            grid.ColumnDefinitions.Add(UiHelpers.AutoCol());

            TextBlock title = MakeText("选择要下载的 Minecraft 版本", 13, Palette.Text, true);
            grid.Children.Add(title);

            StackPanel right = new StackPanel();
            right.Orientation = Orientation.Horizontal;
            right.VerticalAlignment = VerticalAlignment.Center;

            _chkSnapshots = new MiniCheckBox();
            _chkSnapshots.VerticalAlignment = VerticalAlignment.Center;
            // Saves the setting to Cfg, ignoring save errors, and rebuilds the groups at once when
            // the list is already loaded.
            _chkSnapshots.Changed += delegate
            {
                if (Cfg != null) { Cfg.ShowSnapshots = _chkSnapshots.IsChecked; try { Cfg.Save(); } catch { } }
                if (_versionsLoaded) BuildVersionCards();
            };
            right.Children.Add(_chkSnapshots);
            TextBlock snapLabel = MakeText("显示快照版", 12, Palette.Dim, false);
            snapLabel.Margin = new Thickness(6, 0, 14, 0);
            right.Children.Add(snapLabel);

            FlatButton refresh = new FlatButton("刷新");
            refresh.SetPadding(new Thickness(14, 5, 14, 5));
            // Clears the loaded flag and fetches again; the existing rows stay until the new
            // result rebuilds them.
            refresh.Click += delegate { _versionsLoaded = false; StartLoadVersions(); };
            right.Children.Add(refresh);

            Grid.SetColumn(right, 1);
            grid.Children.Add(right);
            content.Children.Add(grid);
            _listPanel.Children.Add(titleCard);

            // The same text block later shows the fetch error message.
            _loadingText = MakeText("正在获取版本列表……", 13, Palette.Dim, false);
            _loadingText.HorizontalAlignment = HorizontalAlignment.Center;
            _loadingText.Margin = new Thickness(0, 60, 0, 0);
            _listPanel.Children.Add(_loadingText);
        }

        private void RefreshInstalled()
        {
            // Any exception keeps the previous set instead of clearing it.
            try { _installed = new HashSet<string>(GameCore.GetInstalledVersions()); } catch { }
        }

        private void RefreshInstalledTags()
        {
            // Each row's Tag holds its status TextBlock, set in BuildVersionRow.
            foreach (var kv in _rowByVersion)
            {
                var tag = kv.Value.Tag as TextBlock;
                if (tag != null) ApplyInstalledState(kv.Value, tag, _installed.Contains(kv.Key));
            }
        }

        private static void ApplyInstalledState(Border row, TextBlock tag, bool installed)
        {
            tag.Text = installed ? "已安装" : "点击下载";
            // Hidden rather than Collapsed keeps the label's space, so the row does not shift when
            // the hover text appears.
            tag.Visibility = installed ? Visibility.Visible : Visibility.Hidden;
            // Installed rows explain that clicking installs a copy whose name gets a "#" suffix.
            row.ToolTip = installed ? "已安装，点击将再次安装为副本（名称后加 #）" : null;
        }

        /// <summary>
        /// Shows the loading text and fetches the version list on a pool thread; the result is
        /// applied on the UI thread.
        /// </summary>
        private void StartLoadVersions()
        {
            _versionsLoading = true;
            if (_loadingText != null) _loadingText.Visibility = Visibility.Visible;
            ThreadPool.QueueUserWorkItem(delegate
            {
                List<GameCore.VersionEntry> list = null; Exception error = null;
                try { list = GameCore.GetVersionList(); }
                catch (Exception ex) { error = ex; }
                // Flags, fields and controls are only changed inside this UI-thread callback.
                Dispatcher.BeginInvoke(DispatcherPriority.Background, (Action)delegate
                {
                    _versionsLoading = false;
                    if (error != null)
                    {
                        // On failure _versionsLoaded stays false, so the next OnEnter tries again.
                        if (_loadingText != null) _loadingText.Text = "版本列表获取失败：" + error.Message;
                        Toast("版本列表获取失败：" + error.Message);
                    }
                    else
                    {
                        _versions = list ?? new List<GameCore.VersionEntry>();
                        // Installed state is read again so the new rows get current tags.
                        RefreshInstalled();
                        _versionsLoaded = true;
                        BuildVersionCards();
                    }
                });
            });
        }

        // 版本列表页：把可用版本按 Releases / Snapshots / Legacy 分成多个卡片
        private void BuildVersionCards()
        {
            while (_listPanel.Children.Count > 2) _listPanel.Children.RemoveAt(2);
            // The loop above removed every group card and kept the title card and the loading
            // text.
            _rowByVersion.Clear();
            _loadingText.Visibility = Visibility.Collapsed;

            // Brings the checkbox in line with the stored setting before the groups are chosen.
            if (Cfg != null) _chkSnapshots.SetChecked(Cfg.ShowSnapshots, false);

            List<GameCore.VersionEntry> releases = new List<GameCore.VersionEntry>();
            List<GameCore.VersionEntry> snapshots = new List<GameCore.VersionEntry>();
            List<GameCore.VersionEntry> olds = new List<GameCore.VersionEntry>();
            // Entries keep their fetched order within each group; a type that is neither release
            // nor snapshot goes into the old group.
            foreach (GameCore.VersionEntry ve in _versions)
            {
                if (ve.Type == "release") releases.Add(ve);
                else if (ve.Type == "snapshot") snapshots.Add(ve);
                else olds.Add(ve);
            }

            // The release card is always added, even as "(0)" with no rows. Snapshot and old cards
            // need the setting on and at least one entry, so a setting that is on with zero
            // snapshots adds no snapshot card.
            bool showSnap = Cfg != null && Cfg.ShowSnapshots;
            _listPanel.Children.Add(BuildGroupCard("正式版 (" + releases.Count + ")", releases));
            if (showSnap && snapshots.Count > 0) _listPanel.Children.Add(BuildGroupCard("快照版 (" + snapshots.Count + ")", snapshots));
            if (showSnap && olds.Count > 0) _listPanel.Children.Add(BuildGroupCard("远古版 (" + olds.Count + ")", olds));

            _cardsBuilt = true;
        }

        private Border BuildGroupCard(string title, List<GameCore.VersionEntry> items)
        {
            StackPanel content;
            Border card = MakeCard(out content);
            card.Margin = new Thickness(16, 5, 16, 5);
            TextBlock t = MakeText(title, 13, Palette.Text, true);
            t.Margin = new Thickness(0, 0, 0, 8);
            content.Children.Add(t);
            foreach (GameCore.VersionEntry ve in items) content.Children.Add(BuildVersionRow(ve));
            return card;
        }

        // 列表卡片里的单个可用版本行（整行可点击打开安装确认）
        private UIElement BuildVersionRow(GameCore.VersionEntry ve)
        {
            // Whole-row border that owns the hover colour, the click handler and, through Tag, the
            // status label.
            var row = new Border();
            row.Height = 42;
            row.CornerRadius = new CornerRadius(6);
            row.Padding = new Thickness(8, 0, 8, 0);
            row.Background = Brushes.Transparent;
            row.MouseEnter += delegate { row.Background = Palette.B(Palette.BtnHover); };
            row.MouseLeave += delegate { row.Background = Brushes.Transparent; };

            DockPanel dock = new DockPanel();

            // 右侧状态标签：已安装常显，未安装仅在悬停时显示"点击下载"
            var installedTag = MakeText("", 11, Palette.Dim, false);
            // Docked right and added before the left panel, so the name panel fills the rest of
            // the row.
            DockPanel.SetDock(installedTag, Dock.Right);
            dock.Children.Add(installedTag);
            // Hover always shows the label. Leaving hides it only when the version is not in
            // _installed at that moment, so later refreshes are honoured.
            row.MouseEnter += delegate { installedTag.Visibility = Visibility.Visible; };
            row.MouseLeave += delegate { if (!_installed.Contains(ve.Id)) installedTag.Visibility = Visibility.Hidden; };
            row.Tag = installedTag;
            // Sets the initial text, visibility and tooltip from the installed set read just
            // before the build.
            ApplyInstalledState(row, installedTag, _installed.Contains(ve.Id));

            StackPanel left = new StackPanel();
            left.Orientation = Orientation.Horizontal;

            Image icon = BlockIcon(IconForType(ve.Type), 16);
            icon.Margin = new Thickness(0, 0, 10, 0); icon.VerticalAlignment = VerticalAlignment.Center;
            left.Children.Add(icon);

            TextBlock name = MakeText(ve.Id, 13, Palette.Text, true);
            name.Margin = new Thickness(0, 0, 10, 0);
            left.Children.Add(name);
            left.Children.Add(MakeText(LabelForType(ve.Type), 11, Palette.Dim, false));
            dock.Children.Add(left);

            row.Child = dock;
            row.Cursor = Cursors.Hand;
            // Clicking anywhere on the row opens the confirmation view for this entry.
            row.MouseLeftButtonUp += delegate { OpenConfirm(ve); };
            // Keyed by id; a repeated id overwrites the earlier row.
            _rowByVersion[ve.Id] = row;
            return row;
        }

        // 安装确认页：可选加载器（Forge / NeoForge / Fabric），OptiFine / OptiFabric / LiteLoader 暂不支持
        private void OpenConfirm(GameCore.VersionEntry ve)
        {
            // Rebuilds the whole confirmation view each time. Earlier cards are discarded, but
            // their pending fetch callbacks still update those discarded controls.
            _selected = ve;
            _confirmPanel.Children.Clear();
            // The Fabric card constructor below creates the new checkbox.
            _chkFabricApi = null; // 由 Fabric 卡片重新创建

            StackPanel content;
            Border hero = MakeCard(out content);
            hero.Margin = new Thickness(16, 16, 16, 5);

            Grid heroGrid = new Grid();
            heroGrid.ColumnDefinitions.Add(UiHelpers.AutoCol());
            heroGrid.ColumnDefinitions.Add(UiHelpers.AutoCol());
            heroGrid.ColumnDefinitions.Add(UiHelpers.StarCol());

            FlatButton back = new FlatButton("← 返回");
            back.SetPadding(new Thickness(12, 6, 12, 6));
            back.VerticalAlignment = VerticalAlignment.Center;
            // Back only swaps visibility; the confirmation content stays until the next
            // OpenConfirm replaces it.
            back.Click += delegate { ShowListView(); };
            heroGrid.Children.Add(back);

            Image icon = BlockIcon(IconForType(ve.Type), 32);
            icon.Margin = new Thickness(16, 0, 12, 0); icon.VerticalAlignment = VerticalAlignment.Center;
            Grid.SetColumn(icon, 1); heroGrid.Children.Add(icon);

            StackPanel infoSP = new StackPanel();
            infoSP.VerticalAlignment = VerticalAlignment.Center;
            infoSP.Children.Add(MakeText(ve.Id, 15, Palette.Text, true));
            infoSP.Children.Add(MakeText(LabelForType(ve.Type) + " · 勾选需要的加载器，都不勾选则为纯原版", 11, Palette.Dim, false));
            Grid.SetColumn(infoSP, 2);
            heroGrid.Children.Add(infoSP);

            content.Children.Add(heroGrid);
            _confirmPanel.Children.Add(hero);

            // For an installed version the warning names the copy id that NextAvailableId returns
            // for it.
            if (_installed != null && _installed.Contains(ve.Id))
            {
                StackPanel warnContent;
                Border warnCard = MakeCard(out warnContent);
                warnCard.Margin = new Thickness(16, 5, 16, 5);
                warnContent.Children.Add(MakeText("此版本已安装，本次将安装为副本：" + GameCore.NextAvailableId(ve.Id), 11.5, Palette.Dim, false));
                _confirmPanel.Children.Add(warnCard);
            }

            // 可选加载器（Forge / NeoForge / Fabric）—— 互斥，只能启用一个
            _cardForge = new LoaderCard(this, "Forge", "/Images/Blocks/Anvil.png", LoaderKind.Forge);
            // The cards are added in the same order StartInstall checks them, Forge first, which
            // sets the priority when more than one has a selection.
            _cardNeoForge = new LoaderCard(this, "NeoForge", "/Images/Loaders/NeoForge.png", LoaderKind.NeoForge);
            _cardFabric = new LoaderCard(this, "Fabric", "/Images/Loaders/Fabric.png", LoaderKind.Fabric);
            _confirmPanel.Children.Add(_cardForge.Card);
            _confirmPanel.Children.Add(_cardNeoForge.Card);
            _confirmPanel.Children.Add(_cardFabric.Card);

            // 不可用的 Mod 安装器（OptiFine / OptiFabric / LiteLoader · 暂不支持）
            _confirmPanel.Children.Add(BuildDisabledCard("OptiFine", "/Images/Blocks/GrassPath.png"));
            // Placeholder cards with no handlers; they only show that these loaders are not
            // offered.
            _confirmPanel.Children.Add(BuildDisabledCard("OptiFabric", "/Images/Blocks/GrassPath.png"));
            _confirmPanel.Children.Add(BuildDisabledCard("LiteLoader", "/Images/Blocks/Egg.png"));

            // 开始安装
            FlatButton install = new FlatButton("开始安装");
            // Colours come from the theme active when the view is built and are not updated if the
            // theme changes later.
            install.SetColors(ThemeManager.CurrentColor, Palette.Lighten(ThemeManager.CurrentColor, 0.15), Colors.White, Colors.White);
            install.SetFontSize(16);
            install.SetBold(true);
            install.SetPadding(new Thickness(20, 13, 20, 13));
            install.SetCornerRadius(new CornerRadius(26));
            Border installHost = new Border();
            installHost.Margin = new Thickness(16, 12, 16, 40);
            installHost.HorizontalAlignment = HorizontalAlignment.Center;
            installHost.Child = install;
            install.Click += delegate { StartInstall(); };
            _btnInstall = install;
            // The lambda reads the field when it is called, so lookups get the button from the
            // latest OpenConfirm.
            Ai.UiMap.Register("install:confirm", () => _btnInstall);
            _confirmPanel.Children.Add(installHost);

            // Hides the list and fades the confirmation view in from transparent.
            _listView.Visibility = Visibility.Collapsed;
            _confirmView.Opacity = 0;
            _confirmView.Visibility = Visibility.Visible;
            ThemeManager.AnimateDouble(_confirmView, UIElement.OpacityProperty, 1, 160);
        }

        private void ShowListView()
        {
            // Only visibility changes; scroll position and content are kept.
            _confirmView.Visibility = Visibility.Collapsed;
            _listView.Visibility = Visibility.Visible;
        }

        // 不支持的加载器占位卡片（变暗，表示暂不支持）
        private Border BuildDisabledCard(string title, string icon)
        {
            // Builds a header row like the loader cards' but with no content, checkbox or click
            // handler.
            StackPanel content;
            Border card = MakeCard(out content);
            card.Margin = new Thickness(16, 5, 16, 5);
            // Lower opacity marks the card as unavailable.
            card.Opacity = 0.55;

            Grid g = new Grid();
            g.Height = 40;
            g.ColumnDefinitions.Add(UiHelpers.AutoCol());
            g.ColumnDefinitions.Add(UiHelpers.StarCol());
            g.ColumnDefinitions.Add(UiHelpers.AutoCol());
            Image ic = BlockIcon(icon, 16);
            ic.Margin = new Thickness(0, 0, 10, 0); ic.VerticalAlignment = VerticalAlignment.Center;
            g.Children.Add(ic);
            TextBlock t = MakeText(title, 13, Palette.Dim, true);
            Grid.SetColumn(t, 1);
            g.Children.Add(t);
            TextBlock st = MakeText("暂不支持", 11, Palette.Dim, false);
            Grid.SetColumn(st, 2);
            g.Children.Add(st);
            content.Children.Add(g);
            return card;
        }

        // 加载器互斥：启用某个加载器时，自动取消其他正在勾选的加载器
        private void OnLoaderChecked(LoaderCard card)
        {
            // Acts only when the given card has just been checked; unchecking a card never changes
            // the other cards.
            if (card == null || !card.Chk.IsChecked) return;
            LoaderCard[] all = new LoaderCard[] { _cardForge, _cardNeoForge, _cardFabric };
            for (int i = 0; i < all.Length; i++)
            {
                LoaderCard c = all[i];
                // Skips cards that do not exist yet and the card that triggered the call.
                if (c == null || object.ReferenceEquals(c, card)) continue;
                // Unchecks each other checked card and clears its selection. The -1 selection
                // makes that card's OnSelectionChanged refresh its status text.
                if (c.Chk.IsChecked) c.Chk.SetChecked(false, true);
                if (c.Combo.SelectedIndex >= 0) c.Combo.SelectedIndex = -1;
            }
        }

        // 开始安装：取第一个已启用的加载器，在后台安装原版及该加载器
        private void StartInstall()
        {
            // Without a confirmed version there is nothing to install, and _lastInstallItem keeps
            // whatever an earlier call set.
            if (_selected == null) return;
            GameCore.VersionEntry ve = _selected;
            string mc = ve.Id;
            HglLog.Write("剧本 StartInstall 入口：" + mc);

            // 收集已启用加载器（互斥：只生效其中第一个被选中的）
            List<LoaderCard> active = new List<LoaderCard>();
            // Only cards with a complete selection count; a checked card whose list is still
            // loading is left out and the install becomes vanilla.
            if (_cardForge.HasSelection) active.Add(_cardForge);
            if (_cardNeoForge.HasSelection) active.Add(_cardNeoForge);
            if (_cardFabric.HasSelection) active.Add(_cardFabric);
            LoaderCard primary = active.Count > 0 ? active[0] : null;
            // More than one entry only happens if mutual exclusion was bypassed; the first card in
            // Forge, NeoForge, Fabric order wins.
            if (active.Count > 1) Toast("多个加载器互斥，已选择 " + primary.Title);

            string loaderVer = primary != null ? primary.SelectedVersion : null;
            // The display label is used for the task title; loaderVer is the value passed to the
            // installers.
            string verStr = primary != null ? primary.Combo.SelectedItem as string : null;
            // Fabric API is added only when Fabric is the chosen loader and its checkbox is
            // ticked.
            bool fabricApi = object.ReferenceEquals(primary, _cardFabric)
                && _chkFabricApi != null && _chkFabricApi.IsChecked;

            // For example, id 1.20.1 with Fabric label L gives "1.20.1-Fabric L"; with no loader
            // the title is the plain id.
            string titleName = primary == null ? mc : mc + "-" + primary.Title + " " + (verStr ?? loaderVer);
            // The item is found by searching the task list under its lock for the first unfinished
            // task with the same name as the one just registered.
            var reporter = TaskCenter.Register("安装 " + titleName);
            DownloadTaskItem item = null;
            lock (TaskCenter.Tasks)
            foreach (DownloadTaskItem t in TaskCenter.Tasks) if (t.Name == "安装 " + titleName && !t.Finished) { item = t; break; }
            _lastInstallItem = item;
            HglLog.Write("剧本 StartInstall 跳下载管理页");
            // Navigation happens before the install starts, so progress is shown on the download
            // page.
            Navigator.Go("download:speed");
            // Loader kind, versions and the Fabric API flag are copied into locals, so the worker
            // never reads the cards.
            LoaderKind? kind = primary == null ? (LoaderKind?)null : primary.Kind;
            ThreadPool.QueueUserWorkItem(delegate
            {
                try
                {
                    string installedVersion;
                    // Vanilla-only installs use DownloadVanilla; a loader install first ensures
                    // vanilla files exist and then runs the installer for that kind. In both cases
                    // the returned id becomes the selected version.
                    if (kind == null)
                    {
                        installedVersion = GameCore.DownloadVanilla(ve, reporter);
                    }
                    else
                    {
                        GameCore.EnsureVanilla(ve, reporter);
                        if (kind == LoaderKind.Forge) installedVersion = Loaders.InstallForge(mc, loaderVer, reporter);
                        else if (kind == LoaderKind.NeoForge) installedVersion = Loaders.InstallNeoForge(mc, loaderVer, reporter);
                        else installedVersion = Loaders.InstallFabric(mc, loaderVer, reporter);
                    }
                    // A Fabric API failure only shows a toast; the install is still reported as
                    // successful.
                    if (fabricApi)
                    {
                        try { Modrinth.InstallResource("mod", "fabric-api", mc, "fabric", installedVersion, delegate(string s) { }); }
                        catch (Exception ex) { string fm = ex.Message; Dispatcher.BeginInvoke((Action)delegate { Toast("Fabric API 安装失败：" + fm); }); }
                    }
                    // Reported complete after the optional Fabric API step and before the config
                    // is updated.
                    TaskCenter.Complete(item, true, "");
                    // The new version becomes the configured one; save errors are ignored.
                    if (Cfg != null) { Cfg.VersionId = installedVersion; try { Cfg.Save(); } catch { } }
                    // Copied into a local for the UI-thread closure.
                    string done = installedVersion;
                    Dispatcher.BeginInvoke((Action)delegate { Toast("安装完成：" + done); });
                }
                catch (Exception ex)
                {
                    // Any exception from the vanilla or loader step marks the task failed with the
                    // exception message and shows a toast.
                    TaskCenter.Complete(item, false, ex.Message);
                    string m = ex.Message;
                    Dispatcher.BeginInvoke((Action)delegate { Toast("安装失败：" + m); });
                }
            });
        }
    }
}
