using System;
using System.Collections.Generic;

namespace HugeLauncher.Ai
{
    /// <summary>
    /// H史能调用的一个工具：名字 + 简介 + 参数 schema + 真正的实现。
    /// </summary>
    internal class AiTool
    {
        /// <summary>
        /// ExecuteTool looks tools up by this name. A call naming no matching tool gets an error
        /// string as its result and nothing is executed.
        /// </summary>
        public string Name;
        /// <summary>给模型看的功能说明。</summary>
        public string Description;
        /// <summary>工具参数 schema，结构与 OpenAI function calling 一致。</summary>
        public Dictionary<string, object> Schema;
        /// <summary>为 true 时执行前会先向用户确认。</summary>
        public bool NeedConfirm;
        /// <summary>按参数决定是否需确认；NeedConfirm 为 false 且此项不为 null 时才会使用，出错时按需确认处理。</summary>
        public Func<Dictionary<string, object>, bool> NeedConfirmIf;
        /// <summary>确认弹窗上展示给用户的文字。</summary>
        public Func<Dictionary<string, object>, string> ConfirmText;
        /// <summary>构造要交给导演执行的动作列表。</summary>
        public Func<Dictionary<string, object>, List<ScriptStep>> BuildScript;
    }
}
