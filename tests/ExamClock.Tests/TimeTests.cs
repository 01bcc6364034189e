/*
 * Tests the time settings. It covers the NTP server dialog and calibration against that server;
 * the offset read from an external JSON settings file chosen through an open-file dialog,
 * including nested fields and a comma-decimal culture; the manual offset entered on the numpad,
 * which only applies on the date it was saved; and the numpad's limits. Offset reads the effective
 * display offset that all of these feed.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using ExamClock.SharedCore;
using Xunit;

namespace ExamClock.Tests
{
    public class TimeTests
    {
        [Fact]
        public void Ntp_server_is_set_by_dialog_and_calibration_syncs_against_it()
        {
            using (var clock = new ClockDriver())
            {
                clock.OpenTab("时间");
                // Types the server into the dialog's only text box and confirms.
                ClockDriver.Answering(() => clock.Click("set_ntp_server"), dialog =>
                {
                    ClockDriver.AllControls(dialog).OfType<TextBox>().Single().Text = "127.0.0.1";
                    ClockDriver.Click(dialog, "确定");
                });
                Assert.Equal("127.0.0.1", clock.Settings.ntp_server);
                // The summary reports calibration as off before it is enabled.
                Assert.Equal("最近一次校准：已关闭", clock.Call("GetNtpSyncSummaryText"));

                clock.Click("toggle_time_calibration");
                ClockDriver.Pump(5, () => clock.Settings.last_ntp_sync_utc_ms > 0);
                LocalSettings saved = clock.Settings;
                Assert.True(saved.time_calibration_enabled);
                Assert.Equal("127.0.0.1", saved.last_ntp_sync_server);
                // The stored sync time must be within 10 seconds of now.
                Assert.InRange(saved.last_ntp_sync_utc_ms - DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), -10000, 10000);
                Assert.Matches(@"^最近一次校准：\d{4}-\d{2}-\d{2} \d{2}:\d{2}:\d{2}$", (string)clock.Call("GetNtpSyncSummaryText"));
            }
        }

        [Fact]
        public void ClassIsland_file_is_chosen_its_offset_shifts_the_clock_and_closing_clears_it()
        {
            string file = ClockDriver.PathOf("Settings.json");
            File.WriteAllText(file, "{\"TimeOffsetSeconds\": 12.5}");
            using (var clock = new ClockDriver())
            {
                clock.OpenTab("时间");
                clock.Click("toggle_classisland");
                ClockDriver.Answering(() => clock.Click("choose_classisland_file"), dialog =>
                {
                    // Picks the plain editable combo box in the file dialog (not a subclass),
                    // types the path into it and presses Open.
                    ClockDriver.AllControls(dialog).OfType<ComboBox>().First(box => box.GetType() == typeof(ComboBox) && box.DropDownStyle == ComboBoxStyle.DropDown).Text = file;
                    ClockDriver.Click(dialog, "Open");
                });
                Assert.Equal(file, clock.Settings.classisland_settings_path);
                Assert.Equal(12.5f, Offset(clock));
                // The 12.5-second offset puts the displayed time about 12.5 seconds ahead, checked
                // as 10–15.
                Assert.InRange((DateTime.Parse((string)clock.Call("CurrentTimeText")) - DateTime.Now).TotalSeconds, 10, 15);

                clock.Click("toggle_broadcast_help");
                Assert.True(clock.Get<bool>("broadcastHelpVisible"));
                clock.Click("dismiss_broadcast_help");
                Assert.False(clock.Get<bool>("broadcastHelpVisible"));

                // With a file already chosen, the same action clears the path and the offset
                // instead of opening a dialog.
                clock.Click("choose_classisland_file");
                Assert.Equal(string.Empty, clock.Settings.classisland_settings_path);
                Assert.Equal(0f, Offset(clock));
            }
        }

        [Fact]
        public void ClassIsland_offset_is_read_at_the_root_or_deeper_in_a_comma_decimal_culture_and_is_0_without_field_or_file()
        {
            string file = ClockDriver.PathOf("Settings.json");
            // The cases are a root field, a field nested two levels deep, a missing field and a
            // missing file; the last two give 0.
            var cases = new[]
            {
                Tuple.Create("{\"TimeOffsetSeconds\": -3.5, \"Other\": 1}", -3.5f),
                Tuple.Create("{\"Profile\": {\"Timing\": {\"TimeOffsetSeconds\": 7.5}}}", 7.5f),
                Tuple.Create("{\"Other\": 1}", 0f),
                Tuple.Create((string)null, 0f)
            };
            CultureInfo culture = Thread.CurrentThread.CurrentCulture;
            // de-DE writes decimals with a comma, so the parse must not depend on the current
            // culture; the finally block restores the original culture.
            Thread.CurrentThread.CurrentCulture = new CultureInfo("de-DE");
            try
            {
                foreach (var item in cases)
                {
                    // Deletes the file before every case, so the null case has no file.
                    File.Delete(file);
                    if (item.Item1 != null)
                    {
                        File.WriteAllText(file, item.Item1);
                    }
                    using (var clock = new ClockDriver(settings => { settings.use_classisland_offset = true; settings.classisland_settings_path = file; }))
                    {
                        Assert.Equal(item.Item2, Offset(clock));
                    }
                }
            }
            finally
            {
                Thread.CurrentThread.CurrentCulture = culture;
            }
        }

        [Fact]
        public void Manual_offset_from_the_numpad_shifts_the_clock_today_only()
        {
            using (var clock = new ClockDriver(settings => settings.use_classisland_offset = true))
            {
                clock.OpenTab("时间");
                clock.Click("set_manual_broadcast_time");
                // 1, 2, dot, 5 gives 12.5, and sign makes it -12.5; the value is saved with
                // today's date.
                clock.PressNumpad("1", "2", "dot", "5", "sign", "ok");
                LocalSettings saved = clock.Settings;
                Assert.Equal(-12.5f, saved.manual_broadcast_offset_seconds);
                Assert.Equal(DateTime.Now.ToString("yyyy-MM-dd"), saved.manual_broadcast_date);
                Assert.Equal(-12.5f, Offset(clock));
                Assert.Equal("-12.5", clock.Call("GetManualBroadcastDisplayText"));
            }

            string yesterday = DateTime.Now.AddDays(-1).ToString("yyyy-MM-dd");
            // An offset dated yesterday is ignored, so the offset is 0 and the display shows the
            // input prompt.
            using (var clock = new ClockDriver(settings => { settings.use_classisland_offset = true; settings.manual_broadcast_date = yesterday; settings.manual_broadcast_offset_seconds = 30f; }))
            {
                Assert.Equal(0f, Offset(clock));
                Assert.Equal("点击输入", clock.Call("GetManualBroadcastDisplayText"));
            }
        }

        [Fact]
        public void Numpad_keeps_the_offset_within_200_seconds_and_one_decimal_and_empty_or_0_clears_it()
        {
            using (var clock = new ClockDriver(settings => settings.use_classisland_offset = true))
            {
                clock.OpenTab("时间");
                clock.Click("set_manual_broadcast_time");
                // Typing 250 would exceed 200, so the 0 is refused. The dot and 7 give 25.7, and
                // the second 7 is refused because only one decimal is allowed.
                clock.PressNumpad("2", "5", "0", "dot", "7", "7");
                Assert.Equal("25.7", clock.Get<string>("floatingNumpadValue"));
                // Each sign press toggles the sign, so three presses end negative.
                clock.PressNumpad("sign", "sign", "sign");
                Assert.Equal("-25.7", clock.Get<string>("floatingNumpadValue"));
                // Four backspaces strip "25.7" and leave "-", and 2, 0, 0 gives -200, which sits
                // exactly at the limit and is accepted.
                clock.PressNumpad("back", "back", "back", "back", "2", "0", "0", "ok");
                Assert.Equal(-200f, clock.Settings.manual_broadcast_offset_seconds);

                clock.Click("set_manual_broadcast_time");
                Assert.Equal("-200", clock.Get<string>("floatingNumpadValue"));
                // Erasing every digit and confirming clears the offset and its date.
                clock.PressNumpad("back", "back", "back", "back", "ok");
                Assert.Equal(string.Empty, clock.Settings.manual_broadcast_date);

                clock.Click("set_manual_broadcast_time");
                clock.PressNumpad("5", "ok");
                Assert.Equal(5f, clock.Settings.manual_broadcast_offset_seconds);
                clock.Click("set_manual_broadcast_time");
                // Replacing 5 with 0 also counts as clearing, which leaves no offset.
                clock.PressNumpad("back", "0", "ok");
                Assert.Equal(string.Empty, clock.Settings.manual_broadcast_date);
                Assert.Equal(0f, Offset(clock));
            }
        }

        private static float Offset(ClockDriver clock)
        {
            return (float)clock.Call("GetEffectiveDisplayOffsetSeconds");
        }
    }
}
