/*
 * Runs the form's assistant strip. It draws the model-picker popup, the suggestion chips and the
 * reply bubble, and registers named click regions for them. It also runs each message the user
 * sends. SendAiMessageAsync cuts the input to 50 characters and answers time-calibration requests
 * itself. Input that starts with the "help me" prefix first tries a locally built pro command
 * envelope. Otherwise the method reserves quota for a tier on a worker thread, lets mini answer a
 * few intents locally, or sends a tier-specific system prompt to the client. Every envelope then
 * passes through HandleAiCommandsAsync, and the reply is sanitized and clamped before it is shown.
 * The methods share aiSending, aiLastReply and the visible-until timestamps, which are compared
 * against GetNowSeconds.
 */
using System;
using System.Globalization;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Linq;
using System.Windows.Forms;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using ExamClock.SharedAI;

namespace ExamClock
{
    public sealed partial class ExamClockForm : Form
    {
        private void DrawAiModelMenuOverlay(Graphics g)
        {
            // The popup is drawn only when no settings or help overlay is open, so it never stacks
            // on top of them.
            if (!aiModelMenuVisible || settingsVisible || broadcastHelpVisible || aiHelpVisible) return;

            // This region covers the whole screen and is registered before the item regions, so a
            // click anywhere off the items still lands on a region.
            AddClickRegion(0, 0, screenW, screenH, "dismiss_ai_model_menu");

            float panelW = Math.Min(Ui(520), screenW - Ui(80));
            float itemH = Ui(74);
            // The height is a 36-unit header, three 74-unit rows and an 18-unit bottom margin, for
            // 276 units in total.
            float panelH = Ui(36) + itemH * 3 + Ui(18);
            float panelX = Math.Max(Ui(24), aiBarRect.Left + Ui(4));
            // The panel lines up with the bar's left edge but is pushed back to stay 24 units
            // inside the right edge. For example, with Ui as identity, screenW 1000 and a bar left
            // edge of 700: panelX starts at 704, and 704+520 exceeds 976, so panelX becomes 456.
            if (panelX + panelW > screenW - Ui(24)) panelX = screenW - Ui(24) - panelW;
            float panelY = aiBarRect.Top - panelH - Ui(12);
            // The panel normally sits above the bar. If its top would rise above 76 units, it
            // flips to just below the bar.
            if (panelY < Ui(76)) panelY = aiBarRect.Bottom + Ui(12);
            RectangleF panel = new RectangleF(panelX, panelY, panelW, panelH);

            using (SolidBrush shadow = new SolidBrush(Color.FromArgb(130, 0, 0, 0)))
            using (SolidBrush backBrush = new SolidBrush(Color.FromArgb(30, 30, 32)))
            using (Pen borderPen = new Pen(Color.FromArgb(72, 72, 78), 1.2f))
            {
                RectangleF shadowRect = panel;
                // The shadow is the same shape moved 5 units down and painted first, so only a
                // strip below the panel stays visible.
                shadowRect.Offset(0, Ui(5));
                using (GraphicsPath shadowPath = CreateRoundRectPath(shadowRect, Ui(22)))
                using (GraphicsPath panelPath = CreateRoundRectPath(panel, Ui(22)))
                {
                    g.FillPath(shadow, shadowPath);
                    g.FillPath(backBrush, panelPath);
                    g.DrawPath(borderPen, panelPath);
                }
            }

            using (Font titleFont = CreateUiFont(12.2f, FontStyle.Bold, "SimHei"))
            {
                DrawUiText(g, "选择小L帮帮模型", titleFont, Color.FromArgb(238,238,238), panelX + Ui(20), panelY + Ui(14));
            }

            string[] tiers = new string[] { "mini", "standard", "pro" };
            for (int i = 0; i < tiers.Length; i++)
            {
                string tier = tiers[i];
                // Row i starts at panelY+38+i*74 and is 68 units tall, which leaves a 6-unit gap
                // between rows.
                RectangleF item = new RectangleF(panelX + Ui(10), panelY + Ui(38) + i * itemH, panelW - Ui(20), itemH - Ui(6));
                // The current tier is matched case-insensitively, so a stored "Pro" still
                // highlights the pro row.
                bool selected = string.Equals(GetAiModelTier(), tier, StringComparison.OrdinalIgnoreCase);
                using (GraphicsPath itemPath = CreateRoundRectPath(item, Ui(16)))
                using (SolidBrush brush = new SolidBrush(selected ? Color.FromArgb(48,70,102) : Color.FromArgb(38,38,42)))
                using (Pen pen = new Pen(selected ? Color.FromArgb(96,160,240) : Color.FromArgb(54,54,58), 1.0f))
                {
                    g.FillPath(brush, itemPath);
                    g.DrawPath(pen, itemPath);
                }
                using (Font nameFont = CreateUiFont(12.4f, FontStyle.Bold, "SimHei"))
                using (Font subFont = CreateUiFont(9.9f, FontStyle.Regular, "SimHei"))
                using (Font checkFont = CreateUiFont(14, FontStyle.Bold, "SimHei"))
                {
                    DrawUiText(g, GetAiModelDisplayName(tier), nameFont, Color.White, item.Left + Ui(16), item.Top + Ui(10));
                    // The subtitle box is 58 units narrower than the row so the wrapped text does
                    // not run into the check mark, which is drawn 40 units from the right edge.
                    DrawUiText(g, GetAiModelSubtitle(tier), subFont, Color.FromArgb(178,184,196), new RectangleF(item.Left + Ui(16), item.Top + Ui(34), item.Width - Ui(58), Ui(24)), CreateUiWordBreakFlags());
                    if (selected)
                        DrawUiText(g, "✓", checkFont, Color.FromArgb(120,180,255), new RectangleF(item.Right - Ui(40), item.Top + Ui(20), Ui(24), Ui(24)), CreateUiCenterFlags());
                }
                // The tier string rides along as the region's payload, so one action name serves
                // all three rows.
                AddClickRegion(item.Left, item.Top, item.Right, item.Bottom, "select_ai_model", tier);
            }
        }

        /// <summary>
        /// Each tier has its own sample prompts, and any tier other than mini or pro, standard
        /// included, gets the four default ones. The pro sample starts with the "help me" prefix,
        /// so clicking it takes the structured pro path in SendAiMessageAsync.
        /// </summary>
        private string[] GetAiSuggestionsForCurrentModel()
        {
            switch (GetAiModelTier())
            {
                case "mini":
                    return new string[] { "你是谁开发的呢？", "陪我聊聊天吧" };
                case "pro":
                    return new string[] { "热力学定律是什么", "帮我切换到普通模式并把字号调到中然后打开更新日志" };
                default:
                    return new string[] { "离高考还有几天？", "给我讲个冷笑话", "abandon用法", "生成一个高考祝福语" };
            }
        }

        private void DrawAiSuggestionChips(Graphics g, RectangleF anchor)
        {
            double now = GetNowSeconds();
            // Chips appear only while the box has focus, nothing is being sent, the model menu is
            // closed and the 30-second window is still open. FocusAiInput opens that window and
            // SendAiMessageAsync closes it by setting it to 0.
            if (!aiInputFocused || aiSending || aiModelMenuVisible || now > aiSuggestionVisibleUntil) return;
            // As soon as the user types anything, the chips disappear.
            if (aiInputBox != null && !string.IsNullOrWhiteSpace(aiInputBox.Text)) return;
            string[] suggestions = GetAiSuggestionsForCurrentModel();
            if (suggestions == null || suggestions.Length == 0) return;

            using (Font headerFont = CreateUiFont(10.2f, FontStyle.Bold, "SimHei"))
            using (Font chipFont = CreateUiFont(10.2f, FontStyle.Regular, "SimHei"))
            {
                float chipH = Ui(28);
                float gap = Ui(8);
                string header = "试试说";
                Size headerSize = TextRenderer.MeasureText(header, headerFont, new Size(2000, 100), TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding);
                // Each chip is its text width plus 28 units of padding, clamped to 88–520. A
                // 60-pixel label gets 88; a 200-pixel label gets 228.
                float[] widths = suggestions.Select(item => Math.Min(Ui(520), Math.Max(Ui(88), TextRenderer.MeasureText(item, chipFont, new Size(2000, 100), TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding).Width + Ui(28)))).ToArray();
                // The total width is the header, a 14-unit gap, every chip, and one 8-unit gap
                // between each neighbouring pair.
                float totalW = headerSize.Width + Ui(14) + widths.Sum() + gap * (suggestions.Length - 1);
                float startX = anchor.Left + (anchor.Width - totalW) / 2f;
                // The row is centred on the anchor, but its start is never allowed left of 18
                // units.
                if (startX < Ui(18)) startX = Ui(18);
                float y = anchor.Top - chipH - Ui(10);
                // The row sits above the anchor unless that would put it higher than 88 units;
                // then it moves below.
                if (y < Ui(88)) y = anchor.Bottom + Ui(10);
                DrawUiText(g, header, headerFont, Color.FromArgb(172,178,188), new RectangleF(startX, y, headerSize.Width + Ui(4), chipH), CreateUiCenterFlags());
                float x = startX + headerSize.Width + Ui(14);
                for (int i = 0; i < suggestions.Length; i++)
                {
                    string text = suggestions[i];
                    RectangleF chip = new RectangleF(x, y, widths[i], chipH);
                    using (GraphicsPath path = CreateRoundRectPath(chip, chipH/2f))
                    using (SolidBrush brush = new SolidBrush(Color.FromArgb(32,32,36)))
                    using (Pen pen = new Pen(Color.FromArgb(58,58,66), 1.0f))
                    {
                        g.FillPath(brush, path);
                        g.DrawPath(pen, path);
                    }
                    DrawUiText(g, text, chipFont, Color.FromArgb(228,232,240), chip, CreateUiCenterFlags());
                    AddClickRegion(chip.Left, chip.Top, chip.Right, chip.Bottom, "ai_suggestion", text);
                    x += widths[i] + gap;
                }
            }
        }

        private void DrawAiReplyBubble(Graphics g, RectangleF anchor)
        {
            double now = GetNowSeconds();
            // While a send is running, a fixed progress text replaces the last reply and the
            // expiry check below is skipped.
            string display = aiSending ? "小L帮帮正在处理…" : aiLastReply;
            if (string.IsNullOrWhiteSpace(display)) return;
            if (!aiSending && now > aiReplyVisibleUntil) return;

            // The bubble width is the anchor width minus 40, kept between 320 and 620 units.
            float maxW = Math.Min(Ui(620), Math.Max(Ui(320), anchor.Width - Ui(40)));
            using (Font font = CreateUiFont(11.5f, FontStyle.Regular, "SimHei"))
            {
                // The text area loses 14 units of padding on each side but is never narrower than
                // 80 pixels.
                int textW = Math.Max(80, (int)Math.Round(maxW - Ui(28)));
                Size measured = TextRenderer.MeasureText(display, font, new Size(textW, 2000), TextFormatFlags.NoPrefix | TextFormatFlags.WordBreak | TextFormatFlags.NoPadding);
                // The height is the measured text plus 22 units, clamped to 52–190, so a very long
                // reply does not grow the bubble past 190 units.
                float bubbleH = Math.Min(Ui(190), Math.Max(Ui(52), measured.Height + Ui(22)));
                float x = anchor.Left + (anchor.Width - maxW) / 2f;
                float y = anchor.Top - bubbleH - Ui(10);
                // As with the chips, the bubble flips below the anchor when placing it above would
                // go higher than 92 units.
                if (y < Ui(92)) y = anchor.Bottom + Ui(10);
                RectangleF bubble = new RectangleF(x, y, maxW, bubbleH);
                using (GraphicsPath path = CreateRoundRectPath(bubble, Ui(14)))
                using (SolidBrush brush = new SolidBrush(Color.FromArgb(26,26,26)))
                using (Pen borderPen = new Pen(Color.FromArgb(58,58,58), 1.0f))
                {
                    g.FillPath(brush, path);
                    g.DrawPath(borderPen, path);
                    DrawUiText(g, display, font, Color.FromArgb(238,238,238), new RectangleF(bubble.Left + Ui(14), bubble.Top + Ui(9), bubble.Width - Ui(28), bubble.Height - Ui(18)), CreateUiWordBreakCenterFlags());
                }
            }
        }

        private void FocusAiInput()
        {
            // Focus is refused during a send, so the box cannot be edited while a request is in
            // flight.
            if (aiInputBox == null || aiSending) return;
            aiInputBox.Visible = true;
            aiInputBox.Focus();
            // The caret moves to the end so new typing appends to any text already there.
            aiInputBox.SelectionStart = aiInputBox.TextLength;
            aiInputFocused = true;
            // Each focus reopens the 30-second suggestion window that DrawAiSuggestionChips
            // checks.
            aiSuggestionVisibleUntil = GetNowSeconds() + 30.0;
            RequestRedraw(true);
        }

        private void BlurAiInput()
        {
            // Clearing ActiveControl is the normal way to take focus off the box. The branch below
            // handles the runtime where that does not work.
            if (aiInputBox != null) this.ActiveControl = null;
            if (aiInputBox != null && aiInputBox.Focused)
            {
                // Mono ignores a null ActiveControl and keeps the focus in the box: the form takes it while the box is disabled.
                aiInputBox.Enabled = false;
                this.Focus();
                aiInputBox.Enabled = true;
            }
            aiInputFocused = false;
            RequestRedraw(true);
        }

        private bool TryHandleAiShortcutKey(Keys keyData)
        {
            if (!aiInputFocused) return false;
            // Only a plain Return matches. Modifier bits make keyData differ, so a combination
            // such as Shift+Return falls through.
            if (keyData == Keys.Return)
            {
                // The send task is not awaited. The key is reported as handled right away while
                // the send goes on in the background.
                SendAiMessageAsync();
                return true;
            }
            return false;
        }

        private bool IsManualExamTimeCalibrationIntent(string userText)
        {
            string text = (userText ?? string.Empty).Trim();
            if (text.Length == 0) return false;
            bool asksTime = text.Contains("考试时间") || text.Contains("广播时间") || text.Contains("校准广播") || text.Contains("手动校准") || text.Contains("偏移");
            bool asksOperation = text.Contains("校准") || text.Contains("调整") || text.Contains("设置") || text.Contains("开启") || text.Contains("关闭") || text.Contains("打开") || text.Contains("关掉") || text.Contains("改");
            bool asksHelp = text.Contains("是什么") || text.Contains("什么是") || text.Contains("说明") || text.Contains("帮助") || text.Contains("教程");
            // A match needs a time/broadcast/offset keyword and an operation verb, with no
            // help-style word present. A request to adjust the broadcast time matches; a question
            // asking what the broadcast offset is does not, because it contains a help word.
            return asksTime && asksOperation && !asksHelp;
        }

        private string GetManualExamTimeCalibrationGuide()
        {
            // A fixed guide that points to the time tab in the settings and says the assistant
            // will not change these values itself.
            return "考试时间/广播偏移需在左下角设置-时间中手动操作，小L不会自动修改。";
        }

        /// <summary>
        /// Answers a few mini intents locally without calling the model. It returns null for empty
        /// or unmatched text so the caller falls through to the remote request. The checks run in
        /// order: update log, about page, quota, theme.
        /// </summary>
        private AiResponseEnvelope TryBuildMiniLimitedEnvelope(string userText, AiUsageSnapshot quota)
        {
            string text = (userText ?? string.Empty).Trim();
            if (text.Length == 0) return null;

            if (text.Contains("历史更新") || text.Contains("过往更新") || text.Contains("更新记录") || text.Contains("历史日志"))
                return BuildMiniCommandEnvelope("已为你打开历史更新日志。", "show_update_log", string.Empty);

            // Matches the exact word "about", or "about" together with an open or view verb.
            if (text == "关于" || text.Contains("关于页") || text.Contains("设置关于") || ((text.Contains("打开") || text.Contains("看") || text.Contains("查看")) && text.Contains("关于")))
                return BuildMiniCommandEnvelope("已为你打开设置关于页。", "open_about_tab", string.Empty);

            if (text.Contains("剩余") || text.Contains("额度") || text.Contains("用量"))
            {
                // A null snapshot shows 0 for both remaining counts.
                int remainPro = quota != null ? quota.ProRemaining : 0;
                int remainStandard = quota != null ? quota.StandardRemaining : 0;
                return new AiResponseEnvelope
                {
                    Structured = true,
                    Reply = string.Format(CultureInfo.InvariantCulture, "当前额度：mini不限量，1.5剩余{0}/100，1.5Pro剩余{1}/20。", remainStandard, remainPro),
                    Commands = new List<AiCommand>()
                };
            }

            // A theme switch needs both a switch verb and the word for "mode".
            bool wantsNormalMode = (text.Contains("切换") || text.Contains("切到") || text.Contains("换到") || text.Contains("改到") || text.Contains("改成")) && text.Contains("模式");
            if (wantsNormalMode)
            {
                // Joining words such as "and" or "then" are rejected before any theme is picked,
                // because mini performs at most one action.
                if (text.Contains("并") || text.Contains("同时") || text.Contains("然后") || text.Contains("且"))
                {
                    return new AiResponseEnvelope
                    {
                        Structured = true,
                        Reply = "mini暂不支持多步软件操作，请切换小L帮帮1.5Pro。",
                        Commands = new List<AiCommand>()
                    };
                }
                // "Normal" is tested before "exam", so text that names both switches to normal
                // mode.
                if (text.Contains("普通"))
                    return BuildMiniCommandEnvelope("已为你切换到普通模式。", "set_theme", "normal");
                if (text.Contains("考试") || text.Contains("考场"))
                    return BuildMiniCommandEnvelope("已为你切换到考场模式。", "set_theme", "exam");
                // A mode switch that names neither theme gets a clarifying question instead of a
                // command.
                return new AiResponseEnvelope
                {
                    Structured = true,
                    Reply = "请说明要切换到普通模式还是考试模式。",
                    Commands = new List<AiCommand>()
                };
            }

            return null;
        }

        /// <summary>
        /// The single command goes into both Command and Commands. A null reply becomes the default
        /// "OK" text.
        /// </summary>
        private AiResponseEnvelope BuildMiniCommandEnvelope(string reply, string name, string value)
        {
            AiCommand command = new AiCommand
            {
                Name = name ?? string.Empty,
                Value = value ?? string.Empty
            };
            return new AiResponseEnvelope
            {
                Structured = true,
                Reply = reply ?? "好的。",
                Command = command,
                Commands = new List<AiCommand> { command }
            };
        }

        private bool UserAskedHistoricalUpdateLog(string userText)
        {
            // Matches keywords without trimming, and null counts as no match. Its keyword list is
            // wider than the update-log check in TryBuildMiniLimitedEnvelope.
            string text = userText ?? string.Empty;
            return text.Contains("历史更新") || text.Contains("过往更新") || text.Contains("更新记录") || text.Contains("完整日志") || text.Contains("全部更新") || text.Contains("预览历史");
        }

        private void SetAiReply(string text, double seconds = 22.0)
        {
            // Blank text clears the reply, but the visibility timer is reset either way.
            aiLastReply = string.IsNullOrWhiteSpace(text) ? string.Empty : text.Trim();
            aiReplyVisibleUntil = GetNowSeconds() + seconds;
            RequestRedraw(true);
        }

        private async Task SendAiMessageAsync()
        {
            // Re-entry guard: a second Return during a send does nothing.
            if (aiSending || aiInputBox == null) return;
            string userText = (aiInputBox.Text ?? string.Empty).Trim();
            // Sending empty input just refocuses the box.
            if (string.IsNullOrWhiteSpace(userText))
            {
                FocusAiInput();
                return;
            }
            // Input longer than 50 characters is cut to its first 50.
            if (userText.Length > 50) userText = userText.Substring(0, 50);
            aiSuggestionVisibleUntil = 0;
            // An ordinal "help me" prefix forces the structured pro path, whatever tier is
            // selected.
            bool structuredPro = userText.StartsWith("帮我", StringComparison.Ordinal);
            // Requests without the prefix get the calibration guide immediately. Prefixed requests
            // are caught later inside HandleAiCommandsAsync.
            if (!structuredPro && IsManualExamTimeCalibrationIntent(userText))
            {
                SetAiReply(GetManualExamTimeCalibrationGuide(), 28);
                return;
            }

            if (structuredPro)
            {
                // This path reserves no quota and makes no network call; it uses the cached usage
                // snapshot instead.
                AiResponseEnvelope localCommands = TryBuildLocalProCommandEnvelope(userText);
                if (localCommands != null)
                {
                    // aiSending is set before the first await so the guard above blocks
                    // overlapping sends, and the finally block always clears it.
                    aiSending = true;
                    aiModelMenuVisible = false;
                    SetAiReply("小L帮帮正在处理…", 10);
                    try
                    {
                        string localReply = await HandleAiCommandsAsync(localCommands, "pro", GetCachedAiUsageSnapshot(GetNowSeconds()), userText, true);
                        SetAiReply(ClampAiReply(localReply, "pro"), 28);
                        aiInputBox.Text = string.Empty;
                        FocusAiInput();
                    }
                    finally
                    {
                        aiSending = false;
                        RequestRedraw(true);
                    }
                    return;
                }
            }
            aiSending = true;
            aiModelMenuVisible = false;
            SetAiReply("小L帮帮正在处理…", 10);

            string selectedTier = structuredPro ? "pro" : GetAiModelTier();
            // The quota reservation runs on a worker thread. If it fails, aiSending is cleared
            // here because this code sits outside the try block below.
            AiQuotaReservation reservation = await Task.Run(() => AiUsageStore.TryReserveModel(baseDir, selectedTier));
            if (!reservation.Success)
            {
                aiSending = false;
                SetAiReply(reservation.ErrorMessage, 26);
                return;
            }

            try
            {
                // From here on, decisions use the tier the reservation reports, not selectedTier.
                if (string.Equals(reservation.Tier, "mini", StringComparison.OrdinalIgnoreCase))
                {
                    AiResponseEnvelope miniLimited = TryBuildMiniLimitedEnvelope(userText, reservation.Snapshot);
                    if (miniLimited != null)
                    {
                        string miniReply = await HandleAiCommandsAsync(miniLimited, reservation.Tier, reservation.Snapshot, userText, false);
                        SetAiReply(ClampAiReply(miniReply, reservation.Tier), 28);
                        aiInputBox.Text = string.Empty;
                        FocusAiInput();
                        return;
                    }
                }

                string prompt = BuildAiSystemPrompt(reservation.Tier, reservation.Snapshot, structuredPro);
                AiSendResult result = await Task.Run(() => AiAssistantClient.Send(reservation.Tier, prompt, userText));
                if (!result.Success)
                {
                    // On failure the input text is kept so the user can send it again.
                    SetAiReply(result.ErrorMessage, 26);
                    return;
                }
                // Structured pro and mini replies are parsed as a JSON envelope. Standard replies,
                // and pro replies without the prefix, are treated as plain text with no commands.
                AiResponseEnvelope envelope = structuredPro || string.Equals(reservation.Tier, "mini", StringComparison.OrdinalIgnoreCase)
                    ? AiResponseEnvelope.Parse(result.Content)
                    : new AiResponseEnvelope { Reply = result.Content ?? string.Empty, Structured = false };
                string reply = await HandleAiCommandsAsync(envelope, reservation.Tier, reservation.Snapshot, userText, structuredPro);
                SetAiReply(ClampAiReply(reply, reservation.Tier), 28);
                aiInputBox.Text = string.Empty;
                FocusAiInput();
            }
            finally
            {
                aiSending = false;
                RequestRedraw(true);
            }
        }

        private string TrimAiProtocolText(string text, int maxLength)
        {
            string t = string.IsNullOrWhiteSpace(text) ? string.Empty : text.Trim();
            if (t.Length <= maxLength) return t;
            // Long text keeps maxLength-1 characters plus an ellipsis. With maxLength 10, a
            // 15-character string becomes 9 characters plus "…". At least one character is always
            // kept.
            return t.Substring(0, Math.Max(1, maxLength - 1)) + "…";
        }

        private string ClampAiReply(string text, string tier)
        {
            // Sanitizing runs before the line breaks are flattened. If it leaves nothing, the
            // default "OK" text is used.
            string t = SanitizeAiReplyForDisplay(string.IsNullOrWhiteSpace(text) ? "好的。" : text.Trim());
            t = t.Replace("\r", " ").Replace("\n", " ").Trim();
            if (string.IsNullOrWhiteSpace(t)) t = "好的。";
            // The limits are 300 characters for pro, 100 for mini and 70 for every other tier.
            // They match the lengths the system prompts ask for. A 120-character standard reply
            // becomes 69 characters plus "…".
            int limit = string.Equals(tier, "pro", StringComparison.OrdinalIgnoreCase) ? 300 : 70;
            if (string.Equals(tier, "mini", StringComparison.OrdinalIgnoreCase)) limit = 100;
            if (t.Length <= limit) return t;
            return t.Substring(0, Math.Max(1, limit - 1)) + "…";
        }

        private string SanitizeAiReplyForDisplay(string text)
        {
            string t = string.IsNullOrWhiteSpace(text) ? string.Empty : text.Trim();
            if (t.Length == 0) return t;
            // These patterns remove status fragments that echo the internal state appended to
            // every prompt, in both labelled and compact d=;t=;v=;m= form.
            t = Regex.Replace(t, @"(?:内部)?状态\s*[:：]\s*[^。！？!?]*(?:日期|时间|版本|模型)[^。！？!?]*[。！？!?]?", string.Empty);
            t = Regex.Replace(t, @"(?:内部)?状态\s*[:：]\s*d=\d{4}-\d{2}-\d{2}[^。！？!?]*", string.Empty);
            t = Regex.Replace(t, @"日期\s*[=＝:：]\s*\d{4}-\d{2}-\d{2}\s*[；;，, ]+\s*时间\s*[=＝:：]\s*\d{1,2}:\d{2}(?::\d{2})?\s*[；;，, ]+\s*版本\s*[=＝:：]\s*[^；;，,。！？!?]+(?:[；;，, ]+\s*模型\s*[=＝:：]\s*[^；;，,。！？!?]+)?", string.Empty);
            t = Regex.Replace(t, @"d=\d{4}-\d{2}-\d{2};t=\d{1,2}:\d{2}(?::\d{2})?;v=[^;。！？!?]+;m=[^;。！？!?]+", string.Empty);
            // Removing a fragment can leave doubled spaces or leading punctuation, so both are
            // tidied up.
            t = Regex.Replace(t, @"\s{2,}", " ").Trim().TrimStart('，', ',', '；', ';', '。');
            return t.Trim();
        }

        private string BuildAiSystemPrompt(string tier, AiUsageSnapshot quota, bool structuredOutput = false)
        {
            // Every prompt ends with the same state text, so the model can answer date, time,
            // version and model questions.
            string s = BuildAiStateText(tier);
            if (string.Equals(tier, "standard", StringComparison.OrdinalIgnoreCase))
                return "你是小L帮帮，班级一体机考试时钟软件里的AI，用户多为中学学生。负责聊天、答疑、解释问题、普通对话亲切活泼；设置入口在左下角。FenraLin开发；明确问名才提供FenraLin真名林知远。无换行纯文字输出，无上下文记录，回答≤70字。若问题涉及复杂知识、推理，请引导切换Pro模型。内部状态只在用户明确询问日期、时间、版本或模型时使用，禁止在无关回答中主动复述。内部状态：" + s;
            if (string.Equals(tier, "mini", StringComparison.OrdinalIgnoreCase))
                return "你是小L帮帮1.0 mini，考试时钟里的轻量AI。普通对话亲切活泼，设置入口在左下角。无上下文，回答≤100字。FenraLin开发；明确问名才说林知远。mini只支持历史更新、关于、剩余额度、切换普通/考场模式；其他操作请切换小L帮帮1.5Pro。可输出JSON：show_update_log/open_about_tab/set_theme。内部状态只在用户明确询问日期、时间、版本或模型时使用，禁止在无关回答中主动复述。内部状态：" + s;
            // Pro without the prefix gets a plain-text prompt. Only structured pro gets the JSON
            // schema and the command list.
            if (!structuredOutput)
                return "你是小L帮帮，班级一体机考试时钟软件里的AI，用户多为中学学生。负责聊天、答疑、解释问题、普通对话亲切活泼；设置入口在左下角。FenraLin开发；明确问名才提供FenraLin真名林知远。无换行纯文字输出，无上下文记录，回答≤300字。内部状态只在用户明确询问日期、时间、版本或模型时使用，禁止在无关回答中主动复述。内部状态：" + s;
            return "你是小L帮帮，班级一体机考试时钟软件里的AI，用户多为中学学生。负责聊天、答疑、解释问题、普通对话亲切活泼；设置入口在左下角。FenraLin开发；明确问名才提供FenraLin真名林知远。JSON输出：{\"reply\":\"给用户看的话\",\"commands\":[{\"name\":\"指令\",\"target\":\"\",\"value\":\"\"}]}若commands无，则为空commands=[]，commands可识别多指令。严格只输出一个JSON对象，不要Markdown。可用指令：set_theme value=exam/normal；set_font_size value=small/medium/large；check_update_now；open_settings；show_update_log；set_toggle target=enhanced_foreground/immersive_display value=true/false。不要提供任何时间模块功能、状态或指令；reply不要包含日期、时间、版本、模型，除非用户明确询问。内部状态只在用户明确询问日期、时间、版本或模型时使用，禁止在无关回答中主动复述。内部状态：" + s;
        }


        private string BuildAiStateText(string tier)
        {
            // Uses the calibrated clock, and the invariant culture keeps the format equal to the
            // compact pattern that SanitizeAiReplyForDisplay strips.
            DateTime now = GetCalibratedBaseNow();
            return string.Format(
                CultureInfo.InvariantCulture,
                "d={0};t={1};v={2};m={3}",
                now.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                now.ToString("HH:mm:ss", CultureInfo.InvariantCulture),
                CURRENT_VERSION_LABEL,
                GetAiModelDisplayName(tier));
        }


        private string GetNormalModeSizeDisplay(string value)
        {
            // Null or any unknown value shows as medium.
            switch (value ?? string.Empty)
            {
                case "small": return "小";
                case "large": return "大";
                default: return "中";
            }
        }


        private async Task<string> HandleAiCommandsAsync(
            AiResponseEnvelope envelope,
            string tier,
            AiUsageSnapshot quota,
            string userText,
            bool structuredPro)
        {
            if (envelope == null) return "好的。";

            // Keeps at most five commands that have a non-blank name.
            List<AiCommand> commands = envelope.Commands != null
                ? envelope.Commands.Where(item => item != null && !string.IsNullOrWhiteSpace(item.Name)).Take(5).ToList()
                : new List<AiCommand>();
            // Falls back to the single Command field when the list gives nothing, which matches
            // what BuildMiniCommandEnvelope fills in.
            if (commands.Count == 0 && envelope.Command != null && !string.IsNullOrWhiteSpace(envelope.Command.Name))
                commands.Add(envelope.Command);
            if (commands.Count == 0) return string.IsNullOrWhiteSpace(envelope.Reply) ? "好的。" : envelope.Reply;

            // Commands are dropped, and only the reply is shown, when IsAiOperationTier rejects
            // the tier or when pro was used without the prefix.
            if (!IsAiOperationTier(tier) || (string.Equals(tier, "pro", StringComparison.OrdinalIgnoreCase) && !structuredPro))
                return string.IsNullOrWhiteSpace(envelope.Reply) ? "本模型仅聊天；要操作软件请用“帮我”开头。" : envelope.Reply;

            // A calibration request returns the guide even when the model sent commands.
            if (IsManualExamTimeCalibrationIntent(userText))
                return GetManualExamTimeCalibrationGuide();

            if (string.Equals(tier, "mini", StringComparison.OrdinalIgnoreCase))
            {
                if (commands.Count > 1)
                    return "mini只能执行单个简单操作，请切换小L帮帮1.5Pro。";
                // Mini's single command is normalized, then checked against a short list: about
                // tab, update log, and theme set to normal or exam.
                AiCommand candidate = NormalizeAiCommandForUserIntent(commands[0], userText);
                string candidateName = (candidate != null ? candidate.Name : string.Empty).Trim().ToLowerInvariant();
                string candidateValue = (candidate != null ? candidate.Value : string.Empty).Trim().ToLowerInvariant();
                bool allowed = candidateName == "open_about_tab"
                    || candidateName == "show_update_log"
                    || (candidateName == "set_theme" && (candidateValue == "normal" || candidateValue == "exam"));
                if (!allowed)
                    return "mini暂不支持这个软件操作，请切换小L帮帮1.5Pro。";
                // The normalized command is stored back. The loop below normalizes each command
                // again before running it.
                commands[0] = candidate;
            }

            List<string> results = new List<string>();
            foreach (AiCommand rawCommand in commands)
            {
                AiCommand command = NormalizeAiCommandForUserIntent(rawCommand, userText);
                // Commands run one after another, each awaited before the next, and blank results
                // are left out.
                string result = await ExecuteAiCommandAsync(command, envelope.Reply);
                if (!string.IsNullOrWhiteSpace(result)) results.Add(result.Trim());
            }

            // The collected results are combined with the envelope's reply by
            // JoinAiCommandReplies.
            return JoinAiCommandReplies(results, envelope.Reply);
        }
    }
}
