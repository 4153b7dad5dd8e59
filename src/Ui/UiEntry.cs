/*
 * Starts the WPF application and defines the version picker dialog. Run sets up logging, a global
 * handler for exceptions on the UI thread, the scroll bar styling and the main window.
 * VersionDialog builds its frameless window in code and scans installed versions on a worker
 * thread once loaded. It reports the outcome through SelectedId, GoDownload and DialogResult,
 * which the caller reads after ShowDialog returns.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;

namespace HugeLauncher.Ui
{
    internal static class UiEntry
    {
        /// <summary>
        /// Blocks inside app.Run until the application shuts down; like any WPF Application it has
        /// to run on an STA thread.
        /// </summary>
        public static void Run()
        {
            HglLog.Init();
            HglLog.WriteEnvironment();
            var app = new Application();
            app.DispatcherUnhandledException += delegate(object s, DispatcherUnhandledExceptionEventArgs e)
            {
                string report = CrashReport.FormatException(e.Exception);
                HglLog.Write("未处理异常(UI): " + report);
                // Marking the exception handled keeps the application running after the report
                // instead of letting the dispatcher end it. Any failure while showing the crash
                // dialog is swallowed, so the handler itself does not throw.
                e.Handled = true;
                try
                {
                    new CrashDialog(report, CrashReport.EnvironmentInfo()).ShowDialog();
                }
                catch { }
            };
            // Registered before the main window is created, with the glass setting read from the
            // saved config.
            DarkScrollBar.Register(app, Config.Load().LiquidGlass);
            app.Run(new MainWindow());
        }
    }

    /// <summary>
    /// Clicking an installed row sets SelectedId and DialogResult true. The download button sets
    /// GoDownload and DialogResult false, and the close button only sets DialogResult false. The
    /// dialog has to be shown with ShowDialog, since assigning DialogResult throws for a window
    /// opened any other way.
    /// </summary>
    internal class VersionDialog : Window
    {
        public string SelectedId;
        public bool   GoDownload;
        private Config cfg;
        private System.Collections.Generic.HashSet<string> installed;
        private DarkListBox list;
        private UIElement listPage;
        private StackPanel loadingPanel;
        private TextBlock loadingText;
        private RotateTransform loadingSpinTf;

        public VersionDialog(Config c)
        {
            cfg = c;
            Width = 560;
            Height = 480;
            // A transparent window needs WindowStyle.None. The 10-unit outer margin in BuildUi
            // leaves a transparent band around the rounded border.
            WindowStyle = WindowStyle.None;
            AllowsTransparency = true;
            Background = new SolidColorBrush(Colors.Transparent);
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            BuildUi();
            Loaded += delegate(object sender, RoutedEventArgs e)
            {
                // The content is hidden and offset only when animation is on, so with animations
                // off nothing is left at zero opacity.
                if (ThemeManager.AnimOn && Content is UIElement)
                {
                    var root = Content as UIElement;
                    root.Opacity = 0;
                    Ani.Ts(root).Y = 12;
                    Ani.Start("dlgEnter",
                        Ani.AaOpacity(root, 1, 120, null, 60, false),
                        Ani.AaY(root, -12, 300, new AniEaseOutBack(2), 60, false));
                }
                // The scan starts on Loaded, so the dialog is already visible with its spinner
                // while versions are read.
                StartLoad();
            };
        }

        private void BuildUi()
        {
            var outer = new Border();
            outer.CornerRadius = new CornerRadius(12);
            outer.Background = Palette.WindowBg();
            outer.BorderBrush = ThemeManager.Accent;
            outer.BorderThickness = new Thickness(1);
            outer.Margin = new Thickness(10);

            var g = new Grid();
            // Row 0 is the 40-unit title bar, row 1 the download button bar, and row 2 the list
            // area, which takes the remaining height.
            g.RowDefinitions.Add(new RowDefinition { Height = new GridLength(40) });
            g.RowDefinitions.Add(UiHelpers.AutoRow());
            g.RowDefinitions.Add(UiHelpers.StarRow());

            var topBar = new Grid();
            topBar.MouseLeftButtonDown += delegate
            {
                // DragMove throws when the left button is no longer pressed, so errors here are
                // ignored.
                try { DragMove(); } catch { }
            };
            var hint = new TextBlock();
            hint.Text = "选择版本";
            hint.Foreground = Palette.B(Palette.Text);
            hint.FontSize = 14;
            hint.FontWeight = FontWeights.SemiBold;
            hint.Margin = new Thickness(16, 0, 0, 0);
            hint.VerticalAlignment = VerticalAlignment.Center;
            topBar.Children.Add(hint);

            var closeBtn = new FlatButton("✕");
            closeBtn.SetColors(Color.FromArgb(0, 0, 0, 0), Palette.Red, Palette.Text, Palette.Text);
            closeBtn.SetCornerRadius(new CornerRadius(0, 12, 0, 0));
            closeBtn.SetPadding(new Thickness(0));
            closeBtn.Width = 40; closeBtn.Height = 40;
            closeBtn.HorizontalAlignment = HorizontalAlignment.Right;
            closeBtn.Click += delegate
            {
                DialogResult = false;
                Close();
            };
            topBar.Children.Add(closeBtn);
            g.Children.Add(topBar);

            var addBar = new Grid();
            addBar.Margin = new Thickness(14, 2, 14, 8);
            var dlBtn = new FlatButton("下载新版本…");
            dlBtn.SetFontSize(11);
            dlBtn.SetPadding(new Thickness(12, 5, 12, 5));
            // The colour is read once here, so this button keeps the accent that was current when
            // the dialog was built.
            var c = ThemeManager.CurrentColor;
            dlBtn.SetColors(Color.FromArgb(0,0,0,0), c, c, Palette.Dark);
            dlBtn.SetBorder(c);
            dlBtn.HorizontalAlignment = HorizontalAlignment.Right;
            dlBtn.Click += delegate
            {
                GoDownload = true;
                DialogResult = false;
                Close();
            };
            addBar.Children.Add(dlBtn);
            Grid.SetRow(addBar, 1);
            g.Children.Add(addBar);

            // 主区
            var mainArea = new Grid();
            mainArea.Margin = new Thickness(14, 0, 14, 12);
            Grid.SetRow(mainArea, 2);

            // listPage and loadingPanel share one grid cell; StartLoad and the scan callbacks
            // switch between them by toggling Visibility.
            list = new DarkListBox();
            listPage = list;

            loadingPanel = new StackPanel();
            loadingPanel.VerticalAlignment = VerticalAlignment.Center;
            var spin = new TextBlock();
            spin.Text = "◌";
            spin.Foreground = ThemeManager.Accent;
            spin.FontSize = 28;
            spin.HorizontalAlignment = HorizontalAlignment.Center;
            spin.RenderTransformOrigin = new Point(0.5, 0.5);
            loadingSpinTf = new RotateTransform();
            spin.RenderTransform = loadingSpinTf;
            // The spinner rotates only with animation on; its one-second turn is scaled by Speed
            // through Dur.
            if (ThemeManager.AnimOn)
            {
                var rot = new System.Windows.Media.Animation.DoubleAnimation(0, 360, ThemeManager.Dur(1000));
                rot.RepeatBehavior = System.Windows.Media.Animation.RepeatBehavior.Forever;
                loadingSpinTf.BeginAnimation(RotateTransform.AngleProperty, rot);
            }
            loadingText = new TextBlock();
            loadingText.Text = "正在扫描已安装版本...";
            loadingText.Foreground = Palette.B(Palette.Dim);
            loadingText.FontSize = 11;
            loadingText.HorizontalAlignment = HorizontalAlignment.Center;
            loadingText.Margin = new Thickness(0, 8, 0, 0);
            loadingPanel.Children.Add(spin);
            loadingPanel.Children.Add(loadingText);

            mainArea.Children.Add(listPage);
            mainArea.Children.Add(loadingPanel);
            g.Children.Add(mainArea);

            outer.Child = g;
            Content = outer;
        }

        private void StartLoad()
        {
            loadingPanel.Visibility = Visibility.Visible;
            listPage.Visibility = Visibility.Collapsed;

            // The version scan runs on a worker thread so the window stays responsive. Results
            // come back through Dispatcher.BeginInvoke because the list and panels may only be
            // touched on the UI thread.
            var thr = new System.Threading.Thread(delegate()
            {
                try
                {
                    var inst = GameCore.GetInstalledVersions();

                    Dispatcher.BeginInvoke(DispatcherPriority.Background, (Action)delegate()
                    {
                        installed = new System.Collections.Generic.HashSet<string>();
                        foreach (string v in inst) installed.Add(v);

                        loadingPanel.Visibility = Visibility.Collapsed;
                        listPage.Visibility = Visibility.Visible;
                        RefillList();
                    });
                }
                catch (Exception ex)
                {
                    // The message is copied before switching threads. On failure the list stays
                    // hidden, the text shows the error and the spinner stops.
                    string msg = ex.Message;
                    Dispatcher.BeginInvoke(DispatcherPriority.Background, (Action)delegate()
                    {
                        loadingText.Text = "扫描已安装版本失败: " + msg;
                        if (loadingSpinTf != null)
                            loadingSpinTf.BeginAnimation(RotateTransform.AngleProperty, null);
                    });
                }
            });
            // A background thread does not keep the process alive if the application exits
            // mid-scan.
            thr.IsBackground = true;
            thr.Start();
        }

        private void RefillList()
        {
            if (installed == null) return;
            list.Items.Clear();

            var items = new System.Collections.Generic.List<string>(installed);
            // Sorts in descending ordinal order, ignoring case, so "1.9" comes before "1.20"
            // because '9' sorts after '2'.
            items.Sort(delegate(string a, string b)
            {
                return string.Compare(b, a, StringComparison.OrdinalIgnoreCase);
            });

            if (items.Count == 0)
            {
                var empty = new TextBlock();
                empty.Text = "还没有已安装的版本，点右上角「下载新版本…」";
                empty.Foreground = Palette.B(Palette.Dim);
                empty.FontSize = 12;
                empty.Margin = new Thickness(4, 12, 0, 0);
                // The hint takes no mouse input, so it cannot be clicked like a version row.
                empty.IsHitTestVisible = false;
                list.Items.Add(empty);
                return;
            }
            foreach (string id in items)
                list.Items.Add(MakeInstalledRow(id));
        }

        private UIElement MakeInstalledRow(string id)
        {
            var row = new Grid();
            row.Height = 34;
            row.ColumnDefinitions.Add(UiHelpers.StarCol());
            row.ColumnDefinitions.Add(UiHelpers.AutoCol());

            var tb = new TextBlock();
            tb.Text = id;
            tb.Foreground = Palette.B(Palette.Text);
            tb.FontSize = 12.5;
            tb.VerticalAlignment = VerticalAlignment.Center;
            row.Children.Add(tb);

            var t = new TextBlock();
            t.Text = "已安装";
            t.Foreground = Palette.B(Palette.Dim);
            t.FontSize = 11;
            t.VerticalAlignment = VerticalAlignment.Center;
            Grid.SetColumn(t, 1);
            row.Children.Add(t);

            row.Cursor = System.Windows.Input.Cursors.Hand;
            // Selection happens when the left button is released over the row, which closes the
            // dialog at once with that id.
            row.MouseLeftButtonUp += delegate
            {
                SelectedId = id;
                DialogResult = true;
                Close();
            };
            return row;
        }
    }
}
