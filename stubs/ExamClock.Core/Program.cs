// Stand-in for ExamClock.Core.exe, the background program that runs beside ExamClock (控制同步、智能启动、防Seewo屏保).
// It is not this repository's program: it only keeps the files that the clock reads up to date, so the clock's own code runs.
// - core_status.json: status green and its text;
// - control_sync_state.json: last_fetch_success = true, every other field kept as found;
// - developer_trigger.txt: taken up (read and removed), and noted in the status text.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

namespace ExamClock.CoreStandIn
{
    internal static class Program
    {
        private static void Main()
        {
            if (IsAnotherInstanceRunning())
            {
                return;
            }

            string baseDir = AppDomain.CurrentDomain.BaseDirectory;
            string statusText = "核心程序运行中（替身）";
            while (true)
            {
                string triggerPath = Path.Combine(baseDir, "developer_trigger.txt");
                if (File.Exists(triggerPath))
                {
                    string trigger = File.ReadAllText(triggerPath).Trim();
                    File.Delete(triggerPath);
                    statusText = "核心程序运行中（替身），已收到触发：" + trigger;
                }

                Write(Path.Combine(baseDir, "core_status.json"), new Dictionary<string, object>
                {
                    { "status", "green" },
                    { "status_text", statusText },
                    { "pending_validation", false }
                });

                string syncPath = Path.Combine(baseDir, "control_sync_state.json");
                Dictionary<string, object> sync = null;
                try
                {
                    sync = new JavaScriptSerializer().DeserializeObject(File.ReadAllText(syncPath)) as Dictionary<string, object>;
                }
                catch (Exception)
                {
                }
                sync = sync ?? new Dictionary<string, object>();
                if (!Equals(sync.ContainsKey("last_fetch_success") ? sync["last_fetch_success"] : null, true))
                {
                    sync["last_fetch_success"] = true;
                    Write(syncPath, sync);
                }

                Thread.Sleep(2000);
            }
        }

        private static void Write(string path, object value)
        {
            string text = new JavaScriptSerializer().Serialize(value);
            if (!File.Exists(path) || File.ReadAllText(path) != text)
            {
                File.WriteAllText(path, text, new UTF8Encoding(false));
            }
        }

        // Mono names a process started through the shell "mono-sgen", so the clock's own check by process name
        // does not see a running Core: look for another ExamClock.Core.exe on the command lines instead.
        private static bool IsAnotherInstanceRunning()
        {
            if (!Directory.Exists("/proc"))
            {
                return false;
            }

            string self = Path.Combine("/proc", System.Diagnostics.Process.GetCurrentProcess().Id.ToString());
            return Directory.GetDirectories("/proc").Where(dir => dir != self && char.IsDigit(Path.GetFileName(dir)[0])).Any(dir =>
            {
                try
                {
                    return File.ReadAllText(Path.Combine(dir, "cmdline")).Split('\0').Any(arg => arg.EndsWith("ExamClock.Core.exe", StringComparison.Ordinal));
                }
                catch (Exception)
                {
                    return false;
                }
            });
        }
    }
}
