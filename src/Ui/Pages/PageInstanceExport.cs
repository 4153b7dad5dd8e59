/*
 * Exports a game version's enabled mods as a .mrpack zip. OnEnter takes the version id from
 * NavParam and resets the form. OnExport fills defaults, asks for a save path, disables the button
 * and runs BuildMrpack on the thread pool; it then re-enables the button on the dispatcher and
 * toasts the outcome. BuildMrpack hashes each enabled mod with SHA-1 and asks Modrinth for a
 * download URL. Mods with a URL go into the files array of a hand-written modrinth.index.json, and
 * the rest are copied into overrides/mods.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Security.Cryptography;
using System.Threading;
using System.IO;
using System.IO.Compression;
using System.Windows;
using System.Windows.Controls;

namespace HugeLauncher.Ui.Pages
{
    internal class PageInstanceExport : PageBase
    {
        private string versionId;
        private HintTextBox nameBox;
        private HintTextBox verBox;
        private HintTextBox summaryBox;
        private FlatButton exportBtn;
        /// <summary>
        /// Set and cleared only on the UI thread, so a second click while an export runs is
        /// ignored.
        /// </summary>
        private bool exporting;

        public PageInstanceExport()
        {
            SmoothScrollViewer scroll = new SmoothScrollViewer();
            scroll.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
            scroll.HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled;
            StackPanel page = new StackPanel();
            page.Margin = new Thickness(16);
            scroll.Content = page;
            Children.Add(scroll);

            Border card = Card();
            StackPanel cp = new StackPanel();
            cp.Children.Add(Title("导出整合包"));
            cp.Children.Add(DimText("将当前版本的 Mod 列表导出为 .mrpack（Modrinth 整合包格式），可供他人导入。"));
            card.Child = cp;
            page.Children.Add(card);

            Border infoCard = Card();
            StackPanel ip = new StackPanel();
            ip.Children.Add(Title("整合包信息"));
            ip.Children.Add(FieldLabel("整合包名称"));
            nameBox = new HintTextBox("默认使用版本 id");
            ip.Children.Add(nameBox);
            ip.Children.Add(FieldLabel("版本号"));
            verBox = new HintTextBox("1.0.0");
            ip.Children.Add(verBox);
            ip.Children.Add(FieldLabel("简介"));
            summaryBox = new HintTextBox("一句话简介（可选）");
            ip.Children.Add(summaryBox);
            infoCard.Child = ip;
            page.Children.Add(infoCard);

            exportBtn = new FlatButton("导出");
            exportBtn.SetColors(ThemeManager.CurrentColor, Palette.Lighten(ThemeManager.CurrentColor, 0.2),
                Palette.Dark, Palette.Dark);
            exportBtn.HorizontalAlignment = HorizontalAlignment.Left;
            exportBtn.Click += OnExport;
            page.Children.Add(exportBtn);
        }

        public override void OnEnter()
        {
            // If NavParam is not a string, versionId becomes null and OnExport refuses with
            // "未选择版本".
            versionId = NavParam as string;
            nameBox.Text = versionId ?? "";
            verBox.Text = "1.0.0";
            summaryBox.Text = "";
        }

        private void OnExport(object sender, EventArgs e)
        {
            if (exporting) return;
            if (string.IsNullOrEmpty(versionId)) { Toast("未选择版本"); return; }

            string name = nameBox.Text.Trim();
            // Empty fields fall back to defaults: the name to the version id, the version to
            // "1.0.0". An empty summary is later left out of the JSON.
            if (name.Length == 0) name = versionId;
            string ver = verBox.Text.Trim();
            if (ver.Length == 0) ver = "1.0.0";
            string summary = summaryBox.Text.Trim();

            System.Windows.Forms.SaveFileDialog dlg = new System.Windows.Forms.SaveFileDialog();
            dlg.Title = "导出整合包";
            dlg.Filter = "Modrinth 整合包|*.mrpack";
            // Invalid file-name characters become '_'; on Windows, for example, "my:pack" gives
            // "my_pack.mrpack".
            dlg.FileName = SanitizeFileName(name) + ".mrpack";
            // Cancelling returns before exporting is set, so the button stays usable.
            if (dlg.ShowDialog() != System.Windows.Forms.DialogResult.OK) return;
            string path = dlg.FileName;

            exporting = true;
            exportBtn.SetEnabled(false);
            // The version id and base game version are captured before queuing, so a later OnEnter
            // cannot change an export that is already running.
            string vid = versionId;
            string mc = McVersionOf(vid);
            ThreadPool.QueueUserWorkItem(delegate
            {
                string err = null;
                // Any exception from scanning, hashing, the Modrinth lookup or zip writing is
                // reduced to its message for the toast.
                try { BuildMrpack(path, vid, mc, name, ver, summary); }
                catch (Exception ex) { err = ex.Message; }
                Dispatcher.BeginInvoke(new Action(delegate
                {
                    exporting = false;
                    exportBtn.SetEnabled(true);
                    Toast(err == null ? "已导出到 " + path : "导出失败: " + err);
                }));
            });
        }

        private static void BuildMrpack(string path, string versionId, string mcVersion,
            string name, string ver, string summary)
        {
            List<LocalMod> mods = new List<LocalMod>();
            // Only enabled mods are exported. Disabled ones are neither listed nor bundled.
            foreach (LocalMod m in LocalMods.Scan(versionId))
            { if (m.Enabled) mods.Add(m); }

            // The JSON is assembled by hand with CRLF line ends. User text and file names pass
            // through JsonEscape; the hex SHA-1 and the numeric size are written raw.
            StringBuilder json = new StringBuilder();
            json.Append("{\r\n");
            json.Append("  \"formatVersion\": 1,\r\n");
            json.Append("  \"game\": \"minecraft\",\r\n");
            json.Append("  \"versionId\": \"").Append(JsonEscape(ver)).Append("\",\r\n");
            json.Append("  \"name\": \"").Append(JsonEscape(name)).Append("\",\r\n");
            if (summary.Length > 0)
                json.Append("  \"summary\": \"").Append(JsonEscape(summary)).Append("\",\r\n");
            List<LocalMod> bundled = new List<LocalMod>(); // Modrinth 上查不到的 mod 打进 overrides
            json.Append("  \"files\": [");
            int listed = 0;
            for (int i = 0; i < mods.Count; i++)
            {
                LocalMod m = mods[i];
                string sha1 = Sha1Of(m.FilePath);
                // Each mod file is read in full for hashing and then looked up once. A null URL
                // means the mod is bundled into the zip instead of listed.
                string url = Modrinth.FileUrlBySha1(sha1);
                if (url == null) { bundled.Add(m); continue; }
                long fsize = new FileInfo(m.FilePath).Length;
                // The listed counter places the comma: the first entry is preceded only by a
                // newline, and every later one by ",\r\n".
                json.Append(listed++ == 0 ? "\r\n" : ",\r\n");
                json.Append("    {\r\n");
                json.Append("      \"path\": \"mods/").Append(JsonEscape(m.FileName)).Append("\",\r\n");
                json.Append("      \"hashes\": {\r\n");
                json.Append("        \"sha1\": \"").Append(sha1).Append("\"\r\n");
                json.Append("      },\r\n");
                json.Append("      \"downloads\": [\"").Append(JsonEscape(url)).Append("\"],\r\n");
                json.Append("      \"fileSize\": ").Append(fsize).Append("\r\n");
                json.Append("    }");
            }
            // With entries the array closes on its own line; with none the result is "files": [],.
            json.Append(listed > 0 ? "\r\n  ],\r\n" : "],\r\n");
            json.Append("  \"dependencies\": {\r\n");
            string loader = Modrinth.DetectLoader(versionId), baseId = versionId.TrimEnd('#');
            // Example: "1.20.1-fabric-0.15.0" with loader "fabric" finds "-fabric-" at 6.
            // Substring(6 + 6 + 2 = 14) gives "0.15.0", written under the key "fabric-loader". If
            // at is 0 or -1, only the minecraft entry is written.
            int at = baseId.IndexOf("-" + loader + "-"); // 加载器版本取自版本 ID（如 1.20.1-fabric-0.15.0）
            // The trailing comma is added only when a loader entry follows, which keeps the
            // dependencies object valid JSON.
            json.Append("    \"minecraft\": \"").Append(JsonEscape(mcVersion)).Append(at > 0 ? "\",\r\n" : "\"\r\n");
            if (at > 0)
                json.Append("    \"").Append(loader == "fabric" ? "fabric-loader" : loader).Append("\": \"").Append(JsonEscape(baseId.Substring(at + loader.Length + 2))).Append("\"\r\n");
            json.Append("  }\r\n");
            json.Append("}\r\n");

            // Any existing file at the chosen path is deleted before the zip is written.
            if (File.Exists(path)) File.Delete(path);
            using (FileStream fs = new FileStream(path, FileMode.Create))
            using (ZipArchive zip = new ZipArchive(fs, ZipArchiveMode.Create))
            {
                ZipArchiveEntry entry = zip.CreateEntry("modrinth.index.json");
                // UTF8Encoding(false) writes the index without a byte-order mark.
                using (StreamWriter w = new StreamWriter(entry.Open(), new UTF8Encoding(false)))
                { w.Write(json.ToString()); }
                foreach (LocalMod m in bundled)
                    zip.CreateEntryFromFile(m.FilePath, "overrides/mods/" + m.FileName);
            }
        }

        private static string McVersionOf(string versionId)
        {
            return GameCore.BaseGameVersion(versionId);
        }

        private static string Sha1Of(string path)
        {
            using (SHA1 sha = SHA1.Create())
            using (FileStream fs = File.OpenRead(path))
            {
                byte[] h = sha.ComputeHash(fs);
                // Produces lowercase hex without separators; for example, bytes 0xAB 0x01 give
                // "ab01".
                return BitConverter.ToString(h).Replace("-", "").ToLowerInvariant();
            }
        }

        private static string JsonEscape(string s)
        {
            // Null or empty input yields "".
            if (string.IsNullOrEmpty(s)) return "";
            StringBuilder b = new StringBuilder();
            foreach (char ch in s)
            {
                switch (ch)
                {
                case '"':  b.Append("\\\""); break;
                case '\\': b.Append("\\\\"); break;
                case '\n': b.Append("\\n"); break;
                case '\r': b.Append("\\r"); break;
                case '\t': b.Append("\\t"); break;
                default:
                    if (ch < 32) b.Append("\\u").Append(((int)ch).ToString("x4"));
                    else b.Append(ch);
                    break;
                }
            }
            return b.ToString();
        }

        private static string SanitizeFileName(string s)
        {
            // Each character that Path.GetInvalidFileNameChars reports is replaced with '_', so
            // the length is unchanged.
            foreach (char c in Path.GetInvalidFileNameChars()) s = s.Replace(c, '_');
            return s;
        }

        private static Border Card()
        {
            return new Border
            {
                Background = Palette.B(Palette.Panel), CornerRadius = new CornerRadius(8),
                Padding = new Thickness(14), Margin = new Thickness(0, 0, 0, 10)
            };
        }

        private static TextBlock Title(string s)
        {
            return new TextBlock
            {
                Text = s, FontSize = 13, FontWeight = FontWeights.SemiBold,
                Foreground = Palette.B(Palette.Text), Margin = new Thickness(0, 0, 0, 8)
            };
        }

        private static TextBlock DimText(string s)
        {
            return new TextBlock
            {
                Text = s, FontSize = 11, Foreground = Palette.B(Palette.Dim),
                TextWrapping = TextWrapping.Wrap
            };
        }

        private static TextBlock FieldLabel(string s)
        {
            return new TextBlock
            {
                Text = s, FontSize = 12, Foreground = Palette.B(Palette.Text),
                Margin = new Thickness(0, 8, 0, 4)
            };
        }
    }
}
