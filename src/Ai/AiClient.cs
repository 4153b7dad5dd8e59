/*
 * Sends one chat-completion request, made of a message list and a tool list, to an OpenAI-style
 * endpoint and turns the reply into an AiResponse. Chat builds and posts the JSON body and logs
 * the request and response. ExplainWebError turns HTTP failures into Chinese text meant for the
 * player. Parse then takes the first choice's text and tool calls from the raw reply. Each failure
 * on the request or parse path reaches the caller as a plain Exception whose message is shown as
 * it is.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Web.Script.Serialization;

namespace HugeLauncher.Ai
{
    /// <summary>
    /// 一次对话请求的返回：要么纯文本（AI 直接回答了用户），要么一组工具调用（AI 要执行动作）。
    /// </summary>
    class AiToolCall { public string Id; public string Name; public string Arguments; }
    /// <summary>
    /// Content can be null when the model answers only with tool calls.
    /// </summary>
    class AiResponse
    {
        public string Content;                              // AI 的文字回复（可能为空）
        /// <summary>
        /// Created empty up front so callers can loop over it without a null check; Parse only
        /// appends to it.
        /// </summary>
        public readonly List<AiToolCall> ToolCalls = new List<AiToolCall>();
    }

    /// <summary>
    /// DeepSeek API 的极简客户端。
    /// 请求体用 JavaScriptSerializer 序列化，响应的解析靠 <see cref="Json"/>。
    /// </summary>
    internal static class AiClient
    {
        /// <summary>
        /// MaxJsonLength is raised to int.MaxValue so that long conversation histories don't exceed
        /// the serializer's default length limit.
        /// </summary>
        static readonly JavaScriptSerializer ser = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };

        /// <summary>
        /// 发一条对话请求。失败会抛出带中文解释的异常 —— UI 只负责把它显示出来。
        /// </summary>
        public static AiResponse Chat(string endpoint, string apiKey,
                                      List<Dictionary<string, object>> messages,
                                      List<Dictionary<string, object>> tools)
        {
            // A null or empty endpoint falls back to the default base URL.
            if (string.IsNullOrEmpty(endpoint)) endpoint = "https://api.deepseek.com/v1";
            var body = new Dictionary<string, object>();
            body["model"] = "deepseek-chat";
            body["messages"] = messages;
            body["tools"] = tools;
            // "auto" lets the model choose between replying with text and calling one of the
            // supplied tools.
            body["tool_choice"] = "auto";
            byte[] payload = Encoding.UTF8.GetBytes(ser.Serialize(body));

            // TrimEnd makes "…/v1/" and "…/v1" both produce exactly one slash before
            // "chat/completions".
            string url = endpoint.TrimEnd('/') + "/chat/completions";
            HglLog.Write("AI 请求: " + url + "（消息 " + messages.Count + " 条）");

            string responseText;
            try
            {
                var req = (HttpWebRequest)WebRequest.Create(url);
                req.Method = "POST";
                req.ContentType = "application/json";
                req.Headers["Authorization"] = "Bearer " + apiKey;
                req.UserAgent = "HugeGoingLauncher/3.0";
                // Timeout bounds the connect and GetResponse calls, while ReadWriteTimeout bounds
                // writing the body and reading the reply.
                req.Timeout = 30000;          // AI 生成可能较慢，留足时间
                req.ReadWriteTimeout = 30000;
                // A null Proxy bypasses the system proxy, and any error from setting it is
                // ignored.
                try { req.Proxy = null; } catch { } // 直连，不走代理

                using (var s = req.GetRequestStream()) s.Write(payload, 0, payload.Length);
                using (var resp = req.GetResponse())
                using (var r = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
                    responseText = r.ReadToEnd();
                HglLog.Write("AI 响应: " + responseText.Length + " 字节 | "
                    + (responseText.Length > 200 ? responseText.Substring(0, 200) : responseText));
            }
            catch (WebException we)
            {
                HglLog.Write("AI 请求失败: " + we.Status + " / " + we.Message);
                // The WebException catch comes first so that the HTTP status and error body can be
                // turned into a specific message, while any other exception gets a generic
                // connection message.
                throw new Exception(ExplainWebError(we));
            }
            catch (Exception ex)
            {
                throw new Exception("连接 AI 服务失败：" + ex.Message);
            }

            // Parsing is kept apart from the network try block so that a malformed reply gets its
            // own message, and Parse's own "no choices/message" errors are wrapped the same way.
            try
            {
                return Parse(responseText);
            }
            catch (Exception ex)
            {
                throw new Exception("AI 返回的数据无法解析：" + ex.Message);
            }
        }

        /// <summary>
        /// 把 HTTP 错误翻译成玩家看得懂的中文。401 单独提示检查 API Key。
        /// </summary>
        static string ExplainWebError(WebException we)
        {
            // The error body is read on a best-effort basis; if reading fails, body stays null and
            // the generic message at the end is used.
            string body = null;
            try
            {
                if (we.Response != null)
                    using (var r = new StreamReader(we.Response.GetResponseStream(), Encoding.UTF8))
                        body = r.ReadToEnd();
            }
            catch { }

            var hr = we.Response as HttpWebResponse;
            // The code is "HTTP 401"-style when a response exists, or else the WebExceptionStatus
            // name, such as "Timeout".
            string code = hr != null ? "HTTP " + (int)hr.StatusCode : we.Status.ToString();
            if (body != null)
            {
                try
                {
                    // Expects {"error":{"message":…}}; any other shape throws here, is swallowed,
                    // and falls through to the generic message.
                    var d = Json.Parse(body);                       // 错误体是 JSON
                    string msg = Json.Str(Json.Obj(d["error"]), "message");
                    if (!string.IsNullOrEmpty(msg))
                    {
                        // A 250-character message becomes its first 200 characters plus "...".
                        if (msg.Length > 200) msg = msg.Substring(0, 200) + "...";
                        // The 401 hint is only reached when the body carried a message; a 401
                        // without a parsable body gets the generic text.
                        if (hr != null && hr.StatusCode == HttpStatusCode.Unauthorized)
                            return "API Key 无效或已过期（401），请到 设置 → 启动器设置 检查。";
                        return "AI 服务返回错误（" + code + "）：" + msg;
                    }
                }
                catch { }
            }
            return "连接 AI 服务失败（" + code + "），请检查网络与 API 端点设置。";
        }

        /// <summary>
        /// Requires a non-empty "choices" array whose first element is an object holding a
        /// "message" object, and throws otherwise; only choices[0] is used.
        /// </summary>
        static AiResponse Parse(string text)
        {
            var root = Json.Parse(text);
            object choicesObj;
            if (!root.TryGetValue("choices", out choicesObj))
                throw new Exception("响应里没有 choices");
            var choices = Json.Arr(choicesObj);
            if (choices == null || choices.Count == 0) throw new Exception("响应里没有 choices");

            var choice = Json.Obj(choices[0]);
            if (choice == null) throw new Exception("响应里没有 message");
            object msgObj;
            if (!choice.TryGetValue("message", out msgObj)) throw new Exception("响应里没有 message");
            var msg = Json.Obj(msgObj);
            if (msg == null) throw new Exception("响应里没有 message");
            var resp = new AiResponse { Content = Json.Str(msg, "content") };

            object tcObj;
            // "tool_calls" is optional, and when it is absent ToolCalls stays empty.
            var tcs = msg.TryGetValue("tool_calls", out tcObj) ? Json.Arr(tcObj) : null;
            if (tcs != null)
            {
                foreach (object tcVal in tcs)
                {
                    var tcm = Json.Obj(tcVal);
                    // Entries that are not objects, or that lack an object "function", are skipped
                    // silently rather than failing the whole reply.
                    if (tcm == null) continue;
                    object fnObj;
                    if (!tcm.TryGetValue("function", out fnObj)) continue;
                    var fn = Json.Obj(fnObj);
                    if (fn == null) continue;
                    resp.ToolCalls.Add(new AiToolCall
                    {
                        Id = Json.Str(tcm, "id"),
                        Name = Json.Str(fn, "name"),
                        Arguments = Json.Str(fn, "arguments") ?? "{}"
                    });
                }
            }
            return resp;
        }
    }
}
