/*
 * Starts the clock window after making sure a separate core process is running, launching it from
 * the UI's own folder when no process of that name exists. A thread-pool task then tries to set a
 * named system event that the core is expected to own, so the window opens without waiting on it.
 */
using System;
using System.Threading;
using System.Diagnostics;                 // 用于启动 Core
using System.Windows.Forms;

namespace ExamClock
{
    static class Program
    {
        /// <summary>
        /// The core process must create an event under this exact name, or every open attempt
        /// fails.
        /// </summary>
        private const string ImmediateControlSyncSignalName = "ExamClock.Core.ImmediateControlSync";

        [STAThread]
        static void Main()
        {
            StartCoreIfNeeded();   // 先拉起 Core（幂等：已运行则不重复启动）
            RequestCoreImmediateSyncAsync();

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new ExamClockForm());
        }

        private static void RequestCoreImmediateSyncAsync()
        {
            ThreadPool.QueueUserWorkItem(_ =>
            {
                // Up to 8 tries, 250 ms apart (about 2 seconds), gives a just-launched core time
                // to create the event; failures are swallowed.
                for (int attempt = 0; attempt < 8; attempt++)
                {
                    try
                    {
                        using (var signal = EventWaitHandle.OpenExisting(ImmediateControlSyncSignalName))
                        {
                            signal.Set();
                            // A single successful Set ends the retries.
                            return;
                        }
                    }
                    catch
                    {
                    }

                    Thread.Sleep(250);
                }
            });
        }

        /// <summary>
        /// 检测 ExamClock.Core.exe 是否已在运行；如果没有则尝试拉起。
        /// 说明：
        /// - 进程名采用 "ExamClock.Core"（不带 .exe）；
        /// - 从 UI 所在目录加载 Core。
        /// </summary>
        private static void StartCoreIfNeeded()
        {
            try
            {
                // 若已在运行则直接返回（避免重复拉起）
                var running = Process.GetProcessesByName("ExamClock.Core");
                // Any process with this name counts, whatever folder it runs from.
                if (running != null && running.Length > 0) return;

                // 与 UI exe 处于同一文件夹
                string baseDir = AppDomain.CurrentDomain.BaseDirectory;
                string corePath = System.IO.Path.Combine(baseDir, "ExamClock.Core.exe");

                // If the executable is missing, the sync task simply runs out of attempts.
                if (!System.IO.File.Exists(corePath))
                {
                    // 环境未就绪：此处不抛异常，避免启动时直接挂掉。
                    return;
                }

                var psi = new ProcessStartInfo
                {
                    FileName = corePath,
                    WorkingDirectory = baseDir,
                    UseShellExecute = true
                };
                Process.Start(psi);
            }
            catch
            {
                // 静默处理防止启动崩溃。
            }
        }
    }
}
