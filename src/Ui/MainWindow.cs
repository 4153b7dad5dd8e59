using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using HugeLauncher.Ai;
using HugeLauncher.Ui.Pages;

namespace HugeLauncher.Ui
{
    // 主窗口：侧边栏 + 页面区 + Steve 与 AI 对话栏。负责创建页面、导航、启动游戏、提示条、下载悬浮球。
    internal class MainWindow : Window
    {
        private readonly Config cfg;
        private readonly Grid pageHost = new Grid();
        private readonly Dictionary<string, FrameworkElement> pages = new Dictionary<string, FrameworkElement>();
        private FrameworkElement current;

        // 侧边栏：主标签 -> 子标签（标签文字, 页面 key）
        private readonly Dictionary<string, SideTabItem> tabs = new Dictionary<string, SideTabItem>();
        private readonly Dictionary<string, SideTabItem> subTabs = new Dictionary<string, SideTabItem>();  // 页面 key -> 子标签
        private readonly StackPanel subPanel = new StackPanel { Margin = new Thickness(10, 6, 0, 0) };
        private static readonly string[][] DownloadSubs = {
            new[] { "原版游戏", "download:install" }, new[] { "模组", "download:mod" }, new[] { "整合包", "download:pack" },
            new[] { "资源包", "download:resourcepack" }, new[] { "光影包", "download:shader" }, new[] { "数据包", "download:datapack" },
            new[] { "下载管理", "download:speed" } };
        private static readonly string[][] ServerSubs = { new[] { "一键开服", "server:oneclick" }, new[] { "服务器大厅", "server:lobby" } };
        private static readonly string[][] SettingsSubs = { new[] { "游戏设置", "settings:game" }, new[] { "启动器设置", "settings:launcher" } };

        private FrameworkElement home;
        private ComboBox userBox;
        private FlatButton versionBtn, launchBtn;
        private Border toast, ball;
        private TextBlock toastText, ballText;
        private DispatcherTimer toastTimer;
        private SteveView steve;
        private Border bubble;
        private TextBlock bubbleText;

        /// <summary>
        /// Order matters here. Cfg is handed to pages and AI before any page is built. The theme is
        /// applied before the controls below read ThemeManager colors. BuildHome must run before
        /// ShowPage, because ShowPage writes to versionBtn.
        /// </summary>
        public MainWindow()
        {
            // 1) 配置交给页面、AI
            cfg = Config.Load();
            PageBase.Cfg = cfg;
            AiTools.Cfg = cfg;
            AiSteve.Cfg = cfg;
            ThemeManager.ApplyTheme(cfg.Theme);
            ThemeManager.ApplyGlass(cfg.LiquidGlass);
            Glass.Init(this);

            Title = "Huge Going Launcher";
            Width = 1180; Height = 700;
            MinWidth = 960; MinHeight = 580;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            Background = Palette.WindowBg();

            var root = new Grid();
            // Three columns: a 190 px sidebar, the page area taking the rest, and a 280 px Steve
            // panel.
            root.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(190) });
            root.ColumnDefinitions.Add(UiHelpers.StarCol());
            root.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(280) });
            root.Children.Add(BuildSideBar());
            var center = new Grid();
            center.Children.Add(pageHost);
            // The toast and ball are added after pageHost, so they draw above the current page.
            center.Children.Add(BuildToast());
            center.Children.Add(BuildBall());
            Grid.SetColumn(center, 1);
            root.Children.Add(center);
            var right = BuildStevePanel();
            Grid.SetColumn(right, 2);
            root.Children.Add(right);
            Content = root;

            // 2) 导航与 AI 导演的接线
            home = BuildHome();
            Navigator.Handler = ShowPage;
            SteveDirector.PageFinder = PageOf;
            SteveDirector.FloatBall = () => ball;
            SteveDirector.LaunchButton = () => launchBtn;
            SteveDirector.Steve = steve;
            SteveDirector.Bubble = ShowBubble;
            PageBase.ToastHandler = ShowToast;
            // Pages may request a launch from any thread. Launch touches controls, so it is posted
            // to the UI dispatcher.
            PageBase.LaunchHandler = id => Dispatcher.BeginInvoke(new Action(() => Launch(id)));

            // 3) 服务器自己异常退出时提示
            ServerManager.StateChanged += OnServerState;
            // Closing the window stops every server that ServerManager is running.
            Closing += delegate { ServerManager.StopAll(); };

            ShowPage("home", null);
        }

        // ---------- 页面与导航 ----------

        // 每个 key 一个页面对象，第一次用到时创建
        private FrameworkElement PageOf(string key)
        {
            // Each page is created once and kept, so its state survives navigation. An unknown key
            // returns null and is not cached.
            FrameworkElement p;
            if (pages.TryGetValue(key, out p)) return p;
            switch (key)
            {
                case "home": p = home; break;
                case "download:install": p = new PageDownloadInstall(); break;
                case "download:mod": p = new PageDownloadMod(); break;
                case "download:pack": p = new PageDownloadPack(); break;
                case "download:resourcepack": p = new PageDownloadResourcePack(); break;
                case "download:shader": p = new PageDownloadShader(); break;
                case "download:datapack": p = new PageDownloadDataPack(); break;
                case "download:detail": p = new PageResourceDetail(); break;
                case "download:speed": p = new PageDownloadSpeed(); break;
                case "server:oneclick": p = new PageServerOneClick(); break;
                case "server:lobby": p = new PageServerLobby(); break;
                case "settings:game": p = new SettingsGamePanel(cfg); break;
                case "settings:launcher": p = new SettingsLauncherPanel(cfg); break;
                case "instance:overall": p = new PageInstanceOverall(); break;
                case "instance:setup": p = new PageInstanceSetup(); break;
                case "instance:mod": p = new PageInstanceMod(); break;
                case "instance:export": p = new PageInstanceExport(); break;
                default: return null;
            }
            pages[key] = p;
            return p;
        }

        private void ShowPage(string key, object param)
        {
            var p = PageOf(key);
            if (p == null) return;
            var old = current as PageBase;
            // OnLeave fires only when moving to a different page. Navigating to the page already
            // shown skips it, but still sets NavParam and calls OnEnter again.
            if (old != null && !ReferenceEquals(old, p)) old.OnLeave();
            var pb = p as PageBase;
            // NavParam is set before OnEnter, so the page can read it there.
            if (pb != null) pb.NavParam = param;
            if (!ReferenceEquals(current, p))
            {
                pageHost.Children.Clear();
                pageHost.Children.Add(p);
                current = p;
            }
            if (pb != null) pb.OnEnter();
            if (key == "home") versionBtn.Text = VersionText();   // 其他页面可能改了 cfg.VersionId
            SelectTab(key);
        }

        private void SelectTab(string key)
        {
            // Keys without a download, server or settings prefix, such as "home" and "instance:*",
            // highlight the launch tab. "download:detail" has no sub-tab, so it selects the
            // download tab with no sub-tab highlighted.
            string main = key.StartsWith("download:") ? "下载" : key.StartsWith("server:") ? "服务器" : key.StartsWith("settings:") ? "设置" : "启动";
            foreach (var kv in tabs) kv.Value.SetSelected(kv.Key == main);
            FillSubTabs(main);
            foreach (var kv in subTabs) kv.Value.SetSelected(kv.Key == key);
        }

        private FrameworkElement BuildSideBar()
        {
            var side = new StackPanel { Margin = new Thickness(10, 16, 10, 10) };
            side.Children.Add(new TextBlock { Text = "HGL", FontSize = 20, FontWeight = FontWeights.Bold, Foreground = ThemeManager.Accent, Margin = new Thickness(8, 0, 0, 14) });
            foreach (string label in new[] { "启动", "下载", "服务器", "设置" })
            {
                var tab = new SideTabItem(label);
                // Clicking a main tab opens the first page of its group.
                string first = label == "下载" ? "download:install" : label == "服务器" ? "server:oneclick" : label == "设置" ? "settings:game" : "home";
                tab.Click += delegate { Navigator.Go(first); };
                tabs[label] = tab;
                UiMap.Register("tab:" + label, () => tab);
                side.Children.Add(tab);
            }
            side.Children.Add(subPanel);
            // 子标签预先建好并注册，AI 能在切过去之前看向它们
            foreach (var group in new[] { DownloadSubs, ServerSubs, SettingsSubs })
                foreach (var s in group)
                {
                    var sub = new SideTabItem(s[0]);
                    string key = s[1];
                    sub.Click += delegate { Navigator.Go(key); };
                    subTabs[key] = sub;
                    // Registration stores a factory returning the same sub-tab instance that
                    // subTabs holds.
                    UiMap.Register("sub:" + s[0], () => sub);
                }
            return side;
        }

        private void FillSubTabs(string main)
        {
            // Sub-tabs are shared instances, so they are detached here before being re-added. A
            // WPF element can have only one parent. The launch tab has no sub-tabs and leaves the
            // panel empty.
            subPanel.Children.Clear();
            var group = main == "下载" ? DownloadSubs : main == "服务器" ? ServerSubs : main == "设置" ? SettingsSubs : null;
            if (group == null) return;
            foreach (var s in group) subPanel.Children.Add(subTabs[s[1]]);
        }

        // ---------- 主页：玩家名 / 版本 / 启动 ----------

        private FrameworkElement BuildHome()
        {
            var stack = new StackPanel { Margin = new Thickness(24), VerticalAlignment = VerticalAlignment.Bottom, HorizontalAlignment = HorizontalAlignment.Left, Width = 320 };
            stack.Children.Add(new TextBlock { Text = "玩家名", FontSize = 12, Foreground = Palette.B(Palette.Dim), Margin = new Thickness(0, 0, 0, 4) });
            userBox = new DarkComboBox { IsEditable = true };
            foreach (string n in cfg.UserHistory) userBox.Items.Add(n);
            userBox.Text = cfg.Username;
            stack.Children.Add(userBox);

            versionBtn = new FlatButton(VersionText());
            versionBtn.Margin = new Thickness(0, 12, 0, 0);
            versionBtn.Click += delegate { ChooseVersion(); };
            stack.Children.Add(versionBtn);

            var settingsBtn = new FlatButton("版本设置");
            settingsBtn.Margin = new Thickness(0, 8, 0, 0);
            settingsBtn.Click += delegate { Navigator.Go("instance:overall", cfg.VersionId); };
            stack.Children.Add(settingsBtn);

            launchBtn = new FlatButton("启动游戏");
            launchBtn.SetFontSize(16);
            launchBtn.SetBold(true);
            launchBtn.SetPadding(new Thickness(20, 12, 20, 12));
            launchBtn.SetColors(ThemeManager.CurrentColor, Palette.Lighten(ThemeManager.CurrentColor, 0.2), Palette.Dark, Palette.Dark);
            launchBtn.Margin = new Thickness(0, 14, 0, 0);
            launchBtn.Click += delegate { Launch(""); };
            stack.Children.Add(launchBtn);
            return new Grid { Children = { stack } };
        }

        private string VersionText() { return "版本：" + (string.IsNullOrEmpty(cfg.VersionId) ? "（未选择）" : cfg.VersionId); }

        private void ChooseVersion()
        {
            var dlg = new VersionDialog(cfg) { Owner = this };
            // A cancelled dialog or an empty selection leaves cfg.VersionId unchanged.
            if (dlg.ShowDialog() == true && !string.IsNullOrEmpty(dlg.SelectedId))
            {
                cfg.VersionId = dlg.SelectedId;
                cfg.Save();
                versionBtn.Text = VersionText();
            }
            else if (dlg.GoDownload) Navigator.Go("download:install");
        }

        // 启动（按钮与 PageBase.RequestLaunch；"" = 当前版本）
        private void Launch(string versionId)
        {
            // An empty versionId means the version saved in cfg. A blank player name falls back to
            // cfg.Username. The typed name is not saved here.
            string selected = string.IsNullOrEmpty(versionId) ? cfg.VersionId : versionId;
            if (string.IsNullOrEmpty(selected)) { ShowToast("请先选择版本"); return; }
            versionBtn.Text = VersionText();
            string user = string.IsNullOrWhiteSpace(userBox.Text) ? cfg.Username : userBox.Text.Trim();
            // 整合包实例：目录里的 hgl-instance.txt 记着启动版本
            string id = selected, instanceName = null;
            // If the instance directory holds hgl-instance.txt, the selected name is kept as the
            // instance and the launch id comes from Modrinth.GetInstanceLaunchId.
            if (File.Exists(Path.Combine(Paths.InstanceDir(selected), "hgl-instance.txt")))
            {
                instanceName = selected;
                id = Modrinth.GetInstanceLaunchId(selected);
            }
            // The button stays disabled until the process has started or launching has failed, not
            // until the game exits.
            launchBtn.SetEnabled(false);
            ShowToast("正在启动 " + selected + " ...");
            // This runs as a background thread, so the blocking WaitForExit does not keep the app
            // alive after the window closes.
            new Thread(() =>
            {
                try
                {
                    GameCore.EnsureLibraries(id, null);
                    var p = GameCore.Launch(id, user, cfg, HglLog.Write, instanceName);
                    Dispatcher.BeginInvoke(new Action(() => launchBtn.SetEnabled(true)));
                    p.WaitForExit();
                    HglLog.Write("游戏进程退出，代码 " + p.ExitCode);
                    // Any nonzero exit code is treated as a crash. With no instance, the version
                    // id doubles as the instance directory name.
                    if (p.ExitCode != 0) Dispatcher.BeginInvoke(new Action(() => OnGameCrashed(id, instanceName ?? id)));
                }
                catch (Exception ex)
                {
                    HglLog.Write("启动失败: " + CrashReport.FormatException(ex));
                    // The message is copied out before posting, so the UI callback only uses a
                    // string.
                    string m = ex.Message;
                    Dispatcher.BeginInvoke(new Action(() => { launchBtn.SetEnabled(true); ShowToast("启动失败：" + m); }));
                }
            }) { IsBackground = true }.Start();
        }

        private void OnGameCrashed(string versionId, string instanceName)
        {
            string instDir = Paths.InstanceDir(instanceName);
            var result = CrashReport.Analyze(instDir);
            AiRepair.SetLastCrash(versionId, instanceName, instDir, result);
            new CrashDialog(versionId, instanceName, result) { Owner = this }.ShowDialog();
            if (cfg.AiEnabled && MessageBox.Show(this, "让 AI Steve 尝试解决？", "HGL", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
                AiRepair.StartInteractiveFix();
        }

        private void OnServerState(string name)
        {
            int code; bool userStop;
            // A toast appears only once the server has stopped, an exit record is returned, the
            // user did not stop it, and the exit code is nonzero.
            if (ServerManager.IsRunning(name) || !ServerManager.TakeLastExit(name, out code, out userStop) || userStop || code == 0) return;
            ShowToast("服务器 " + name + " 异常退出（代码 " + code + "）：" + AiTools.ClassifyServerCrash(ServerManager.GetLogTail(name, 200)));
        }

        // ---------- 提示条与下载悬浮球 ----------

        private FrameworkElement BuildToast()
        {
            toastText = new TextBlock { Foreground = Palette.B(Palette.Text), FontSize = 12, TextWrapping = TextWrapping.Wrap };
            toast = new Border
            {
                Background = Palette.B(Palette.Btn), CornerRadius = new CornerRadius(8), Padding = new Thickness(14, 8, 14, 8),
                HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Bottom,
                Margin = new Thickness(0, 0, 0, 24), MaxWidth = 520, Visibility = Visibility.Collapsed, IsHitTestVisible = false,
                Child = toastText
            };
            toastTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(3) };
            toastTimer.Tick += delegate { toastTimer.Stop(); toast.Visibility = Visibility.Collapsed; };
            return toast;
        }

        // 任意线程
        private void ShowToast(string message)
        {
            // Always posted, even from the UI thread, so the toast updates asynchronously.
            // Restarting the timer gives each new message a full 3 seconds.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                toastText.Text = message;
                toast.Visibility = Visibility.Visible;
                toastTimer.Stop();
                toastTimer.Start();
            }));
        }

        private FrameworkElement BuildBall()
        {
            ballText = new TextBlock { Foreground = Palette.B(Palette.Dark), FontSize = 12, FontWeight = FontWeights.Bold, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
            ball = new Border
            {
                Width = 52, Height = 52, CornerRadius = new CornerRadius(26), Background = ThemeManager.Accent,
                HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Bottom,
                Margin = new Thickness(0, 0, 20, 20), Cursor = System.Windows.Input.Cursors.Hand,
                Visibility = Visibility.Collapsed, Child = ballText, ToolTip = "下载管理"
            };
            ball.MouseLeftButtonUp += delegate { Navigator.Go("download:speed"); };
            var timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(500) };
            timer.Tick += delegate
            {
                bool running = false;
                // The shared task list is read under its lock. The ball shows while any task is
                // unfinished.
                lock (TaskCenter.Tasks) foreach (var t in TaskCenter.Tasks) if (!t.Finished) { running = true; break; }
                ball.Visibility = running ? Visibility.Visible : Visibility.Collapsed;
                if (!running) return;
                double progress, mbps; int remaining;
                TaskCenter.Overall(out progress, out mbps, out remaining);
                // progress is a fraction, truncated to a percentage. For example, 0.476 shows
                // "47%".
                ballText.Text = (int)(progress * 100) + "%";
            };
            timer.Start();
            return ball;
        }

        // ---------- Steve 与 AI 对话 ----------

        private FrameworkElement BuildStevePanel()
        {
            var g = new Grid { Margin = new Thickness(0, 10, 10, 10) };
            // Row 0 (260 px) holds both Steve and the bubble. The bubble is added later, so it
            // overlays Steve's top edge.
            g.RowDefinitions.Add(new RowDefinition { Height = new GridLength(260) });
            g.RowDefinitions.Add(UiHelpers.StarRow());
            steve = new SteveView();
            g.Children.Add(steve);
            bubbleText = new TextBlock { Foreground = Palette.B(Palette.Dark), FontSize = 12, TextWrapping = TextWrapping.Wrap };
            bubble = new Border
            {
                Background = Palette.B(Palette.Text), CornerRadius = new CornerRadius(10), Padding = new Thickness(10, 6, 10, 6),
                VerticalAlignment = VerticalAlignment.Top, Margin = new Thickness(10, 4, 10, 0),
                Visibility = Visibility.Collapsed, IsHitTestVisible = false, Child = bubbleText
            };
            g.Children.Add(bubble);
            var chat = new AiChatPanel();
            Grid.SetRow(chat, 1);
            g.Children.Add(chat);
            return g;
        }

        private void ShowBubble(string text)
        {
            // Null or empty text hides the bubble. It writes to controls directly, so callers must
            // be on the UI thread.
            bubbleText.Text = text ?? "";
            bubble.Visibility = string.IsNullOrEmpty(text) ? Visibility.Collapsed : Visibility.Visible;
        }
    }
}
