/*
 * Paints parts of the clock's full-screen view and its settings panel, and runs the inline editor
 * for the scheduled shutdown time. The drawing helpers take a Graphics and a position, size
 * everything through Ui, and register click regions with action names as they paint, using the
 * same coordinates they draw at. The per-tab content methods stack these helpers in rows and read
 * their state from configData and the other helpers in the partial class. The shutdown editor
 * keeps hour and minute text buffers with a focused part: ToggleShutdownTimeEditor fills them,
 * TryHandleShutdownEditorKey edits them, and ConfirmShutdownTimeFromEditor validates them before
 * writing, saving and starting the core. The core deployment status is read from disk at most once
 * every two seconds and is otherwise served from cached fields.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.IO;
using System.Linq;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using ExamClock.SharedUi;
using ExamClock.SharedCore;

namespace ExamClock
{
    public sealed partial class ExamClockForm : Form
    {
        /// <summary>
        /// Draws one hint line inside rect at a pixel font size. One exact hint text gets a
        /// two-style rendering, with its first two characters in bold and the rest in regular
        /// weight. Every other text is drawn in a single regular font, centred at the top of rect.
        /// </summary>
        private void DrawHintInfoText(Graphics g, HintInfo hint, RectangleF rect, float fontSize)
        {
            // Nothing is drawn for a null hint, an empty text or a fully transparent colour, so a
            // caller can hide a hint by setting its alpha to zero.
            if (hint == null || string.IsNullOrEmpty(hint.Text) || hint.Color.A == 0)
            {
                return;
            }
            if (string.Equals(hint.Text, "双击退出考试时钟", StringComparison.Ordinal))
            {
                using (var boldFont = SharedFontManager.CreateFont(baseDir, fontSize, FontStyle.Bold, GraphicsUnit.Pixel))
                using (var regularFont = SharedFontManager.CreateFont(baseDir, fontSize, FontStyle.Regular, GraphicsUnit.Pixel))
                using (Brush brush = new SolidBrush(hint.Color))
                using (var format = new StringFormat(StringFormat.GenericTypographic))
                {
                    // GenericTypographic with NoWrap measures each run without the extra padding
                    // GDI+ adds by default, so the regular run can start exactly where the bold
                    // run ends and the two read as one line.
                    format.FormatFlags |= StringFormatFlags.NoWrap;
                    var prefixSize = g.MeasureString("双击", boldFont, new PointF(0f, 0f), format);
                    var suffixSize = g.MeasureString("退出考试时钟", regularFont, new PointF(0f, 0f), format);
                    float totalWidth = prefixSize.Width + suffixSize.Width;
                    float textHeight = Math.Max(prefixSize.Height, suffixSize.Height);
                    // The combined width is centred horizontally: with rect.Width 400 and a total
                    // of 300, originX is rect.Left + 50. A run wider than rect gives a negative
                    // offset and starts left of rect.Left.
                    float originX = rect.Left + (rect.Width - totalWidth) / 2f;
                    // The vertical offset is clamped at zero, so text taller than rect is pinned
                    // to its top rather than pushed above it.
                    float originY = rect.Top + Math.Max(0f, (rect.Height - textHeight) / 2f);
                    g.DrawString("双击", boldFont, brush, new PointF(originX, originY), format);
                    g.DrawString("退出考试时钟", regularFont, brush, new PointF(originX + prefixSize.Width, originY), format);
                }
                return;
            }

            using (var font = SharedFontManager.CreateFont(baseDir, fontSize, FontStyle.Regular, GraphicsUnit.Pixel))
            using (Brush brush = new SolidBrush(hint.Color))
            using (var format = CreateTopCenteredFormat())
            {
                g.DrawString(hint.Text, font, brush, rect, format);
            }
        }
        /// <summary>
        /// Draws the title and footer overlay of the active control state. It draws nothing when
        /// GetActiveControlRuntimeState(false) returns null. The title is drawn when it is not
        /// blank, and the footer block is drawn only when at least one footer line is not blank.
        /// </summary>
        private void DrawControlBanner(Graphics g)
        {
            var runtimeControl = GetActiveControlRuntimeState(false);
            if (runtimeControl == null)
            {
                return;
            }

            string title = runtimeControl.display_title;
            if (!string.IsNullOrWhiteSpace(title))
            {
                // The title box is 88% of the screen width, capped at Ui(1380), and centred
                // horizontally near the top.
                float titleWidth = Math.Min(screenW * 0.88f, Ui(1380f));
                float titleHeight = Ui(82f);
                float titleX = (screenW - titleWidth) / 2f;
                float titleY = Ui(10f);
                var titleRect = new RectangleF(titleX, titleY, titleWidth, titleHeight);
                var titleShadowRect = titleRect;
                titleShadowRect.Offset(0, Ui(1.8f));
                using (Font titleFont = CreateUiFont(24.5f, FontStyle.Bold, "SimHei"))
                {
                    // The translucent black copy is offset Ui(1.8) downward and drawn first, so
                    // the light text painted over it looks like it casts a shadow.
                    DrawUiText(g, title, titleFont, Color.FromArgb(168, 0, 0, 0), titleShadowRect, CreateUiWordBreakCenterFlags());
                    DrawUiText(g, title, titleFont, Color.FromArgb(248, 248, 248), titleRect, CreateUiWordBreakCenterFlags());
                }
            }

            // Only the first three non-blank footer lines are kept. A null list is treated like an
            // empty one, which returns before anything is drawn.
            var items = runtimeControl.footer_lines == null
                ? new List<string>()
                : runtimeControl.footer_lines.Where(item => !string.IsNullOrWhiteSpace(item)).Take(3).ToList();
            if (items.Count == 0)
            {
                return;
            }
            string bodyText = string.Join("\n", items);
            // Ui receives the summed height: two lines give Ui(42 + 52) = Ui(94).
            float height = Ui(42f + items.Count * 26f);
            float width = Math.Min(screenW * 0.9f, Ui(1320f));
            float x = (screenW - width) / 2f;
            float bottomY = screenH - height - Ui(34f);
            var aiBarLayout = GetAiBarLayout();
            // The block normally sits Ui(34) above the screen bottom. It is moved up to end Ui(8)
            // above the AI bar's top when that position is higher, and it is then clamped so its
            // top never goes above Ui(100).
            float collisionY = Math.Min(bottomY, aiBarLayout.Top - height - Ui(8f));
            collisionY = Math.Max(Ui(100f), collisionY);
            var rect = new RectangleF(x, collisionY, width, height);
            var shadowRect = rect;
            shadowRect.Offset(0, Ui(1.5f));
            using (Font bodyFont = CreateUiFont(15.25f, FontStyle.Bold, "SimHei"))
            {
                DrawUiText(g, bodyText, bodyFont, Color.FromArgb(150, 0, 0, 0), shadowRect, CreateUiWordBreakCenterFlags());
                DrawUiText(g, bodyText, bodyFont, Color.FromArgb(236, 236, 236), rect, CreateUiWordBreakCenterFlags());
            }
        }

        /// <summary>
        /// Draws a rounded Ui(42)-high selector showing text, with lighter text and border when
        /// editable. Only an editable selector registers the configure_policy_groups click region.
        /// </summary>
        private void DrawGroupPolicySelector(Graphics g, float x, float y, float w, string text, bool editable)
        {
            var rect = new RectangleF(x, y, w, Ui(42f));
            using (GraphicsPath path = CreateRoundRectPath(rect, Ui(14f)))
            using (Brush fill = new SolidBrush(Color.FromArgb(16, 16, 16)))
            using (Pen pen = new Pen(editable ? Color.FromArgb(42, 42, 42) : Color.FromArgb(35, 35, 35), 1f))
            using (Font font = CreateUiFont(12.25f, FontStyle.Regular, "SimHei"))
            {
                g.FillPath(fill, path);
                g.DrawPath(pen, path);
                // The text is inset Ui(12) on each side, so the label area is w minus Ui(24).
                DrawUiText(g, text, font, editable ? Color.White : Color.FromArgb(182, 182, 182), new RectangleF(x + Ui(12f), y, w - Ui(24f), Ui(42f)), CreateUiCenterFlags());
            }
            if (editable)
            {
                AddClickRegion(x, y, x + w, y + Ui(42f), "configure_policy_groups");
            }
        }

        /// <summary>
        /// Draws a bold title in a Ui(26) band and, when desc is not blank, a grey word-wrapped
        /// description starting Ui(34) below the title.
        /// </summary>
        private void DrawTitleDesc(Graphics g, float x, float y, float w, string title, string desc)
        {
            using (Font titleFont = CreateUiFont(17f, FontStyle.Bold, "SimHei"))
            {
                DrawUiText(g, title, titleFont, Color.White, new RectangleF(x, y, w, Ui(26f)), CreateUiWordBreakFlags());
            }
            if (!string.IsNullOrWhiteSpace(desc))
            {
                using (Font descFont = CreateUiFont(11.25f, FontStyle.Regular, "SimHei"))
                {
                    // The description width leaves Ui(90) free on the right for a control such as
                    // a toggle, but it never drops below 220 pixels. With w = 600 at scale 1 the
                    // description gets 510.
                    DrawUiText(g, desc, descFont, Color.FromArgb(138, 138, 138), new RectangleF(x, y + Ui(34f), Math.Max(220f, w - Ui(90f)), Ui(72f)), CreateUiWordBreakFlags());
                }
            }
        }

        /// <summary>
        /// Draws a title and description on the left and a toggle right-aligned in the same row.
        /// The toggle's click region is padded Ui(8) horizontally and Ui(6) vertically so it is
        /// easier to hit than the drawn switch.
        /// </summary>
        private void DrawLabeledToggle(Graphics g, float x, float y, float w, string title, string desc, bool enabled, string action)
        {
            DrawTitleDesc(g, x, y, w, title, desc);
            float toggleW = Ui(58f);
            float toggleH = Ui(28f);
            float toggleX = x + w - toggleW;
            float toggleY = y + Ui(4f);
            DrawToggle(g, toggleX, toggleY, toggleW, toggleH, enabled);
            AddClickRegion(toggleX - Ui(8f), toggleY - Ui(6f), toggleX + toggleW + Ui(8f), toggleY + toggleH + Ui(6f), action);
        }

        /// <summary>
        /// Draws a Ui(22) rounded checkbox with a bold title and a grey subtitle to its right. The
        /// check mark glyph is drawn only when isChecked is true, and the box fill and border
        /// colours switch with the state.
        /// </summary>
        private void DrawCheckOption(Graphics g, float x, float y, float w, string title, string subtitle, bool isChecked, string action)
        {
            float box = Ui(22f);
            using (Pen pen = new Pen(isChecked ? Color.FromArgb(87, 157, 255) : Color.FromArgb(78, 78, 78), 1.4f))
            using (Brush fill = new SolidBrush(isChecked ? Color.FromArgb(32, 92, 166) : Color.FromArgb(18, 18, 18)))
            using (Font titleFont = CreateUiFont(12.6f, FontStyle.Bold, "SimHei"))
            using (Font subFont = CreateUiFont(10.4f, FontStyle.Regular, "SimHei"))
            using (Font markFont = CreateUiFont(13.5f, FontStyle.Bold, "SimHei"))
            {
                var boxRect = new RectangleF(x, y + Ui(2f), box, box);
                using (GraphicsPath path = CreateRoundRectPath(boxRect, Ui(5f)))
                {
                    g.FillPath(fill, path);
                    g.DrawPath(pen, path);
                }
                if (isChecked)
                {
                    DrawUiText(g, "✓", markFont, Color.White, new RectangleF(x, y + Ui(1f), box, box), CreateUiCenterFlags());
                }
                DrawUiText(g, title, titleFont, Color.White, x + box + Ui(10f), y);
                DrawUiText(g, subtitle, subFont, Color.FromArgb(142, 142, 142), x + box + Ui(10f), y + Ui(22f));
            }
            // The click region starts Ui(4) before the box and runs to x + w and Ui(46) down. That
            // covers the box, the title and the subtitle line, so clicking the text also triggers
            // the action.
            AddClickRegion(x - Ui(4f), y - Ui(4f), x + w, y + Ui(46f), action);
        }

        /// <summary>
        /// Lays the tabs from TabNames left to right, stepping tabW + tabGap each time. The tab
        /// equal to activeTab is drawn bold and brighter. Each tab registers a "tab" click region
        /// whose argument is the tab name itself.
        /// </summary>
        private void DrawSettingsTabs(Graphics g, float x, float y)
        {
            float cursorX = x;
            foreach (var tab in TabNames)
            {
                bool active = tab == activeTab;
                var rect = new RectangleF(cursorX, y, tabW, tabH);
                using (GraphicsPath path = CreateRoundRectPath(rect, Ui(12f)))
                using (Brush fill = new SolidBrush(active ? Color.FromArgb(21, 21, 21) : Color.FromArgb(12, 12, 12)))
                using (Pen pen = new Pen(active ? Color.FromArgb(68, 68, 72) : Color.FromArgb(36, 36, 36), 1f))
                using (Font font = CreateUiFont(12.25f, active ? FontStyle.Bold : FontStyle.Regular, "SimHei"))
                {
                    g.FillPath(fill, path);
                    g.DrawPath(pen, path);
                    DrawUiText(g, tab, font, active ? Color.White : Color.FromArgb(138, 138, 138), rect, CreateUiCenterFlags());
                }
                AddClickRegion(cursorX, y, cursorX + tabW, y + tabH, "tab", tab);
                cursorX += tabW + tabGap;
            }
        }

        /// <summary>
        /// Builds the time settings tab as rows stacked at fixed Ui offsets: calibration toggle,
        /// NTP summary with server button, broadcast offset toggle with help button, the
        /// ClassIsLand file row, and the manual offset row. Each row's y is derived from the one
        /// before, so changing one offset shifts every row below it.
        /// </summary>
        private void DrawTimeTabContent(Graphics g, float x, float y, float w)
        {
            float top = y + Ui(18f);
            DrawLabeledToggle(g,
                x,
                top,
                w,
                "时间校准",
                null,
                configData.time_calibration_enabled,
                "toggle_time_calibration");

            float row2 = top + Ui(58f);
            using (Font summaryFont = CreateUiFont(12.5f, FontStyle.Regular, "SimHei"))
            {
                DrawUiText(g, GetNtpSyncSummaryText(), summaryFont, Color.FromArgb(184, 184, 184), x, row2 + Ui(10f));
            }
            float ntpWidth = Math.Min(Ui(278f), w * 0.46f);
            // The button shows the configured NTP server, or ntp.aliyun.com when none is set. Both
            // cases send the same set_ntp_server action.
            DrawButton(g,
                x + w - ntpWidth,
                row2,
                ntpWidth,
                Ui(38f),
                string.IsNullOrWhiteSpace(configData.ntp_server) ? "ntp.aliyun.com" : configData.ntp_server,
                "set_ntp_server");

            float row3 = row2 + Ui(74f);
            DrawLabeledToggle(g,
                x,
                row3,
                w,
                "校准广播时间",
                null,
                configData.use_classisland_offset,
                "toggle_classisland");
            using (Font titleFont = CreateUiFont(17f, FontStyle.Bold, "SimHei"))
            {
                // The title is measured with the same 17pt bold font that DrawTitleDesc uses,
                // without padding, so the help button lands Ui(22) past the rendered end of the
                // title text.
                var titleSize = System.Windows.Forms.TextRenderer.MeasureText("校准广播时间", titleFont, new Size(2000, 200), System.Windows.Forms.TextFormatFlags.NoPrefix | System.Windows.Forms.TextFormatFlags.NoPadding);
                float helpX = x + titleSize.Width + Ui(22f);
                float helpY = row3 + Ui(14f);
                DrawCircleInfoButton(g, helpX, helpY, Ui(20f), "toggle_broadcast_help");
            }

            float rowGap = Ui(28f);
            float leftX = x + rowGap;
            float textW = Math.Max(Ui(280f), w - rowGap);
            // The thin vertical line runs Ui(122) down beside the two indented sub-rows below,
            // which start rowGap to the right of x. It groups them under the broadcast toggle.
            float dividerY = row3 + Ui(34f);
            float dividerBottom = dividerY + Ui(122f);
            using (Pen dividerPen = new Pen(Color.FromArgb(40, 40, 40), 1f))
            {
                g.DrawLine(dividerPen, x + Ui(12f), dividerY, x + Ui(12f), dividerBottom);
            }
            float row4 = row3 + Ui(56f);
            using (Font titleFont = CreateUiFont(15.25f, FontStyle.Bold, "SimHei"))
            using (Font descFont = CreateUiFont(11.25f, FontStyle.Regular, "SimHei"))
            {
                DrawUiText(g, "获取ClassIsLand自动偏移时间", titleFont, Color.White, leftX, row4 + Ui(4f));
                // Without a selected settings file, a placeholder is shown instead of
                // fileOffsetSeconds.
                string offsetLine = string.IsNullOrWhiteSpace(configData.classisland_settings_path)
                    ? "未选择配置文件"
                    : string.Format("当前自动偏移：{0} 秒", FormatOffsetText(fileOffsetSeconds));
                DrawUiText(g, offsetLine, descFont, Color.FromArgb(168, 168, 168), leftX, row4 + Ui(30f));
            }
            float fileButtonW = Math.Min(Ui(218f), w * 0.34f);
            // The button label changes with whether a file path is set, but both labels send
            // choose_classisland_file, so the click handler decides between picking a file and
            // turning the feature off.
            string primaryButtonText = string.IsNullOrWhiteSpace(configData.classisland_settings_path)
                ? "选取ClassIsLand配置文件"
                : "关闭功能";
            DrawButton(g,
                x + w - fileButtonW,
                row4,
                fileButtonW,
                Ui(38f),
                primaryButtonText,
                "choose_classisland_file");

            float row5 = row4 + Ui(66f);
            using (Font titleFont = CreateUiFont(15.25f, FontStyle.Bold, "SimHei"))
            using (Font descFont = CreateUiFont(11.25f, FontStyle.Regular, "SimHei"))
            {
                DrawUiText(g, "手动校准时间（当日有效）", titleFont, Color.White, leftX, row5 + Ui(4f));
                // This row shows the combined offset from GetEffectiveDisplayOffsetSeconds, not
                // just the manual part.
                DrawUiText(g, string.Format("当前总偏移：{0} 秒", FormatOffsetText(GetEffectiveDisplayOffsetSeconds())), descFont, Color.FromArgb(168, 168, 168), leftX, row5 + Ui(30f));
            }
            float manualButtonW = Math.Min(Ui(128f), w * 0.22f);
            DrawButton(g,
                x + w - manualButtonW,
                row5,
                manualButtonW,
                Ui(38f),
                GetManualBroadcastDisplayText(),
                "set_manual_broadcast_time");
        }

        /// <summary>
        /// Draws a fixed sample time as red segment digits centred in the preview box. It centres
        /// horizontally by the measured segment width and vertically by previewExamMetrics.digit_h.
        /// </summary>
        private void DrawThemePreviewExam(Graphics g, float x, float y, float w, float h)
        {
            float px = x + (w - MeasureSegmentText("10:08:36", previewExamMetrics)) / 2f;
            float py = y + (h - previewExamMetrics.digit_h) / 2f;
            DrawSegmentText(g, px, py, "10:08:36", Color.Red, previewExamMetrics);
        }

        private void DrawThemePreviewNormal(Graphics g, float x, float y, float w, float h)
        {
            // The font size comes from GetPreviewNormalFontSize, which is given the sample text
            // and the box size. The sample is then drawn centred in the box in bold Arial.
            using (var previewFont = SharedFontManager.CreateFont(baseDir, GetPreviewNormalFontSize("10:08:36", w, h), FontStyle.Bold, GraphicsUnit.Pixel, "Arial"))
            using (Brush brush = new SolidBrush(Color.White))
            using (var format = CreateCenteredFormat())
            {
                g.DrawString("10:08:36", previewFont, brush, new RectangleF(x, y, w, h), format);
            }
        }

        /// <summary>
        /// Draws a theme card made of a rounded frame, an inner preview box of height Ui(104) inset
        /// Ui(14), a title and a status chip at the bottom. The whole card registers set_theme with
        /// modeName as the argument.
        /// </summary>
        private void DrawThemeCard(Graphics g, float x, float y, float w, float h, string title, string modeName, bool selected)
        {
            var rect = new RectangleF(x, y, w, h);
            using (GraphicsPath path = CreateRoundRectPath(rect, Ui(18f)))
            using (Brush fill = new SolidBrush(selected ? Color.FromArgb(17, 17, 17) : Color.FromArgb(11, 11, 11)))
            using (Pen pen = new Pen(selected ? Color.FromArgb(75, 163, 255) : Color.FromArgb(43, 43, 43), 2f))
            {
                g.FillPath(fill, path);
                g.DrawPath(pen, path);
            }

            float previewX = x + Ui(14f);
            float previewY = y + Ui(14f);
            float previewW = w - Ui(28f);
            float previewH = Ui(104f);
            var previewRect = new RectangleF(previewX, previewY, previewW, previewH);
            using (GraphicsPath path = CreateRoundRectPath(previewRect, Ui(14f)))
            using (Brush fill = new SolidBrush(Color.FromArgb(6, 6, 6)))
            using (Pen pen = new Pen(Color.FromArgb(31, 31, 31), 1f))
            {
                g.FillPath(fill, path);
                g.DrawPath(pen, path);
            }
            // Only the exact mode name "exam" gets the segment preview. Any other value falls
            // through to the normal-font preview.
            if (modeName == "exam")
            {
                DrawThemePreviewExam(g, previewX, previewY, previewW, previewH);
            }
            else
            {
                DrawThemePreviewNormal(g, previewX, previewY, previewW, previewH);
            }

            using (Font titleFont = CreateUiFont(16.5f, FontStyle.Bold, "SimHei"))
            {
                DrawUiText(g, title, titleFont, selected ? Color.White : Color.FromArgb(199, 199, 199), new RectangleF(x, y + 136f, w, 24f), CreateUiTopCenterFlags());
            }

            // The chip is Ui(88) wide, centred on the card, and its top sits Ui(38) above the
            // card's bottom edge.
            var chipRect = new RectangleF(x + (w / 2f) - Ui(44f), y + h - Ui(38f), Ui(88f), Ui(26f));
            using (GraphicsPath chipPath = CreateRoundRectPath(chipRect, Ui(13f)))
            using (Brush chipFill = new SolidBrush(selected ? Color.FromArgb(31, 77, 128) : Color.FromArgb(30, 30, 30)))
            using (Font chipFont = CreateUiFont(10.5f, selected ? FontStyle.Bold : FontStyle.Regular, "SimHei"))
            {
                g.FillPath(chipFill, chipPath);
                DrawUiText(g, selected ? "已选择" : "点击切换", chipFont, selected ? Color.FromArgb(216, 236, 255) : Color.FromArgb(154, 154, 154), chipRect, CreateUiCenterFlags());
            }

            AddClickRegion(x, y, x + w, y + h, "set_theme", modeName);
        }

        /// <summary>
        /// Shows the two theme cards side by side and, below them, the size selector for the normal
        /// mode.
        /// </summary>
        private void DrawThemeTabContent(Graphics g, float x, float y, float w)
        {
            DrawTitleDesc(g, x, y + 8f, w, "显示样式", "“考场模式”更接近考试电子钟；“普通模式”更适合日常使用。");

            float cardsY = y + Ui(72f);
            float gap = Ui(18f);
            float cardH = Ui(206f);
            // The two cards split the width minus one gap: with w = 800 and a gap of 18 at scale
            // 1, each card is 391 wide.
            float cardW = (w - gap) / 2f;
            // Both selected flags come from the same IsExamMode call, so exactly one card is drawn
            // as selected.
            DrawThemeCard(g, x, cardsY, cardW, cardH, "考场模式", "exam", IsExamMode());
            DrawThemeCard(g, x + cardW + gap, cardsY, cardW, cardH, "普通模式", "normal", !IsExamMode());

            float row2 = cardsY + cardH + Ui(24f);
            using (Font titleFont = CreateUiFont(17f, FontStyle.Bold, "SimHei"))
            {
                // In exam mode the size title is greyed, and the selector below is passed
                // !IsExamMode() as its enabled flag.
                DrawUiText(g, "普通模式字号", titleFont, IsExamMode() ? Color.FromArgb(118, 118, 118) : Color.White, x, row2 + Ui(4f));
            }

            float selectorW = Math.Min(Ui(330f), w * 0.56f);
            DrawSegmentedSelector(g,
                x + w - selectorW,
                row2,
                selectorW,
                Ui(42f),
                new[]
                {
                    Tuple.Create("小", "small"),
                    Tuple.Create("中", "medium"),
                    Tuple.Create("大", "large")
                },
                configData.normal_mode_size,
                "set_normal_mode_size",
                !IsExamMode());
        }

        /// <summary>
        /// Stacks three labelled toggles Ui(90) apart, starting at Ui(18), then shows the current
        /// font's display name at Ui(312). The third toggle is passed the constant true as its
        /// state.
        /// </summary>
        private void DrawDisplayTabContent(Graphics g, float x, float y, float w)
        {
            // The enhanced foreground state comes from IsEnhancedForegroundToggleOn, while the
            // immersive state below is read from GetEffectiveLocalSettings(false).
            DrawLabeledToggle(g,
                x,
                y + Ui(18f),
                w,
                "增强前台",
                "开启后程序自身维持前台的刷新频率更激进",
                IsEnhancedForegroundToggleOn(),
                "toggle_enhanced_foreground");
            DrawLabeledToggle(g,
                x,
                y + Ui(108f),
                w,
                "沉浸显示",
                "提供更纯净的显示。开启后多余文字和提示会适时智能隐藏。",
                GetEffectiveLocalSettings(false).immersive_display,
                "toggle_immersive_display");
            DrawLabeledToggle(g,
                x,
                y + Ui(198f),
                w,
                "防Seewo屏保",
                "30分钟无操作后软件自动触发防屏保操作，可有效杜绝Seewo屏保干扰。",
                true,
                "toggle_seewo_guard");

            using (Font titleFont = CreateUiFont(12.5f, FontStyle.Bold, "SimHei"))
            using (Font valueFont = CreateUiFont(12.25f, FontStyle.Regular, "SimHei"))
            {
                DrawUiText(g, "当前使用字体：", titleFont, Color.FromArgb(196, 196, 196), x, y + Ui(312f));
                DrawUiText(g, SharedFontManager.GetCurrentFontDisplayName(baseDir), valueFont, Color.White, x + Ui(116f), y + Ui(312f));
            }
        }
        
        /// <summary>
        /// Returns the core deployment status, rechecking disk only when the cache is missing or at
        /// least 2 seconds old by GetNowSeconds. It records the current write ticks of the core
        /// executable and the status file in the cache fields on every recheck.
        /// </summary>
        private CoreDeploymentStatusInfo LoadCoreDeploymentStatus()
        {
            double now = GetNowSeconds();
            if (cachedCoreDeploymentStatus != null && now - cachedCoreDeploymentStatusCheckedAt < 2.0)
            {
                return cachedCoreDeploymentStatus;
            }

            var coreExePath = Path.Combine(baseDir, "ExamClock.Core.exe");
            var exeTicks = GetFileWriteTicks(coreExePath);
            var statusTicks = GetFileWriteTicks(coreStatusPath);
            cachedCoreDeploymentStatusCheckedAt = now;
            cachedCoreExeWriteTicks = exeTicks;
            cachedCoreDeploymentStatusTicks = statusTicks;

            // A non-positive tick value for the core executable yields a red status with
            // pending_validation false, and the status file is not read.
            if (exeTicks <= 0L)
            {
                cachedCoreDeploymentStatus = new CoreDeploymentStatusInfo
                {
                    status = "red",
                    status_text = "无法部署核心设置",
                    pending_validation = false
                };
                return cachedCoreDeploymentStatus;
            }

            var loaded = JsonHelper.ReadFromFile<CoreDeploymentStatusInfo>(coreStatusPath);
            // When the status file cannot be read into an object, an orange placeholder with
            // pending_validation true is cached in its place. That placeholder is also served for
            // the next 2 seconds.
            cachedCoreDeploymentStatus = loaded ?? new CoreDeploymentStatusInfo
            {
                status = "orange",
                status_text = "重启以检测状态",
                pending_validation = true
            };
            return cachedCoreDeploymentStatus;
        }

        /// <summary>
        /// Maps a status name to a colour, ignoring case and treating null as empty. Only "green"
        /// and "red" have their own colours; "orange", unknown names and empty all get the orange
        /// default.
        /// </summary>
        private Color GetCoreStatusColor(string status)
        {
            switch ((status ?? string.Empty).ToLowerInvariant())
            {
                case "green":
                    return Color.FromArgb(52, 199, 89);
                case "red":
                    return Color.FromArgb(255, 69, 58);
                default:
                    return Color.FromArgb(255, 159, 10);
            }
        }

        /// <summary>
        /// Fills the hour and minute buffers from the saved "HH:MM" text by splitting on ':' and
        /// puts focus on the hour. A value without a colon such as "7" gives hour "7" and an empty
        /// minute. No saved value leaves both buffers empty.
        /// </summary>
        private void ResetShutdownEditorBuffers()
        {
            if (!string.IsNullOrWhiteSpace(configData.scheduled_shutdown_time))
            {
                var parts = configData.scheduled_shutdown_time.Split(':');
                shutdownEditHour = parts.Length > 0 ? parts[0] : string.Empty;
                shutdownEditMinute = parts.Length > 1 ? parts[1] : string.Empty;
            }
            else
            {
                shutdownEditHour = string.Empty;
                shutdownEditMinute = string.Empty;
            }
            shutdownEditFocusedPart = "hour";
        }

        /// <summary>
        /// The buffers are refilled only when the editor opens, so any unsaved typing is discarded
        /// the next time it is expanded.
        /// </summary>
        private void ToggleShutdownTimeEditor()
        {
            shutdownTimeEditorExpanded = !shutdownTimeEditorExpanded;
            if (shutdownTimeEditorExpanded)
            {
                ResetShutdownEditorBuffers();
            }
            RequestRedraw();
        }

        /// <summary>
        /// Validates the buffers and stores the shutdown time, or clears it when both buffers are
        /// blank. On success it saves local settings, calls StartCoreIfNeeded, collapses the
        /// editor, closes the numpad and redraws, in that order in both branches.
        /// </summary>
        private void ConfirmShutdownTimeFromEditor()
        {
            var hourText = (shutdownEditHour ?? string.Empty).Trim();
            var minuteText = (shutdownEditMinute ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(hourText) && string.IsNullOrWhiteSpace(minuteText))
            {
                configData.scheduled_shutdown_time = string.Empty;
                SaveLocalSettings();
                StartCoreIfNeeded();
                shutdownTimeEditorExpanded = false;
                CloseFloatingNumpad();
                RequestRedraw();
                return;
            }

            int hour;
            int minute;
            // Exactly one blank part fails int.TryParse and lands here. The warning is shown and
            // the editor stays open with its buffers unchanged.
            if (!int.TryParse(hourText, out hour) ||
                !int.TryParse(minuteText, out minute) ||
                hour < 0 || hour > 23 || minute < 0 || minute > 59)
            {
                ShowProtectedMessageBox("请输入有效时间，小时 00-23，分钟 00-59。", "设置定时关机", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // Values are zero-padded to two digits, so hour "7" and minute "5" are stored as
            // "07:05".
            configData.scheduled_shutdown_time = string.Format("{0:00}:{1:00}", hour, minute);
            SaveLocalSettings();
            StartCoreIfNeeded();
            shutdownTimeEditorExpanded = false;
            CloseFloatingNumpad();
            RequestRedraw();
        }

        /// <summary>
        /// Handles a key for the shutdown editor and returns true when it consumed the key. It only
        /// acts while settings are visible, the "系统" tab is active and the editor is expanded, and
        /// otherwise returns false so other handlers can take the key.
        /// </summary>
        private bool TryHandleShutdownEditorKey(Keys keyData)
        {
            if (!settingsVisible || activeTab != "系统" || !shutdownTimeEditorExpanded)
            {
                return false;
            }

            // Tab, Left and Right all just switch focus between the hour and the minute.
            if (keyData == Keys.Tab || keyData == Keys.Left || keyData == Keys.Right)
            {
                shutdownEditFocusedPart = shutdownEditFocusedPart == "hour" ? "minute" : "hour";
                RequestRedraw();
                return true;
            }
            if (keyData == Keys.Enter)
            {
                ConfirmShutdownTimeFromEditor();
                return true;
            }
            // Escape collapses the editor without saving. The typed buffers are replaced when the
            // editor is next opened.
            if (keyData == Keys.Escape)
            {
                shutdownTimeEditorExpanded = false;
                RequestRedraw();
                return true;
            }
            // Backspace removes the last character of the focused part. On an empty part it
            // changes nothing but still consumes the key.
            if (keyData == Keys.Back)
            {
                if (shutdownEditFocusedPart == "hour")
                {
                    if (!string.IsNullOrEmpty(shutdownEditHour))
                    {
                        shutdownEditHour = shutdownEditHour.Substring(0, shutdownEditHour.Length - 1);
                    }
                }
                else
                {
                    if (!string.IsNullOrEmpty(shutdownEditMinute))
                    {
                        shutdownEditMinute = shutdownEditMinute.Substring(0, shutdownEditMinute.Length - 1);
                    }
                }
                RequestRedraw();
                return true;
            }

            int digit = -1;
            // Keys with modifier bits set have values above both digit ranges, so a modified digit
            // stays at -1 and is not consumed.
            if (keyData >= Keys.D0 && keyData <= Keys.D9)
            {
                digit = (int)(keyData - Keys.D0);
            }
            else if (keyData >= Keys.NumPad0 && keyData <= Keys.NumPad9)
            {
                digit = (int)(keyData - Keys.NumPad0);
            }
            if (digit < 0)
            {
                return false;
            }

            // Each part keeps only its last two digits: typing 2, 3 and 5 into the hour gives "23"
            // and then "35". Range checks happen only in ConfirmShutdownTimeFromEditor.
            if (shutdownEditFocusedPart == "hour")
            {
                shutdownEditHour = (shutdownEditHour ?? string.Empty) + digit.ToString();
                if (shutdownEditHour.Length > 2)
                {
                    shutdownEditHour = shutdownEditHour.Substring(shutdownEditHour.Length - 2);
                }
                // Once the hour holds two digits, focus jumps to the minute, so typing four digits
                // in a row fills both parts. The minute has no matching jump back.
                if (shutdownEditHour.Length >= 2)
                {
                    shutdownEditFocusedPart = "minute";
                }
            }
            else
            {
                shutdownEditMinute = (shutdownEditMinute ?? string.Empty) + digit.ToString();
                if (shutdownEditMinute.Length > 2)
                {
                    shutdownEditMinute = shutdownEditMinute.Substring(shutdownEditMinute.Length - 2);
                }
            }
            RequestRedraw();
            return true;
        }
    }
}
