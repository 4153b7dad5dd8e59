/*
 * Builds settings pages from code-built WPF controls. SettingsBase puts a vertical StackPanel
 * inside a scroll viewer and supplies label helpers, and SettingsGamePanel fills it with a memory
 * slider, a process-priority combo box and a Java status line. Each control writes straight to the
 * shared Config and saves on every change, except while the loading flag is set during
 * construction. Java detection runs on a background thread, and its result is posted back through
 * the Dispatcher.
 */
using System;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using HugeLauncher.Ai;

namespace HugeLauncher.Ui {
    internal abstract class SettingsBase : UserControl {
        protected Config cfg;
        protected StackPanel stack;
        /// <summary>
        /// Stays true during construction so handlers skip saving while initial values are
        /// assigned. A subclass must clear it when setup is done.
        /// </summary>
        protected bool loading = true;

        protected SettingsBase(Config c) {
            cfg = c;
            SmoothScrollViewer sv = new SmoothScrollViewer();
            sv.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
            // With horizontal scrolling disabled, the stack's width follows the viewer's width.
            sv.HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled;
            stack = new StackPanel();
            stack.Margin = new Thickness(16, 6, 16, 14);
            sv.Content = stack;
            Content = sv;
        }

        protected TextBlock MakeLabel(string text) {
            return new TextBlock { Text = text,
                Foreground = Palette.B(Palette.Text), FontSize = 13,
                FontWeight = FontWeights.SemiBold,
                Margin = new Thickness(0, 14, 0, 6) };
        }

        protected TextBlock MakeValueText(string text) {
            return new TextBlock { Text = text,
                Foreground = Palette.B(Palette.Dim), FontSize = 11,
                VerticalAlignment = VerticalAlignment.Center };
        }
    }

    // 游戏设置
    // 内存 / 优先级 / Java 存在性 由此管。
    internal class SettingsGamePanel : SettingsBase {
        private TextBlock memText, javaText;
        private GlassSlider memSlider;

        public SettingsGamePanel(Config c) : base(c) {
            // 分配内存
            stack.Children.Add(MakeLabel("内存分配"));
            Grid memRow = new Grid();
            memRow.ColumnDefinitions.Add(UiHelpers.StarCol());
            // 80 宽可容纳数值文字 + 边距，避免裁切
            memRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(80) });
            memSlider = new GlassSlider();
            // The range is 1024–16384 MB in 512 MB ticks. Assigning Value is clamped to that
            // range, so a stored 512 shows as 1024 on the slider.
            memSlider.Minimum = 1024; memSlider.Maximum = 16384;
            memSlider.TickFrequency = 512; memSlider.IsSnapToTickEnabled = true;
            memSlider.Value = cfg.MemoryMb;
            memSlider.VerticalAlignment = VerticalAlignment.Center;
            memText = MakeValueText(cfg.MemoryMb + " MB");
            memText.HorizontalAlignment = HorizontalAlignment.Right;
            Grid.SetColumn(memText, 1);
            memRow.Children.Add(memSlider);
            memRow.Children.Add(memText);
            // The label is always updated, but config is saved only after loading is cleared. Each
            // snapped step during a drag triggers its own Save.
            memSlider.ValueChanged += (s, e) => {
                int mb = (int)memSlider.Value;
                memText.Text = mb + " MB";
                if (loading) return;
                cfg.MemoryMb = mb;
                cfg.Save();
            };
            stack.Children.Add(memRow);

            // 进程优先级
            stack.Children.Add(MakeLabel("进程优先级"));
            DarkComboBox prioCombo = new DarkComboBox();
            prioCombo.Width = 160; prioCombo.HorizontalAlignment = HorizontalAlignment.Left;
            prioCombo.Items.Add("高"); prioCombo.Items.Add("高于正常");
            prioCombo.Items.Add("正常");
            // Matched by string. If cfg.Priority is not one of the three items, index 2 ("正常") is
            // selected. The handler is attached afterwards, so this does not save.
            prioCombo.SelectedItem = cfg.Priority;
            if (prioCombo.SelectedIndex < 0) prioCombo.SelectedIndex = 2;
            prioCombo.SelectionChanged += (s, e) => {
                if (loading) return;
                cfg.Priority = prioCombo.SelectedItem as string;
                cfg.Save();
            };
            stack.Children.Add(prioCombo);

            // Java 环境
            javaText = new TextBlock();
            javaText.Text = "正在检测系统 Java ...";
            javaText.Foreground = Palette.B(Palette.Dim);
            javaText.FontSize = 10.5;
            javaText.Margin = new Thickness(0, 18, 0, 0);
            stack.Children.Add(javaText);

            // Cleared here, so every later slider or combo change is saved.
            loading = false;
            StartJavaDetect();
            // Registers a lookup under the key "setup:memory" that returns the slider.
            UiMap.Register("setup:memory", () => memSlider);
        }

        // AI 工具：设分配内存。仅接受滑块范围内的值。
        public void AiSetMemory(int mb) {
            // Values outside the range are ignored silently. An in-range value fires ValueChanged,
            // which updates the label and saves the config.
            if (mb < memSlider.Minimum || mb > memSlider.Maximum) return;
            memSlider.Value = mb;
        }

        private void StartJavaDetect() {
            // 把检测放在后台线程做，主线程不能因为这个冻住。
            new Thread(() => {
                // Checked off the UI thread. The result is marshalled back with BeginInvoke
                // because javaText belongs to the UI thread.
                bool ok = Env.SystemJavaPresent();
                Dispatcher.BeginInvoke(new Action(() => {
                    if (ok) {
                        javaText.Text = "系统 Java 已安装";
                        javaText.Foreground = Palette.B(Palette.Green);
                    } else {
                        javaText.Text = "系统未安装 Java（不影响游戏运行）";
                        javaText.Foreground = Palette.B(Palette.Dim);
                    }
                }));
            }) { IsBackground = true }.Start();
        }
    }
}
