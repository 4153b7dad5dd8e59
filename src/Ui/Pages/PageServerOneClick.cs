/*
 * Builds a page for running Minecraft servers: the user either picks an installed game version to
 * create a new server instance, or picks an existing instance to start or stop, watch its log and
 * send console commands. Both combo boxes feed the shared fields curVersion, curInstance and
 * curCfg, and UpdateButton reads them to decide whether the action button creates, starts or stops
 * a server. The syncing flag mutes the selection and focus handlers while the code itself changes
 * controls, so a programmatic change does not trigger another load. Server events are subscribed
 * in OnEnter, dropped in OnLeave, and moved onto the UI thread before touching controls; busy, set
 * by SetBusy, lasts until a state-change event clears it.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Threading;
using HugeLauncher.Ai;

namespace HugeLauncher.Ui.Pages
{
    /// <summary>
    /// 一键开服（MC 服务器管理）。
    /// 可以凭空创建一个新服务器，也可以直接启动 / 关闭 / 清空日志 / 往控制台发命令。
    /// </summary>
    class PageServerOneClick : PageBase
    {
        /// <summary>
        /// Kept parallel to instanceCombo.Items: RefreshInstanceList rebuilds both together, so
        /// instanceCombo.SelectedIndex is a valid index into this list whenever it is in range.
        /// </summary>
        readonly List<ServerInstance> instList = new List<ServerInstance>();
        DarkComboBox versionCombo, instanceCombo, coreCombo;
        TextBox memBox, consoleBox, maxPlayersBox;
        HintTextBox portBox, nameBox, motdBox, cmdBox;
        FlatButton actionBtn;
        FlatButton copyBtn, copyBtn6;
        TextBlock statusDot, statusText, addrText, addr6Text;
        /// <summary>
        /// lanIp and ipv6 are read once in the constructor; addrFull and addr6Full are the last
        /// strings built by UpdateStatus, and the copy buttons read them at click time.
        /// </summary>
        string lanIp, ipv6, addrFull, addr6Full;
        bool syncing;      // 程序自己在换选项时置真，避免触发加载
        /// <summary>
        /// Set by SetBusy when a start or stop is issued and cleared only in OnServerState; while
        /// true, UpdateButton leaves the button's working text and disabled state alone.
        /// </summary>
        bool busy;
        string curVersion; // 版本模式：当前选中的版本
        string curInstance; // 实例模式：当前实例名
        /// <summary>
        /// The configuration of curInstance, either loaded in LoadInstance or the new instance
        /// built in OnAction; null in new-server mode, which hides the address line in
        /// UpdateStatus.
        /// </summary>
        ServerInstance curCfg;

        public PageServerOneClick()
        {
            // Four rows: title, tip, the settings panel, and the console, which takes the
            // remaining height.
            RowDefinitions.Add(UiHelpers.AutoRow());
            RowDefinitions.Add(UiHelpers.AutoRow());
            RowDefinitions.Add(UiHelpers.AutoRow());
            RowDefinitions.Add(UiHelpers.StarRow());

            TextBlock title = new TextBlock();
            title.Text = "一键开服";
            title.Foreground = Palette.B(Palette.Text);
            title.FontSize = 17; title.FontWeight = FontWeights.SemiBold;
            title.Margin = new Thickness(2, 4, 0, 2);
            Children.Add(title);

            TextBlock tip = new TextBlock();
            tip.Text = "选择版本创建服务器实例，或选择已有实例启动 / 关闭";
            tip.Foreground = Palette.B(Palette.Dim);
            tip.FontSize = 11;
            tip.Margin = new Thickness(2, 0, 0, 10);
            Grid.SetRow(tip, 1);
            Children.Add(tip);

            // ---------- 启动配置 ----------
            Border panel = new Border();
            panel.Background = Palette.B(Palette.Panel);
            panel.CornerRadius = new CornerRadius(8);
            panel.Padding = new Thickness(14);
            Grid panelGrid = new Grid();
            panelGrid.RowDefinitions.Add(UiHelpers.AutoRow());
            panelGrid.RowDefinitions.Add(UiHelpers.AutoRow());
            panelGrid.RowDefinitions.Add(UiHelpers.AutoRow());

            Grid row1 = new Grid();
            // Two equal star columns with a 10px gap: version combo on the left, instance combo in
            // column 2.
            row1.ColumnDefinitions.Add(new ColumnDefinition() { Width = new GridLength(45, GridUnitType.Star) });
            row1.ColumnDefinitions.Add(new ColumnDefinition() { Width = new GridLength(10) });
            row1.ColumnDefinitions.Add(new ColumnDefinition() { Width = new GridLength(45, GridUnitType.Star) });
            versionCombo = new DarkComboBox();
            versionCombo.SelectionChanged += delegate { OnVersionSelected(); };
            row1.Children.Add(versionCombo);
            instanceCombo = new DarkComboBox();
            Grid.SetColumn(instanceCombo, 2);
            instanceCombo.SelectionChanged += delegate { OnInstanceSelected(); };
            row1.Children.Add(instanceCombo);
            panelGrid.Children.Add(row1);

            Grid row2 = new Grid();
            row2.Margin = new Thickness(0, 10, 0, 0);
            row2.ColumnDefinitions.Add(UiHelpers.AutoCol());
            row2.ColumnDefinitions.Add(UiHelpers.AutoCol());
            row2.ColumnDefinitions.Add(UiHelpers.AutoCol());
            row2.ColumnDefinitions.Add(UiHelpers.AutoCol());
            row2.ColumnDefinitions.Add(UiHelpers.AutoCol());
            // The star column at index 5 is an empty spacer that pushes the action button to the
            // right edge.
            row2.ColumnDefinitions.Add(UiHelpers.StarCol());
            row2.ColumnDefinitions.Add(UiHelpers.AutoCol());

            memBox = new TextBox();
            memBox.Width = 80;
            // Same default as ParseMem's fallback when no launcher config is available.
            memBox.Text = "2048";
            memBox.Background = Palette.B(Palette.Input);
            memBox.Foreground = Palette.B(Palette.Text);
            memBox.BorderBrush = Palette.B(Palette.Line);
            memBox.CaretBrush = Palette.B(Palette.Text);
            memBox.FontSize = 12;
            memBox.Padding = new Thickness(6, 4, 6, 4);
            memBox.VerticalContentAlignment = VerticalAlignment.Center;
            row2.Children.Add(memBox);
            TextBlock memUnit = new TextBlock();
            memUnit.Text = "MB"; memUnit.Foreground = Palette.B(Palette.Dim); memUnit.FontSize = 11;
            memUnit.Margin = new Thickness(6, 0, 12, 0); memUnit.VerticalAlignment = VerticalAlignment.Center;
            Grid.SetColumn(memUnit, 1);
            row2.Children.Add(memUnit);

            coreCombo = new DarkComboBox();
            coreCombo.Width = 120;
            coreCombo.Items.Add("Vanilla");
            coreCombo.Items.Add("Paper");
            // Disabled items cannot be selected; OnAction maps only index 1 to "paper" and every
            // other index to "vanilla".
            coreCombo.Items.Add(new ComboBoxItem() { Content = "Forge（即将支持）", IsEnabled = false });
            coreCombo.Items.Add(new ComboBoxItem() { Content = "Fabric（即将支持）", IsEnabled = false });
            coreCombo.Items.Add(new ComboBoxItem() { Content = "NeoForge（即将支持）", IsEnabled = false });
            coreCombo.SelectedIndex = 0;
            Grid.SetColumn(coreCombo, 2);
            row2.Children.Add(coreCombo);

            TextBlock portLabel = new TextBlock();
            portLabel.Text = "端口"; portLabel.Foreground = Palette.B(Palette.Dim); portLabel.FontSize = 11;
            portLabel.Margin = new Thickness(12, 0, 6, 0); portLabel.VerticalAlignment = VerticalAlignment.Center;
            Grid.SetColumn(portLabel, 3);
            row2.Children.Add(portLabel);
            // A blank port means automatic: ResolvePort then searches for a free port starting
            // from 25565.
            portBox = new HintTextBox("自动");
            portBox.Width = 70;
            portBox.Box.BorderBrush = Palette.B(Palette.Line);
            portBox.Box.BorderThickness = new Thickness(1);
            Grid.SetColumn(portBox, 4);
            row2.Children.Add(portBox);

            actionBtn = new FlatButton("请选择版本或实例");
            actionBtn.SetPadding(new Thickness(18, 8, 18, 8));
            actionBtn.SetCornerRadius(new CornerRadius(8));
            actionBtn.SetFontSize(13);
            actionBtn.SetEnabled(false);
            actionBtn.Click += delegate { OnAction(); };
            Grid.SetColumn(actionBtn, 6);
            row2.Children.Add(actionBtn);
            UiMap.Register("server:instances", () => instanceCombo);
            UiMap.Register("server:action", () => actionBtn);

            Grid.SetRow(row2, 1);
            panelGrid.Children.Add(row2);

            // ---------- 服务器身份 ----------
            Grid row3 = new Grid();
            row3.Margin = new Thickness(0, 10, 0, 0);
            row3.ColumnDefinitions.Add(UiHelpers.AutoCol());
            row3.ColumnDefinitions.Add(UiHelpers.AutoCol());
            row3.ColumnDefinitions.Add(UiHelpers.AutoCol());
            row3.ColumnDefinitions.Add(UiHelpers.StarCol());
            row3.ColumnDefinitions.Add(UiHelpers.AutoCol());
            row3.ColumnDefinitions.Add(UiHelpers.AutoCol());
            row3.ColumnDefinitions.Add(UiHelpers.AutoCol());

            TextBlock nameLabel = new TextBlock();
            nameLabel.Text = "名称"; nameLabel.Foreground = Palette.B(Palette.Dim); nameLabel.FontSize = 11;
            nameLabel.Margin = new Thickness(0, 0, 6, 0); nameLabel.VerticalAlignment = VerticalAlignment.Center;
            row3.Children.Add(nameLabel);
            nameBox = new HintTextBox("默认 = 实例名");
            nameBox.Width = 140;
            nameBox.Box.BorderBrush = Palette.B(Palette.Line);
            nameBox.Box.BorderThickness = new Thickness(1);
            Grid.SetColumn(nameBox, 1);
            row3.Children.Add(nameBox);

            TextBlock motdLabel = new TextBlock();
            motdLabel.Text = "介绍"; motdLabel.Foreground = Palette.B(Palette.Dim); motdLabel.FontSize = 11;
            motdLabel.Margin = new Thickness(12, 0, 6, 0); motdLabel.VerticalAlignment = VerticalAlignment.Center;
            Grid.SetColumn(motdLabel, 2);
            row3.Children.Add(motdLabel);
            motdBox = new HintTextBox("朋友在服务器列表看到的介绍（MOTD）");
            motdBox.Box.BorderBrush = Palette.B(Palette.Line);
            motdBox.Box.BorderThickness = new Thickness(1);
            Grid.SetColumn(motdBox, 3);
            row3.Children.Add(motdBox);

            TextBlock plLabel = new TextBlock();
            plLabel.Text = "可容"; plLabel.Foreground = Palette.B(Palette.Dim); plLabel.FontSize = 11;
            plLabel.Margin = new Thickness(12, 0, 6, 0); plLabel.VerticalAlignment = VerticalAlignment.Center;
            Grid.SetColumn(plLabel, 4);
            row3.Children.Add(plLabel);
            maxPlayersBox = new TextBox();
            maxPlayersBox.Width = 44;
            // Read-only because the value is always derived from the memory box through
            // ComputeMaxPlayers.
            maxPlayersBox.IsReadOnly = true;
            maxPlayersBox.Text = "20";
            maxPlayersBox.Background = Palette.B(Palette.Input);
            maxPlayersBox.Foreground = Palette.B(Palette.Dim);
            maxPlayersBox.BorderBrush = Palette.B(Palette.Line);
            maxPlayersBox.FontSize = 12;
            maxPlayersBox.Padding = new Thickness(4, 4, 4, 4);
            maxPlayersBox.TextAlignment = TextAlignment.Center;
            maxPlayersBox.VerticalContentAlignment = VerticalAlignment.Center;
            Grid.SetColumn(maxPlayersBox, 5);
            row3.Children.Add(maxPlayersBox);
            TextBlock plUnit = new TextBlock();
            plUnit.Text = "人"; plUnit.Foreground = Palette.B(Palette.Dim); plUnit.FontSize = 11;
            plUnit.Margin = new Thickness(6, 0, 0, 0); plUnit.VerticalAlignment = VerticalAlignment.Center;
            Grid.SetColumn(plUnit, 6);
            row3.Children.Add(plUnit);

            Grid.SetRow(row3, 2);
            panelGrid.Children.Add(row3);

            panel.Child = panelGrid;
            Grid.SetRow(panel, 2);
            Children.Add(panel);

            // ---------- 控制台 ----------
            Grid consoleGrid = new Grid();
            consoleGrid.RowDefinitions.Add(UiHelpers.AutoRow());
            consoleGrid.RowDefinitions.Add(UiHelpers.StarRow());
            consoleGrid.RowDefinitions.Add(UiHelpers.AutoRow());
            consoleGrid.Margin = new Thickness(0, 10, 0, 0);

            Grid topRow = new Grid();
            topRow.ColumnDefinitions.Add(UiHelpers.AutoCol());
            topRow.ColumnDefinitions.Add(UiHelpers.AutoCol());
            topRow.ColumnDefinitions.Add(UiHelpers.AutoCol());
            topRow.ColumnDefinitions.Add(UiHelpers.AutoCol());
            topRow.ColumnDefinitions.Add(UiHelpers.AutoCol());
            topRow.ColumnDefinitions.Add(UiHelpers.AutoCol());
            topRow.ColumnDefinitions.Add(UiHelpers.StarCol());
            topRow.ColumnDefinitions.Add(UiHelpers.AutoCol());
            statusDot = new TextBlock();
            statusDot.Text = "●"; statusDot.Foreground = Palette.B(Palette.Dim);
            statusDot.FontSize = 11; statusDot.VerticalAlignment = VerticalAlignment.Center;
            topRow.Children.Add(statusDot);
            statusText = new TextBlock();
            statusText.Text = " 已停止"; statusText.Foreground = Palette.B(Palette.Dim);
            statusText.FontSize = 11; statusText.VerticalAlignment = VerticalAlignment.Center;
            statusText.Margin = new Thickness(4, 0, 8, 0);
            Grid.SetColumn(statusText, 1);
            topRow.Children.Add(statusText);
            addrText = new TextBlock();
            addrText.Foreground = Palette.B(Palette.Text);
            addrText.FontSize = 11;
            addrText.FontFamily = new FontFamily("Consolas");
            addrText.VerticalAlignment = VerticalAlignment.Center;
            addrText.Margin = new Thickness(8, 0, 4, 0);
            // The address controls start collapsed and become visible only once UpdateStatus has a
            // curCfg.
            addrText.Visibility = Visibility.Collapsed;
            Grid.SetColumn(addrText, 2);
            topRow.Children.Add(addrText);
            copyBtn = new FlatButton("复制");
            copyBtn.SetFontSize(10);
            copyBtn.SetPadding(new Thickness(7, 2, 7, 2));
            copyBtn.Visibility = Visibility.Collapsed;
            // The lambda reads addrFull when clicked, not when the button is built, so it copies
            // whatever UpdateStatus last set.
            copyBtn.Click += delegate { CopyAddr(addrFull); };
            Grid.SetColumn(copyBtn, 3);
            topRow.Children.Add(copyBtn);
            addr6Text = new TextBlock();
            addr6Text.Foreground = Palette.B(Palette.Dim);
            addr6Text.FontSize = 11;
            addr6Text.FontFamily = new FontFamily("Consolas");
            addr6Text.VerticalAlignment = VerticalAlignment.Center;
            addr6Text.Margin = new Thickness(10, 0, 4, 0);
            addr6Text.MaxWidth = 230;
            // IPv6 addresses can be long, so the text is cut with an ellipsis at 230px;
            // UpdateStatus puts the full address in the tooltip.
            addr6Text.TextTrimming = TextTrimming.CharacterEllipsis;
            addr6Text.Visibility = Visibility.Collapsed;
            Grid.SetColumn(addr6Text, 4);
            topRow.Children.Add(addr6Text);
            copyBtn6 = new FlatButton("复制");
            copyBtn6.SetFontSize(10);
            copyBtn6.SetPadding(new Thickness(7, 2, 7, 2));
            copyBtn6.Visibility = Visibility.Collapsed;
            copyBtn6.Click += delegate { CopyAddr(addr6Full); };
            Grid.SetColumn(copyBtn6, 5);
            topRow.Children.Add(copyBtn6);
            FlatButton clearBtn = new FlatButton("清空");
            clearBtn.SetFontSize(10);
            clearBtn.SetPadding(new Thickness(8, 2, 8, 2));
            clearBtn.Click += delegate
            {
                // With an instance selected, ServerManager's stored log is cleared as well;
                // without one, only the text box is emptied.
                if (curInstance != null) ServerManager.ClearLog(curInstance);
                consoleBox.Text = "";
            };
            Grid.SetColumn(clearBtn, 7);
            topRow.Children.Add(clearBtn);
            consoleGrid.Children.Add(topRow);

            consoleBox = new TextBox();
            consoleBox.IsReadOnly = true;
            consoleBox.FontFamily = new FontFamily("Consolas");
            consoleBox.FontSize = 9;
            // Fixed terminal-style colours rather than palette entries, so the console looks the
            // same under every theme.
            consoleBox.Background = Palette.B(Color.FromRgb(16, 18, 24));
            consoleBox.Foreground = Palette.B(Color.FromRgb(154, 160, 176));
            consoleBox.BorderThickness = new Thickness(0);
            consoleBox.TextWrapping = TextWrapping.Wrap;
            consoleBox.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
            consoleBox.Margin = new Thickness(0, 6, 0, 0);
            consoleBox.Padding = new Thickness(8);
            Grid.SetRow(consoleBox, 1);
            consoleGrid.Children.Add(consoleBox);
            cmdBox = new HintTextBox("输入命令，回车发送（不用打 /），如 say 你好 / op MAX");
            cmdBox.Box.BorderBrush = Palette.B(Palette.Line);
            cmdBox.Box.BorderThickness = new Thickness(1);
            cmdBox.Margin = new Thickness(0, 6, 0, 0);
            cmdBox.Box.KeyDown += delegate(object s, System.Windows.Input.KeyEventArgs e)
            {
                // Only Return sends; SendConsoleCommand clears the box only on success, so a
                // failed command stays for another try.
                if (e.Key == System.Windows.Input.Key.Return) SendConsoleCommand();
            };
            Grid.SetRow(cmdBox, 2);
            consoleGrid.Children.Add(cmdBox);

            Grid.SetRow(consoleGrid, 3);
            Children.Add(consoleGrid);
            UiMap.Register("server:console", () => consoleBox);
            UiMap.Register("server:cmd", () => cmdBox);

            // ---------- 事件 ----------
            lanIp = ServerCore.GetLocalIPv4();
            ipv6 = ServerCore.GetGlobalIPv6();
            // Recomputed on every keystroke, e.g. typing "4096" shows 40.
            memBox.TextChanged += delegate { maxPlayersBox.Text = ComputeMaxPlayers().ToString(); };
            maxPlayersBox.Text = ComputeMaxPlayers().ToString();
            // LostFocus rather than TextChanged, so OnIdentityChanged saves once editing ends
            // instead of on every character.
            nameBox.Box.LostFocus += delegate { OnIdentityChanged(); };
            motdBox.Box.LostFocus += delegate { OnIdentityChanged(); };

            // Initial fill; OnEnter repeats both refreshes each time the page is shown.
            RefreshVersionList();
            RefreshInstanceList(null);
        }

        // ---------- 列表 / 选择 ----------
        void RefreshVersionList()
        {
            // Clearing and reselecting raises SelectionChanged, so OnVersionSelected runs for the
            // cleared state and again for the restored item.
            string keep = versionCombo.SelectedItem as string;
            versionCombo.Items.Clear();
            List<string> list = GameCore.GetInstalledVersions();
            // Descending order by character comparison, not numeric: ["1.20.1", "1.21", "1.9"]
            // becomes ["1.9", "1.21", "1.20.1"] because '9' > '2' at the third character.
            list.Sort(delegate(string a, string b) { return string.Compare(b, a, StringComparison.OrdinalIgnoreCase); });
            foreach (string v in list) versionCombo.Items.Add(v);
            // The old selection is restored only if that version is still installed; otherwise
            // nothing is selected.
            if (keep != null && list.Contains(keep)) versionCombo.SelectedItem = keep;
        }

        void RefreshInstanceList(string selectName)
        {
            string keep = selectName;
            // With no explicit name, the current selection is remembered by reading instList
            // before it is cleared below.
            if (keep == null && instanceCombo.SelectedIndex >= 0 && instanceCombo.SelectedIndex < instList.Count)
                keep = instList[instanceCombo.SelectedIndex].Name;
            instanceCombo.Items.Clear();
            instList.Clear();
            int found = -1;
            foreach (string name in ServerCore.GetInstances())
            {
                // Each instance is loaded in full so its DisplayName can be shown in the label.
                ServerInstance inst = ServerCore.Load(name);
                int idx = instList.Count;
                instList.Add(inst);
                // Label is "DisplayName（Name）" when a display name is set, e.g. "Survival（1.21）",
                // otherwise just the name.
                instanceCombo.Items.Add(inst.DisplayName.Length > 0 ? inst.DisplayName + "（" + inst.Name + "）" : inst.Name);
                if (inst.Name == keep) found = idx;
            }
            // If the name is not found the combo stays unselected; callers that must not trigger
            // OnInstanceSelected wrap this call in syncing.
            if (found >= 0) instanceCombo.SelectedIndex = found;
        }

        void OnVersionSelected()
        {
            // Ignore selection changes made by the code itself.
            if (syncing) return;
            curVersion = versionCombo.SelectedItem as string;
            if (curVersion == null)
            {
                curInstance = null; curCfg = null;
                UpdateButton();
                return;
            }
            else if (ServerCore.InstanceExists(curVersion))
            {
                // syncing keeps the instance-combo refresh from calling OnInstanceSelected; the
                // instance is then loaded directly.
                syncing = true;
                RefreshInstanceList(curVersion);
                syncing = false;
                LoadInstance(curVersion);
            }
            else
            {
                // New-server mode: no instance, and the form is reset to defaults, with memory
                // taken from Cfg when it exists and the port left blank for automatic choice.
                curInstance = null; curCfg = null;
                syncing = true;
                instanceCombo.SelectedIndex = -1;
                // Uses the MemoryMb of Cfg when Cfg is set.
                memBox.Text = Cfg != null ? Cfg.MemoryMb.ToString() : "2048";
                coreCombo.SelectedIndex = 0;
                portBox.Text = "";
                nameBox.Text = "";
                motdBox.Text = "";
                syncing = false;
            }
            UpdateButton();
        }

        void OnInstanceSelected()
        {
            if (syncing) return;
            int idx = instanceCombo.SelectedIndex;
            // Covers -1, which occurs after the list is cleared or nothing matched.
            if (idx < 0 || idx >= instList.Count)
            {
                curInstance = null; curCfg = null;
                UpdateButton();
                return;
            }
            LoadInstance(instList[idx].Name);
            UpdateButton();
        }

        void LoadInstance(string name)
        {
            curInstance = name;
            // A fresh ServerInstance is obtained from ServerCore.Load instead of reusing the
            // instList entry.
            curCfg = ServerCore.Load(name);
            // Muted so that setting the fields and the version combo does not re-enter
            // OnVersionSelected or the other handlers.
            syncing = true;
            memBox.Text = curCfg.MemoryMb.ToString();
            portBox.Text = curCfg.Port.ToString();
            nameBox.Text = curCfg.DisplayName;
            motdBox.Text = curCfg.Motd;
            // Only "paper" selects index 1; any other core type shows as Vanilla.
            coreCombo.SelectedIndex = curCfg.CoreType == "paper" ? 1 : 0;
            // The version combo is matched by string; if the version is not installed, the
            // previous version selection stays.
            if (curCfg.GameVersion != null)
            {
                foreach (object o in versionCombo.Items)
                    if ((string)o == curCfg.GameVersion) { versionCombo.SelectedItem = o; break; }
            }
            syncing = false;
            // The console is replaced with the instance's stored log rather than appended to.
            consoleBox.Text = ServerManager.GetLogText(name);
            consoleBox.ScrollToEnd();
        }

        // ---------- 按钮状态 ----------
        void UpdateButton()
        {
            // The button text and the status line stay frozen while busy, until OnServerState
            // clears the flag.
            if (busy) return;
            // An instance takes priority over a version: start/stop when an instance is chosen,
            // create when only a version is.
            if (curInstance != null)
            {
                if (ServerManager.IsRunning(curInstance))
                {
                    actionBtn.Text = "关闭服务器";
                    actionBtn.SetColors(Palette.Red, Palette.Lighten(Palette.Red, 0.12), Colors.White, Colors.White);
                    actionBtn.SetEnabled(true);
                }
                else
                {
                    actionBtn.Text = "启动服务器";
                    actionBtn.SetColors(Palette.Green, Palette.Lighten(Palette.Green, 0.12), Colors.White, Colors.White);
                    actionBtn.SetEnabled(true);
                }
            }
            else if (curVersion != null)
            {
                actionBtn.Text = "开服！！";
                // The create button uses the current theme colour rather than a fixed palette
                // colour.
                Color accent = ThemeManager.CurrentColor;
                actionBtn.SetColors(accent, Palette.Lighten(accent, 0.15), Colors.White, Colors.White);
                actionBtn.SetEnabled(true);
            }
            else
            {
                actionBtn.Text = "请选择版本或实例";
                actionBtn.SetColors(Palette.Btn, Palette.BtnHover, Palette.Dim, Palette.Dim);
                actionBtn.SetEnabled(false);
            }
            // Refresh the status line and addresses after every button change.
            UpdateStatus();
        }

        /// <summary>
        /// Disables the button and shows progress text; unlike UpdateButton, it does not refresh
        /// the status line.
        /// </summary>
        void SetBusy(string text)
        {
            busy = true;
            actionBtn.Text = text;
            actionBtn.SetColors(Palette.Btn, Palette.BtnHover, Palette.Dim, Palette.Dim);
            actionBtn.SetEnabled(false);
        }

        void UpdateStatus()
        {
            // Running state is queried live from ServerManager instead of being cached.
            bool running = curInstance != null && ServerManager.IsRunning(curInstance);
            statusDot.Foreground = Palette.B(running ? Palette.Green : Palette.Dim);
            statusText.Text = running ? " 运行中" : " 已停止";
            if (curCfg != null)
            {
                addrFull = lanIp + ":" + curCfg.Port;
                addrText.Text =  addrFull;
                addrText.Visibility = Visibility.Visible;
                copyBtn.Visibility = Visibility.Visible;
                if (ipv6 != null)
                {
                    // An IPv6 host must be bracketed before the port, e.g. "[2001:db8::1]:25565".
                    addr6Full = "[" + ipv6 + "]:" + curCfg.Port;
                    addr6Text.Text = addr6Full;
                    addr6Text.ToolTip = addr6Full + "（朋友需支持 IPv6）";
                    addr6Text.Visibility = Visibility.Visible;
                    copyBtn6.Visibility = Visibility.Visible;
                }
                else
                {
                    // addr6Full keeps its previous value here, but its copy button is hidden.
                    addr6Text.Visibility = Visibility.Collapsed;
                    copyBtn6.Visibility = Visibility.Collapsed;
                }
            }
            else
            {
                addrText.Visibility = Visibility.Collapsed;
                copyBtn.Visibility = Visibility.Collapsed;
                addr6Text.Visibility = Visibility.Collapsed;
                copyBtn6.Visibility = Visibility.Collapsed;
            }
        }

        void CopyAddr(string s)
        {
            // Both address strings are null until UpdateStatus first fills them.
            if (string.IsNullOrEmpty(s)) return;
            // Clipboard.SetText can throw when another process holds the clipboard; the failure
            // becomes a toast instead.
            try
            {
                Clipboard.SetText(s);
                Toast("地址已复制：" + s);
            }
            catch
            {
                Toast("复制失败");
            }
        }

        bool SendConsoleCommand()
        {
            // The text is trimmed, and an empty command is ignored silently without a toast.
            string c = cmdBox.Text.Trim();
            if (c.Length == 0) return false;
            // Commands are accepted only while the selected instance's process is running.
            if (curInstance == null || !ServerManager.IsRunning(curInstance))
            {
                Toast("服务器未运行，命令未发送");
                return false;
            }
            // The box is cleared only when ServerManager accepts the command, so a failed one can
            // be re-sent.
            if (ServerManager.SendCommand(curInstance, c))
            {
                cmdBox.Text = "";
                return true;
            }
            Toast("命令发送失败");
            return false;
        }

        // ---------- AI 接口 ----------
        public bool AiSelectInstance(string name)
        {
            if (string.IsNullOrEmpty(name)) return false;
            for (int i = 0; i < instList.Count; i++)
                if (instList[i].Name == name) { instanceCombo.SelectedIndex = i; return curInstance == name; }
            return false;
        }

        public bool AiSendCommand(string name, string cmd)
        {
            // Selects the instance first, then uses the same path as a typed command, so the
            // command shows in the box and remains there if sending fails.
            if (!AiSelectInstance(name)) return false;
            if (string.IsNullOrEmpty(cmd)) return false;
            cmdBox.Text = cmd;
            return SendConsoleCommand();
        }

        // ---------- 启动 / 关闭 ----------
        void OnAction()
        {
            if (curInstance != null)
            {
                // Stopping disables the button; it comes back when OnServerState reports the
                // change.
                if (ServerManager.IsRunning(curInstance))
                {
                    SetBusy("正在关闭…");
                    ServerManager.Stop(curInstance);
                }
                else
                {
                    // The port is resolved before anything is changed; on an invalid or occupied
                    // port, ResolvePort has already shown a toast and nothing is saved.
                    int port = ResolvePort();
                    if (port < 0) return;
                    // Name, MOTD, player count, memory, core and port are written to curCfg and
                    // saved before starting, so StartExisting runs with the form's current values.
                    SyncIdentityToCfg();
                    curCfg.MemoryMb = ParseMem();
                    curCfg.CoreType = coreCombo.SelectedIndex == 1 ? "paper" : "vanilla";
                    curCfg.Port = port;
                    ServerCore.Save(curCfg);
                    SetBusy("正在准备…");
                    ServerManager.StartExisting(curCfg);
                }
            }
            else if (curVersion != null)
            {
                // Create mode: the instance is named after its version, so each version has at
                // most one instance under this naming.
                int port = ResolvePort();
                if (port < 0) return;
                ServerInstance inst = new ServerInstance();
                inst.Name = curVersion;
                inst.GameVersion = curVersion;
                inst.CoreType = coreCombo.SelectedIndex == 1 ? "paper" : "vanilla";
                inst.MemoryMb = ParseMem();
                inst.Port = port;
                inst.MaxPlayers = ComputeMaxPlayers();
                inst.DisplayName = nameBox.Text.Trim();
                inst.Motd = motdBox.Text.Trim();
                // Local time in ISO-like form with no time-zone offset.
                inst.CreatedAt = DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss");
                ServerCore.Save(inst);
                // Set immediately so later output and state events for this name match curInstance
                // and reach the console.
                curInstance = inst.Name;
                curCfg = inst;
                // Shows the resolved port, e.g. a blank box becomes 25565 or the next free port.
                portBox.Text = port.ToString();
                SetBusy("正在准备…");
                ServerManager.CreateAndStart(inst);
            }
        }

        /// <summary>把名称 / MOTD 串回当前配置（不立即落盘）。</summary>
        void SyncIdentityToCfg()
        {
            if (curCfg == null) return;
            curCfg.DisplayName = nameBox.Text.Trim();
            curCfg.Motd = motdBox.Text.Trim();
            // The player count is refreshed from the memory setting here, at start time;
            // OnIdentityChanged does not change it.
            curCfg.MaxPlayers = ComputeMaxPlayers();
        }

        /// <summary>改了名称 / 介绍 → 立即保存实例，并刷新下拉显示名。</summary>
        void OnIdentityChanged()
        {
            if (syncing || curCfg == null) return;
            string displayName = nameBox.Text.Trim();
            string motd = motdBox.Text.Trim();
            // Leaving a box without changes skips both the save and the list refresh.
            if (displayName == curCfg.DisplayName && motd == curCfg.Motd) return;
            curCfg.DisplayName = displayName;
            curCfg.Motd = motd;
            ServerCore.Save(curCfg);
            // Refreshing clears the combo; without syncing, that would run OnInstanceSelected and
            // reset curInstance and curCfg.
            syncing = true;
            RefreshInstanceList(curInstance);
            syncing = false;
        }

        int ResolvePort()
        {
            string raw = portBox.Text.Trim();
            // Blank means automatic: 25565 is the usual Minecraft port, and FindFreePort starts
            // searching from it.
            if (raw.Length == 0) return ServerCore.FindFreePort(25565);
            int p;
            // -1 is the failure value checked by OnAction; e.g. "abc", "0" and "70000" are all
            // rejected.
            if (!int.TryParse(raw, out p) || p < 1 || p > 65535)
            {
                Toast("端口无效，请输入 1-65535 的数字");
                return -1;
            }
            // A port that is in range but already in use is also rejected.
            if (!ServerCore.IsPortFree(p))
            {
                Toast("端口 " + p + " 已被占用");
                return -1;
            }
            return p;
        }

        int ParseMem()
        {
            int v;
            // Text that cannot be parsed falls back to the launcher config's memory, or to 2048,
            // and that fallback is clamped too.
            if (!int.TryParse(memBox.Text.Trim(), out v)) v = Cfg != null ? Cfg.MemoryMb : 2048;
            // Clamped to 512–65536 MB: "300" gives 512, "100000" gives 65536.
            if (v < 512) v = 512;
            if (v > 65536) v = 65536;
            return v;
        }

        /// <summary>最大玩家 = 内存(MB)/100，限制 1-1000。</summary>
        int ComputeMaxPlayers()
        {
            // Since ParseMem returns 512–65536, the result here is 5–655, e.g. 2048 MB gives 20
            // players.
            int v = ParseMem() / 100;
            if (v < 1) v = 1;
            if (v > 1000) v = 1000;
            return v;
        }

        public override void OnEnter()
        {
            // Removing before adding keeps one subscription if OnEnter runs twice without OnLeave;
            // removing an absent handler does nothing.
            ServerManager.Output -= OnServerOutput;
            ServerManager.StateChanged -= OnServerState;
            ServerManager.Output += OnServerOutput;
            ServerManager.StateChanged += OnServerState;
            // Versions and instances may have changed while the page was hidden, so both lists are
            // rebuilt before the button is updated.
            RefreshVersionList();
            RefreshInstanceList(null);
            UpdateButton();
        }

        public override void OnLeave()
        {
            // While the page is hidden, output lines are not appended; the console is reloaded
            // from GetLogText when an instance is loaded again.
            ServerManager.Output -= OnServerOutput;
            ServerManager.StateChanged -= OnServerState;
        }

        void OnServerOutput(string name, string line)
        {
            // Server events may arrive on other threads; the call is re-posted to the UI thread
            // with BeginInvoke and returns, and the queued call repeats the check.
            if (!Dispatcher.CheckAccess()) { Dispatcher.BeginInvoke(new Action<string, string>(OnServerOutput), name, line); return; }
            // Output from instances other than the selected one is dropped here.
            if (name != curInstance) return;
            consoleBox.AppendText(line + "\n");
            consoleBox.ScrollToEnd();
        }

        void OnServerState(string name)
        {
            if (!Dispatcher.CheckAccess()) { Dispatcher.BeginInvoke(new Action<string>(OnServerState), name); return; }
            // Any instance's state change clears busy, including one for an instance other than
            // the selected one.
            busy = false;
            // Matching curVersion covers a newly created instance; refreshing outside syncing
            // reselects it, so OnInstanceSelected reloads its config and it appears in the list.
            if (name == curInstance || name == curVersion) RefreshInstanceList(name);
            UpdateButton();
            if (name == curInstance)
            {
                // The whole stored log replaces the console, so lines from the state change are
                // not lost.
                consoleBox.Text = ServerManager.GetLogText(name);
                consoleBox.ScrollToEnd();
            }
        }
    }
}
