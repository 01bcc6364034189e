/*
 * Paints the settings dialog of the full-screen clock form and keeps its redraw bookkeeping.
 * DrawSettingsBox centres the dialog, draws its frame, header, tab strip and page panel, then
 * hands the page area to one per-tab drawing method chosen by activeTab, and finally paints the
 * floating numpad on top when it is visible. Every drawing method registers click regions carrying
 * an action string and sometimes a payload next to the pixels it paints, so geometry and clickable
 * areas are built in the same pass. The methods read shared form state such as configData, the
 * shutdown-editor fields and the numpad fields. BuildRenderState folds that state into one
 * signature string, and RequestRedraw merges repaint requests into a single Invalidate.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.IO;
using System.Windows.Forms;
using ExamClock.SharedCore;

namespace ExamClock {
    public sealed partial class ExamClockForm {
        /// <summary>
        /// Draws the scheduled-shutdown summary box and, when shutdownTimeEditorExpanded is set, an
        /// editor row under it: an hour field, a colon, a minute field, then confirm and clear
        /// buttons.
        /// </summary>
        private void DrawShutdownTimeEditor(Graphics g, float x, float y, float w) {
            float boxHeight = this.Ui(40f);
            RectangleF rect = new RectangleF(x, y, w, boxHeight);
            using (GraphicsPath path = this.CreateRoundRectPath(rect, this.Ui(14f)))
            using (SolidBrush fill = new SolidBrush(Color.FromArgb(16, 16, 16)))
            using (Pen border = new Pen(Color.FromArgb(42, 42, 42), 1f))
            using (Font font = this.CreateUiFont(12.25f, FontStyle.Regular, "SimHei")) {
                g.FillPath(fill, path);
                g.DrawPath(border, path);
                // A blank or whitespace-only configured time shows placeholder text instead. The
                // next line uses the same test to pick grey for the placeholder and white for a
                // real value.
                string text = string.IsNullOrWhiteSpace(this.configData.scheduled_shutdown_time) ? "点击设置" : this.configData.scheduled_shutdown_time;
                this.DrawUiText(g, text, font, string.IsNullOrWhiteSpace(this.configData.scheduled_shutdown_time) ? Color.FromArgb(170, 170, 170) : Color.White, rect, this.CreateUiCenterFlags());
            }

            // The summary box's click region is added before the expanded check, so the box stays
            // clickable while the editor is collapsed.
            this.AddClickRegion(x, y, x + w, y + boxHeight, "set_shutdown_time");

            if (!this.shutdownTimeEditorExpanded) {
                return;
            }

            float slotOffsetY = y + boxHeight + this.Ui(8f);
            float slotWidth = this.Ui(56f);
            float slotHeight = this.Ui(38f);
            float splitWidth = this.Ui(14f);
            float actionWidth = this.Ui(58f);
            float gap = this.Ui(6f);
            // The row needs two slots, the colon column, two buttons and five gaps. Taking each Ui
            // value at face value, that is 56*2 + 14 + 58*2 + 6*5 = 272.
            float totalWidth = slotWidth * 2f + splitWidth + actionWidth * 2f + gap * 5f;
            // Compact fallback when the row is wider than w. For w = 260, slotWidth = max(48, (260
            // - 14 - 108 - 25) / 2) = 56.5, and the new total is exactly 260.
            if (totalWidth > w) {
                gap = this.Ui(5f);
                actionWidth = this.Ui(54f);
                // The Ui(48) floor can leave the row wider than w. For w = 230 the slots stay at
                // 48 and the total is 243, so the centring offset on the next line clamps to 0 and
                // the row runs past the right edge.
                slotWidth = Math.Max(this.Ui(48f), (w - splitWidth - actionWidth * 2f - gap * 5f) / 2f);
                totalWidth = slotWidth * 2f + splitWidth + actionWidth * 2f + gap * 5f;
            }

            // The total counts five gaps, but only four sit between the drawn elements. The row
            // therefore ends one gap before totalWidth and is centred half a gap left of true
            // centre.
            float startX = x + Math.Max(0f, (w - totalWidth) / 2f);
            // The field shows its placeholder while the edit buffer is blank. It is drawn with the
            // focus outline when shutdownEditFocusedPart is exactly "hour", and the next field
            // does the same for "minute".
            this.DrawShutdownEditorField(g, startX, slotOffsetY, slotWidth, slotHeight, string.IsNullOrWhiteSpace(this.shutdownEditHour) ? "时" : this.shutdownEditHour, this.shutdownEditFocusedPart == "hour", "focus_shutdown_hour");
            using (Font colonFont = this.CreateUiFont(17f, FontStyle.Bold, "SimHei")) {
                this.DrawUiText(g, ":", colonFont, Color.White, new RectangleF(startX + slotWidth + gap, slotOffsetY, splitWidth, slotHeight), this.CreateUiCenterFlags());
            }

            this.DrawShutdownEditorField(g, startX + slotWidth + gap + splitWidth + gap, slotOffsetY, slotWidth, slotHeight, string.IsNullOrWhiteSpace(this.shutdownEditMinute) ? "分" : this.shutdownEditMinute, this.shutdownEditFocusedPart == "minute", "focus_shutdown_minute");
            // Each x is the running sum of the elements to its left. Confirm follows slot, gap,
            // colon, gap, slot, gap; clear adds one more button width and one more gap.
            this.DrawButton(g, startX + slotWidth * 2f + splitWidth + gap * 3f, slotOffsetY, actionWidth, slotHeight, "确定", "confirm_shutdown_time");
            this.DrawButton(g, startX + slotWidth * 2f + splitWidth + actionWidth + gap * 4f, slotOffsetY, actionWidth, slotHeight, "清除", "clear_shutdown_time");
        }

        /// <summary>
        /// Draws one rounded input cell and registers its click region under the given action. The
        /// corner radius is capped at half the height so short cells do not get over-rounded
        /// corners.
        /// </summary>
        private void DrawShutdownEditorField(Graphics g, float x, float y, float w, float h, string text, bool focused, string action) {
            RectangleF rect = new RectangleF(x, y, w, h);
            using (GraphicsPath path = this.CreateRoundRectPath(rect, Math.Min(this.Ui(12f), h / 2f)))
            using (SolidBrush fill = new SolidBrush(Color.FromArgb(14, 14, 14)))
            using (Pen border = new Pen(focused ? Color.FromArgb(76, 175, 255) : Color.FromArgb(52, 52, 52), focused ? 2f : 1f))
            using (Font font = this.CreateUiFont(14f, FontStyle.Bold, "SimHei")) {
                g.FillPath(fill, path);
                g.DrawPath(border, path);
                // Greys the text only when it equals one of the two placeholder labels passed in
                // by DrawShutdownTimeEditor. Real digits are drawn white.
                Color textColor = text == "时" || text == "分" ? Color.FromArgb(145, 145, 145) : Color.White;
                this.DrawUiText(g, text, font, textColor, rect, this.CreateUiCenterFlags());
            }

            this.AddClickRegion(x, y, x + w, y + h, action);
        }

        /// <summary>
        /// Lays out the system tab top to bottom, with every row offset from y: core-program
        /// status, the smart-start reference selector, the two low-disturbance toggles, then the
        /// shutdown-time editor. The core status is loaded again on every paint.
        /// </summary>
        private void DrawSystemTabContent(Graphics g, float x, float y, float w) {
            CoreDeploymentStatusInfo status = this.LoadCoreDeploymentStatus();
            float statusY = y + this.Ui(12f);
            using (Font titleFont = this.CreateUiFont(15f, FontStyle.Bold, "SimHei"))
            using (Font valueFont = this.CreateUiFont(14f, FontStyle.Regular, "SimHei")) {
                this.DrawUiText(g, "核心程序状态", titleFont, Color.FromArgb(220, 220, 220), x, statusY + this.Ui(1f));
                // The dot colour comes from status.status through GetCoreStatusColor. The status
                // text is drawn to its right.
                using (SolidBrush dot = new SolidBrush(this.GetCoreStatusColor(status.status))) {
                    g.FillEllipse(dot, x + this.Ui(154f), statusY + this.Ui(5f), this.Ui(12f), this.Ui(12f));
                }
                this.DrawUiText(g, status.status_text, valueFont, Color.White, x + this.Ui(174f), statusY);
            }

            float titleY = y + this.Ui(68f);
            this.DrawTitleDesc(g, x, titleY, w, "智能启动", string.Empty);
            float valueColumnWidth = this.Ui(28f);
            float valueX = x + valueColumnWidth;
            float rowReferenceY = titleY + this.Ui(52f);
            using (Pen guidePen = new Pen(Color.FromArgb(40, 40, 40), 1f)) {
                // A thin vertical guide line near the left edge runs past the reference-time and
                // low-disturbance rows to mark them as one group.
                g.DrawLine(guidePen, x + this.Ui(12f), rowReferenceY - this.Ui(12f), x + this.Ui(12f), rowReferenceY + this.Ui(110f));
            }
            using (Font subFont = this.CreateUiFont(15.25f, FontStyle.Bold, "SimHei")) {
                this.DrawUiText(g, "设置智能启动基准时间", subFont, Color.White, valueX, rowReferenceY + this.Ui(4f));
            }
            // The selector is right-aligned, and its width is capped at Ui(430) or 62% of the page
            // width, whichever is smaller.
            float rangeButtonsWidth = Math.Min(this.Ui(430f), w * 0.62f);
            // The four options carry payloads "0" to "3". The current level is formatted with the
            // invariant culture so it can match those strings; a stored level outside 0–3 leaves
            // no option selected.
            this.DrawSegmentedSelector(
                g,
                x + w - rangeButtonsWidth,
                rowReferenceY,
                rangeButtonsWidth,
                this.Ui(42f),
                new[] {
                    Tuple.Create("10min", "0"),
                    Tuple.Create("15min", "1"),
                    Tuple.Create("20min", "2"),
                    Tuple.Create("30min", "3")
                },
                this.configData.smart_start_reference_level.ToString(CultureInfo.InvariantCulture),
                "set_smart_start_reference_level",
                true);

            float quietLabelY = rowReferenceY + this.Ui(58f);
            using (Font subFont = this.CreateUiFont(14.6f, FontStyle.Bold, "SimHei")) {
                this.DrawUiText(g, "低打扰时间", subFont, Color.White, valueX, quietLabelY + this.Ui(2f));
            }

            // The two cards share the width left after the label column and a margin, capped at
            // Ui(205). For example, w = 700 gives min(205, (700 - 28 - 20) / 2 = 326) = 205.
            float cardW = Math.Min(this.Ui(205f), (w - valueColumnWidth - this.Ui(20f)) / 2f);
            float cardStartX = valueX + this.Ui(126f);
            // Each card shows the current boolean from configData and registers its own toggle
            // action. The second card sits one card width plus Ui(12) further right.
            this.DrawCheckOption(g, cardStartX, quietLabelY, cardW, "早读时段", "6:30-8:00", this.configData.smart_start_quiet_morning, "toggle_smart_quiet_morning");
            this.DrawCheckOption(g, cardStartX + cardW + this.Ui(12f), quietLabelY, cardW, "晚修时段", "18:30-22:30", this.configData.smart_start_quiet_evening, "toggle_smart_quiet_evening");

            float scheduledTitleY = quietLabelY + this.Ui(62f);
            using (Font scheduledFont = this.CreateUiFont(16.5f, FontStyle.Bold, "SimHei")) {
                this.DrawUiText(g, "设置定时关机", scheduledFont, Color.White, x, scheduledTitleY + this.Ui(4f));
            }

            // The editor is right-aligned at min(Ui(302), 46% of w). For w = 560 that is 257.6,
            // below the 272 needed by the full layout, so DrawShutdownTimeEditor switches to its
            // compact sizing.
            float editorWidth = Math.Min(this.Ui(302f), w * 0.46f);
            this.DrawShutdownTimeEditor(g, x + w - editorWidth, scheduledTitleY, editorWidth);
        }

        /// <summary>
        /// Draws the central-control tab: the device code, the policy-group selector, the sync and
        /// execution summary and, only in foreground mode, an emergency stop button.
        /// </summary>
        private void DrawControlTabContent(Graphics g, float x, float y, float w) {
            using (Font titleFont = this.CreateUiFont(15f, FontStyle.Bold, "SimHei"))
            using (Font codeFont = this.CreateUiFont(16f, FontStyle.Bold, "Consolas")) {
                this.DrawUiText(g, "设备唯一标识码：", titleFont, Color.FromArgb(220, 220, 220), x, y + this.Ui(18f));
                this.DrawUiText(g, this.GetDisplayDeviceCode(), codeFont, Color.White, x + this.Ui(174f), y + this.Ui(15f));
            }

            float titleY = y + this.Ui(72f);
            this.DrawTitleDesc(g, x, titleY, w, "组策略", "加入组策略的电脑可以接收集控设置、考试信息");
            float selectorY = titleY + this.Ui(84f);
            // The group selector is interactive only while group_policy_state is 0 or 2. Any other
            // state draws it disabled.
            bool enablePolicyGroupSelector = this.configData.group_policy_state == 0 || this.configData.group_policy_state == 2;
            string groupDisplay = this.GetPolicyGroupDisplayText();
            this.DrawGroupPolicySelector(g, x, selectorY, Math.Min(w, this.Ui(640f)), groupDisplay, enablePolicyGroupSelector);
            // runtimeState can be null when no control session is active. The time-number line
            // then falls back to 0, and the emergency button is skipped.
            ControlRuntimeState runtimeState = this.GetActiveControlRuntimeState(false);
            ControlSyncState syncState = this.LoadControlSyncState();
            float statusY = selectorY + this.Ui(72f);
            using (Font statusTitleFont = this.CreateUiFont(14.5f, FontStyle.Bold, "SimHei"))
            using (Font statusValueFont = this.CreateUiFont(11.25f, FontStyle.Regular, "SimHei")) {
                this.DrawUiText(g, "集控执行状态", statusTitleFont, Color.White, x, statusY);
                this.DrawUiText(g, "已获取最新信息号：" + this.FormatControlSummaryValue(syncState.latest_message_number, "未获取"), statusValueFont, Color.FromArgb(196, 196, 196), x, statusY + this.Ui(30f));
                this.DrawUiText(g, "正在执行时间编号：" + this.FormatControlSummaryValue(runtimeState != null ? runtimeState.active_time_no : 0, "无"), statusValueFont, Color.FromArgb(196, 196, 196), x, statusY + this.Ui(56f));
                // The pending list is drawn into a word-breaking rectangle about two lines tall
                // and at most Ui(760) wide, so long lists wrap instead of running off the page.
                this.DrawUiText(g, "待执行时间编号：" + this.FormatPendingTimeNos(syncState, runtimeState), statusValueFont, Color.FromArgb(196, 196, 196), new RectangleF(x, statusY + this.Ui(82f), Math.Min(w, this.Ui(760f)), this.Ui(42f)), this.CreateUiWordBreakFlags());
            }

            // The emergency button appears only when a runtime state exists and its
            // foreground_mode flag is set.
            if (runtimeState != null && runtimeState.foreground_mode) {
                float emergencyY = statusY + this.Ui(128f);
                this.DrawDangerButton(g, x, emergencyY, Math.Min(this.Ui(220f), w * 0.42f), this.Ui(40f), "紧急终止程序", "emergency_terminate_control");
            }
        }

        /// <summary>
        /// Draws the update tab: title, current version label, check schedule note, time of the
        /// last check, and a manual check button.
        /// </summary>
        private void DrawUpdateTabContent(Graphics g, float x, float y, float w, float h) {
            using (Font titleFont = this.CreateUiFont(17f, FontStyle.Bold, "SimHei"))
            using (Font valueFont = this.CreateUiFont(11.75f, FontStyle.Regular, "SimHei"))
            using (Font tipFont = this.CreateUiFont(10.75f, FontStyle.Regular, "SimHei")) {
                this.DrawUiText(g, "自动更新", titleFont, Color.White, x, y + this.Ui(18f));
                this.DrawUiText(g, "当前版本：" + CURRENT_VERSION_LABEL, valueFont, Color.FromArgb(216, 216, 216), x, y + this.Ui(52f));
                this.DrawUiText(g, "每天开机会检测一次版本更新", tipFont, Color.FromArgb(138, 138, 138), x, y + this.Ui(90f));
                this.DrawUiText(g, "上次检查：" + this.FormatLastUpdateCheckText(), tipFont, Color.FromArgb(138, 138, 138), x, y + this.Ui(118f));
            }

            // The check button is drawn in both modes. IsDevelopmentMode only adds the explanatory
            // note below it.
            this.DrawButton(g, x, y + this.Ui(168f), this.Ui(132f), this.Ui(36f), "立即检查更新", "check_update_now");
            if (this.IsDevelopmentMode()) {
                using (Font tipFont = this.CreateUiFont(10.75f, FontStyle.Regular, "SimHei")) {
                    this.DrawUiText(g, "当前处于开发模式：检测到 version.json，已禁用自动更新与手动更新。", tipFont, Color.FromArgb(138, 138, 138), new RectangleF(x, y + this.Ui(220f), w - this.Ui(8f), this.Ui(50f)), this.CreateUiWordBreakFlags());
                }
            }
        }

        /// <summary>
        /// Lays out the about tab. The header has an icon, the app name, the version and a
        /// channel-switch link on the left, with an update column on the right. The changelog fills
        /// the middle, and the footer holds a caption and the feedback button.
        /// </summary>
        private void DrawAboutTabContent(Graphics g, float x, float y, float w, float h) {
            float leftIconX = x;
            float iconY = y + this.Ui(18f);
            float leftIconSize = this.Ui(78f);
            RectangleF leftIconRect = new RectangleF(leftIconX, iconY, leftIconSize, leftIconSize);
            float textX = leftIconX + leftIconSize + this.Ui(18f);
            float updateW = this.Ui(210f);
            float updateX = x + w - updateW;
            // The text column runs from the icon to Ui(16) before the update column but never
            // narrower than Ui(180). On narrow pages it can therefore extend under the update
            // column.
            float textW = Math.Max(this.Ui(180f), updateX - textX - this.Ui(16f));
            this.DrawAboutHeaderIcon(g, leftIconRect);
            // The icon gets its own click region with the action "developer_icon_click", separate
            // from any button.
            this.AddClickRegion(leftIconRect.Left, leftIconRect.Top, leftIconRect.Right, leftIconRect.Bottom, "developer_icon_click");
            using (Font appNameFont = this.CreateUiFont(22f, FontStyle.Bold, "SimHei")) {
                this.DrawUiText(g, "考试时钟", appNameFont, Color.White, textX, iconY + this.Ui(4f));
            }
            using (Font versionFont = this.CreateUiFont(11.75f, FontStyle.Regular, "SimHei")) {
                RectangleF versionRect = new RectangleF(textX, iconY + this.Ui(42f), textW, this.Ui(24f));
                this.DrawUiText(g, CURRENT_VERSION_LABEL, versionFont, Color.FromArgb(196, 196, 196), versionRect, this.CreateUiLeftFlags());
            }
            // The link label depends on the current channel. The payload registered below is
            // always the other channel: "beta" sends "release", and anything else sends "beta".
            string toggleChannelText = this.GetUpdateChannel() == "beta" ? "退出Beta渠道" : "加入Beta预览体验计划";
            using (Font actionFont = this.CreateUiFont(10.75f, FontStyle.Bold, "SimHei")) {
                RectangleF optInRect = new RectangleF(textX, iconY + this.Ui(66f), textW, this.Ui(22f));
                this.DrawUiText(g, toggleChannelText, actionFont, Color.FromArgb(92, 158, 255), optInRect, this.CreateUiLeftFlags());
                this.AddClickRegion(optInRect.Left, optInRect.Top, optInRect.Right, optInRect.Bottom, "set_update_channel", this.GetUpdateChannel() == "beta" ? "release" : "beta");
            }
            this.DrawButton(g, updateX, y + this.Ui(4f), updateW, this.Ui(34f), "立即检查更新", "check_update_now");
            using (Font tipFont = this.CreateUiFont(9.7f, FontStyle.Regular, "SimHei")) {
                this.DrawUiText(g, "上次检查时间：" + this.FormatLastUpdateCheckText(), tipFont, Color.FromArgb(142, 142, 142), new RectangleF(updateX, y + this.Ui(44f), updateW, this.Ui(20f)), this.CreateUiCenterFlags());
            }
            using (Font logFont = this.CreateUiFont(10.75f, FontStyle.Bold, "SimHei")) {
                RectangleF logRect = new RectangleF(updateX, y + this.Ui(66f), updateW, this.Ui(22f));
                this.DrawUiText(g, "查看历史更新日志", logFont, Color.FromArgb(92, 158, 255), logRect, this.CreateUiCenterFlags());
                this.AddClickRegion(logRect.Left, logRect.Top, logRect.Right, logRect.Bottom, "download_update_log");
            }
            float contentTop = iconY + this.Ui(112f);
            // contentBottom is both the footer baseline and the lower limit of the changelog area.
            float contentBottom = y + h - this.Ui(36f);
            using (Font changelogFont = this.CreateUiFont(11.75f, FontStyle.Regular, "SimHei")) {
                // The changelog height is at least Ui(80), even when the space between contentTop
                // and contentBottom is smaller. In that case the text can overlap the footer.
                RectangleF changelogRect = new RectangleF(x, contentTop, w - this.Ui(10f), Math.Max(this.Ui(80f), contentBottom - contentTop - this.Ui(10f)));
                this.DrawUiText(g, this.GetAboutChangelogText(), changelogFont, Color.FromArgb(216, 216, 216), changelogRect, this.CreateUiWordBreakFlags());
            }
            using (Font authorFont = this.CreateUiFont(16.5f, FontStyle.Bold, "SimHei")) {
                this.DrawUiText(g, "FenraLin 制作", authorFont, Color.White, x, contentBottom);
            }
            float feedbackW = this.Ui(118f);
            float feedbackH = this.Ui(34f);
            float buttonX = x + w - feedbackW;
            float buttonY = contentBottom - this.Ui(4f);
            // While highlighted, the fill alternates with the parity of (int)(now * 2.2), flipping
            // about every 0.45 s. For example, now = 10.0 gives 22 (green) and now = 10.5 gives 23
            // (dark). The green border stays on for as long as the highlight lasts.
            bool highlightFeedback = this.ShouldHighlightFeedbackButton();
            RectangleF feedbackRect = new RectangleF(buttonX, buttonY, feedbackW, feedbackH);
            using (GraphicsPath feedbackPath = this.CreateRoundRectPath(feedbackRect, this.Ui(13f)))
            using (SolidBrush feedbackFill = new SolidBrush(highlightFeedback && ((int)(this.GetNowSeconds() * 2.2)) % 2 == 0 ? Color.FromArgb(34, 96, 54) : Color.FromArgb(24, 24, 24)))
            using (Pen feedbackBorder = new Pen(highlightFeedback ? Color.FromArgb(102, 255, 163) : Color.FromArgb(56, 56, 56), highlightFeedback ? 1.5f : 1f))
            using (Font feedbackFont = this.CreateUiFont(11.25f, highlightFeedback ? FontStyle.Bold : FontStyle.Regular, "SimHei")) {
                g.FillPath(feedbackFill, feedbackPath);
                g.DrawPath(feedbackBorder, feedbackPath);
                this.DrawUiText(g, "问题反馈", feedbackFont, Color.White, feedbackRect, this.CreateUiCenterFlags());
            }
            this.AddClickRegion(buttonX, buttonY, buttonX + feedbackW, buttonY + feedbackH, "open_feedback_form");
        }

        /// <summary>
        /// Draws the developer tab as a two-column grid of test buttons. Each sends the shared
        /// "developer_action" action with a payload naming the test, except the last danger button,
        /// which has its own action.
        /// </summary>
        private void DrawDeveloperTabContent(Graphics g, float x, float y, float w, float h) {
            this.DrawTitleDesc(g, x, y + this.Ui(10f), w, "开发者界面", "以下功能用于提前触发测试，点击后立即执行。");

            float buttonY = y + this.Ui(92f);
            float rowGap = this.Ui(12f);
            float buttonH = this.Ui(38f);
            float colGap = this.Ui(14f);
            // The two columns split the width minus one column gap. Each new row moves buttonY
            // down by one button height plus rowGap.
            float buttonW = (w - colGap) / 2f;
            this.DrawButton(g, x, buttonY, buttonW, buttonH, "触发假的更新界面", "developer_action", "fake_update");
            this.DrawButton(g, x + buttonW + colGap, buttonY, buttonW, buttonH, "触发Seewo防", "developer_action", "seewo_guard");
            buttonY += buttonH + rowGap;
            this.DrawButton(g, x, buttonY, buttonW, buttonH, "进入集控前台模式", "developer_action", "control_foreground");
            this.DrawButton(g, x + buttonW + colGap, buttonY, buttonW, buttonH, "进入集控严格模式", "developer_action", "control_strict");
            buttonY += buttonH + rowGap;
            this.DrawButton(g, x, buttonY, buttonW, buttonH, "进入集控考试严格模式", "developer_action", "control_exam_strict");
            // The danger button shares the second column, but its width is capped at Ui(220).
            this.DrawDangerButton(g, x + buttonW + colGap, buttonY, Math.Min(buttonW, this.Ui(220f)), buttonH, "清除测试集控", "developer_clear_control");

            using (Font tipFont = this.CreateUiFont(10.75f, FontStyle.Regular, "SimHei")) {
                this.DrawUiText(g, "入口：设置-关于页连续点击考试时钟图标6次。", tipFont, Color.FromArgb(138, 138, 138), new RectangleF(x, y + h - this.Ui(44f), w, this.Ui(30f)), this.CreateUiLeftFlags());
            }
        }

        /// <summary>
        /// Draws the whole settings dialog centred on the screen and stores its bounds in
        /// settingsRect. The order is frame, header, tabs, page panel, tab content, then the numpad
        /// last, so the numpad paints over the page.
        /// </summary>
        private void DrawSettingsBox(Graphics g) {
            int boxW = this.settingsBoxW;
            int boxH = this.settingsBoxH;
            // Centring uses half the leftover screen space. A box larger than the screen gets a
            // negative left or top.
            float left = (this.screenW - boxW) / 2f;
            float top = (this.screenH - boxH) / 2f;
            this.settingsRect = new RectangleF(left, top, boxW, boxH);
            using (GraphicsPath boxPath = this.CreateRoundRectPath(this.settingsRect, this.Ui(24f)))
            using (GraphicsPath innerPath = this.CreateRoundRectPath(new RectangleF(left + 3f, top + 3f, boxW - 6f, boxH - 6f), this.Ui(21f)))
            using (SolidBrush boxFill = new SolidBrush(Color.FromArgb(9, 9, 9)))
            using (Pen outerPen = new Pen(Color.FromArgb(58, 58, 58), 3f))
            using (Pen innerPen = new Pen(Color.FromArgb(22, 22, 22), 1f)) {
                g.FillPath(boxFill, boxPath);
                g.DrawPath(outerPen, boxPath);
                g.DrawPath(innerPen, innerPath);
            }

            float titleLeft = left + this.Ui(12f);
            float titleTop = top + this.Ui(12f);
            float titleRight = left + boxW - this.Ui(12f);
            // The header height comes from settingsHeaderH, and the tab strip starts Ui(12) below
            // it.
            float titleBottom = titleTop + this.settingsHeaderH;
            RectangleF titleRect = new RectangleF(titleLeft, titleTop, titleRight - titleLeft, titleBottom - titleTop);
            using (GraphicsPath titlePath = this.CreateRoundRectPath(titleRect, this.Ui(16f)))
            using (SolidBrush titleFill = new SolidBrush(Color.FromArgb(17, 17, 17)))
            using (Pen titlePen = new Pen(Color.FromArgb(45, 45, 45), 1f)) { 
                using (Font titleFont = this.CreateUiFont(16.75f, FontStyle.Bold, "SimHei")) {
                    g.FillPath(titleFill, titlePath);
                    g.DrawPath(titlePen, titlePath);
                    this.DrawUiText(g, "设置", titleFont, Color.White, titleRect, this.CreateUiCenterFlags());
                }
            }
            float contentLeft = left + this.settingsInnerPad;
            int contentWidth = boxW - this.settingsInnerPad * 2;
            float tabTop = titleBottom + this.Ui(12f);

            this.DrawSettingsTabs(g, contentLeft, tabTop);

            float pageTop = tabTop + this.tabH + this.Ui(14f);
            // The page panel starts under the tabs and stops a fixed 18 px above the box bottom.
            RectangleF pageRect = new RectangleF(contentLeft, pageTop, contentWidth, (top + boxH) - 18f - pageTop);
            using (GraphicsPath pagePath = this.CreateRoundRectPath(pageRect, this.Ui(18f)))
            using (SolidBrush pageFill = new SolidBrush(Color.FromArgb(16, 16, 16)))
            using (Pen pagePen = new Pen(Color.FromArgb(35, 35, 35), 1f)) {
                g.FillPath(pageFill, pagePath);
                g.DrawPath(pagePen, pagePath);
            }
            // pagePad is an x coordinate: the content left edge plus Ui(16). The inner width
            // removes Ui(16) from each side to match.
            float pagePad = contentLeft + this.Ui(16f);
            float pageContentTop = pageTop + this.Ui(12f);
            float pageInnerWidth = contentWidth - this.Ui(32f);
            // The height for tabs that take one runs from pageContentTop to Ui(18) above the box
            // bottom, minus another Ui(12) of bottom padding.
            float pageInnerHeight = top + boxH - this.Ui(18f) - pageContentTop - this.Ui(12f);

            // The tab is chosen by exact string match on activeTab. An unknown value leaves the
            // page panel empty. Only the AI, about and developer tabs receive a height.
            switch (this.activeTab) {
                case "时间":
                    this.DrawTimeTabContent(g, pagePad, pageContentTop, pageInnerWidth);
                    break;
                case "主题":
                    this.DrawThemeTabContent(g, pagePad, pageContentTop, pageInnerWidth);
                    break;
                case "AI":
                    this.DrawAiSettingsTabContent(g, pagePad, pageContentTop, pageInnerWidth, pageInnerHeight);
                    break;
                case "显示":
                    this.DrawDisplayTabContent(g, pagePad, pageContentTop, pageInnerWidth);
                    break;
                case "系统":
                    this.DrawSystemTabContent(g, pagePad, pageContentTop, pageInnerWidth);
                    break;
                case "集控":
                    this.DrawControlTabContent(g, pagePad, pageContentTop, pageInnerWidth);
                    break;
                case "关于":
                    this.DrawAboutTabContent(g, pagePad, pageContentTop, pageInnerWidth, pageInnerHeight);
                    break;
                case "开发者":
                    this.DrawDeveloperTabContent(g, pagePad, pageContentTop, pageInnerWidth, pageInnerHeight);
                    break;
            }

            if (this.floatingNumpadVisible) {
                // The numpad is anchored to the box's bottom-right corner: width 254 from an x of
                // right - 286 leaves Ui(32) to the right edge, and height 306 from bottom - 350
                // leaves Ui(44) below.
                this.DrawFloatingNumpad(g, left + boxW - this.Ui(286f), top + boxH - this.Ui(350f), this.Ui(254f), this.Ui(306f));
            }
        }

        /// <summary>
        /// Draws the numpad panel: a drop shadow, the title, a value display, and a 5×3 key grid
        /// whose layout depends on floatingNumpadTarget.
        /// </summary>
        private void DrawFloatingNumpad(Graphics g, float x, float y, float w, float h) {
            // The whole panel is registered as "numpad_overlay" first. The key regions added
            // afterwards all lie inside it.
            this.AddClickRegion(x, y, x + w, y + h, "numpad_overlay");
            RectangleF outer = new RectangleF(x, y, w, h);
            // The shadow is the same rectangle shifted by Ui(4), Ui(5) and filled with translucent
            // black before the panel, so only its offset edge shows.
            RectangleF shadow = new RectangleF(x + this.Ui(4f), y + this.Ui(5f), w, h);
            using (GraphicsPath shadowPath = this.CreateRoundRectPath(shadow, this.Ui(20f)))
            using (GraphicsPath path = this.CreateRoundRectPath(outer, this.Ui(20f)))
            using (SolidBrush shadowFill = new SolidBrush(Color.FromArgb(110, 0, 0, 0)))
            using (SolidBrush fill = new SolidBrush(Color.FromArgb(12, 12, 12)))
            using (Pen border = new Pen(Color.FromArgb(60, 60, 60), 1.5f)) {
                g.FillPath(shadowFill, shadowPath);
                g.FillPath(fill, path);
                g.DrawPath(border, path);
            }
            using (Font titleFont = this.CreateUiFont(13.2f, FontStyle.Bold, "SimHei"))
            using (Font valueFont = this.CreateUiFont(17.5f, FontStyle.Bold, "Consolas"))
            using (SolidBrush displayFill = new SolidBrush(Color.FromArgb(245, 245, 245)))
            using (SolidBrush innerFill = new SolidBrush(Color.FromArgb(18, 18, 18)))
            using (Pen innerPen = new Pen(Color.FromArgb(52, 52, 52), 1f)) {
                this.DrawUiText(g, this.GetFloatingNumpadTitle(), titleFont, Color.White, x + this.Ui(14f), y + this.Ui(12f));
                float valueTop = y + this.Ui(40f);
                RectangleF valueRect = new RectangleF(x + this.Ui(14f), valueTop, w - this.Ui(28f), this.Ui(38f));
                using (GraphicsPath valuePath = this.CreateRoundRectPath(valueRect, this.Ui(13f))) {
                    g.FillPath(innerFill, valuePath);
                    g.DrawPath(innerPen, valuePath);
                }
                // The value text gets a rectangle inset Ui(20) from the panel sides, a little more
                // than the Ui(14) of the display box, to keep it off the rounded corners.
                this.DrawUiText(g, this.GetFloatingNumpadDisplayText(), valueFont, displayFill.Color, new RectangleF(x + this.Ui(20f), valueTop, w - this.Ui(40f), this.Ui(38f)), this.CreateUiCenterFlags());
            }

            // The "manual_offset" target gets a decimal point and a sign key. Other targets get
            // "clear" in two cells, and both send the same payload.
            string[][] rows = this.floatingNumpadTarget == "manual_offset"
                ? new[] { new[] { "1", "2", "3" }, new[] { "4", "5", "6" }, new[] { "7", "8", "9" }, new[] { "back", "0", "dot" }, new[] { "sign", "close", "ok" } }
                : new[] { new[] { "1", "2", "3" }, new[] { "4", "5", "6" }, new[] { "7", "8", "9" }, new[] { "back", "0", "clear" }, new[] { "clear", "close", "ok" } };
            float keypadTop = y + this.Ui(88f);
            float buttonGap = this.Ui(6f);
            float horizontalPad = this.Ui(14f);
            // For w = 254: (254 - 28 - 12) / 3 ≈ 71.3 per column.
            float columnWidth = (w - horizontalPad * 2f - buttonGap * 2f) / 3f;
            float bottomPad = this.Ui(14f);
            // The rows share the height left under the Ui(88) header after bottom padding and the
            // gaps between rows, with a Ui(30) minimum. For h = 306: (306 - 88 - 14 - 24) / 5 =
            // 36.
            float buttonHeight = Math.Max(this.Ui(30f), (h - this.Ui(88f) - bottomPad - buttonGap * (rows.Length - 1)) / rows.Length);
            for (int row = 0; row < rows.Length; row++) {
                for (int col = 0; col < rows[row].Length; col++) {
                    string key = rows[row][col];
                    // Blank cells are skipped, leaving a hole in the grid. Neither table above
                    // contains one.
                    if (string.IsNullOrWhiteSpace(key)) {
                        continue;
                    }
                    float cellX = x + horizontalPad + col * (columnWidth + buttonGap);
                    float cellY = keypadTop + row * (buttonHeight + buttonGap);
                    this.DrawFloatingNumpadButton(g, cellX, cellY, columnWidth, buttonHeight, key, "numpad_key", key);
                }
            }
        }

        /// <summary>
        /// Maps key codes to display labels; digits pass through unchanged. The payload is still
        /// the raw code, so the handler receives "back", "sign" and so on, not the labels.
        /// </summary>
        private void DrawFloatingNumpadButton(Graphics g, float x, float y, float w, float h, string key, string action, string payload) {
            string label;
            switch (key) {
                case "back":
                    label = "⌫";
                    break;
                case "clear":
                    label = "清空";
                    break;
                case "close":
                    label = "关闭";
                    break;
                case "ok":
                    label = "确定";
                    break;
                case "sign":
                    label = "+/-";
                    break;
                case "dot":
                    label = ".";
                    break;
                default:
                    label = key;
                    break;
            }

            this.DrawButton(g, x, y, w, h, label, action, payload);
        }

        /// <summary>
        /// Rounds to one decimal, drops the decimal for whole values, and turns negative zero into
        /// "0". For example, 2.04 becomes "2", -1.25 becomes "-1.2" because Math.Round rounds
        /// halves to even, and -0.04 becomes "-0" and then "0".
        /// </summary>
        private string FormatOffsetText(float value) {
            float rounded = (float)Math.Round(value, 1);
            string text = Math.Abs(rounded % 1f) < 0.0001f ? rounded.ToString("0", CultureInfo.InvariantCulture) : rounded.ToString("0.0", CultureInfo.InvariantCulture);
            return text == "-0" || text == "-0.0" ? "0" : text;
        }

        /// <summary>
        /// Builds a "|"-joined signature of everything the screen draws from. Two calls return the
        /// same string unless one of the listed values changes, and the clock text alone changes it
        /// with each displayed time.
        /// </summary>
        private string BuildRenderState(double? nowTs = null) {
            // A caller can pass nowTs so the hint, the immersive check, the AI checks and the
            // cached stamps all use the same instant.
            double now = nowTs ?? this.GetNowSeconds();
            HintInfo hintInfo = this.GetHintInfo(now);
            ControlRuntimeState runtime = this.GetActiveControlRuntimeState(false);
            LocalSettings effective = this.GetEffectiveLocalSettings(false);
            // The cache fields are passed by ref so GetCachedFileWriteStamp can read and update
            // the stored stamp, ticks and check time for each file between calls.
            string coreStatusWriteStamp = this.GetCachedFileWriteStamp(this.coreStatusPath, "no-core-status", ref this.cachedCoreStatusWriteStamp, ref this.cachedCoreStatusWriteTicks, ref this.cachedCoreStatusCheckedAt, now);
            string controlRuntimeWriteStamp = this.GetCachedFileWriteStamp(this.controlRuntimePath, "no-control-runtime", ref this.cachedControlRuntimeWriteStamp, ref this.cachedControlRuntimeStampTicks, ref this.cachedControlRuntimeStampCheckedAt, now);
            string aiUsageSignature = this.GetCachedAiUsageSignature(now);
            return string.Join("|", new object[] {
                this.screenW,
                this.screenH,
                this.IsExamMode(),
                this.settingsVisible,
                this.activeTab,
                this.CurrentTimeText(),
                hintInfo.Text,
                hintInfo.Color.ToArgb(),
                effective.normal_mode_size,
                effective.enhanced_foreground,
                effective.immersive_display,
                effective.prevent_seewo_screensaver,
                effective.use_classisland_offset,
                this.displayOffsetSeconds.ToString("0.###"),
                this.shutdownTimeEditorExpanded,
                this.shutdownEditHour,
                this.shutdownEditMinute,
                this.floatingNumpadVisible,
                this.floatingNumpadTarget,
                this.floatingNumpadValue,
                this.configData.device_code,
                this.configData.group_policy_state,
                string.Join(",", this.GetVisiblePolicyGroups()),
                runtime != null ? runtime.display_title : string.Empty,
                runtime != null ? string.Join("\n", runtime.footer_lines ?? new List<string>()) : string.Empty,
                runtime != null && runtime.temp_settings != null ? runtime.temp_settings.ToSignature() : "-",
                runtime != null ? runtime.control_mode : string.Empty,
                runtime != null ? runtime.strict_mode.ToString() : "false",
                runtime != null ? runtime.foreground_mode.ToString() : "false",
                this.localExitHintText,
                this.pendingExitClickActive,
                this.ShouldShowImmersiveDecorations(now),
                coreStatusWriteStamp,
                controlRuntimeWriteStamp,
                CURRENT_VERSION_LABEL,
                this.GetUpdateChannel(),
                this.ShouldShowFeedbackPrompt().ToString(),
                this.configData.feedback_clicked_build,
                this.ShouldShowAiAssistantBar(now).ToString(),
                this.aiInputBox != null ? this.aiInputBox.Text : string.Empty,
                this.aiLastReply,
                this.aiSending.ToString(),
                this.aiInputFocused.ToString(),
                this.aiHelpVisible.ToString(),
                this.aiModelMenuVisible.ToString(),
                (now <= this.aiSuggestionVisibleUntil).ToString(),
                this.GetAiModelTier(),
                aiUsageSignature
            });
        }

        /// <summary>
        /// Asks for a repaint without queuing duplicates. Once redrawPending is set, further
        /// requests return early until it is reset; nothing is queued after the form is disposed or
        /// while it is disposing.
        /// </summary>
        private void RequestRedraw(bool force = false) {
            // force is ORed into renderDirty before the early return, so a forced request still
            // marks the render dirty when no new Invalidate is issued. This method never clears
            // the flag.
            this.renderDirty |= force;
            if (this.IsDisposed || this.Disposing || this.redrawPending) {
                return;
            }

            this.redrawPending = true;
            this.Invalidate();
        }
    }
}
