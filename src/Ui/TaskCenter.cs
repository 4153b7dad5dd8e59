/*
 * Tracks download tasks and their steps for display. Register puts a task at the head of the
 * shared Tasks list and hands back a reporter delegate. Each StepEvent given to that delegate
 * updates the matching TaskStep under a lock on the task, and Complete marks the task finished.
 * Overall sums progress and speed over unfinished tasks. Every change raises Changed on the thread
 * that made it, after the locks are released, so UI subscribers must switch threads themselves
 * when reporting runs elsewhere.
 */
using System;
using System.Collections.Generic;

namespace HugeLauncher.Ui
{
    internal class TaskStep
    {
        public int          Index;
        public string       Name  = "";
        public long         Cur;
        public long         Total;
        public double       Mbps;
        /// <summary>
        /// Step state as OnSink sets it: 1 while running, 2 after a successful StepDone, 3 after a
        /// failed one.
        /// </summary>
        public int          State;
        public string       Error = "";
    }

    internal class DownloadTaskItem
    {
        public List<TaskStep> Steps     = new List<TaskStep>();
        public string         Name;
        public bool           Finished;
        public bool           Failed;
        public string         FailMessage = "";
        public DateTime       StartTime  = DateTime.Now;
        /// <summary>
        /// Averages completion over steps: a succeeded step counts 1, a running step counts
        /// Cur/Total capped at 1, and any other step counts 0. Three steps, one done, one at 50 of
        /// 200 and one failed, give (1 + 0.25 + 0) / 3 ≈ 0.42. A finished task reports 1, or 0 if
        /// Failed.
        /// </summary>
        public double         Progress
        {
            get
            {
                if (Finished) return Failed ? 0 : 1;
                if (Steps.Count == 0) return 0;
                double sum = 0;
                foreach (var s in Steps)
                {
                    if (s.State == 2) sum += 1;
                    else if (s.State == 1 && s.Total > 0) sum += Math.Min(1, (double)s.Cur / s.Total);
                }
                return sum / Steps.Count;
            }
        }
        /// <summary>
        /// Sums the speed of running steps only; finished steps keep their last Mbps but are left
        /// out.
        /// </summary>
        public double TotalMbps
        {
            get
            {
                double sum = 0;
                foreach (var s in Steps) if (s.State == 1) sum += s.Mbps;
                return sum;
            }
        }
    }

    internal static class TaskCenter
    {
        public static event Action Changed;
        private static void Fire() { var h = Changed; if (h != null) h(); }

        public static List<DownloadTaskItem> Tasks = new List<DownloadTaskItem>();

        public static Action<StepEvent> Register(string name)
        {
            var item = new DownloadTaskItem { Name = name };
            lock (Tasks) { Tasks.Insert(0, item); }
            Fire();
            return delegate(StepEvent e) { OnSink(item, e); };
        }

        public static void Complete(DownloadTaskItem item, bool success, string message)
        {
            lock (item)
            {
                item.Finished = true;
                item.Failed = !success;
                // The success argument overrides any Failed flag set earlier by a failed step.
                // FailMessage is replaced only on failure with a non-empty message; otherwise the
                // step's message stays.
                if (!success && !string.IsNullOrEmpty(message)) item.FailMessage = message;
            }
            Fire();
        }

        public static DownloadTaskItem FindByReporter(Action<StepEvent> reporter)
        {
            return null;
        }

        private static void OnSink(DownloadTaskItem item, StepEvent e)
        {
            lock (item)
            {
                switch (e.EventKind)
                {
                    case StepEvent.Kind.StepStart:
                        TaskStep s = null;
                        // Starting an index that already exists reuses its step and resets the
                        // counters and error. A new index is added and the list re-sorted, so
                        // Steps stays in ascending Index order whatever order the starts arrive
                        // in.
                        foreach (var x in item.Steps) if (x.Index == e.StepIndex) { s = x; break; }
                        if (s == null)
                        {
                            s = new TaskStep { Index = e.StepIndex };
                            item.Steps.Add(s);
                            item.Steps.Sort(delegate(TaskStep a, TaskStep b) { return a.Index - b.Index; });
                        }
                        s.Name = e.StepName;
                        s.State = 1;
                        s.Cur = 0; s.Total = 0;
                        s.Error = "";
                        break;
                    case StepEvent.Kind.StepProgress:
                        // Progress or done events for an index that never had a StepStart match
                        // nothing and are dropped.
                        foreach (var s2 in item.Steps)
                            if (s2.Index == e.StepIndex)
                            {
                                s2.Cur = e.Current;
                                s2.Total = e.Total;
                                s2.Mbps = e.MbPerSec;
                            }
                        break;
                    case StepEvent.Kind.StepDone:
                        foreach (var s2 in item.Steps)
                            if (s2.Index == e.StepIndex)
                            {
                                s2.State = e.Success ? 2 : 3;
                                s2.Error = e.Message;
                                if (!e.Success) { item.Failed = true; item.FailMessage = e.Message; }
                            }
                        break;
                }
            }
            Fire();
        }

        public static void Overall(out double progress, out double mbps, out int remainingFiles)
        {
            double p = 0, m = 0; int rem = 0; int n = 0;
            // Takes the Tasks lock and then each task's lock; this is the only place both are
            // held. Register takes only the list lock, and OnSink and Complete take only the task
            // lock, so no path takes them in the opposite order.
            lock (Tasks)
            {
                foreach (var t in Tasks)
                {
                    if (t.Finished) continue;
                    n++;
                    lock (t)
                    {
                        p += t.Progress;
                        m += t.TotalMbps;
                        foreach (var s in t.Steps)
                            if (s.State == 1 && s.Total > 0) rem += (int)(s.Total - s.Cur);
                    }
                }
            }
            // With no unfinished task the overall progress is 1, not 0.
            progress = n > 0 ? p / n : 1;
            mbps = m;
            remainingFiles = rem;
        }
    }
}
