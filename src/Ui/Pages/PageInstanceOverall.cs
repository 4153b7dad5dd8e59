/*
 * Shows a card with the chosen version's id, base game version and loader, plus three rows whose
 * buttons open the setup, mod and export pages for that version. The constructor builds the fixed
 * layout once. OnEnter resolves the version id and fills the card text. The buttons read versionId
 * when clicked, so they act on the id OnEnter last resolved, and they show a toast instead of
 * navigating when it is empty.
 */
using System.Windows;
using System.Windows.Controls;

namespace HugeLauncher.Ui.Pages
{
    // 版本概览（instance:overall）：版本 id / 游戏版本 / 加载器，以及设置、Mod 管理、导出的入口。NavParam = 版本 id
    internal class PageInstanceOverall : PageBase
    {
        /// <summary>
        /// Set only in OnEnter; null or empty means no version is chosen, and the entry buttons
        /// check for that.
        /// </summary>
        private string versionId;
        private TextBlock idText, infoText;

        public PageInstanceOverall()
        {
            var stack = new StackPanel { Margin = new Thickness(16) };
            Children.Add(stack);

            var card = PageInstanceSetup.Card();
            var info = new StackPanel();
            idText = new TextBlock { FontSize = 16, FontWeight = FontWeights.SemiBold, Foreground = Palette.B(Palette.Text) };
            infoText = new TextBlock { FontSize = 11, Foreground = Palette.B(Palette.Dim), Margin = new Thickness(0, 6, 0, 0) };
            info.Children.Add(idText);
            info.Children.Add(infoText);
            card.Child = info;
            stack.Children.Add(card);

            stack.Children.Add(Entry("版本设置", "游戏内存与进程优先级", "instance:setup"));
            stack.Children.Add(Entry("Mod 管理", "启用、禁用或删除这个版本的 Mod", "instance:mod"));
            stack.Children.Add(Entry("导出整合包", "把这个版本的 Mod 打包成 .mrpack", "instance:export"));
        }

        /// <summary>
        /// Builds one row: the title and hint are stacked in the star column and the open button
        /// sits in the auto column. The click handler captures pageKey but reads the versionId
        /// field at click time, so rows built in the constructor still pass the id that OnEnter
        /// resolved later.
        /// </summary>
        private FrameworkElement Entry(string title, string hint, string pageKey)
        {
            var row = new Grid { Margin = new Thickness(0, 0, 0, 8) };
            row.ColumnDefinitions.Add(UiHelpers.StarCol());
            row.ColumnDefinitions.Add(UiHelpers.AutoCol());
            var text = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            text.Children.Add(new TextBlock { Text = title, FontSize = 13, Foreground = Palette.B(Palette.Text) });
            text.Children.Add(new TextBlock { Text = hint, FontSize = 11, Foreground = Palette.B(Palette.Dim) });
            row.Children.Add(text);
            var btn = new FlatButton("打开");
            btn.Click += delegate
            {
                if (string.IsNullOrEmpty(versionId)) { Toast("未选择版本"); return; }
                Navigator.Go(pageKey, versionId);
            };
            Grid.SetColumn(btn, 1);
            row.Children.Add(btn);
            return row;
        }

        public override void OnEnter()
        {
            versionId = NavParam as string;
            // A NavParam that is not a string becomes null through "as", so the config's current
            // version is used instead; Cfg itself may be null, which leaves the id null.
            if (string.IsNullOrEmpty(versionId)) versionId = Cfg != null ? Cfg.VersionId : null;
            if (string.IsNullOrEmpty(versionId))
            {
                idText.Text = "未选择版本";
                infoText.Text = "";
                return;
            }
            string loader = Modrinth.DetectLoader(versionId);
            idText.Text = versionId;
            // The loader "vanilla" is shown as 原版 and any other loader name is shown as returned;
            // for example, "fabric" shows as "游戏版本 <base> · fabric".
            infoText.Text = "游戏版本 " + GameCore.BaseGameVersion(versionId) + " · " + (loader == "vanilla" ? "原版" : loader);
        }
    }
}
