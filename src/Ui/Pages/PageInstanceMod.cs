using System;
using System.Windows;
using System.Windows.Controls;

namespace HugeLauncher.Ui.Pages
{
    // Mod 管理（instance:mod）：版本游戏目录 mods/ 下的 Mod，可启用 / 禁用 / 删除。NavParam = 版本 id
    internal class PageInstanceMod : PageBase
    {
        private string versionId;
        private StackPanel list;
        private TextBlock title;

        public PageInstanceMod()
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
            // The version id is passed back so the overview page reopens the same version.
            back.Click += delegate { Navigator.Go("instance:overall", versionId); };
            stack.Children.Add(back);

            title = new TextBlock { FontSize = 13, FontWeight = FontWeights.SemiBold, Foreground = Palette.B(Palette.Text), Margin = new Thickness(0, 0, 0, 8) };
            stack.Children.Add(title);
            list = new StackPanel();
            stack.Children.Add(list);
        }

        public override void OnEnter()
        {
            versionId = NavParam as string;
            Refresh();
        }

        private void Refresh()
        {
            // The old rows are cleared first so a refresh never duplicates them.
            list.Children.Clear();
            title.Text = "Mod 管理 · " + (versionId ?? "");
            // A missing version id shows the empty message without scanning.
            var mods = string.IsNullOrEmpty(versionId) ? new System.Collections.Generic.List<LocalMod>() : LocalMods.Scan(versionId);
            if (mods.Count == 0)
            {
                list.Children.Add(new TextBlock { Text = "这个版本还没有 Mod", FontSize = 12, Foreground = Palette.B(Palette.Dim), Margin = new Thickness(0, 20, 0, 0) });
                return;
            }
            foreach (LocalMod m in mods) list.Children.Add(Row(m));
        }

        private FrameworkElement Row(LocalMod m)
        {
            var row = new Grid { Margin = new Thickness(0, 0, 0, 6) };
            row.ColumnDefinitions.Add(UiHelpers.StarCol());
            row.ColumnDefinitions.Add(UiHelpers.AutoCol());
            row.ColumnDefinitions.Add(UiHelpers.AutoCol());
            row.Children.Add(new TextBlock
            {
                Text = m.FileName, FontSize = 12, VerticalAlignment = VerticalAlignment.Center,
                Foreground = Palette.B(m.Enabled ? Palette.Text : Palette.Dim), TextTrimming = TextTrimming.CharacterEllipsis
            });
            var toggle = new FlatButton(m.Enabled ? "禁用" : "启用");
            toggle.Margin = new Thickness(8, 0, 0, 0);
            // m.Enabled is read at click time. The list is rebuilt after every action, so each
            // row's label matches the new state.
            toggle.Click += delegate { Act(delegate { LocalMods.SetEnabled(m, !m.Enabled); }); };
            Grid.SetColumn(toggle, 1);
            row.Children.Add(toggle);
            var del = new FlatButton("删除");
            del.SetColors(Palette.Btn, Palette.Red, Palette.Text, Palette.Text);
            del.Margin = new Thickness(8, 0, 0, 0);
            del.Click += delegate
            {
                // Only Yes deletes, and closing the box cancels.
                if (MessageBox.Show("删除 " + m.FileName + "？", "HGL", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
                Act(delegate { LocalMods.Delete(m); });
            };
            Grid.SetColumn(del, 2);
            row.Children.Add(del);
            return row;
        }

        /// <summary>
        /// This runs a mod action and shows any failure as a toast. It then always refreshes, so
        /// after a failed or partial action the list shows what Scan returns now.
        /// </summary>
        private void Act(Action a)
        {
            try { a(); }
            catch (Exception ex) { Toast("操作失败: " + ex.Message); }
            Refresh();
        }
    }
}
