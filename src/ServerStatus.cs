/*
 * Queries a Minecraft server's status with the Server List Ping exchange over TCP. It sends a
 * handshake and a status request, reads the status JSON, then sends one ping packet and measures
 * its round trip as the latency. Every packet is framed as a VarInt length followed by its body.
 * PingAsync runs Ping on the thread pool and hands the result back through the caller's
 * synchronization context. Failures come back inside the result object instead of as exceptions.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace HugeLauncher
{
    /// <summary>服务器列表条目。</summary>
    internal class ServerEntry
    {
        public string Address;
        public string DisplayName;
        public string Intro;
        public string Category;
        public bool Pinned;
        public string Ver;
    }

    /// <summary>一次服务器状态查询（Server List Ping）的结果。</summary>
    internal class ServerPingResult
    {
        public bool Ok;
        public int Online;
        public int Max;
        public long LatencyMs;
        public string VersionName;
        public string Motd;
        public byte[] FaviconPng;
        public string Error;
    }

    /// <summary>Minecraft 服务器列表 Ping：握手 → 状态请求 → 状态 JSON → ping/pong 测延迟。</summary>
    internal static class ServerPing
    {
        /// <summary>
        /// Serves both as the connect wait limit and as the socket send and receive timeout, so
        /// each blocking stage can take up to 4 seconds.
        /// </summary>
        const int TimeoutMs = 4000;

        // 在线程池里查询，结果回到调用 PingAsync 的线程（UI 线程）
        public static void PingAsync(string address, Action<ServerPingResult> onResult)
        {
            // Captured on the calling thread. When there is no context, as in a console process,
            // the callback runs on the pool thread.
            var ctx = SynchronizationContext.Current;
            ThreadPool.QueueUserWorkItem(delegate
            {
                ServerPingResult r = Ping(address);
                if (ctx != null) ctx.Post(delegate { onResult(r); }, null);
                else onResult(r);
            });
        }

        public static ServerPingResult Ping(string address)
        {
            // Every exception is caught below and turned into Ok=false with a message, so callers
            // check Ok instead of catching.
            var r = new ServerPingResult();
            try
            {
                string host = (address ?? "").Trim();
                int port = 25565;
                // The port is split off at the last colon only when that colon is not the first
                // character. An address ending in ":25570" gives port 25570, and an address with
                // no colon keeps 25565.
                int colon = host.LastIndexOf(':');
                if (colon > 0) { port = int.Parse(host.Substring(colon + 1)); host = host.Substring(0, colon); }
                using (var client = new TcpClient())
                {
                    // Waiting on the async handle enforces the connect timeout. EndConnect then
                    // rethrows any connection error.
                    var conn = client.BeginConnect(host, port, null, null);
                    if (!conn.AsyncWaitHandle.WaitOne(TimeoutMs)) throw new TimeoutException("连接超时");
                    client.EndConnect(conn);
                    client.ReceiveTimeout = TimeoutMs; client.SendTimeout = TimeoutMs;
                    var s = client.GetStream();

                    // The handshake body holds packet id 0, then the protocol version, then the
                    // host as length-prefixed UTF-8, then the port, then next state 1, which asks
                    // for status.
                    var hs = new MemoryStream();
                    WriteVarInt(hs, 0x00);
                    WriteVarInt(hs, 47);
                    byte[] h = Encoding.UTF8.GetBytes(host);
                    WriteVarInt(hs, h.Length); hs.Write(h, 0, h.Length);
                    // The port is written big-endian, so 25565 (0x63DD) is sent as 0x63 then 0xDD.
                    hs.WriteByte((byte)(port >> 8)); hs.WriteByte((byte)port);
                    WriteVarInt(hs, 1);
                    SendPacket(s, hs.ToArray());
                    // A packet holding only id 0 is the status request that follows the handshake.
                    SendPacket(s, new byte[] { 0x00 });

                    // The response must carry packet id 0, followed by a VarInt-prefixed UTF-8
                    // JSON string.
                    var body = new MemoryStream(ReadPacket(s));
                    if (ReadVarInt(body) != 0x00) throw new InvalidDataException("状态响应无效");
                    byte[] js = new byte[ReadVarInt(body)];
                    ReadFull(body, js);
                    var st = Json.Parse(Encoding.UTF8.GetString(js));
                    r.VersionName = Json.Str(Json.Obj(st.ContainsKey("version") ? st["version"] : null), "name");
                    var players = Json.Obj(st.ContainsKey("players") ? st["players"] : null);
                    r.Online = (int)Json.Long(players, "online");
                    r.Max = (int)Json.Long(players, "max");
                    r.Motd = st.ContainsKey("description") ? ChatText(st["description"]) : null;
                    string fav = Json.Str(st, "favicon");
                    // Only PNG data URIs are decoded. Any other favicon leaves FaviconPng null.
                    if (fav != null && fav.StartsWith("data:image/png;base64,"))
                        r.FaviconPng = Convert.FromBase64String(fav.Substring("data:image/png;base64,".Length));

                    // The timer starts before the ping is built, so the latency covers sending it
                    // and reading the whole reply packet. The payload is the current UTC ticks in
                    // BitConverter byte order, and the reply's content is not inspected.
                    var sw = Stopwatch.StartNew();
                    var ping = new byte[9];
                    ping[0] = 0x01;
                    BitConverter.GetBytes(DateTime.UtcNow.Ticks).CopyTo(ping, 1);
                    SendPacket(s, ping);
                    ReadPacket(s);
                    r.LatencyMs = sw.ElapsedMilliseconds;
                    r.Ok = true;
                }
            }
            catch (Exception ex)
            {
                r.Ok = false;
                r.Error = "无法连接到服务器：" + ex.Message;
            }
            return r;
        }

        // description 可以是字符串，也可以是带 text / extra 的聊天组件
        static string ChatText(object o)
        {
            // Flattens a chat component recursively into its text followed by each extra entry in
            // order, dropping all formatting. A value that is neither a string nor an object
            // yields null.
            var s = o as string;
            if (s != null) return s;
            var m = Json.Obj(o);
            if (m == null) return null;
            var sb = new StringBuilder(Json.Str(m, "text") ?? "");
            var extra = Json.Arr(m.ContainsKey("extra") ? m["extra"] : null);
            if (extra != null) foreach (object e in extra) sb.Append(ChatText(e));
            return sb.ToString();
        }

        static void SendPacket(Stream s, byte[] data)
        {
            // Builds the length prefix and body in memory so the frame goes out in one Write call.
            var ms = new MemoryStream();
            WriteVarInt(ms, data.Length);
            ms.Write(data, 0, data.Length);
            s.Write(ms.ToArray(), 0, (int)ms.Length);
        }

        static byte[] ReadPacket(Stream s)
        {
            // Reads the VarInt length, then exactly that many bytes.
            byte[] b = new byte[ReadVarInt(s)];
            ReadFull(s, b);
            return b;
        }

        static void ReadFull(Stream s, byte[] b)
        {
            // Stream.Read may return fewer bytes than asked, so this loops until the buffer is
            // full. A return of 0 means the peer closed the connection.
            int off = 0;
            while (off < b.Length)
            {
                int n = s.Read(b, off, b.Length - off);
                if (n <= 0) throw new EndOfStreamException("服务器断开了连接");
                off += n;
            }
        }

        static void WriteVarInt(Stream s, int v)
        {
            // Encodes 7 bits per byte, low bits first, and sets the high bit when more bytes
            // follow, so 300 becomes 0xAC 0x02. The unsigned cast makes negative values end after
            // five bytes.
            uint u = (uint)v;
            do
            {
                byte b = (byte)(u & 0x7F);
                u >>= 7;
                if (u != 0) b |= 0x80;
                s.WriteByte(b);
            } while (u != 0);
        }

        static int ReadVarInt(Stream s)
        {
            // Decodes the same format, joining each 7-bit group at an increasing shift. It throws
            // InvalidDataException when continuation bits keep going past a shift of 35.
            int v = 0, shift = 0;
            while (true)
            {
                int b = s.ReadByte();
                if (b < 0) throw new EndOfStreamException("服务器断开了连接");
                v |= (b & 0x7F) << shift;
                if ((b & 0x80) == 0) return v;
                shift += 7;
                if (shift > 35) throw new InvalidDataException("VarInt 过长");
            }
        }
    }
}
