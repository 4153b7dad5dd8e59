using System;
using System.Windows.Controls;

namespace HugeLauncher.Ui.Pages
{
    // 所有页面的基类：由主窗口的导航创建一次，进入时先设 NavParam 再调 OnEnter。
    internal abstract class PageBase : Grid
    {
        public static Config Cfg;

        // 主窗口挂上：提示条、启动游戏
        public static Action<string> ToastHandler;
        public static Action<string> LaunchHandler;

        public object NavParam { get; set; }

        public virtual void OnEnter() { }
        public virtual void OnLeave() { }

        // 任意线程可调用
        public static void Toast(string message)
        {
            // Copying the delegate to a local first means that if the handler is cleared between
            // the null test and the call, no NullReferenceException results.
            var h = ToastHandler;
            if (h != null) h(message);
        }

        // "" = 当前选中版本
        public static void RequestLaunch(string versionId)
        {
            // Same local copy as Toast; with no handler attached the request is silently dropped.
            var h = LaunchHandler;
            if (h != null) h(versionId);
        }
    }
}
