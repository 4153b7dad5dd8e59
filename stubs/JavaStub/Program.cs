// 替身（stand-in）：Java。这台机器上没有 Mojang 的 Java 运行时，也没有 Minecraft 本体。
// 这个小程序由 WebStub 当作 runtime/bin/javaw.exe 与 runtime/bin/java.exe 分发，启动器像启动 Java 一样启动它
// （Mono 会运行 Process.Start 指向的托管 exe）。它不是 Minecraft，只做启动器看得到的那部分：
//   @launch.args           游戏客户端：读参数文件，在工作目录写 logs/latest.log（玩家名、版本），退出码 0
//   -jar server.jar nogui  服务端：读 server.properties，打印启动日志，在 server-port 上应答服务器列表 Ping，
//                          从标准输入读命令（list / say / help / stop，其余按游戏的方式回答未知命令）
//   -cp ... Main args      Forge 安装处理器：退出码 0
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

/// <summary>
/// Sorts the command line into three paths: an @ argument file runs the client path, -jar runs the
/// server path, and -cp returns success at once. The client reads the argument file and writes a
/// short latest.log built from --username, --version and the main class. The server reads
/// server.properties, then starts a background accept thread that answers server-list status pings.
/// It reads console commands on the main thread until stop or end of input, then sets the shared
/// stopping flag and closes the listener.
/// </summary>
static class JavaStub
{
    static int Main(string[] args)
    {
        if (args.Length > 0 && args[0].StartsWith("@")) return Client(args[0].Substring(1).Trim('"'));
        int jar = Array.IndexOf(args, "-jar");
        if (jar >= 0 && jar + 1 < args.Length) return Server(args[jar + 1]);
        if (Array.IndexOf(args, "-cp") >= 0) return 0;   // 安装处理器
        Console.Error.WriteLine("JavaStub: 不认识的参数 " + string.Join(" ", args));
        return 1;
    }

    // ---------- 游戏客户端 ----------

    static int Client(string argFile)
    {
        var a = new List<string>();
        foreach (string line in File.ReadAllLines(argFile, Encoding.UTF8))
        {
            string t = StripComment(line).Trim();
            if (t.Length > 0) a.Add(t.Trim('"'));
        }
        string user = ValueOf(a, "--username"), version = ValueOf(a, "--version");
        Directory.CreateDirectory("logs");
        File.WriteAllText(Path.Combine("logs", "latest.log"),
            "[main/INFO]: Setting user: " + user + "\n" +
            "[main/INFO]: Minecraft version: " + version + "\n" +
            "[main/INFO]: Main class: " + (a.Count > 0 ? MainClassOf(a) : "") + "\n" +
            "[main/INFO]: Stopping!\n", new UTF8Encoding(false));
        return 0;
    }

    // 同 Java 读参数文件：引号外的 # 起注释到行尾，# 所在的参数一并丢掉
    static string StripComment(string line)
    {
        bool quoted = false;
        for (int i = 0; i < line.Length; i++)
        {
            if (line[i] == '"') quoted = !quoted;
            else if (line[i] == '#' && !quoted) return line.Substring(0, line.LastIndexOfAny(new[] { ' ', '\t' }, i) + 1);
        }
        return line;
    }

    static string ValueOf(List<string> a, string key)
    {
        int i = a.IndexOf(key);
        return i >= 0 && i + 1 < a.Count ? a[i + 1] : null;
    }

    // JVM 参数之后第一个不以 - 开头、也不是 -cp 取值的项
    static string MainClassOf(List<string> a)
    {
        for (int i = 0; i < a.Count; i++)
        {
            if (a[i] == "-cp" || a[i] == "-classpath") { i++; continue; }
            if (!a[i].StartsWith("-")) return a[i];
        }
        return "";
    }

    // ---------- 服务端 ----------

    static volatile bool stopping;

    static int Server(string jarPath)
    {
        // No eula.txt is read or written here, unlike the real server, which will not start until
        // its EULA is accepted.
        var props = ReadProperties("server.properties");
        int port = int.Parse(Prop(props, "server-port", "25565"));
        int max = int.Parse(Prop(props, "max-players", "20"));
        string motd = Prop(props, "motd", "A Minecraft Server");
        string version = VersionOf(jarPath);

        Log("Starting minecraft server version " + version);
        Log("Loading properties");
        // This line is fixed: the gamemode property is never read, and no world is generated or
        // saved despite the later log lines.
        Log("Default game type: SURVIVAL");
        Log("Starting Minecraft server on *:" + port);
        var listener = new TcpListener(IPAddress.Any, port);
        try { listener.Start(); }
        catch (Exception ex)
        {
            Log("**** FAILED TO BIND TO PORT!");
            Log("The exception was: " + ex.Message);
            return 1;
        }
        var t = new Thread(() => Accept(listener, version, max, motd)) { IsBackground = true };
        t.Start();
        Log("Preparing level \"world\"");
        Log("Done (0.512s)! For help, type \"help\"");

        string cmd;
        while (!stopping && (cmd = Console.ReadLine()) != null)
        {
            cmd = cmd.Trim();
            if (cmd.Length == 0) continue;
            if (cmd == "stop") break;
            // This count is always 0 because the stub accepts only status pings and never lets a
            // player join.
            if (cmd == "list") Log("There are 0 of a max of " + max + " players online: ");
            else if (cmd.StartsWith("say ")) Log("[Server] " + cmd.Substring(4));
            else if (cmd == "help") Log("/help, /list, /say <message>, /stop");
            else
            {
                Log("Unknown or incomplete command, see below for error");
                Log(cmd + "<--[HERE]");
            }
        }
        stopping = true;
        Log("Stopping server");
        Log("Saving players");
        Log("Saving worlds");
        listener.Stop();
        return 0;
    }

    static void Log(string s)
    {
        Console.WriteLine("[" + DateTime.Now.ToString("HH:mm:ss") + "] [Server thread/INFO]: " + s);
        Console.Out.Flush();
    }

    // 服务端 jar 里的 version.json（原版服务端也带这个文件）
    static string VersionOf(string jarPath)
    {
        try
        {
            using (var z = ZipFile.OpenRead(jarPath))
            {
                var e = z.GetEntry("version.json");
                if (e != null)
                    using (var r = new StreamReader(e.Open()))
                    {
                        string s = r.ReadToEnd();
                        int i = s.IndexOf("\"name\"");
                        if (i >= 0) { int a = s.IndexOf('"', s.IndexOf(':', i) + 1) + 1; return s.Substring(a, s.IndexOf('"', a) - a); }
                    }
            }
        }
        catch { }
        return "unknown";
    }

    static Dictionary<string, string> ReadProperties(string file)
    {
        var d = new Dictionary<string, string>();
        if (!File.Exists(file)) return d;
        foreach (string line in File.ReadAllLines(file, Encoding.UTF8))
        {
            if (line.StartsWith("#")) continue;
            int i = line.IndexOf('=');
            if (i > 0) d[line.Substring(0, i)] = Unescape(line.Substring(i + 1));
        }
        return d;
    }

    static string Prop(Dictionary<string, string> d, string k, string def) { string v; return d.TryGetValue(k, out v) && v.Length > 0 ? v : def; }

    // .properties 转义：\uXXXX \n \t 以及 \ 加任意字符
    static string Unescape(string s)
    {
        var sb = new StringBuilder();
        for (int i = 0; i < s.Length; i++)
        {
            char c = s[i];
            if (c != '\\' || i + 1 >= s.Length) { sb.Append(c); continue; }
            char n = s[++i];
            if (n == 'u' && i + 4 < s.Length) { sb.Append((char)Convert.ToInt32(s.Substring(i + 1, 4), 16)); i += 4; }
            else if (n == 'n') sb.Append('\n');
            else if (n == 't') sb.Append('\t');
            else sb.Append(n);
        }
        return sb.ToString();
    }

    // ---------- 服务器列表 Ping ----------

    static void Accept(TcpListener l, string version, int max, string motd)
    {
        while (!stopping)
        {
            TcpClient c;
            try { c = l.AcceptTcpClient(); } catch { return; }
            new Thread(() => Status(c, version, max, motd)) { IsBackground = true }.Start();
        }
    }

    static void Status(TcpClient c, string version, int max, string motd)
    {
        try
        {
            using (c)
            {
                var s = c.GetStream();
                c.ReceiveTimeout = 5000;
                while (true)
                {
                    var p = new MemoryStream(ReadPacket(s));
                    int id = ReadVarInt(p);
                    if (id == 0x00 && p.Length == 1)
                    {
                        // The protocol number is fixed and the online count is always 0, whatever
                        // the client's handshake asked for. There is no player sample or favicon,
                        // unlike a real server, which reports the players actually connected.
                        string json = "{\"version\":{\"name\":\"" + version + "\",\"protocol\":763}," +
                                      "\"players\":{\"max\":" + max + ",\"online\":0}," +
                                      "\"description\":{\"text\":\"" + JsonEscape(motd) + "\"}}";
                        var body = new MemoryStream();
                        WriteVarInt(body, 0x00);
                        byte[] b = Encoding.UTF8.GetBytes(json);
                        WriteVarInt(body, b.Length);
                        body.Write(b, 0, b.Length);
                        Send(s, body.ToArray());
                    }
                    else if (id == 0x01) { Send(s, p.ToArray()); return; }  // pong 原样返回
                    // 握手包（id 0 带内容）不回应
                }
            }
        }
        catch { }
    }

    static string JsonEscape(string s)
    {
        var sb = new StringBuilder();
        foreach (char ch in s)
        {
            if (ch == '"' || ch == '\\') sb.Append('\\').Append(ch);
            else if (ch == '\n') sb.Append("\\n");
            else if (ch < 32 || ch > 126) sb.Append("\\u").Append(((int)ch).ToString("x4"));
            else sb.Append(ch);
        }
        return sb.ToString();
    }

    static void Send(Stream s, byte[] data)
    {
        var ms = new MemoryStream();
        WriteVarInt(ms, data.Length);
        ms.Write(data, 0, data.Length);
        s.Write(ms.ToArray(), 0, (int)ms.Length);
    }

    static byte[] ReadPacket(Stream s)
    {
        byte[] b = new byte[ReadVarInt(s)];
        int off = 0;
        while (off < b.Length)
        {
            int n = s.Read(b, off, b.Length - off);
            if (n <= 0) throw new EndOfStreamException();
            off += n;
        }
        return b;
    }

    static void WriteVarInt(Stream s, int v)
    {
        uint u = (uint)v;
        do { byte b = (byte)(u & 0x7F); u >>= 7; if (u != 0) b |= 0x80; s.WriteByte(b); } while (u != 0);
    }

    static int ReadVarInt(Stream s)
    {
        int v = 0, shift = 0;
        while (true)
        {
            int b = s.ReadByte();
            if (b < 0) throw new EndOfStreamException();
            v |= (b & 0x7F) << shift;
            if ((b & 0x80) == 0) return v;
            shift += 7;
        }
    }
}
