using System;
using System.Collections.Generic;
using System.Windows;

namespace HugeLauncher.Ai
{
    /// <summary>界面控件名 → 控件，供 AI 史蒂夫看向对应控件。</summary>
    internal static class UiMap
    {
        static readonly Dictionary<string, Func<FrameworkElement>> map = new Dictionary<string, Func<FrameworkElement>>();

        public static void Register(string key, Func<FrameworkElement> getter)
        {
            // Registering an existing key replaces its earlier getter.
            lock (map) map[key] = getter;
        }

        /// <summary>未注册、取值失败或取到 null 都返回 null。</summary>
        public static FrameworkElement Find(string key)
        {
            Func<FrameworkElement> g;
            lock (map) { if (!map.TryGetValue(key, out g)) return null; }
            // The getter is called outside the lock, so a slow getter does not block Register.
            try { return g(); }
            catch { return null; }
        }
    }
}
