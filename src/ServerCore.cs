/*
 * Manages locally hosted game server instances, each a directory under the servers root holding
 * hgl-server.json, eula.txt, server.properties and server.jar. ServerInstance carries the settings
 * and derives its paths from Name. Load and Save move those settings through the JSON file, and
 * Load falls back to defaults whenever it cannot read. ScaffoldInstance writes or updates the two
 * text files from the instance, and EnsureServerJar fetches the core jar from Mojang's version
 * manifest or the PaperMC API, reporting StepEvent values. Port probing and address lookup help
 * choose a listening port and an address to share.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using System.Web.Script.Serialization;

namespace HugeLauncher
{
    // 一台开服实例的身份与配置，配置文件存在实例目录里。
    internal class ServerInstance
    {
        /// <summary>
        /// Dir, JarPath and the config path are all recomputed from this on each access. Changing
        /// Name points the instance at another directory, and nothing here moves the existing
        /// files.
        /// </summary>
        public string Name = "";               // 实例 ID，目录名
        public string GameVersion = "";        // 游戏版本 正式版/快照 id
        /// <summary>
        /// Load lowercases the stored value, and EnsureServerJar treats only the exact text "paper"
        /// as Paper; any other value downloads the official jar.
        /// </summary>
        public string CoreType = "vanilla";    // vanilla 官方 / paper PaperMC
        public int MemoryMb = 2048;
        public int Port = 25565;
        public string CreatedAt = "";

        /// <summary>
        /// BuildMotd joins this with Motd. When both are blank after trimming, any motd already in
        /// server.properties stays as it is.
        /// </summary>
        public string DisplayName = "";        // 服务器显示名，写进 MOTD 第一行
        public string Motd = "";               // 第二行
        public int MaxPlayers = 20;

        public string Dir { get { return ServerCore.InstanceDir(Name); } }
        public string JarPath { get { return Path.Combine(Dir, "server.jar"); } }
        /// <summary>
        /// Checks only that the file exists. EnsureServerJar moves the jar into place only after a
        /// completed download, so an existing file counts as ready without any size or hash check.
        /// </summary>
        public bool JarReady { get { return File.Exists(JarPath); } }
    }

    // 开服引擎：核心 jar 走 Mojang 官方 version manifest（downloads.server），
    // PaperMC 走其官方 API。
    internal static class ServerCore
    {
        public static string ServersRoot { get { return Path.Combine(Paths.McDir, "servers"); } }
        public static string InstanceDir(string name) { return Path.Combine(ServersRoot, name); }
        private static string ConfigPath(string name) { return Path.Combine(InstanceDir(name), "hgl-server.json"); }

        // 实例列表（按创建时间降序）。没有也不报错，第一次打开就是空的。
        public static List<string> GetInstances()
        {
            var list = new List<string>();
            try
            {
                if (Directory.Exists(ServersRoot))
                {
                    // Every subdirectory counts as an instance whether or not it holds a config
                    // file; Load fills in defaults for those without one.
                    string[] dirs = Directory.GetDirectories(ServersRoot);
                    // 按创建时间降序
                    Array.Sort(dirs, delegate (string a, string b) {
                        // Comparing b to a instead of a to b puts the newest directory first. An
                        // exception while listing or sorting is swallowed, and the method returns
                        // an empty list.
                        return Directory.GetCreationTime(b).CompareTo(Directory.GetCreationTime(a));
                    });
                    foreach (string d in dirs) list.Add(Path.GetFileName(d));
                }
            }
            catch { }
            return list;
        }

        public static bool InstanceExists(string name)
        {
            return Directory.Exists(InstanceDir(name));
        }

        // 读实例配置。读不到就返回一个以目录名兜底的默认实例。
        public static ServerInstance Load(string name)
        {
            var inst = new ServerInstance { Name = name };
            try
            {
                // A missing file or bad JSON lands in the catch below, which keeps the defaults
                // and uses the name as the game version. Fields read before the failure keep their
                // values.
                string json = File.ReadAllText(ConfigPath(name), Encoding.UTF8);
                Dictionary<string, object> j = Json.Parse(json);
                inst.GameVersion = Json.Str(j, "gameVersion") ?? name;
                // Lowercased so that a stored "Paper" still matches the exact "paper" test in
                // EnsureServerJar.
                inst.CoreType = (Json.Str(j, "coreType") ?? "vanilla").ToLowerInvariant();
                inst.MemoryMb = (int)Json.Long(j, "memoryMb");
                // A value of zero or less goes back to the default. For example, memoryMb -1
                // becomes 2048, port 0 becomes 25565, and maxPlayers 0 becomes 20.
                if (inst.MemoryMb <= 0) inst.MemoryMb = 2048;
                inst.Port = (int)Json.Long(j, "port");
                if (inst.Port <= 0) inst.Port = 25565;
                inst.CreatedAt = Json.Str(j, "createdAt") ?? "";
                inst.DisplayName = Json.Str(j, "displayName") ?? "";
                inst.Motd = Json.Str(j, "motd") ?? "";
                inst.MaxPlayers = (int)Json.Long(j, "maxPlayers");
                if (inst.MaxPlayers <= 0) inst.MaxPlayers = 20;
            }
            catch { inst.GameVersion = name; }
            return inst;
        }

        public static void Save(ServerInstance inst)
        {
            Directory.CreateDirectory(inst.Dir);
            // These keys must match the ones Load reads. A key renamed on only one side would make
            // Load fall back to its default for that field.
            var dict = new Dictionary<string, object>
            {
                { "gameVersion", inst.GameVersion },
                { "coreType", inst.CoreType },
                { "memoryMb", inst.MemoryMb },
                { "port", inst.Port },
                { "createdAt", inst.CreatedAt },
                { "displayName", inst.DisplayName },
                { "motd", inst.Motd },
                { "maxPlayers", inst.MaxPlayers }
            };
            string json = new JavaScriptSerializer().Serialize(dict);
            // Replaces the whole file, written as UTF-8 without a byte order mark.
            File.WriteAllText(ConfigPath(inst.Name), json, new UTF8Encoding(false));
        }

        // 端口冲突检测：试着在所有地址上监听该端口。
        public static bool IsPortFree(int port)
        {
            try
            {
                // Binding to IPAddress.Any tests the port on every local IPv4 address. A failure
                // of any kind, such as a port already in use or out of range, counts as not free.
                // The listener stops at once, so the answer holds only at the moment of the check.
                var l = new TcpListener(IPAddress.Any, port);
                l.Start(); l.Stop();
                return true;
            }
            catch { return false; }
        }

        public static int FindFreePort(int from)
        {
            // Tries at most 100 ports, from through from + 99; for example, from 25565 checks
            // 25565 to 25664. If none is free, the method returns from itself, which is then not
            // known to be free.
            for (int p = from; p < from + 100; p++)
                if (IsPortFree(p)) return p;
            return from;
        }

        // 给实例铺目录骨架：eula.txt + server.properties + 显示名替换。
        // eula 一律写 true。
        public static void ScaffoldInstance(ServerInstance inst)
        {
            Directory.CreateDirectory(inst.Dir);

            // eula.txt
            string eula = Path.Combine(inst.Dir, "eula.txt");
            // Written only when absent, so an existing eula.txt is never changed.
            if (!File.Exists(eula))
                File.WriteAllText(eula, "eula=true\n", new UTF8Encoding(false));

            // server.properties
            string prop = Path.Combine(inst.Dir, "server.properties");
            if (!File.Exists(prop))
            {
                // Only a new file gets online-mode=false. Existing files keep their own
                // online-mode, because the else branch syncs just the port, the player limit and
                // the motd.
                string content = "server-port=" + inst.Port + "\n"
                               + "online-mode=false\n"
                               + "max-players=" + inst.MaxPlayers + "\n";
                string motd = BuildMotd(inst);
                if (motd != null) content += "motd=" + motd + "\n";
                File.WriteAllText(prop, content, new UTF8Encoding(false));
            }
            else
            {
                // 已有文件：同步端口、MOTD、最大玩家数
                var lines = new List<string>(File.ReadAllLines(prop));
                SyncProp(lines, "server-port", inst.Port.ToString());
                SyncProp(lines, "max-players", inst.MaxPlayers.ToString());
                string motd = BuildMotd(inst);
                if (motd != null) SyncProp(lines, "motd", motd);
                // WriteAllLines ends each line with the platform newline, while the new-file
                // branch above uses a bare \n.
                File.WriteAllLines(prop, lines.ToArray(), new UTF8Encoding(false));
            }
        }

        // 同步 server.properties 里的单个 key=value，有就覆盖没有就追加。
        private static void SyncProp(List<string> lines, string key, string value)
        {
            bool found = false;
            for (int i = 0; i < lines.Count; i++)
            {
                // Matching the key plus "=" stops a key from matching a longer key that begins
                // with it. Lines commented with # never match. Every matching line is overwritten,
                // not just the first.
                if (lines[i].StartsWith(key + "="))
                {
                    lines[i] = key + "=" + value;
                    found = true;
                }
            }
            if (!found) lines.Add(key + "=" + value);
        }

        // MOTD 格式：第一行显示名＋第二行介绍，中间换行符。
        // 属性文件转义位点是 = : # ! 反斜杠，其他非 ASCII 字符用 \uXXXX。
        // 两个都空返回 null（保留原有 MOTD）。
        private static string BuildMotd(ServerInstance inst)
        {
            string d = (inst.DisplayName ?? "").Trim();
            string m = (inst.Motd ?? "").Trim();
            // Trimming first means a whitespace-only name or motd counts as empty.
            if (d.Length == 0 && m.Length == 0) return null;
            if (d.Length == 0) return EscapeMotd(m);
            if (m.Length == 0) return EscapeMotd(d);
            // The separator is the two characters backslash and n, which the properties format
            // reads back as a line break. For example, name "Hub" and motd "Hi" are stored as
            // Hub\nHi.
            return EscapeMotd(d) + "\\n" + EscapeMotd(m);
        }

        public static string EscapeMotd(string s)
        {
            var sb = new StringBuilder();
            foreach (char c in s)
            {
                switch (c)
                {
                    // The backslash is doubled so that only the escapes added here, and the \n
                    // from BuildMotd, remain as single backslashes.
                    case '\\': sb.Append("\\\\"); break;
                    case '=': sb.Append("\\="); break;
                    case ':': sb.Append("\\:"); break;
                    case '#': sb.Append("\\#"); break;
                    case '!': sb.Append("\\!"); break;
                    default:
                        if (c > 127) { sb.Append("\\u"); sb.Append(((int)c).ToString("x4")); }
                        else sb.Append(c);
                        break;
                }
            }
            return sb.ToString();
        }

        // 本机 IP：先依 UDP connect 绕路拿当前路由出口（可靠），再退到主机列表兜底。
        public static string GetLocalIPv4()
        {
            try
            {
                using (var sock = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp))
                {
                    // Connecting a UDP socket sends no packet. It only makes the system pick a
                    // route and bind the local address it would use toward that host. A loopback
                    // result falls through to the lookup below.
                    sock.Connect("223.5.5.5", 53);
                    var ep = sock.LocalEndPoint as IPEndPoint;
                    if (ep != null && !IPAddress.IsLoopback(ep.Address))
                        return ep.Address.ToString();
                }
            }
            catch { }
            try
            {
                foreach (IPAddress a in Dns.GetHostEntry(Dns.GetHostName()).AddressList)
                    if (a.AddressFamily == AddressFamily.InterNetwork && !IPAddress.IsLoopback(a))
                        return a.ToString();
            }
            catch { }
            return "127.0.0.1";
        }

        // 全局 IPv6 地址检测：2000::/3 网段（0x20-0x3F 开头）且非 link-local。
        public static string GetGlobalIPv6()
        {
            try
            {
                foreach (NetworkInterface nic in NetworkInterface.GetAllNetworkInterfaces())
                {
                    // Interfaces that are not up are skipped. The first qualifying address in
                    // enumeration order is returned, and null comes back when none qualifies or an
                    // error occurs.
                    if (nic.OperationalStatus != OperationalStatus.Up) continue;
                    foreach (UnicastIPAddressInformation uip in nic.GetIPProperties().UnicastAddresses)
                    {
                        IPAddress a = uip.Address;
                        if (a.AddressFamily != AddressFamily.InterNetworkV6) continue;
                        if (a.IsIPv6LinkLocal) continue;
                        // The mask 0xE0 keeps the top three bits. 0x24 & 0xE0 is 0x20 and passes,
                        // while link-local fe80 and unique-local fd00 give 0xE0 and fail.
                        byte[] b = a.GetAddressBytes();

                        // 2000::/3 全局单播地址：0x20-0x3F
                        if ((b[0] & 0xE0) != 0x20) continue;

                        // 排除 Teredo 隧道地址 2001::/32
                        if (b[0] == 0x20 && b[1] == 0x01 && b[2] == 0x00 && b[3] == 0x00) continue;

                        // 排除 6to4 隧道地址 2002::/16
                        if (b[0] == 0x20 && b[1] == 0x02) continue;

                        return a.ToString();
                    }
                }
            }
            catch { }
            return null;
        }

        // 确保实例自带服务端核心齐全，没有就先拉下来。
        // 官方核心经 version manifest 取 downloads.server（带 SHA1 与大小），
        // Paper 取该版本的最新构建。
        public static void EnsureServerJar(ServerInstance inst, Action<StepEvent> report)
        {
            // Returns before any report when the jar already exists.
            if (inst.JarReady) return;

            // 先取基础版本号：实例可能建在快照上
            string baseVer = GameCore.BaseGameVersion(inst.GameVersion);
            string jarUrl = null;
            string jarSha = null;
            long jarSize = 0;

            if (inst.CoreType == "paper")
            {
                report(StepEvent.Start(ServerSteps.CoreQuery, "查询 Paper 核心 " + baseVer));
                Dictionary<string, object> list = Json.Parse(
                    Net.GetString("https://api.papermc.io/v2/projects/paper/versions/" + baseVer));
                var builds = Json.Arr(list["builds"]);
                if (builds == null || builds.Count == 0)
                    throw new Exception("HGL 找不到可用的游戏版本：Paper 没有 " + baseVer + " 的构建");
                // Picks the highest build number that parses as an integer; for example, builds
                // 10, 12 and 11 give 12. If no build parses, maxBuild stays 0 and build 0 is
                // requested.
                int maxBuild = 0;
                foreach (object b in builds)
                {
                    int bn;
                    if (int.TryParse(b.ToString(), out bn) && bn > maxBuild) maxBuild = bn;
                }
                Dictionary<string, object> build = Json.Parse(
                    Net.GetString("https://api.papermc.io/v2/projects/paper/versions/" + baseVer + "/builds/" + maxBuild));
                // The file name comes from downloads.application in the build answer. This path
                // leaves jarSha null and jarSize 0 for the download task.
                string appName = Json.Str(Json.Obj(Json.Obj(build["downloads"])["application"]), "name");
                jarUrl = "https://api.papermc.io/v2/projects/paper/versions/" + baseVer + "/builds/" + maxBuild + "/downloads/" + appName;
            }
            else
            {
                report(StepEvent.Start(ServerSteps.CoreQuery, "查询官方服务端 " + baseVer));
                GameCore.VersionEntry ventry = null;
                // Looks for an exact match on the version id, and the first match ends the search.
                foreach (var ve in GameCore.GetVersionList())
                    if (ve.Id == baseVer) { ventry = ve; break; }
                if (ventry == null) throw new Exception("HGL 找不到可用的游戏版本：官方清单里没有 " + baseVer);
                Dictionary<string, object> detail = Json.Parse(Net.GetString(ventry.Url));
                Dictionary<string, object> dl = Json.Obj(Json.Obj(detail["downloads"])["server"]);
                if (dl == null) throw new Exception("HGL 找不到可用的游戏版本：" + baseVer + " 没有官方服务端");
                // The url, sha1 and size all come from the version's downloads.server object and
                // are handed to the download task.
                jarUrl = Json.Str(dl, "url");
                jarSha = Json.Str(dl, "sha1");
                jarSize = Json.Long(dl, "size");
            }
            // Reached only when neither branch threw. An exception from the query propagates
            // without a Done event for this step.
            report(StepEvent.Done(ServerSteps.CoreQuery, true, null));

            report(StepEvent.Start(ServerSteps.CoreDownload, "下载服务端核心"));
            Directory.CreateDirectory(inst.Dir);
            // Downloading to a .download file keeps a partial transfer from ever being named
            // server.jar, which JarReady would accept as ready.
            string tmp = inst.JarPath + ".download";
            var tasks = new List<DownloadTask> { new DownloadTask(jarUrl, tmp, jarSha, jarSize) };
            // The pool holds a single task, and its progress callback forwards the three values
            // unchanged as CoreDownload progress.
            var fails = new DownloadPool(tasks, delegate (long d, long t, double m) {
                report(StepEvent.Prog(ServerSteps.CoreDownload, d, t, m));
            }).Run(4);
            // Only the first failure is reported and thrown.
            if (fails.Count > 0)
            {
                report(StepEvent.Done(ServerSteps.CoreDownload, false, fails[0]));
                throw new Exception("服务端核心下载失败: " + fails[0]);
            }
            // File.Move throws when the target exists, so an older server.jar is deleted first.
            if (File.Exists(inst.JarPath)) File.Delete(inst.JarPath);
            File.Move(tmp, inst.JarPath);
            report(StepEvent.Done(ServerSteps.CoreDownload, true, null));
        }
    }
}
