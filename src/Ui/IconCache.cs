/*
 * Resolves an image URL to a local file path, downloading it in the background the first time it
 * is asked for. A URL already resolved in memory, or whose cache file exists and is not empty, is
 * returned at once; otherwise null is returned and the file is fetched on a thread-pool thread.
 * When the download completes, onReady is called on that pool thread with the URL and path, so UI
 * callers must marshal back themselves. The in-progress set stops concurrent duplicate downloads
 * of one URL.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Threading;

namespace HugeLauncher.Ui
{
    static class IconCache
    {
        /// <summary>
        /// Names the file by the URL's hash in hex plus its last path segment, adding .png unless
        /// it already ends in a known image extension: "x.svg" becomes "x.svg.png", and an
        /// unparsable URL yields "icon.png".
        /// </summary>
        static string CachePath(string url)
        {
            string file;
            try { file = Path.GetFileName(new Uri(url).LocalPath); }
            catch { file = "icon"; }
            if (!file.EndsWith(".png", StringComparison.OrdinalIgnoreCase) &&
                !file.EndsWith(".jpg", StringComparison.OrdinalIgnoreCase) &&
                !file.EndsWith(".jpeg", StringComparison.OrdinalIgnoreCase) &&
                !file.EndsWith(".gif", StringComparison.OrdinalIgnoreCase) &&
                !file.EndsWith(".webp", StringComparison.OrdinalIgnoreCase))
                file += ".png";
            return Path.Combine(Paths.LauncherDir, "cache", "icons", Math.Abs(url.GetHashCode()).ToString("x") + "_" + file);
        }

        static HashSet<string> downloading = new HashSet<string>();
        static Dictionary<string, string> ready = new Dictionary<string, string>();

        public static string Get(string url, Action<string, string> onReady)
        {
            if (string.IsNullOrEmpty(url)) return null;
            lock (ready) { string p; if (ready.TryGetValue(url, out p)) return p; }
            string dest = CachePath(url);
            if (File.Exists(dest) && new FileInfo(dest).Length > 0)
            {
                lock (ready) ready[url] = dest;
                return dest;
            }
            // A URL already being fetched returns null without a second download or callback.
            lock (downloading) { if (downloading.Contains(url)) return null; downloading.Add(url); }
            ThreadPool.QueueUserWorkItem(delegate
            {
                try
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(dest));
                    var req = (HttpWebRequest)WebRequest.Create(url);
                    req.Timeout = 30000;
                    req.UserAgent = "AlroRex/3.0";
                    string part = dest + ".part";   // 下完再改名，断在半路的不会被当成图标
                    using (var resp = req.GetResponse()) using (var s = resp.GetResponseStream())
                    using (var fs = new FileStream(part, FileMode.Create)) s.CopyTo(fs);
                    // Any existing destination file is removed first because File.Move will not
                    // overwrite.
                    if (File.Exists(dest)) File.Delete(dest);
                    File.Move(part, dest);
                    lock (ready) ready[url] = dest;
                    if (onReady != null) onReady(url, dest);
                }
                catch { }
                finally { lock (downloading) downloading.Remove(url); }
            });
            return null;
        }
    }
}
