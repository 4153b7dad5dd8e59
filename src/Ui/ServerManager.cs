/*
 * Runs each named server instance as a java child process with redirected standard streams,
 * tracked in three lock-guarded dictionaries keyed by instance name: live processes, capped log
 * buffers and pending exit records. CreateAndStart and StartExisting hand off to a background
 * thread that prepares the jar and instance folder; Launch then starts the process and routes its
 * output and exit events through AppendLog and FireState. Stop and StopAll write "stop" to stdin,
 * and only Stop escalates to Kill after ten seconds. The Exited handler drops the live entry and
 * leaves an exit record that TakeLastExit consumes once.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Controls;

namespace HugeLauncher.Ui {
    // 把 server.jar 当作 Minecraft 服务器进程来管理。
    //   - 启动 = 用 java 进程运行，标准输入 / 输出重定向；
    //   - 停止 = 发送 `stop` 关闭服务器，10 秒没退就杀掉；
    //   - 日志 = 逐行捕获，供控制台展示；
    // 线程安全：内部用 lock；事件在后台线程触发。
    internal static class ServerManager {

        /// <summary>
        /// Per-process bookkeeping. Stopping blocks a second Stop. UserStop is copied into the exit
        /// record so a manual stop can be told apart from a crash.
        /// </summary>
        private class RunningServer {
            public Process Proc;
            public bool Stopping;
            public bool UserStop;    // 手动点关闭/重启触发：不算异常
        }

        private class ExitInfo {
            public int Code;
            public bool UserStop;
        }
        /// <summary>
        /// Holds one record per name until TakeLastExit removes it. A later exit overwrites a
        /// record that was never read.
        /// </summary>
        private static readonly Dictionary<string, ExitInfo> lastExit =
            new Dictionary<string, ExitInfo>();

        // 只保留最近 N 行防止日志无限涨内存
        private const int LogCap = 500;

        /// <summary>
        /// An entry is added by Launch before Start and removed by the Exited handler, or at once
        /// if Start throws.
        /// </summary>
        private static readonly Dictionary<string, RunningServer> running =
            new Dictionary<string, RunningServer>();

        // Key 是服务器名。
        private static readonly Dictionary<string, List<string>> logBuffers =
            new Dictionary<string, List<string>>();

        public static event Action<string, string> Output;     // (server name, line)
        public static event Action<string> StateChanged;       // server name

        public static bool IsRunning(string name) {
            RunningServer r;
            lock (running) {
                if (!running.TryGetValue(name, out r)) return false;
                // Any exception from HasExited is treated as not running.
                try { return !r.Proc.HasExited; } catch { return false; }
            }
        }

        public static string GetLogText(string name) {
            lock (logBuffers) {
                List<string> lines;
                if (!logBuffers.TryGetValue(name, out lines) || lines.Count == 0) return "";
                return string.Join("\n", lines.ToArray());
            }
        }

        // 取最后 N 行（给「最近日志」区用）
        public static string GetLogTail(string name, int lines) {
            lock (logBuffers) {
                List<string> buf;
                if (!logBuffers.TryGetValue(name, out buf) || buf.Count == 0) return "";
                // A count of zero or less falls back to 50. For example, lines=80 with 30 buffered
                // returns all 30.
                int n = Math.Min(lines <= 0 ? 50 : lines, buf.Count);
                return string.Join("\n", buf.GetRange(buf.Count - n, n).ToArray());
            }
        }

        // 把最近一次退出信息（退出码 + 是否用户主动停）吐出来，并从 dict 里移除
        public static bool TakeLastExit(string name, out int exitCode, out bool userRequestedStop) {
            lock (lastExit) {
                ExitInfo e;
                if (!lastExit.TryGetValue(name, out e)) {
                    exitCode = 0; userRequestedStop = false; return false;
                }
                // Removing the record makes it one-shot: a second call returns false with code 0
                // and false.
                lastExit.Remove(name);
                exitCode = e.Code;
                userRequestedStop = e.UserStop;
                return true;
            }
        }

        public static void ClearLog(string name) {
            lock (logBuffers) { logBuffers.Remove(name); }
        }

        private static void AppendLog(string name, string line) {
            lock (logBuffers) {
                List<string> buf;
                if (!logBuffers.TryGetValue(name, out buf)) {
                    buf = new List<string>();
                    logBuffers[name] = buf;
                }
                buf.Add(line);
                // Trims the oldest lines. At 501 lines, RemoveRange(0, 1) drops the first and
                // keeps the newest 500.
                if (buf.Count > LogCap)
                    buf.RemoveRange(0, buf.Count - LogCap);
            }
            // The handler is copied to a local and invoked outside the lock, so subscribers run on
            // the producing thread without holding logBuffers.
            Action<string, string> h = Output;
            if (h != null) h(name, line);
        }

        private static void FireState(string name) {
            Action<string> h = StateChanged;
            if (h != null) h(name);
        }

        // 新建服务器：先准备核心 jar 和实例目录，再启动。
        public static void CreateAndStart(ServerInstance inst) {
            Action<StepEvent> reporter = TaskCenter.Register("开服 " + inst.Name);
            RunPrepare(inst, reporter, "开服 " + inst.Name);
        }

        // 已存在的服务器：同样先准备核心 jar，再启动
        public static void StartExisting(ServerInstance inst) {
            Action<StepEvent> reporter = TaskCenter.Register("启动服务器 " + inst.Name);
            RunPrepare(inst, reporter, "启动服务器 " + inst.Name);
        }

        // 两条路径的共用版本。在后台线程执行，避免冻住界面。
        private static void RunPrepare(ServerInstance inst, Action<StepEvent> reporter, string taskName) {
            // Takes the first unfinished task whose name equals taskName. If none matches,
            // completion is simply never reported.
            DownloadTaskItem item = null;
            lock (TaskCenter.Tasks) {
                foreach (DownloadTaskItem t in TaskCenter.Tasks)
                    if (!t.Finished && t.Name == taskName) { item = t; break; }
            }
            // Any exception from preparation or launch is logged and marks the task failed.
            // FireState runs on both paths.
            new Thread(() => {
                try {
                    AppendLog(inst.Name, "[HGL] 正在准备服务端核心...");
                    ServerCore.EnsureServerJar(inst, reporter);
                    ServerCore.ScaffoldInstance(inst);
                    AppendLog(inst.Name, "[HGL] 正在启动服务器（内存 " + inst.MemoryMb + " MB，端口 " + inst.Port + "）...");
                    Launch(inst);
                    // Success here only means the process started, or was already running; it does
                    // not mean the server is ready.
                    if (item != null) TaskCenter.Complete(item, true, "");
                } catch (Exception ex) {
                    AppendLog(inst.Name, "[HGL] 启动失败: " + ex.Message);
                    if (item != null) TaskCenter.Complete(item, false, ex.Message);
                }
                FireState(inst.Name);
            }) { IsBackground = true }.Start();
        }

        private static void Launch(ServerInstance inst) {
            // A name that is already running gets no second process.
            if (IsRunning(inst.Name)) return;
            // Falls back to a bare "java.exe", which the OS resolves by search path, when
            // Paths.JavaExe does not exist.
            string java = File.Exists(Paths.JavaExe) ? Paths.JavaExe : "java.exe";

            // The initial heap is capped at 1024 MB. MemoryMb 4096 gives "-Xmx4096M -Xms1024M",
            // and 512 gives "-Xmx512M -Xms512M".
            var psi = new ProcessStartInfo(java,
                "-Xmx" + inst.MemoryMb + "M -Xms" + Math.Min(inst.MemoryMb, 1024) +
                "M -jar server.jar nogui");
            psi.WorkingDirectory = inst.Dir;
            psi.UseShellExecute = false;
            psi.RedirectStandardOutput = true;
            psi.RedirectStandardError = true;
            psi.RedirectStandardInput = true;
            psi.CreateNoWindow = true;
            psi.StandardOutputEncoding = Encoding.UTF8;
            psi.StandardErrorEncoding = Encoding.UTF8;

            var p = new Process();
            p.StartInfo = psi;
            // Without this, the Exited event would not be raised.
            p.EnableRaisingEvents = true;
            var rs = new RunningServer { Proc = p };
            string name = inst.Name;
            // Registered before Start, so the entry already exists by the time Exited can remove
            // it.
            lock (running) running[name] = rs;

            // rs.UserStop is read when the process exits, so a Stop or StopAll issued earlier is
            // recorded as a user stop.
            p.Exited += (s, e) => {
                int code = 0;
                // If ExitCode cannot be read, code stays 0.
                try { code = p.ExitCode; } catch { }
                lock (running) running.Remove(name);
                // 存退出信息给 TakeLastExit 用
                lock (lastExit) lastExit[name] = new ExitInfo {
                    Code = code,
                    UserStop = rs.UserStop,
                };
                AppendLog(name, "[HGL] 服务器进程已退出（代码 " + code + "）");
                FireState(name);
            };
            // A null Data marks the end of the stream and is skipped.
            p.OutputDataReceived += (s, e) => { if (e.Data != null) AppendLog(name, e.Data); };
            p.ErrorDataReceived += (s, e) => { if (e.Data != null) AppendLog(name, e.Data); };
            // Rethrows so RunPrepare's catch logs the failure and fails the task.
            try { p.Start(); }
            catch { lock (running) running.Remove(name); throw; }   // 没起来：不留在运行表里
            // Asynchronous line reading can only begin after Start succeeds.
            p.BeginOutputReadLine();
            p.BeginErrorReadLine();
        }

        // 优雅停止：先发 stop，10 秒还在就强杀
        public static void Stop(string name) {
            RunningServer rs;
            lock (running) {
                // Returns if the server is not running or already stopping, so repeated clicks
                // don't start several waiting threads.
                if (!running.TryGetValue(name, out rs) || rs.Stopping) return;
                rs.Stopping = true;
                rs.UserStop = true;       // 手动点关闭 / 重启：不算异常
            }
            AppendLog(name, "[HGL] 正在关闭服务器...");
            // The wait happens off the caller's thread. Exceptions are swallowed, covering a
            // process that already exited or closed stdin.
            new Thread(() => {
                try {
                    try { WriteStdin(rs.Proc, "stop"); } catch { }
                    // WaitForExit(10000) returns false if the process is still alive after 10 s,
                    // and then it is killed.
                    if (!rs.Proc.WaitForExit(10000)) {
                        AppendLog(name, "[HGL] 10 秒未响应，强制结束进程");
                        try { rs.Proc.Kill(); } catch { }
                    }
                } catch { }
            }) { IsBackground = true }.Start();
        }

        private static void WriteStdin(Process p, string line) {
            // Writes UTF-8 bytes with a "\n" terminator straight to the base stream, then flushes
            // so the server reads the command immediately.
            byte[] b = Encoding.UTF8.GetBytes(line + "\n");
            p.StandardInput.BaseStream.Write(b, 0, b.Length);
            p.StandardInput.BaseStream.Flush();
        }

        public static bool SendCommand(string name, string cmd) {
            if (cmd == null) return false;
            cmd = cmd.Trim();
            // A leading slash is stripped, so " /say hi " becomes "say hi". A lone "/" becomes
            // empty and is rejected.
            if (cmd.StartsWith("/")) cmd = cmd.Substring(1).Trim();
            if (cmd.Length == 0) return false;
            RunningServer rs;
            lock (running) { if (!running.TryGetValue(name, out rs)) return false; }
            try {
                if (rs.Proc.HasExited) return false;
                WriteStdin(rs.Proc, cmd);
                // The command is echoed into the log with "> " only after the write succeeds.
                AppendLog(name, "> " + cmd);
                return true;
            } catch { return false; }
        }

        // 启动器关闭时尽量把所有服务器停掉
        public static void StopAll() {
            List<string> names;
            // Keys are copied because Exited handlers may remove entries while this loop runs.
            lock (running) { names = new List<string>(running.Keys); }
            foreach (string name in names) {
                RunningServer rs;
                lock (running) {
                    if (!running.TryGetValue(name, out rs)) { continue; }
                }
                // UserStop is set outside the lock and Stopping is left unset. Nothing waits or
                // kills, so a server that ignores "stop" keeps running.
                rs.UserStop = true;       // 启动器关闭主动停，算主动停
                try { WriteStdin(rs.Proc, "stop"); } catch { }
            }
            // 不等待进程退出
        }
    }
}
