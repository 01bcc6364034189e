using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using ExamClock.SharedCore;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ExamClock.Tests
{
    /// <summary>
    /// Drives the real ExamClockForm as a user does: it paints the form, clicks the regions it drew, presses keys and
    /// answers the modal dialogs. All tests share the program's folder (the test output folder), so they run one at a time.
    /// </summary>
    internal sealed class ClockDriver : IDisposable
    {
        /// <summary>
        /// Private and static members alike, since the tests reach into the form's fields and
        /// methods by name.
        /// </summary>
        private const BindingFlags AnyMember = BindingFlags.Instance | BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public;
        public static readonly string BaseDir = AppDomain.CurrentDomain.BaseDirectory;
        public static readonly string SettingsPath = PathOf("考试时钟设置.txt");
        public static readonly string OpenedLog = PathOf("opened_by_desktop.txt");

        /// <summary>
        /// Every file a test may leave behind in the shared folder; each new driver deletes them
        /// all first.
        /// </summary>
        private static readonly string[] StateFiles =
        {
            "考试时钟设置.txt", "control_runtime.json", "control_sync_state.json", "core_status.json", "ai_usage.json", "pending_update.json",
            "update_success.json", "version.json", "developer_trigger.txt", "ExamClock.Core.exe", "ExamClock.Updater.exe", "served_group.json",
            "served_log.txt", "opened_by_desktop.txt", "updater_calls.txt", "core_started.txt"
        };

        static ClockDriver()
        {
            // The desktop's opener: notes what it was given.
            string desktopBin = PathOf("desktop-bin");
            Directory.CreateDirectory(desktopBin);
            // The fake opener appends each argument to OpenedLog, which tests poll for.
            WriteScript(Path.Combine(desktopBin, "xdg-open"), "echo \"$1\" >> '" + OpenedLog + "'");
            // Put first on PATH so it is found before any real opener; ':' is the Unix separator.
            Environment.SetEnvironmentVariable("PATH", desktopBin + ":" + Environment.GetEnvironmentVariable("PATH"));
            // The group list and update log are fetched from local files as file: URIs, so tests
            // control what is served.
            Environment.SetEnvironmentVariable("EXAMCLOCK_GROUP_JSON_URL", new Uri(PathOf("served_group.json")).AbsoluteUri);
            Environment.SetEnvironmentVariable("EXAMCLOCK_UPDATE_LOG_URL", new Uri(PathOf("served_log.txt")).AbsoluteUri);
            Environment.SetEnvironmentVariable("EXAMCLOCK_AI_URL", AssistantService.Url);
        }

        public ClockDriver(Action<LocalSettings> preset = null, params string[] files)
        {
            ResetState(preset);
            // Files come as name/content pairs; a trailing name with no content is ignored.
            for (int i = 0; i + 1 < files.Length; i += 2)
            {
                File.WriteAllText(PathOf(files[i]), files[i + 1]);
            }
            Form = new ExamClockForm();
            Form.Show();
            // Lets the form finish loading before the test begins.
            Pump(0.2);
        }

        private ClockDriver(ExamClockForm form)
        {
            Form = form;
        }

        public ExamClockForm Form { get; private set; }

        public LocalSettings Settings
        {
            // Read from disk each time, so tests see what the program saved rather than what it
            // holds in memory.
            get { return JsonHelper.ReadFromFile<LocalSettings>(SettingsPath); }
        }

        public bool Closed
        {
            // Hidden counts as closed too, since exiting may hide the form without disposing it.
            get { return Form.IsDisposed || !Form.Visible; }
        }

        public static ClockDriver Attach(ExamClockForm form)
        {
            return new ClockDriver(form);
        }

        public static string PathOf(string name)
        {
            return Path.Combine(BaseDir, name);
        }

        public static void ResetState(Action<LocalSettings> preset = null)
        {
            foreach (string name in StateFiles)
            {
                File.Delete(PathOf(name));
            }
            if (preset != null)
            {
                var settings = LocalSettings.CreateDefault();
                preset(settings);
                JsonHelper.WriteToFile(SettingsPath, settings);
            }
        }

        public static void WriteScript(string path, string body)
        {
            File.WriteAllText(path, "#!/bin/sh\n" + body + "\n");
            Process.Start("chmod", "+x '" + path + "'").WaitForExit();
        }

        public static void Pump(double seconds, Func<bool> until = null)
        {
            DateTime end = DateTime.UtcNow.AddSeconds(seconds);
            do
            {
                Application.DoEvents();
                Thread.Sleep(5);
            }
            while (DateTime.UtcNow < end && (until == null || !until()));
        }

        public Bitmap Paint()
        {
            var bitmap = new Bitmap(Form.ClientSize.Width, Form.ClientSize.Height);
            Form.DrawToBitmap(bitmap, new Rectangle(Point.Empty, bitmap.Size));
            return bitmap;
        }

        public List<ClickRegion> Regions
        {
            get
            {
                // The form rebuilds clickRegions while painting, so a paint is forced first to
                // match the current screen.
                Paint().Dispose();
                // Copied so a later paint cannot change the list the caller is reading.
                return new List<ClickRegion>(Get<List<ClickRegion>>("clickRegions"));
            }
        }

        public bool Has(string action, string payload = null)
        {
            return Regions.Any(region => region.Action == action && (payload == null || region.Payload == payload));
        }

        public void Click(string action, string payload = null)
        {
            // The region added last wins, so one drawn over another is the one clicked; throws if
            // none matches.
            ClickRegion region = Regions.Last(item => item.Action == action && (payload == null || item.Payload == payload));
            ClickAt(new Point((int)(region.Rect.X + region.Rect.Width / 2f), (int)(region.Rect.Y + region.Rect.Height / 2f)));
        }

        public void ClickAt(Point point)
        {
            Call("OnMouseDown", new MouseEventArgs(MouseButtons.Left, 1, point.X, point.Y, 0));
            Pump(0.05);
        }

        public void OpenTab(string tab)
        {
            if (!Get<bool>("settingsVisible"))
            {
                Click("toggle_settings");
            }
            Click("tab", tab);
        }

        public void Key(Keys key)
        {
            // Sent straight to the form's key handling with an empty message, as if the key had
            // been pressed.
            typeof(ExamClockForm).GetMethod("ProcessCmdKey", AnyMember).Invoke(Form, new object[] { new Message(), key });
            Pump(0.05);
        }

        public void PressNumpad(params string[] numpadKeys)
        {
            foreach (string key in numpadKeys)
            {
                Click("numpad_key", key);
            }
        }

        public T Get<T>(string field)
        {
            // A wrong field name makes GetField return null and the call throw.
            return (T)typeof(ExamClockForm).GetField(field, AnyMember).GetValue(Form);
        }

        public void Set(string field, object value)
        {
            typeof(ExamClockForm).GetField(field, AnyMember).SetValue(Form, value);
        }

        public object Call(string method, params object[] args)
        {
            // Overloads are told apart only by parameter count, so the first with that count is
            // used.
            MethodInfo info = typeof(ExamClockForm).GetMethods(AnyMember).First(item => item.Name == method && item.GetParameters().Length == args.Length);
            return info.Invoke(Form, args);
        }

        /// <summary>
        /// Runs <paramref name="act"/> and answers, in order, each modal dialog that it opens; returns what each dialog said.
        /// </summary>
        public static List<string> Answering(Action act, params Action<Form>[] answers)
        {
            var seen = new List<Form>();
            var said = new List<string>();
            using (var timer = new System.Windows.Forms.Timer { Interval = 100 })
            {
                // The timer runs on the UI thread, so it keeps firing while act is blocked inside
                // a modal dialog's loop.
                timer.Tick += delegate
                {
                    foreach (Form dialog in Application.OpenForms.Cast<Form>().Where(item => item.Modal && item.Visible && !seen.Contains(item)).ToList())
                    {
                        seen.Add(dialog);
                        said.Add(Describe(dialog));
                        // Dialogs beyond the given answers are still described but left for the
                        // test to close.
                        if (seen.Count <= answers.Length)
                        {
                            answers[seen.Count - 1](dialog);
                        }
                    }
                };
                timer.Start();
                act();
                // Waits up to 30 seconds for every expected dialog, then a little longer so
                // closing and saving can finish.
                Pump(30, () => seen.Count >= answers.Length);
                Pump(0.3);
            }
            return said;
        }

        public static void Press(Form dialog, DialogResult result)
        {
            // Setting DialogResult on a modal form closes it with that result.
            dialog.DialogResult = result;
        }

        public static void Click(Form dialog, string buttonText)
        {
            AllControls(dialog).OfType<Button>().First(button => button.Text == buttonText).PerformClick();
        }

        public static string Describe(Form dialog)
        {
            var texts = new List<string> { dialog.Text };
            for (Type type = dialog.GetType(); type != typeof(Form) && type != null; type = type.BaseType)
            {
                // String fields of the dialog's own classes, stopping at Form, so messages held in
                // fields count as said.
                texts.AddRange(type.GetFields(AnyMember).Where(field => field.FieldType == typeof(string)).Select(field => (string)field.GetValue(dialog)));
            }
            foreach (Control control in AllControls(dialog))
            {
                texts.Add(control.Text);
                var list = control as CheckedListBox;
                if (list != null)
                {
                    // List items are bracketed so tests can pick them out of the '|'-joined text.
                    texts.AddRange(list.Items.Cast<string>().Select(item => "[" + item + "]"));
                }
            }
            return string.Join("|", texts.Where(text => !string.IsNullOrEmpty(text)));
        }

        public static IEnumerable<Control> AllControls(Control parent)
        {
            // Depth first, each parent before its children.
            foreach (Control child in parent.Controls)
            {
                yield return child;
                foreach (Control inner in AllControls(child))
                {
                    yield return inner;
                }
            }
        }

        public void Dispose()
        {
            if (!Form.IsDisposed)
            {
                // The program's own exit, which also stops the form's timers.
                Call("ExitApp");
                // ExitApp does not always dispose the form, so it is disposed here too.
                Form.Dispose();
            }
            Pump(0.05);
        }
    }
}
