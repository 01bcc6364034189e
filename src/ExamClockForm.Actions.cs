/*
 * Runs the clock window's interactive layer: resizing, painting, mouse and key input, the
 * string-keyed actions behind every clickable area, periodic tick scheduling, and the static
 * lookup tables used when drawing. Each OnPaint clears clickRegions and the draw calls register
 * fresh regions through AddClickRegion, and ExamClockForm_MouseDown hit-tests those regions
 * newest-first before passing the winner to HandleAction. Most handlers change configData, persist
 * it with SaveLocalSettings, sometimes make sure the separate core process is running, and end
 * with RequestRedraw. Visibility flags such as settingsVisible, broadcastHelpVisible,
 * aiHelpVisible and aiModelMenuVisible, plus activeTab, are shared between painting, clicks and
 * key handling.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using ExamClock.SharedUi;
using ExamClock.SharedCore;

namespace ExamClock
{
    public sealed partial class ExamClockForm : Form
    {
        /// <summary>
        /// Caches the new client size, rebuilds layout metrics, drops cached fonts so the next
        /// paint recreates them for the new size, and forces a redraw.
        /// </summary>
        private void OnWindowSizeChanged()
        {
            // A minimized window has a zero-sized client area; returning here keeps the last real
            // screenW and screenH rather than building metrics from zero dimensions.
            if (ClientSize.Width <= 0 || ClientSize.Height <= 0)
            {
                return;
            }
            screenW = ClientSize.Width;
            screenH = ClientSize.Height;
            BuildMetrics();
            InvalidateFontCaches();
            RequestRedraw(true);
        }

        /// <summary>
        /// Dims the whole screen and draws a centered rounded panel holding the broadcast-offset
        /// help text. The full-screen "dismiss_broadcast_help" region is registered late in
        /// OnPaint, and MouseDown scans regions from last to first, so a click anywhere closes the
        /// help before the controls underneath can see it.
        /// </summary>
        private void DrawBroadcastHelpOverlay(Graphics g)
        {
            AddClickRegion(0f, 0f, screenW, screenH, "dismiss_broadcast_help");
            // An alpha of 156 out of 255 darkens what is underneath without hiding it completely.
            using (SolidBrush overlayBrush = new SolidBrush(Color.FromArgb(156, 0, 0, 0)))
            {
                g.FillRectangle(overlayBrush, 0, 0, screenW, screenH);
            }
            string helpText = "该功能针对学校校园广播铃声不准时的情况而设计\n增大偏移以抵消铃声提前，减小偏移以抵消铃声滞后。\nClassisland是一款为教室一体机设计的开源课表程序，推荐您为班级电脑安装该程序。\n如果您安装了该程序，可获取其Setting配置文件，从而每日同步学校铃声精准偏移";
            // The panel is at most Ui(560f) wide but shrinks on narrow windows so that Ui(80f) of
            // screen width is always left around it.
            float panelW = Math.Min(Ui(560f), screenW - Ui(80f));
            using (Font helpFont = CreateUiFont(13f, FontStyle.Regular, "SimHei"))
            {
                // Text wraps inside the panel minus Ui(22f) padding on each side, with a floor of
                // Ui(260f). The 4000-pixel height passed to MeasureText lets the text wrap freely
                // so the measured height is the true wrapped height.
                int maxTextW = (int)Math.Max(Ui(260f), panelW - Ui(44f));
                Size textSize = TextRenderer.MeasureText(helpText, helpFont, new Size(maxTextW, 4000), TextFormatFlags.NoPrefix | TextFormatFlags.WordBreak | TextFormatFlags.NoPadding);
                // The height is the measured text plus Ui(38f), raised to at least Ui(154f), then
                // capped so Ui(120f) of screen height stays free; the cap is applied last, so on
                // very short windows it wins over the minimum.
                float panelH = Math.Min(screenH - Ui(120f), Math.Max(Ui(154f), textSize.Height + Ui(38f)));
                float panelX = (screenW - panelW) / 2f;
                float panelY = (screenH - panelH) / 2f;
                RectangleF panelRect = new RectangleF(panelX, panelY, panelW, panelH);
                using (GraphicsPath panelPath = CreateRoundRectPath(panelRect, Ui(20f)))
                {
                    using (SolidBrush panelBrush = new SolidBrush(Color.FromArgb(26, 26, 26)))
                    {
                        using (Pen panelPen = new Pen(Color.FromArgb(88, 88, 88), 1.2f))
                        {
                            g.FillPath(panelBrush, panelPath);
                            g.DrawPath(panelPen, panelPath);
                            // The text box starts Ui(16f) below the panel top and is Ui(26f)
                            // shorter than the panel, leaving Ui(10f) of padding at the bottom.
                            DrawUiText(g, helpText, helpFont, Color.White, new RectangleF(panelX + Ui(22f), panelY + Ui(16f), panelW - Ui(44f), panelH - Ui(26f)), CreateUiWordBreakFlags());
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Redraws the whole frame from the current state. The pending-redraw flag is reset when
        /// painting starts and renderDirty once it ends, so ClockTimer_Tick can tell whether state
        /// changed after this frame.
        /// </summary>
        protected override void OnPaint(PaintEventArgs e)
        {
            redrawPending = false;
            base.OnPaint(e);
            HintInfo hintInfo = GetHintInfo();
            string timeText = CurrentTimeText();
            e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
            e.Graphics.PixelOffsetMode = PixelOffsetMode.HighQuality;
            e.Graphics.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;
            e.Graphics.Clear(Color.Black);
            // Hit areas belong to the frame that drew them. Clearing them and settingsRect here
            // means a control that is no longer drawn can no longer be clicked; each draw call
            // below adds its own regions back.
            clickRegions.Clear();
            settingsRect = RectangleF.Empty;
            if (IsExamMode())
            {
                DrawExamMode(e.Graphics, timeText, hintInfo);
            }
            else
            {
                DrawNormalMode(e.Graphics, timeText, hintInfo);
            }
            // Layering order matters twice: later calls paint on top, and their click regions are
            // added later, so MouseDown tests them first. The modal overlays come last for that
            // reason.
            DrawBrandHeader(e.Graphics);
            DrawControlBanner(e.Graphics);
            DrawSettingsEntry(e.Graphics);
            DrawAiAssistantBar(e.Graphics);
            DrawAiModelMenuOverlay(e.Graphics);
            DrawExitRegionFlash(e.Graphics);
            DrawLocalExitHint(e.Graphics);
            if (settingsVisible)
            {
                DrawSettingsBox(e.Graphics);
            }
            if (broadcastHelpVisible)
            {
                DrawBroadcastHelpOverlay(e.Graphics);
            }
            if (aiHelpVisible)
            {
                DrawAiHelpOverlay(e.Graphics);
            }
            renderDirty = false;
        }

        /// <summary>
        /// Routes a click. During the ignoreClickUntil window every click is dropped. Otherwise it
        /// keeps the brand header visible, settles any pending feedback-form return, and then
        /// tries, in order: a drawn click region, closing the settings box, leaving the AI input,
        /// and finally exit handling.
        /// </summary>
        private void ExamClockForm_MouseDown(object sender, MouseEventArgs e)
        {
            double now = GetNowSeconds();
            if (now < ignoreClickUntil)
            {
                return;
            }
            ExtendBrandDisplay(300.0);
            TryFinalizeFeedbackReturn(now);
            // Scanning backwards lets the most recently registered region win where regions
            // overlap, which is how full-screen overlay regions take clicks ahead of the controls
            // beneath them.
            for (int i = clickRegions.Count - 1; i >= 0; i--)
            {
                if (clickRegions[i].Rect.Contains(e.Location))
                {
                    // Any click consumed by a control, the settings box or the AI input cancels
                    // the pending exit click first. Only clicks that reach the last two branches
                    // count toward exit handling.
                    CancelPendingExitClick();
                    HandleAction(clickRegions[i]);
                    return;
                }
            }
            if (settingsVisible)
            {
                CancelPendingExitClick();
                // A click inside the settings box that hit no region is swallowed. A click outside
                // closes the box and any floating numpad.
                if (!settingsRect.Contains(e.Location))
                {
                    settingsVisible = false;
                    CloseFloatingNumpad(false);
                    RequestRedraw(true);
                }
                return;
            }
            if (aiInputFocused)
            {
                CancelPendingExitClick();
                BlurAiInput();
                return;
            }
            // In strict runtime the click goes to the exit gesture handler and its position is not
            // used; otherwise the click position decides what HandleScreenExitClick does.
            if (IsStrictRuntimeActive(false))
            {
                HandleExitGesture();
                return;
            }
            HandleScreenExitClick(e.Location);
        }

        /// <summary>
        /// Maps a region's Action string to its effect, with Payload carrying the argument where
        /// needed. An action with no case does nothing. Because MouseDown returns after any matched
        /// region, the empty "numpad_overlay" case still swallows clicks on the numpad backdrop.
        /// </summary>
        private void HandleAction(ClickRegion region)
        {
            switch (region.Action)
            {
                // Switching tabs also closes every overlay and the numpad, so nothing from the
                // previous tab stays on screen.
                case "tab":
                    activeTab = region.Payload;
                    broadcastHelpVisible = false;
                    aiHelpVisible = false;
                    aiModelMenuVisible = false;
                    CloseFloatingNumpad(false);
                    RequestRedraw(true);
                    break;
                case "toggle_time_calibration":
                    HandleToggleTimeCalibration();
                    break;
                case "toggle_classisland":
                    HandleToggleClassisland();
                    break;
                case "toggle_broadcast_help":
                    broadcastHelpVisible = true;
                    RequestRedraw(true);
                    break;
                case "dismiss_broadcast_help":
                    broadcastHelpVisible = false;
                    RequestRedraw(true);
                    break;
                case "choose_classisland_file":
                    HandleChooseClassislandFile();
                    break;
                case "set_ntp_server":
                    HandleSetNtpServer();
                    break;
                case "set_manual_broadcast_time":
                    HandleSetManualBroadcastTime();
                    break;
                case "numpad_key":
                    ApplyFloatingNumpadKey(region.Payload);
                    break;
                case "numpad_overlay":
                    break;
                case "set_theme":
                    HandleSetTheme(region.Payload);
                    break;
                case "toggle_seewo_guard":
                    HandleToggleSeewoGuard();
                    break;
                case "toggle_immersive_display":
                    HandleToggleImmersiveDisplay();
                    break;
                case "toggle_smart_quiet_morning":
                    HandleToggleSmartQuietMorning();
                    break;
                case "toggle_smart_quiet_evening":
                    HandleToggleSmartQuietEvening();
                    break;
                case "configure_policy_groups":
                    HandleConfigurePolicyGroups();
                    break;
                case "emergency_terminate_control":
                    HandleEmergencyTerminateControl();
                    break;
                case "set_smart_start_reference_level":
                    HandleSetSmartStartReferenceLevel(region.Payload);
                    break;
                case "set_shutdown_time":
                    HandleSetShutdownTime();
                    break;
                case "focus_shutdown_hour":
                    OpenShutdownFieldEditor("hour");
                    break;
                case "focus_shutdown_minute":
                    OpenShutdownFieldEditor("minute");
                    break;
                case "confirm_shutdown_time":
                    ConfirmShutdownTimeFromEditor();
                    break;
                case "clear_shutdown_time":
                    HandleClearShutdownTime();
                    break;
                case "toggle_enhanced_foreground":
                    HandleToggleEnhancedForeground();
                    break;
                case "set_normal_mode_size":
                    HandleSetNormalModeSize(region.Payload);
                    break;
                case "check_update_now":
                    // The returned task is not awaited here. The isCheckingUpdate flag inside the
                    // method ignores extra clicks while a check is already running.
                    HandleCheckUpdateNowAsync();
                    break;
                case "download_update_log":
                    HandleDownloadUpdateLog();
                    break;
                case "open_feedback_form":
                    HandleOpenFeedbackForm();
                    break;
                case "set_update_channel":
                    HandleSetUpdateChannel(region.Payload);
                    break;
                // Places the suggestion text in the AI input with the caret at the end. Setting
                // the suggestion deadline to 0 hides the suggestions, because that deadline is
                // compared with the current time in seconds.
                case "ai_suggestion":
                    aiModelMenuVisible = false;
                    FocusAiInput();
                    if (aiInputBox != null)
                    {
                        aiInputBox.Text = region.Payload ?? string.Empty;
                        aiInputBox.SelectionStart = aiInputBox.TextLength;
                    }
                    aiSuggestionVisibleUntil = 0.0;
                    RequestRedraw(true);
                    break;
                case "ai_focus":
                    aiModelMenuVisible = false;
                    FocusAiInput();
                    break;
                case "ai_send":
                    aiModelMenuVisible = false;
                    SendAiMessageAsync();
                    break;
                case "toggle_ai_model_menu":
                    aiModelMenuVisible = !aiModelMenuVisible;
                    BlurAiInput();
                    RequestRedraw(true);
                    break;
                case "select_ai_model":
                    // A blank payload falls back to "standard". Sanitize runs before saving, so
                    // whatever it normalizes is what gets written.
                    configData.ai_model = string.IsNullOrWhiteSpace(region.Payload) ? "standard" : region.Payload;
                    configData.Sanitize();
                    SaveLocalSettings();
                    aiModelMenuVisible = false;
                    // Resetting the reply deadline hides the reply given by the previously
                    // selected model.
                    aiReplyVisibleUntil = 0.0;
                    RequestRedraw(true);
                    break;
                case "dismiss_ai_model_menu":
                    aiModelMenuVisible = false;
                    RequestRedraw(true);
                    break;
                case "toggle_ai_help":
                    aiHelpVisible = true;
                    RequestRedraw(true);
                    break;
                case "dismiss_ai_help":
                    aiHelpVisible = false;
                    RequestRedraw(true);
                    break;
                case "developer_icon_click":
                    HandleDeveloperIconClick();
                    break;
                case "developer_action":
                    ScheduleDeveloperAction(region.Payload);
                    break;
                case "developer_clear_control":
                    ClearControlRuntimeState();
                    RequestRedraw(true);
                    break;
                // Opening settings jumps to the About tab ("关于") when the feedback prompt is due.
                // Closing resets the developer tab ("开发者") to About, because that tab is not in
                // TabNames and is reached through the hidden icon gesture; it also closes every
                // overlay and the numpad.
                case "toggle_settings":
                    settingsVisible = !settingsVisible;
                    if (settingsVisible && ShouldShowFeedbackPrompt())
                    {
                        activeTab = "关于";
                    }
                    if (!settingsVisible)
                    {
                        if (activeTab == "开发者")
                        {
                            activeTab = "关于";
                        }
                        broadcastHelpVisible = false;
                        aiHelpVisible = false;
                        aiModelMenuVisible = false;
                        CloseFloatingNumpad(false);
                    }
                    RequestRedraw(true);
                    break;
            }
        }

        /// <summary>
        /// Opens the developer tab after six icon clicks inside a 5-second window that starts at
        /// the first click. Example: clicks at 0, 1, 2, 3, 4 and 4.5 seconds reach six within the
        /// window and open the tab. Three clicks followed by one at 5.2 seconds start a new window
        /// in which that click counts as 1.
        /// </summary>
        private void HandleDeveloperIconClick()
        {
            double now = GetNowSeconds();
            if (now - developerIconClickWindowStart > 5.0)
            {
                developerIconClickWindowStart = now;
                developerIconClickCount = 0;
            }
            developerIconClickCount++;
            if (developerIconClickCount >= 6)
            {
                developerIconClickCount = 0;
                developerIconClickWindowStart = now;
                settingsVisible = true;
                activeTab = "开发者";
                broadcastHelpVisible = false;
                aiHelpVisible = false;
                aiModelMenuVisible = false;
                CloseFloatingNumpad(false);
                RequestRedraw(true);
            }
        }

        /// <summary>
        /// Normalizes the name and ignores blank input. ExecuteDeveloperAction normalizes again, so
        /// it copes with raw input when called directly, and names it does not recognize are
        /// ignored.
        /// </summary>
        private void ScheduleDeveloperAction(string action)
        {
            string trimmed = (action ?? string.Empty).Trim().ToLowerInvariant();
            if (string.IsNullOrWhiteSpace(trimmed))
            {
                return;
            }
            ExecuteDeveloperAction(trimmed);
        }

        private void ExecuteDeveloperAction(string action)
        {
            switch ((action ?? string.Empty).Trim().ToLowerInvariant())
            {
                case "seewo_guard":
                    TriggerDeveloperSeewoGuard();
                    break;
                case "control_foreground":
                    ApplyDeveloperControlMode("foreground");
                    break;
                case "control_strict":
                    ApplyDeveloperControlMode("strict");
                    break;
                case "control_exam_strict":
                    ApplyDeveloperControlMode("exam_strict");
                    break;
                case "fake_update":
                    ShowDeveloperFakeUpdatePopup();
                    break;
            }
        }

        /// <summary>
        /// Shows the update popup in test mode and restores topmost behaviour when the popup
        /// returns. Zeroing lastForceTopmostTime means the following MaybeForceTopmost call has no
        /// recent timestamp on record when it re-evaluates the window's topmost state.
        /// </summary>
        private void ShowDeveloperFakeUpdatePopup()
        {
            using (UpdatePopupForm popupForm = new UpdatePopupForm(baseDir, "考试时钟", "测试更新界面", "这是开发者提前触发的假的更新界面，不会下载或替换任何文件。", false, true, string.Empty, "知道了"))
            {
                SuspendTopmostTemporarily(90);
                ShowProtectedPopup(popupForm);
            }
            lastForceTopmostTime = 0.0;
            MaybeForceTopmost(GetNowSeconds());
        }

        /// <summary>
        /// Leaves the action name in the developer trigger file for the core process to read, then
        /// makes sure the core is running and signals it. A failed write is ignored, so the start
        /// and the signal still happen.
        /// </summary>
        private void TriggerDeveloperSeewoGuard()
        {
            try
            {
                File.WriteAllText(developerTriggerPath, "seewo_guard", Encoding.ASCII);
            }
            catch { }
            StartCoreIfNeeded();
            SignalCoreDeveloperTriggerAsync();
        }

        /// <summary>
        /// Runs on a pool thread so the UI never waits. It tries to open the core's named event up
        /// to 10 times, sleeping 200 ms after each failure, which gives a core started just before
        /// roughly 2 seconds to create the event. If every attempt fails, nothing further happens.
        /// </summary>
        private void SignalCoreDeveloperTriggerAsync()
        {
            ThreadPool.QueueUserWorkItem(_ =>
            {
                for (int i = 0; i < 10; i++)
                {
                    try
                    {
                        using (EventWaitHandle waitHandle = EventWaitHandle.OpenExisting(DeveloperTriggerSignalName))
                        {
                            waitHandle.Set();
                            break;
                        }
                    }
                    catch
                    {
                        Thread.Sleep(200);
                    }
                }
            });
        }

        /// <summary>
        /// Writes a ten-minute test control state. Any mode other than the three accepted names is
        /// ignored. Foreground is always on, strict mode is on for "strict" and "exam_strict", and
        /// forced exam mode only for "exam_strict".
        /// </summary>
        private void ApplyDeveloperControlMode(string mode)
        {
            string normalizedMode = (mode ?? string.Empty).Trim().ToLowerInvariant();
            if (normalizedMode != "foreground" && normalizedMode != "strict" && normalizedMode != "exam_strict")
            {
                return;
            }
            DateTimeOffset timeNow = DateTimeOffset.Now;
            ControlRuntimeState runtime = new ControlRuntimeState
            {
                message_number = 0,
                active_time_no = DeveloperControlTimeNoBase + (int)(timeNow.ToUnixTimeSeconds() % 99999L),
                display_title = "开发者测试集控",
                footer_lines = new List<string>
                {
                    "开发者界面提前触发",
                    "10分钟后自动结束"
                },
                temp_settings = new ControlSettingsPatch(),
                control_mode = normalizedMode,
                foreground_mode = true,
                strict_mode = normalizedMode == "strict" || normalizedMode == "exam_strict",
                force_exam_mode = normalizedMode == "exam_strict",
                active_until_ts = timeNow.AddMinutes(10.0).ToUnixTimeSeconds()
            };
            // After the file is written, every cached copy of the runtime is invalidated. A null
            // runtime, an empty stamp, long.MinValue ticks and a check time of -1000 all mean the
            // next read cannot reuse old data and must reload the file.
            JsonHelper.WriteToFile(controlRuntimePath, runtime);
            currentControlRuntime = null;
            controlRuntimeCacheLoaded = false;
            cachedControlRuntimeWriteStamp = string.Empty;
            cachedControlRuntimeStampTicks = long.MinValue;
            cachedControlRuntimeStampCheckedAt = -1000.0;
            StartCoreIfNeeded();
            RequestRedraw(true);
        }

        /// <summary>
        /// Ends the active control session, but only a foreground-mode one, and only after the user
        /// confirms. For real (non-developer) time numbers it removes that number's pending actions
        /// and advances both last-executed markers to it; the markers only move forward. It then
        /// saves, clears the runtime state and exits.
        /// </summary>
        private void HandleEmergencyTerminateControl()
        {
            ControlRuntimeState runtime = GetActiveControlRuntimeState(true);
            if (runtime == null || !runtime.foreground_mode)
            {
                return;
            }
            if (ShowProtectedMessageBox("退出后将只消除当前正在进行的这个时间编号，并解除当前集控模式状态", "紧急终止程序", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes)
            {
                return;
            }
            ControlSyncState syncState = LoadControlSyncState();
            if (!IsDeveloperControlTimeNo(runtime.active_time_no))
            {
                // The filter keeps null entries and drops only the actions whose time_no equals
                // the active one.
                syncState.pending_time_actions = syncState.pending_time_actions.Where(item => item == null || item.time_no != runtime.active_time_no).ToList();
                if (runtime.active_time_no > syncState.last_executed_time_no)
                {
                    syncState.last_executed_time_no = runtime.active_time_no;
                }
                if (runtime.active_time_no > configData.last_executed_time_no)
                {
                    configData.last_executed_time_no = runtime.active_time_no;
                    SaveLocalSettings();
                }
            }
            SaveControlSyncState(syncState);
            ClearControlRuntimeState();
            ExitApp();
        }

        /// <summary>
        /// Turning calibration on starts a sync right away; turning it off only saves the flag.
        /// </summary>
        private void HandleToggleTimeCalibration()
        {
            configData.time_calibration_enabled = !configData.time_calibration_enabled;
            SaveLocalSettings();
            if (configData.time_calibration_enabled)
            {
                SyncTimeCalibrationOnStartupAsync();
            }
            RequestRedraw(true);
        }

        /// <summary>
        /// Flipping the external-offset flag reloads the offset immediately, so the change shows on
        /// the next frame.
        /// </summary>
        private void HandleToggleClassisland()
        {
            configData.use_classisland_offset = !configData.use_classisland_offset;
            SaveLocalSettings();
            LoadClassislandOffsetOnce();
            RequestRedraw(true);
        }

        /// <summary>
        /// One button both chooses and clears. With a path already set, a click clears it. With
        /// none set, it opens the file chooser, and a cancelled or blank choice leaves the settings
        /// untouched.
        /// </summary>
        private void HandleChooseClassislandFile()
        {
            if (!string.IsNullOrWhiteSpace(configData.classisland_settings_path))
            {
                configData.classisland_settings_path = string.Empty;
                SaveLocalSettings();
                LoadClassislandOffsetOnce();
                RequestRedraw(true);
                return;
            }
            string selected = ChooseClassislandFile();
            if (string.IsNullOrWhiteSpace(selected))
            {
                return;
            }
            configData.classisland_settings_path = selected;
            SaveLocalSettings();
            LoadClassislandOffsetOnce();
            RequestRedraw(true);
        }

        /// <summary>
        /// Asks for the NTP server with topmost behaviour suspended and foreground enforcement
        /// suppressed for the dialog's lifetime; leaving the using block disposes the token, which
        /// ends the suppression. A null result means the dialog was cancelled and nothing changes.
        /// A blank entry restores the built-in default, and any other entry is saved trimmed.
        /// </summary>
        private void HandleSetNtpServer()
        {
            SuspendTopmostTemporarily(90);
            string inputValue;
            using (EnterDialogForegroundSuppression())
            {
                inputValue = PromptDialogs.ShowSingleLineInput(this, "设置 NTP 服务器", "请输入时间校准使用的 NTP 服务器地址。", configData.ntp_server, "例如 ntp.aliyun.com");
            }
            lastForceTopmostTime = 0.0;
            MaybeForceTopmost(GetNowSeconds());
            if (inputValue == null)
            {
                return;
            }
            configData.ntp_server = string.IsNullOrWhiteSpace(inputValue) ? "ntp.aliyun.com" : inputValue.Trim();
            SaveLocalSettings();
            if (configData.time_calibration_enabled)
            {
                SyncTimeCalibrationOnStartupAsync();
            }
            RequestRedraw(true);
        }

        private void HandleSetManualBroadcastTime()
        {
            OpenManualBroadcastOffsetEditor();
        }

        /// <summary>
        /// Runs RunUpdatePrepare on the thread pool so the window stays responsive. The code after
        /// the await resumes on the UI thread, where the message boxes are shown. "ready" uses the
        /// pending info carried in the result, or loads it from disk when that is null. Any status
        /// not listed is shown as an error, and the finally block clears the busy flag even if
        /// something throws.
        /// </summary>
        private async Task HandleCheckUpdateNowAsync()
        {
            if (isCheckingUpdate)
            {
                return;
            }
            isCheckingUpdate = true;
            try
            {
                UpdatePrepareResult updateResult = await Task.Run(() => RunUpdatePrepare(true));
                switch (updateResult.Status)
                {
                    case "dev":
                        ShowProtectedMessageBox(updateResult.Payload, "更新提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
                        break;
                    case "missing":
                        ShowProtectedMessageBox(updateResult.Payload, "更新提示", MessageBoxButtons.OK, MessageBoxIcon.Error);
                        break;
                    case "ready":
                        ShowPreparedUpdatePopup(updateResult.Pending ?? LoadPendingUpdateInfo());
                        break;
                    case "latest":
                        ShowProtectedMessageBox(updateResult.Payload, "更新提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
                        break;
                    default:
                        ShowProtectedMessageBox(updateResult.Payload, "更新提示", MessageBoxButtons.OK, MessageBoxIcon.Error);
                        break;
                }
            }
            finally
            {
                isCheckingUpdate = false;
            }
        }

        /// <summary>
        /// Downloads the history log to a temporary file, then opens it with the system default
        /// program. The launch is delayed by a one-shot 120 ms timer that stops and disposes itself
        /// on its first tick, so it happens after this handler has returned. The catch covers only
        /// the download and the timer setup, not the later launch.
        /// </summary>
        private void HandleDownloadUpdateLog()
        {
            try
            {
                string target = DownloadUpdateLogToTemp();
                SuspendTopmostTemporarily(30);
                System.Windows.Forms.Timer launchTimer = new System.Windows.Forms.Timer
                {
                    Interval = 120
                };
                launchTimer.Tick += delegate
                {
                    launchTimer.Stop();
                    launchTimer.Dispose();
                    OpenPathWithSystemDefault(target);
                };
                launchTimer.Start();
            }
            catch
            {
                ShowProtectedMessageBox("查看历史更新日志失败。", "查看历史更新日志", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Records when the feedback page was opened and marks a pending return;
        /// TryFinalizeFeedbackReturn checks these on later clicks. If opening the page fails, the
        /// flags are reset so no return is expected.
        /// </summary>
        private void HandleOpenFeedbackForm()
        {
            try
            {
                feedbackFormOpenedAt = GetNowSeconds();
                feedbackFormPendingReturn = true;
                feedbackFormLostFocus = false;
                SuspendTopmostTemporarily(300);
                OpenPathWithSystemDefault(FEEDBACK_FORM_URL);
                RequestRedraw(true);
            }
            catch
            {
                feedbackFormPendingReturn = false;
                feedbackFormLostFocus = false;
                ShowProtectedMessageBox("打开问题反馈页面失败。", "问题反馈", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Anything other than a case-insensitive "beta", null included, becomes "release".
        /// Choosing the current channel does nothing. Entering beta shows a warning, and leaving
        /// beta explains that the switch takes effect with the next release.
        /// </summary>
        private void HandleSetUpdateChannel(string channel)
        {
            string normalized = string.Equals(channel, "beta", StringComparison.OrdinalIgnoreCase) ? "beta" : "release";
            string current = GetUpdateChannel();
            if (normalized == current)
            {
                return;
            }
            if (normalized == "beta")
            {
                ShowProtectedMessageBox("beta版本可抢先体验新功能，但可能存在不稳定性，不推荐选择", "更新通道", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            else if (current == "beta")
            {
                ShowProtectedMessageBox("当下次正式版更新时该设备会并入正式版通道", "更新通道", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            configData.update_channel = normalized;
            SaveLocalSettings();
            RequestRedraw(true);
        }

        /// <summary>
        /// Only "exam" and "normal" are accepted. Choosing a theme also closes settings so the new
        /// theme is visible at once.
        /// </summary>
        private void HandleSetTheme(string modeName)
        {
            if (modeName != "exam" && modeName != "normal")
            {
                return;
            }
            configData.theme_mode = modeName;
            SaveLocalSettings();
            settingsVisible = false;
            RequestRedraw(true);
        }

        /// <summary>
        /// Sets the screensaver-prevention option on, saves it and starts the core process if it is
        /// not running.
        /// </summary>
        private void HandleToggleSeewoGuard()
        {
            configData.prevent_seewo_screensaver = true;
            SaveLocalSettings();
            StartCoreIfNeeded();
            RequestRedraw(true);
        }

        /// <summary>
        /// Turning immersive display on keeps the brand header visible for the next 300 seconds.
        /// </summary>
        private void HandleToggleImmersiveDisplay()
        {
            configData.immersive_display = !configData.immersive_display;
            if (configData.immersive_display)
            {
                brandVisibleUntil = GetNowSeconds() + 300.0;
            }
            SaveLocalSettings();
            RequestRedraw(true);
        }

        private void HandleToggleSmartQuietMorning()
        {
            configData.smart_start_quiet_morning = !configData.smart_start_quiet_morning;
            SaveLocalSettings();
            StartCoreIfNeeded();
            RequestRedraw(true);
        }

        private void HandleToggleSmartQuietEvening()
        {
            configData.smart_start_quiet_evening = !configData.smart_start_quiet_evening;
            SaveLocalSettings();
            StartCoreIfNeeded();
            RequestRedraw(true);
        }

        /// <summary>
        /// Changing the smart-start level takes two clicks. Indexes outside
        /// SmartStartReferenceMinutes, or text that does not parse, are ignored, and clicking the
        /// current level cancels a pending choice. The first click on a different level remembers
        /// it, saves level 1 (15 minutes) and shows the advice; a second click on the same level
        /// applies it. Example: current level 2, click 3 saves 1 with 3 pending; clicking 3 again
        /// saves 3.
        /// </summary>
        private void HandleSetSmartStartReferenceLevel(string value)
        {
            int level;
            if (!int.TryParse(value, out level) || level < 0 || level >= SmartStartReferenceMinutes.Length)
            {
                return;
            }
            if (level == configData.smart_start_reference_level)
            {
                pendingSmartStartLevel = -1;
                return;
            }
            if (pendingSmartStartLevel == level)
            {
                pendingSmartStartLevel = -1;
                configData.smart_start_reference_level = level;
                SaveLocalSettings();
                StartCoreIfNeeded();
                RequestRedraw(true);
                return;
            }
            pendingSmartStartLevel = level;
            configData.smart_start_reference_level = 1;
            SaveLocalSettings();
            StartCoreIfNeeded();
            ShowProtectedMessageBox("经长期验证，15分钟为最理想的启动时间", "智能启动", MessageBoxButtons.OK, MessageBoxIcon.Information);
            RequestRedraw(true);
        }

        /// <summary>
        /// Toggles the shutdown editor. Expanding it opens the hour field; collapsing it closes the
        /// numpad.
        /// </summary>
        private void HandleSetShutdownTime()
        {
            ToggleShutdownTimeEditor();
            if (shutdownTimeEditorExpanded)
            {
                OpenShutdownFieldEditor("hour");
                return;
            }
            CloseFloatingNumpad(false);
            RequestRedraw(true);
        }

        /// <summary>
        /// Clears the scheduled shutdown, tells the core, and resets the editor so no half-typed
        /// hour or minute survives.
        /// </summary>
        private void HandleClearShutdownTime()
        {
            configData.scheduled_shutdown_time = string.Empty;
            SaveLocalSettings();
            StartCoreIfNeeded();
            shutdownTimeEditorExpanded = false;
            shutdownEditHour = string.Empty;
            shutdownEditMinute = string.Empty;
            CloseFloatingNumpad(false);
            RequestRedraw(true);
        }

        /// <summary>
        /// While a foreground-managed runtime is active the setting is locked and the click only
        /// repaints. Otherwise it flips the setting, drops any temporary topmost state and
        /// re-applies topmost straight away.
        /// </summary>
        private void HandleToggleEnhancedForeground()
        {
            if (IsForegroundManagedRuntimeActive(true))
            {
                RequestRedraw(true);
                return;
            }
            configData.enhanced_foreground = !configData.enhanced_foreground;
            SaveLocalSettings();
            lastForceTopmostTime = 0.0;
            ClearTempTopmost();
            MaybeForceTopmost(GetNowSeconds());
            RequestRedraw(true);
        }

        /// <summary>
        /// Only the three known sizes are accepted. Font caches are dropped because the sizes
        /// change. Settings close only when normal mode was showing, so the new size is visible at
        /// once.
        /// </summary>
        private void HandleSetNormalModeSize(string value)
        {
            if (value != "small" && value != "medium" && value != "large")
            {
                return;
            }
            bool wasExamMode = IsExamMode();
            configData.normal_mode_size = value;
            SaveLocalSettings();
            InvalidateFontCaches();
            if (!wasExamMode)
            {
                settingsVisible = false;
            }
            RequestRedraw(true);
        }

        /// <summary>
        /// When no exit hint, flash or pending exit click is active, the next tick is timed to land
        /// 12 ms after the next whole second. Example: now = 100.3 gives 700 + 12 = 712 ms, and now
        /// = 100.99 gives 22, which is raised to 45. While any of those is active the clock polls
        /// every 45 ms.
        /// </summary>
        private int GetNextTickMs(double? nowTs = null)
        {
            double now = nowTs ?? GetNowSeconds();
            if (now >= exitHintUntil && now >= localExitHintUntil && now >= exitRegionFlashUntil && !pendingExitClickActive)
            {
                double phase = now - Math.Floor(now);
                int remainMs = (int)((1.0 - phase) * 1000.0) + 12;
                return Math.Max(45, Math.Min(1000, remainMs));
            }
            return 45;
        }

        /// <summary>
        /// Refreshes the settings and time-based state, then repaints only when something marked
        /// the frame dirty or the built render-state string differs from the last one, so an
        /// unchanged frame is not redrawn. The interval is recomputed on every tick, and a stopped
        /// timer is started again.
        /// </summary>
        private void ClockTimer_Tick(object sender, EventArgs e)
        {
            RefreshLocalSettingsIfChanged();
            double now = GetNowSeconds();
            UpdateBrandVisibility(now);
            UpdatePendingExitClick(now);
            MaybeForceTopmost(now);
            string renderState = BuildRenderState(now);
            if (renderDirty || renderState != lastRenderState)
            {
                lastRenderState = renderState;
                RequestRedraw(false);
            }
            clockTimer.Interval = GetNextTickMs(now);
            if (!clockTimer.Enabled)
            {
                clockTimer.Start();
            }
        }

        /// <summary>
        /// Any close attempt is cancelled unless allowExit has been set.
        /// </summary>
        private void ExamClockForm_FormClosing(object sender, FormClosingEventArgs e)
        {
            if (!allowExit)
            {
                e.Cancel = true;
            }
        }

        /// <summary>
        /// Any key keeps the brand header visible. AI shortcuts and shutdown-editor keys are
        /// handled first, and keys other than Escape go to the base class. Escape closes the
        /// innermost open layer: the AI input, then the numpad, then settings. With nothing open it
        /// counts as the exit gesture. Returning true marks the key as handled.
        /// </summary>
        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            ExtendBrandDisplay(300.0);
            if (TryHandleAiShortcutKey(keyData))
            {
                return true;
            }
            if (TryHandleShutdownEditorKey(keyData))
            {
                return true;
            }
            if (keyData != Keys.Escape)
            {
                return base.ProcessCmdKey(ref msg, keyData);
            }
            if (aiInputFocused)
            {
                BlurAiInput();
            }
            else if (floatingNumpadVisible)
            {
                CloseFloatingNumpad(true);
            }
            else if (settingsVisible)
            {
                settingsVisible = false;
                RequestRedraw(true);
            }
            else
            {
                HandleExitGesture();
            }
            return true;
        }

        /// <summary>
        /// Starts the core executable from baseDir when no process with its name is running and the
        /// file exists. Every error is swallowed, so callers can call this freely after any
        /// settings change.
        /// </summary>
        private void StartCoreIfNeeded()
        {
            try
            {
                Process[] running = Process.GetProcessesByName("ExamClock.Core");
                if (running.Length != 0)
                {
                    return;
                }
                string corePath = Path.Combine(baseDir, "ExamClock.Core.exe");
                if (File.Exists(corePath))
                {
                    Process.Start(new ProcessStartInfo
                    {
                        FileName = corePath,
                        WorkingDirectory = baseDir,
                        UseShellExecute = true
                    });
                }
            }
            catch { }
        }

        /// <summary>
        /// Releases the cached About header image before the base close logic runs.
        /// </summary>
        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            try
            {
                if (aboutHeaderBitmap != null)
                {
                    aboutHeaderBitmap.Dispose();
                    aboutHeaderBitmap = null;
                }
            }
            catch { }
            base.OnFormClosed(e);
        }

        /// <summary>
        /// Wraps the value in double quotes and puts a backslash before each embedded quote; null
        /// becomes an empty quoted string. Example: a"b becomes "a\"b".
        /// </summary>
        private static string QuoteArg(string value)
        {
            return "\"" + (value ?? string.Empty).Replace("\"", "\\\"") + "\"";
        }

        /// <summary>
        /// Each factory returns a new StringFormat that the caller owns and must dispose.
        /// </summary>
        private static StringFormat CreateCenteredFormat()
        {
            return new StringFormat
            {
                Alignment = StringAlignment.Center,
                LineAlignment = StringAlignment.Center
            };
        }

        private static StringFormat CreateTopCenteredFormat()
        {
            return new StringFormat
            {
                Alignment = StringAlignment.Center,
                LineAlignment = StringAlignment.Near
            };
        }

        private static StringFormat CreateBottomCenteredFormat()
        {
            return new StringFormat
            {
                Alignment = StringAlignment.Center,
                LineAlignment = StringAlignment.Far
            };
        }

        private static StringFormat CreateBottomRightFormat()
        {
            return new StringFormat
            {
                Alignment = StringAlignment.Far,
                LineAlignment = StringAlignment.Far
            };
        }

        /// <summary>
        /// Worked out once when the type is initialized from the full version label; the brand text
        /// below is built from it.
        /// </summary>
        private static readonly string CURRENT_SHORT_VERSION = ParseShortVersion(CURRENT_VERSION_LABEL);

        private static readonly string CURRENT_BRAND_VERSION_TEXT = "ExamClock · " + CURRENT_SHORT_VERSION;

        /// <summary>
        /// Segment letters for each displayable character, using the usual seven-segment naming: a
        /// top, b upper right, c lower right, d bottom, e lower left, f upper left, g middle. For
        /// example '7' lights a, b and c, and a space lights nothing.
        /// </summary>
        private static readonly Dictionary<char, string> Segments = new Dictionary<char, string>
        {
            {
                '0',
                "abcdef"
            },
            {
                '1',
                "bc"
            },
            {
                '2',
                "abged"
            },
            {
                '3',
                "abgcd"
            },
            {
                '4',
                "fgbc"
            },
            {
                '5',
                "afgcd"
            },
            {
                '6',
                "afgcde"
            },
            {
                '7',
                "abc"
            },
            {
                '8',
                "abcdefg"
            },
            {
                '9',
                "abfgcd"
            },
            {
                ' ',
                ""
            }
        };

        /// <summary>
        /// The settings tabs in display order. The developer tab name set by
        /// HandleDeveloperIconClick is not among them.
        /// </summary>
        private static readonly string[] TabNames = new string[]
        {
            "时间",
            "主题",
            "AI",
            "显示",
            "系统",
            "集控",
            "关于"
        };

        /// <summary>
        /// Three values for each normal-mode size. The keys are exactly the values
        /// HandleSetNormalModeSize accepts, so every size that handler can store has an entry.
        /// </summary>
        private static readonly Dictionary<string, float[]> NormalBounds = new Dictionary<string, float[]>
        {
            {
                "small",
                new float[]
                {
                    0.6f,
                    0.19f,
                    0.21f
                }
            },
            {
                "medium",
                new float[]
                {
                    0.68f,
                    0.225f,
                    0.255f
                }
            },
            {
                "large",
                new float[]
                {
                    0.84f,
                    0.31f,
                    0.39f
                }
            }
        };

        /// <summary>
        /// Indexed by smart_start_reference_level. Index 1 (15 minutes) is the level
        /// HandleSetSmartStartReferenceLevel falls back to while a change is pending.
        /// </summary>
        private static readonly int[] SmartStartReferenceMinutes = new int[]
        {
            10,
            15,
            20,
            30
        };

        /// <summary>
        /// Ends dialog foreground suppression when disposed, as in the using block in
        /// HandleSetNtpServer. A second Dispose does nothing, and a disposed form is skipped.
        /// </summary>
        private sealed class DialogForegroundSuppressionToken : IDisposable
        {
            public DialogForegroundSuppressionToken(ExamClockForm owner)
            {
                this.owner = owner;
            }

            public void Dispose()
            {
                if (disposed)
                {
                    return;
                }
                disposed = true;
                if (owner != null && !owner.IsDisposed)
                {
                    owner.ExitDialogForegroundSuppression();
                }
            }

            private readonly ExamClockForm owner;

            private bool disposed;
        }

        /// <summary>
        /// Integer pixel sizes used when drawing segment digits; the snake_case property names are
        /// kept as they are.
        /// </summary>
        private sealed class SegmentMetrics
        {
            public int digit_h { get; set; }

            public int digit_w { get; set; }

            public int seg_t { get; set; }

            public int bevel { get; set; }

            public int seg_gap { get; set; }

            public int gap { get; set; }

            public int colon_w { get; set; }
        }

        /// <summary>
        /// Immutable text and colour for the hint line, built by GetHintInfo on each paint.
        /// </summary>
        private sealed class HintInfo
        {
            public string Text { get; private set; }

            public Color Color { get; private set; }

            public HintInfo(string text, Color color)
            {
                Text = text;
                Color = color;
            }
        }

        /// <summary>
        /// Result of an update check. HandleCheckUpdateNowAsync switches on Status and shows
        /// Payload as the message text, and Pending may be null.
        /// </summary>
        private sealed class UpdatePrepareResult
        {
            public string Status { get; private set; }

            public string Payload { get; private set; }

            public PendingUpdateInfo Pending { get; private set; }

            public UpdatePrepareResult(string status, string payload, PendingUpdateInfo pending)
            {
                Status = status;
                Payload = payload;
                Pending = pending;
            }
        }
    }
}
