/*
 * Starts the real program and checks how it exits. One test invokes the non-public Main through
 * reflection; a WinForms timer inspects the visible form inside Main's message loop and then
 * presses Escape twice to quit. The other tests check the double-click and double-Escape exits,
 * the edge-click and single-click hints, the 1.8-second window and the stricter press count under
 * a strict control.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using ExamClock.SharedCore;
using Xunit;

namespace ExamClock.Tests
{
    public class StartAndExitTests
    {
        [Fact]
        public void Start_runs_the_core_and_shows_the_full_screen_clock_with_fresh_settings()
        {
            ClockDriver.ResetState();
            // A stub core script touches a marker file, which shows whether startup launched it.
            ClockDriver.WriteScript(ClockDriver.PathOf("ExamClock.Core.exe"), "touch '" + ClockDriver.PathOf("core_started.txt") + "'");
            string seenTime = null, seenHint = null;
            bool fullScreen = false, settingsEntry = false;
            Exception failure = null;
            // The Forms timer fires on the UI thread inside the loop that Main starts, polling
            // every 300 ms until a visible clock form exists.
            var timer = new Timer { Interval = 300 };
            timer.Tick += delegate
            {
                var form = Application.OpenForms.OfType<ExamClockForm>().FirstOrDefault(item => item.Visible);
                if (form == null)
                {
                    return;
                }
                // Stopped first, so the inspection runs once.
                timer.Stop();
                try
                {
                    var clock = ClockDriver.Attach(form);
                    fullScreen = form.Bounds == Screen.PrimaryScreen.Bounds && form.FormBorderStyle == FormBorderStyle.None;
                    settingsEntry = clock.Has("toggle_settings");
                    seenTime = (string)clock.Call("CurrentTimeText");
                    object hint = clock.Call("GetHintInfo", new object[] { null });
                    seenHint = (string)hint.GetType().GetProperty("Text").GetValue(hint);
                    // Pressed inside Application.Run's own loop, which must see the quit that closing the form posts.
                    clock.Call("ProcessCmdKey", new Message(), Keys.Escape);
                    clock.Call("ProcessCmdKey", new Message(), Keys.Escape);
                }
                catch (Exception error)
                {
                    failure = error;
                    // Disposing the form lets Main return, so the failure is reported instead of
                    // the run hanging.
                    Application.OpenForms.OfType<ExamClockForm>().First().Dispose();
                }
            };
            timer.Start();

            // Blocks until the form closes through the Escape presses or the dispose above.
            typeof(ExamClockForm).Assembly.GetType("ExamClock.Program").GetMethod("Main", BindingFlags.Static | BindingFlags.NonPublic).Invoke(null, null);

            Assert.Null(failure);
            // The core may be started asynchronously, so the test waits up to 2 seconds for the
            // marker.
            ClockDriver.Pump(2, () => File.Exists(ClockDriver.PathOf("core_started.txt")));
            Assert.True(File.Exists(ClockDriver.PathOf("core_started.txt")), "the Core was not started");
            Assert.True(fullScreen);
            Assert.True(settingsEntry);
            // The displayed time must be within 5 seconds of the local clock.
            Assert.True(Math.Abs((DateTime.Parse(seenTime) - DateTime.Now).TotalSeconds) < 5, seenTime);
            Assert.Equal("双击退出考试时钟", seenHint);
            LocalSettings settings = JsonHelper.ReadFromFile<LocalSettings>(ClockDriver.SettingsPath);
            Assert.Equal("exam", settings.theme_mode);
            // Fresh settings receive a device code of three groups of four drawn from A–Z and 2–9.
            Assert.Matches("^[A-Z2-9]{4}-[A-Z2-9]{4}-[A-Z2-9]{4}$", settings.device_code);
        }

        [Fact]
        public void Exit_takes_two_clicks_within_the_window_and_explains_edge_and_single_clicks()
        {
            using (var clock = new ClockDriver())
            {
                // A click at x = 4 counts as too close to the edge and only shows a hint.
                clock.ClickAt(new Point(4, 500));
                Assert.Equal("你点的太靠边了~", clock.Get<string>("localExitHintText"));

                clock.ClickAt(new Point(900, 500));
                // A lone click turns into the double-click hint within 2.2 seconds.
                ClockDriver.Pump(2.2, () => clock.Get<string>("localExitHintText") == "双击就退出了！");
                Assert.Equal("双击就退出了！", clock.Get<string>("localExitHintText"));
                Assert.False(clock.Closed);

                clock.ClickAt(new Point(900, 500));
                // Two clicks 20 pixels apart, in quick succession, count as a double click and
                // exit.
                clock.ClickAt(new Point(920, 520));
                Assert.True(clock.Closed);
            }

            using (var clock = new ClockDriver())
            {
                clock.Key(Keys.Escape);
                clock.Key(Keys.Escape);
                Assert.True(clock.Closed);
            }
        }

        [Fact]
        public void Exit_by_escape_needs_the_second_press_within_1_8_seconds_and_strict_mode_ten_within_3()
        {
            using (var clock = new ClockDriver())
            {
                clock.Key(Keys.Escape);
                // Waiting 1.9 seconds exceeds the 1.8-second window, so the next press starts a
                // new count.
                ClockDriver.Pump(1.9);
                clock.Key(Keys.Escape);
                Assert.False(clock.Closed);
            }

            // A strict control valid for ten minutes.
            string strict = "{\"display_title\":\"期末考试\",\"strict_mode\":true,\"control_mode\":\"strict\",\"active_until_ts\":" + DateTimeOffset.UtcNow.AddMinutes(10).ToUnixTimeSeconds() + "}";
            using (var clock = new ClockDriver(null, "control_runtime.json", strict))
            {
                // Under strict mode the edge hint is not shown.
                clock.ClickAt(new Point(4, 500));
                Assert.NotEqual("你点的太靠边了~", clock.Get<string>("localExitHintText"));
                // Eight presses leave the clock open, and the ninth closes it.
                for (int i = 0; i < 8; i++)
                {
                    clock.Key(Keys.Escape);
                }
                Assert.False(clock.Closed);
                clock.Key(Keys.Escape);
                Assert.True(clock.Closed);
            }

            using (var clock = new ClockDriver(null, "control_runtime.json", strict))
            {
                for (int i = 0; i < 9; i++)
                {
                    clock.Key(Keys.Escape);
                }
                // After nine presses, a 3.1-second pause resets the count, so one more press does
                // not close.
                ClockDriver.Pump(3.1);
                clock.Key(Keys.Escape);
                Assert.False(clock.Closed);
            }
        }
    }
}
