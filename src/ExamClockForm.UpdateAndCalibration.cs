/*
 * Manages self-updating through an external updater process, keeps dialogs visible above the
 * always-on-top clock, and calibrates the time the clock shows. An update check runs the updater
 * with --prepare and then reads the pending-update JSON. Applying an update runs the updater with
 * --apply and then exits the app. At startup, a deferred update that is now due, or a recorded
 * success, is handled once. Each protected dialog helper increments a suppression counter, turns
 * off the clock's TopMost and parents the dialog to a hidden topmost owner. Displayed time is
 * local UTC corrected by the last NTP sync pair, shown at UTC+8, plus offsets; the floating numpad
 * edits either a same-day manual offset or the shutdown hour and minute buffers.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using ExamClock.SharedUi;
using ExamClock.SharedCore;

namespace ExamClock
{
    public sealed partial class ExamClockForm : Form
    {
        /// <summary>
        /// Development mode depends only on whether the file at versionJsonPath exists; while it
        /// exists, RunUpdatePrepare refuses to run the updater.
        /// </summary>
        private bool IsDevelopmentMode()
        {
            return File.Exists(versionJsonPath);
        }

        private PendingUpdateInfo LoadPendingUpdateInfo()
        {
            // An object with a null or empty file list is treated the same as a missing file, so
            // callers receive either null or an update listing at least one file.
            PendingUpdateInfo info = JsonHelper.ReadFromFile<PendingUpdateInfo>(pendingUpdatePath);
            if (info == null || info.files == null || info.files.Count == 0)
            {
                return null;
            }

            return info;
        }

        private void SavePendingUpdateInfo(PendingUpdateInfo data)
        {
            // A null object is ignored rather than written, so the file on disk stays as it was.
            if (data == null)
            {
                return;
            }

            JsonHelper.WriteToFile(pendingUpdatePath, data);
        }

        private AppliedUpdateInfo LoadAppliedUpdateInfo()
        {
            // May return null; HandleStartupUpdateSuccessAsync deletes the marker right after
            // reading it, so the success popup appears once.
            return JsonHelper.ReadFromFile<AppliedUpdateInfo>(updateSuccessPath);
        }

        private void ClearAppliedUpdateInfo()
        {
            // Deletion errors are swallowed so startup continues; the marker then stays on disk
            // for the next start.
            try
            {
                if (File.Exists(updateSuccessPath))
                {
                    File.Delete(updateSuccessPath);
                }
            }
            catch
            {
            }
        }

        private void MarkUpdateCheckNow()
        {
            // Stamped and saved before the updater runs, so the time records an attempt rather
            // than a successful check.
            configData.last_update_check_ts = GetNowUnixSeconds();
            SaveLocalSettings();
        }

        private string FormatLastUpdateCheckText()
        {
            // Zero or negative means no check has been recorded; the catch covers values outside
            // DateTimeOffset's accepted range, which also show the placeholder.
            if (configData.last_update_check_ts <= 0)
            {
                return "暂无";
            }

            try
            {
                return DateTimeOffset.FromUnixTimeSeconds(configData.last_update_check_ts)
                    .LocalDateTime.ToString("yyyy-MM-dd HH:mm");
            }
            catch
            {
                return "暂无";
            }
        }

        private void EnsureBuildFeedbackState()
        {
            long now = GetNowUnixSeconds();
            bool changed = false;

            // Any channel other than release or beta, compared ignoring case and including null,
            // is reset to release.
            if (!string.Equals(configData.update_channel ?? string.Empty, "release", StringComparison.OrdinalIgnoreCase) &&
                !string.Equals(configData.update_channel ?? string.Empty, "beta", StringComparison.OrdinalIgnoreCase))
            {
                configData.update_channel = "release";
                changed = true;
            }

            // A new build, or a missing first-seen time, restarts the feedback clock at now;
            // ShouldShowFeedbackPrompt measures from this time.
            if (configData.build_first_seen_build != CURRENT_BUILD || configData.build_first_seen_ts <= 0)
            {
                configData.build_first_seen_build = CURRENT_BUILD;
                configData.build_first_seen_ts = now;
                changed = true;
            }

            // Settings are written only when one of the fields above actually changed.
            if (changed)
            {
                SaveLocalSettings();
            }
        }

        private bool ShouldShowFeedbackPrompt()
        {
            // No prompt once feedback was clicked on this build, and none until
            // EnsureBuildFeedbackState has recorded this build's first-seen time.
            if (configData.feedback_clicked_build == CURRENT_BUILD)
            {
                return false;
            }

            if (configData.build_first_seen_build != CURRENT_BUILD || configData.build_first_seen_ts <= 0)
            {
                return false;
            }

            // Days are converted to seconds, for example a delay of 2 days requires 2 × 86,400 =
            // 172,800 seconds since the build was first seen.
            return (GetNowUnixSeconds() - configData.build_first_seen_ts) >= (FEEDBACK_PROMPT_DELAY_DAYS * 24L * 60L * 60L);
        }

        private bool ShouldHighlightFeedbackButton()
        {
            return ShouldShowFeedbackPrompt();
        }

        private string GetUpdateChannel()
        {
            // Anything not equal to beta, ignoring case, counts as release, so the updater's
            // --channel receives only these two values.
            return string.Equals(configData.update_channel, "beta", StringComparison.OrdinalIgnoreCase) ? "beta" : "release";
        }

        private string GetUpdateChannelDisplayName()
        {
            return GetUpdateChannel() == "beta" ? "Beta" : "正式版";
        }

        private async Task HandleStartupUpdateSuccessAsync()
        {
            // Yielding first returns control to the caller; the rest of the method then runs later
            // on the captured context instead of inside the caller's synchronous part.
            await Task.Yield();

            PendingUpdateInfo pending = LoadPendingUpdateInfo();
            // A deferred update whose date has arrived is applied immediately with the skip-main
            // and suppress-success-popup flags; the success marker is not looked at on this path.
            if (IsDeferredPendingDue(pending))
            {
                ApplyUpdateAndRestart(skipMain: true, suppressSuccessPopup: true);
                return;
            }

            AppliedUpdateInfo applied = LoadAppliedUpdateInfo();
            if (applied == null)
            {
                return;
            }

            // The marker is deleted before the popup opens, so the popup cannot repeat on a later
            // start even if this run ends while it is showing.
            ClearAppliedUpdateInfo();
            ShowUpdateSuccessPopup(applied);
        }

        /// <summary>
        /// Runs the updater synchronously in prepare mode and maps the outcome to a status key:
        /// dev, missing, ready, latest or error. Each status comes with a message, and ready also
        /// carries the pending info. The calling thread blocks for up to two minutes.
        /// </summary>
        private UpdatePrepareResult RunUpdatePrepare(bool manual)
        {
            if (IsDevelopmentMode())
            {
                return new UpdatePrepareResult("dev", "当前处于开发模式，已禁用更新", null);
            }

            if (!File.Exists(updaterPath))
            {
                return new UpdatePrepareResult("missing", "未找到更新程序。", null);
            }

            // Placed after the dev and missing checks, so only real attempts update the last-check
            // time.
            MarkUpdateCheckNow();

            try
            {
                // The executable path goes through QuoteArg; --manual is appended only when the
                // manual argument is true.
                string args = string.Format(
                    "--prepare --main-exe {0} --current-build {1} --channel {2}{3}",
                    QuoteArg(currentExePath),
                    CURRENT_BUILD,
                    GetUpdateChannel(),
                    manual ? " --manual" : string.Empty);

                ProcessStartInfo psi = new ProcessStartInfo
                {
                    FileName = updaterPath,
                    Arguments = args,
                    WorkingDirectory = baseDir,
                    UseShellExecute = false,
                    CreateNoWindow = true
                };

                using (Process process = Process.Start(psi))
                {
                    if (process == null)
                    {
                        return new UpdatePrepareResult("error", "检查更新失败。", null);
                    }

                    // 120000 ms is a two-minute limit; on timeout the updater is killed, with kill
                    // failures ignored, and the check reports an error.
                    if (!process.WaitForExit(120000))
                    {
                        try
                        {
                            process.Kill();
                        }
                        catch
                        {
                        }

                        return new UpdatePrepareResult("error", "检查更新失败。", null);
                    }

                    // This exit code means an update was prepared. The pending JSON is read and
                    // its version_label becomes the message; a generic label is used if the file
                    // is absent or lists no files.
                    if (process.ExitCode == UPDATE_PREPARE_EXIT_CODE)
                    {
                        PendingUpdateInfo pending = LoadPendingUpdateInfo();
                        return new UpdatePrepareResult("ready", pending != null ? pending.version_label : "新版本", pending);
                    }

                    // Exit code 0 maps to "latest"; any other code maps to an error.
                    if (process.ExitCode == 0)
                    {
                        return new UpdatePrepareResult("latest", "当前已是最新版本。", null);
                    }

                    return new UpdatePrepareResult("error", "检查更新失败。", null);
                }
            }
            catch
            {
                return new UpdatePrepareResult("error", "检查更新失败。", null);
            }
        }

        /// <summary>
        /// Starts the updater in apply mode without waiting for it to finish, then exits this app
        /// after a short delay.
        /// </summary>
        private void ApplyUpdateAndRestart(bool skipMain, bool suppressSuccessPopup)
        {
            if (!File.Exists(updaterPath))
            {
                return;
            }

            try
            {
                // Optional flags are appended in a fixed order; with both set, the argument tail
                // is " --skip-main --suppress-success-popup".
                string extraArgs = string.Empty;
                if (skipMain)
                {
                    extraArgs += " --skip-main";
                }
                if (suppressSuccessPopup)
                {
                    extraArgs += " --suppress-success-popup";
                }

                ProcessStartInfo psi = new ProcessStartInfo
                {
                    FileName = updaterPath,
                    Arguments = string.Format("--apply --main-exe {0}{1}", QuoteArg(currentExePath), extraArgs),
                    WorkingDirectory = baseDir,
                    UseShellExecute = false,
                    CreateNoWindow = true
                };
                Process.Start(psi);

                // Exit is delayed 150 ms by a WinForms timer, whose Tick runs on the UI thread
                // after the current handler returns. The timer stops and disposes itself before
                // ExitApp, so it fires only once.
                Timer timer = new Timer();
                timer.Interval = 150;
                timer.Tick += delegate(object s, EventArgs e)
                {
                    timer.Stop();
                    timer.Dispose();
                    ExitApp();
                };
                timer.Start();
            }
            catch
            {
                // Only an exception while building or starting the process reaches here; a missing
                // updater returns silently above.
                ShowProtectedMessageBox("更新失败。", "更新提示", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        private void ApplyUpdateAndRestart()
        {
            // Plain apply with no extra flags passed to the updater.
            ApplyUpdateAndRestart(skipMain: false, suppressSuccessPopup: false);
        }

        private string GetPreparedUpdateBodyText(PendingUpdateInfo pending)
        {
            if (pending == null)
            {
                return "欢迎您更新体验";
            }

            // A missing or whitespace-only message falls back to the default welcome text.
            string msg = (pending.update_message ?? string.Empty).Trim();
            return string.IsNullOrWhiteSpace(msg) ? "欢迎您更新体验" : msg;
        }

        private string GetPreparedUpdateHeadline(PendingUpdateInfo pending)
        {
            // Prefers short_version, then version_label, then a generic word. For example, an
            // empty short_version with version_label "v2" puts "v2" into the headline.
            string shortVersion = pending != null ? (pending.short_version ?? string.Empty).Trim() : string.Empty;

            if (string.IsNullOrWhiteSpace(shortVersion))
            {
                shortVersion = pending != null && !string.IsNullOrWhiteSpace(pending.version_label)
                    ? pending.version_label.Trim()
                    : "新";
            }

            return "发现" + shortVersion + "新版本！";
        }

        private bool IsDeferredPendingDue(PendingUpdateInfo pending)
        {
            // Only a defer date in exact yyyy-MM-dd form counts; a blank or unparseable date never
            // triggers the deferred apply.
            if (pending == null || string.IsNullOrWhiteSpace(pending.defer_until_date))
            {
                return false;
            }

            DateTime targetDate;
            if (!DateTime.TryParseExact(
                pending.defer_until_date.Trim(),
                "yyyy-MM-dd",
                CultureInfo.InvariantCulture,
                DateTimeStyles.None,
                out targetDate))
            {
                return false;
            }

            // Compares calendar days in local time, so the update is due from the start of the
            // target day onward, including any later day.
            return DateTime.Now.Date >= targetDate.Date;
        }

        private void PostponePendingUpdateByOneDay(PendingUpdateInfo pending)
        {
            if (pending == null)
            {
                return;
            }

            // Replaces any earlier defer date with tomorrow's local date and saves it; the next
            // startup on or after that day applies the update through
            // HandleStartupUpdateSuccessAsync.
            pending.defer_until_date = DateTime.Now.Date.AddDays(1).ToString("yyyy-MM-dd");
            SavePendingUpdateInfo(pending);
        }

        private void ShowPreparedUpdatePopup(PendingUpdateInfo pending)
        {
            if (pending == null)
            {
                return;
            }

            using (UpdatePopupForm popup = new UpdatePopupForm(
                baseDir,
                "考试时钟",
                GetPreparedUpdateHeadline(pending),
                GetPreparedUpdateBodyText(pending),
                showImage: true,
                imageEnabled: true,
                cancelText: "推迟一天",
                actionText: "3秒极速更新"))
            {
                // The popup is shown modally through the protected path, and its selected action
                // is read only after it closes.
                SuspendTopmostTemporarily(90);
                ShowProtectedPopup(popup);
                // Postpone stores tomorrow's date and UpdateNow starts the apply-and-exit
                // sequence; closing the popup any other way leaves the pending file untouched.
                switch (popup.SelectedAction)
                {
                    case UpdatePopupAction.Postpone:
                        PostponePendingUpdateByOneDay(pending);
                        break;
                    case UpdatePopupAction.UpdateNow:
                        ApplyUpdateAndRestart();
                        break;
                    default:
                        break;
                }
            }

            // Zeroing lastForceTopmostTime before calling MaybeForceTopmost makes the topmost
            // check start without a previous forcing time once the popup is gone.
            lastForceTopmostTime = 0.0;
            MaybeForceTopmost(GetNowSeconds());
        }

        private void ShowUpdateSuccessPopup(AppliedUpdateInfo applied)
        {
            if (applied == null)
            {
                return;
            }

            // The success popup has no headline, no image and only an acknowledge button; an empty
            // message falls back to the default welcome text.
            using (UpdatePopupForm popup = new UpdatePopupForm(
                baseDir,
                "更新成功",
                string.Empty,
                string.IsNullOrWhiteSpace(applied.update_message) ? "欢迎您更新体验" : applied.update_message.Trim(),
                showImage: false,
                imageEnabled: true,
                cancelText: string.Empty,
                actionText: "知道了"))
            {
                SuspendTopmostTemporarily(90);
                ShowProtectedPopup(popup);
            }

            lastForceTopmostTime = 0.0;
            MaybeForceTopmost(GetNowSeconds());
        }

        /// <summary>
        /// Counts nested dialogs and turns off TopMost on every entry. The returned token is what
        /// callers dispose in a using block.
        /// </summary>
        private IDisposable EnterDialogForegroundSuppression()
        {
            dialogForegroundSuppressionDepth++;
            TopMost = false;
            return new DialogForegroundSuppressionToken(this);
        }

        /// <summary>
        /// The counter is clamped at zero so an extra exit cannot make it negative; only the
        /// outermost exit resets the forcing timestamp and re-checks topmost.
        /// </summary>
        private void ExitDialogForegroundSuppression()
        {
            if (dialogForegroundSuppressionDepth > 0)
            {
                dialogForegroundSuppressionDepth--;
            }
            if (dialogForegroundSuppressionDepth <= 0)
            {
                dialogForegroundSuppressionDepth = 0;
                lastForceTopmostTime = 0.0;
                MaybeForceTopmost(GetNowSeconds());
            }
        }

        /// <summary>
        /// The two usings are disposed in reverse order, so the hidden owner closes before
        /// foreground suppression ends.
        /// </summary>
        private DialogResult ShowProtectedMessageBox(string text, string caption, MessageBoxButtons buttons, MessageBoxIcon icon)
        {
            using (EnterDialogForegroundSuppression())
            using (Form owner = CreateHiddenTopmostDialogOwner())
            {
                return MessageBox.Show(owner, text, caption, buttons, icon);
            }
        }

        private void ShowProtectedPopup(Form dialog)
        {
            if (dialog == null)
            {
                return;
            }

            using (EnterDialogForegroundSuppression())
            using (Form owner = CreateHiddenTopmostDialogOwner())
            {
                // The dialog itself is made topmost so it sits above other topmost windows while
                // the clock has given up its own flag.
                dialog.TopMost = true;
                dialog.ShowDialog(owner);
            }
        }

        /// <summary>
        /// Same pattern for common dialogs such as file pickers, plus a temporary topmost
        /// suspension before and a re-check after; a null dialog returns Cancel.
        /// </summary>
        private DialogResult ShowProtectedCommonDialog(CommonDialog dialog)
        {
            if (dialog == null)
            {
                return DialogResult.Cancel;
            }

            SuspendTopmostTemporarily(90);

            DialogResult result;
            using (EnterDialogForegroundSuppression())
            using (Form owner = CreateHiddenTopmostDialogOwner())
            {
                result = dialog.ShowDialog(owner);
            }

            lastForceTopmostTime = 0.0;
            MaybeForceTopmost(GetNowSeconds());
            return result;
        }

        /// <summary>
        /// Builds a borderless, fully transparent, topmost 1x1 form with no taskbar entry, placed
        /// at the clock's centre, to serve as a dialog owner. The caller disposes it.
        /// </summary>
        private Form CreateHiddenTopmostDialogOwner()
        {
            Form owner = new Form();
            owner.StartPosition = FormStartPosition.Manual;
            owner.FormBorderStyle = FormBorderStyle.None;
            owner.ShowInTaskbar = false;
            owner.Size = new Size(1, 1);
            owner.Opacity = 0.0;
            owner.TopMost = true;

            int centerX = Bounds.Left + (Bounds.Width / 2);
            int centerY = Bounds.Top + (Bounds.Height / 2);
            // Coordinates are clamped at zero; for example, a clock centred at (-40, 300) gives an
            // owner at (0, 300).
            owner.Location = new Point(Math.Max(0, centerX), Math.Max(0, centerY));

            // When first shown, the owner makes itself topmost again and takes activation, so the
            // dialog opened over it starts in front.
            owner.Shown += delegate(object sender, EventArgs e)
            {
                owner.TopMost = true;
                owner.BringToFront();
                owner.Activate();
            };

            // Shown as owned by the clock form before being returned, so it is already visible
            // when the caller opens the dialog.
            owner.Show(this);
            return owner;
        }

        private string ChooseClassislandFile()
        {
            using (OpenFileDialog dialog = new OpenFileDialog())
            {
                dialog.Title = "选择 ClassIsLand 的 Settings.json";
                dialog.InitialDirectory = baseDir;
                dialog.Filter = "Settings.json|Settings.json|JSON 文件|*.json|所有文件|*.*";
                dialog.CheckFileExists = true;

                DialogResult result = ShowProtectedCommonDialog(dialog);
                // Cancel or any other non-OK result yields an empty string rather than null.
                return result == DialogResult.OK ? dialog.FileName : string.Empty;
            }
        }

        /// <summary>
        /// Returns TimeOffsetSeconds from a settings JSON: first from a root-level key via
        /// JsonHelper, then by a regex over the raw text. Throws if the file is missing or no value
        /// is found.
        /// </summary>
        private float ReadTimeOffsetSecondsFromFile(string filePath)
        {
            if (string.IsNullOrWhiteSpace(filePath) || !File.Exists(filePath))
            {
                throw new FileNotFoundException("未找到 Settings.json 文件");
            }

            // The raw text is kept for the regex fallback, which matches the key at any nesting
            // depth.
            string text = File.ReadAllText(filePath);

            Dictionary<string, object> data = JsonHelper.ReadFromFile<Dictionary<string, object>>(filePath);
            if (data != null && data.ContainsKey("TimeOffsetSeconds") && data["TimeOffsetSeconds"] != null)
            {
                float value;
                // A root value that fails to parse here falls through to the regex instead of
                // failing.
                if (float.TryParse(data["TimeOffsetSeconds"].ToString(), out value))
                {
                    return value;
                }
            }

            // 兜底：读取根层级或任意层级的 TimeOffsetSeconds 字段。
            Match m = Regex.Match(text, "\"TimeOffsetSeconds\"\\s*:\\s*(-?\\d+(?:\\.\\d+)?)");
            // The regex accepts only an optional minus and optional decimals, so
            // "TimeOffsetSeconds": -1.5 yields -1.5 while exponent forms do not match; the first
            // occurrence in the text wins.
            if (m.Success)
            {
                return float.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture);
            }

            throw new InvalidDataException("Settings.json 中未找到 TimeOffsetSeconds 字段");
        }

        private void LoadClassislandOffsetOnce()
        {
            // Reset first, so a missing or unreadable file leaves zero rather than the previous
            // value.
            fileOffsetSeconds = 0f;
            string path = configData.classisland_settings_path ?? string.Empty;
            if (!string.IsNullOrWhiteSpace(path) && File.Exists(path))
            {
                try
                {
                    fileOffsetSeconds = ReadTimeOffsetSecondsFromFile(path);
                }
                catch
                {
                    fileOffsetSeconds = 0f;
                }
            }

            // The cached display offset is refreshed from GetEffectiveDisplayOffsetSeconds after
            // the file offset changes.
            displayOffsetSeconds = GetEffectiveDisplayOffsetSeconds();
        }

        /// <summary>
        /// Returns the base time before offsets. It is NTP-corrected and shown at UTC+8 when
        /// calibration is on and a sync pair exists; otherwise it is the local clock.
        /// </summary>
        private DateTime GetCalibratedBaseNow()
        {
            if (configData.time_calibration_enabled &&
                configData.last_ntp_sync_utc_ms > 0 &&
                configData.last_ntp_sync_local_utc_ms > 0)
            {
                try
                {
                    long localUtcNowMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                    // Adds the local time elapsed since the sync to the NTP time of that sync. For
                    // example, NTP 1,000,000 ms, local at sync 999,000 ms and local now 1,005,000
                    // ms give 6,000 ms elapsed and 1,006,000 ms calibrated.
                    long elapsedSinceSync = localUtcNowMs - configData.last_ntp_sync_local_utc_ms;
                    long calibratedUtcMs = configData.last_ntp_sync_utc_ms + elapsedSinceSync;
                    DateTimeOffset calibratedUtc = DateTimeOffset.FromUnixTimeMilliseconds(calibratedUtcMs);
                    // Converted to a fixed UTC+8 offset whatever the machine's time zone, and
                    // returned as an unspecified-kind DateTime; any error falls back to
                    // DateTime.Now.
                    return calibratedUtc.ToOffset(TimeSpan.FromHours(8)).DateTime;
                }
                catch
                {
                }
            }

            return DateTime.Now;
        }

        private DateTime GetEffectiveDisplayNow()
        {
            // Display time is the base time plus the combined offset in seconds, which may be
            // fractional.
            return GetCalibratedBaseNow().AddSeconds(GetEffectiveDisplayOffsetSeconds());
        }

        private bool HasManualBroadcastOffsetForToday()
        {
            // Today is taken from the calibrated base time, so a manual offset stops applying once
            // that date changes.
            string today = GetCalibratedBaseNow().ToString("yyyy-MM-dd");
            return string.Equals(configData.manual_broadcast_date ?? string.Empty, today, StringComparison.Ordinal);
        }

        private float GetManualBroadcastOffsetSeconds()
        {
            if (!HasManualBroadcastOffsetForToday())
            {
                return 0f;
            }

            // Zero on any day other than the stored date, even if a non-zero offset is still
            // saved.
            return configData.manual_broadcast_offset_seconds;
        }

        private string GetManualBroadcastDisplayText()
        {
            string today = GetCalibratedBaseNow().ToString("yyyy-MM-dd");
            if (!string.Equals(configData.manual_broadcast_date ?? string.Empty, today, StringComparison.Ordinal))
            {
                return "点击输入";
            }

            // Rounded to one decimal and formatted with an explicit sign. For example, 1234.5
            // formats as +1,234.5, and removing the comma gives +1234.5; an exact zero formats as
            // 0.0 and is shown as 0.
            float value = (float)Math.Round(configData.manual_broadcast_offset_seconds, 1);
            string text = value.ToString("+#,0.0;-#,0.0;0.0", CultureInfo.InvariantCulture).Replace(",", string.Empty);
            return text == "0.0" ? "0" : text;
        }

        private string GetManualBroadcastCurrentOffsetText()
        {
            // Unlike the display text, this uses the offset actually in effect, which is zero on
            // other days.
            return FormatOffsetText(GetManualBroadcastOffsetSeconds());
        }

        private string GetNtpSyncSummaryText()
        {
            if (!configData.time_calibration_enabled)
            {
                return "最近一次校准：已关闭";
            }

            if (configData.last_ntp_sync_utc_ms <= 0 || configData.last_ntp_sync_local_utc_ms <= 0)
            {
                return "最近一次校准：尚未同步";
            }

            try
            {
                // The stored NTP time is shown as UTC+8 wall time; a value outside the accepted
                // range falls back to a generic "synced" text.
                DateTimeOffset syncedBeijing = DateTimeOffset.FromUnixTimeMilliseconds(configData.last_ntp_sync_utc_ms)
                    .ToOffset(TimeSpan.FromHours(8));
                return string.Format("最近一次校准：{0}", syncedBeijing.ToString("yyyy-MM-dd HH:mm:ss"));
            }
            catch
            {
                return "最近一次校准：已同步";
            }
        }

        /// <summary>
        /// Sends a 48-byte request with only the first header byte set and reads the server's
        /// reply, which must be at least 48 bytes.
        /// </summary>
        private static DateTime QueryNtpUtcTime(string server)
        {
            byte[] request = new byte[48];
            request[0] = 0x1B;

            using (var client = new System.Net.Sockets.UdpClient())
            {
                // Receive blocks for at most 2500 ms and throws on timeout, which the caller
                // treats as a failed sync; a null server falls back to the default host on UDP
                // port 123.
                client.Client.ReceiveTimeout = 2500;
                client.Connect((server ?? "ntp.aliyun.com").Trim(), 123);
                client.Send(request, request.Length);

                System.Net.IPEndPoint remote = null;
                byte[] response = client.Receive(ref remote);
                if (response == null || response.Length < 48)
                {
                    throw new InvalidDataException("NTP 响应无效。");
                }

                // Bytes 40 to 47 hold the NTP transmit timestamp: big-endian whole seconds
                // followed by a 32-bit binary fraction.
                ulong seconds =
                    ((ulong)response[40] << 24) |
                    ((ulong)response[41] << 16) |
                    ((ulong)response[42] << 8) |
                    response[43];
                ulong fraction =
                    ((ulong)response[44] << 24) |
                    ((ulong)response[45] << 16) |
                    ((ulong)response[46] << 8) |
                    response[47];

                // The sum counts milliseconds from the 1900 NTP epoch, not the Unix epoch, and is
                // added to a 1900 base below. The fraction is scaled by 1000/2^32, so a fraction
                // of 0x80000000 gives 500 ms.
                long unixMilliseconds =
                    ((long)seconds * 1000L) +
                    (long)((fraction * 1000ul) / 0x100000000ul);

                DateTime ntpEpoch = new DateTime(1900, 1, 1, 0, 0, 0, DateTimeKind.Utc);
                // The base has Utc kind, so the result is a UTC DateTime.
                return ntpEpoch.AddMilliseconds(unixMilliseconds);
            }
        }

        /// <summary>
        /// Queries NTP once on a pool thread and saves the result. It is skipped when calibration
        /// is disabled, and any failure keeps the previous sync pair.
        /// </summary>
        private async Task SyncTimeCalibrationOnStartupAsync()
        {
            if (!configData.time_calibration_enabled)
            {
                return;
            }

            string server = string.IsNullOrWhiteSpace(configData.ntp_server) ? "ntp.aliyun.com" : configData.ntp_server.Trim();
            try
            {
                DateTime syncedUtc = await Task.Run(() => QueryNtpUtcTime(server));
                // The NTP time and the local UTC time are stored together as the pair that
                // GetCalibratedBaseNow uses, then saved before the redraw.
                configData.last_ntp_sync_utc_ms = new DateTimeOffset(syncedUtc).ToUnixTimeMilliseconds();
                configData.last_ntp_sync_local_utc_ms = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                configData.last_ntp_sync_server = server;
                SaveLocalSettings();
                RequestRedraw(true);
            }
            catch
            {
                // 启动校准失败时保持原状，不弹出阻断提示。
            }
        }

        /// <summary>
        /// Parses hours and minutes, with optional seconds and with or without leading zeros, and
        /// places the result on baseDate's day; on failure, value stays baseDate. For example,
        /// "7:5" gives 07:05:00 on that day.
        /// </summary>
        private bool TryParseTimeOfDayInput(string raw, DateTime baseDate, out DateTime value)
        {
            value = baseDate;
            if (string.IsNullOrWhiteSpace(raw))
            {
                return false;
            }

            string[] formats = new[] { "H:m", "HH:mm", "H:m:s", "HH:mm:ss" };
            DateTime parsed;
            if (!DateTime.TryParseExact(raw.Trim(), formats, CultureInfo.InvariantCulture, DateTimeStyles.None, out parsed))
            {
                return false;
            }

            value = new DateTime(baseDate.Year, baseDate.Month, baseDate.Day, parsed.Hour, parsed.Minute, parsed.Second);
            return true;
        }

        /// <summary>
        /// Clearing the date makes every today comparison fail, so the offset reads as not set even
        /// before settings are saved.
        /// </summary>
        private void ClearManualBroadcastCalibration()
        {
            configData.manual_broadcast_time = string.Empty;
            configData.manual_broadcast_date = string.Empty;
            configData.manual_broadcast_offset_seconds = 0f;
        }

        private void OpenManualBroadcastOffsetEditor()
        {
            string today = GetCalibratedBaseNow().ToString("yyyy-MM-dd");
            floatingNumpadTarget = "manual_offset";
            // Prefills only today's offset; an offset from an earlier day is treated as absent and
            // the editor starts empty.
            floatingNumpadValue = string.Equals(configData.manual_broadcast_date ?? string.Empty, today, StringComparison.Ordinal)
                ? FormatOffsetText((float)Math.Round(configData.manual_broadcast_offset_seconds, 1))
                : string.Empty;
            // A zero prefill becomes empty so the editor shows its empty state.
            if (floatingNumpadValue == "0")
            {
                floatingNumpadValue = string.Empty;
            }
            floatingNumpadVisible = true;
            RequestRedraw(true);
        }

        private void OpenShutdownFieldEditor(string part)
        {
            shutdownTimeEditorExpanded = true;
            // Any part other than "minute" focuses the hour.
            shutdownEditFocusedPart = part == "minute" ? "minute" : "hour";
            // Buffers are reset only when both are empty, so a partly typed time survives
            // reopening the editor.
            if (string.IsNullOrWhiteSpace(shutdownEditHour) && string.IsNullOrWhiteSpace(shutdownEditMinute))
            {
                ResetShutdownEditorBuffers();
            }
            floatingNumpadTarget = shutdownEditFocusedPart == "minute" ? "shutdown_minute" : "shutdown_hour";
            floatingNumpadVisible = true;
            RequestRedraw(true);
        }

        /// <summary>
        /// Clears target and value together; callers that redraw themselves afterwards pass false.
        /// </summary>
        private void CloseFloatingNumpad(bool redraw = true)
        {
            floatingNumpadVisible = false;
            floatingNumpadTarget = string.Empty;
            floatingNumpadValue = string.Empty;
            if (redraw)
            {
                RequestRedraw(true);
            }
        }

        private string GetFloatingNumpadDisplayText()
        {
            switch (floatingNumpadTarget ?? string.Empty)
            {
                case "manual_offset":
                    // Shutdown targets display the hour and minute buffers directly rather than
                    // floatingNumpadValue, showing -- when a buffer is empty.
                    return string.IsNullOrWhiteSpace(floatingNumpadValue) ? "0" : floatingNumpadValue;
                case "shutdown_hour":
                    return string.IsNullOrWhiteSpace(shutdownEditHour) ? "--" : shutdownEditHour;
                case "shutdown_minute":
                    return string.IsNullOrWhiteSpace(shutdownEditMinute) ? "--" : shutdownEditMinute;
                default:
                    return string.Empty;
            }
        }

        private string GetFloatingNumpadTitle()
        {
            switch (floatingNumpadTarget ?? string.Empty)
            {
                case "manual_offset":
                    return "手动校准时间（秒）";
                case "shutdown_hour":
                    return "设置定时关机 - 小时";
                case "shutdown_minute":
                    return "设置定时关机 - 分钟";
                default:
                    return "数字输入";
            }
        }

        /// <summary>
        /// Reformats a typed offset only when it is complete. Blank text, a lone minus or a
        /// trailing dot is returned unchanged so typing can continue; unparseable text is returned
        /// as is.
        /// </summary>
        private string FormatNumpadOffsetValue(string raw)
        {
            string text = (raw ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(text) || text == "-")
            {
                return text;
            }

            if (text.EndsWith(".", StringComparison.Ordinal))
            {
                return text;
            }

            float parsed;
            if (float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out parsed))
            {
                return FormatOffsetText((float)Math.Round(parsed, 1));
            }

            return text;
        }

        private void ApplyFloatingNumpadKey(string key)
        {
            // Keys are handled only while a target is set; close and ok behave the same for all
            // targets.
            string target = floatingNumpadTarget ?? string.Empty;
            if (string.IsNullOrWhiteSpace(target))
            {
                return;
            }

            if (key == "close")
            {
                CloseFloatingNumpad();
                return;
            }

            if (key == "ok")
            {
                ConfirmFloatingNumpadValue();
                return;
            }

            // The offset is edited as a signed decimal with at most one fractional digit.
            if (target == "manual_offset")
            {
                string current = floatingNumpadValue ?? string.Empty;
                if (key == "back")
                {
                    if (current.Length > 0)
                    {
                        current = current.Substring(0, current.Length - 1);
                    }
                }
                else if (key == "clear")
                {
                    current = string.Empty;
                }
                else if (key == "sign")
                {
                    // The sign key toggles, for example "-5" becomes "5", "5" becomes "-5", and an
                    // empty value becomes a lone minus.
                    current = current.StartsWith("-", StringComparison.Ordinal)
                        ? current.Substring(1)
                        : string.IsNullOrWhiteSpace(current) ? "-" : "-" + current.TrimStart('-');
                }
                else if (key == "dot")
                {
                    // A second dot is ignored; a dot on an empty or minus-only value produces "0."
                    // or "-0.".
                    string digits = current.TrimStart('-');
                    if (!digits.Contains("."))
                    {
                        current = string.IsNullOrWhiteSpace(digits)
                            ? (current.StartsWith("-") ? "-0." : "0.")
                            : current + ".";
                    }
                }
                else if (key.Length == 1 && char.IsDigit(key[0]))
                {
                    string digits = current.TrimStart('-');
                    int dotIndex = digits.IndexOf('.');
                    // Only one digit is accepted after the dot, so "12.3" ignores further digits.
                    if (dotIndex >= 0)
                    {
                        int decimals = digits.Length - dotIndex - 1;
                        if (decimals < 1)
                        {
                            current += key;
                        }
                    }
                    else
                    {
                        string sign = current.StartsWith("-", StringComparison.Ordinal) ? "-" : string.Empty;
                        string integerPart = digits + key;
                        // Leading zeros are stripped from the integer part; for example, "-0"
                        // followed by 5 becomes "-5", and 0 followed by 0 stays "0".
                        integerPart = integerPart.TrimStart('0');
                        if (integerPart.Length == 0)
                        {
                            integerPart = "0";
                        }
                        current = sign + integerPart;
                    }
                }

                // Partial states are stored as typed. Any other result is kept only if it parses
                // within -200 to 200, so "20" followed by 1 stays "20".
                if (current == "-" || current == "0." || current == "-0." || string.IsNullOrWhiteSpace(current))
                {
                    floatingNumpadValue = current;
                }
                else
                {
                    float parsed;
                    if (float.TryParse(current, NumberStyles.Float, CultureInfo.InvariantCulture, out parsed) &&
                        parsed >= -200f && parsed <= 200f)
                    {
                        floatingNumpadValue = FormatNumpadOffsetValue(current);
                    }
                }

                RequestRedraw(true);
                return;
            }

            // Shutdown fields accept digits only and keep the last two, so "12" followed by 3
            // gives "23"; no range check happens here.
            string source = target == "shutdown_hour" ? (shutdownEditHour ?? string.Empty) : (shutdownEditMinute ?? string.Empty);
            string next = source;
            if (key == "back")
            {
                if (next.Length > 0)
                {
                    next = next.Substring(0, next.Length - 1);
                }
            }
            else if (key == "clear")
            {
                next = string.Empty;
            }
            else if (key.Length == 1 && char.IsDigit(key[0]))
            {
                next += key;
                if (next.Length > 2)
                {
                    next = next.Substring(next.Length - 2);
                }
            }

            if (target == "shutdown_hour")
            {
                shutdownEditHour = next;
            }
            else
            {
                shutdownEditMinute = next;
            }

            RequestRedraw(true);
        }

        /// <summary>
        /// Shutdown targets only close the numpad, since their buffers were edited as keys were
        /// pressed; the offset target validates, rounds and saves the value for today.
        /// </summary>
        private void ConfirmFloatingNumpadValue()
        {
            string target = floatingNumpadTarget ?? string.Empty;
            if (target == "shutdown_hour" || target == "shutdown_minute")
            {
                CloseFloatingNumpad(false);
                RequestRedraw(true);
                return;
            }

            if (target != "manual_offset")
            {
                return;
            }

            // A blank value or a lone minus removes today's calibration instead of saving zero.
            string raw = (floatingNumpadValue ?? string.Empty).Trim();
            if (raw == "-")
            {
                raw = string.Empty;
            }
            if (string.IsNullOrWhiteSpace(raw))
            {
                ClearManualBroadcastCalibration();
                SaveLocalSettings();
                CloseFloatingNumpad(false);
                RequestRedraw(true);
                return;
            }

            float value;
            // Unparseable or out-of-range input shows a warning and returns with the numpad still
            // open and its value unchanged.
            if (!float.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out value) || value < -200f || value > 200f)
            {
                ShowProtectedMessageBox("请输入有效秒数（支持 1 位小数）。", "手动校准时间", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // 统一按 0.1 秒精度处理手动偏移。
            value = (float)Math.Round(value, 1);

            // 精度提升后，非常小的数值（如 0.01s 内）应视为未校准。
            if (Math.Abs(value) < 0.01f)
            {
                // Values that round to zero after the 0.1 rounding, such as 0.04 becoming 0.0,
                // clear the calibration the same way as empty input.
                ClearManualBroadcastCalibration();
                SaveLocalSettings();
                CloseFloatingNumpad(false);
                RequestRedraw(true);
                return;
            }

            // The stored date comes from the calibrated base time, matching the checks that decide
            // whether the offset applies today.
            DateTime today = GetCalibratedBaseNow();
            // manual_broadcast_time keeps the formatted text, while
            // manual_broadcast_offset_seconds keeps the number that the offset getters return.
            configData.manual_broadcast_time = FormatOffsetText(value);
            configData.manual_broadcast_date = today.ToString("yyyy-MM-dd");
            configData.manual_broadcast_offset_seconds = value;

            SaveLocalSettings();
            CloseFloatingNumpad(false);
            RequestRedraw(true);
        }
    }
}
