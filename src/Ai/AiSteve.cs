/*
 * Runs one chat turn at a time against a remote model that can call launcher tools. Send checks
 * the config and starts a background thread. On that thread Run adds the user text to a shared
 * static history. It then asks AiClient.Chat again and again, passing the rebuilt system prompt,
 * the history and the tool schemas. Each answer either becomes the final reply or is stored with
 * its tool calls and their results before the next request. Tools that need approval raise
 * ConfirmationRequested and block the worker until Confirm is called. Tool scripts are handed to
 * SteveDirector and awaited. Progress goes to the UI through static events, raised from Run on the
 * worker thread.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace HugeLauncher.Ai
{
    /// <summary>H史的对话大脑：把消息发给模型，执行它点名的工具，把结果喂回去，循环直到出结论。</summary>
    internal static class AiSteve
    {
        public static event Action<string> ReplyReceived;
        public static event Action<string,string> ToolStarting;
        public static event Action<string,string> ToolFinished;
        public static event Action<string> ErrorOccurred;
        public static event Action<string> ConfirmationRequested;
        public static event Action TurnFinished;
        public static event EventHandler ConfigChanged;

        /// <summary>
        /// Each round is one model request. If all six rounds ask for tools, the turn ends with a
        /// canned "let's continue" reply instead of a model answer.
        /// </summary>
        private const int MaxToolRounds = 6;

        /// <summary>
        /// Set under sync in Send, cleared without a lock in Run's finally block, and read by Busy.
        /// </summary>
        private static volatile bool busy;
        private static bool confirmAnswered;
        private static bool confirmResult;

        /// <summary>
        /// Send checks this for null, but Run reads Cfg again on every round, so a config swapped
        /// mid-turn takes effect on the next request.
        /// </summary>
        public static Config Cfg = null;
        /// <summary>
        /// Conversation history without the system prompt; it persists across turns, and every
        /// access locks the list itself.
        /// </summary>
        private static readonly List<Dictionary<string, object>> messages = new List<Dictionary<string, object>>();
        private static readonly object sync = new object();
        private static readonly object confirmSync = new object();

        public static bool Busy { get { return busy; } }

        public static void NotifyConfigChanged() { var h = ConfigChanged; if (h != null) h(null, EventArgs.Empty); }

        public static void Confirm(bool agree)
        {
            // An answer given while nobody is waiting only sets the flags, and WaitConfirmation
            // resets them on entry, so an early answer is discarded.
            lock (confirmSync) { confirmResult = agree; confirmAnswered = true; Monitor.PulseAll(confirmSync); }
        }

        private static bool WaitConfirmation(int timeoutMs)
        {
            lock (confirmSync)
            {
                confirmAnswered = false; confirmResult = false;
                // Monitor.Wait releases confirmSync while waiting, which lets Confirm take the
                // lock and pulse.
                if (!confirmAnswered) Monitor.Wait(confirmSync, timeoutMs);
                // On timeout confirmAnswered is still false, so a silent user counts as a refusal.
                return confirmAnswered && confirmResult;
            }
        }

        public static void Send(string text)
        {
            if (string.IsNullOrWhiteSpace(text)) return;
            HglLog.Write("H史 收到消息: " + text);
            Config cfg = Cfg;
            // Rejections still raise TurnFinished, so the UI sees the same ending as for a
            // completed turn.
            if (cfg == null || !cfg.AiEnabled) { HglLog.Write("H史 拒绝: AI 未开启"); Fire(ErrorOccurred, "AI 史蒂夫还没开启，到 设置 → 启动器设置 里打开「开启AI史蒂夫」吧。"); FireTurnFinished(); return; }
            if (string.IsNullOrWhiteSpace(cfg.AiApiKey)) { HglLog.Write("H史 拒绝: 未配置 API Key"); Fire(ErrorOccurred, "还没有填 API Key 呢，到 设置 → 启动器设置 → AI 史蒂夫 里填上 DeepSeek 的 Key 就能聊了。"); FireTurnFinished(); return; }

            // Checking and setting busy under one lock lets only one turn run. A second Send gets
            // an error plus TurnFinished, and busy stays true for the running turn.
            lock (sync) { if (busy) { HglLog.Write("H史 拒绝: 上一轮还在进行"); Fire(ErrorOccurred, "我还在想上一件事，等我一下下…"); FireTurnFinished(); return; } busy = true; }

            string userText = text.Trim();
            // Send returns immediately; as a background thread, the worker does not keep the
            // process alive.
            var t = new Thread(delegate() { Run(userText); });
            t.IsBackground = true;
            t.Start();
        }

        /// <summary>
        /// Goes through Send unchanged, so the text is stored with the "user" role and faces the
        /// same checks.
        /// </summary>
        public static void SendSystem(string text) { Send(text); }

        private static void Run(string userText)
        {
            try
            {
                lock (messages) { messages.Add(Msg("user", userText)); TrimHistory(); }

                for (int round = 0; round < MaxToolRounds; round++)
                {
                    HglLog.Write("H史 第 " + (round + 1) + " 轮请求开始");
                    // BuildMessages snapshots the history on every round, so each request includes
                    // the tool results of the round before.
                    AiResponse r = AiClient.Chat(Cfg.AiEndpoint, Cfg.AiApiKey, BuildMessages(), AiTools.SchemasForApi());
                    HglLog.Write("H史 第 " + (round + 1) + " 轮响应: 文本 " + (r.Content == null ? 0 : r.Content.Length) + " 字，工具调用 " + r.ToolCalls.Count + " 个");

                    if (r.ToolCalls.Count == 0)
                    {
                        string reply = (r.Content ?? "").Trim();
                        // A placeholder replaces empty model text, so neither the history nor the
                        // UI gets a blank reply.
                        if (reply.Length == 0) reply = "（H史走神了，什么也没说）";
                        lock (messages) { messages.Add(Msg("assistant", reply)); TrimHistory(); }
                        Fire(ReplyReceived, reply);
                        return;
                    }

                    // 把 assistant 的"决定调用工具"这条消息原样写回历史，tool 结果才有地方挂靠
                    var assistantTurn = new Dictionary<string, object>();
                    assistantTurn["role"] = "assistant";
                    assistantTurn["content"] = r.Content ?? "";
                    // Each entry has the shape id, type "function", function{name, arguments};
                    // arguments stay the raw string the model sent.
                    var toolCallsJson = new List<Dictionary<string, object>>();
                    foreach (AiToolCall tc in r.ToolCalls)
                    {
                        var fn = new Dictionary<string, object>();
                        fn["name"] = tc.Name;
                        fn["arguments"] = tc.Arguments;
                        var call = new Dictionary<string, object>();
                        call["id"] = tc.Id;
                        call["type"] = "function";
                        call["function"] = fn;
                        toolCallsJson.Add(call);
                    }
                    assistantTurn["tool_calls"] = toolCallsJson;

                    // Tools run while this lock is held, including a confirmation wait of up to
                    // two minutes and script playback, so any other access to messages waits
                    // meanwhile.
                    lock (messages)
                    {
                        messages.Add(assistantTurn);
                        foreach (AiToolCall tc in r.ToolCalls)
                        {
                            string result = ExecuteTool(tc);
                            var tm = Msg("tool", result);
                            // tool_call_id ties each result to the call id stored in the assistant
                            // turn just above.
                            tm["tool_call_id"] = tc.Id;
                            messages.Add(tm);
                        }
                        TrimHistory();
                    }
                }
                // Reached only when every round ended in tool calls.
                Fire(ReplyReceived, "这件事步骤有点多，我先做到这里。你接着说，我接着来。");
            }
            catch (Exception ex)
            {
                HglLog.Write("H史 对话异常: " + ex);
                Fire(ErrorOccurred, ex.Message);
            }
            finally
            {
                // busy is cleared before TurnFinished fires, so a handler can call Send again at
                // once.
                busy = false;
                FireTurnFinished();
            }
        }

        /// <summary>
        /// An unknown tool, unparsable or null arguments and a refusal all become text that goes
        /// back to the model as the tool message. ToolStarting and ToolFinished bracket every call.
        /// </summary>
        private static string ExecuteTool(AiToolCall call)
        {
            HglLog.Write("H史 工具调用: " + call.Name + " 参数 " + call.Arguments);
            Fire2(ToolStarting, call.Name, call.Arguments);
            string result = null;
            AiTool tool = AiTools.Find(call.Name);
            if (tool == null) { result = "没有叫 " + call.Name + " 的工具"; }
            else
            {
                Dictionary<string, object> args = null;
                // A parse exception and a null parse result produce different messages; the second
                // applies only if no error text was set.
                try { args = Json.Parse(call.Arguments); } catch { result = "工具参数无法解析"; }
                if (args == null && result == null) result = "工具参数为空";
                if (args != null)
                {
                    bool gate = tool.NeedConfirm;
                    // If the NeedConfirmIf predicate throws, confirmation is required.
                    if (!gate && tool.NeedConfirmIf != null) { try { gate = tool.NeedConfirmIf(args); } catch { gate = true; } }
                    if (gate)
                    {
                        string prompt = tool.ConfirmText != null ? tool.ConfirmText(args) : "我要执行「" + tool.Name + "」，可以吗？";
                        Fire(ConfirmationRequested, prompt);
                        // 120000 ms is two minutes; a timeout is treated like a "no".
                        if (!WaitConfirmation(120000)) result = "用户拒绝了这次操作";
                        else result = PlayToolScript(tool, args);
                    }
                    else result = PlayToolScript(tool, args);
                }
            }
            Fire2(ToolFinished, call.Name, result);
            return result;
        }

        /// <summary>把工具构造的脚本交给导演执行，等到导演报告结束。</summary>
        private static string PlayToolScript(AiTool tool, Dictionary<string, object> args)
        {
            List<ScriptStep> steps;
            // Exceptions from BuildScript are returned as text rather than thrown.
            try { steps = tool.BuildScript(args); }
            catch (Exception ex) { return "准备操作失败：" + ex.Message; }
            if (steps == null || steps.Count == 0) return "该工具没有可执行的步骤";

            var done = new ManualResetEvent(false);
            bool cancelled = false;
            SteveDirector.Play(steps, delegate(bool c) { cancelled = c; try { done.Set(); } catch {} });
            // There is no timeout, so the worker blocks until SteveDirector invokes the callback.
            // cancelled is written before Set, so it is visible after WaitOne.
            done.WaitOne();

            var reports = new List<string>();
            // Only Run-kind steps with a non-null Result are reported. For example, results "A"
            // and "B" with cancellation give "操作被用户打断。已完成的部分：A\nB".
            foreach (ScriptStep s in steps) if (s.StepKind == ScriptStep.Kind.Run && s.Result != null) reports.Add(s.Result);
            string r = reports.Count > 0 ? string.Join("\n", reports.ToArray()) : "操作没有产出结果";
            if (cancelled) r = "操作被用户打断。" + (reports.Count > 0 ? "已完成的部分：" + r : "");
            return r;
        }

        private static Dictionary<string, object> Msg(string role, string content) { Dictionary<string, object> m = new Dictionary<string, object>(); m["role"] = role; m["content"] = content; return m; }

        private static List<Dictionary<string, object>> BuildMessages()
        {
            List<Dictionary<string, object>> list = new List<Dictionary<string, object>>();
            // The system prompt is rebuilt for each request so it reflects the current config,
            // versions and servers. It is never stored in the history, so trimming cannot drop it.
            list.Add(Msg("system", SystemPrompt()));
            lock (messages) { list.AddRange(messages); }
            return list;
        }

        /// <summary>控制历史长度：超过 20 条从头砍。tool 消息不能单独留，会被整条去掉。</summary>
        private static void TrimHistory()
        {
            // The caller must hold the messages lock. Example: with 21 entries, where the second
            // and third are an assistant tool_calls turn and its tool result, all three go and 18
            // remain. Trimming can empty the list if only tool-related entries are left.
            while (messages.Count > 20)
            {
                messages.RemoveAt(0);
                while (messages.Count > 0)
                {
                    Dictionary<string, object> m = messages[0];
                    string role = Json.Str(m, "role");
                    // An assistant turn that carries tool_calls counts as tool-related, so a call
                    // and its results are dropped together.
                    bool toolish = role == "tool" || (role == "assistant" && m.ContainsKey("tool_calls"));
                    if (!toolish)
                    {
                        break;
                    }
                    messages.RemoveAt(0);
                }
            }
        }

        /// <summary>系统提示：H史是谁、启动器状态、用多大篇幅回话。</summary>
        private static string SystemPrompt()
        {
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            sb.Append("你是 H史，驻在 Huge Going Launcher（HGL，一个 Minecraft 启动器）底层的 AI 助手史蒂夫。")
              .Append("语气简洁友好，中文回复。硬性要求：回复不超过 100 字；推荐/列表最多 5 项，每项只报名字；")
              .Append("详情不要一次倒出来，让用户追问再分段给。")
              .Append("你能通过工具真实操作启动器：搜索/安装模组资源、下载和启动游戏、开关服务器、调整内存与主题色、读取并修复崩溃。")
              .Append("下载/安装等重操作工具会先向用户确认，你只需正常调用。")
              .Append("不要假装执行了没有工具支持的事情；做不到的事直接说明。")
              .Append("工具报告找不到资源或版本时，照实说 HGL 没查到，不要猜原因或找借口。");
            sb.Append("\n\n当前启动器状态：");
            Config cfg = Cfg;
            if (cfg != null)
            {
                sb.Append("\n玩家名：").Append(cfg.Username);
                sb.Append("\n游戏内存：").Append(cfg.MemoryMb).Append(" MB");
                sb.Append("\n主题色：").Append(cfg.Theme);
                sb.Append("\n当前选中版本：").Append(string.IsNullOrEmpty(cfg.VersionId) ? "（未选择）" : cfg.VersionId);
            }
            // If reading versions or servers throws, that line is left out and the prompt still
            // builds.
            try
            {
                List<string> vs = GameCore.GetInstalledVersions();
                sb.Append("\n已安装版本：").Append(vs.Count == 0 ? "（无）" : string.Join("、", vs.ToArray()));
            }
            catch { }
            try
            {
                List<string> names = ServerCore.GetInstances();
                if (names.Count == 0) sb.Append("\n服务器实例：（无）");
                else
                {
                    var parts = new List<string>();
                    // Each instance name is tagged running or stopped from
                    // ServerManager.IsRunning.
                    foreach (string n in names) parts.Add(n + (HugeLauncher.Ui.ServerManager.IsRunning(n) ? "(运行中)" : "(已停止)"));
                    sb.Append("\n服务器实例：").Append(string.Join("、", parts.ToArray()));
                }
            }
            catch { }
            return sb.ToString();
        }

        /// <summary>
        /// Handlers run synchronously on the calling thread, using the event's delegate as it was
        /// when passed in.
        /// </summary>
        private static void Fire(Action<string> h, string s) { if (h != null) h(s); }
        private static void Fire2(Action<string, string> h, string a, string b) { if (h != null) h(a, b); }
        private static void FireTurnFinished() { Action h = TurnFinished; if (h != null) h(); }
    }
}
