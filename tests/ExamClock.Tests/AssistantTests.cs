using System;
using System.Globalization;
using System.IO;
using System.Windows.Forms;
using ExamClock.SharedAI;
using Xunit;

namespace ExamClock.Tests
{
    public class AssistantTests
    {
        /// <summary>
        /// A sync state whose last fetch succeeded; the assistant bar is only drawn once this file
        /// says so.
        /// </summary>
        private const string FetchedSync = "{\"last_fetch_success\":true}";

        private static string Ask(ClockDriver clock, string text)
        {
            // Cleared first so the wait below cannot return on the previous question's reply.
            clock.Set("aiLastReply", string.Empty);
            clock.Click("ai_focus");
            clock.Get<TextBox>("aiInputBox").Text = text;
            clock.Click("ai_send");
            // Waits for sending to end and for a reply that is neither empty nor the in-progress
            // placeholder; gives up after ten seconds and returns whatever is there.
            ClockDriver.Pump(10, () => !clock.Get<bool>("aiSending") && clock.Get<string>("aiLastReply") != string.Empty && clock.Get<string>("aiLastReply") != "小L帮帮正在处理…");
            return clock.Get<string>("aiLastReply");
        }

        private static AiUsageSnapshot Usage(ClockDriver clock)
        {
            return AiUsageStore.LoadSnapshotForDisplay(ClockDriver.BaseDir, DateTime.Now);
        }

        /// <summary>
        /// Start of the week, Monday, that lies weeksBack weeks before today, in the yyyy-MM-dd
        /// form the usage file stores.
        /// </summary>
        private static string Week(int weeksBack)
        {
            DateTime day = DateTime.Now.Date.AddDays(-7 * weeksBack);
            // (DayOfWeek + 6) % 7 counts days since Monday: Monday 0, Wednesday 2, Sunday 6.
            // Invariant culture keeps the digits and separators fixed.
            return day.AddDays(-(((int)day.DayOfWeek + 6) % 7)).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        }

        [Fact]
        public void Assistant_bar_shows_after_a_successful_sync_and_answers_through_the_service_taking_one_use()
        {
            using (var clock = new ClockDriver())
            {
                // Without a successful sync the assistant bar is not offered at all.
                Assert.False(clock.Has("ai_focus"));
            }

            using (var clock = new ClockDriver(null, "control_sync_state.json", FetchedSync))
            {
                clock.Click("ai_focus");
                Assert.True(clock.Get<bool>("aiInputFocused"));
                clock.Click("ai_suggestion", "给我讲个冷笑话");
                Assert.Equal("给我讲个冷笑话", clock.Get<TextBox>("aiInputBox").Text);
                int requests = AssistantService.Requests;
                clock.Click("ai_send");
                // The test service answers with the question prefixed by 答：, so the prefix marks a
                // real reply.
                ClockDriver.Pump(10, () => clock.Get<string>("aiLastReply").StartsWith("答", StringComparison.Ordinal));
                Assert.Equal("答：给我讲个冷笑话", clock.Get<string>("aiLastReply"));
                Assert.Equal(requests + 1, AssistantService.Requests);
                // The standard quota is 100 a week, so one answered question leaves 99.
                Assert.Equal(99, Usage(clock).StandardRemaining);

                clock.Click("toggle_ai_model_menu");
                Assert.True(clock.Get<bool>("aiModelMenuVisible"));
                clock.Click("select_ai_model", "pro");
                Assert.Equal("pro", clock.Settings.ai_model);
                Assert.False(clock.Get<bool>("aiModelMenuVisible"));

                clock.OpenTab("AI");
                Assert.True(clock.Has("select_ai_model", "mini") && clock.Has("select_ai_model", "standard"));
                // Pro has its own quota of 20, untouched by the standard question.
                Assert.Equal(20, Usage(clock).ProRemaining);
                clock.Click("toggle_ai_help");
                Assert.True(clock.Get<bool>("aiHelpVisible"));
                clock.Click("dismiss_ai_help");
                Assert.False(clock.Get<bool>("aiHelpVisible"));
            }
        }

        [Fact]
        public void Help_me_requests_are_carried_out_locally_without_the_service_or_the_quota()
        {
            // The served log gives the opened update log some content.
            using (var clock = new ClockDriver(null, "control_sync_state.json", FetchedSync, "served_log.txt", "日志"))
            {
                int requests = AssistantService.Requests;
                Assert.Equal("已为你打开历史更新日志，并切换到普通模式，并设置普通模式字号为大。", Ask(clock, "帮我切换到普通模式并把字号调大然后打开更新日志"));
                Assert.Equal("normal", clock.Settings.theme_mode);
                Assert.Equal("large", clock.Settings.normal_mode_size);
                // The desktop opener runs as a separate process, so its note may appear a moment
                // after the reply.
                ClockDriver.Pump(3, () => File.Exists(ClockDriver.OpenedLog));
                Assert.True(File.Exists(ClockDriver.OpenedLog));

                // Removed so the next check can only pass if the log is opened again.
                File.Delete(ClockDriver.OpenedLog);
                Assert.Equal("已为你打开历史更新日志，并切换到普通模式，并设置普通模式字号为中。", Ask(clock, "帮我切换到普通模式并把字号调到中然后打开更新日志"));
                Assert.Equal("normal", clock.Settings.theme_mode);
                Assert.Equal("medium", clock.Settings.normal_mode_size);
                ClockDriver.Pump(3, () => File.Exists(ClockDriver.OpenedLog));
                Assert.True(File.Exists(ClockDriver.OpenedLog));

                Assert.Equal("已为你开启沉浸显示。", Ask(clock, "帮我开启沉浸显示"));
                Assert.True(clock.Settings.immersive_display);
                Assert.Equal(requests, AssistantService.Requests);
                // No usage file means none of these requests counted against any quota.
                Assert.False(File.Exists(ClockDriver.PathOf("ai_usage.json")));
            }
        }

        [Fact]
        public void Input_gives_up_the_keyboard_when_blurred_so_that_clicks_on_the_face_reach_the_strict_exit()
        {
            // Strict control with the foreground flag, time number 12, lasting ten minutes.
            using (var clock = new ClockDriver(null, "control_sync_state.json", FetchedSync, "control_runtime.json", ControlTests.Runtime("strict", 12, true, true, false, 10)))
            {
                Assert.Equal("答：hi", Ask(clock, "hi"));
                // Sending leaves the keyboard with the input box; the face click must take it
                // away.
                Assert.True(clock.Get<TextBox>("aiInputBox").Focused);
                ClickFace(clock);
                Assert.False(clock.Get<TextBox>("aiInputBox").Focused);
                ClockDriver.Pump(3.1);
                // Ten clicks on the face, once the input no longer has the keyboard, close the
                // clock.
                for (int i = 0; i < 10; i++)
                {
                    ClickFace(clock);
                }
                Assert.True(clock.Closed);
            }
        }

        // A press of the button as the window receives it from the desktop, so that the toolkit's own focus handling runs too.
        private static void ClickFace(ClockDriver clock)
        {
            // 0x0201 is the left-button-down message; lParam packs y in the high word and x in the
            // low word, so this presses at x 900, y 500.
            clock.Call("WndProc", Message.Create(clock.Form.Handle, 0x0201, (IntPtr)1, (IntPtr)((500 << 16) | 900)));
            ClockDriver.Pump(0.05);
        }

        [Fact]
        public void Weekly_quota_is_refused_once_spent_and_renewed_in_a_new_week()
        {
            // 100 of 100 standard uses are spent and 19 of 20 pro uses, so pro has exactly one
            // left.
            string spent = "{\"week_start\":\"" + Week(0) + "\",\"standard_used\":100,\"pro_used\":19}";
            using (var clock = new ClockDriver(null, "control_sync_state.json", FetchedSync, "ai_usage.json", spent))
            {
                int requests = AssistantService.Requests;
                Assert.Equal("小L帮帮1.5本周100次额度已用完，下周一恢复，可先切换mini模型。", Ask(clock, "你好"));
                // A spent quota is refused before the service is asked.
                Assert.Equal(requests, AssistantService.Requests);

                clock.Click("toggle_ai_model_menu");
                clock.Click("select_ai_model", "pro");
                Assert.Equal("答：热力学定律是什么", Ask(clock, "热力学定律是什么"));
                Assert.Equal(0, Usage(clock).ProRemaining);
                Assert.Equal("小L帮帮1.5 Pro本周20次额度已用完，下周一恢复，可先切换其他模型。", Ask(clock, "再讲一遍"));
            }

            // The same counts dated last week no longer apply; the new week starts at full quota.
            string lastWeek = "{\"week_start\":\"" + Week(1) + "\",\"standard_used\":100,\"pro_used\":20}";
            using (var clock = new ClockDriver(null, "control_sync_state.json", FetchedSync, "ai_usage.json", lastWeek))
            {
                Assert.Equal(100, Usage(clock).StandardRemaining);
                Assert.Equal("答：你好", Ask(clock, "你好"));
                Assert.Equal(99, Usage(clock).StandardRemaining);
            }
        }

        [Fact]
        public void Mini_carries_out_its_few_commands_refuses_the_others_and_asks_the_service_for_the_rest()
        {
            using (var clock = new ClockDriver(null, "control_sync_state.json", FetchedSync))
            {
                clock.Click("toggle_ai_model_menu");
                clock.Click("select_ai_model", "mini");
                int requests = AssistantService.Requests;
                // Mini carries out this single command locally, without a request.
                Assert.Equal("已为你打开设置关于页。", Ask(clock, "打开关于"));
                Assert.True(clock.Get<bool>("settingsVisible"));
                Assert.Equal("关于", clock.Get<string>("activeTab"));
                // Two presses so the settings page is closed before the next question.
                clock.Key(Keys.Escape);
                clock.Key(Keys.Escape);

                Assert.Equal("mini暂不支持多步软件操作，请切换小L帮帮1.5Pro。", Ask(clock, "切换到普通模式并打开日志"));
                Assert.Equal("当前额度：mini不限量，1.5剩余100/100，1.5Pro剩余20/20。", Ask(clock, "剩余额度"));
                Assert.Equal(requests, AssistantService.Requests);

                Assert.Equal("答：今天天气怎么样", Ask(clock, "今天天气怎么样"));
                Assert.Equal(requests + 1, AssistantService.Requests);
                // Mini questions that do reach the service are still not counted, so no usage file
                // is written.
                Assert.False(File.Exists(ClockDriver.PathOf("ai_usage.json")));
            }
        }

        [Fact]
        public void Replies_are_read_from_json_fenced_json_or_plain_text()
        {
            AiResponseEnvelope json = AiResponseEnvelope.Parse("{\"reply\":\"好的\",\"commands\":[{\"name\":\"set_toggle\",\"target\":\"immersive_display\",\"value\":true}]}");
            Assert.True(json.Structured);
            Assert.Equal("好的", json.Reply);
            Assert.Equal("set_toggle", json.Command.Name);
            Assert.Equal("immersive_display", json.Command.Target);
            Assert.Equal("true", json.Command.Value, ignoreCase: true);

            // JSON inside a fenced block after leading prose is still read as structured.
            AiResponseEnvelope fenced = AiResponseEnvelope.Parse("结果如下：\n```json\n{\"reply\":\"已切换\",\"commands\":[]}\n```");
            Assert.True(fenced.Structured);
            Assert.Equal("已切换", fenced.Reply);
            Assert.Empty(fenced.Commands);
            Assert.Null(fenced.Command);

            // Plain text, broken JSON and JSON without a reply are all kept whole as an
            // unstructured reply.
            foreach (string plain in new[] { "就是普通的回答。", "{不是JSON}", "{\"answer\":1}" })
            {
                AiResponseEnvelope text = AiResponseEnvelope.Parse(plain);
                Assert.False(text.Structured);
                Assert.Equal(plain, text.Reply);
            }
        }
    }
}
