/*
 * Builds a per-version settings page where a memory slider is paired with a text box and a
 * process-priority combo box, and the chosen values are saved. OnEnter reads the version id from
 * NavParam and loads that version's stored values. If there are none, it falls back to the global
 * config, or to 2048 MB and "正常" when that config is null. It then pushes the values into the
 * controls through SetMem and SelectPriority. The memSync flag is shared by the slider handler,
 * the text box handlers and SetMem. OnSave writes the slider value and the selected priority to
 * the version settings first, then to the global config.
 */
using System.Windows;
using System.Windows.Controls;

namespace HugeLauncher.Ui.Pages
{
    internal class PageInstanceSetup : PageBase
    {
        /// <summary>
        /// Set on every OnEnter from NavParam and read by the back button and OnSave; null or empty
        /// means no version is chosen, and saving is refused.
        /// </summary>
        private string versionId;

        private Slider memSlider;
        private TextBox memBox;
        private DarkComboBox priCombo;
        private bool memSync;   // 防止滑块 / 输入框互相触发的重入守卫

        public PageInstanceSetup()
        {
            var scroll = new SmoothScrollViewer
            {
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled
            };
            var stack = new StackPanel { Margin = new Thickness(16) };
            scroll.Content = stack;
            Children.Add(scroll);

            var back = new FlatButton("← 返回");
            back.SetPadding(new Thickness(10, 5, 10, 5));
            back.HorizontalAlignment = HorizontalAlignment.Left;
            back.Margin = new Thickness(0, 0, 0, 10);
            // The lambda reads the field when the button is clicked, so it navigates back with the
            // id from the latest OnEnter.
            back.Click += delegate { Navigator.Go("instance:overall", versionId); };
            stack.Children.Add(back);

            // ---------- 内存 ----------
            var memCard = Card();
            var memStack = new StackPanel();
            memStack.Children.Add(Title("游戏内存"));
            var row = new Grid();
            row.ColumnDefinitions.Add(UiHelpers.StarCol());
            row.ColumnDefinitions.Add(UiHelpers.AutoCol());
            // Snapping counts ticks from Minimum, so any value assigned is moved to 512 + 256k;
            // for example 1000 gives (1000-512)/256 ≈ 1.9, which rounds to 2, so the value becomes
            // 1024.
            memSlider = new Slider
            {
                Minimum = 512, Maximum = 16384,
                TickFrequency = 256, IsSnapToTickEnabled = true,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 10, 0)
            };
            Grid.SetColumn(memSlider, 0);
            memBox = new TextBox
            {
                Width = 72, Background = Palette.B(Palette.Input),
                Foreground = Palette.B(Palette.Text), CaretBrush = Palette.B(Palette.Text),
                BorderBrush = Palette.B(Palette.Line), BorderThickness = new Thickness(1),
                Padding = new Thickness(6, 4, 6, 4), FontSize = 12,
                HorizontalContentAlignment = HorizontalAlignment.Center,
                VerticalContentAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(memBox, 1);
            row.Children.Add(memSlider);
            row.Children.Add(memBox);
            memStack.Children.Add(row);
            var memHint = DimText("建议 2048 ~ 4096 MB");
            memHint.Margin = new Thickness(0, 6, 0, 0);
            memStack.Children.Add(memHint);
            memCard.Child = memStack;
            stack.Children.Add(memCard);

            // ---------- 优先级 ----------
            var priCard = Card();
            var priStack = new StackPanel();
            priStack.Children.Add(Title("进程优先级"));
            priCombo = new DarkComboBox();
            priCombo.Items.Add("高");
            priCombo.Items.Add("高于正常");
            priCombo.Items.Add("正常");
            // Index 2 is "正常"; this is only the value shown until OnEnter calls SelectPriority.
            priCombo.SelectedIndex = 2;
            priCombo.Width = 200;
            priCombo.HorizontalAlignment = HorizontalAlignment.Left;
            priStack.Children.Add(priCombo);
            var priHint = DimText("游戏进程的系统优先级，不确定请保持「正常」。");
            priHint.Margin = new Thickness(0, 6, 0, 0);
            priStack.Children.Add(priHint);
            priCard.Child = priStack;
            stack.Children.Add(priCard);

            var save = new FlatButton("保存");
            // The theme colour is read once, when the page is built.
            save.SetColors(ThemeManager.CurrentColor, Palette.Lighten(ThemeManager.CurrentColor, 0.2), Palette.Dark, Palette.Dark);
            save.HorizontalAlignment = HorizontalAlignment.Left;
            save.Click += OnSave;
            stack.Children.Add(save);

            // 滑块 ↔ 输入框双向同步
            memSlider.ValueChanged += delegate
            {
                if (memSync) return;
                memSync = true;
                // Snapped values are whole numbers, so the int cast loses nothing here.
                memBox.Text = ((int)memSlider.Value).ToString();
                memSync = false;
            };
            memBox.TextChanged += delegate
            {
                if (memSync) return;
                int v;
                // Only integers from 512 to 16384 reach the slider, so partial input such as "40"
                // leaves the slider unchanged. A valid entry is still snapped: typing 1000 moves
                // the slider to 1024 while the box keeps showing 1000, until LostFocus rewrites
                // it.
                if (int.TryParse(memBox.Text, out v) && v >= 512 && v <= 16384)
                {
                    memSync = true;
                    memSlider.Value = v;
                    memSync = false;
                }
            };
            // 失焦时自动修正为滑块读数（清理非法输入留下的脏值）
            memBox.LostFocus += delegate
            {
                // The guard stops the rewritten text from passing back through the TextChanged
                // handler into the slider.
                memSync = true;
                memBox.Text = ((int)memSlider.Value).ToString();
                memSync = false;
            };
        }

        public override void OnEnter()
        {
            // A NavParam that is not a string becomes null and takes the fallback branch below.
            versionId = NavParam as string;
            int mem;
            string pri;
            // Short-circuiting means TryLoad is never called with an empty id; its out values are
            // replaced whenever it fails.
            if (string.IsNullOrEmpty(versionId) ||
                !VersionSettings.TryLoad(versionId, out mem, out pri))
            {
                mem = Cfg != null ? Cfg.MemoryMb : 2048;
                pri = Cfg != null ? Cfg.Priority : "正常";
            }
            SetMem(mem);
            SelectPriority(pri);
        }

        private void SetMem(int mb)
        {
            // Clamps to the slider's range before assigning, so 20000 becomes 16384 and 100
            // becomes 512.
            if (mb < 512) mb = 512;
            if (mb > 16384) mb = 16384;
            memSync = true;
            memSlider.Value = mb;
            memBox.Text = ((int)memSlider.Value).ToString();  // 用滑块钳制后的准确值
            memSync = false;
        }

        private void SelectPriority(string pri)
        {
            // Any string that is neither "高" nor "高于正常", including null, selects "正常".
            priCombo.SelectedIndex = pri == "高" ? 0 : (pri == "高于正常" ? 1 : 2);
        }

        private void OnSave(object sender, System.EventArgs e)
        {
            if (string.IsNullOrEmpty(versionId)) { Toast("未选择版本"); return; }
            // The slider value is saved, not the text box, so text that was never accepted is
            // ignored.
            int mem = (int)memSlider.Value;
            // Falls back to "正常" when nothing is selected.
            string pri = priCombo.SelectedItem as string ?? "正常";
            try
            {
                // If this throws, the global config is left untouched and the toast shows the
                // exception message. If only Cfg.Save throws, the version settings are already
                // written, but the toast still reports a failure.
                VersionSettings.Save(versionId, mem, pri);

                // 同步写回全局配置
                if (Cfg != null)
                {
                    Cfg.MemoryMb = mem;
                    Cfg.Priority = pri;
                    Cfg.Save();
                }
                Toast("已保存");
            }
            catch (System.Exception ex) { Toast("保存失败: " + ex.Message); }
        }

        /// <summary>
        /// Shared internal helpers; each card's bottom margin of 10 spaces stacked cards apart.
        /// </summary>
        internal static Border Card()
        {
            return new Border
            {
                Background = Palette.B(Palette.Panel), CornerRadius = new CornerRadius(8),
                Padding = new Thickness(14), Margin = new Thickness(0, 0, 0, 10)
            };
        }

        internal static TextBlock Title(string s)
        {
            return new TextBlock
            {
                Text = s, FontSize = 13, FontWeight = FontWeights.SemiBold,
                Foreground = Palette.B(Palette.Text), Margin = new Thickness(0, 0, 0, 8)
            };
        }

        internal static TextBlock DimText(string s)
        {
            return new TextBlock
            {
                Text = s, FontSize = 11,
                Foreground = Palette.B(Palette.Dim), TextWrapping = TextWrapping.Wrap
            };
        }
    }
}
