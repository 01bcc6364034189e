/*
 * Checks the settings panel and what it saves. It covers opening, switching every tab and closing;
 * theme and size judged from rendered pixels; display toggles and idle hiding of immersive
 * decorations; the core status on the system tab; the shutdown-time editor by numpad and by keys;
 * the smart-start confirmation; and repair of an externally edited settings file. CountPixels,
 * IsRed and IsWhite judge drawing by sampling colours, and ControlTests uses them as well.
 */
using System;
using System.Drawing;
using System.Drawing.Text;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using ExamClock.SharedCore;
using ExamClock.SharedUi;
using Xunit;

namespace ExamClock.Tests
{
    public class SettingsTests
    {
        [Fact]
        public void Settings_panel_opens_switches_every_tab_and_closes_by_outside_click_or_escape()
        {
            using (var clock = new ClockDriver())
            {
                clock.Click("toggle_settings");
                Assert.True(clock.Get<bool>("settingsVisible"));
                // Pairs each tab name with an action that the tab must expose once active.
                var pages = new[]
                {
                    Tuple.Create("时间", "toggle_time_calibration"), Tuple.Create("主题", "set_theme"), Tuple.Create("AI", "select_ai_model"),
                    Tuple.Create("显示", "toggle_enhanced_foreground"), Tuple.Create("系统", "set_smart_start_reference_level"),
                    Tuple.Create("集控", "configure_policy_groups"), Tuple.Create("关于", "developer_icon_click")
                };
                foreach (var page in pages)
                {
                    clock.Click("tab", page.Item1);
                    Assert.Equal(page.Item1, clock.Get<string>("activeTab"));
                    Assert.True(clock.Has(page.Item2), page.Item1);
                }

                // A click at (5, 400) lands outside the panel and closes it.
                clock.ClickAt(new Point(5, 400));
                Assert.False(clock.Get<bool>("settingsVisible"));
                clock.Click("toggle_settings");
                // Escape closes the open panel and must not count toward exiting the clock.
                clock.Key(Keys.Escape);
                Assert.False(clock.Get<bool>("settingsVisible"));
                Assert.False(clock.Closed);
            }
        }

        [Fact]
        public void Theme_and_normal_size_are_saved_and_drawn()
        {
            using (var clock = new ClockDriver())
            {
                // The default theme draws red, which marks exam mode.
                Assert.True(CountPixels(clock, IsRed) > 1000);

                clock.OpenTab("主题");
                clock.Click("set_theme", "normal");
                Assert.Equal("normal", clock.Settings.theme_mode);
                // Picking a theme also closes the panel.
                Assert.False(clock.Get<bool>("settingsVisible"));
                Assert.Equal(0, CountPixels(clock, IsRed));
                // White pixel count at the size in use before the change, kept as the baseline for
                // the large size.
                int medium = CountPixels(clock, IsWhite);

                clock.OpenTab("主题");
                clock.Click("set_normal_mode_size", "large");
                Assert.Equal("large", clock.Settings.normal_mode_size);
                // Large text must draw more than 1.3 times the white pixels of the baseline.
                Assert.True(CountPixels(clock, IsWhite) > medium * 1.3);

                clock.OpenTab("主题");
                clock.Click("set_theme", "exam");
                Assert.Equal("exam", clock.Settings.theme_mode);
                Assert.True(CountPixels(clock, IsRed) > 1000);
            }
        }

        [Fact]
        public void Display_toggles_are_saved_immersive_decorations_hide_when_idle_and_the_font_can_write_chinese()
        {
            using (var clock = new ClockDriver())
            {
                clock.OpenTab("显示");
                clock.Click("toggle_enhanced_foreground");
                clock.Click("toggle_immersive_display");
                clock.Click("toggle_seewo_guard");
                LocalSettings saved = clock.Settings;
                Assert.True(saved.enhanced_foreground);
                Assert.True(saved.immersive_display);
                Assert.True(saved.prevent_seewo_screensaver);

                // Closes the panel, so the decorations are judged with it shut.
                clock.Key(Keys.Escape);
                Assert.True((bool)clock.Call("ShouldShowImmersiveDecorations", new object[] { null }));
                // A small brandVisibleUntil is treated as an expired display window, which hides
                // the decorations until a key press shows them again.
                clock.Set("brandVisibleUntil", 0.5);
                Assert.False((bool)clock.Call("ShouldShowImmersiveDecorations", new object[] { null }));
                clock.Key(Keys.A);
                Assert.True((bool)clock.Call("ShouldShowImmersiveDecorations", new object[] { null }));

                // The resolved font must be an installed family and not the generic sans-serif
                // fallback.
                string family = SharedFontManager.GetCurrentFontDisplayName(ClockDriver.BaseDir);
                using (var fonts = new InstalledFontCollection())
                {
                    Assert.Contains(family, fonts.Families.Select(item => item.Name));
                }
                Assert.NotEqual(FontFamily.GenericSansSerif.Name, family);
            }
        }

        [Fact]
        public void System_tab_shows_the_core_status_and_saves_quiet_periods_and_the_shutdown_time()
        {
            using (var clock = new ClockDriver())
            {
                clock.OpenTab("系统");
                // With no core executable present, the status reports that deployment failed.
                Assert.Equal("无法部署核心设置", ((CoreDeploymentStatusInfo)clock.Call("LoadCoreDeploymentStatus")).status_text);
            }

            // A stub core executable and a status file give the healthy status text.
            using (var clock = new ClockDriver(null, "ExamClock.Core.exe", "#!/bin/sh\n", "core_status.json", "{\"status\":\"green\",\"status_text\":\"核心程序运行正常\"}"))
            {
                clock.OpenTab("系统");
                Assert.Equal("核心程序运行正常", ((CoreDeploymentStatusInfo)clock.Call("LoadCoreDeploymentStatus")).status_text);

                clock.Click("toggle_smart_quiet_morning");
                clock.Click("toggle_smart_quiet_evening");
                Assert.True(clock.Settings.smart_start_quiet_morning && clock.Settings.smart_start_quiet_evening);

                clock.Click("set_shutdown_time");
                Assert.True(clock.Get<bool>("floatingNumpadVisible"));
                // 2, 1 then ok sets the hour; after focusing the minute, 3, 0 gives 21:30.
                clock.PressNumpad("2", "1", "ok");
                clock.Click("focus_shutdown_minute");
                clock.PressNumpad("3", "0", "ok");
                clock.Click("confirm_shutdown_time");
                Assert.Equal("21:30", clock.Settings.scheduled_shutdown_time);

                clock.Click("set_shutdown_time");
                // Closing the numpad and then clearing empties the saved time.
                clock.PressNumpad("close");
                clock.Click("clear_shutdown_time");
                Assert.Equal(string.Empty, clock.Settings.scheduled_shutdown_time);
            }
        }

        [Fact]
        public void Shutdown_editor_by_keys_refuses_24_00_and_12_60_and_saves_hh_mm()
        {
            using (var clock = new ClockDriver())
            {
                clock.OpenTab("系统");
                clock.Click("set_shutdown_time");
                // 24:00 is rejected because the hour must be 00–23.
                Type(clock, Keys.D2, Keys.D4, Keys.D0, Keys.D0);
                var said = ClockDriver.Answering(() => clock.Key(Keys.Enter), dialog => ClockDriver.Press(dialog, DialogResult.OK));
                Assert.Contains("请输入有效时间，小时 00-23，分钟 00-59。", said.Single());

                // The test expects this key sequence to leave 12:60 in the editor, which is
                // rejected because the minute exceeds 59.
                Type(clock, Keys.Tab, Keys.Back, Keys.Back, Keys.D1, Keys.D2, Keys.Back, Keys.Back, Keys.D6, Keys.D0);
                said = ClockDriver.Answering(() => clock.Key(Keys.Enter), dialog => ClockDriver.Press(dialog, DialogResult.OK));
                Assert.Contains("请输入有效时间，小时 00-23，分钟 00-59。", said.Single());
                // Rejected entries save nothing.
                Assert.Equal(string.Empty, clock.Settings.scheduled_shutdown_time);

                // Single digits are padded to two, so a minute of 5 and an hour of 7 save as
                // "07:05"; Enter confirms.
                Type(clock, Keys.Back, Keys.Back, Keys.D5, Keys.Tab, Keys.Back, Keys.Back, Keys.D7, Keys.Enter);
                Assert.Equal("07:05", clock.Settings.scheduled_shutdown_time);
            }
        }

        private static void Type(ClockDriver clock, params Keys[] keys)
        {
            foreach (Keys key in keys)
            {
                clock.Key(key);
            }
        }

        [Fact]
        public void Smart_start_level_other_than_15_minutes_asks_first_and_takes_the_second_click()
        {
            using (var clock = new ClockDriver())
            {
                clock.OpenTab("系统");
                // A level other than the default 1 shows the warning and is not applied on the
                // first click.
                var said = ClockDriver.Answering(() => clock.Click("set_smart_start_reference_level", "3"), dialog => ClockDriver.Press(dialog, DialogResult.OK));
                Assert.Contains("经长期验证，15分钟为最理想的启动时间", said.Single());
                Assert.Equal(1, clock.Settings.smart_start_reference_level);

                // A different level also warns once and keeps level 1.
                said = ClockDriver.Answering(() => clock.Click("set_smart_start_reference_level", "0"), dialog => ClockDriver.Press(dialog, DialogResult.OK));
                Assert.Single(said);
                Assert.Equal(1, clock.Settings.smart_start_reference_level);

                // A second click on the same level applies it without asking.
                said = ClockDriver.Answering(() => clock.Click("set_smart_start_reference_level", "0"));
                Assert.Empty(said);
                Assert.Equal(0, clock.Settings.smart_start_reference_level);
            }
        }

        [Fact]
        public void Settings_file_edited_outside_is_picked_up_and_bad_values_are_sanitized()
        {
            using (var clock = new ClockDriver())
            {
                // Fresh settings start in exam mode.
                Assert.True((bool)clock.Call("IsExamMode"));
                string code = clock.Settings.device_code;
                // Every value is invalid or of the wrong kind, so each one must fall back to its
                // default.
                File.WriteAllText(ClockDriver.SettingsPath,
                    "{\"theme_mode\":\"normal\",\"ai_model\":\"ultra\",\"normal_mode_size\":\"huge\",\"scheduled_shutdown_time\":\"25:00\",\"device_code\":\"bad\"," +
                    "\"ntp_server\":null,\"update_channel\":\"nightly\",\"manual_broadcast_date\":\"today\",\"smart_start_reference_level\":9,\"group_policy_state\":5," +
                    "\"policy_groups\":null,\"manual_broadcast_offset_seconds\":999}");
                // Pushes the write time ahead so the change is seen as newer, then waits up to 2.5
                // seconds for the reload.
                File.SetLastWriteTimeUtc(ClockDriver.SettingsPath, DateTime.UtcNow.AddSeconds(5));
                ClockDriver.Pump(2.5, () => !(bool)clock.Call("IsExamMode"));
                Assert.False((bool)clock.Call("IsExamMode"));

                LocalSettings saved = clock.Settings;
                Assert.Equal("standard", saved.ai_model);
                Assert.Equal("medium", saved.normal_mode_size);
                Assert.Equal(string.Empty, saved.scheduled_shutdown_time);
                Assert.Equal(string.Empty, saved.ntp_server);
                Assert.Equal("release", saved.update_channel);
                Assert.Equal(string.Empty, saved.manual_broadcast_date);
                Assert.Equal(1, saved.smart_start_reference_level);
                Assert.Equal(0, saved.group_policy_state);
                Assert.Empty(saved.policy_groups);
                Assert.Equal(0f, saved.manual_broadcast_offset_seconds);
                // The bad device code is replaced by a fresh code already in normalized form.
                Assert.Equal(saved.device_code, DeviceCodeHelper.NormalizeExisting(saved.device_code));
                Assert.NotEqual(code, saved.device_code);
                // Normalizing accepts lower case and spaces in place of dashes and gives back the
                // original code.
                Assert.Equal(code, DeviceCodeHelper.NormalizeExisting(code.ToLowerInvariant().Replace("-", " ")));
            }
        }

        /// <summary>
        /// Samples every second pixel in both directions, so the count is about a quarter of the
        /// matching pixels; a threshold of 1000 means roughly 4000 pixels.
        /// </summary>
        internal static int CountPixels(ClockDriver clock, Func<Color, bool> test)
        {
            using (Bitmap bitmap = clock.Paint())
            {
                int count = 0;
                for (int y = 0; y < bitmap.Height; y += 2)
                {
                    for (int x = 0; x < bitmap.Width; x += 2)
                    {
                        count += test(bitmap.GetPixel(x, y)) ? 1 : 0;
                    }
                }
                return count;
            }
        }

        internal static bool IsRed(Color color)
        {
            return color.R > 200 && color.G < 60 && color.B < 60;
        }

        internal static bool IsWhite(Color color)
        {
            return color.R > 230 && color.G > 230 && color.B > 230;
        }
    }
}
