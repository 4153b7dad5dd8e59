/*
 * Builds the launcher settings controls in the base class's stack and writes each change straight
 * to the Config, followed by Save. Theme changes apply live through ThemeManager, and the preset
 * combo and the hex box stay in step because a valid hex clears the combo selection. AI settings
 * go through SaveAi, which saves and then notifies AiSteve. The theme handlers check loading,
 * which stays set until the end of the constructor, so filling in the saved values does not
 * re-save them.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using HugeLauncher.Ai;

namespace HugeLauncher.Ui {
    // 启动器设置
    // 主题色 / 液态玻璃 / AI 史蒂夫（开关、DeepSeek API Key、API 端点）。
    internal class SettingsLauncherPanel : SettingsBase {
        /// <summary>
        /// Preset names are passed to ApplyTheme and saved as the theme. A saved theme that is not
        /// one of them, such as a hex value, leaves the combo with no selection.
        /// </summary>
        private static readonly string[] Themes = { "绿", "蓝", "紫", "橙", "红", "白" };

        public SettingsLauncherPanel(Config c) : base(c) {
            // 主题色：预设或 #RRGGBB
            stack.Children.Add(MakeLabel("主题色"));
            DarkComboBox themeCombo = new DarkComboBox();
            themeCombo.Width = 160; themeCombo.HorizontalAlignment = HorizontalAlignment.Left;
            foreach (string t in Themes) themeCombo.Items.Add(t);
            themeCombo.SelectedItem = cfg.Theme;
            HintTextBox hexBox = new HintTextBox("自定义 #RRGGBB");
            hexBox.Width = 160; hexBox.HorizontalAlignment = HorizontalAlignment.Left;
            hexBox.Margin = new Thickness(0, 8, 0, 0);
            // A saved hex theme is shown in the hex box; a preset theme leaves it empty.
            if (ThemeManager.IsValidHex(cfg.Theme)) hexBox.Box.Text = cfg.Theme;
            themeCombo.SelectionChanged += (s, e) => {
                if (loading || themeCombo.SelectedItem == null) return;
                SetTheme(themeCombo.SelectedItem as string);
            };
            hexBox.Box.TextChanged += (s, e) => {
                // The text is trimmed before validation, and partial input while typing is ignored
                // until it forms a valid hex.
                string hex = hexBox.Box.Text.Trim();
                if (loading || !ThemeManager.IsValidHex(hex)) return;
                // Clearing the selection raises SelectionChanged, but that handler returns on a
                // null SelectedItem, so the hex is not overwritten by a preset.
                themeCombo.SelectedIndex = -1;
                SetTheme(hex);
            };
            stack.Children.Add(themeCombo);
            stack.Children.Add(hexBox);
            // Registers a lookup that returns the theme combo under the key "setup:theme".
            UiMap.Register("setup:theme", () => themeCombo);

            // 液态玻璃
            stack.Children.Add(MakeLabel("液态玻璃"));
            MiniCheckBox glassChk = new MiniCheckBox();
            glassChk.HorizontalAlignment = HorizontalAlignment.Left;
            glassChk.SetChecked(cfg.LiquidGlass, false);
            glassChk.Changed += (s, e) => {
                ThemeManager.ApplyGlass(glassChk.IsChecked);
                cfg.LiquidGlass = glassChk.IsChecked;
                cfg.Save();
            };
            stack.Children.Add(glassChk);

            // AI 史蒂夫
            stack.Children.Add(MakeLabel("开启AI史蒂夫"));
            MiniCheckBox aiChk = new MiniCheckBox();
            aiChk.HorizontalAlignment = HorizontalAlignment.Left;
            aiChk.SetChecked(cfg.AiEnabled, false);
            aiChk.Changed += (s, e) => {
                cfg.AiEnabled = aiChk.IsChecked;
                SaveAi();
            };
            stack.Children.Add(aiChk);

            stack.Children.Add(MakeLabel("DeepSeek API Key"));
            PasswordBox keyBox = new PasswordBox();
            keyBox.Password = cfg.AiApiKey ?? "";
            keyBox.Background = Palette.B(Palette.Input); keyBox.Foreground = Palette.B(Palette.Text);
            keyBox.BorderBrush = Palette.B(Palette.Line); keyBox.Padding = new Thickness(6, 4, 6, 4);
            keyBox.LostFocus += (s, e) => {
                // Compares the untrimmed box text with the stored key but saves it trimmed. For
                // example, stored "abc" and typed "abc " count as a change and save "abc".
                if (keyBox.Password == (cfg.AiApiKey ?? "")) return;
                cfg.AiApiKey = keyBox.Password.Trim();
                SaveAi();
            };
            stack.Children.Add(keyBox);

            stack.Children.Add(MakeLabel("API 端点"));
            HintTextBox endpointBox = new HintTextBox("https://api.deepseek.com/v1");
            endpointBox.Box.Text = cfg.AiEndpoint ?? "";
            endpointBox.Box.LostFocus += (s, e) => {
                string ep = endpointBox.Box.Text.Trim();
                // An emptied box saves "" as the endpoint; no URL check is made here.
                if (ep == (cfg.AiEndpoint ?? "")) return;
                cfg.AiEndpoint = ep;
                SaveAi();
            };
            stack.Children.Add(endpointBox);

            loading = false;
        }

        private void SetTheme(string name) {
            ThemeManager.ApplyTheme(name);
            cfg.Theme = name;
            cfg.Save();
        }

        private void SaveAi() {
            cfg.Save();
            AiSteve.NotifyConfigChanged();
        }
    }
}
