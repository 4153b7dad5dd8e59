/*
 * Builds one server entry for the lobby list as a WPF Border, with an icon column, a middle column
 * holding name, address, optional version tag, copy button and intro, and a right-hand status box.
 * The constructor builds the whole layout. BeginPing passes ApplyResult as the callback, so
 * results change only this card's status text, latency, version, tooltip and favicon. The
 * hasResult flag makes only the first result fade in, and later results are applied directly.
 * CopyAddress writes the address to the clipboard, switches the button text until copyTimer
 * reverts it, and plays a scale bounce.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace HugeLauncher.Ui.Pages
{
    // 服务器卡片:图标 + 名称 + 地址 + 版本标签 + 复制 + HGL 作者在玩
    // + 在线状态框(人数/延迟/离线 + 版本)。Ping 结果只在卡片自身回调上更新。
    internal class LobbyServerCard : Border
    {
        /// <summary>
        /// Supplies the address used both for pinging and for copying.
        /// </summary>
        private readonly ServerEntry entry;
        /// <summary>
        /// A prefix for this card's animation keys; the suffixes i, s and c keep the icon fade,
        /// status fade and copy bounce under separate keys.
        /// </summary>
        private readonly string aniKey;
        private Image iconImage;
        private Border iconHolder;
        private StackPanel statusBox;
        private TextBlock statusText;
        private TextBlock latencyText;
        private TextBlock versionText;
        private FlatButton copyBtn;
        private DispatcherTimer copyTimer;
        /// <summary>
        /// Stays false until the first ApplyResult call and decides between the animated and the
        /// instant way of showing a result.
        /// </summary>
        private bool hasResult;

        public LobbyServerCard(ServerEntry e, bool pinned)
        {
            entry = e;
            aniKey = "lob" + GetHashCode();
            Background = Palette.B(Palette.Panel);
            CornerRadius = new CornerRadius(8);
            Padding = new Thickness(14);

            var grid = new Grid();
            grid.ColumnDefinitions.Add(UiHelpers.AutoCol());
            grid.ColumnDefinitions.Add(UiHelpers.StarCol());
            grid.ColumnDefinitions.Add(UiHelpers.AutoCol());

            // 左:图标(占位框;有 favicon 后淡入像素原图)
            var icon = new Grid();
            icon.Width = 40; icon.Height = 40;
            icon.VerticalAlignment = VerticalAlignment.Top;
            iconHolder = new Border();
            iconHolder.Background = Palette.B(Palette.Input);
            iconHolder.BorderBrush = ThemeManager.Accent;
            iconHolder.BorderThickness = new Thickness(1.5);
            iconHolder.CornerRadius = new CornerRadius(4);
            var ph = new TextBlock();
            ph.Text = "?"; ph.Foreground = Palette.B(Palette.Dim);
            ph.FontSize = 15; ph.FontWeight = FontWeights.Bold;
            ph.HorizontalAlignment = HorizontalAlignment.Center;
            ph.VerticalAlignment = VerticalAlignment.Center;
            iconHolder.Child = ph;
            icon.Children.Add(iconHolder);
            // The image shares the grid cell with iconHolder and sits on top of it, but starts
            // fully transparent, so the "?" placeholder shows until a favicon is loaded.
            iconImage = new Image();
            iconImage.Width = 40; iconImage.Height = 40;
            iconImage.Stretch = Stretch.UniformToFill;
            iconImage.Opacity = 0;
            // Nearest-neighbour scaling keeps small favicons sharp instead of blurred when they
            // are stretched to 40×40.
            RenderOptions.SetBitmapScalingMode(iconImage, BitmapScalingMode.NearestNeighbor);
            icon.Children.Add(iconImage);
            // No column is set on icon, so it lands in column 0, the auto-width column.
            icon.Margin = new Thickness(0, 0, 12, 0);
            grid.Children.Add(icon);

            // 中:名称 + 标签 + 地址 + 简介
            var mid = new StackPanel();
            mid.VerticalAlignment = VerticalAlignment.Center;

            var nameRow = new StackPanel(); nameRow.Orientation = Orientation.Horizontal;
            var name = new TextBlock();
            name.Text = e.DisplayName;
            name.Foreground = Palette.B(Palette.Text);
            name.FontSize = 13;
            name.FontWeight = FontWeights.Bold;
            name.VerticalAlignment = VerticalAlignment.Center;
            nameRow.Children.Add(name);

            if (pinned)
            {
                // HGL 作者在玩 —— 主题色标签(只在置顶卡片上出现)
                var author = new Border();
                author.Background = ThemeManager.Accent;
                author.CornerRadius = new CornerRadius(4);
                author.Padding = new Thickness(6, 1, 6, 2);
                author.Margin = new Thickness(8, 0, 0, 0);
                author.VerticalAlignment = VerticalAlignment.Center;
                var authorText = new TextBlock();
                authorText.Text = "HGL作者在玩";
                authorText.Foreground = Palette.B(Palette.Dark);
                authorText.FontSize = 9.5;
                authorText.FontWeight = FontWeights.SemiBold;
                author.Child = authorText;
                nameRow.Children.Add(author);
            }

            var addr = new TextBlock();
            addr.Text = e.Address;
            addr.Foreground = Palette.B(Palette.Dim);
            addr.FontSize = 10.5;
            addr.FontFamily = new FontFamily("Consolas");
            addr.Margin = new Thickness(10, 0, 0, 0);
            addr.VerticalAlignment = VerticalAlignment.Center;
            nameRow.Children.Add(addr);

            // 客户端版本标签(灰细边 + 等宽灰字,和服务器地址一致),鼠标悬浮看完整说明
            if (!string.IsNullOrEmpty(e.Ver))
            {
                var vtag = new Border();
                vtag.BorderBrush = Palette.B(Palette.Line);
                vtag.BorderThickness = new Thickness(1);
                vtag.CornerRadius = new CornerRadius(4);
                vtag.Padding = new Thickness(5, 0, 5, 1);
                vtag.Margin = new Thickness(8, 0, 0, 0);
                vtag.VerticalAlignment = VerticalAlignment.Center;
                vtag.ToolTip = "最新支持版本 " + e.Ver;
                var vText = new TextBlock();
                vText.Text = e.Ver;
                vText.Foreground = Palette.B(Palette.Dim);
                vText.FontSize = 9.5;
                vText.FontFamily = new FontFamily("Consolas");
                vtag.Child = vText;
                nameRow.Children.Add(vtag);
            }

            copyBtn = new FlatButton("复制");
            copyBtn.SetFontSize(10);
            copyBtn.SetPadding(new Thickness(7, 2, 7, 2));
            copyBtn.Margin = new Thickness(8, 0, 0, 0);
            copyBtn.VerticalAlignment = VerticalAlignment.Center;
            copyBtn.Click += (s, a) => CopyAddress();
            nameRow.Children.Add(copyBtn);
            mid.Children.Add(nameRow);

            var intro = new TextBlock();
            intro.Text = e.Intro;
            intro.Foreground = Palette.B(Palette.Dim);
            intro.FontSize = 11;
            // Long intros are cut with an ellipsis so they stay inside the star column rather than
            // pushing the status box aside.
            intro.TextTrimming = TextTrimming.CharacterEllipsis;
            intro.Margin = new Thickness(0, 3, 0, 0);
            mid.Children.Add(intro);

            Grid.SetColumn(mid, 1);
            grid.Children.Add(mid);

            // 右:在线状态框,探针回来前显示「探测中…」
            statusBox = new StackPanel();
            statusBox.VerticalAlignment = VerticalAlignment.Center;
            // The minimum width keeps the status column from resizing as the text changes between
            // "探测中…", online counts and "离线".
            statusBox.MinWidth = 90;

            statusText = new TextBlock();
            statusText.Text = "探测中…";
            statusText.Foreground = Palette.B(Palette.Dim);
            statusText.FontSize = 11.5;
            statusText.HorizontalAlignment = HorizontalAlignment.Right;
            statusBox.Children.Add(statusText);

            latencyText = new TextBlock();
            latencyText.FontSize = 11.5;
            latencyText.FontWeight = FontWeights.SemiBold;
            latencyText.Margin = new Thickness(0, 2, 0, 0);
            latencyText.HorizontalAlignment = HorizontalAlignment.Right;
            // Latency and version stay collapsed until a successful result fills them in.
            latencyText.Visibility = Visibility.Collapsed;
            statusBox.Children.Add(latencyText);

            versionText = new TextBlock();
            versionText.Foreground = Palette.B(Palette.Dim);
            versionText.FontSize = 9.5;
            versionText.Margin = new Thickness(0, 2, 0, 0);
            versionText.HorizontalAlignment = HorizontalAlignment.Right;
            // Caps long server version names at 170 units wide, with an ellipsis, so they cannot
            // widen the right column.
            versionText.MaxWidth = 170;
            versionText.TextTrimming = TextTrimming.CharacterEllipsis;
            versionText.Visibility = Visibility.Collapsed;
            statusBox.Children.Add(versionText);

            Grid.SetColumn(statusBox, 2);
            grid.Children.Add(statusBox);

            this.Child = grid;

            copyTimer = new DispatcherTimer();
            copyTimer.Interval = TimeSpan.FromMilliseconds(1500);
            // The timer stops itself on its first tick, so it fires once per copy and then
            // restores the button label.
            copyTimer.Tick += (s, a) => { copyTimer.Stop(); copyBtn.Text = "复制"; };
        }

        public void BeginPing()
        {
            // The lambda is the only path into ApplyResult. Calling BeginPing again sends a new
            // ping, and its result takes the non-animated branch because hasResult is already set.
            ServerPing.PingAsync(entry.Address, r => ApplyResult(r));
        }

        private void ApplyResult(ServerPingResult r)
        {
            // first is read before hasResult is set, so it is true on exactly one call.
            bool first = !hasResult;
            hasResult = true;
            if (r.Ok)
            {
                // Restores full opacity in case an earlier offline result dimmed the card to 0.5.
                this.Opacity = 1;
                statusText.Text = "在线 " + r.Online + "/" + r.Max;
                statusText.Foreground = Palette.B(Palette.Text);
                latencyText.Text = r.LatencyMs + "ms";
                // Latency colouring, for example: 120 ms is green, 500 ms takes the current theme
                // colour, and 900 ms is dimmed.
                latencyText.Foreground = Palette.B(
                    r.LatencyMs < 300 ? Palette.Green
                    : r.LatencyMs < 800 ? ThemeManager.CurrentColor : Palette.Dim);
                latencyText.Visibility = Visibility.Visible;
                if (!string.IsNullOrEmpty(r.VersionName))
                {
                    versionText.Text = r.VersionName;
                    versionText.Visibility = Visibility.Visible;
                }
                // Shows the MOTD as the whole card's tooltip, or clears the tooltip when the MOTD
                // is empty.
                this.ToolTip = string.IsNullOrEmpty(r.Motd) ? null : r.Motd;

                if (r.FaviconPng != null)
                {
                    // If decoding the favicon throws, the empty catch leaves the placeholder as it
                    // is, while the status fields set above remain.
                    try
                    {
                        var bmp = new BitmapImage();
                        bmp.BeginInit();
                        // OnLoad reads the whole stream during EndInit, and Freeze makes the
                        // bitmap read-only, which lets WPF share it freely.
                        bmp.CacheOption = BitmapCacheOption.OnLoad;
                        bmp.StreamSource = new MemoryStream(r.FaviconPng);
                        bmp.EndInit();
                        bmp.Freeze();
                        iconImage.Source = bmp;
                        // On the first result the image fades to full opacity over 250 ms and the
                        // placeholder is then collapsed by a code step; on later results both
                        // changes are made at once.
                        if (first)
                            Ani.Start(aniKey + "i", Ani.AaOpacity(iconImage, 1, 250, null, 0, false),
                                Ani.AaCode(() => iconHolder.Visibility = Visibility.Collapsed, 0, true));
                        else
                        {
                            iconImage.Opacity = 1;
                            iconHolder.Visibility = Visibility.Collapsed;
                        }
                    }
                    catch { }
                }
            }
            else
            {
                // An offline result dims the whole card and hides latency and version. An icon
                // loaded by an earlier result stays visible.
                this.Opacity = 0.5;
                statusText.Text = "离线";
                statusText.Foreground = Palette.B(Palette.Dim);
                latencyText.Visibility = Visibility.Collapsed;
                versionText.Visibility = Visibility.Collapsed;
                // Falls back to a fixed "cannot connect" message when the result carries no error
                // text.
                this.ToolTip = string.IsNullOrEmpty(r.Error) ? "无法连接到服务器" : r.Error;
            }
            if (first)
            {
                // The status box is made transparent first so its 200 ms fade starts from 0.
                statusBox.Opacity = 0;
                Ani.Start(aniKey + "s", Ani.AaOpacity(statusBox, 1, 200, null, 0, false));
            }
            else statusBox.Opacity = 1;
        }

        private void CopyAddress()
        {
            // Clipboard.SetText can throw, for example when another process holds the clipboard
            // open. In that case the card shows a toast and returns without changing the button
            // text or playing the bounce.
            try { Clipboard.SetText(entry.Address); }
            catch { PageBase.Toast("复制失败"); return; }
            copyBtn.Text = "已复制";
            // Stopping before starting restarts the 1.5 s countdown, so repeated clicks keep "已复制"
            // showing until 1.5 s after the last click.
            copyTimer.Stop();
            copyTimer.Start();
            // 复制按钮按下反馈:弹性放大+回弹
            var s = Ani.Sc(copyBtn);
            // d is the current scale, which may be mid-bounce from an earlier click. The first
            // step adds 1.12 − d and the second adds −0.12, so together they move the scale by 1 −
            // d and it ends at 1. For example, with d = 1.05 the first step adds 0.07 to reach
            // 1.12, and the second brings it back to 1.00.
            double d = s.ScaleX;
            Ani.Start(aniKey + "c",
                Ani.Aa(d2 => { s.ScaleX += d2; s.ScaleY += d2; }, 1.12 - d, 90, new AniEaseOutFluent(4), 0, false),
                Ani.Aa(d2 => { s.ScaleX += d2; s.ScaleY += d2; }, -0.12, 240, new AniEaseOutBack(2), 0, true));
        }
    }
}
