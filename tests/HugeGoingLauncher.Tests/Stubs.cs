/*
 * The shared fixture for every test: a single WebStub per test process, started lazily on a free
 * port with the JavaStub.exe path, with HGL_NET_BASE set to its address. The assembly attribute
 * turns off parallel test runs because Paths.Root and the environment variable are process-wide
 * state that each test replaces. RunCli copies the launcher executable into a test root and runs
 * it under mono with the same base address.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using HugeLauncher;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace HugeGoingLauncher.Tests
{
    // 所有测试共用一个进程内的 WebStub；HGL_NET_BASE 指向它。每个测试用自己的临时 Root。
    public static class Stubs
    {
        /// <summary>
        /// Created on first use and never stopped, so every test talks to the same server.
        /// </summary>
        static WebStub web;
        static readonly object sync = new object();

        public static string Dir { get { return AppDomain.CurrentDomain.BaseDirectory; } }
        public static string JavaStubExe { get { return Path.Combine(Dir, "JavaStub.exe"); } }

        public static string NetBase
        {
            get
            {
                lock (sync)
                {
                    // The lock keeps concurrent callers from starting two servers. The environment
                    // variable is set again on every read.
                    if (web == null) web = WebStub.Start(FreePort(), JavaStubExe);
                    string b = "http://127.0.0.1:" + web.Port;
                    Environment.SetEnvironmentVariable("HGL_NET_BASE", b);
                    return b;
                }
            }
        }

        /// <summary>
        /// The port is free when returned but not reserved, so something else could claim it before
        /// the caller binds it.
        /// </summary>
        public static int FreePort()
        {
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int p = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return p;
        }

        // 新的临时 Root，并确保 WebStub 在线
        public static string NewRoot()
        {
            // Reading NetBase first makes sure the server is running before any path is created.
            string b = NetBase;
            // The first eight hex digits of a GUID keep folder names short while making clashes
            // between runs unlikely.
            string root = Path.Combine(Path.GetTempPath(), "hgl-test-" + Guid.NewGuid().ToString("N").Substring(0, 8));
            Directory.CreateDirectory(root);
            Paths.Root = root;
            // EnsureDirs runs after Root changes, so the launcher's folders exist under the new
            // root.
            Paths.EnsureDirs();
            return root;
        }

        // 装好原版 1.20.1（含 Java 运行时替身）
        public static void InstallVanilla(string id)
        {
            foreach (var v in GameCore.GetVersionList())
                if (v.Id == id) { GameCore.EnsureVanilla(v, e => { }); return; }
            // Reached only when the version list has no entry with that id.
            throw new Exception("stub has no " + id);
        }

        // 把启动器 exe 复制到 root 里运行（Root = exe 所在目录）
        public static int RunCli(string root, string args, out string log)
        {
            foreach (string f in new[] { "HugeGoingLauncher.exe", "HugeGoingLauncher.exe.config" })
                if (File.Exists(Path.Combine(Dir, f))) File.Copy(Path.Combine(Dir, f), Path.Combine(root, f), true);
            var psi = new ProcessStartInfo("mono", "\"" + Path.Combine(root, "HugeGoingLauncher.exe") + "\" " + args)
            {
                UseShellExecute = false, WorkingDirectory = root, RedirectStandardOutput = true, RedirectStandardError = true
            };
            psi.EnvironmentVariables["HGL_NET_BASE"] = NetBase;
            using (var p = Process.Start(psi))
            {
                // stderr is drained asynchronously while stdout is read to the end, so neither
                // pipe can fill up and block the child process.
                p.StandardError.ReadToEndAsync();
                p.StandardOutput.ReadToEnd();
                // Waits at most two minutes; ExitCode throws if the process is still running after
                // that.
                p.WaitForExit(120000);
                string logFile = Path.Combine(root, "HGL", "cli.log");
                // A missing cli.log gives an empty log rather than an exception.
                log = File.Exists(logFile) ? File.ReadAllText(logFile) : "";
                return p.ExitCode;
            }
        }
    }
}
