/*
 * Tests the clock's update check, deferred update, update log download and feedback prompt by
 * driving the app through ClockDriver. The updater executable is replaced by a shell script that
 * appends its arguments to updater_calls.txt and then runs a chosen tail, so each test checks both
 * the exact command line the app sent and how the app reacts to the script's exit code. Exit 0 is
 * taken as up to date. Exit 20, after copying a pending_update.json into place, makes the app
 * offer the update.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using ExamClock.SharedCore;
using Xunit;

namespace ExamClock.Tests
{
    public class UpdateTests
    {
        /// <summary>
        /// Pending-update payload the fake updater stages. The offer dialog is expected to quote
        /// its short_version and update_message.
        /// </summary>
        private const string Ready = "{\"files\":[\"ExamClock.exe\"],\"version_label\":\"考试时钟2.5.4 (24) 20260701\",\"short_version\":\"2.5.4\",\"update_message\":\"修复若干问题\"}";
        /// <summary>
        /// Every run of the fake updater adds one line here, so tests read the last line to see the
        /// most recent call.
        /// </summary>
        private static readonly string Calls = ClockDriver.PathOf("updater_calls.txt");

        /// <summary>
        /// Writes the fake updater: log the arguments, then run `then`, for example "exit 0" or the
        /// tail from ReadyUpdater.
        /// </summary>
        private static void Updater(string then)
        {
            ClockDriver.WriteScript(ClockDriver.PathOf("ExamClock.Updater.exe"), "echo \"$@\" >> '" + Calls + "'\n" + then);
        }

        /// <summary>
        /// Stages the payload beside the app and returns a script tail that copies it to
        /// pending_update.json before exiting with 20. The app therefore finds a pending update
        /// right after the prepare run.
        /// </summary>
        private static string ReadyUpdater()
        {
            File.WriteAllText(ClockDriver.PathOf("ready.json"), Ready);
            return "cp '" + ClockDriver.PathOf("ready.json") + "' '" + ClockDriver.PathOf("pending_update.json") + "'\nexit 20";
        }

        [Fact]
        public void Check_update_says_up_to_date_or_offers_the_update_to_defer_or_apply_on_the_chosen_channel()
        {
            using (var clock = new ClockDriver())
            {
                clock.OpenTab("关于");
                // Before any check has run, the last-check text is the placeholder.
                Assert.Equal("暂无", clock.Call("FormatLastUpdateCheckText"));
                Updater("exit 0");
                var said = ClockDriver.Answering(() => clock.Click("check_update_now"), dialog => ClockDriver.Press(dialog, DialogResult.OK));
                Assert.Contains("当前已是最新版本。", said.Single());
                // A manual check runs the updater in prepare mode with the main exe path, the
                // current build (23), the channel (release by default) and --manual.
                Assert.Equal("--prepare --main-exe " + Application.ExecutablePath + " --current-build 23 --channel release --manual", File.ReadAllLines(Calls).Last());
                // After a check, the last-check text becomes a timestamp shaped like yyyy-MM-dd
                // HH:mm.
                Assert.Matches(@"^\d{4}-\d{2}-\d{2} \d{2}:\d{2}$", (string)clock.Call("FormatLastUpdateCheckText"));

                // Switching the channel shows a notice and persists "beta" in settings. The next
                // check is expected to pass that channel.
                said = ClockDriver.Answering(() => clock.Click("set_update_channel", "beta"), dialog => ClockDriver.Press(dialog, DialogResult.OK));
                Assert.Contains("beta版本可抢先体验新功能", said.Single());
                Assert.Equal("beta", clock.Settings.update_channel);

                Updater(ReadyUpdater());
                // Choosing to defer keeps the clock open and writes tomorrow's date as
                // defer_until_date into pending_update.json.
                said = ClockDriver.Answering(() => clock.Click("check_update_now"), dialog => ClockDriver.Click(dialog, "推迟一天"));
                Assert.Contains("发现2.5.4新版本！", said.Single());
                Assert.Contains("修复若干问题", said.Single());
                Assert.EndsWith("--channel beta --manual", File.ReadAllLines(Calls).Last());
                Assert.Equal(DateTime.Now.Date.AddDays(1).ToString("yyyy-MM-dd"), JsonHelper.ReadFromFile<PendingUpdateInfo>(ClockDriver.PathOf("pending_update.json")).defer_until_date);
                Assert.False(clock.Closed);

                // Choosing the fast update launches the updater with --apply and the main exe
                // path, then closes the clock. Pump waits up to 3 seconds for the close.
                ClockDriver.Answering(() => clock.Click("check_update_now"), dialog => ClockDriver.Click(dialog, "3秒极速更新"));
                ClockDriver.Pump(3, () => clock.Closed);
                Assert.True(clock.Closed);
                Assert.Equal("--apply --main-exe " + Application.ExecutablePath, File.ReadAllLines(Calls).Last());
            }
        }

        [Fact]
        public void Check_update_is_off_in_development_mode_and_reports_a_missing_or_failing_updater_or_one_that_does_not_start()
        {
            // Each case gives a file created at start, an updater script (null means none is
            // written) and the expected message. A version.json switches on development mode. A
            // failing exit code such as 3 is reported as a failed check.
            var cases = new[] { Tuple.Create("version.json", "exit 0", "当前处于开发模式，已禁用更新"), Tuple.Create("no-updater", (string)null, "未找到更新程序。"), Tuple.Create("x", "exit 3", "检查更新失败。") };
            foreach (var item in cases)
            {
                using (var clock = new ClockDriver(null, item.Item1, "{}"))
                {
                    if (item.Item2 != null)
                    {
                        Updater(item.Item2);
                    }
                    clock.OpenTab("关于");
                    var said = ClockDriver.Answering(() => clock.Click("check_update_now"), dialog => ClockDriver.Press(dialog, DialogResult.OK));
                    Assert.Contains(item.Item3, said.Single());
                }
                // Removes the case's file so it cannot affect the next case.
                File.Delete(ClockDriver.PathOf(item.Item1));
            }

            using (var clock = new ClockDriver())
            {
                // The script strips its own execute bit during the prepare run, so the later apply
                // launch cannot start. The second dialog handler dismisses the resulting failure
                // message.
                Updater(ReadyUpdater().Replace("exit 20", "chmod -x \"$0\"\nexit 20"));
                clock.OpenTab("关于");
                var said = ClockDriver.Answering(() => clock.Click("check_update_now"), dialog => ClockDriver.Click(dialog, "3秒极速更新"), dialog => ClockDriver.Press(dialog, DialogResult.OK));
                Assert.Contains("更新失败。", said.Last());
                Assert.False(clock.Closed);
            }
            // Exactly one call is recorded: the prepare run. The apply launch never got to log
            // anything.
            Assert.Single(File.ReadAllLines(Calls));
        }

        [Fact]
        public void Deferred_update_is_applied_at_a_start_once_due_and_the_success_popup_shows_once()
        {
            // A pending update deferred until tomorrow must not run at start. Within 1.5 seconds
            // the clock stays open and the updater is never called.
            string tomorrow = Ready.Replace("}", ",\"defer_until_date\":\"" + DateTime.Now.Date.AddDays(1).ToString("yyyy-MM-dd") + "\"}");
            using (var clock = new ClockDriver(null, "pending_update.json", tomorrow))
            {
                Updater("exit 0");
                ClockDriver.Pump(1.5);
                Assert.False(clock.Closed);
                Assert.False(File.Exists(Calls));
            }

            // Once the deferred date is today, the update is applied at start with --skip-main and
            // --suppress-success-popup, and the clock closes.
            string today = Ready.Replace("}", ",\"defer_until_date\":\"" + DateTime.Now.ToString("yyyy-MM-dd") + "\"}");
            using (var clock = new ClockDriver(null, "pending_update.json", today))
            {
                Updater("exit 0");
                ClockDriver.Pump(3, () => clock.Closed);
                Assert.True(clock.Closed);
                Assert.Equal("--apply --main-exe " + Application.ExecutablePath + " --skip-main --suppress-success-popup", File.ReadAllLines(Calls).Last());
            }

            ClockDriver clockAfterUpdate = null;
            // A start that finds update_success.json shows its message in a success popup,
            // dismissed with "知道了". The file is then deleted.
            var said = ClockDriver.Answering(() => clockAfterUpdate = new ClockDriver(null, "update_success.json", "{\"update_message\":\"已更新到2.5.4\"}"),
                dialog => ClockDriver.Click(dialog, "知道了"));
            using (clockAfterUpdate)
            {
                Assert.Contains("更新成功", said.Single());
                Assert.Contains("已更新到2.5.4", said.Single());
                Assert.False(File.Exists(ClockDriver.PathOf("update_success.json")));
            }

            ClockDriver nextStart = null;
            // With no success file left, the next start shows no dialog within 1.5 seconds, so the
            // popup appears only once.
            said = ClockDriver.Answering(() => { nextStart = new ClockDriver(settings => { }); ClockDriver.Pump(1.5); });
            using (nextStart)
            {
                Assert.Empty(said);
            }
        }

        [Fact]
        public void Update_log_is_downloaded_and_handed_to_the_desktop()
        {
            // The content given here is what the download is expected to yield. The test checks
            // that it lands in the temp folder and that this path is handed to the desktop opener,
            // whose argument ClockDriver.OpenedLog records.
            using (var clock = new ClockDriver(null, "served_log.txt", "2.5.3：小L帮帮1.5上线"))
            {
                clock.OpenTab("关于");
                clock.Click("download_update_log");
                ClockDriver.Pump(3, () => File.Exists(ClockDriver.OpenedLog));
                string opened = File.ReadAllText(ClockDriver.OpenedLog).Trim();
                Assert.Equal(Path.Combine(Path.GetTempPath(), "考试时钟更新日志.txt"), opened);
                Assert.Equal("2.5.3：小L帮帮1.5上线", File.ReadAllText(opened));
            }
        }

        [Fact]
        public void Feedback_opens_the_form_and_the_prompt_after_two_days_stops_once_the_form_was_open_30_seconds()
        {
            // The first sighting of build 23 is three days old, past the two-day wait, so the
            // prompt is due. Toggling settings then opens the about tab.
            long threeDaysAgo = DateTimeOffset.UtcNow.AddDays(-3).ToUnixTimeSeconds();
            using (var clock = new ClockDriver(settings => { settings.build_first_seen_build = 23; settings.build_first_seen_ts = threeDaysAgo; }))
            {
                Assert.True((bool)clock.Call("ShouldShowFeedbackPrompt"));
                clock.Click("toggle_settings");
                Assert.Equal("关于", clock.Get<string>("activeTab"));

                clock.Click("open_feedback_form");
                ClockDriver.Pump(3, () => File.Exists(ClockDriver.OpenedLog));
                Assert.Equal("http://feedback.example/form", File.ReadAllText(ClockDriver.OpenedLog).Trim());
                // Backdates the open time by 31 seconds so the return counts as more than 30
                // seconds on the form. That records build 23 as the clicked build and stops the
                // prompt.
                clock.Set("feedbackFormOpenedAt", (double)clock.Call("GetNowSeconds") - 31);
                LeaveAndReturn(clock);
                Assert.Equal(23, clock.Settings.feedback_clicked_build);
                Assert.False((bool)clock.Call("ShouldShowFeedbackPrompt"));
            }
        }

        [Fact]
        public void Feedback_prompt_waits_two_days_and_a_return_within_30_seconds_keeps_it()
        {
            // One day since first seeing the build is too early for the prompt.
            using (var clock = new ClockDriver(settings => { settings.build_first_seen_build = 23; settings.build_first_seen_ts = DateTimeOffset.UtcNow.AddDays(-1).ToUnixTimeSeconds(); }))
            {
                Assert.False((bool)clock.Call("ShouldShowFeedbackPrompt"));
            }

            using (var clock = new ClockDriver(settings => { settings.build_first_seen_build = 23; settings.build_first_seen_ts = DateTimeOffset.UtcNow.AddDays(-3).ToUnixTimeSeconds(); }))
            {
                clock.OpenTab("关于");
                clock.Click("open_feedback_form");
                // Returning at once clears the pending-return flag but records no clicked build
                // (it stays 0), so the prompt stays.
                LeaveAndReturn(clock);
                Assert.False(clock.Get<bool>("feedbackFormPendingReturn"));
                Assert.Equal(0, clock.Settings.feedback_clicked_build);
                Assert.True((bool)clock.Call("ShouldShowFeedbackPrompt"));
            }
        }

        /// <summary>
        /// Takes focus away by showing and activating another form, then reactivates the clock and
        /// waits up to one second for feedbackFormPendingReturn to clear.
        /// </summary>
        private static void LeaveAndReturn(ClockDriver clock)
        {
            using (var browser = new Form { Text = "问题反馈" })
            {
                browser.Show();
                browser.Activate();
                ClockDriver.Pump(1, () => Form.ActiveForm == browser);
                clock.Form.Activate();
                ClockDriver.Pump(1, () => !clock.Get<bool>("feedbackFormPendingReturn"));
            }
        }
    }
}
