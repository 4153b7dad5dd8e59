/*
 * Routes page switches to one settable Handler; Go reads it once and does nothing when none is
 * set.
 */
using System;

namespace HugeLauncher.Ui.Pages {
    internal static class Navigator {
        public static Action<string, object> Handler;
        public static void Go(string pageKey) { Go(pageKey, null); }
        public static void Go(string pageKey, object param) {
            Action<string, object> h = Handler;
            if (h != null) h(pageKey, param);
        }
    }
}
