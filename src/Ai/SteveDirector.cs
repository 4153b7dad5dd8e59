using System;
using System.Collections.Generic;
using System.Threading;
using System.Windows;
using HugeLauncher.Ui;
using HugeLauncher.Ui.Pages;

namespace HugeLauncher.Ai
{
    /// <summary>AI 史蒂夫剧本里的一步：说话 / 挥手 / 跳页 / 看向控件 / 干活 / 等待 / 盯着看。</summary>
    internal class ScriptStep
    {
        /// <summary>
        /// Only Say, Run and Wait read Text or Condition; which other fields matter depends on the
        /// kind.
        /// </summary>
        public enum Kind { Say, Swing, Navigate, LookAt, Run, Wait, Watch }

        public Kind StepKind { get; private set; }
        /// <summary>
        /// Written on the worker thread, so read it only after the script has finished.
        /// </summary>
        public string Result { get; internal set; }     // Run 步骤的返回文本或异常信息
        internal Func<string> Text;
        internal string PageKey;
        internal object Param;
        internal Func<FrameworkElement> Target;
        internal Func<bool> Condition;
        internal int TimeoutMs;

        public static ScriptStep Say(string text) { return SayFunc(() => text); }
        public static ScriptStep SayFunc(Func<string> text) { return new ScriptStep { StepKind = Kind.Say, Text = text }; }
        public static ScriptStep DoSwing() { return new ScriptStep { StepKind = Kind.Swing }; }
        public static ScriptStep Navigate(string pageKey, object param = null) { return new ScriptStep { StepKind = Kind.Navigate, PageKey = pageKey, Param = param }; }
        public static ScriptStep LookAt(Func<FrameworkElement> target) { return new ScriptStep { StepKind = Kind.LookAt, Target = target }; }
        public static ScriptStep Run(Func<string> action) { return new ScriptStep { StepKind = Kind.Run, Text = action }; }
        public static ScriptStep Wait(Func<bool> condition, int timeoutMs) { return new ScriptStep { StepKind = Kind.Wait, Condition = condition, TimeoutMs = timeoutMs }; }
        public static ScriptStep Watch(Func<FrameworkElement> target, Func<bool> done, int timeoutMs) { return new ScriptStep { StepKind = Kind.Watch, Target = target, Condition = done, TimeoutMs = timeoutMs }; }
    }

    /// <summary>剧本导演：在后台线程按顺序演完剧本，界面动作回到 UI 线程做。一次只演一个剧本。</summary>
    internal static class SteveDirector
    {
        // 由主窗口设置
        public static Func<string, FrameworkElement> PageFinder;
        public static Func<FrameworkElement> FloatBall;
        public static Func<FrameworkElement> LaunchButton;
        public static SteveView Steve;
        public static Action<string> Bubble;      // 史蒂夫旁的气泡，null 文本 = 收起

        static readonly object playLock = new object();
        static volatile bool cancelled;

        /// <summary>
        /// Each call starts its own background thread. playLock lets only one script act at a time,
        /// so a later call waits until the current one ends.
        /// </summary>
        public static void Play(List<ScriptStep> steps, Action<bool> onFinished)
        {
            var th = new Thread(delegate()
            {
                bool wasCancelled;
                lock (playLock)
                {
                    // Reset inside the lock, so a Cancel aimed at the previous script cannot stop
                    // this one before its first step.
                    cancelled = false;
                    SetMode(SteveMode.Acting);
                    try { PlaySteps(steps); }
                    catch (Exception ex) { HglLog.Write("剧本异常: " + ex.Message); }
                    // Read before leaving the lock, because the next queued script resets the flag
                    // as soon as it gets the lock.
                    wasCancelled = cancelled;
                    SetMode(SteveMode.Idle);
                    OnUi(() => { if (Bubble != null) Bubble(null); });
                }
                // Runs on the worker thread, outside the lock. It is not on the UI thread.
                if (onFinished != null) onFinished(wasCancelled);
            });
            th.IsBackground = true;
            th.Start();
        }

        /// <summary>点击史蒂夫打断剧本。</summary>
        public static void Cancel() { cancelled = true; }

        static void PlaySteps(List<ScriptStep> steps)
        {
            foreach (var s in steps)
            {
                if (cancelled) return;
                switch (s.StepKind)
                {
                    case ScriptStep.Kind.Say:
                        // The text is produced when this step is reached, so it can include Result
                        // values from earlier Run steps.
                        string text = s.Text();
                        OnUi(() => { if (Bubble != null) Bubble(text); });
                        // 900 ms plus 40 ms per character, capped at 3500 ms. For example, 20
                        // characters pause 1700 ms, and 65 or more pause 3500 ms.
                        Pause(Math.Min(3500, 900 + 40 * (text ?? "").Length));
                        break;
                    case ScriptStep.Kind.Swing:
                        OnUi(() => { if (Steve != null) Steve.Swing(); });
                        Pause(400);
                        break;
                    case ScriptStep.Kind.Navigate:
                        OnUi(() => Navigator.Go(s.PageKey, s.Param));
                        Pause(350);
                        break;
                    case ScriptStep.Kind.LookAt:
                        Gaze(s.Target);
                        Pause(500);
                        break;
                    case ScriptStep.Kind.Run:
                        // The action runs on the worker thread, not the UI thread. If it throws,
                        // its message is shown and the rest of the script is skipped.
                        try { s.Result = s.Text(); }
                        catch (Exception ex)
                        {
                            // 干活失败：结束剧本，由史蒂夫说出原因
                            s.Result = ex.Message;
                            OnUi(() => { if (Bubble != null) Bubble(ex.Message); });
                            Pause(Math.Min(3500, 900 + 40 * ex.Message.Length));
                            return;
                        }
                        break;
                    case ScriptStep.Kind.Wait:
                    case ScriptStep.Kind.Watch:
                        // Polls every 150 ms until the condition holds, Cancel is called, or the
                        // timeout passes. A timeout does not stop the script; the next step still
                        // runs.
                        var until = DateTime.Now.AddMilliseconds(s.TimeoutMs);
                        while (!cancelled && DateTime.Now < until)
                        {
                            bool ok = false;
                            // A condition that throws counts as not yet met.
                            try { ok = s.Condition(); } catch { }
                            if (ok) break;
                            // Watch re-aims the gaze on every poll, so Steve follows a target that
                            // moves.
                            if (s.StepKind == ScriptStep.Kind.Watch) Gaze(s.Target);
                            Thread.Sleep(150);
                        }
                        break;
                }
            }
        }

        static void Gaze(Func<FrameworkElement> target)
        {
            OnUi(() =>
            {
                FrameworkElement el = null;
                // If the getter throws or returns null, Steve does not move.
                try { el = target(); } catch { }
                if (el != null && Steve != null) Steve.AiGazeToControlPoint(el);
            });
        }

        static void SetMode(SteveMode m) { OnUi(() => { if (Steve != null) Steve.Mode = m; }); }

        // 可被 Cancel 打断的停顿
        static void Pause(int ms)
        {
            // Sleeps in 50 ms slices so Cancel takes effect within about 50 ms. Times round up to
            // the next slice (350 gives 7 slices), and 0 or less does not sleep.
            for (int t = 0; t < ms && !cancelled; t += 50) Thread.Sleep(50);
        }

        static void OnUi(Action a)
        {
            var app = Application.Current;
            // With no Application, the action runs on the calling thread. Invoke is synchronous,
            // so the worker waits for the UI action to finish.
            if (app == null || app.Dispatcher.CheckAccess()) a();
            else app.Dispatcher.Invoke(a);
        }
    }
}
