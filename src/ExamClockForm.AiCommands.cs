/*
 * Turns assistant requests into actions on the clock form, and draws the assistant settings tab,
 * its help overlay and the exam and normal clock faces. A sentence that starts with 帮我 can be
 * matched locally by keyword into AiCommand objects. Commands from other sources go through
 * NormalizeAiCommandForUserIntent, which maps alias names and values to canonical ones.
 * ExecuteAiCommandAsync sends each canonical name to an Apply or Open method, and each of those
 * returns one reply sentence; JoinAiCommandReplies merges several such sentences. The Apply
 * methods share configData: they write a field, call SaveLocalSettings and then RequestRedraw, and
 * those tied to a lockable setting ask IsSettingLockedByControl first.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Drawing.Text;
using System.Linq;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using ExamClock.SharedAI;
using ExamClock.SharedCore;
using ExamClock.SharedUi;

namespace ExamClock
{
    public sealed partial class ExamClockForm : Form
    {
        /// <summary>
        /// Returns null if the text lacks the 帮我 prefix, has nothing after it, reads as a manual
        /// exam-time calibration request, or matches no keyword. Otherwise each keyword group adds
        /// at most one command. For example, text that asks to switch to the exam theme (切换到考试) and
        /// make the font larger (字号调大) yields set_theme "exam" followed by set_font_size "large".
        /// </summary>
        private AiResponseEnvelope TryBuildLocalProCommandEnvelope(string userText)
        {
            // Null input becomes an empty string, so StartsWith and Trim never see null.
            string text = (userText ?? string.Empty).Trim();
            if (!text.StartsWith("帮我", StringComparison.Ordinal))
            {
                return null;
            }

            // The prefix is two characters long, so Substring(2) leaves only the request itself.
            string target = text.Length > 2 ? text.Substring(2).Trim() : string.Empty;
            // Time-calibration wording is left out of local matching, so this method returns null
            // for it.
            if (string.IsNullOrWhiteSpace(target) || IsManualExamTimeCalibrationIntent(target))
            {
                return null;
            }

            var commands = new List<AiCommand>();

            // Matches either a check verb together with 更新, or the combined phrase 检查更新 on its
            // own.
            if (((ContainsAny(target, "检查", "检测", "查找", "看看") && target.Contains("更新")) || target.Contains("检查更新")))
            {
                AddUniqueAiCommand(commands, new AiCommand { Name = "check_update_now" });
            }

            if (ContainsAny(target, "打开设置", "进入设置", "去设置", "设置页", "设置界面"))
            {
                AddUniqueAiCommand(commands, new AiCommand { Name = "open_settings" });
            }

            if (ContainsAny(target, "打开更新日志", "查看更新日志", "看更新日志", "历史更新", "过往更新", "更新记录", "完整日志", "全部更新"))
            {
                AddUniqueAiCommand(commands, new AiCommand { Name = "show_update_log" });
            }

            // A theme change needs a switch verb. The exam keywords are tested before 普通, so text
            // that names both themes gets "exam". 设置 also counts as a switch verb, but without a
            // theme word it adds nothing here.
            if (ContainsAny(target, "切换", "切到", "换到", "改成", "改到", "设置", "变成", "调成"))
            {
                if (target.Contains("考试") || target.Contains("考场"))
                {
                    AddUniqueAiCommand(commands, new AiCommand { Name = "set_theme", Value = "exam" });
                }
                else if (target.Contains("普通"))
                {
                    AddUniqueAiCommand(commands, new AiCommand { Name = "set_theme", Value = "normal" });
                }
            }

            // The smaller-size words are tested first, then larger, then medium. Text that
            // contains both 调小 and 调大 therefore gets "small". A mention of 字号 with no size word
            // adds no command.
            if (target.Contains("字号") || target.Contains("字体") || ContainsAny(target, "字调大", "字调小", "字大", "字小"))
            {
                if (ContainsAny(target, "调小", "小一点", "变小", "较小", "小号", "字号小", "字小"))
                {
                    AddUniqueAiCommand(commands, new AiCommand { Name = "set_font_size", Value = "small" });
                }
                else if (ContainsAny(target, "调大", "大一点", "变大", "较大", "大号", "字号大", "字大"))
                {
                    AddUniqueAiCommand(commands, new AiCommand { Name = "set_font_size", Value = "large" });
                }
                else if (ContainsAny(target, "中等", "中号", "调到中", "默认", "恢复"))
                {
                    AddUniqueAiCommand(commands, new AiCommand { Name = "set_font_size", Value = "medium" });
                }
            }

            // The on/off value comes from negative words anywhere in the text; with none present
            // the toggle is set to "true".
            if (target.Contains("增强前台") || target.Contains("增强置顶"))
            {
                AddUniqueAiCommand(commands, new AiCommand { Name = "set_toggle", Target = "enhanced_foreground", Value = InferAiBoolText(target) });
            }

            if (target.Contains("沉浸显示") || target.Contains("沉浸模式"))
            {
                AddUniqueAiCommand(commands, new AiCommand { Name = "set_toggle", Target = "immersive_display", Value = InferAiBoolText(target) });
            }

            if (commands.Count == 0)
            {
                return null;
            }

            // Commands holds every match and Command mirrors the first one, so a reader of either
            // field sees the same first action.
            return new AiResponseEnvelope
            {
                Structured = true,
                Reply = "好的。",
                Commands = commands,
                Command = commands[0],
            };
        }

        /// <summary>
        /// Uses ordinal, case-insensitive substring search. Blank words are skipped because IndexOf
        /// with an empty string returns 0, which would make any text match.
        /// </summary>
        private static bool ContainsAny(string text, params string[] words)
        {
            if (string.IsNullOrWhiteSpace(text) || words == null)
            {
                return false;
            }

            return words.Any(word => !string.IsNullOrWhiteSpace(word) && text.IndexOf(word, StringComparison.OrdinalIgnoreCase) >= 0);
        }

        /// <summary>
        /// Returns the strings "false" or "true" rather than a bool, so the result can be stored in
        /// AiCommand.Value and read back later by ParseAiBool.
        /// </summary>
        private static string InferAiBoolText(string text)
        {
            string value = text ?? string.Empty;
            if (ContainsAny(value, "关闭", "关掉", "取消", "不要", "禁用", "停用"))
            {
                return "false";
            }
            return "true";
        }

        /// <summary>
        /// Two commands count as duplicates when name, target and value all match after trimming,
        /// ignoring case. A null list, a null command or a blank name is silently dropped.
        /// </summary>
        private static void AddUniqueAiCommand(List<AiCommand> commands, AiCommand command)
        {
            if (commands == null || command == null || string.IsNullOrWhiteSpace(command.Name))
            {
                return;
            }

            string name = (command.Name ?? string.Empty).Trim().ToLowerInvariant();
            string target = (command.Target ?? string.Empty).Trim().ToLowerInvariant();
            string value = (command.Value ?? string.Empty).Trim().ToLowerInvariant();
            if (commands.Any(item =>
                string.Equals((item.Name ?? string.Empty).Trim(), name, StringComparison.OrdinalIgnoreCase) &&
                string.Equals((item.Target ?? string.Empty).Trim(), target, StringComparison.OrdinalIgnoreCase) &&
                string.Equals((item.Value ?? string.Empty).Trim(), value, StringComparison.OrdinalIgnoreCase)))
            {
                return;
            }

            commands.Add(command);
        }

        /// <summary>
        /// Builds a new trimmed command and leaves the input object unchanged. First an alias name
        /// is mapped to its canonical name. Then, for set_theme, set_font_size and set_toggle,
        /// alias values are mapped, and a blank value is inferred from the user text. Unknown
        /// values pass through unchanged and are rejected later by the Apply methods. Example: name
        /// "theme" with an empty value and text containing 考场 becomes set_theme "exam".
        /// </summary>
        private AiCommand NormalizeAiCommandForUserIntent(AiCommand command, string userText)
        {
            if (command == null)
            {
                return null;
            }

            AiCommand normalized = new AiCommand
            {
                Name = (command.Name ?? string.Empty).Trim(),
                Target = (command.Target ?? string.Empty).Trim(),
                Value = (command.Value ?? string.Empty).Trim(),
            };
            // Lowercasing affects only the ASCII aliases; the Chinese aliases compare the same
            // either way.
            string name = normalized.Name.ToLowerInvariant();

            if (name == "switch_theme" || name == "change_theme" || name == "set_clock_theme" || name == "theme" || name == "切换时钟主题")
            {
                normalized.Name = "set_theme";
            }
            else if (name == "font_size" || name == "change_font_size" || name == "set_size" || name == "字号")
            {
                normalized.Name = "set_font_size";
            }
            else if (name == "check_update" || name == "check_updates" || name == "update_check" || name == "检查更新")
            {
                normalized.Name = "check_update_now";
            }
            else if (name == "settings" || name == "open_setting" || name == "open_settings_page" || name == "打开设置")
            {
                normalized.Name = "open_settings";
            }
            else if (name == "open_update_log" || name == "open_changelog" || name == "show_changelog" || name == "更新日志")
            {
                normalized.Name = "show_update_log";
            }
            else if (name == "toggle" || name == "set_switch" || name == "switch_toggle" || name == "开关")
            {
                normalized.Name = "set_toggle";
            }

            string text = userText ?? string.Empty;
            if (string.Equals(normalized.Name, "set_theme", StringComparison.OrdinalIgnoreCase))
            {
                string value = normalized.Value.Trim().ToLowerInvariant();
                if (value == "普通" || value == "normal_mode" || value == "normalmode")
                {
                    normalized.Value = "normal";
                }
                else if (value == "考试" || value == "考场" || value == "exam_mode" || value == "exammode")
                {
                    normalized.Value = "exam";
                }
                else if (string.IsNullOrWhiteSpace(value))
                {
                    // Same order of precedence as the local matcher: the exam keywords win over
                    // 普通.
                    if (text.Contains("考试") || text.Contains("考场"))
                    {
                        normalized.Value = "exam";
                    }
                    else if (text.Contains("普通"))
                    {
                        normalized.Value = "normal";
                    }
                }
            }
            else if (string.Equals(normalized.Name, "set_font_size", StringComparison.OrdinalIgnoreCase))
            {
                string value = normalized.Value.Trim().ToLowerInvariant();
                if (value == "小" || value == "smaller")
                {
                    normalized.Value = "small";
                }
                else if (value == "大" || value == "bigger")
                {
                    normalized.Value = "large";
                }
                else if (value == "中" || value == "默认" || value == "default")
                {
                    normalized.Value = "medium";
                }
                else if (string.IsNullOrWhiteSpace(value))
                {
                    // This keyword list is shorter than the one in
                    // TryBuildLocalProCommandEnvelope, so words such as 较小 only work on the local
                    // path.
                    if (ContainsAny(text, "调小", "小一点", "变小", "字小"))
                    {
                        normalized.Value = "small";
                    }
                    else if (ContainsAny(text, "调大", "大一点", "变大", "字大"))
                    {
                        normalized.Value = "large";
                    }
                    else if (ContainsAny(text, "中等", "中号", "调到中", "默认", "恢复"))
                    {
                        normalized.Value = "medium";
                    }
                }
            }
            else if (string.Equals(normalized.Name, "set_toggle", StringComparison.OrdinalIgnoreCase))
            {
                // The target is mapped the same way as the value: known aliases first, then
                // keywords in the user text when the target is blank.
                string target = normalized.Target.Trim().ToLowerInvariant();
                if (target == "增强前台" || target == "增强置顶" || target == "foreground" || target == "topmost")
                {
                    normalized.Target = "enhanced_foreground";
                }
                else if (target == "沉浸显示" || target == "沉浸模式" || target == "immersive")
                {
                    normalized.Target = "immersive_display";
                }
                else if (string.IsNullOrWhiteSpace(target))
                {
                    if (text.Contains("增强前台") || text.Contains("增强置顶"))
                    {
                        normalized.Target = "enhanced_foreground";
                    }
                    else if (text.Contains("沉浸显示") || text.Contains("沉浸模式"))
                    {
                        normalized.Target = "immersive_display";
                    }
                }

                // An explicit value is kept even if it is not a recognisable boolean. ParseAiBool
                // then returns null for it, and ApplyAiToggle flips the current state.
                if (string.IsNullOrWhiteSpace(normalized.Value))
                {
                    normalized.Value = InferAiBoolText(text);
                }
            }

            return normalized;
        }

        /// <summary>
        /// An empty list returns the fallback, or "好的。" when the fallback is blank; a single reply
        /// is returned unchanged. Example: "已为你切换到考场模式。" and "已为你开启沉浸显示。" become
        /// "已为你切换到考场模式，并开启沉浸显示。" Any other mix is joined with "；" and ends with "。".
        /// </summary>
        private string JoinAiCommandReplies(List<string> results, string fallback)
        {
            if (results == null || results.Count == 0)
            {
                return string.IsNullOrWhiteSpace(fallback) ? "好的。" : fallback;
            }
            if (results.Count == 1)
            {
                return results[0];
            }

            // Every reply must start with 已为你. One refusal or other message in the list switches
            // the output to the semicolon form.
            bool allDone = results.All(item => item.StartsWith("已为你", StringComparison.Ordinal));
            if (allDone)
            {
                string first = TrimSentenceEnd(results[0]);
                List<string> rest = results.Skip(1).Select(item =>
                {
                    string trimmed = TrimSentenceEnd(item);
                    // Substring(3) removes the three-character 已为你 prefix from every reply after
                    // the first, so the prefix appears only once.
                    return trimmed.StartsWith("已为你", StringComparison.Ordinal) ? trimmed.Substring(3) : trimmed;
                }).ToList();
                return first + "，并" + string.Join("，并", rest) + "。";
            }
            return string.Join("；", results.Select(TrimSentenceEnd)) + "。";
        }

        private static string TrimSentenceEnd(string text)
        {
            // Strips trailing Chinese and ASCII sentence marks so that the joiner adds exactly one
            // ending.
            return (text ?? string.Empty).Trim().TrimEnd('。', '！', '!', '.', '；', ';');
        }

        /// <summary>
        /// Always selects the 关于 tab, hides both help overlays and closes the floating numpad
        /// before the forced redraw.
        /// </summary>
        private void OpenAboutTabFromAi()
        {
            settingsVisible = true;
            activeTab = "关于";
            broadcastHelpVisible = false;
            aiHelpVisible = false;
            CloseFloatingNumpad(false);
            RequestRedraw(true);
        }

        /// <summary>
        /// Keeps whichever tab was last active, and falls back to 主题 only when no tab is set.
        /// </summary>
        private void OpenSettingsFromAi()
        {
            settingsVisible = true;
            if (string.IsNullOrWhiteSpace(activeTab))
            {
                activeTab = "主题";
            }
            broadcastHelpVisible = false;
            aiHelpVisible = false;
            CloseFloatingNumpad(false);
            RequestRedraw(true);
        }

        /// <summary>
        /// A null command or blank name returns the model's reply, or "好的。" when that is blank. An
        /// unknown name also returns the model's reply, or a not-supported message when the reply
        /// is blank. The update check is awaited, but its reply text is fixed whatever the check
        /// found.
        /// </summary>
        private async System.Threading.Tasks.Task<string> ExecuteAiCommandAsync(AiCommand command, string modelReply)
        {
            if (command == null || string.IsNullOrWhiteSpace(command.Name))
            {
                return string.IsNullOrWhiteSpace(modelReply) ? "好的。" : modelReply;
            }

            string name = (command.Name ?? string.Empty).Trim().ToLowerInvariant();
            switch (name)
            {
                case "set_theme":
                    return ApplyAiTheme(command.Value);
                case "set_font_size":
                    return ApplyAiFontSize(command.Value);
                case "set_toggle":
                    return ApplyAiToggle(command.Target, ParseAiBool(command.Value));
                case "check_update_now":
                    await HandleCheckUpdateNowAsync();
                    return "已为你检查更新。";
                case "open_settings":
                    OpenSettingsFromAi();
                    return "已为你打开设置。";
                case "open_about_tab":
                    OpenAboutTabFromAi();
                    return "已为你打开设置关于页。";
                case "show_update_log":
                    HandleDownloadUpdateLog();
                    return "已为你打开历史更新日志。";
                default:
                    return string.IsNullOrWhiteSpace(modelReply) ? "这个操作暂不支持，请在设置中手动完成。" : modelReply;
            }
        }

        /// <summary>
        /// Turns calibration on and saves it before syncing. Success is judged only by whether
        /// last_ntp_sync_utc_ms changed during the await; an unchanged timestamp gives the advice
        /// to check the network.
        /// </summary>
        private async System.Threading.Tasks.Task<string> HandleAiSyncTimeNowAsync()
        {
            long before = configData.last_ntp_sync_utc_ms;
            configData.time_calibration_enabled = true;
            SaveLocalSettings();
            await SyncTimeCalibrationOnStartupAsync();
            return configData.last_ntp_sync_utc_ms != before ? "已为你立即校准时间。" : "已尝试校准，若未成功请检查网络。";
        }

        /// <summary>
        /// Tri-state result: true, false, or null for blank or unrecognised text. ApplyAiToggle
        /// treats null as "invert the current value".
        /// </summary>
        private bool? ParseAiBool(string value)
        {
            string normalized = (value ?? string.Empty).Trim().ToLowerInvariant();
            if (normalized == "true" || normalized == "1" || normalized == "on" || normalized == "yes" || normalized == "开启" || normalized == "打开")
            {
                return true;
            }
            if (normalized == "false" || normalized == "0" || normalized == "off" || normalized == "no" || normalized == "关闭" || normalized == "关掉")
            {
                return false;
            }
            return null;
        }

        /// <summary>
        /// With no active control state, nothing is locked. The theme is also locked by
        /// force_exam_mode, and enhanced_foreground and the screensaver guard are also locked by
        /// foreground_mode. Otherwise a setting is locked only when the temporary patch carries a
        /// value for it. Unknown setting names are never locked.
        /// </summary>
        private bool IsSettingLockedByControl(string setting)
        {
            ControlRuntimeState state = GetActiveControlRuntimeState(true);
            if (state == null)
            {
                return false;
            }
            ControlSettingsPatch patch = state.temp_settings;
            switch ((setting ?? string.Empty).Trim().ToLowerInvariant())
            {
                case "theme_mode":
                    return state.force_exam_mode || (patch != null && patch.theme_mode != null);
                case "normal_mode_size":
                    return patch != null && patch.normal_mode_size != null;
                case "enhanced_foreground":
                    return state.foreground_mode || (patch != null && patch.enhanced_foreground.HasValue);
                case "prevent_seewo_screensaver":
                    return state.foreground_mode || (patch != null && patch.prevent_seewo_screensaver.HasValue);
                case "immersive_display":
                    return patch != null && patch.immersive_display.HasValue;
                case "use_classisland_offset":
                    return patch != null && patch.use_classisland_offset.HasValue;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Accepts only "exam" or "normal" after alias mapping. Validation comes before the lock
        /// check, so a bad value gets the format message even while the theme is locked. In both
        /// refusal cases configData is left as it was.
        /// </summary>
        private string ApplyAiTheme(string value)
        {
            string normalized = (value ?? string.Empty).Trim().ToLowerInvariant();
            if (normalized == "普通" || normalized == "normal_mode")
            {
                normalized = "normal";
            }
            else if (normalized == "考场" || normalized == "exam_mode")
            {
                normalized = "exam";
            }

            if (normalized != "exam" && normalized != "normal")
            {
                return "主题只支持考场模式或普通模式。";
            }
            if (IsSettingLockedByControl("theme_mode"))
            {
                return "当前主题受集控限制，不能越过限制切换。";
            }

            configData.theme_mode = normalized;
            SaveLocalSettings();
            RequestRedraw(true);
            return normalized == "normal" ? "已为你切换到普通模式。" : "已为你切换到考场模式。";
        }

        /// <summary>
        /// Only small, medium and large are stored. InvalidateFontCaches runs before the redraw
        /// because normal mode reads its font size through a cache.
        /// </summary>
        private string ApplyAiFontSize(string value)
        {
            string normalized = (value ?? string.Empty).Trim().ToLowerInvariant();
            if (normalized == "小")
            {
                normalized = "small";
            }
            else if (normalized == "大")
            {
                normalized = "large";
            }
            else if (normalized == "中")
            {
                normalized = "medium";
            }

            if (normalized != "small" && normalized != "medium" && normalized != "large")
            {
                return "字号只支持小、中、大。";
            }
            if (IsSettingLockedByControl("normal_mode_size"))
            {
                return "当前字号受集控限制，不能越过限制设置。";
            }

            configData.normal_mode_size = normalized;
            SaveLocalSettings();
            InvalidateFontCaches();
            RequestRedraw(true);
            return "已为你设置普通模式字号为" + GetNormalModeSizeDisplay(normalized) + "。";
        }

        /// <summary>
        /// A blank host is replaced by a fixed default server. A sync is started only while
        /// calibration is enabled, and this method returns without waiting for that sync to finish.
        /// </summary>
        private string ApplyAiNtpServer(string value)
        {
            string host = (value ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(host))
            {
                host = "ntp.aliyun.com";
            }

            configData.ntp_server = host;
            SaveLocalSettings();
            if (configData.time_calibration_enabled)
            {
                SyncTimeCalibrationOnStartupAsync();
            }
            RequestRedraw(true);
            return "已为你设置时间校准服务器：" + host;
        }

        /// <summary>
        /// A blank value, "clear", 关闭 or 清除 removes the schedule. Any other text must parse as a
        /// time of day relative to the calibrated current time and is stored in 24-hour HH:mm form.
        /// StartCoreIfNeeded runs after every change.
        /// </summary>
        private string ApplyAiShutdownTime(string value)
        {
            string normalized = (value ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(normalized) || normalized == "clear" || normalized == "关闭" || normalized == "清除")
            {
                configData.scheduled_shutdown_time = string.Empty;
                SaveLocalSettings();
                StartCoreIfNeeded();
                RequestRedraw(true);
                return "已为你清除定时关机。";
            }

            DateTime parsed;
            if (!TryParseTimeOfDayInput(normalized, GetCalibratedBaseNow(), out parsed))
            {
                return "定时关机请使用HH:mm格式。";
            }

            configData.scheduled_shutdown_time = parsed.ToString("HH:mm");
            SaveLocalSettings();
            StartCoreIfNeeded();
            RequestRedraw(true);
            return "已为你设置定时关机：" + configData.scheduled_shutdown_time;
        }

        /// <summary>
        /// Time-related targets are refused outright. The guard target always sets
        /// prevent_seewo_screensaver to true, whatever value was asked for. For enhanced_foreground
        /// and immersive_display, a null desired value inverts the stored flag: a flag that is true
        /// with desired null becomes false. Unknown targets change nothing.
        /// </summary>
        private string ApplyAiToggle(string target, bool? desired)
        {
            string normalized = (target ?? string.Empty).Trim().ToLowerInvariant();
            if (normalized == "time_calibration" || normalized == "classisland_offset")
            {
                return "时间模块相关功能请到左下角设置中手动操作。";
            }

            if (normalized == "seewo_guard")
            {
                configData.prevent_seewo_screensaver = true;
                SaveLocalSettings();
                StartCoreIfNeeded();
                RequestRedraw(true);
                return "防Seewo保护已由Core固定接管，30分钟无操作自动触发。";
            }

            if (normalized == "enhanced_foreground")
            {
                if (IsSettingLockedByControl("enhanced_foreground"))
                {
                    return "当前增强前台受集控限制，不能越过限制设置。";
                }

                configData.enhanced_foreground = desired.HasValue ? desired.Value : !configData.enhanced_foreground;
                SaveLocalSettings();
                // Zeroes lastForceTopmostTime and clears any temporary topmost state before
                // MaybeForceTopmost runs with the current time.
                lastForceTopmostTime = 0;
                ClearTempTopmost();
                MaybeForceTopmost(GetNowSeconds());
                RequestRedraw(true);
                return "已为你" + (configData.enhanced_foreground ? "开启" : "关闭") + "增强前台。";
            }

            if (normalized == "immersive_display")
            {
                if (IsSettingLockedByControl("immersive_display"))
                {
                    return "当前沉浸显示受集控限制，不能越过限制设置。";
                }

                configData.immersive_display = desired.HasValue ? desired.Value : !configData.immersive_display;
                if (configData.immersive_display)
                {
                    // Turning immersive display on keeps the brand visible for the next 300
                    // seconds.
                    brandVisibleUntil = GetNowSeconds() + 300.0;
                }
                SaveLocalSettings();
                RequestRedraw(true);
                return "已为你" + (configData.immersive_display ? "开启" : "关闭") + "沉浸显示。";
            }

            // No config field changes on this path; the method only saves, starts Core if needed
            // and redraws.
            if (normalized == "smart_start")
            {
                SaveLocalSettings();
                StartCoreIfNeeded();
                RequestRedraw(true);
                return "智能启动已强制启用，如需调整请到左下角设置-系统修改基准时间或低打扰时段。";
            }

            return "这个开关暂不支持，请在设置中手动操作。";
        }

        /// <summary>
        /// Fetches the usage snapshot once per draw and lays out three equal cards with two gaps
        /// between them. If Ui(12f) is 12 and w is 600, each card is (600 - 24) / 3 = 192 wide.
        /// Each card registers a click region that carries its tier.
        /// </summary>
        private void DrawAiSettingsTabContent(Graphics g, float x, float y, float w, float h)
        {
            AiUsageSnapshot usage = GetCachedAiUsageSnapshot(GetNowSeconds());
            float contentY = y + Ui(12f);
            using (Font titleFont = CreateUiFont(23f, FontStyle.Bold, "SimHei"))
            using (Font subFont = CreateUiFont(11.5f, FontStyle.Regular, "SimHei"))
            using (Font cardTitleFont = CreateUiFont(14.2f, FontStyle.Bold, "SimHei"))
            using (Font cardTextFont = CreateUiFont(10.2f, FontStyle.Regular, "SimHei"))
            using (Font cardChipFont = CreateUiFont(9.8f, FontStyle.Bold, "SimHei"))
            {
                DrawUiText(g, "小L帮帮", titleFont, Color.White, x, contentY);
                DrawUiText(g, "日常聊天 · 问题检索 · 操作软件", subFont, Color.FromArgb(166, 190, 220), x, contentY + Ui(35f));
                DrawCircleInfoButton(g, x + w - Ui(24f), contentY + Ui(18f), Ui(24f), "toggle_ai_help");

                float cardsY = contentY + Ui(74f);
                float gap = Ui(12f);
                float cardWidth = (w - gap * 2f) / 3f;
                string[] tiers = new string[] { "mini", "standard", "pro" };
                for (int i = 0; i < tiers.Length; i++)
                {
                    string tier = tiers[i];
                    RectangleF card = new RectangleF(x + i * (cardWidth + gap), cardsY, cardWidth, Ui(146f));
                    // The selected highlight compares the stored tier without regard to case.
                    bool selected = string.Equals(GetAiModelTier(), tier, StringComparison.OrdinalIgnoreCase);
                    using (GraphicsPath path = CreateRoundRectPath(card, Ui(18f)))
                    using (SolidBrush fill = new SolidBrush(selected ? Color.FromArgb(35, 55, 84) : Color.FromArgb(24, 24, 26)))
                    using (Pen pen = new Pen(selected ? Color.FromArgb(96, 160, 240) : Color.FromArgb(54, 54, 58), 1.2f))
                    {
                        g.FillPath(fill, path);
                        g.DrawPath(pen, path);
                    }

                    DrawUiText(g, GetAiModelDisplayName(tier), cardTitleFont, Color.White, card.Left + Ui(16f), card.Top + Ui(14f));
                    DrawUiText(g, GetAiModelSubtitle(tier), cardTextFont, Color.FromArgb(174, 178, 188), new RectangleF(card.Left + Ui(16f), card.Top + Ui(45f), card.Width - Ui(32f), Ui(48f)), CreateUiWordBreakFlags());

                    // The mini card shows a fixed label. The standard and pro cards show the
                    // remaining count from the snapshot against the 100 and 20 printed in the
                    // text.
                    string chipText;
                    if (tier == "mini")
                    {
                        chipText = "永久免费不限量";
                    }
                    else if (tier == "standard")
                    {
                        chipText = "本周剩余" + usage.StandardRemaining.ToString() + "/100次";
                    }
                    else
                    {
                        chipText = "本周剩余" + usage.ProRemaining.ToString() + "/20次";
                    }

                    // The chip sits 38 units above the card bottom, and its width is capped at
                    // Ui(132f) so it stays narrow on wide cards.
                    RectangleF chipRect = new RectangleF(card.Left + Ui(16f), card.Bottom - Ui(38f), Math.Min(card.Width - Ui(32f), Ui(132f)), Ui(24f));
                    using (GraphicsPath chipPath = CreateRoundRectPath(chipRect, Ui(12f)))
                    using (SolidBrush chipBrush = new SolidBrush(Color.FromArgb(44, 44, 48)))
                    {
                        g.FillPath(chipBrush, chipPath);
                    }
                    DrawUiText(g, chipText, cardChipFont, Color.FromArgb(222, 228, 238), chipRect, CreateUiCenterFlags());
                    AddClickRegion(card.Left, card.Top, card.Right, card.Bottom, "select_ai_model", tier);
                }

                // The notice starts Ui(166f) below the top of the cards, which is the 146-unit
                // card height plus a 20-unit gap.
                RectangleF noticeRect = new RectangleF(x, cardsY + Ui(166f), w, Ui(112f));
                using (GraphicsPath path = CreateRoundRectPath(noticeRect, Ui(18f)))
                using (SolidBrush fill = new SolidBrush(Color.FromArgb(22, 22, 24)))
                using (Pen pen = new Pen(Color.FromArgb(44, 44, 48), 1f))
                {
                    g.FillPath(fill, path);
                    g.DrawPath(pen, path);
                }
                DrawUiText(g, "小L帮帮1.5系列模型正式上线！回答更亲切，模型更聪明，Pro模型能回答更深入的学科问题。\n同时该版本深度优化提示词和相关机制，缓存命中率提升55%，大幅降低调用成本。\n我们将现将阶段性的降本成果回馈用户，带来更多每周免费额度，小L帮帮1.5从每周50次增加到100次，Pro从3次增加到20次", cardTextFont, Color.White, new RectangleF(noticeRect.Left + Ui(18f), noticeRect.Top + Ui(18f), noticeRect.Width - Ui(36f), noticeRect.Height - Ui(32f)), CreateUiWordBreakFlags());
            }
        }

        /// <summary>
        /// The full-screen click region is registered before drawing, so a tap anywhere dismisses
        /// the overlay.
        /// </summary>
        private void DrawAiHelpOverlay(Graphics g)
        {
            AddClickRegion(0, 0, screenW, screenH, "dismiss_ai_help");
            using (SolidBrush overlay = new SolidBrush(Color.FromArgb(156, 0, 0, 0)))
            {
                g.FillRectangle(overlay, 0, 0, screenW, screenH);
            }

            string helpText = "小L帮帮是考试时钟全新推出的智能助手\n拥有三个版本可供选择\n你可以使用AI进行简单的聊天以及简单问题快答\nPro模型更拥有操作考试时钟软件的能力欢迎您的体验！如果存在问题请及时反馈！\n设置——关于——问题反馈";
            // The panel is at most Ui(560f) wide and keeps a total margin of Ui(80f) on narrow
            // screens. It is centred both ways.
            float panelW = Math.Min(Ui(560f), screenW - Ui(80f));
            using (Font bodyFont = CreateUiFont(13f, FontStyle.Regular, "SimHei"))
            using (Font titleFont = CreateUiFont(17f, FontStyle.Bold, "SimHei"))
            {
                float panelH = Ui(264f);
                float panelX = (screenW - panelW) / 2f;
                float panelY = (screenH - panelH) / 2f;
                RectangleF panel = new RectangleF(panelX, panelY, panelW, panelH);
                using (GraphicsPath path = CreateRoundRectPath(panel, Ui(20f)))
                using (SolidBrush fill = new SolidBrush(Color.FromArgb(26, 26, 26)))
                using (Pen pen = new Pen(Color.FromArgb(88, 88, 88), 1.2f))
                {
                    g.FillPath(fill, path);
                    g.DrawPath(pen, path);
                    DrawUiText(g, "小L帮帮", titleFont, Color.White, panelX + Ui(22f), panelY + Ui(16f));
                    DrawUiText(g, helpText, bodyFont, Color.White, new RectangleF(panelX + Ui(22f), panelY + Ui(54f), panelW - Ui(44f), panelH - Ui(66f)), CreateUiWordBreakFlags());
                }
            }
        }

        private void DrawExamMode(Graphics g, string timeText, HintInfo hint)
        {
            // The panel is aligned to the right edge and clamped at x = 0 when examPanelW is wider
            // than the screen.
            int panelX = Math.Max(0, screenW - examPanelW);
            int panelY = GetExamPanelY();
            // Width and height are reduced by one pixel so the border stroke stays inside the
            // panel size.
            RectangleF panelRect = new RectangleF(panelX, panelY, examPanelW - 1, examPanelH - 1);

            using (GraphicsPath path = CreateRoundRectPath(panelRect, Ui(18f)))
            using (SolidBrush fill = new SolidBrush(Color.Black))
            using (Pen pen = new Pen(Color.FromArgb(17, 17, 17), borderW))
            {
                g.FillPath(fill, path);
                g.DrawPath(pen, path);
            }

            DrawSegmentText(g, panelX + innerPadX, panelY + innerPadY, timeText, Color.Red);
            // The hint band sits 10 pixels below the clock digits and is noteFontSize + 12 tall.
            DrawHintInfoText(g, hint, new RectangleF(panelX, panelY + innerPadY + clockH + 10, examPanelW, noteFontSize + 12), noteFontSize);

            // The bottom-right caption is drawn only when immersive decorations are enabled.
            if (ShouldShowImmersiveDecorations())
            {
                using (Font typeFont = SharedFontManager.CreateFont(baseDir, cornerTextSize, FontStyle.Regular, GraphicsUnit.Pixel))
                using (SolidBrush fill = new SolidBrush(Color.FromArgb(90, 90, 90)))
                using (StringFormat sf = CreateBottomRightFormat())
                {
                    g.DrawString("1:1模仿高考考点电子时钟", typeFont, fill, new RectangleF(0, 0, screenW - Ui(12f), screenH - Ui(12f)), sf);
                }
            }
        }

        private void DrawNormalMode(Graphics g, string timeText, HintInfo hint)
        {
            int fontSize = GetCachedNormalModeFontSize();
            // Centres the digits on 46% of the screen height. For example, with screenH 1080 and
            // fontSize 200, timeY = 496.8 - 100 = 396.8.
            float timeY = screenH * 0.46f - (fontSize / 2f);
            using (Font font = SharedFontManager.CreateFont(baseDir, fontSize, FontStyle.Bold, GraphicsUnit.Pixel, "Arial"))
            using (SolidBrush fill = new SolidBrush(Color.White))
            using (StringFormat sf = CreateCenteredFormat())
            {
                g.DrawString(timeText, font, fill, new RectangleF(0, timeY, screenW, font.Height * 1.4f), sf);
            }

            // The hint goes one font height plus Ui(52f) below the top of the time text.
            float hintY = timeY + fontSize + Ui(52f);
            DrawHintInfoText(g, hint, new RectangleF(0, hintY, screenW, Ui(34f)), 20f);
        }
    }
}
