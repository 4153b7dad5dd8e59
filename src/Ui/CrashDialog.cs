/*
 * Shows a borderless error window in one of two modes: a game crash, listing analysed reasons and
 * a log excerpt, or a launcher error, showing the error detail and environment text. Each
 * constructor calls Init first, which builds the frame, draggable header, scrolling content area
 * and button row. The Build method then fills contentHost and btnRow, so it must run after Init.
 * Buttons copy text to the clipboard, open the raw log, or export a ZIP report through
 * CrashReport.ExportReport, and failures there are caught so the window stays open.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.Win32;

namespace HugeLauncher.Ui {
    internal class CrashDialog : Window {
        /// <summary>
        /// Game-mode fields; they stay null in launcher mode, and the launcher fields stay null in
        /// game mode.
        /// </summary>
        private readonly string versionId, instanceName;
        private readonly CrashReport.CrashResult gameResult;
        private readonly string launcherDetail, launcherEnv;
        private SmoothScrollViewer contentHost;
        private StackPanel btnRow;

        public CrashDialog(string versionId, string instanceName, CrashReport.CrashResult result) {
            this.versionId = versionId; this.instanceName = instanceName; gameResult = result;
            Init("Minecraft 似乎崩溃了");
            BuildGame();
        }
        public CrashDialog(string detail, string envInfo) {
            launcherDetail = detail; launcherEnv = envInfo;
            Init("HGL 出现错误");
            BuildLauncher();
        }

        private void Init(string title) {
            Width = 640; Height = 540;
            // No system chrome and a transparent window background let the rounded frame, inset by
            // a 10 px margin, define the visible shape.
            WindowStyle = WindowStyle.None;
            AllowsTransparency = true;
            Background = new SolidColorBrush(Colors.Transparent);
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            Border frame = new Border { CornerRadius = new CornerRadius(12), Background = Palette.WindowBg(),
                BorderBrush = ThemeManager.Accent, BorderThickness = new Thickness(1), Margin = new Thickness(10) };
            Grid root = new Grid();
            // Rows: a fixed 40 px header, content taking the remaining height, and a button row
            // sized to its buttons.
            root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(40) });
            root.RowDefinitions.Add(UiHelpers.StarRow());
            root.RowDefinitions.Add(UiHelpers.AutoRow());
            // 顶栏
            Grid header = new Grid();
            // DragMove throws when the left button is no longer pressed, so the exception is
            // ignored.
            header.MouseLeftButtonDown += delegate { try { DragMove(); } catch { } };
            TextBlock t = new TextBlock { Text = title, Foreground = Palette.B(Palette.Text), FontSize = 14,
                FontWeight = FontWeights.SemiBold, Margin = new Thickness(16, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
            header.Children.Add(t);
            FlatButton close = new FlatButton("✕");
            close.SetColors(Color.FromArgb(0, 0, 0, 0), Palette.Red, Palette.Text, Palette.Text);
            // Only the top-right corner is rounded, matching the frame's 12 px radius.
            close.SetCornerRadius(new CornerRadius(0, 12, 0, 0));
            close.SetPadding(new Thickness(0)); close.Width = 40; close.Height = 40;
            close.HorizontalAlignment = HorizontalAlignment.Right;
            close.Click += delegate { Close(); };
            header.Children.Add(close);
            root.Children.Add(header);
            // 内容
            contentHost = new SmoothScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                Margin = new Thickness(14, 0, 14, 0) };
            Grid.SetRow(contentHost, 1);
            root.Children.Add(contentHost);
            // 按钮行
            btnRow = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right,
                Margin = new Thickness(14, 10, 14, 12) };
            Grid.SetRow(btnRow, 2);
            root.Children.Add(btnRow);

            frame.Child = root;
            Content = frame;
        }

        private static TextBlock MakeText(string text, double size, Color color, bool bold) {
            TextBlock t = new TextBlock { Text = text, FontSize = size, Foreground = Palette.B(color) };
            if (bold) t.FontWeight = FontWeights.SemiBold;
            t.TextWrapping = TextWrapping.Wrap;
            return t;
        }
        private FlatButton MakeBtn(string text, bool primary) {
            FlatButton b = new FlatButton(text);
            b.SetFontSize(12); b.SetPadding(new Thickness(14, 7, 14, 7));
            b.SetCornerRadius(new CornerRadius(7));
            b.Margin = new Thickness(8, 0, 0, 0);
            // Primary buttons take the current theme color and a 15% lighter variant; other
            // buttons keep FlatButton's own colors.
            if (primary) b.SetColors(ThemeManager.CurrentColor, Palette.Lighten(ThemeManager.CurrentColor, 0.15), Colors.White, Colors.White);
            return b;
        }
        /// <summary>
        /// Cards stack with 10 px of spacing below each.
        /// </summary>
        private Border MakeCard(UIElement child, Thickness pad) {
            return new Border { Background = Palette.B(Palette.Panel), CornerRadius = new CornerRadius(8),
                Padding = pad, Margin = new Thickness(0, 0, 0, 10), Child = child };
        }

        private void BuildGame() {
            StackPanel sp = new StackPanel();
            contentHost.Content = sp;

            sp.Children.Add(MakeCard(MakeText("游戏进程异常退出。HGL 已分析日志，可能的原因如下（按可能性排序，建议逐条尝试）：",
                12, Palette.Dim, false), new Thickness(12, 10, 12, 10)));
            // Each reason becomes one card; its first line is a bold heading and later lines are
            // dimmed details.
            foreach (string r in gameResult.Reasons) {
                StackPanel card = new StackPanel();
                string[] parts = r.Split('\n');
                for (int i = 0; i < parts.Length; i++) {
                    // TrimEnd removes the carriage return left by splitting on newline, so text
                    // with CRLF endings yields clean lines.
                    TextBlock tb = MakeText(parts[i].TrimEnd('\r'), 12.5,
                        i == 0 ? Palette.Text : Palette.Dim, i == 0);
                    if (i > 0) tb.Margin = new Thickness(0, 4, 0, 0);
                    card.Children.Add(tb);
                }
                sp.Children.Add(MakeCard(card, new Thickness(12, 10, 12, 10)));
            }
            // The excerpt card appears only for non-empty text; a read-only TextBox keeps it
            // selectable and scrolls it within 150 px.
            if (!string.IsNullOrEmpty(gameResult.Excerpt)) {
                StackPanel card = new StackPanel();
                card.Children.Add(MakeText("日志片段", 12, Palette.Text, true));
                TextBox tx = new TextBox { IsReadOnly = true, Text = gameResult.Excerpt,
                    FontFamily = new FontFamily("Consolas"), FontSize = 9,
                    Foreground = Palette.B(Palette.Dim), Background = Palette.B(Palette.Input),
                    BorderThickness = new Thickness(0), TextWrapping = TextWrapping.Wrap,
                    MaxHeight = 150, VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                    Margin = new Thickness(0, 6, 0, 0) };
                card.Children.Add(tx);
                sp.Children.Add(MakeCard(card, new Thickness(12, 10, 12, 10)));
            }
            // Buttons are added left to right in a right-aligned row, so the primary button ends
            // up leftmost.
            FlatButton ok = MakeBtn("知道了", true);
            ok.Click += delegate { Close(); };
            btnRow.Children.Add(ok);
            // The raw-log button exists only when the result names a file; the path is quoted so
            // spaces survive, and launch failures are ignored.
            if (gameResult.DirectFile != null) {
                FlatButton raw = MakeBtn("查看日志", false);
                raw.Click += delegate { try { Process.Start("notepad.exe", "\"" + gameResult.DirectFile + "\""); } catch { } };
                btnRow.Children.Add(raw);
            }
            FlatButton export = MakeBtn("导出错误报告", false);
            export.Click += delegate { DoExport(); };
            btnRow.Children.Add(export);
            FlatButton copy = MakeBtn("复制分析结果", false);
            // Reasons are joined with blank lines and followed by the excerpt, with a null excerpt
            // treated as empty.
            copy.Click += delegate { try { Clipboard.SetText(string.Join("\r\n\r\n", gameResult.Reasons.ToArray()) + "\r\n\r\n" + (gameResult.Excerpt ?? "")); } catch { } };
            btnRow.Children.Add(copy);
        }

        private void DoExport() {
            try {
                SaveFileDialog dlg = new SaveFileDialog();
                dlg.Filter = "ZIP 压缩包|*.zip";
                // The timestamp uses dots because colons are not allowed in Windows file names.
                dlg.FileName = "错误报告-" + DateTime.Now.ToString("yyyy-MM-dd HH.mm") + ".zip";
                // Cancelling the save dialog ends the export quietly.
                if (dlg.ShowDialog() != true) return;
                // The report is built from the instance folder named by instanceName together with
                // versionId.
                string workDir = Path.Combine(Paths.InstancesDir, instanceName);
                CrashReport.ExportReport(workDir, versionId, dlg.FileName);
                // Explorer opens with the new ZIP selected.
                Process.Start("explorer.exe", "/select,\"" + dlg.FileName + "\"");
            } catch (Exception ex) {
                // Any failure from the save dialog, the export or the Explorer launch is shown as
                // a warning owned by this window.
                MessageBox.Show(this, "导出失败：" + ex.Message, "HGL", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        private void BuildLauncher() {
            StackPanel sp = new StackPanel();
            contentHost.Content = sp;
            sp.Children.Add(MakeCard(MakeText("启动器遇到未处理的错误。你可以复制详情或导出日志，反馈给开发方。", 12, Palette.Dim, false), new Thickness(12, 10, 12, 10)));
            // A null detail shows a fallback message instead of an empty card.
            TextBlock detail = MakeText(launcherDetail ?? "未知错误", 11, Palette.Text, false);
            detail.FontFamily = new FontFamily("Consolas");
            sp.Children.Add(MakeCard(detail, new Thickness(12, 10, 12, 10)));
            // The environment card is left out when there is no environment text.
            if (!string.IsNullOrEmpty(launcherEnv)) sp.Children.Add(MakeCard(MakeText(launcherEnv, 11, Palette.Dim, false), new Thickness(12, 10, 12, 10)));
            FlatButton ok = MakeBtn("关闭", true); ok.Click += delegate { Close(); }; btnRow.Children.Add(ok);
            FlatButton copy = MakeBtn("复制详情", false);
            // Concatenation treats null parts as empty strings, so copying works even without
            // environment text.
            copy.Click += delegate { try { Clipboard.SetText(launcherDetail + "\r\n\r\n" + launcherEnv); } catch { } };
            btnRow.Children.Add(copy);
            FlatButton export = MakeBtn("导出启动器日志", false);
            export.Click += delegate {
                try {
                    SaveFileDialog dlg = new SaveFileDialog(); dlg.Filter = "ZIP 压缩包|*.zip";
                    dlg.FileName = "HGL日志-" + DateTime.Now.ToString("yyyy-MM-dd HH.mm") + ".zip";
                    if (dlg.ShowDialog() != true) return;
                    // Passes no instance folder or version, unlike the game-mode export.
                    CrashReport.ExportReport(null, null, dlg.FileName);
                    Process.Start("explorer.exe", "/select,\"" + dlg.FileName + "\"");
                } catch (Exception ex) { MessageBox.Show(this, "导出失败：" + ex.Message, "HGL", MessageBoxButton.OK, MessageBoxImage.Warning); }
            };
            btnRow.Children.Add(export);
        }
    }
}
