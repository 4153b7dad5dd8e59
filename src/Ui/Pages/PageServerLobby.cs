/*
 * Lays out a server lobby in four grid rows: a search box, a row of category buttons, a pinned
 * server card and a scrolling list. Typing restarts a 300 ms timer whose tick rebuilds the list.
 * Clicking a category changes curCat, recolours the buttons, moves the pill and rebuilds the list.
 * RebuildList keeps the servers from the current category whose name, address or intro contains
 * the search text, ignoring case, and creates a fresh card for each one, which starts its own
 * ping. In glass mode, a pill overlay is moved over the selected button by a Spring and stretched
 * by its velocity. The GlassChanged handler rebuilds the pill face, recolours the buttons and
 * snaps the pill into place.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;

namespace HugeLauncher.Ui.Pages
{
    /// <summary>
    /// 服务器大厅：顶部搜索 + 分类胶囊（玻璃模式下带一颗 Spring 滑动胶囊）+ 置顶服务器 + 列表。
    /// 每次进入、切换分类均重新拉取服务器在线状态。
    /// </summary>
    internal class PageServerLobby : PageBase
    {
        private HintTextBox searchBox;

        private FlatButton[] catButtons;
        /// <summary>
        /// Indexes both ServerCatalog.Categories and catButtons; it starts at 0, so the first
        /// category is selected before any click.
        /// </summary>
        private int curCat;

        // 玻璃滑动胶囊 + 经典模式下每个按钮自画的选中底
        private Grid catArena;
        private StackPanel catRow;
        private SquircleBorder catPill;
        private TranslateTransform catPillTf;
        private ScaleTransform catPillSc;
        /// <summary>
        /// Stays false until the pill has been snapped once, and is reset on every glass change.
        /// While it is false, SlideCatPill snaps instead of animating, so the pill does not fly in
        /// from x = 0.
        /// </summary>
        private bool catPillPlaced;
        /// <summary>
        /// Holds the pill's animated X offset relative to catRow.
        /// </summary>
        private readonly Spring catPillX = new Spring(0) { Stiffness = 200, Damping = 16 };

        private StackPanel listHost;
        private LobbyServerCard pinnedCard;
        private DispatcherTimer searchTimer;

        public PageServerLobby()
        {
            RowDefinitions.Add(UiHelpers.AutoRow());   // 搜索
            RowDefinitions.Add(UiHelpers.AutoRow());   // 分类胶囊
            RowDefinitions.Add(UiHelpers.AutoRow());   // 置顶
            RowDefinitions.Add(UiHelpers.StarRow());   // 列表滚动

            // 搜索框
            searchBox = new HintTextBox("搜索：名称 / 地址 / 介绍");
            searchBox.Box.BorderBrush = Palette.B(Palette.Line);
            searchBox.Box.BorderThickness = new Thickness(1);
            searchBox.Margin = new Thickness(0, 4, 0, 0);
            // 搜索按 300ms 防抖：连续输入不反复重建整个列表
            searchTimer = new DispatcherTimer();
            searchTimer.Interval = TimeSpan.FromMilliseconds(300);
            // Stopping inside Tick makes each pause fire only one rebuild.
            searchTimer.Tick += delegate { searchTimer.Stop(); RebuildList(true); };
            // Every keystroke restarts the wait; three letters typed 100 ms apart cause a single
            // rebuild, 300 ms after the last one.
            searchBox.Box.TextChanged += delegate { searchTimer.Stop(); searchTimer.Start(); };
            Children.Add(searchBox);

            // 分类：FlatButton 串一排，上面叠一颗滑动胶囊（位置走变换，尺寸走按钮实际大小）
            catArena = new Grid { Margin = new Thickness(0, 10, 0, 0) };
            catRow = new StackPanel { Orientation = Orientation.Horizontal };
            // The array matches Categories in length and order, so one index selects both a
            // category and its button.
            catButtons = new FlatButton[ServerCatalog.Categories.Length];
            for (int i = 0; i < ServerCatalog.Categories.Length; i++)
            {
                // Copies the loop variable so each Click handler captures its own index rather
                // than the final value of i.
                int idx = i;
                var b = new FlatButton(ServerCatalog.Categories[i]);
                b.SetFontSize(12);
                b.SetPadding(new Thickness(13, 6, 13, 6));
                b.SetCornerRadius(new CornerRadius(6));
                b.TabInGlass = true;                  // 经典模式的选中底由本类自画，见 ApplyCatColors
                if (i > 0) b.Margin = new Thickness(8, 0, 0, 0);
                b.Click += delegate { SelectCategory(idx); };
                catButtons[i] = b;
                catRow.Children.Add(b);
            }
            catPill = new SquircleBorder
            {
                CornerRadius = new CornerRadius(100),
                HorizontalAlignment = HorizontalAlignment.Left,
                VerticalAlignment = VerticalAlignment.Center,
                IsHitTestVisible = false       // 装饰层透传点击，避免挡住按钮
            };
            catPillTf = new TranslateTransform(0, 0);
            catPillSc = new ScaleTransform(1, 1);
            // Scaling happens before translation and around the pill's centre (origin 0.5, 0.5),
            // so a velocity stretch stays centred on wherever the pill has moved.
            var catPillTg = new TransformGroup();
            catPillTg.Children.Add(catPillSc);
            catPillTg.Children.Add(catPillTf);
            catPill.RenderTransform = catPillTg;
            catPill.RenderTransformOrigin = new Point(0.5, 0.5);
            catPill.Visibility = Glass.On ? Visibility.Visible : Visibility.Collapsed; // 经典模式胶囊隐藏
            BuildCatPillFace();
            catArena.Children.Add(catRow);
            catArena.Children.Add(catPill);   // 胶囊叠在按钮上，按钮仍可点
            Grid.SetRow(catArena, 1);
            Children.Add(catArena);
            ApplyCatColors();
            // Clearing catPillPlaced here makes the following SlideCatPill call snap to the
            // selected button instead of animating.
            ThemeManager.GlassChanged += delegate
            {
                catPill.Visibility = Glass.On ? Visibility.Visible : Visibility.Collapsed;
                catPillPlaced = false;
                if (Glass.On) BuildCatPillFace();
                ApplyCatColors();
                SlideCatPill(false);
            };

            // 置顶
            pinnedCard = new LobbyServerCard(ServerCatalog.Pinned, true);
            pinnedCard.Margin = new Thickness(0, 10, 0, 25);
            Grid.SetRow(pinnedCard, 2);
            Children.Add(pinnedCard);

            var scroll = new SmoothScrollViewer
            {
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled
            };
            listHost = new StackPanel();
            scroll.Content = listHost;
            Grid.SetRow(scroll, 3);
            Children.Add(scroll);
        }

        // ================================================================ 生命周期

        /// <summary>进入大厅：探测置顶服务器并重建列表。</summary>
        public override void OnEnter()
        {
            pinnedCard.BeginPing();
            RebuildList(false);
            // On first entry catPillPlaced is false, so the pill snaps; later entries animate from
            // the spring's current position.
            SlideCatPill(catPillPlaced);
        }

        // ================================================================ 分类/胶囊

        private void SelectCategory(int idx)
        {
            // Clicking the category that is already selected does nothing, so no list rebuild or
            // new pings happen.
            if (idx == curCat) return;
            curCat = idx;
            ApplyCatColors();
            SlideCatPill(true);          // 胶囊吸附同一帧起飞
            RebuildList(true);
        }

        /// <summary>
        /// 分类按钮着色。开玻璃时按钮底色透明，
        /// 未选分类文字用 Dim 灰；经典模式保持原自画选中底。
        /// </summary>
        private void ApplyCatColors()
        {
            for (int i = 0; i < catButtons.Length; i++)
            {
                if (Glass.On)
                {
                    // Transparent backgrounds let the pill behind the text show through; only text
                    // colour marks the selection, Text for the selected button and Dim for the
                    // rest.
                    catButtons[i].SetColors(Color.FromArgb(0, 0, 0, 0), Color.FromArgb(0, 0, 0, 0),
                        i == curCat ? Palette.Text : Palette.Dim, Palette.Text);
                    catButtons[i].SetBold(false);
                }
                else if (i == curCat)
                {
                    Color c = ThemeManager.CurrentColor;
                    catButtons[i].SetColors(c, Palette.Lighten(c, 0.2), Palette.Dark, Palette.Dark);
                    catButtons[i].SetBold(true);
                }
                else
                {
                    catButtons[i].SetColors(Palette.Btn, Palette.BtnHover, Palette.Text, Palette.Text);
                    catButtons[i].SetBold(false);
                }
            }
        }

        /// <summary>胶囊炫光面（实体+抓拍+描边），视觉上浮在分类按钮之上</summary>
        private void BuildCatPillFace()
        {
            if (!Glass.On || catPill == null || catRow == null) return;
            Grid ring;
            // When LensRings returns no face, a simulated background is used instead, and no sheen
            // ring is added.
            Border face = Glass.LensRings(catRow, 100.0, Glass.RimMax, out ring, true);
            if (face == null)
            {
                catPill.Background = Glass.SimulatedFace(0.08);
                return;
            }
            catPill.Background = null;
            var sheen = new SquircleBorder
            {
                Background = Glass.Sheen(), CornerRadius = new CornerRadius(100),
                IsHitTestVisible = false
            };
            ring.Children.Add(sheen);
            catPill.Child = face;
        }

        /// <summary>布局完成前读不到 ActualWidth：0 宽时稍后再量</summary>
        private void SlideCatPill(bool animate)
        {
            if (!Glass.On || catPill == null) return;
            FlatButton cur = catButtons[curCat];
            // A width under 2 means layout has not run yet, so the call is queued again at
            // Background priority with the same animate flag.
            if (cur.ActualWidth < 2)
            {
                Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background,
                    new Action(delegate { SlideCatPill(animate); }));
                return;
            }
            double x;
            // TransformToAncestor throws when the button is not a descendant of catRow; the pill
            // is then left where it is.
            try { x = cur.TransformToAncestor(catRow).Transform(new Point(0, 0)).X; }
            catch { return; }

            // Size is copied from the selected button on every call, so buttons of different
            // widths each get a pill that fits.
            catPill.Height = cur.ActualHeight;
            catPill.Width = cur.ActualWidth;
            // Snapping detaches any running spring, so an animation still in progress cannot pull
            // the pill away again.
            if (!animate || !catPillPlaced)
            {
                SpringEngine.Detach(catPillX);
                catPillX.SnapTo(x);
                catPillTf.X = x;
                catPillSc.ScaleX = 1;
                catPillSc.ScaleY = 1;
                catPillPlaced = true;
            }
            else
            {
                // The spring moves toward x, and each step calls ApplyCatPillX with the current
                // position and velocity.
                SpringEngine.Go(catPillX, x, ApplyCatPillX);
            }
        }

        /// <summary>速度映射拉伸：吸附滑行横长纵缩，到位回 1x1</summary>
        private void ApplyCatPillX(double v, double vel)
        {
            catPillTf.X = v;
            // Stretch grows with speed and is capped at 0.14. A velocity of 100 gives st = 0.06,
            // so the scale becomes 1.06 by 0.97. From about 233 onward it becomes 1.14 by 0.93,
            // and at rest it returns to 1 by 1.
            double st = Math.Min(0.14, Math.Abs(vel) * 0.0006);
            catPillSc.ScaleX = 1 + st;
            catPillSc.ScaleY = 1 - st * 0.5;
        }

        // ================================================================ 列表

        /// <summary>
        /// 按当前分类+搜索重建列表。animate=true 只在「搜索/分类切换」时淡入。
        /// </summary>
        private void RebuildList(bool animate)
        {
            // An empty or all-space search keeps every server in the category.
            string kw = searchBox.Text.Trim();
            // Clearing the list drops the old cards, so every rebuild creates new cards and pings
            // every shown server again.
            listHost.Children.Clear();

            int shown = 0;
            foreach (ServerEntry e in ServerCatalog.ByCategory(ServerCatalog.Categories[curCat]))
            {
                if (kw.Length > 0 &&
                    IndexOf(e.DisplayName, kw) < 0 &&
                    IndexOf(e.Address, kw) < 0 &&
                    IndexOf(e.Intro, kw) < 0)
                    continue;

                var card = new LobbyServerCard(e, false);
                card.Margin = new Thickness(0, 0, 0, 10);
                listHost.Children.Add(card);   // 先入树，再开始探测
                card.BeginPing();
                shown++;
            }

            // Covers both a category with no servers and a search that filtered every server out.
            if (shown == 0)
            {
                var empty = new TextBlock
                {
                    Text = "没有匹配的服务器",
                    Foreground = Palette.B(Palette.Dim),
                    FontSize = 12,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    Margin = new Thickness(0, 30, 0, 0)
                };
                listHost.Children.Add(empty);
            }

            if (animate)
            {
                // 列表容器轻微抬升 + 淡入
                listHost.Opacity = 0;
                // The list starts fully transparent and offset 10 down, then fades in over 150 and
                // moves by -10 over 300.
                Ani.Ts(listHost).Y = 10;
                Ani.Start("lobbyList",
                    Ani.AaOpacity(listHost, 1, 150),
                    Ani.AaY(listHost, -10, 300, new AniEaseOutFluent(3)));
            }
        }

        /// <summary>忽略大小写的子串查找</summary>
        private static int IndexOf(string hay, string needle)
        {
            // A null or empty field never matches; the needle is never empty here, because
            // RebuildList only searches when kw is non-empty.
            if (string.IsNullOrEmpty(hay)) return -1;
            return hay.IndexOf(needle, StringComparison.OrdinalIgnoreCase);
        }
    }
}
