// 替身（stand-in）：启动器访问的网络服务。这台机器连不上它们，这里用一个本机 HttpListener 代替：
//   Mojang 版本清单 / 版本 json / 客户端与服务端 jar / 依赖库 / 资产 / Java 运行时清单（piston-meta、piston-data、
//   libraries.minecraft.net、resources.download.minecraft.net、launchermeta），BMCLAPI 镜像（一律 404，走官方回退），
//   Fabric meta 与 maven，Forge / NeoForge 的 maven-metadata.xml 与安装器，PaperMC API，Modrinth API 与 CDN，
//   DeepSeek 对话接口（一个朴素的模型替身）。
// 启动器设了 HGL_NET_BASE=http://127.0.0.1:PORT 后，https://HOST/PATH 会请求到这里的 /HOST/PATH。
// 数据在启动时现做：jar 用 ZipArchive 生成，json 里的 sha1 / size 都是对实际字节算出来的。
// 用法：mono WebStub.exe PORT [JavaStub.exe 路径]
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

public class WebStub
{
    static readonly JavaScriptSerializer ser = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };

    readonly Dictionary<string, byte[]> files = new Dictionary<string, byte[]>();   // "host/path" -> 内容
    readonly List<Dictionary<string, object>> projects = new List<Dictionary<string, object>>();
    readonly List<Dictionary<string, object>> versions = new List<Dictionary<string, object>>();
    HttpListener listener;

    public int Port { get; private set; }

    static int Main(string[] args)
    {
        int port = args.Length > 0 ? int.Parse(args[0]) : 8765;
        string java = args.Length > 1 ? args[1] : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "JavaStub.exe");
        Start(port, java);
        Console.WriteLine("WebStub 已在 http://127.0.0.1:" + port + " 监听（HGL_NET_BASE=http://127.0.0.1:" + port + "）");
        Thread.Sleep(Timeout.Infinite);
        return 0;
    }

    public static WebStub Start(int port, string javaStubExe)
    {
        var s = new WebStub { Port = port };
        s.BuildMojang(File.ReadAllBytes(javaStubExe));
        s.BuildFabric();
        s.BuildForge();
        s.BuildPaper();
        s.BuildModrinth();
        s.listener = new HttpListener();
        s.listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
        s.listener.Start();
        new Thread(s.Loop) { IsBackground = true }.Start();
        return s;
    }

    public void Stop() { try { listener.Stop(); } catch { } }

    // ---------- 小工具 ----------

    static byte[] Utf8(string s) { return new UTF8Encoding(false).GetBytes(s); }
    static string Sha1(byte[] b) { using (var h = SHA1.Create()) return BitConverter.ToString(h.ComputeHash(b)).Replace("-", "").ToLowerInvariant(); }
    static string Key(string url) { return url.Substring("https://".Length); }

    string Put(string url, byte[] data) { files[Key(url)] = data; return url; }
    string PutJson(string url, object o) { return Put(url, Utf8(ser.Serialize(o))); }

    // {sha1, size, url}
    Dictionary<string, object> Artifact(string url, byte[] data)
    {
        Put(url, data);
        return new Dictionary<string, object> { { "sha1", Sha1(data) }, { "size", data.Length }, { "url", url } };
    }

    static byte[] Zip(params string[] nameContent)
    {
        var ms = new MemoryStream();
        using (var z = new ZipArchive(ms, ZipArchiveMode.Create, true))
            for (int i = 0; i + 1 < nameContent.Length; i += 2)
                using (var w = new StreamWriter(z.CreateEntry(nameContent[i]).Open(), new UTF8Encoding(false)))
                    w.Write(nameContent[i + 1]);
        return ms.ToArray();
    }

    static string MavenPath(string coord)
    {
        var p = coord.Split(':');
        return p[0].Replace('.', '/') + "/" + p[1] + "/" + p[2] + "/" + p[1] + "-" + p[2] + (p.Length > 3 ? "-" + p[3] : "") + ".jar";
    }

    // 带 downloads.artifact 的库
    Dictionary<string, object> Library(string baseUrl, string coord, object rules, byte[] data = null)
    {
        string path = MavenPath(coord);
        var art = Artifact(baseUrl + path, data ?? Zip("META-INF/MANIFEST.MF", "Manifest-Version: 1.0\n", coord.Replace(':', '/') + ".class", coord));
        art["path"] = path;
        var lib = new Dictionary<string, object> { { "name", coord }, { "downloads", new Dictionary<string, object> { { "artifact", art } } } };
        if (rules != null) lib["rules"] = rules;
        return lib;
    }

    static object[] OsRule(string os)
    {
        return new object[] { new Dictionary<string, object> { { "action", "allow" }, { "os", new Dictionary<string, object> { { "name", os } } } } };
    }

    // ---------- Mojang：版本清单、版本 json、jar、库、资产、Java 运行时 ----------

    void BuildMojang(byte[] javaExe)
    {
        // 资产索引
        var objects = new Dictionary<string, object>();
        foreach (string name in new[] { "minecraft/lang/zh_cn.json", "icons/icon_16x16.png", "minecraft/sounds/ambient/cave/cave1.ogg" })
        {
            byte[] data = Utf8("asset:" + name);
            string hash = Sha1(data);
            Put("https://resources.download.minecraft.net/" + hash.Substring(0, 2) + "/" + hash, data);
            objects[name] = new Dictionary<string, object> { { "hash", hash }, { "size", data.Length } };
        }
        byte[] index = Utf8(ser.Serialize(new Dictionary<string, object> { { "objects", objects } }));
        var assetIndex = Artifact("https://piston-meta.mojang.com/v1/packages/" + Sha1(index) + "/5.json", index);
        assetIndex["id"] = "5";

        // Java 运行时（windows-x64）：javaw.exe / java.exe 都是 JavaStub
        var raw = Artifact("https://piston-data.mojang.com/v1/objects/" + Sha1(javaExe) + "/java.exe", javaExe);
        byte[] release = Utf8("JAVA_VERSION=\"17.0.8\"\n");
        var rtFiles = new Dictionary<string, object>
        {
            { "bin", new Dictionary<string, object> { { "type", "directory" } } },
            { "bin/javaw.exe", RuntimeFile(raw) },
            { "bin/java.exe", RuntimeFile(raw) },
            { "release", RuntimeFile(Artifact("https://piston-data.mojang.com/v1/objects/" + Sha1(release) + "/release", release)) }
        };
        byte[] manifest = Utf8(ser.Serialize(new Dictionary<string, object> { { "files", rtFiles } }));
        var mf = Artifact("https://piston-meta.mojang.com/v1/packages/" + Sha1(manifest) + "/manifest.json", manifest);
        var winRt = new Dictionary<string, object>();
        // Only windows-x64 is listed, whereas the real Mojang runtime index also has entries for
        // other platforms.
        foreach (string comp in new[] { "java-runtime-gamma", "java-runtime-epsilon", "jre-legacy" })
            winRt[comp] = new object[] { new Dictionary<string, object> { { "manifest", mf }, { "version", new Dictionary<string, object> { { "name", "17.0.8" } } } } };
        PutJson("https://launchermeta.mojang.com/v1/products/java-runtime/2ec0cc96c44e5a76b9c8b7c39df7210883d12871/all.json",
            new Dictionary<string, object> { { "windows-x64", winRt } });

        // 依赖库：无规则 / 仅 Windows / 仅 macOS（应被跳过）
        const string lm = "https://libraries.minecraft.net/";
        var libs = new object[]
        {
            Library(lm, "com.mojang:brigadier:1.1.8", null),
            Library(lm, "org.lwjgl:lwjgl:3.3.1:natives-windows", OsRule("windows")),
            Library(lm, "org.lwjgl:lwjgl:3.3.1:natives-macos", OsRule("osx"))
        };

        // 旧版的本地库只有 downloads.classifiers，由 natives 按系统挑
        var classifiers = new Dictionary<string, object>();
        foreach (string os in new[] { "windows", "osx" })
            classifiers["natives-" + os] = ((Dictionary<string, object>)Library(lm, "org.lwjgl.lwjgl:lwjgl-platform:2.9.4:natives-" + os, null)["downloads"])["artifact"];
        var oldLibs = new List<object>(libs) { new Dictionary<string, object> { { "name", "org.lwjgl.lwjgl:lwjgl-platform:2.9.4" },
            { "natives", new Dictionary<string, object> { { "windows", "natives-windows" }, { "osx", "natives-osx" } } },
            { "downloads", new Dictionary<string, object> { { "classifiers", classifiers } } } } }.ToArray();

        var list = new List<object>();
        list.Add(Version("1.20.1", "release", 3465, true, assetIndex, libs));
        list.Add(Version("1.20.4", "release", 3700, true, assetIndex, libs));
        list.Add(Version("23w31a", "snapshot", 3575, true, assetIndex, libs));
        list.Add(Version("1.12.2", "release", 1343, false, assetIndex, oldLibs));
        list.Add(Version("a1.0.4", "old_alpha", 0, false, assetIndex, oldLibs));
        PutJson("https://piston-meta.mojang.com/mc/game/version_manifest_v2.json", new Dictionary<string, object>
        {
            { "latest", new Dictionary<string, object> { { "release", "1.20.4" }, { "snapshot", "23w31a" } } },
            { "versions", list }
        });
    }

    static Dictionary<string, object> RuntimeFile(Dictionary<string, object> raw)
    {
        return new Dictionary<string, object> { { "type", "file" }, { "downloads", new Dictionary<string, object> { { "raw", raw } } } };
    }

    // 一个版本：客户端 jar（带 version.json 的 world_version）、服务端 jar、版本 json；返回清单条目
    Dictionary<string, object> Version(string id, string type, int world, bool modern, Dictionary<string, object> assetIndex, object[] libs)
    {
        string vjson = "{\"id\":\"" + id + "\",\"name\":\"" + id + "\",\"world_version\":" + world + "}";
        byte[] client = Zip("version.json", vjson, "net/minecraft/client/main/Main.class", id);
        byte[] server = Zip("version.json", vjson, "net/minecraft/server/Main.class", id);
        var v = new Dictionary<string, object>
        {
            { "id", id }, { "type", type }, { "mainClass", "net.minecraft.client.main.Main" },
            { "assets", "5" }, { "assetIndex", assetIndex },
            { "javaVersion", new Dictionary<string, object> { { "component", modern ? "java-runtime-gamma" : "jre-legacy" }, { "majorVersion", modern ? 17 : 8 } } },
            { "downloads", new Dictionary<string, object> {
                { "client", Artifact("https://piston-data.mojang.com/v1/objects/" + Sha1(client) + "/client.jar", client) },
                { "server", Artifact("https://piston-data.mojang.com/v1/objects/" + Sha1(server) + "/server.jar", server) } } },
            { "libraries", libs }
        };
        const string args = "--username ${auth_player_name} --version ${version_name} --gameDir ${game_directory} --assetsDir ${assets_root} --assetIndex ${assets_index_name} --uuid ${auth_uuid} --accessToken ${auth_access_token} --userType ${user_type}";
        if (modern)
        {
            var game = new List<object>(args.Split(' '));
            game.Add(new Dictionary<string, object> { { "rules", new object[] { new Dictionary<string, object> { { "action", "allow" }, { "features", new Dictionary<string, object> { { "is_demo_user", true } } } } } }, { "value", "--demo" } });
            var jvm = new List<object> { new Dictionary<string, object> { { "rules", OsRule("osx") }, { "value", new object[] { "-XstartOnFirstThread" } } },
                "-Djava.library.path=${natives_directory}", "-cp", "${classpath}" };
            v["arguments"] = new Dictionary<string, object> { { "game", game }, { "jvm", jvm } };
        }
        else v["minecraftArguments"] = args;
        byte[] json = Utf8(ser.Serialize(v));
        string url = Put("https://piston-meta.mojang.com/v1/packages/" + Sha1(json) + "/" + id + ".json", json);
        // Manifest entries here lack the time and releaseTime fields that the real
        // version_manifest_v2.json includes.
        return new Dictionary<string, object> { { "id", id }, { "type", type }, { "url", url }, { "sha1", Sha1(json) } };
    }

    // ---------- Fabric ----------

    void BuildFabric()
    {
        const string meta = "https://meta.fabricmc.net/v2/versions/loader/", maven = "https://maven.fabricmc.net/";
        foreach (string mc in new[] { "1.20.1", "1.20.4", "1.12.2", "23w31a", "a1.0.4" })
        {
            var loaders = new List<object>();
            if (mc.StartsWith("1.20"))
                foreach (var lv in new[] { new object[] { "0.15.0", true }, new object[] { "0.14.22", true }, new object[] { "0.16.0-beta.1", false } })
                {
                    string v = (string)lv[0];
                    loaders.Add(new Dictionary<string, object> {
                        { "loader", new Dictionary<string, object> { { "version", v }, { "stable", lv[1] }, { "maven", "net.fabricmc:fabric-loader:" + v } } },
                        { "intermediary", new Dictionary<string, object> { { "version", mc }, { "maven", "net.fabricmc:intermediary:" + mc } } } });
                    var libList = new List<object>();
                    foreach (string coord in new[] { "net.fabricmc:fabric-loader:" + v, "net.fabricmc:intermediary:" + mc, "org.ow2.asm:asm:9.6" })
                    {
                        Put(maven + MavenPath(coord), Zip("fabric.mod.json", "{\"id\":\"" + coord + "\"}"));
                        libList.Add(new Dictionary<string, object> { { "name", coord }, { "url", maven } });
                    }
                    PutJson(meta + mc + "/" + v + "/profile/json", new Dictionary<string, object> {
                        { "id", "fabric-loader-" + v + "-" + mc }, { "inheritsFrom", mc }, { "type", "release" },
                        { "mainClass", "net.fabricmc.loader.impl.launch.knot.KnotClient" },
                        { "arguments", new Dictionary<string, object> { { "game", new object[0] }, { "jvm", new object[] { "-DFabricMcEmu= net.minecraft.client.main.Main " } } } },
                        { "libraries", libList } });
                }
            // Versions not starting with 1.20 get an empty loader list here, including the
            // snapshot 23w31a, which real Fabric meta also lists loaders for. The entries also
            // lack the launcherMeta block that the real response has.
            PutJson(meta + mc, loaders);
        }
    }

    // ---------- Forge / NeoForge ----------

    void BuildForge()
    {
        const string forge = "https://maven.minecraftforge.net/", neo = "https://maven.neoforged.net/releases/";
        // 处理器与它的 classpath（安装器 install_profile 里的库）
        byte[] tool = Zip("META-INF/MANIFEST.MF", "Manifest-Version: 1.0\r\nMain-Class: net.minecraftforge.installertools.ConsoleTool\r\n");
        var procLibs = new object[] { Library(forge, "net.minecraftforge:installertools:1.3.0", null, tool), Library(forge, "net.sf.jopt-simple:jopt-simple:5.0.4", null) };

        var forgeVers = new[] { "1.20.1-47.1.0", "1.20.1-47.2.0", "1.12.2-14.23.5.2859" };
        foreach (string fv in forgeVers)
        {
            string mc = fv.Substring(0, fv.IndexOf('-'));
            string url = forge + "net/minecraftforge/forge/" + fv + "/forge-" + fv + "-installer.jar";
            if (mc == "1.12.2") Put(url, LegacyInstaller(mc, fv));
            else Put(url, Installer(mc, "net.minecraftforge:forge:" + fv, mc + "-forge-" + fv.Substring(mc.Length + 1), forge, procLibs));
        }
        Put(forge + "net/minecraftforge/forge/maven-metadata.xml", Utf8(Metadata("net.minecraftforge", "forge", forgeVers)));

        var neoVers = new[] { "20.4.200", "20.4.237", "21.1.77" };
        foreach (string nv in neoVers)
        {
            string mc = nv.StartsWith("20.4") ? "1.20.4" : "1.21.1";
            Put(neo + "net/neoforged/neoforge/" + nv + "/neoforge-" + nv + "-installer.jar",
                Installer(mc, "net.neoforged:neoforge:" + nv, "neoforge-" + nv, neo, procLibs));
        }
        Put(neo + "net/neoforged/neoforge/maven-metadata.xml", Utf8(Metadata("net.neoforged", "neoforge", neoVers)));
    }

    static string Metadata(string group, string artifact, string[] vers)
    {
        // Lists only the versions, without the latest, release and lastUpdated elements found in
        // real Maven metadata.
        var sb = new StringBuilder("<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n<metadata>\n  <groupId>" + group + "</groupId>\n  <artifactId>" + artifact + "</artifactId>\n  <versioning>\n    <versions>\n");
        foreach (string v in vers) sb.Append("      <version>" + v + "</version>\n");
        return sb.Append("    </versions>\n  </versioning>\n</metadata>\n").ToString();
    }

    // 新格式安装器：install_profile.json（data + 处理器）、version.json、maven/ 下的加载器本体、data/client.lzma
    byte[] Installer(string mc, string coord, string versionId, string maven, object[] procLibs)
    {
        string universal = coord + ":universal";
        var bootstrap = Library(maven, "cpw.mods:bootstraplauncher:1.1.2", null);
        var uni = new Dictionary<string, object> { { "name", universal }, { "downloads", new Dictionary<string, object> { { "artifact",
            new Dictionary<string, object> { { "path", MavenPath(universal) }, { "url", "" } } } } } };
        var version = new Dictionary<string, object>
        {
            { "id", versionId }, { "inheritsFrom", mc }, { "type", "release" },
            { "mainClass", "cpw.mods.bootstraplauncher.BootstrapLauncher" },
            { "arguments", new Dictionary<string, object> { { "game", new object[] { "--launchTarget", "forgeclient" } }, { "jvm", new object[] { "-DlibraryDirectory=${library_directory}" } } } },
            { "libraries", new object[] { uni, bootstrap } }
        };
        var profile = new Dictionary<string, object>
        {
            { "spec", 1 }, { "profile", "forge" }, { "version", versionId }, { "minecraft", mc }, { "json", "/version.json" },
            { "data", new Dictionary<string, object> {
                { "BINPATCH", new Dictionary<string, object> { { "client", "/data/client.lzma" }, { "server", "/data/server.lzma" } } },
                { "MCP_VERSION", new Dictionary<string, object> { { "client", "'20230612.114412'" }, { "server", "'20230612.114412'" } } },
                { "PATCHED", new Dictionary<string, object> { { "client", "[" + coord + ":client]" }, { "server", "[" + coord + ":server]" } } } } },
            { "processors", new object[] {
                new Dictionary<string, object> { { "sides", new object[] { "client" } }, { "jar", "net.minecraftforge:installertools:1.3.0" },
                    { "classpath", new object[] { "net.sf.jopt-simple:jopt-simple:5.0.4" } },
                    { "args", new object[] { "--task", "PROCESS_MINECRAFT_JAR", "--input", "{MINECRAFT_JAR}", "--output", "{PATCHED}", "--patch", "{BINPATCH}", "--mcp", "{MCP_VERSION}", "--side", "{SIDE}", "--libs", "{LIBRARY_DIR}" } } },
                new Dictionary<string, object> { { "sides", new object[] { "server" } }, { "jar", "net.minecraftforge:serveronly:1.0" }, { "args", new object[] { "{ROOT}" } } } } },
            { "libraries", procLibs }
        };
        return Zip("install_profile.json", ser.Serialize(profile), "version.json", ser.Serialize(version),
            "maven/" + MavenPath(universal), "universal " + coord, "data/client.lzma", "binpatch client", "data/server.lzma", "binpatch server");
    }

    // 旧格式安装器（1.12.2 及更早）：install + versionInfo，universal jar 在根目录
    byte[] LegacyInstaller(string mc, string fv)
    {
        Put("https://libraries.minecraft.net/" + MavenPath("net.minecraft:launchwrapper:1.12"), Zip("net/minecraft/launchwrapper/Launch.class", "launch"));
        var info = new Dictionary<string, object>
        {
            { "id", mc + "-forge" + fv }, { "inheritsFrom", mc }, { "jar", mc }, { "type", "release" },
            { "mainClass", "net.minecraft.launchwrapper.Launch" },
            { "minecraftArguments", "--username ${auth_player_name} --version ${version_name} --gameDir ${game_directory} --assetsDir ${assets_root} --assetIndex ${assets_index_name} --uuid ${auth_uuid} --accessToken ${auth_access_token} --userType ${user_type} --tweakClass net.minecraftforge.fml.common.launcher.FMLTweaker" },
            { "libraries", new object[] {
                new Dictionary<string, object> { { "name", "net.minecraftforge:forge:" + fv }, { "url", "https://maven.minecraftforge.net/" } },
                new Dictionary<string, object> { { "name", "net.minecraft:launchwrapper:1.12" } } } }
        };
        var install = new Dictionary<string, object>
        {
            { "profileName", "forge" }, { "target", mc + "-forge" + fv }, { "path", "net.minecraftforge:forge:" + fv },
            { "version", "forge " + fv }, { "filePath", "forge-" + fv + "-universal.jar" }, { "minecraft", mc }
        };
        return Zip("install_profile.json", ser.Serialize(new Dictionary<string, object> { { "install", install }, { "versionInfo", info } }),
            "forge-" + fv + "-universal.jar", "universal forge " + fv);
    }

    // ---------- PaperMC ----------

    void BuildPaper()
    {
        const string api = "https://api.papermc.io/v2/projects/paper/versions/";
        foreach (string mc in new[] { "1.20.1", "1.20.4" })
        {
            var builds = new[] { 100, 196, 150 };   // 故意不按顺序
            PutJson(api + mc, new Dictionary<string, object> { { "project_id", "paper" }, { "version", mc }, { "builds", builds } });
            foreach (int b in builds)
            {
                string name = "paper-" + mc + "-" + b + ".jar";
                byte[] jar = Zip("version.json", "{\"id\":\"" + mc + "\",\"name\":\"" + mc + "\"}", "paper-build.txt", b.ToString());
                Put(api + mc + "/builds/" + b + "/downloads/" + name, jar);
                string sha256;
                using (var h = SHA256.Create()) sha256 = BitConverter.ToString(h.ComputeHash(jar)).Replace("-", "").ToLowerInvariant();
                // Build replies carry only build and downloads, while real PaperMC v2 build
                // responses also include fields such as time, channel and changes.
                PutJson(api + mc + "/builds/" + b, new Dictionary<string, object> { { "build", b },
                    { "downloads", new Dictionary<string, object> { { "application", new Dictionary<string, object> { { "name", name }, { "sha256", sha256 } } } } } });
            }
        }
    }

    // ---------- Modrinth ----------

    void BuildModrinth()
    {
        var chatlib = Project("chatlib", "ChatLib", "mod", "Chat library for other mods", 52000);
        var betterchat = Project("betterchat", "Better Chat", "mod", "A nicer chat screen", 810000);
        var fabricApi = Project("fabric-api", "Fabric API", "mod", "Core API for Fabric mods", 90000000);
        var faithful = Project("faithful", "Faithful 32x", "resourcepack", "Double resolution textures", 640000);
        var skylight = Project("skylight", "Skylight Shaders", "shader", "Soft lighting shader", 230000);
        var terralith = Project("terralith", "Terralith", "datapack", "New overworld terrain", 150000);
        var pack = Project("adventure", "Adventure Pack", "modpack", "A small fabric adventure modpack", 42000);

        AddVersion(chatlib, "1.0.0", "release", new[] { "1.20.1" }, new[] { "fabric" }, "2023-06-20T10:00:00Z", null, null);
        var chatlibNew = AddVersion(chatlib, "1.1.0", "release", new[] { "1.20.1", "1.20.4" }, new[] { "fabric" }, "2023-12-10T10:00:00Z", null, null);
        AddVersion(betterchat, "2.0.0", "release", new[] { "1.20.1", "1.20.4" }, new[] { "fabric" }, "2023-11-01T10:00:00Z", (string)chatlib["id"], null);
        AddVersion(betterchat, "1.9.0-forge", "beta", new[] { "1.20.1" }, new[] { "forge" }, "2023-08-01T10:00:00Z", null, null);
        AddVersion(fabricApi, "0.90.0", "release", new[] { "1.20.1", "1.20.4" }, new[] { "fabric" }, "2023-10-01T10:00:00Z", null, null);
        AddVersion(faithful, "1.20-r1", "release", new[] { "1.20.1", "1.12.2" }, new[] { "minecraft" }, "2023-07-01T10:00:00Z", null, null);
        AddVersion(skylight, "3.2", "release", new[] { "1.20.1" }, new[] { "iris", "optifine" }, "2023-09-01T10:00:00Z", null, null);
        AddVersion(terralith, "2.4.5", "release", new[] { "1.20.1" }, new[] { "datapack" }, "2023-09-15T10:00:00Z", null, null);
        // 互为必装前置的两个模组
        var twinCore = Project("twincore", "Twin Core", "mod", "Needs Twin Addon", 3000);
        var twinAddon = Project("twinaddon", "Twin Addon", "mod", "Needs Twin Core", 2000);
        AddVersion(twinCore, "1.0.0", "release", new[] { "1.20.1" }, new[] { "fabric" }, "2023-10-01T10:00:00Z", (string)twinAddon["id"], null);
        AddVersion(twinAddon, "1.0.0", "release", new[] { "1.20.1" }, new[] { "fabric" }, "2023-10-01T10:00:00Z", (string)twinCore["id"], null);

        // 整合包：files 指向 ChatLib 1.1.0，overrides/ 里带一个配置文件
        var f = (Dictionary<string, object>)((object[])chatlibNew["files"])[0];
        var index = new Dictionary<string, object>
        {
            { "formatVersion", 1 }, { "game", "minecraft" }, { "versionId", "1.0.0" }, { "name", "Adventure Pack" },
            { "files", new object[] { new Dictionary<string, object> {
                { "path", "mods/" + f["filename"] }, { "hashes", f["hashes"] }, { "downloads", new object[] { f["url"] } }, { "fileSize", f["size"] } } } },
            { "dependencies", new Dictionary<string, object> { { "minecraft", "1.20.1" }, { "fabric-loader", "0.15.0" } } }
        };
        AddVersion(pack, "1.0.0", "release", new[] { "1.20.1" }, new[] { "fabric" }, "2023-12-01T10:00:00Z", null,
            Zip("modrinth.index.json", ser.Serialize(index), "overrides/config/adventure.txt", "difficulty=hard"));
        // Forge 整合包：同样的清单，依赖 forge
        index["name"] = "Forge Adventure";
        index["dependencies"] = new Dictionary<string, object> { { "minecraft", "1.20.1" }, { "forge", "47.2.0" } };
        AddVersion(Project("forge-adventure", "Forge Adventure", "modpack", "A small forge modpack", 9000), "1.0.0", "release", new[] { "1.20.1" }, new[] { "forge" },
            "2023-12-01T10:00:00Z", null, Zip("modrinth.index.json", ser.Serialize(index)));
    }

    Dictionary<string, object> Project(string slug, string title, string type, string desc, long downloads)
    {
        var p = new Dictionary<string, object>
        {
            { "id", Sha1(Utf8(slug)).Substring(0, 8) }, { "slug", slug }, { "title", title }, { "project_type", type },
            { "author", "stub-" + slug }, { "description", desc }, { "downloads", downloads }, { "icon_url", null },
            { "game_versions", new List<object>() }
        };
        projects.Add(p);
        return p;
    }

    // 版本文件现做（jar 或 mrpack），sha1 / size 按实际字节
    Dictionary<string, object> AddVersion(Dictionary<string, object> p, string number, string type, string[] games, string[] loaders, string date, string requires, byte[] data)
    {
        string pid = (string)p["id"], vid = Sha1(Utf8(pid + number)).Substring(0, 8);
        string ext = (string)p["project_type"] == "modpack" ? ".mrpack" : (string)p["project_type"] == "mod" ? ".jar" : ".zip";
        string filename = p["slug"] + "-" + number + ext;
        if (data == null) data = Zip("fabric.mod.json", "{\"id\":\"" + p["slug"] + "\",\"version\":\"" + number + "\"}");
        var file = Artifact("https://cdn.modrinth.com/data/" + pid + "/versions/" + vid + "/" + filename, data);
        file["filename"] = filename;
        file["primary"] = true;
        // Only a sha1 hash is listed, whereas real Modrinth files also carry sha512.
        file["hashes"] = new Dictionary<string, object> { { "sha1", file["sha1"] } };
        file.Remove("sha1");
        var deps = new List<object>();
        if (requires != null) deps.Add(new Dictionary<string, object> { { "project_id", requires }, { "dependency_type", "required" } });
        var v = new Dictionary<string, object>
        {
            { "id", vid }, { "project_id", pid }, { "name", p["title"] + " " + number }, { "version_number", number },
            { "version_type", type }, { "game_versions", games }, { "loaders", loaders }, { "downloads", 1000 },
            { "date_published", date }, { "dependencies", deps }, { "files", new object[] { file } }
        };
        versions.Add(v);
        foreach (string g in games) if (!((List<object>)p["game_versions"]).Contains(g)) ((List<object>)p["game_versions"]).Add(g);
        return v;
    }

    Dictionary<string, object> FindProject(string idOrSlug)
    {
        return projects.FirstOrDefault(p => (string)p["id"] == idOrSlug || (string)p["slug"] == idOrSlug);
    }

    // /v2/search：query 匹配标题 / slug / 简介，facets 是「外层与、内层或」
    object Search(string query, string facets)
    {
        var groups = facets == null ? new ArrayList() : ser.Deserialize<ArrayList>(facets);
        var hits = new List<object>();
        foreach (var p in projects.OrderByDescending(x => (long)x["downloads"]))
        {
            string q = (query ?? "").ToLowerInvariant();
            // A plain substring filter over title, slug and description, whereas the real Modrinth
            // search is a ranked full-text search.
            if (q.Length > 0 && !((string)p["title"]).ToLowerInvariant().Contains(q) && !((string)p["slug"]).Contains(q) && !((string)p["description"]).ToLowerInvariant().Contains(q)) continue;
            bool ok = true;
            foreach (ArrayList g in groups)
                ok &= g.Cast<string>().Any(fc =>
                {
                    string k = fc.Substring(0, fc.IndexOf(':')), val = fc.Substring(fc.IndexOf(':') + 1);
                    if (k == "project_type") return (string)p["project_type"] == val;
                    if (k == "versions") return ((List<object>)p["game_versions"]).Contains(val);
                    if (k == "categories") return versions.Any(v => (string)v["project_id"] == (string)p["id"] && ((string[])v["loaders"]).Contains(val));
                    // Facet keys other than project_type, versions and categories never match
                    // here, though the real API accepts more. categories here matches only a
                    // loader named by one of the project's versions.
                    return false;
                });
            if (!ok) continue;
            hits.Add(new Dictionary<string, object> {
                { "project_id", p["id"] }, { "slug", p["slug"] }, { "title", p["title"] }, { "author", p["author"] },
                { "description", p["description"] }, { "icon_url", p["icon_url"] }, { "downloads", p["downloads"] },
                { "project_type", p["project_type"] }, { "versions", p["game_versions"] } });
        }
        // Ignores the offset, limit and index parameters that the real search accepts: every match
        // is returned sorted by downloads, and the reply always reports offset 0 and limit 30.
        return new Dictionary<string, object> { { "hits", hits }, { "offset", 0 }, { "limit", 30 }, { "total_hits", hits.Count } };
    }

    // ---------- DeepSeek 对话（模型替身） ----------

    int Chat(HttpListenerRequest req, out object reply)
    {
        string auth = req.Headers["Authorization"] ?? "";
        // Any non-empty bearer value passes here, whereas the real DeepSeek endpoint rejects keys
        // it does not recognise.
        if (auth.Trim() == "Bearer" || auth.Trim().Length == 0)
        {
            reply = new Dictionary<string, object> { { "error", new Dictionary<string, object> { { "message", "Authentication Fails, Your api key is invalid" }, { "type", "authentication_error" } } } };
            return 401;
        }
        string body;
        using (var r = new StreamReader(req.InputStream, Encoding.UTF8)) body = r.ReadToEnd();
        var root = (Dictionary<string, object>)ser.DeserializeObject(body);
        var msgs = (object[])root["messages"];
        var last = (Dictionary<string, object>)msgs[msgs.Length - 1];
        var message = new Dictionary<string, object> { { "role", "assistant" } };
        string text = last["content"] as string ?? "";
        if ((string)last["role"] == "tool") message["content"] = "工具结果：" + text;
        else
        {
            string tool = null;
            if (root.ContainsKey("tools") && root["tools"] is object[])
                foreach (Dictionary<string, object> t in (object[])root["tools"])
                {
                    string name = (string)((Dictionary<string, object>)t["function"])["name"];
                    if (text.StartsWith(name)) tool = name;
                }
            if (tool == null) message["content"] = "你说：" + text;
            else
            {
                string args = text.Substring(tool.Length).Trim();
                message["content"] = null;
                message["tool_calls"] = new object[] { new Dictionary<string, object> { { "id", "call_" + msgs.Length }, { "type", "function" },
                    { "function", new Dictionary<string, object> { { "name", tool }, { "arguments", args.Length > 0 ? args : "{}" } } } } };
            }
        }
        // Always answers with one complete JSON reply without a usage block, even when the request
        // asks to stream, whereas the real endpoint streams on request and reports token usage.
        reply = new Dictionary<string, object> { { "id", "chatcmpl-stub" }, { "object", "chat.completion" }, { "model", "deepseek-chat" },
            { "choices", new object[] { new Dictionary<string, object> { { "index", 0 }, { "message", message }, { "finish_reason", message.ContainsKey("tool_calls") ? "tool_calls" : "stop" } } } } };
        return 200;
    }

    // ---------- HTTP ----------

    void Loop()
    {
        while (listener.IsListening)
        {
            HttpListenerContext ctx;
            try { ctx = listener.GetContext(); } catch { return; }
            ThreadPool.QueueUserWorkItem(delegate { Handle(ctx); });
        }
    }

    void Handle(HttpListenerContext ctx)
    {
        int status = 200;
        byte[] data = null;
        try
        {
            string path = Uri.UnescapeDataString(ctx.Request.Url.AbsolutePath.TrimStart('/'));
            var qs = ctx.Request.QueryString;
            object reply = null;
            const string mr = "api.modrinth.com/v2/";
            if (path == "api.deepseek.com/v1/chat/completions") status = Chat(ctx.Request, out reply);
            else if (path == mr + "search") reply = Search(qs["query"], qs["facets"]);
            else if (path == mr + "projects") reply = ser.Deserialize<string[]>(qs["ids"]).Select(FindProject).Where(p => p != null).ToList();
            else if (path.StartsWith(mr + "project/") && path.EndsWith("/version"))
            {
                var p = FindProject(path.Substring((mr + "project/").Length).Split('/')[0]);
                if (p == null) status = 404;
                else reply = versions.Where(v => (string)v["project_id"] == (string)p["id"]).ToList();
            }
            else if (path == mr + "version_file" && ctx.Request.HttpMethod == "POST" || path.StartsWith(mr + "version_file/"))
            {
                string body, hash = path.Substring((mr + "version_file").Length).TrimStart('/');   // GET version_file/{sha1}
                using (var r = new StreamReader(ctx.Request.InputStream, Encoding.UTF8)) body = r.ReadToEnd();
                if (hash.Length == 0) hash = (string)((Dictionary<string, object>)ser.DeserializeObject(body))["hash"];
                // Matches only sha1 and ignores any algorithm query parameter, whereas the real
                // API also looks files up by sha512.
                reply = versions.FirstOrDefault(v => ((object[])v["files"]).Cast<Dictionary<string, object>>()
                    .Any(f => (string)((Dictionary<string, object>)f["hashes"])["sha1"] == hash));
                if (reply == null) status = 404;
            }
            else if (!files.TryGetValue(path, out data)) status = 404;
            if (reply != null) data = Utf8(ser.Serialize(reply));
            if (status == 404 && data == null) data = Utf8("{\"error\":\"not_found\"}");
        }
        catch (Exception ex) { status = 500; data = Utf8(ex.ToString()); }
        try
        {
            ctx.Response.StatusCode = status;
            ctx.Response.ContentLength64 = data.Length;
            ctx.Response.OutputStream.Write(data, 0, data.Length);
            ctx.Response.Close();
        }
        catch { }
    }
}
