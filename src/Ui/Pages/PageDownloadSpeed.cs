/*
 * Builds the download page: a summary panel with overall progress, speed and remaining count,
 * beside a scrollable column of cards, one per task in TaskCenter.Tasks. While the page is shown,
 * a one-second DispatcherTimer and TaskCenter.Changed both lead to Refresh, which discards and
 * rebuilds every card. OnEnter and OnLeave switch this on and off through _active, and bursts of
 * Changed events are merged into a single queued refresh. Task and step fields are copied into
 * locals under locks before any control is built from them. Expand or collapse choices for each
 * task survive rebuilds in a dictionary keyed by task.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;

namespace HugeLauncher.Ui.Pages
{
    internal class PageDownloadSpeed : PageBase
    {
        private TextBlock _tbProgress;
        private TextBlock _tbSpeed;
        private TextBlock _tbRemaining;
        private StackPanel _taskPanel;
        private DispatcherTimer _timer;
        /// <summary>
        /// True only between OnEnter and OnLeave; both OnTasksChanged and its queued callback check
        /// it, so a refresh queued just before leaving does nothing.
        /// </summary>
        private bool _active;
        /// <summary>
        /// Set when a refresh is queued and cleared when it runs, so any number of Changed events
        /// before the dispatcher reaches it yield one Refresh.
        /// </summary>
        private bool _refreshPending;
        /// <summary>
        /// Holds the user's explicit choice for each task; it overrides the default of expanded
        /// while the task is unfinished.
        /// </summary>
        private readonly Dictionary<DownloadTaskItem, bool> _expandOverride = new Dictionary<DownloadTaskItem, bool>();

        public PageDownloadSpeed()
        {
            // Column 0 sizes to the fixed-width summary panel and column 1 takes the remaining
            // width for the task list.
            ColumnDefinitions.Add(UiHelpers.AutoCol());
            ColumnDefinitions.Add(UiHelpers.StarCol());

            var left = new Border
            {
                Width = 220,
                Margin = new Thickness(16, 16, 8, 16),
                Background = Palette.B(Palette.Panel),
                CornerRadius = new CornerRadius(8),
                Padding = new Thickness(14),
                VerticalAlignment = VerticalAlignment.Top
            };

            var stack = new StackPanel();

            stack.Children.Add(MakeLabel("总进度"));
            _tbProgress = MakeValue("100 %", 28);
            stack.Children.Add(_tbProgress);
            stack.Children.Add(MakeSeparator());

            stack.Children.Add(MakeLabel("下载速度"));
            _tbSpeed = MakeValue("0.0 MB/s", 20);
            stack.Children.Add(_tbSpeed);
            stack.Children.Add(MakeSeparator());

            stack.Children.Add(MakeLabel("剩余文件"));
            _tbRemaining = MakeValue("0", 20);
            stack.Children.Add(_tbRemaining);
            stack.Children.Add(MakeSeparator());

            var btnClear = new FlatButton("清空已完成");
            btnClear.SetPadding(new Thickness(10, 7, 10, 7));
            btnClear.Margin = new Thickness(0, 6, 0, 0);
            btnClear.Click += delegate
            {
                // Locks the same list object that Refresh locks while copying, so this removal and
                // that copy cannot interleave; only tasks whose Finished flag is set are removed.
                lock (TaskCenter.Tasks)
                {
                    TaskCenter.Tasks.RemoveAll(t => t.Finished);
                }
                // Redraws at once instead of waiting for the next tick or Changed event.
                Refresh();
            };
            stack.Children.Add(btnClear);

            left.Child = stack;
            Children.Add(left);

            var scroll = new SmoothScrollViewer();
            scroll.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
            scroll.HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled;

            _taskPanel = new StackPanel();
            _taskPanel.Margin = new Thickness(8, 16, 16, 16);
            scroll.Content = _taskPanel;

            Grid.SetColumn(scroll, 1);
            Children.Add(scroll);

            // Created here but started only in OnEnter, so no ticks occur before the page is
            // shown; the ticks keep speed and progress current even without Changed events.
            _timer = new DispatcherTimer();
            _timer.Interval = TimeSpan.FromSeconds(1);
            _timer.Tick += delegate { Refresh(); };
        }

        private static TextBlock MakeLabel(string text)
        {
            return new TextBlock { Text = text, FontSize = 12, Foreground = Palette.B(Palette.Dim), Margin = new Thickness(0, 4, 0, 2) };
        }

        private static TextBlock MakeValue(string text, double size)
        {
            return new TextBlock { Text = text, FontSize = size, FontWeight = FontWeights.SemiBold, Foreground = Palette.B(Palette.Text) };
        }

        private static Border MakeSeparator()
        {
            return new Border { Height = 1, Background = Palette.B(Palette.Line), Margin = new Thickness(0, 12, 0, 8) };
        }

        public override void OnEnter()
        {
            _active = true;
            // Removing first keeps a single subscription if OnEnter runs twice without OnLeave;
            // for a standard event, removing a handler that is not attached has no effect.
            TaskCenter.Changed -= OnTasksChanged;
            TaskCenter.Changed += OnTasksChanged;
            _timer.Start();
            // Fills the page immediately instead of a second later at the first tick.
            Refresh();
        }

        public override void OnLeave()
        {
            _active = false;
            // Stops both refresh sources; setting _active to false above also turns any already
            // queued callback into a no-op.
            TaskCenter.Changed -= OnTasksChanged;
            _timer.Stop();
        }

        /// <summary>合并重复的刷新请求，统一投递到 UI 线程刷新。</summary>
        private void OnTasksChanged()
        {
            // For example, ten Changed events arriving before the dispatcher runs the queued item
            // produce one Refresh, not ten.
            if (!_active || _refreshPending) return;
            _refreshPending = true;
            // BeginInvoke runs the callback on the thread that owns the controls; Background
            // priority lets input and rendering work go first.
            Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() =>
            {
                // Cleared before refreshing, so a Changed event raised during Refresh can queue
                // another pass.
                _refreshPending = false;
                if (_active) Refresh();
            }));
        }

        private void Refresh()
        {
            double progress, speed;
            int remaining;
            TaskCenter.Overall(out progress, out speed, out remaining);

            // Floor keeps 100 % for true completion: a progress of 0.999 gives 99.9, shown as 99
            // %.
            _tbProgress.Text = ((int)Math.Floor(progress * 100)) + " %";
            // F1 keeps one decimal, so a speed of 2.36 is shown as 2.4 MB/s.
            _tbSpeed.Text = speed.ToString("F1") + " MB/s";
            _tbRemaining.Text = remaining.ToString();

            var items = new List<DownloadTaskItem>();
            // The list is copied under the lock and released at once, so the card building below
            // works on a stable copy.
            lock (TaskCenter.Tasks) { items.AddRange(TaskCenter.Tasks); }

            // Every card is thrown away on each refresh, which is why expand state is kept in
            // _expandOverride and not in the controls.
            _taskPanel.Children.Clear();

            if (items.Count == 0)
            {
                var empty = new TextBlock { Text = "暂无下载任务", FontSize = 13, Foreground = Palette.B(Palette.Dim), HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 60, 0, 0) };
                _taskPanel.Children.Add(empty);
                return;
            }

            foreach (var item in items)
                _taskPanel.Children.Add(BuildTaskCard(item));
        }

        /// <summary>
        /// Copy of one step's fields taken under the task lock; BuildStepRow reads State as 0
        /// waiting, 1 in progress, 2 done and any other value as failed.
        /// </summary>
        private class StepSnap
        {
            public string Name; public long Cur; public long Total; public double Mbps; public int State; public string Error;
        }

        private UIElement BuildTaskCard(DownloadTaskItem item)
        {
            string name; bool finished, failed; string failText; double progress;
            var snaps = new List<StepSnap>();
            // All fields and steps are read in one critical section so the name, flags, progress
            // and step list agree with each other.
            lock (item)
            {
                name = item.Name;
                finished = item.Finished; failed = item.Failed; failText = item.FailMessage;
                progress = item.Progress;
                foreach (var s in item.Steps)
                    snaps.Add(new StepSnap { Name = s.Name, Cur = s.Cur, Total = s.Total, Mbps = s.Mbps, State = s.State, Error = s.Error });
            }

            // A click on the header wins over the default: a finished task the user expanded stays
            // expanded across the timer rebuilds.
            var expanded = !finished;
            bool ov;
            if (_expandOverride.TryGetValue(item, out ov)) expanded = ov;

            var card = new Border
            {
                Background = Palette.B(Palette.Panel),
                CornerRadius = new CornerRadius(8),
                Padding = new Thickness(14),
                Margin = new Thickness(0, 0, 0, 10)
            };

            var innerStack = new StackPanel();

            var nameRow = new Grid { Cursor = Cursors.Hand };
            nameRow.ColumnDefinitions.Add(UiHelpers.StarCol());
            nameRow.ColumnDefinitions.Add(UiHelpers.AutoCol());

            var tbName = new TextBlock { Text = name, FontSize = 13, FontWeight = FontWeights.SemiBold, Foreground = Palette.B(Palette.Text), VerticalAlignment = VerticalAlignment.Center };
            nameRow.Children.Add(tbName);

            var tbPct = new TextBlock { FontSize = 12, VerticalAlignment = VerticalAlignment.Center };
            // Failed is tested before Finished, so a task with both flags set shows the failure
            // text.
            if (failed) { tbPct.Text = "失败"; tbPct.Foreground = Palette.B(Palette.Red); }
            else if (finished) { tbPct.Text = "已完成"; tbPct.Foreground = Palette.B(Palette.Green); }
            else { tbPct.Text = ((int)Math.Floor(progress * 100)) + " %"; tbPct.Foreground = ThemeManager.Accent; }
            Grid.SetColumn(tbPct, 1);
            nameRow.Children.Add(tbPct);

            innerStack.Children.Add(nameRow);

            var pb = new ProgressBar
            {
                Minimum = 0,
                Maximum = 100,
                Value = Math.Max(0, Math.Min(100, progress * 100)),
                Height = 6,
                Margin = new Thickness(0, 8, 0, 4),
                Foreground = ThemeManager.Accent,
                Background = Palette.B(Palette.Dark)
            };
            innerStack.Children.Add(pb);

            // The error line appears only for a failed task that has a non-empty message.
            if (failed && !string.IsNullOrEmpty(failText))
            {
                var tbErr = new TextBlock
                {
                    Text = failText,
                    FontSize = 11,
                    Foreground = Palette.B(Palette.Red),
                    TextWrapping = TextWrapping.Wrap,
                    Margin = new Thickness(0, 2, 0, 0)
                };
                innerStack.Children.Add(tbErr);
            }

            var stepsPanel = new StackPanel { Margin = new Thickness(0, 6, 0, 0) };
            foreach (var s in snaps)
                stepsPanel.Children.Add(BuildStepRow(s));
            // Steps are built even when collapsed, so the header click only has to switch
            // visibility.
            stepsPanel.Visibility = expanded ? Visibility.Visible : Visibility.Collapsed;
            innerStack.Children.Add(stepsPanel);

            // Flips the panel in place and records the new state, so the rebuild that follows
            // within a second keeps it.
            nameRow.MouseLeftButtonUp += delegate
            {
                var vis = stepsPanel.Visibility == Visibility.Visible;
                stepsPanel.Visibility = vis ? Visibility.Collapsed : Visibility.Visible;
                _expandOverride[item] = !vis;
            };

            card.Child = innerStack;
            return card;
        }

        private UIElement BuildStepRow(StepSnap s)
        {
            var row = new Grid { Margin = new Thickness(0, 2, 0, 2) };
            row.ColumnDefinitions.Add(UiHelpers.StarCol());
            row.ColumnDefinitions.Add(UiHelpers.AutoCol());

            // An empty or null step name falls back to a generic label.
            var tbName = new TextBlock { Text = string.IsNullOrEmpty(s.Name) ? "下载步骤" : s.Name, FontSize = 12, Foreground = Palette.B(Palette.Text), VerticalAlignment = VerticalAlignment.Center };
            row.Children.Add(tbName);

            var tbStatus = new TextBlock { FontSize = 11, VerticalAlignment = VerticalAlignment.Center };
            switch (s.State)
            {
                case 0:
                    tbStatus.Text = "等待";
                    tbStatus.Foreground = Palette.B(Palette.Dim);
                    break;
                case 1:
                    // An unknown total (zero or less) shows as a question mark, for example Cur
                    // 512 and Total 0 give 512/?; the speed is appended only when positive.
                    var statusTxt = "进行中 " + s.Cur + "/" + (s.Total > 0 ? s.Total.ToString() : "?");
                    if (s.Mbps > 0) statusTxt += " · " + s.Mbps.ToString("F1") + " MB/s";
                    tbStatus.Text = statusTxt;
                    tbStatus.Foreground = ThemeManager.Accent;
                    break;
                case 2:
                    tbStatus.Text = "已完成";
                    tbStatus.Foreground = Palette.B(Palette.Green);
                    break;
                // Every state other than 0, 1 and 2 lands here; an empty error falls back to a
                // generic message.
                default:
                    tbStatus.Text = "失败：" + (string.IsNullOrEmpty(s.Error) ? "未知错误" : s.Error);
                    tbStatus.Foreground = Palette.B(Palette.Red);
                    break;
            }
            Grid.SetColumn(tbStatus, 1);
            row.Children.Add(tbStatus);

            // Only in-progress rows get a thin bar beneath them, wrapped with the row in a
            // StackPanel; other rows are returned bare.
            if (s.State == 1)
            {
                var g = new StackPanel();
                g.Children.Add(row);
                var pb = new ProgressBar
                {
                    Height = 4,
                    Margin = new Thickness(0, 2, 0, 4),
                    Foreground = ThemeManager.Accent,
                    Background = Palette.B(Palette.Dark)
                };
                if (s.Total > 0)
                {
                    pb.Minimum = 0;
                    pb.Maximum = 100;
                    // 100.0 makes the division floating-point: Cur 300 of Total 1200 gives 25, and
                    // a Cur above Total is clamped to 100.
                    pb.Value = Math.Max(0, Math.Min(100, 100.0 * s.Cur / s.Total));
                }
                else
                {
                    // With no known total there is no fraction, so the bar animates instead,
                    // matching the question mark in the status text.
                    pb.IsIndeterminate = true;
                }
                g.Children.Add(pb);
                return g;
            }
            return row;
        }
    }
}
