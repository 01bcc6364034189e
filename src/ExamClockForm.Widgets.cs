/*
 * Paints the form's on-screen widgets with GDI+ and makes them clickable. Each interactive helper
 * records a ClickRegion in clickRegions while it draws, so the hit areas always match what was
 * painted last, carrying an action name and an optional payload. Sizes and offsets mostly go
 * through Ui, and blinking effects are timed with GetNowSeconds rather than timers. The AI
 * assistant bar is the one widget that pairs painting with a real control: DrawAiAssistantBar lays
 * out the bar and stores aiBarRect and aiTextRect, then UpdateAiInputBoxBounds moves the TextBox
 * made by CreateAiInputBox over the painted text area. Model tier helpers turn the configured
 * ai_model value into the labels shown on that bar.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Windows.Forms;
using System.Web.Script.Serialization;
using System.Runtime.InteropServices;
using System.Media;
using ExamClock.SharedCore;

namespace ExamClock
{
    public sealed partial class ExamClockForm : Form
    {
        /// <summary>
        /// Lays text out left to right from x, moving a cursor by each glyph's width plus the gap.
        /// Colons use the colon width and every other character goes to the digit painter. Example:
        /// "12:30" with digit_w 20, colon_w 8 and gap 4 puts the glyphs at x, x+24, x+48, x+60 and
        /// x+84.
        /// </summary>
        void DrawSegmentText(Graphics g, float x, float y, string text, Color color, SegmentMetrics metrics = null)
        {
            // A null metrics argument is passed on to ResolveSegmentMetrics, which supplies the
            // metrics used for every glyph.
            SegmentMetrics m = ResolveSegmentMetrics(metrics);
            float cx = x;
            for (int i = 0; i < text.Length; i++)
            {
                char ch = text[i];
                if (ch == ':')
                {
                    DrawSegmentColon(g, cx, y, color, m);
                    cx += m.colon_w + m.gap;
                }
                else
                {
                    DrawSegmentDigit(g, cx, y, ch, color, m);
                    cx += m.digit_w + m.gap;
                }
            }
        }

        /// <summary>
        /// Builds the hit rectangle from corner coordinates. Regions build up in clickRegions in
        /// the order the widgets are drawn.
        /// </summary>
        void AddClickRegion(float x1, float y1, float x2, float y2, string action, string payload = null)
        {
            clickRegions.Add(new ClickRegion(RectangleF.FromLTRB(x1, y1, x2, y2), action, payload));
        }

        /// <summary>
        /// Draws a pill-shaped switch. A rectangle between two end circles forms the track, and the
        /// knob is centred on the right end circle when on or the left one when off. The track is
        /// green when on and dark grey when off.
        /// </summary>
        void DrawToggle(Graphics g, float x, float y, float width, float height, bool on)
        {
            float radius = height / 2f;
            Color trackColor = on ? Color.FromArgb(34, 197, 94) : Color.FromArgb(42, 42, 42);
            // The knob radius is 4 px less than the track radius, so a ring of track shows around
            // it. It never drops below 1, so very small toggles still get a knob. Example: height
            // 24 gives track radius 12 and knob radius 8.
            float knobSize = Math.Max(1f, radius - 4f);
            float knobX = on ? (x + width - radius) : (x + radius);
            float knobY = y + radius;
            using (SolidBrush trackBrush = new SolidBrush(trackColor))
            {
                // The middle rectangle reaches 1 px into each end circle and is 1 px taller, so
                // the three shapes overlap and no seam shows.
                g.FillRectangle(trackBrush, x + radius - 1f, y, width - 2f * radius + 2f, height + 1f);
                g.FillEllipse(trackBrush, x, y, height, height);
                g.FillEllipse(trackBrush, x + width - height, y, height, height);
            }
            using (SolidBrush knobBrush = new SolidBrush(Color.FromArgb(247, 247, 247)))
            {
                g.FillEllipse(knobBrush, knobX - knobSize, knobY - knobSize, knobSize * 2f, knobSize * 2f);
            }
        }

        /// <summary>
        /// The corner radius is capped at half the height, so short buttons become full pills.
        /// After painting, the whole button rectangle becomes a click region carrying the action
        /// and payload.
        /// </summary>
        void DrawButton(Graphics g, float x, float y, float w, float h, string text, string action, string payload = null)
        {
            RectangleF rect = new RectangleF(x, y, w, h);
            float radius = Math.Min(Ui(14f), h / 2f);
            using (GraphicsPath path = CreateRoundRectPath(rect, radius))
            using (SolidBrush fill = new SolidBrush(Color.FromArgb(26, 26, 26)))
            using (Pen border = new Pen(Color.FromArgb(50, 50, 50), 1f))
            using (Font font = CreateUiFont(11.5f, FontStyle.Regular, "SimHei"))
            {
                g.FillPath(fill, path);
                g.DrawPath(border, path);
                DrawUiText(g, text, font, Color.White, rect, CreateUiCenterFlags());
            }
            AddClickRegion(x, y, x + w, y + h, action, payload);
        }

        /// <summary>
        /// The click region is the circle's bounding square grown by Ui(3) on every side, so clicks
        /// just outside the ring still count.
        /// </summary>
        void DrawCircleInfoButton(Graphics g, float centerX, float centerY, float diameter, string action)
        {
            RectangleF rect = new RectangleF(centerX - diameter / 2f, centerY - diameter / 2f, diameter, diameter);
            using (SolidBrush fill = new SolidBrush(Color.FromArgb(24, 24, 24)))
            using (Pen border = new Pen(Color.FromArgb(86, 86, 86), 1.2f))
            using (Font font = CreateUiFont(11.5f, FontStyle.Bold, "Arial"))
            {
                g.FillEllipse(fill, rect);
                g.DrawEllipse(border, rect);
                DrawUiText(g, "?", font, Color.White, rect, CreateUiCenterFlags());
            }
            // Registered after painting with only an action name, so no payload is passed.
            AddClickRegion(rect.Left - Ui(3f), rect.Top - Ui(3f), rect.Right + Ui(3f), rect.Bottom + Ui(3f), action);
        }

        /// <summary>
        /// Uses the same shape and hit area as DrawButton, but with a red fill, a heavier border
        /// and bold text. It takes no payload.
        /// </summary>
        void DrawDangerButton(Graphics g, float x, float y, float w, float h, string text, string action)
        {
            RectangleF rect = new RectangleF(x, y, w, h);
            float radius = Math.Min(Ui(14f), h / 2f);
            using (GraphicsPath path = CreateRoundRectPath(rect, radius))
            using (SolidBrush fill = new SolidBrush(Color.FromArgb(162, 34, 34)))
            using (Pen border = new Pen(Color.FromArgb(208, 76, 76), 1.2f))
            using (Font font = CreateUiFont(11.75f, FontStyle.Bold, "SimHei"))
            {
                g.FillPath(fill, path);
                g.DrawPath(border, path);
                DrawUiText(g, text, font, Color.White, rect, CreateUiCenterFlags());
            }
            AddClickRegion(x, y, x + w, y + h, action);
        }

        /// <summary>
        /// Draws a row of equal segments, one per (label, value) tuple. Any segment whose value
        /// equals selectedValue gets an inset highlight and bold text.
        /// </summary>
        void DrawSegmentedSelector(Graphics g, float x, float y, float w, float h, IEnumerable<Tuple<string, string>> items, string selectedValue, string action, bool enabled = true)
        {
            // The items are copied into a list so the sequence is enumerated once and can then be
            // counted and indexed.
            List<Tuple<string, string>> options = new List<Tuple<string, string>>();
            foreach (Tuple<string, string> item in items)
            {
                options.Add(item);
            }

            RectangleF container = new RectangleF(x, y, w, h);
            float radius = Math.Min(Ui(16f), h / 2f);
            using (GraphicsPath path = CreateRoundRectPath(container, radius))
            using (SolidBrush fill = new SolidBrush(Color.FromArgb(16, 16, 16)))
            using (Pen border = new Pen(Color.FromArgb(42, 42, 42), 1f))
            {
                g.FillPath(fill, path);
                // Example: w 300 with three options gives 100 per segment. With no options the
                // loop never runs, so only the empty container is filled and outlined.
                float itemW = w / options.Count;
                for (int i = 0; i < options.Count; i++)
                {
                    float left = x + (i * itemW);
                    float right = x + ((i + 1) * itemW);
                    // This is an ordinal string comparison, so case matters. If several items
                    // share the selected value, each of them is highlighted.
                    bool selected = options[i].Item2 == selectedValue;
                    if (selected)
                    {
                        // The highlight is inset by Ui(3) on every side, so the container shows
                        // around it.
                        RectangleF selRect = new RectangleF(left + Ui(3f), y + Ui(3f), itemW - Ui(6f), h - Ui(6f));
                        using (GraphicsPath selPath = CreateRoundRectPath(selRect, Math.Min(Ui(13f), selRect.Height / 2f)))
                        using (SolidBrush selBrush = new SolidBrush(enabled ? Color.FromArgb(31, 77, 128) : Color.FromArgb(36, 36, 36)))
                        {
                            g.FillPath(selBrush, selPath);
                        }
                    }
                    // Dividers are drawn only between segments, at each segment's left edge, and
                    // are shortened by Ui(8) at the top and bottom.
                    if (i > 0)
                    {
                        using (Pen divider = new Pen(Color.FromArgb(38, 38, 38), 1f))
                        {
                            g.DrawLine(divider, left, y + Ui(8f), left, y + h - Ui(8f));
                        }
                    }
                    // There are four text colours: enabled or disabled, each with selected or
                    // unselected. Disabled dims both states.
                    Color textColor = enabled ? (selected ? Color.White : Color.FromArgb(179, 179, 179)) : (selected ? Color.FromArgb(205, 205, 205) : Color.FromArgb(110, 110, 110));
                    using (Font font = CreateUiFont(12.5f, selected ? FontStyle.Bold : FontStyle.Regular, "Consolas"))
                    {
                        DrawUiText(g, options[i].Item1, font, textColor, new RectangleF(left, y, itemW, h), CreateUiCenterFlags());
                    }
                    // Hit regions are added only when the selector is enabled and has an action,
                    // so a disabled selector ignores clicks. Each region carries its option's
                    // value as the payload.
                    if (enabled && !string.IsNullOrWhiteSpace(action))
                    {
                        AddClickRegion(left, y, right, y + h, action, options[i].Item2);
                    }
                }
                // The border is stroked last so it sits above the highlight and the dividers.
                g.DrawPath(border, path);
            }
        }

        /// <summary>
        /// Draws the icon, title and version line in the top-left corner. Nothing is drawn unless
        /// ShouldShowImmersiveDecorations returns true.
        /// </summary>
        void DrawBrandHeader(Graphics g)
        {
            if (!ShouldShowImmersiveDecorations())
            {
                return;
            }

            float left = Ui(18f);
            float top = Ui(14f);
            float iconSize = Ui(70f);
            float textLeft = left + iconSize + Ui(16f);
            RectangleF titleRect = new RectangleF(textLeft, top + Ui(2f), Ui(340f), Ui(34f));
            RectangleF subtitleRect = new RectangleF(textLeft + Ui(2f), top + Ui(38f), Ui(260f), Ui(18f));
            string versionText = CURRENT_BRAND_VERSION_TEXT;

            // A black band with alpha 26 slightly darkens the area behind the header.
            using (SolidBrush headerGlow = new SolidBrush(Color.FromArgb(26, 0, 0, 0)))
            {
                g.FillRectangle(headerGlow, left - Ui(6f), top - Ui(4f), Ui(420f), Ui(78f));
            }

            DrawAboutHeaderIcon(g, new RectangleF(left, top, iconSize, iconSize));

            using (Font titleFont = CreateUiFont(25.5f, FontStyle.Bold, "SimHei"))
            using (Font subtitleFont = CreateUiFont(11.75f, FontStyle.Bold, "Arial"))
            {
                // Each text line is drawn twice: first a semi-transparent black copy shifted about
                // Ui(1) down and right as a shadow, then the light text on top. Reversing the
                // order would cover the text with its shadow.
                RectangleF titleShadowRect = titleRect;
                titleShadowRect.Offset(Ui(1.2f), Ui(1.2f));
                RectangleF subtitleShadowRect = subtitleRect;
                subtitleShadowRect.Offset(Ui(1.1f), Ui(1.1f));
                DrawUiText(g, "考试时钟", titleFont, Color.FromArgb(156, 0, 0, 0), titleShadowRect, CreateUiLeftFlags());
                DrawUiText(g, "考试时钟", titleFont, Color.FromArgb(244, 244, 244), titleRect, CreateUiLeftFlags());
                DrawUiText(g, versionText, subtitleFont, Color.FromArgb(156, 0, 0, 0), subtitleShadowRect, CreateUiLeftFlags());
                DrawUiText(g, versionText, subtitleFont, Color.FromArgb(244, 244, 244), subtitleRect, CreateUiLeftFlags());
            }
        }

        /// <summary>
        /// Blinks a yellow frame over the exit trigger region. It shows for at most 1.1 s after
        /// exitRegionFlashStart, and not at all while strict runtime is active or once
        /// exitRegionFlashUntil has passed.
        /// </summary>
        void DrawExitRegionFlash(Graphics g)
        {
            double now = GetNowSeconds();
            if (IsStrictRuntimeActive() || now >= exitRegionFlashUntil)
            {
                return;
            }
            double elapsed = now - exitRegionFlashStart;
            if (elapsed > 1.1)
            {
                return;
            }
            // Time is split into 0.16 s phases, and only even phases draw. Example: elapsed 0.35 s
            // is phase 2 and visible, while 0.2 s is phase 1 and hidden. Within 1.1 s this gives
            // four visible phases: 0, 2, 4 and 6.
            bool on = ((int)(elapsed / 0.16)) % 2 == 0;
            if (!on)
            {
                return;
            }
            // The frame is shrunk by 2 px on each side of the trigger region before it is filled
            // and stroked.
            RectangleF rect = RectangleF.Inflate(GetExitTriggerRegion(), -2f, -2f);
            using (Pen border = new Pen(Color.FromArgb(255, 208, 84), Ui(2.2f)))
            using (SolidBrush fill = new SolidBrush(Color.FromArgb(22, 255, 208, 84)))
            {
                g.FillRectangle(fill, rect);
                g.DrawRectangle(border, rect.X, rect.Y, rect.Width, rect.Height);
            }
        }

        /// <summary>
        /// Shows localExitHintText in a blinking box near localExitHintPoint until
        /// localExitHintUntil. Text containing "区域" uses a blue palette; all other hints use amber.
        /// </summary>
        void DrawLocalExitHint(Graphics g)
        {
            double now = GetNowSeconds();
            if (now >= localExitHintUntil || string.IsNullOrWhiteSpace(localExitHintText))
            {
                return;
            }
            bool isRegionHint = localExitHintText.IndexOf("区域", StringComparison.Ordinal) >= 0;
            using (Font font = CreateUiFont(14.25f, FontStyle.Bold, "SimHei"))
            {
                // The text is measured within a 1600 by 200 limit. The box is the text width plus
                // Ui(28) but at least Ui(170) wide, and the text height plus Ui(18) but at least
                // Ui(42) tall.
                Size size = TextRenderer.MeasureText(
                    localExitHintText,
                    font,
                    new Size(1600, 200),
                    TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding
                );
                float width = Math.Max(Ui(170f), size.Width + Ui(28f));
                float height = Math.Max(Ui(42f), size.Height + Ui(18f));
                // The box is centred on the point and placed Ui(18) above it. If that would put
                // its top above Ui(18), it moves to Ui(18) below the point instead.
                float x = localExitHintPoint.X - width / 2f;
                float y = localExitHintPoint.Y - height - Ui(18f);
                if (y < Ui(18f))
                {
                    y = localExitHintPoint.Y + Ui(18f);
                }
                // Clamping keeps a Ui(14) margin from every screen edge. Example: a point near the
                // right edge puts x at screenW - width - Ui(14). If the box is larger than the
                // screen, the outer Max wins and the box sits at Ui(14).
                x = Math.Max(Ui(14f), Math.Min(screenW - width - Ui(14f), x));
                y = Math.Max(Ui(14f), Math.Min(screenH - height - Ui(14f), y));
                // The fill swaps shade every 0.18 s, counted from localExitHintFlashStart. The
                // border colour stays fixed.
                bool on = ((int)((now - localExitHintFlashStart) / 0.18)) % 2 == 0;
                Color fillColor = isRegionHint
                    ? (on ? Color.FromArgb(28, 84, 128) : Color.FromArgb(24, 62, 96))
                    : (on ? Color.FromArgb(88, 58, 16) : Color.FromArgb(72, 46, 12));
                Color borderColor = isRegionHint
                    ? Color.FromArgb(136, 206, 255)
                    : Color.FromArgb(255, 210, 92);
                using (SolidBrush shadow = new SolidBrush(Color.FromArgb(96, 0, 0, 0)))
                using (SolidBrush fill = new SolidBrush(fillColor))
                using (Pen border = new Pen(borderColor, Ui(1.6f)))
                {
                    g.FillRectangle(shadow, x + Ui(3f), y + Ui(4f), width, height);
                    g.FillRectangle(fill, x, y, width, height);
                    g.DrawRectangle(border, x, y, width, height);
                }
                DrawUiText(g, localExitHintText, font, Color.White, new RectangleF(x + Ui(12f), y, width - Ui(24f), height), CreateUiCenterFlags());
            }
        }

        /// <summary>
        /// Draws the settings pill in the bottom-left corner using entryMargin, entryW and entryH.
        /// A feedback bubble may be drawn above it. Only the pill gets a click region
        /// ("toggle_settings"); the bubble takes no clicks.
        /// </summary>
        void DrawSettingsEntry(Graphics g)
        {
            int left = entryMargin;
            int top = screenH - entryMargin - entryH;
            int right = left + entryW;
            int bottom = top + entryH;

            if (ShouldShowFeedbackPrompt())
            {
                float promptW = Ui(228f);
                float promptH = Ui(42f);
                float promptLeft = left;
                float promptTop = top - promptH - Ui(14f);
                // The blink follows the clock rather than a start time: the integer part of
                // GetNowSeconds × 1.8 changes about every 0.56 s.
                bool flash = ((int)(GetNowSeconds() * 1.8)) % 2 == 0;
                using (SolidBrush shadow = new SolidBrush(Color.FromArgb(92, 0, 0, 0)))
                using (SolidBrush fill = new SolidBrush(flash ? Color.FromArgb(26, 82, 132) : Color.FromArgb(22, 56, 96)))
                using (Pen border = new Pen(Color.FromArgb(120, 196, 255), 1.5f))
                using (Font font = CreateUiFont(10.75f, FontStyle.Bold, "SimHei"))
                {
                    g.FillRectangle(shadow, promptLeft + Ui(3f), promptTop + Ui(4f), promptW, promptH);
                    g.FillRectangle(fill, promptLeft, promptTop, promptW, promptH);
                    g.DrawRectangle(border, promptLeft, promptTop, promptW, promptH);
                    DrawUiText(g, "我们需要您的反馈和建议", font, Color.White, new RectangleF(promptLeft + Ui(10f), promptTop, promptW - Ui(20f), promptH), CreateUiCenterFlags());
                    // A small downward triangle under the bubble's left side, filled and outlined
                    // with the bubble's own brushes so it looks attached.
                    PointF[] arrow = new PointF[]
                    {
                        new PointF(promptLeft + Ui(26f), promptTop + promptH),
                        new PointF(promptLeft + Ui(42f), promptTop + promptH),
                        new PointF(promptLeft + Ui(34f), promptTop + promptH + Ui(10f))
                    };
                    g.FillPolygon(fill, arrow);
                    g.DrawPolygon(border, arrow);
                }
            }

            RectangleF rect = new RectangleF(left, top, entryW, entryH);
            float radius = entryH / 2f;
            // A different fill and border while the settings panel is open give the pill an active
            // look.
            using (GraphicsPath path = CreateRoundRectPath(rect, radius))
            using (SolidBrush shadow = new SolidBrush(Color.FromArgb(92, 0, 0, 0)))
            using (SolidBrush fill = new SolidBrush(settingsVisible ? Color.FromArgb(23, 48, 85) : Color.FromArgb(18, 18, 18)))
            using (Pen border = new Pen(settingsVisible ? Color.FromArgb(108, 184, 255) : Color.FromArgb(92, 158, 255), settingsVisible ? 2.6f : 2.4f))
            {
                // The shadow is the same rounded shape moved Ui(2) down and painted first, so the
                // pill covers it except along the bottom edge.
                RectangleF shadowRect = rect;
                shadowRect.Offset(0f, Ui(2f));
                using (GraphicsPath shadowPath = CreateRoundRectPath(shadowRect, radius))
                {
                    g.FillPath(shadow, shadowPath);
                }
                g.FillPath(fill, path);
                g.DrawPath(border, path);
            }
            using (Font titleFont = CreateUiFont(16.5f, FontStyle.Bold, "SimHei"))
            using (Font subFont = CreateUiFont(10f, FontStyle.Regular, "SimHei"))
            {
                // These offsets (−4, −20, 14) are raw pixels and do not go through Ui.
                DrawUiText(g, "设置", titleFont, Color.White, new RectangleF(left, top - 4, entryW, entryH), CreateUiCenterFlags());
                DrawUiText(g, "点击打开", subFont, Color.FromArgb(185, 217, 255), new RectangleF(left, bottom - 20, entryW, 14), CreateUiCenterFlags());
            }

            AddClickRegion(left, top, right, bottom, "toggle_settings");
        }

        /// <summary>
        /// Builds a hidden borderless TextBox for the AI bar. Its event handlers keep
        /// aiInputFocused, the cue banner flag and repaints in step with the painted bar.
        /// </summary>
        TextBox CreateAiInputBox()
        {
            TextBox box = new TextBox();
            box.BorderStyle = BorderStyle.None;
            box.MaxLength = 50;
            box.Visible = false;
            box.BackColor = Color.FromArgb(18, 18, 18);
            box.ForeColor = Color.White;
            box.ShortcutsEnabled = true;
            box.ImeMode = ImeMode.On;
            box.TabStop = false;
            box.AutoSize = false;
            // The cue banner needs a window handle, so it is applied when the handle is created.
            // The flag is cleared on destroy so a recreated handle gets the banner again.
            box.HandleCreated += (_, __) => SetAiInputCueBanner(box);
            box.HandleDestroyed += (_, __) => aiInputCueBannerApplied = false;
            // MaxLength limits only what the user types, so text set in code is also trimmed here
            // to 50 characters, with the caret moved to the end. Any change triggers a repaint.
            box.TextChanged += (_, __) =>
            {
                if (box.Text != null && box.Text.Length > 50)
                {
                    box.Text = box.Text.Substring(0, 50);
                    box.SelectionStart = box.Text.Length;
                }
                RequestRedraw(true);
            };
            box.GotFocus += (_, __) =>
            {
                aiInputFocused = true;
                // Gaining focus keeps the suggestions visible for 30 s and extends the brand
                // display by 300 s.
                aiSuggestionVisibleUntil = GetNowSeconds() + 30.0;
                ExtendBrandDisplay(300.0);
                RequestRedraw(true);
            };
            box.LostFocus += (_, __) =>
            {
                aiInputFocused = false;
                RequestRedraw(true);
            };
            box.KeyDown += (_, e) =>
            {
                // Enter sends and Escape blurs. SuppressKeyPress stops either key from reaching
                // the TextBox itself.
                if (e.KeyCode == Keys.Enter)
                {
                    e.SuppressKeyPress = true;
                    SendAiMessageAsync();
                }
                else if (e.KeyCode == Keys.Escape)
                {
                    e.SuppressKeyPress = true;
                    BlurAiInput();
                }
            };
            return box;
        }

        /// <summary>
        /// Sets grey placeholder text with EM_SETCUEBANNER; a wParam of 1 keeps it visible even
        /// while the box has focus. Returns early if the banner is already set or no usable handle
        /// exists. A failure is swallowed and leaves the flag false, so the next visible update
        /// tries again.
        /// </summary>
        void SetAiInputCueBanner(TextBox box)
        {
            if (aiInputCueBannerApplied || box == null || box.IsDisposed || !box.IsHandleCreated)
            {
                return;
            }

            try
            {
                NativeMethods.SendMessage(box.Handle, NativeMethods.EM_SETCUEBANNER, (IntPtr)1, "今天有什么需要我帮你做的吗？");
                aiInputCueBannerApplied = true;
            }
            catch { }
        }

        /// <summary>
        /// Reads the configured ai_model. A missing config, a null value or an unknown value all
        /// map to "standard", while "mini" and "pro" are matched case-insensitively after trimming.
        /// Example: " PRO " gives "pro", and "max" gives "standard".
        /// </summary>
        string GetAiModelTier()
        {
            string value = (configData != null ? configData.ai_model : string.Empty) ?? string.Empty;
            string tier = value.Trim().ToLowerInvariant();
            return tier == "mini" || tier == "pro" ? tier : "standard";
        }

        /// <summary>
        /// A null tier means the tier currently configured. Anything other than "pro" or "standard"
        /// gets the mini label.
        /// </summary>
        string GetAiModelDisplayName(string tier = null)
        {
            switch ((tier ?? GetAiModelTier()).Trim().ToLowerInvariant())
            {
                case "pro":
                    return "小L帮帮1.5 Pro";
                case "standard":
                    return "小L帮帮1.5";
                default:
                    return "小L帮帮1.0 mini";
            }
        }

        /// <summary>
        /// Unlike GetAiModelDisplayName, a null tier here is treated as empty rather than read from
        /// config, so it gets the mini text.
        /// </summary>
        string GetAiModelSubtitle(string tier)
        {
            switch ((tier ?? string.Empty).Trim().ToLowerInvariant())
            {
                case "pro":
                    return "Pro模型，适合复杂知识和推理，语言风格严谨。限额20次/周。";
                case "standard":
                    return "默认旗舰模型，适合日常聊天和问题答疑，风格轻松，响应速度快，可胜任大部分场景。限额100次/周。";
                default:
                    return "1.0轻量模型，不限量使用，仅供简单体验。";
            }
        }

        /// <summary>
        /// Case-insensitive: true for mini and pro, false for standard, null and any other value.
        /// </summary>
        bool IsAiOperationTier(string tier)
        {
            return string.Equals(tier, "mini", StringComparison.OrdinalIgnoreCase) || string.Equals(tier, "pro", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Traces four quarter arcs clockwise from the top-left corner. AddArc joins them with
        /// straight edges and CloseFigure adds the left side. The diameter never drops below 1, so
        /// radius 0 gives nearly square corners. Callers cap the radius at half the height.
        /// </summary>
        GraphicsPath CreateRoundRectPath(RectangleF rect, float radius)
        {
            GraphicsPath path = new GraphicsPath();
            float diameter = Math.Max(1f, radius * 2f);
            RectangleF arc = new RectangleF(rect.X, rect.Y, diameter, diameter);
            path.AddArc(arc, 180f, 90f);
            arc.X = rect.Right - diameter;
            path.AddArc(arc, 270f, 90f);
            arc.Y = rect.Bottom - diameter;
            path.AddArc(arc, 0f, 90f);
            arc.X = rect.X;
            path.AddArc(arc, 90f, 90f);
            path.CloseFigure();
            return path;
        }

        /// <summary>
        /// Returns the top y of the control footer, counting up to three non-blank lines. It
        /// returns float.MaxValue when there are none, so a comparison against it never finds an
        /// overlap. Example: two lines give a height of Ui(94), so the top is screenH - Ui(94) -
        /// Ui(34).
        /// </summary>
        float GetControlFooterTop()
        {
            ControlRuntimeState state = GetActiveControlRuntimeState();
            List<string> footer = state == null || state.footer_lines == null
                ? new List<string>()
                : new List<string>(state.footer_lines.Where(item => !string.IsNullOrWhiteSpace(item)).Take(3));
            if (footer.Count == 0)
            {
                return float.MaxValue;
            }

            float footerHeight = Ui(42f + footer.Count * 26f);
            return screenH - footerHeight - Ui(34f);
        }

        /// <summary>
        /// The width is the screen width minus Ui(620), kept between Ui(420) and Ui(700). The bar
        /// is centred horizontally, centred vertically on the settings pill's row, and never placed
        /// above Ui(102). Example, with Ui(v) returning v: screenW 1920 gives 700 and screenW 1000
        /// gives 420.
        /// </summary>
        RectangleF GetAiBarLayout()
        {
            float width = Math.Min(Ui(700f), Math.Max(Ui(420f), screenW - Ui(620f)));
            float height = Ui(60f);
            float left = (screenW - width) / 2f;
            int settingsTop = screenH - entryMargin - entryH;
            float top = settingsTop + (entryH - height) / 2f;
            top = Math.Max(Ui(102f), top);
            return new RectangleF(left, top, width, height);
        }

        /// <summary>
        /// The lowest y that bottom decorations may use: Ui(8) above the AI bar, but no lower than
        /// screenH - Ui(12) and no higher than Ui(120). This uses the bar's layout even when the
        /// bar is hidden.
        /// </summary>
        float GetBottomDecorationLimit()
        {
            RectangleF bar = GetAiBarLayout();
            return Math.Max(Ui(120f), Math.Min(screenH - Ui(12f), bar.Top - Ui(8f)));
        }

        /// <summary>
        /// Shows the TextBox over textRect or hides it. Colour, read-only state, bounds and
        /// visibility are written only when they differ from the cached aiInputLast* values, so
        /// repeated paints skip unchanged control updates.
        /// </summary>
        void UpdateAiInputBoxBounds(RectangleF textRect, bool visible)
        {
            if (aiInputBox == null)
            {
                return;
            }

            if (!visible)
            {
                if (aiInputBox.Visible)
                {
                    aiInputBox.Visible = false;
                }
                aiInputLastVisible = false;
                return;
            }

            Color backColor = Color.FromArgb(18, 18, 18);
            // While a message is being sent, the text is greyed and read-only.
            Color foreColor = aiSending ? Color.FromArgb(160, 160, 160) : Color.White;
            if (aiInputLastBackColor != backColor)
            {
                aiInputBox.BackColor = backColor;
                aiInputLastBackColor = backColor;
            }
            if (aiInputLastForeColor != foreColor)
            {
                aiInputBox.ForeColor = foreColor;
                aiInputLastForeColor = foreColor;
            }
            if (aiInputLastReadOnly != aiSending)
            {
                aiInputBox.ReadOnly = aiSending;
                aiInputLastReadOnly = aiSending;
            }

            // The width is at least 40 px. The height comes from PreferredHeight, measured once
            // and at least 20. The box is centred vertically in textRect and moved down Ui(1).
            // Example: top 100, height 44 and a box of 24 give y = 110 + Ui(1).
            Rectangle bounds = Rectangle.Round(textRect);
            bounds.Width = Math.Max(40, bounds.Width);
            // A cache value of zero or less means the height has not been measured yet.
            if (aiInputPreferredHeightCache <= 0)
            {
                aiInputPreferredHeightCache = Math.Max(20, aiInputBox.PreferredHeight);
            }
            int boxHeight = aiInputPreferredHeightCache;
            bounds.Height = boxHeight;
            bounds.Y = (int)Math.Round(textRect.Top + (textRect.Height - boxHeight) / 2f + Ui(1f));

            if (aiInputLastBounds != bounds)
            {
                aiInputBox.SetBounds(bounds.X, bounds.Y, bounds.Width, bounds.Height);
                aiInputLastBounds = bounds;
            }
            // Called on every visible update; once the flag is set it returns at once.
            SetAiInputCueBanner(aiInputBox);
            if (!aiInputBox.Visible)
            {
                aiInputBox.Visible = true;
            }
            aiInputLastVisible = true;
        }

        /// <summary>
        /// The bar shows only when the last control sync fetch succeeded; a null sync state hides
        /// it.
        /// </summary>
        bool ShouldShowAiAssistantBar(double? nowTs = null)
        {
            ControlSyncState state = LoadControlSyncState();
            return state != null && state.last_fetch_success;
        }

        /// <summary>
        /// Paints the bar: the model switcher on the left, the text area in the middle (covered by
        /// the real TextBox), and a round send button on the right. It then draws the suggestion
        /// chips and reply bubble. The bar, its TextBox and the model menu are hidden while sync
        /// fails or when the settings, broadcast help or AI help overlay is open.
        /// </summary>
        void DrawAiAssistantBar(Graphics g)
        {
            if (!ShouldShowAiAssistantBar() || settingsVisible || broadcastHelpVisible || aiHelpVisible)
            {
                UpdateAiInputBoxBounds(RectangleF.Empty, false);
                aiModelMenuVisible = false;
                return;
            }

            // aiBarRect and aiTextRect are kept in fields so later steps, including the TextBox
            // placement at the end, use this paint's geometry.
            aiBarRect = GetAiBarLayout();
            float radius = aiBarRect.Height / 2f;
            using (GraphicsPath path = CreateRoundRectPath(aiBarRect, radius))
            using (SolidBrush shadow = new SolidBrush(Color.FromArgb(92, 0, 0, 0)))
            using (SolidBrush fill = new SolidBrush(Color.FromArgb(18, 18, 18)))
            using (Pen border = new Pen(aiInputFocused ? Color.FromArgb(108, 184, 255) : Color.FromArgb(64, 64, 64), aiInputFocused ? 1.6f : 1.1f))
            {
                RectangleF shadowRect = aiBarRect;
                shadowRect.Offset(0f, Ui(2f));
                using (GraphicsPath shadowPath = CreateRoundRectPath(shadowRect, radius))
                {
                    g.FillPath(shadow, shadowPath);
                }
                g.FillPath(fill, path);
                g.DrawPath(border, path);
            }

            float modelW = Ui(206f);
            // The send circle is Ui(9) shorter than the bar and inset Ui(4.5) from the top and
            // right, which centres it vertically.
            float sendSize = aiBarRect.Height - Ui(9f);
            float sendX = aiBarRect.Right - sendSize - Ui(4.5f);
            float sendY = aiBarRect.Top + Ui(4.5f);
            float textLeft = aiBarRect.Left + modelW + Ui(10f);
            // The text area runs from just past the model section to Ui(12) before the send
            // button, inset Ui(8) top and bottom.
            aiTextRect = new RectangleF(textLeft, aiBarRect.Top + Ui(8f), sendX - textLeft - Ui(12f), aiBarRect.Height - Ui(16f));

            RectangleF modelRect = new RectangleF(aiBarRect.Left + Ui(14f), aiBarRect.Top + Ui(6f), modelW - Ui(20f), aiBarRect.Height - Ui(12f));
            using (Font nameFont = CreateUiFont(11.8f, FontStyle.Bold, "SimHei"))
            using (Font arrowFont = CreateUiFont(11.2f, FontStyle.Bold, "SimHei"))
            {
                DrawUiText(g, GetAiModelDisplayName(), nameFont, Color.FromArgb(232, 240, 255), new RectangleF(modelRect.Left, modelRect.Top + Ui(1f), modelRect.Width, Ui(21f)), CreateUiCenterFlags());
                DrawUiText(g, "模型切换 ▼", arrowFont, Color.FromArgb(158, 183, 215), new RectangleF(modelRect.Left, modelRect.Top + Ui(24f), modelRect.Width, Ui(20f)), CreateUiCenterFlags());
            }

            using (SolidBrush sendFill = new SolidBrush(aiSending ? Color.FromArgb(52, 52, 52) : Color.FromArgb(47, 128, 237)))
            using (Pen sendBorder = new Pen(Color.FromArgb(92, 158, 255), 1.2f))
            using (Pen arrowPen = new Pen(Color.White, Ui(3.1f)))
            {
                g.FillEllipse(sendFill, sendX, sendY, sendSize, sendSize);
                g.DrawEllipse(sendBorder, sendX, sendY, sendSize, sendSize);
                arrowPen.StartCap = LineCap.Round;
                arrowPen.EndCap = LineCap.Round;
                // An up arrow: the shaft runs from 68% down to 28% of the circle's height, and two
                // head strokes drop from the tip at 45°, each reaching 17% of the size sideways.
                float cx = sendX + sendSize / 2f;
                float ay = sendY + sendSize * 0.28f;
                float by = sendY + sendSize * 0.68f;
                g.DrawLine(arrowPen, cx, by, cx, ay);
                g.DrawLine(arrowPen, cx, ay, cx - sendSize * 0.17f, ay + sendSize * 0.17f);
                g.DrawLine(arrowPen, cx, ay, cx + sendSize * 0.17f, ay + sendSize * 0.17f);
            }

            // Three adjoining regions: the model area (grown by Ui(4)) toggles the menu, the
            // middle area focuses the input, and the send circle (grown by Ui(3)) sends. The
            // middle area ends exactly where the send region begins.
            AddClickRegion(modelRect.Left - Ui(4f), modelRect.Top - Ui(4f), modelRect.Right + Ui(4f), modelRect.Bottom + Ui(4f), "toggle_ai_model_menu");
            AddClickRegion(textLeft - Ui(2f), aiBarRect.Top, sendX - Ui(3f), aiBarRect.Bottom, "ai_focus");
            AddClickRegion(sendX - Ui(3f), sendY - Ui(3f), sendX + sendSize + Ui(3f), sendY + sendSize + Ui(3f), "ai_send");

            // Chips and the reply bubble are drawn after the bar so they layer above it. The
            // TextBox is updated last so it matches the aiTextRect just computed.
            DrawAiSuggestionChips(g, aiBarRect);
            DrawAiReplyBubble(g, aiBarRect);
            UpdateAiInputBoxBounds(aiTextRect, true);
        }
    }
}
