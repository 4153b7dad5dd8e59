/*
 * Describes the progress of install and download jobs as immutable events, built only through the
 * four factory methods. Each factory sets the fields that belong to its Kind and leaves the rest
 * at their defaults, so a Log event carries only Message, with StepIndex 0.
 */
using System;

namespace HugeLauncher
{
    // 安装 / 下载任务的步骤事件（任务中心与 CLI 日志共用）
    internal class StepEvent
    {
        public enum Kind { StepStart, StepProgress, StepDone, Log }

        public Kind EventKind { get; private set; }
        public int StepIndex { get; private set; }
        public string StepName { get; private set; }
        /// <summary>
        /// For download steps, Current and Total are the finished and total file counts that
        /// DownloadPool callbacks report.
        /// </summary>
        public long Current { get; private set; }
        public long Total { get; private set; }
        public double MbPerSec { get; private set; }
        public bool Success { get; private set; }
        public string Message { get; private set; }

        public static StepEvent Start(int stepIndex, string stepName)
        {
            return new StepEvent { EventKind = Kind.StepStart, StepIndex = stepIndex, StepName = stepName };
        }
        public static StepEvent Prog(int stepIndex, long current, long total, double mbPerSec)
        {
            return new StepEvent { EventKind = Kind.StepProgress, StepIndex = stepIndex, Current = current, Total = total, MbPerSec = mbPerSec };
        }
        /// <summary>
        /// In the loader installers, message is null on success and holds the error text on
        /// failure.
        /// </summary>
        public static StepEvent Done(int stepIndex, bool success, string message)
        {
            return new StepEvent { EventKind = Kind.StepDone, StepIndex = stepIndex, Success = success, Message = message };
        }
        public static StepEvent LogLine(string message)
        {
            return new StepEvent { EventKind = Kind.Log, Message = message };
        }
    }

    // 开服任务的步骤序号
    internal static class ServerSteps
    {
        public const int CoreQuery = 0;
        public const int CoreDownload = 1;
    }

    // 启动器自己的可读错误
    internal class HglException : Exception
    {
        public HglException(string message) : base(message) { }
    }
}
