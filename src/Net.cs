/*
 * Downloads files over HTTP for the launcher. DownloadTask describes one file with an optional
 * SHA-1 and size. Net.DownloadFile tries its Url and then its Mirror, writing through a temp file
 * for each thread that is verified before it replaces the destination. DownloadPool spreads a task
 * list over worker threads that share a queue, a byte counter and a done counter. Every request
 * URL passes through Map, which can redirect https traffic to a base URL given in the HGL_NET_BASE
 * environment variable.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace HugeLauncher
{
    // 一个待下载文件：Url 失败时退到 Mirror
    internal class DownloadTask
    {
        public string Url { get; set; }
        public string Mirror { get; set; }
        public string Dest { get; private set; }
        public string Sha1 { get; private set; }
        public long Size { get; private set; }

        public DownloadTask(string url, string dest, string sha1, long size)
        {
            Url = url; Dest = dest; Sha1 = sha1; Size = size;
        }

        // 已存在且校验通过（有 sha1 比 sha1，否则比大小）
        public bool AlreadyValid()
        {
            if (!File.Exists(Dest)) return false;
            if (!string.IsNullOrEmpty(Sha1)) return Net.Sha1Of(Dest) == Sha1.ToLowerInvariant();
            // Without a SHA-1, the size must be known and must match; with neither, the file
            // always counts as invalid and is downloaded again.
            return Size > 0 && new FileInfo(Dest).Length == Size;
        }
    }

    internal static class Net
    {
        static Net()
        {
            ServicePointManager.DefaultConnectionLimit = 64; // 默认每主机 2 个连接，并行下载会被卡住
            // Adding Tls12 can fail on runtimes that lack the value; the error is ignored, and the
            // protocols already set remain.
            try { ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12; } catch { }
        }

        // 环境变量 HGL_NET_BASE 设置时，https://HOST/PATH 改发到 HGL_NET_BASE/HOST/PATH（本机替身服务）
        public static string Map(string url)
        {
            string b = Environment.GetEnvironmentVariable("HGL_NET_BASE");
            if (string.IsNullOrEmpty(b) || url == null || !url.StartsWith("https://")) return url;
            return b.TrimEnd('/') + "/" + url.Substring("https://".Length);
        }

        static HttpWebRequest Request(string url)
        {
            var req = (HttpWebRequest)WebRequest.Create(Map(url));
            req.UserAgent = "HugeGoingLauncher/3.0";
            // Timeout covers getting the response (15 s); ReadWriteTimeout covers each stream read
            // (30 s).
            req.Timeout = 15000;
            req.ReadWriteTimeout = 30000;
            req.AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate;
            return req;
        }

        public static string GetString(string url)
        {
            using (var resp = Request(url).GetResponse())
            using (var r = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
                return r.ReadToEnd();
        }

        public static string Sha1Of(string file)
        {
            using (var s = File.OpenRead(file))
            using (var sha = SHA1.Create())
                return BitConverter.ToString(sha.ComputeHash(s)).Replace("-", "").ToLowerInvariant();
        }

        // 下载单个文件：先 Url 后 Mirror；写临时文件再移动；返回写入字节数，失败返回 -1
        public static long DownloadFile(DownloadTask task, Action<long, long> progress)
        {
            string err;
            return DownloadFile(task, progress, out err);
        }

        public static long DownloadFile(DownloadTask task, Action<long, long> progress, out string error)
        {
            error = null;
            // The mirror is tried only after the primary URL throws; empty entries are skipped,
            // and error keeps the last failure.
            foreach (var url in new[] { task.Url, task.Mirror })
            {
                if (string.IsNullOrEmpty(url)) continue;
                try { return Fetch(url, task, progress); }
                catch (Exception ex) { error = url + ": " + ex.Message; }
            }
            // error is still null here only when both Url and Mirror are empty.
            if (error == null) error = "没有下载地址: " + task.Dest;
            return -1;
        }

        static long Fetch(string url, DownloadTask task, Action<long, long> progress)
        {
            string dir = Path.GetDirectoryName(task.Dest);
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            // The temp name carries the thread id, so two threads fetching the same destination
            // write separate files.
            string tmp = task.Dest + ".part" + Thread.CurrentThread.ManagedThreadId;
            long written = 0;
            try
            {
                using (var resp = Request(url).GetResponse())
                using (var src = resp.GetResponseStream())
                using (var dst = File.Create(tmp))
                {
                    // Falls back to the expected size when the server sends no length, so total is
                    // 0 if neither is known.
                    long total = resp.ContentLength > 0 ? resp.ContentLength : task.Size;
                    var buf = new byte[65536];
                    int n;
                    while ((n = src.Read(buf, 0, buf.Length)) > 0)
                    {
                        dst.Write(buf, 0, n);
                        written += n;
                        if (progress != null) progress(written, total);
                    }
                }
                // Both checks run on the temp file, so a failed check leaves any existing
                // destination untouched.
                if (task.Size > 0 && written != task.Size)
                    throw new Exception("大小不符（" + written + " / " + task.Size + "）");
                if (!string.IsNullOrEmpty(task.Sha1) && Sha1Of(tmp) != task.Sha1.ToLowerInvariant())
                    throw new Exception("SHA1 校验失败");
                // File.Move does not overwrite, so an existing destination is removed first.
                if (File.Exists(task.Dest)) File.Delete(task.Dest);
                File.Move(tmp, task.Dest);
                return written;
            }
            finally
            {
                // Removes the temp file after a failure; after a successful Move it no longer
                // exists.
                try { if (File.Exists(tmp)) File.Delete(tmp); } catch { }
            }
        }
    }

    // 多线程下载池；进度回调 (已完成文件数, 总文件数, MB/s)
    internal class DownloadPool
    {
        readonly List<DownloadTask> tasks;
        readonly Action<long, long, double> progress;
        /// <summary>
        /// Shared by all workers and updated only through Interlocked: bytes counts downloaded
        /// bytes, and done counts finished tasks, including skips and failures.
        /// </summary>
        long bytes, done;

        public DownloadPool(List<DownloadTask> tasks, Action<long, long, double> progress)
        {
            this.tasks = tasks;
            this.progress = progress;
        }

        // 返回每个失败文件一条消息
        public List<string> Run(int threads)
        {
            var fails = new List<string>();
            var queue = new Queue<DownloadTask>(tasks);
            var watch = Stopwatch.StartNew();
            long total = tasks.Count;
            Action report = delegate
            {
                if (progress == null) return;
                // Elapsed time is floored at 1 ms to avoid dividing by zero; e.g. 10485760 bytes
                // after 2 s gives 5 MB/s.
                double sec = Math.Max(0.001, watch.Elapsed.TotalSeconds);
                progress(Interlocked.Read(ref done), total, Interlocked.Read(ref bytes) / 1048576.0 / sec);
            };
            report();
            var workers = new List<Thread>();
            // The thread count is capped by the task count, with at least one; an empty list
            // starts one thread that exits at once.
            for (int i = 0; i < Math.Max(1, Math.Min(threads, tasks.Count)); i++)
            {
                var th = new Thread(delegate()
                {
                    while (true)
                    {
                        DownloadTask t;
                        // Dequeuing under the lock hands each task to exactly one worker; a worker
                        // exits when the queue is empty.
                        lock (queue) { if (queue.Count == 0) return; t = queue.Dequeue(); }
                        string err = null;
                        try
                        {
                            if (!t.AlreadyValid())
                            {
                                long last = 0;
                                // The callback receives cumulative byte counts, so only the
                                // increase since the previous call is added to the shared total.
                                long got = Net.DownloadFile(t, delegate(long w, long tot) { Interlocked.Add(ref bytes, w - last); last = w; }, out err);
                                if (got >= 0) err = null;
                            }
                        }
                        catch (Exception ex) { err = t.Dest + ": " + ex.Message; }
                        if (err != null) lock (fails) fails.Add(err);
                        Interlocked.Increment(ref done);
                        // report runs on worker threads, possibly at the same time, so the
                        // progress callback must tolerate concurrent calls.
                        report();
                    }
                });
                th.IsBackground = true;
                th.Start();
                workers.Add(th);
            }
            foreach (var th in workers) th.Join();
            return fails;
        }
    }
}
