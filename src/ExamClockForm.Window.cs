/*
 * Layout sizing, window-foreground control, exit gestures and seven-segment drawing for the clock
 * form, all sharing the form's fields. BuildMetrics turns the client size into every pixel
 * dimension, and EnterFullscreen reruns it, clears the font caches and resets the topmost timers.
 * MaybeForceTopmost reads those timers, plus the feedback and foreground state, to force, nudge or
 * drop topmost. Exit input sets hint deadlines that GetHintInfo turns into text and a flashing
 * colour. SegPolygon builds segment outlines from a SegmentMetrics, which is either passed in or
 * snapshotted from the full-screen fields, and DrawSegmentDigit and DrawSegmentColon paint from
 * those outlines.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using ExamClock.SharedUi;
using ExamClock.SharedCore;


namespace ExamClock
{
    public sealed partial class ExamClockForm
    {
        /// <summary>
        /// Rebuilds every size from the client area, falling back to the primary screen while the
        /// client is zero-sized. Worked at 1920x1080: digitH = (int)(1080/5.5)=196, then 196*0.702
        /// gives 137; digitW 94; segT 26; bevel 8; segGap 2; gap 11; colonW 27; so clockW = 6*94 +
        /// 5*11 + 2*27 = 673. The Math.Max floors keep each size usable on very small windows.
        /// </summary>
        private void BuildMetrics()
        {
            screenW = (this.ClientSize.Width > 0) ? this.ClientSize.Width : Screen.PrimaryScreen.Bounds.Width;
            screenH = (this.ClientSize.Height > 0) ? this.ClientSize.Height : Screen.PrimaryScreen.Bounds.Height;
            // Must follow the two screen assignments, because GetSettingsUiScale reads screenW and
            // screenH and every later Ui() call uses the result.
            settingsUiScale = this.GetSettingsUiScale();

            this.digitH = (int)((int)((double)screenH / 5.5) * 0.468f * 1.5f);
            this.digitW = (int)((double)this.digitH * 0.69f);
            this.segT = Math.Max(16, (int)((double)this.digitH * 0.195f));
            this.bevel = Math.Max(7, (int)((double)this.segT * 0.33f));
            this.segGap = Math.Max(1, (int)((double)this.segT * 0.08f));
            this.gap = Math.Max(10, (int)((double)this.segT * 0.45f));
            this.colonW = Math.Max(18, (int)((double)this.segT * 1.05f));
            this.innerPadX = Math.Max(18, (int)((double)this.segT * 0.75f));
            this.innerPadY = Math.Max(14, (int)((double)this.segT * 0.65f));
            this.rightSafePad = Math.Max(22, (int)((double)this.segT * 1.0f));
            this.borderW = Math.Max(3, (int)((double)this.segT * 0.16f));
            this.noteFontSize = Math.Max(20, (int)((double)this.segT * 0.8f));
            this.cornerTextSize = Math.Max(28, (int)((double)this.segT * 1.15f));
            this.clockW = 6 * this.digitW + 5 * this.gap + 2 * this.colonW;
            this.clockH = this.digitH;
            this.noteH = this.noteFontSize + 18;
            this.examPanelW = this.clockW + innerPadX * 2 + rightSafePad;
            this.examPanelH = this.clockH + innerPadY * 2 + noteH;
            // At 1920 wide: Ui(52) is 57.2, giving a limit of 1863, and max(860, 844)*1.1 = 946,
            // so the box is 946 wide. The first term keeps the box inside the screen on narrow
            // displays.
            this.settingsBoxW = Math.Min(screenW - (int)this.Ui(52f), (int)(Math.Max(860, (int)(screenW * 0.44f)) * 1.1f));
            // Height is capped at 572. At 1080 high the limit is 1080 - 46, so the cap wins.
            this.settingsBoxH = Math.Min(screenH - (int)this.Ui(42f), 572);
            this.settingsInnerPad = 20;
            this.settingsHeaderH = 48;
            this.tabH = 40;
            this.tabGap = 7;
            int availablePanelW = Math.Max(360, this.settingsBoxW - settingsInnerPad * 2);
            // Splits the usable width into TabNames.Length equal tabs after removing the gaps
            // between them, rounding down, and never going below 66 pixels per tab.
            this.tabW = Math.Max(66, (int)Math.Floor((float)(availablePanelW - tabGap * (TabNames.Length - 1)) / TabNames.Length));
            this.entryW = 165;
            this.entryH = 53;
            this.entryMargin = 20;
            // Fixed 55-pixel digits for the settings preview, independent of screen size. See
            // MakeSegmentMetrics for the resulting numbers.
            this.previewExamMetrics = this.MakeSegmentMetrics(55);
            // The input box font depends on settingsUiScale, so it is recreated here. Its cached
            // preferred height and bounds are reset so they are measured again with the new font.
            if (aiInputBox != null)
            {
                aiInputBox.Font = CreateUiFont(13.25f);
                aiInputPreferredHeightCache = -1;
                aiInputLastBounds = Rectangle.Empty;
            }
        }

        /// <summary>
        /// The scale is the smaller of the height and width ratios against 1920x1080, times 1.1,
        /// then clamped to [1.1, 1.2]. So 1920x1080 gives 1.1, 3840x2160 gives 2.2, which clamps to
        /// 1.2, and any smaller screen also gives 1.1.
        /// </summary>
        private float GetSettingsUiScale()
        {
            const float baselineW = 1920f;
            const float baselineH = 1080f;
            float byHeight = screenH / baselineH;
            float byWidth = screenW / baselineW;
            float scale = Math.Min(byHeight, byWidth) * 1.1f;
            return Math.Min(1.2f, Math.Max(1.1f, scale));
        }

        /// <summary>
        /// Scales a design-pixel value by settingsUiScale and rounds it to two decimals, e.g. 52 *
        /// 1.1 = 57.2.
        /// </summary>
        private float Ui(float value)
        {
            return (float)Math.Round(value * settingsUiScale, 2);
        }

        /// <summary>
        /// Applies a 1.12 factor before the UI scale, so 13.25 becomes 14.84 and then 16.32 pixels
        /// at a scale of 1.1. Creation goes through SharedFontManager with this form's baseDir.
        /// </summary>
        private Font CreateUiFont(float pixelSize, FontStyle style = FontStyle.Regular, string family = "SimHei")
        {
            return SharedFontManager.CreateFont(this.baseDir, Ui(pixelSize * 1.12f), style, GraphicsUnit.Pixel, family);
        }

        /// <summary>
        /// Centres one line both ways; NoPrefix keeps '&amp;' literal and NoPadding drops
        /// TextRenderer's side padding so the text fills the bounds exactly.
        /// </summary>
        private TextFormatFlags CreateUiCenterFlags()
        {
            return TextFormatFlags.HorizontalCenter
                | TextFormatFlags.NoPrefix
                | TextFormatFlags.SingleLine
                | TextFormatFlags.VerticalCenter
                | TextFormatFlags.NoPadding;
        }

        /// <summary>
        /// Same centring as CreateUiCenterFlags, but wraps long text onto several lines instead of
        /// keeping one line.
        /// </summary>
        private static TextFormatFlags CreateUiWordBreakCenterFlags()
        {
            return TextFormatFlags.HorizontalCenter
                | TextFormatFlags.NoPrefix
                | TextFormatFlags.VerticalCenter
                | TextFormatFlags.WordBreak
                | TextFormatFlags.NoPadding;
        }

        /// <summary>
        /// Left-aligned and vertically centred on one line, cutting overflow with an ellipsis
        /// instead of wrapping.
        /// </summary>
        private TextFormatFlags CreateUiLeftFlags()
        {
            return TextFormatFlags.EndEllipsis
                | TextFormatFlags.NoPrefix
                | TextFormatFlags.SingleLine
                | TextFormatFlags.VerticalCenter
                | TextFormatFlags.NoPadding;
        }

        /// <summary>
        /// Centres horizontally but keeps the text at the top of the bounds.
        /// </summary>
        private static TextFormatFlags CreateUiTopCenterFlags()
        {
            return TextFormatFlags.HorizontalCenter
                | TextFormatFlags.NoPrefix
                | TextFormatFlags.SingleLine
                | TextFormatFlags.NoPadding;
        }

        /// <summary>
        /// Wraps text from the top-left with no centring.
        /// </summary>
        private TextFormatFlags CreateUiWordBreakFlags()
        {
            return TextFormatFlags.NoPrefix | TextFormatFlags.WordBreak | TextFormatFlags.NoPadding;
        }

        /// <summary>
        /// Null text draws as an empty string. Rectangle.Ceiling rounds the float bounds outward to
        /// whole pixels, and the transparent back colour leaves the background visible.
        /// </summary>
        private void DrawUiText(Graphics g, string text, Font font, Color color, RectangleF bounds, TextFormatFlags flags)
        {
            TextRenderer.DrawText(g, text ?? string.Empty, font, Rectangle.Ceiling(bounds), color, Color.Transparent, flags);
        }

        /// <summary>
        /// Rounds the float position to the nearest pixel and draws unbounded text from that point.
        /// </summary>
        private void DrawUiText(Graphics g, string text, Font font, Color color, float x, float y)
        {
            TextRenderer.DrawText(g, text ?? string.Empty, font, new Point((int)Math.Round(x), (int)Math.Round(y)), color, TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding);
        }

        /// <summary>
        /// Scales the same ratios as BuildMetrics from a chosen digit height, with smaller floors.
        /// For 55: seg_t = max(8, 10) = 10, digit_w = 37, bevel = max(4, 3) = 4, seg_gap = max(1,
        /// 0) = 1, gap = max(6, 4) = 6, colon_w = max(16, 10) = 16.
        /// </summary>
        private SegmentMetrics MakeSegmentMetrics(int localDigitH)
        {
            int localSegT = Math.Max(8, (int)((double)localDigitH * 0.195f));
            return new SegmentMetrics
            {
                digit_h = localDigitH,
                digit_w = (int)((double)localDigitH * 0.69f),
                seg_t = localSegT,
                bevel = Math.Max(4, (int)((double)localSegT * 0.33f)),
                seg_gap = Math.Max(1, (int)((double)localSegT * 0.08f)),
                gap = Math.Max(6, (int)((double)localSegT * 0.45f)),
                colon_w = Math.Max(16, (int)((double)localSegT * 1.05f))
            };
        }

        /// <summary>
        /// Exact, case-sensitive comparison of the effective theme_mode with "exam".
        /// </summary>
        private bool IsExamMode()
        {
            return GetEffectiveLocalSettings().theme_mode == "exam";
        }

        /// <summary>
        /// With enhanced foreground on, the exam panel sits at the top edge; otherwise it is pushed
        /// down by 71% of the digit height (97 pixels when digitH is 137).
        /// </summary>
        private int GetExamPanelY()
        {
            return IsEnhancedForegroundToggleOn() ? 0 : (int)((double)digitH * 0.71f);
        }

        /// <summary>
        /// Returns the width fraction, height fraction and maximum font-height fraction used by
        /// GetCachedNormalModeFontSize. An unknown preset falls back to "medium".
        /// </summary>
        private float[] GetNormalModeBounds()
        {
            string presetKey = GetEffectiveLocalSettings().normal_mode_size;
            return NormalBounds.ContainsKey(presetKey) ? NormalBounds[presetKey] : NormalBounds["medium"];
        }

        /// <summary>
        /// Reports false before the handle exists, or if the native call throws, so callers treat
        /// an unknown state as not in front.
        /// </summary>
        private bool IsThisWindowForeground()
        {
            try
            {
                return IsHandleCreated && NativeMethods.GetForegroundWindow() == Handle;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Keeps recovery times from the last 12 seconds. A third recovery inside that window sets
        /// the passive backoff to double.MaxValue, which stops MaybeForceTopmost from nudging again
        /// until EnterFullscreen resets it to 0. Example: recoveries at 0, 5 and 11 trigger the
        /// backoff; at 0, 5 and 13 the first is dropped and only two remain.
        /// </summary>
        private void RegisterForegroundRecovery(double now)
        {
            foregroundRecoveryMoments.Enqueue(now);
            while (foregroundRecoveryMoments.Count > 0 && now - foregroundRecoveryMoments.Peek() > 12.0)
            {
                foregroundRecoveryMoments.Dequeue();
            }
            if (foregroundRecoveryMoments.Count >= 3)
            {
                passiveTopmostBackoffUntil = double.MaxValue;
                foregroundRecoveryMoments.Clear();
            }
        }

        /// <summary>
        /// Does nothing before the handle exists, since every step below needs Handle.
        /// </summary>
        private void BringWindowToForeground(bool keepTopmost)
        {
            if (!IsHandleCreated)
            {
                return;
            }
            try
            {
                // Win32 show command 9 restores a minimised window and 5 shows it in its current
                // size; failures are ignored so the remaining steps still run.
                if (NativeMethods.IsIconic(Handle))
                {
                    NativeMethods.ShowWindowAsync(Handle, 9);
                }
                else
                {
                    NativeMethods.ShowWindowAsync(Handle, 5);
                }
            }
            catch
            {
            }
            // Every call sets TopMost, then uses both WinForms activation and SetForegroundWindow
            // so at least one of them brings the window forward.
            TopMost = true;
            BringToFront();
            Activate();
            Focus();
            try
            {
                NativeMethods.SetForegroundWindow(Handle);
            }
            catch
            {
            }
            // Stopping first restarts the clear timer's interval from now, so an earlier temporary
            // raise cannot end this one early. The timer is left stopped when the caller wants to
            // stay topmost.
            tempTopmostClearTimer.Stop();
            if (!keepTopmost)
            {
                tempTopmostClearTimer.Start();
            }
        }

        /// <summary>
        /// Checks run in priority order and each one returns on its own. First a pending feedback
        /// form that took focus away, then a paused state, then a manual suspension; these three
        /// drop the temporary topmost. Enhanced mode forces topmost on every call, and the startup
        /// boost does the same during its window. Past those, a window that is not in front gets at
        /// most one nudge every 0.8 seconds, unless the repeat backoff is active.
        /// </summary>
        private void MaybeForceTopmost(double? nowTs = null)
        {
            double now = nowTs ?? this.GetNowSeconds();
            // Runs first so that a feedback return completed by this tick no longer blocks the
            // checks below.
            this.TryFinalizeFeedbackReturn(now);
            if (feedbackFormPendingReturn && feedbackFormLostFocus && !this.IsThisWindowForeground())
            {
                this.ClearTempTopmost();
                return;
            }
            if (ShouldPauseForegroundManagement())
            {
                this.ClearTempTopmost();
                return;
            }
            if (now < this.suspendTopmostUntil)
            {
                this.ClearTempTopmost();
                return;
            }
            if (this.IsEnhancedForegroundEffective())
            {
                this.ForceTopmost();
                this.lastForceTopmostTime = now;
                return;
            }
            if (now <= startupForegroundBoostUntil)
            {
                this.BringWindowToForeground(true);
                lastForceTopmostTime = now;
                return;
            }
            bool isForeground = this.IsThisWindowForeground();
            // During backoff the window is never pulled forward; it only gives up a leftover
            // temporary topmost once it is in front by itself.
            if (now < this.passiveTopmostBackoffUntil)
            {
                if (isForeground)
                {
                    ClearTempTopmost();
                }
                return;
            }
            // The 0.8-second spacing limits nudges, and each nudge is recorded so that three
            // within 12 seconds start the backoff.
            if (!isForeground && now - lastForegroundRecoveryTime >= 0.8)
            {
                this.NudgeToFrontOnce();
                lastForegroundRecoveryTime = now;
                lastForceTopmostTime = now;
                RegisterForegroundRecovery(now);
                return;
            }
            if (isForeground)
            {
                ClearTempTopmost();
            }
        }

        /// <summary>
        /// Both caches depend on screen size, so this must run whenever the client size changes, as
        /// EnterFullscreen does.
        /// </summary>
        private void InvalidateFontCaches()
        {
            normalModeFontCache.Clear();
            previewNormalFontSizeCache = null;
        }

        /// <summary>
        /// The cache key combines screen size and preset, e.g. "1920|1080|medium", so a resize or a
        /// preset change misses the cache. The sample "88:88:88" is measured so any real time fits
        /// the same box.
        /// </summary>
        private int GetCachedNormalModeFontSize()
        {
            string presetKey = GetEffectiveLocalSettings().normal_mode_size;
            string cacheKey = string.Format("{0}|{1}|{2}", screenW, screenH, presetKey);
            int value;
            if (normalModeFontCache.TryGetValue(cacheKey, out value))
            {
                return value;
            }
            float[] bounds = GetNormalModeBounds();
            // The box is the preset's fractions of the screen. The largest size tried is the
            // preset's fraction of the height, but never less than 96, and 42 is the floor.
            value = FitFontSize("88:88:88", "Arial", (int)(screenW * bounds[0]), (int)(screenH * bounds[1]), 42, Math.Max(96, (int)(screenH * bounds[2])), FontStyle.Bold);
            normalModeFontCache[cacheKey] = value;
            return value;
        }

        /// <summary>
        /// A single-entry cache, keyed by the text and the truncated size, so any change in text or
        /// whole-pixel size recomputes the font size.
        /// </summary>
        private int GetPreviewNormalFontSize(string text, float width, float height)
        {
            string cacheKey = string.Format("{0}|{1}|{2}", text, (int)width, (int)height);
            if (previewNormalFontSizeCache != null && previewNormalFontSizeCache.Item1 == cacheKey)
            {
                return previewNormalFontSizeCache.Item2;
            }
            // Fits the text into 84% of the preview width and 54% of its height, searching sizes
            // from 52 down to 18.
            int value = FitFontSize(text, "Arial", (int)(width * 0.84f), (int)(height * 0.54f), 18, 52, FontStyle.Bold);
            previewNormalFontSizeCache = new Tuple<string, int>(cacheKey, value);
            return value;
        }

        /// <summary>
        /// Only drops TopMost when enhanced foreground is not in effect and the startup boost has
        /// ended; otherwise topmost stays as it is.
        /// </summary>
        private void ClearTempTopmost()
        {
            if (!this.IsEnhancedForegroundEffective() && (this.GetNowSeconds() > startupForegroundBoostUntil))
            {
                TopMost = false;
            }
        }

        /// <summary>
        /// A one-time raise with keepTopmost false, so the temporary topmost ends when the clear
        /// timer fires. During a suspension it clears topmost instead.
        /// </summary>
        private void NudgeToFrontOnce()
        {
            if (this.GetNowSeconds() < suspendTopmostUntil)
            {
                this.ClearTempTopmost();
                return;
            }
            this.BringWindowToForeground(false);
        }

        /// <summary>
        /// Like NudgeToFrontOnce but keeps topmost. During a suspension it sets TopMost false
        /// directly, without the checks in ClearTempTopmost.
        /// </summary>
        private void ForceTopmost()
        {
            if (this.GetNowSeconds() < suspendTopmostUntil)
            {
                TopMost = false;
                return;
            }
            this.BringWindowToForeground(true);
        }

        /// <summary>
        /// The bounds must be set before ClientSize is read, so that metrics and the screen-keyed
        /// font caches match the new size. It then opens a 5-second startup boost, clears the
        /// backoff and recovery history, and runs one topmost pass and a forced redraw right away.
        /// </summary>
        private void EnterFullscreen()
        {
            Bounds = Screen.PrimaryScreen.Bounds;
            WindowState = FormWindowState.Maximized;
            this.screenW = this.ClientSize.Width;
            this.screenH = this.ClientSize.Height;
            this.BuildMetrics();
            this.InvalidateFontCaches();
            startupForegroundBoostUntil = this.GetNowSeconds() + 5.0;
            passiveTopmostBackoffUntil = 0.0;
            foregroundRecoveryMoments.Clear();
            TopMost = IsEnhancedForegroundEffective();
            lastForceTopmostTime = 0.0;
            this.MaybeForceTopmost(this.GetNowSeconds());
            this.RequestRedraw(true);
        }

        /// <summary>
        /// Sets allowExit before Close and stops the three timers first, so no tick runs while the
        /// form closes.
        /// </summary>
        private void ExitApp()
        {
            this.allowExit = true;
            this.clockTimer.Stop();
            this.tempTopmostClearTimer.Stop();
            this.startupTimer.Stop();
            Close();
        }

        /// <summary>
        /// In strict mode the first press opens a 3-second window, and the 10th press inside it
        /// exits. Presses at 0.0 to 2.9 reach ten; a press after the window ends starts the count
        /// again at 1. In normal mode a second gesture within 1.8 seconds of the first exits.
        /// </summary>
        private void HandleExitGesture()
        {
            double now = this.GetNowSeconds();
            var runtime = GetActiveControlRuntimeState();
            if (runtime != null && runtime.strict_mode)
            {
                if (now > strictExitWindowUntil)
                {
                    strictExitWindowUntil = now + 3.0;
                    strictExitPressCount = 1;
                }
                else
                {
                    strictExitPressCount += 1;
                }
                exitHintFlashStart = now;
                exitHintUntil = now + 0.75;
                if (strictExitPressCount >= 10)
                {
                    ExitApp();
                }
                else
                {
                    this.RequestRedraw(true);
                }
                return;
            }
            if (now - lastExitActionTime <= 1.8)
            {
                ExitApp();
                return;
            }
            // The first gesture only arms the exit and starts the 1.8-second hint flash that
            // GetHintInfo reads.
            lastExitActionTime = now;
            exitHintFlashStart = now;
            exitHintUntil = now + 1.8;
            this.RequestRedraw(true);
        }

        private void UpdateSeewoGuardScheduler()
        {
        }

        /// <summary>
        /// Tries maxSize, maxSize-2 and so on, and returns the first size whose measured width and
        /// line height both fit. If none fits, minSize is returned even though it may overflow.
        /// Each trial font is disposed right after it is measured.
        /// </summary>
        private int FitFontSize(string text, string family, int maxW, int maxH, int minSize, int maxSize, FontStyle style)
        {
            using (Graphics g = this.CreateGraphics())
            {
                for (int size = maxSize; size >= minSize; size -= 2)
                {
                    using (Font font = SharedFontManager.CreateFont(this.baseDir, size, style, GraphicsUnit.Pixel, family))
                    {
                        float textW = g.MeasureString(text, font).Width;
                        float textH = font.GetHeight(g);
                        if (textW <= maxW && textH <= maxH)
                        {
                            return size;
                        }
                    }
                }
            }
            return minSize;
        }

        /// <summary>
        /// Refreshes displayOffsetSeconds as a side effect before formatting the effective time in
        /// 24-hour form.
        /// </summary>
        private string CurrentTimeText()
        {
            this.displayOffsetSeconds = this.GetEffectiveDisplayOffsetSeconds();
            return this.GetEffectiveDisplayNow().ToString("HH:mm:ss");
        }

        /// <summary>
        /// Only acts in immersive display. It keeps decorations visible for at least 300 seconds
        /// from now and never moves an existing later deadline earlier.
        /// </summary>
        private void ExtendBrandDisplay(double seconds)
        {
            if (!GetEffectiveLocalSettings().immersive_display)
            {
                return;
            }
            double now = this.GetNowSeconds();
            double keepSeconds = Math.Max(300.0, Math.Max(1.0, seconds));
            brandVisibleUntil = Math.Max(brandVisibleUntil, now + keepSeconds);
        }

        /// <summary>
        /// Outside immersive display, decorations are always shown; inside it they show until
        /// brandVisibleUntil.
        /// </summary>
        private bool ShouldShowImmersiveDecorations(double? nowTs = null)
        {
            if (!GetEffectiveLocalSettings().immersive_display)
            {
                return true;
            }
            double now = nowTs ?? this.GetNowSeconds();
            return now < brandVisibleUntil;
        }

        /// <summary>
        /// Builds a signature from the exam mode and the runtime's number, mode, title, footer
        /// lines and temp settings. A change in that signature keeps the brand visible for 300 more
        /// seconds. The first call only records the signature, so startup itself does not count as
        /// a change.
        /// </summary>
        private void UpdateBrandVisibility(double? nowTs = null)
        {
            double now = nowTs ?? this.GetNowSeconds();
            var runtime = GetActiveControlRuntimeState();
            string stateKey = string.Format("{0}|{1}|{2}|{3}|{4}|{5}", IsExamMode(), runtime != null ? runtime.active_time_no : 0, runtime != null ? runtime.control_mode : string.Empty, runtime != null ? runtime.display_title : string.Empty, runtime != null ? string.Join("\n", runtime.footer_lines ?? new List<string>()) : string.Empty, runtime != null && runtime.temp_settings != null ? runtime.temp_settings.ToSignature() : "-");
            // The signature is recorded even while immersive display is off, so turning it on
            // later compares against the current state rather than an old one.
            if (!GetEffectiveLocalSettings().immersive_display)
            {
                lastBrandStateKey = stateKey;
                return;
            }
            // The first immersive pass starts a 300-second visible period when no deadline has
            // been set yet.
            if (brandVisibleUntil <= 0.0)
            {
                brandVisibleUntil = now + 300.0;
            }
            if (string.IsNullOrWhiteSpace(lastBrandStateKey))
            {
                lastBrandStateKey = stateKey;
                return;
            }
            if (!string.Equals(lastBrandStateKey, stateKey, StringComparison.Ordinal))
            {
                brandVisibleUntil = Math.Max(brandVisibleUntil, now + 300.0);
                lastBrandStateKey = stateKey;
            }
        }

        /// <summary>
        /// Under strict runtime the whole screen accepts exit clicks. Otherwise side margins and a
        /// bottom band are excluded. At 1920x1080: paddingX = min(105.6, 96) = 96, bottom =
        /// min(216, 260) = 216, giving a region at x 96, width 1728, height 864.
        /// </summary>
        private RectangleF GetExitTriggerRegion()
        {
            if (IsStrictRuntimeActive())
            {
                return new RectangleF(0f, 0f, screenW, screenH);
            }
            float paddingX = Math.Max(32f, Math.Min(screenW * 0.055f, 96f));
            float exitBottomMargin = Math.Max(132f, Math.Min(screenH * 0.2f, 260f));
            return new RectangleF(
                paddingX,
                0f,
                Math.Max(1f, screenW - paddingX * 2f),
                Math.Max(1f, screenH - exitBottomMargin)
            );
        }

        private bool IsExitGestureAllowed(Point point)
        {
            return IsStrictRuntimeActive() || GetExitTriggerRegion().Contains(point);
        }

        /// <summary>
        /// Resets all three fields together so a stale point or time cannot pair with a later
        /// click.
        /// </summary>
        private void CancelPendingExitClick()
        {
            pendingExitClickActive = false;
            pendingExitClickAt = 0.0;
            pendingExitClickPoint = Point.Empty;
        }

        /// <summary>
        /// The hint stays for 3 seconds at the click point; flashRegion also flashes the exit
        /// region for the same 3 seconds.
        /// </summary>
        private void ShowLocalExitHint(string text, Point point, bool flashRegion)
        {
            double now = this.GetNowSeconds();
            localExitHintText = text ?? string.Empty;
            localExitHintPoint = point;
            localExitHintUntil = now + 3.0;
            localExitHintFlashStart = now;
            if (flashRegion)
            {
                exitRegionFlashStart = now;
                exitRegionFlashUntil = now + 3.0;
            }
            this.RequestRedraw(true);
        }

        /// <summary>
        /// A click outside the allowed region cancels any armed click and shows the edge hint with
        /// the region flashing. Two clicks inside it within 1.8 seconds exit. A first click arms
        /// the exit and clears any local hint so only the exit hint shows.
        /// </summary>
        private void HandleScreenExitClick(Point point)
        {
            double now = this.GetNowSeconds();
            if (!IsExitGestureAllowed(point))
            {
                CancelPendingExitClick();
                ShowLocalExitHint("你点的太靠边了~", point, true);
                return;
            }
            if (pendingExitClickActive && now - pendingExitClickAt <= 1.8)
            {
                this.ExitApp();
                return;
            }
            pendingExitClickActive = true;
            pendingExitClickAt = now;
            pendingExitClickPoint = point;
            localExitHintText = string.Empty;
            localExitHintUntil = 0.0;
            exitHintFlashStart = now;
            exitHintUntil = now + 1.8;
            this.RequestRedraw(true);
        }

        /// <summary>
        /// Once an armed click has waited more than 1.8 seconds without a second click, it is
        /// dropped and a hint explaining that a double click exits appears at the first click's
        /// point, without a region flash.
        /// </summary>
        private void UpdatePendingExitClick(double now)
        {
            if (!pendingExitClickActive)
            {
                return;
            }
            if (now - pendingExitClickAt <= 1.8)
            {
                return;
            }
            Point point = pendingExitClickPoint;
            CancelPendingExitClick();
            ShowLocalExitHint("双击就退出了！", point, false);
        }

        private void HandleWindowActivated()
        {
            this.TryFinalizeFeedbackReturn(this.GetNowSeconds());
        }

        /// <summary>
        /// Losing activation while a feedback return is pending marks that the user left, which
        /// TryFinalizeFeedbackReturn needs before it can finish.
        /// </summary>
        private void HandleWindowDeactivated()
        {
            if (feedbackFormPendingReturn)
            {
                feedbackFormLostFocus = true;
            }
        }

        /// <summary>
        /// Two steps: the window must first lose the foreground, then be in front again. Only then
        /// is the pending return cleared. If at least 30 seconds passed since the form opened, the
        /// current build is saved as feedback_clicked_build. A return that comes sooner clears the
        /// pending state without saving.
        /// </summary>
        private void TryFinalizeFeedbackReturn(double? nowTs = null)
        {
            if (!feedbackFormPendingReturn)
            {
                return;
            }
            double now = nowTs ?? this.GetNowSeconds();
            bool focusedAgain = this.IsThisWindowForeground();
            if (!feedbackFormLostFocus)
            {
                if (!focusedAgain)
                {
                    feedbackFormLostFocus = true;
                }
                return;
            }
            if (!focusedAgain)
            {
                return;
            }
            feedbackFormPendingReturn = false;
            feedbackFormLostFocus = false;
            if (now - feedbackFormOpenedAt >= 30.0)
            {
                configData.feedback_clicked_build = CURRENT_BUILD;
                SaveLocalSettings();
            }
            this.RequestRedraw(true);
        }

        /// <summary>
        /// Strict mode shows a fixed rule line, with a count/10 suffix while the 3-second window is
        /// open, and turns it yellow during the 0.75-second hint. Otherwise an armed exit flashes
        /// in three phases. Up to 0.96 s it alternates every 0.12 s, e.g. elapsed 0.13 is phase 1
        /// and dark. Up to 1.4 s it alternates every 0.22 s, and after that it stays steady yellow
        /// until exitHintUntil.
        /// </summary>
        private HintInfo GetHintInfo(double? nowTs = null)
        {
            double now = nowTs ?? this.GetNowSeconds();
            bool showPrompt = true;
            ControlRuntimeState runtime = GetActiveControlRuntimeState();
            if (runtime != null && runtime.strict_mode)
            {
                if (!showPrompt && now >= exitHintUntil)
                {
                    return new HintInfo(string.Empty, Color.Transparent);
                }
                string strictCounterText = (strictExitPressCount > 0 && now < strictExitWindowUntil)
                    ? string.Format("严格模式：3秒内连续触发10次退出（{0}/10）", strictExitPressCount)
                    : "严格模式：3秒内连续触发10次退出";
                Color strictColor = now < exitHintUntil ? Color.FromArgb(255, 204, 0) : Color.FromArgb(166, 166, 166);
                return new HintInfo(strictCounterText, strictColor);
            }
            if (now < exitHintUntil)
            {
                double elapsed = now - exitHintFlashStart;
                Color yellow = Color.FromArgb(255, 204, 0);
                Color dark = Color.FromArgb(28, 28, 28);
                if (elapsed < 0.96)
                {
                    return new HintInfo("再点一次立即退出", ((int)(elapsed / 0.12) % 2 == 0) ? yellow : dark);
                }
                else if (elapsed < 1.4)
                {
                    return new HintInfo("再点一次立即退出", ((int)((elapsed - 0.96) / 0.22) % 2 == 0) ? yellow : dark);
                }
                else
                {
                    return new HintInfo("再点一次立即退出", yellow);
                }
            }
            if (showPrompt)
            {
                return new HintInfo("双击退出考试时钟", Color.FromArgb(102, 102, 102));
            }
            return new HintInfo(string.Empty, Color.Transparent);
        }

        /// <summary>
        /// Returns the first dotted number run, e.g. "v2.5.3 beta" gives "2.5.3". A label with no
        /// such run is returned trimmed, and an empty label gives a fixed fallback text.
        /// </summary>
        private static string ParseShortVersion(string versionLabel)
        {
            if (string.IsNullOrWhiteSpace(versionLabel))
            {
                return "未知版本";
            }
            System.Text.RegularExpressions.Match match = System.Text.RegularExpressions.Regex.Match(versionLabel, "\\d+(?:\\.\\d+)+");
            if (match.Success)
            {
                return match.Value;
            }
            return versionLabel.Trim();
        }

        private string GetAboutVersionText()
        {
            return "版本 " + CURRENT_VERSION_LABEL;
        }

        private string GetAboutChangelogText()
        {
            return "欢迎使用考试时钟2.5.3版本！本次版本带来了小L帮帮1.5系列模型，带来更智能的对话体验，同时优化大量功能，并根据大家的反馈进行了多项Bug修复。欢迎体验，期待您的反馈！\n1.小L版本1.5系列上线！深度优化提示词和相关机制，缓存命中率提升55%\n2.我们将现将阶段性的降本成果回馈用户：带来更多每周免费额度，具体额度请以实际为准\n3.优化：防Seewo屏保无法触发的问题已修复\n4.优化：应广大26届用户反馈，修复了AI回复过长导致输出被遮挡的问题\n5.优化：进行深度底层优化，软件流畅度和启动速度大幅提升\n6.优化：补全了无网隐藏AI的功能";
        }

        /// <summary>
        /// Downloads to a fixed name in the temp folder, overwriting the previous copy. Download
        /// errors propagate to the caller.
        /// </summary>
        private string DownloadUpdateLogToTemp()
        {
            string tempPath = Path.Combine(Path.GetTempPath(), UPDATE_LOG_FILENAME);
            using (var client = new System.Net.WebClient())
            {
                client.DownloadFile(UPDATE_LOG_URL, tempPath);
            }
            return tempPath;
        }

        private void OpenPathWithSystemDefault(string targetPath)
        {
            // Mono's shell execute does not reach the desktop's opener: on Unix the path or URL goes to xdg-open.
            bool unix = Environment.OSVersion.Platform == PlatformID.Unix;
            // On other platforms shell execute opens the file or URL with its associated program.
            Process.Start(new ProcessStartInfo
            {
                FileName = unix ? "xdg-open" : targetPath,
                Arguments = unix ? QuoteArg(targetPath) : string.Empty,
                UseShellExecute = !unix
            });
        }

        /// <summary>
        /// Extends the suspension to at least the given number of seconds from now, but never
        /// shortens a longer one; the minimum is 1 second.
        /// </summary>
        private void SuspendTopmostTemporarily(int seconds = 30)
        {
            this.suspendTopmostUntil = Math.Max(this.suspendTopmostUntil, this.GetNowSeconds() + Math.Max(1, seconds));
            TopMost = false;
        }

        /// <summary>
        /// A null argument gives a snapshot of the full-screen metrics from BuildMetrics, so
        /// callers can omit metrics for the main clock.
        /// </summary>
        private SegmentMetrics ResolveSegmentMetrics(SegmentMetrics metrics = null)
        {
            return metrics ?? new SegmentMetrics
            {
                digit_w = this.digitW,
                digit_h = this.digitH,
                seg_t = this.segT,
                bevel = this.bevel,
                seg_gap = this.segGap,
                gap = this.gap,
                colon_w = this.colonW
            };
        }

        /// <summary>
        /// A horizontal hexagon with pointed ends at the joints, pulled in by seg_gap so
        /// neighbouring segments do not touch. With joints 13 and 81, segGap 2, bevel 8 and segT
        /// 26, the points are (23,0), (71,0), (79,13), (71,26), (23,26) and (15,13).
        /// </summary>
        private PointF[] HsegBetween(float x1Joint, float x2Joint, float yTop, SegmentMetrics metrics)
        {
            int segT = metrics.seg_t;
            int bevel = metrics.bevel;
            int segGap = metrics.seg_gap;
            float xStart = x1Joint + segGap;
            float xEnd = x2Joint - segGap;
            return new PointF[]
            {
                new PointF(xStart + bevel, yTop),
                new PointF(xEnd - bevel, yTop),
                new PointF(xEnd, yTop + segT / 2f),
                new PointF(xEnd - bevel, yTop + segT),
                new PointF(xStart + bevel, yTop + segT),
                new PointF(xStart, yTop + segT / 2f)
            };
        }

        /// <summary>
        /// The vertical version of HsegBetween: pointed top and bottom at the joints, shortened by
        /// seg_gap at each end, seg_t wide.
        /// </summary>
        private PointF[] VsegBetween(float xLeft, float y1Joint, float y2Joint, SegmentMetrics metrics)
        {
            int segT = metrics.seg_t;
            int bevel = metrics.bevel;
            int segGap = metrics.seg_gap;
            float yStart = y1Joint + segGap;
            float yEnd = y2Joint - segGap;
            return new PointF[]
            {
                new PointF(xLeft, yStart + bevel),
                new PointF(xLeft + segT / 2f, yStart),
                new PointF(xLeft + segT, yStart + bevel),
                new PointF(xLeft + segT, yEnd - bevel),
                new PointF(xLeft + segT / 2f, yEnd),
                new PointF(xLeft, yEnd - bevel)
            };
        }

        /// <summary>
        /// Joints sit half a segment thickness in from the digit edges, so segment tips meet at
        /// shared points. a, g and d are the top, middle and bottom bars; f and b are the upper
        /// left and right; e and c are the lower left and right. For a 94x137 digit with segT 26:
        /// bars at y 0, 55.5 and 111, and verticals from 13 to 68.5 and from 68.5 to 124. Any other
        /// letter yields an empty outline.
        /// </summary>
        private PointF[] SegPolygon(float x, float y, char seg, SegmentMetrics metrics = null)
        {
            SegmentMetrics m = this.ResolveSegmentMetrics(metrics);
            int digitW = m.digit_w;
            int digitH = m.digit_h;
            int segT = m.seg_t;
            float hX1 = x + segT / 2f;
            float hX2 = x + digitW - segT / 2f;
            float yTop = y;
            float yMid = y + digitH / 2f - segT / 2f;
            float yBottom = y + digitH - segT;
            float vY1 = y + segT / 2f;
            float vY2 = y + digitH / 2f;
            float vY3 = y + digitH - segT / 2f;
            float xLeft = x;
            float xRight = x + digitW - segT;
            switch (seg)
            {
                case 'a':
                    return this.HsegBetween(hX1, hX2, yTop, m);
                case 'g':
                    return this.HsegBetween(hX1, hX2, yMid, m);
                case 'd':
                    return this.HsegBetween(hX1, hX2, yBottom, m);
                case 'f':
                    return this.VsegBetween(xLeft, vY1, vY2, m);
                case 'b':
                    return this.VsegBetween(xRight, vY1, vY2, m);
                case 'e':
                    return this.VsegBetween(xLeft, vY2, vY3, m);
                case 'c':
                    return this.VsegBetween(xRight, vY2, vY3, m);
                default:
                    return Array.Empty<PointF>();
            }
        }

        /// <summary>
        /// Characters missing from Segments draw with every segment unlit. Lit segments use the
        /// given colour and a dark-red outline; unlit ones use a dim fill and a darker outline.
        /// </summary>
        private void DrawSegmentDigit(Graphics g, float x, float y, char ch, Color color, SegmentMetrics metrics = null)
        {
            SegmentMetrics m = this.ResolveSegmentMetrics(metrics);
            string active;
            if (!Segments.TryGetValue(ch, out active))
            {
                active = string.Empty;
            }
            Color inactiveFill = Color.FromArgb(34, 8, 8);
            Color inactiveBorder = Color.FromArgb(118, 18, 18);
            Color inactiveShadow = Color.FromArgb(26, 8, 8);
            // The glow brightens green and blue by 18, clamped to 255, and keeps red.
            Color glow = Color.FromArgb(Math.Min(255, (int)color.R), Math.Min(255, color.G + 18), Math.Min(255, color.B + 18));
            string segNames = "abcdefg";
            for (int i = 0; i < segNames.Length; i++)
            {
                char seg = segNames[i];
                PointF[] polygon = this.SegPolygon(x, y, seg, m);
                if (polygon.Length == 0)
                {
                    continue;
                }
                bool on = active.IndexOf(seg) >= 0;
                using (SolidBrush fill = new SolidBrush(on ? color : inactiveFill))
                using (Pen pen = new Pen(on ? inactiveBorder : inactiveShadow, 1.05f))
                {
                    g.FillPolygon(fill, polygon);
                    g.DrawPolygon(pen, polygon);
                }
                if (on)
                {
                    float centerX = x + m.digit_w / 2f;
                    float centerY = y + m.digit_h / 2f;
                    // The glow shape is each lit segment scaled toward the digit's centre, 74%
                    // horizontally and 80% vertically, not toward the segment's own centre. It is
                    // then filled almost transparent (alpha 24).
                    PointF[] innerPolygon = polygon.Select(p => new PointF(
                        centerX + (p.X - centerX) * 0.74f,
                        centerY + (p.Y - centerY) * 0.80f
                    )).ToArray();
                    using (SolidBrush innerGlow = new SolidBrush(Color.FromArgb(24, glow)))
                    {
                        g.FillPolygon(innerGlow, innerPolygon);
                    }
                }
            }
        }

        private void DrawSegmentColon(Graphics g, float x, float y, Color color, SegmentMetrics metrics = null)
        {
            // Without metrics, only digit_h, seg_t and colon_w are filled in, and those are the
            // only fields used here.
            SegmentMetrics m = this.ResolveSegmentMetrics(metrics ?? new SegmentMetrics
            {
                digit_h = this.digitH,
                seg_t = this.segT,
                colon_w = this.colonW
            });
            // The dot radius is 34% of segment thickness, at least 4 pixels, e.g. 8.84 for segT
            // 26. Dots are centred in colon_w at 34% and 72% of the digit height.
            float dot = Math.Max(4f, m.seg_t * 0.34f);
            float cx = x + m.colon_w / 2f;
            Color inactive = Color.FromArgb(34, 8, 8);
            Color glow = Color.FromArgb(Math.Min(255, (int)color.R), Math.Min(255, color.G + 18), Math.Min(255, color.B + 18));
            float[] yPositions = new float[] { y + m.digit_h * 0.34f, y + m.digit_h * 0.72f };
            foreach (float dy in yPositions)
            {
                // Three layers per dot: a dim full-size base, the colour at 92% of the radius, and
                // a faint glow at 46%.
                using (SolidBrush outer = new SolidBrush(inactive))
                {
                    g.FillEllipse(outer, cx - dot, dy - dot, dot * 2f, dot * 2f);
                }
                using (SolidBrush fill = new SolidBrush(color))
                using (SolidBrush innerGlow = new SolidBrush(Color.FromArgb(26, glow)))
                {
                    g.FillEllipse(fill, cx - dot * 0.92f, dy - dot * 0.92f, dot * 1.84f, dot * 1.84f);
                    g.FillEllipse(innerGlow, cx - dot * 0.46f, dy - dot * 0.46f, dot * 0.92f, dot * 0.92f);
                }
            }
        }

        /// <summary>
        /// Adds colon_w for each ':', digit_w for any other character, and one gap between
        /// neighbours. With the 55-pixel preview metrics, "12:34:56" is 6*37 + 2*16 + 7*6 = 296.
        /// Empty text gives 0.
        /// </summary>
        private float MeasureSegmentText(string text, SegmentMetrics metrics)
        {
            float total = 0;
            for (int i = 0; i < text.Length; i++)
            {
                char ch = text[i];
                total += (ch == ':') ? metrics.colon_w : metrics.digit_w;
                if (i != text.Length - 1)
                {
                    total += metrics.gap;
                }
            }
            return total;
        }

    }
}
