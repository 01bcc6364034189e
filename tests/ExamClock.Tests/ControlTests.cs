/*
 * Drives the clock form through ClockDriver to check central control behaviour. It covers the "集控"
 * tab and choosing policy groups from a served group file, and runtime control files that override
 * local settings, expire or disappear. It also covers emergency termination and the developer page
 * that writes control files. Each test builds a ClockDriver from an optional settings callback
 * plus file name and content pairs, reaches private members by name through Call, Get and Has, and
 * asserts on saved settings and files. Runtime builds the control_runtime.json text that other
 * test classes reuse.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using ExamClock.SharedCore;
using Xunit;

namespace ExamClock.Tests
{
    public class ControlTests
    {
        /// <summary>
        /// Sync state whose last fetch is marked successful; it is paired with the active-control
        /// test, which expects the forced exam theme to be drawn.
        /// </summary>
        private const string FetchedSync = "{\"last_fetch_success\":true}";

        /// <summary>
        /// Builds control_runtime.json by concatenation, so temp goes in raw: the default "null"
        /// becomes a JSON null, and callers pass JSON object text. active_until_ts is now plus
        /// minutes in Unix seconds, so -1 gives a control that has already expired and 10 gives one
        /// that ends ten minutes out. The footer always carries four lines.
        /// </summary>
        internal static string Runtime(string mode, int timeNo, bool foreground, bool strict, bool forceExam, int minutes, string temp = "null")
        {
            return "{\"message_number\":3,\"active_time_no\":" + timeNo + ",\"display_title\":\"期末考试 语文\",\"footer_lines\":[\"请保持安静\",\"独立作答\",\"按时交卷\",\"第四行\"]," +
                "\"temp_settings\":" + temp + ",\"control_mode\":\"" + mode + "\",\"foreground_mode\":" + (foreground ? "true" : "false") + ",\"strict_mode\":" +
                (strict ? "true" : "false") + ",\"force_exam_mode\":" + (forceExam ? "true" : "false") + ",\"active_until_ts\":" +
                DateTimeOffset.UtcNow.AddMinutes(minutes).ToUnixTimeSeconds() + "}";
        }

        [Fact]
        public void Control_tab_shows_device_code_and_status_and_saves_the_chosen_policy_groups()
        {
            // Two groups are served, and the sync state holds message number 7 and pending time
            // numbers 5, 3, 5.
            using (var clock = new ClockDriver(null, "served_group.json", "{\"年级\":[\"高一\",\"高三\"]}",
                "control_sync_state.json", "{\"latest_message_number\":7,\"pending_time_actions\":[{\"time_no\":5},{\"time_no\":3},{\"time_no\":5}]}"))
            {
                clock.OpenTab("集控");
                Assert.Equal(clock.Settings.device_code, clock.Call("GetDisplayDeviceCode"));
                var sync = (ControlSyncState)clock.Call("LoadControlSyncState");
                Assert.Equal(7, sync.latest_message_number);
                // The pending numbers are expected sorted and without the duplicate, so 5, 3, 5 is
                // shown as "3、5".
                Assert.Equal("3、5", clock.Call("FormatPendingTimeNos", sync, null));
                // With no group chosen yet, the display text is the prompt.
                Assert.Equal("点击设置组策略", clock.Call("GetPolicyGroupDisplayText"));

                // The callback ticks "高三" and confirms. The single captured dialog text must list
                // the offered groups in brackets, joined by "|".
                var said = ClockDriver.Answering(() => clock.Click("configure_policy_groups"), dialog =>
                {
                    var list = ClockDriver.AllControls(dialog).OfType<CheckedListBox>().Single();
                    list.SetItemChecked(list.Items.IndexOf("高三"), true);
                    ClockDriver.Click(dialog, "确定");
                });
                Assert.Contains("[高一]|[高三]", said.Single());
                // Confirming stores only the ticked group and sets group_policy_state to 1.
                Assert.Equal(new[] { "高三" }, clock.Settings.policy_groups);
                Assert.Equal(1, clock.Settings.group_policy_state);
                Assert.Equal("高三", clock.Call("GetPolicyGroupDisplayText"));
                // Once a choice is saved, the tab no longer offers the configure action.
                Assert.False(clock.Has("configure_policy_groups"));
            }
        }

        [Fact]
        public void Group_list_takes_object_arrays_or_a_root_array_drops_all_and_duplicates_and_says_when_none_comes()
        {
            // Each pair holds the served text and the names the dialog must offer. In the object,
            // only array values count: "全部" is dropped, the repeated "高一" appears once, and the
            // single string under "名称" is ignored. In the root array, " B组 " is trimmed, the empty
            // entry is dropped, and "a组" is expected to fold into "A组".
            var offered = new[]
            {
                Tuple.Create("{\"年级\":[\"高二\",\"高一\"],\"考场\":[\"高一\",\"全部\"],\"名称\":\"单值\"}", new[] { "高一", "高二" }),
                Tuple.Create("[\"A组\",\"a组\",\" B组 \",\"\"]", new[] { "A组", "B组" })
            };
            foreach (var item in offered)
            {
                using (var clock = new ClockDriver(null, "served_group.json", item.Item1))
                {
                    clock.OpenTab("集控");
                    string said = ClockDriver.Answering(() => clock.Click("configure_policy_groups"), dialog => ClockDriver.Click(dialog, "取消")).Single();
                    // Keeps only the bracketed parts of the dialog text and compares them sorted,
                    // so the order of the dialog is not asserted.
                    Assert.Equal(item.Item2.OrderBy(name => name), said.Split('|').Where(part => part.StartsWith("[")).Select(part => part.Trim('[', ']')).OrderBy(name => name));
                    // Cancelling leaves the policy state unset at 0.
                    Assert.Equal(0, clock.Settings.group_policy_state);
                }
            }

            // An empty array, an object whose value is not an array, and no file at all (null
            // skips the write) must each give the "none available" message.
            foreach (string served in new[] { "[]", "{\"年级\":\"高一\"}", null })
            {
                using (var clock = new ClockDriver())
                {
                    if (served != null)
                    {
                        File.WriteAllText(ClockDriver.PathOf("served_group.json"), served);
                    }
                    clock.OpenTab("集控");
                    var said = ClockDriver.Answering(() => clock.Click("configure_policy_groups"), dialog => ClockDriver.Press(dialog, DialogResult.OK));
                    Assert.Contains("未能获取可选组策略。", said.Single());
                }
            }
        }

        [Fact]
        public void Active_control_shows_its_texts_applies_temporary_settings_forces_exam_mode_and_locks_them_against_the_assistant()
        {
            // Temporary settings inside the control override the size, immersive display and
            // offset.
            string temp = "{\"normal_mode_size\":\"large\",\"immersive_display\":true,\"manual_broadcast_offset_seconds\":3.5}";
            // Local settings ask for the normal theme at small size; the exam_strict control,
            // which forces exam mode and is valid for ten minutes, should win over both.
            using (var clock = new ClockDriver(settings => { settings.theme_mode = "normal"; settings.normal_mode_size = "small"; },
                "control_runtime.json", Runtime("exam_strict", 12, true, true, true, 10, temp), "control_sync_state.json", FetchedSync))
            {
                // The effective settings take the theme from force_exam_mode and the size and
                // immersive flag from temp_settings, while the saved settings stay unchanged.
                var effective = (LocalSettings)clock.Call("GetEffectiveLocalSettings", false);
                Assert.Equal("exam", effective.theme_mode);
                Assert.Equal("large", effective.normal_mode_size);
                Assert.True(effective.immersive_display);
                // The temporary offset of 3.5 seconds becomes the display offset.
                Assert.Equal(3.5f, (float)clock.Call("GetEffectiveDisplayOffsetSeconds"));
                // More than 1000 sampled red pixels show that the exam theme is actually drawn.
                Assert.True(SettingsTests.CountPixels(clock, SettingsTests.IsRed) > 1000);
                var runtime = (ControlRuntimeState)clock.Call("GetActiveControlRuntimeState", true);
                Assert.Equal("期末考试 语文", runtime.display_title);
                // The footer top is the client height minus Ui(42 + 3 × 26 = 120) minus Ui(34), so
                // room is kept for three footer lines although four are supplied.
                float threeLines = clock.Form.ClientSize.Height - (float)clock.Call("Ui", 42f + 3 * 26f) - (float)clock.Call("Ui", 34f);
                Assert.Equal(threeLines, (float)clock.Call("GetControlFooterTop"));

                clock.Click("ai_focus");
                clock.Get<TextBox>("aiInputBox").Text = "帮我切换到普通模式并把字号调小";
                clock.Click("ai_send");
                // Waits up to 3 seconds for the assistant request to finish.
                ClockDriver.Pump(3, () => !clock.Get<bool>("aiSending"));
                // The assistant must refuse both the theme change and the size change because the
                // control locks them, and the saved size stays "small".
                Assert.Equal("当前主题受集控限制，不能越过限制切换；当前字号受集控限制，不能越过限制设置。", clock.Get<string>("aiLastReply"));
                Assert.Equal("small", clock.Settings.normal_mode_size);
            }
        }

        [Fact]
        public void Control_runtime_ends_at_active_until_ts_or_when_its_file_is_removed()
        {
            // minutes = -1 writes a control that is already past active_until_ts.
            using (var clock = new ClockDriver(settings => settings.theme_mode = "normal", "control_runtime.json", Runtime("exam_strict", 12, true, true, true, -1)))
            {
                // An expired control is ignored entirely, so exam mode stays off even with
                // force_exam_mode set.
                Assert.Null(clock.Call("GetActiveControlRuntimeState", true));
                Assert.False((bool)clock.Call("IsExamMode"));
                // Rewrites the file with active_until_ts moved to two seconds from now, so the
                // control is active now and lapses during the next pump.
                File.WriteAllText(ClockDriver.PathOf("control_runtime.json"), Runtime("exam_strict", 12, true, true, true, 0).Replace(
                    "\"active_until_ts\":" + DateTimeOffset.UtcNow.ToUnixTimeSeconds(), "\"active_until_ts\":" + (DateTimeOffset.UtcNow.ToUnixTimeSeconds() + 2)));
                Assert.NotNull(clock.Call("GetActiveControlRuntimeState", true));
                Assert.True((bool)clock.Call("IsExamMode"));
                // Pumping for 3 seconds passes the two-second deadline; no file change is needed
                // for the control to end.
                ClockDriver.Pump(3);
                Assert.Null(clock.Call("GetActiveControlRuntimeState", true));
                Assert.False((bool)clock.Call("IsExamMode"));

                // The Core ends a control early by removing its file.
                File.WriteAllText(ClockDriver.PathOf("control_runtime.json"), Runtime("exam_strict", 13, true, true, true, 10));
                // Waits up to 2 seconds for the new file to be picked up.
                ClockDriver.Pump(2, () => (bool)clock.Call("IsExamMode"));
                Assert.True((bool)clock.Call("IsStrictRuntimeActive", false));
                File.Delete(ClockDriver.PathOf("control_runtime.json"));
                // Deleting the file must end both exam mode and strict mode within 2 seconds, well
                // before its ten-minute deadline.
                ClockDriver.Pump(2, () => !(bool)clock.Call("IsExamMode"));
                Assert.False((bool)clock.Call("IsExamMode"));
                Assert.False((bool)clock.Call("IsStrictRuntimeActive", false));
            }
        }

        [Fact]
        public void Emergency_terminate_in_foreground_mode_asks_then_drops_this_time_number_and_exits()
        {
            // A foreground control with time number 42, while the sync state lists 42 and 43 as
            // pending.
            using (var clock = new ClockDriver(null, "control_runtime.json", Runtime("foreground", 42, true, false, false, 10),
                "control_sync_state.json", "{\"pending_time_actions\":[{\"time_no\":42},{\"time_no\":43}]}"))
            {
                clock.OpenTab("集控");
                // Answering No to the warning keeps the clock open.
                var said = ClockDriver.Answering(() => clock.Click("emergency_terminate_control"), dialog => ClockDriver.Press(dialog, DialogResult.No));
                Assert.Contains("退出后将只消除当前正在进行的这个时间编号", said.Single());
                Assert.False(clock.Closed);

                // Answering Yes closes the clock and deletes the runtime file. It also removes
                // only time number 42 from the pending list and records 42 as last executed, in
                // both the sync state and the local settings.
                ClockDriver.Answering(() => clock.Click("emergency_terminate_control"), dialog => ClockDriver.Press(dialog, DialogResult.Yes));
                Assert.True(clock.Closed);
                Assert.False(File.Exists(ClockDriver.PathOf("control_runtime.json")));
                var sync = JsonHelper.ReadFromFile<ControlSyncState>(ClockDriver.PathOf("control_sync_state.json"));
                Assert.Equal(new[] { 43 }, sync.pending_time_actions.Select(item => item.time_no));
                Assert.Equal(42, sync.last_executed_time_no);
                Assert.Equal(42, JsonHelper.ReadFromFile<LocalSettings>(ClockDriver.SettingsPath).last_executed_time_no);
            }
        }

        [Fact]
        public void Developer_page_opens_after_six_icon_clicks_and_its_actions_write_and_clear_control_modes()
        {
            using (var clock = new ClockDriver())
            {
                clock.OpenTab("关于");
                // Five clicks on the icon are not enough, and the "关于" tab stays active.
                for (int i = 0; i < 5; i++)
                {
                    clock.Click("developer_icon_click");
                }
                Assert.Equal("关于", clock.Get<string>("activeTab"));
                clock.Click("developer_icon_click");
                Assert.Equal("开发者", clock.Get<string>("activeTab"));

                var said = ClockDriver.Answering(() => clock.Click("developer_action", "fake_update"), dialog => ClockDriver.Click(dialog, "知道了"));
                Assert.Contains("测试更新界面", said.Single());

                // The seewo_guard action writes its own name as the whole content of
                // developer_trigger.txt.
                clock.Click("developer_action", "seewo_guard");
                Assert.Equal("seewo_guard", File.ReadAllText(ClockDriver.PathOf("developer_trigger.txt")));

                // Each tuple gives the mode, the expected strict_mode and the expected
                // force_exam_mode. Every mode is foreground and lasts about 600 seconds; the
                // 590–600 range allows for time that passes during the test.
                foreach (var mode in new[] { Tuple.Create("foreground", false, false), Tuple.Create("strict", true, false), Tuple.Create("exam_strict", true, true) })
                {
                    clock.Click("developer_action", "control_" + mode.Item1);
                    var runtime = JsonHelper.ReadFromFile<ControlRuntimeState>(ClockDriver.PathOf("control_runtime.json"));
                    Assert.Equal(mode.Item1, runtime.control_mode);
                    Assert.True(runtime.foreground_mode);
                    Assert.Equal(mode.Item2, runtime.strict_mode);
                    Assert.Equal(mode.Item3, runtime.force_exam_mode);
                    Assert.InRange(runtime.active_until_ts - DateTimeOffset.UtcNow.ToUnixTimeSeconds(), 590, 600);
                    Assert.Equal("开发者测试集控", ((ControlRuntimeState)clock.Call("GetActiveControlRuntimeState", true)).display_title);
                }

                // Clearing deletes the file, and the runtime state drops at once.
                clock.Click("developer_clear_control");
                Assert.False(File.Exists(ClockDriver.PathOf("control_runtime.json")));
                Assert.Null(clock.Call("GetActiveControlRuntimeState", true));
            }
        }
    }
}
