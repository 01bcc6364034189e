/*
 * Keeps the state of a full-screen, borderless clock window and the file-backed settings and
 * control data it reads. Local settings load from a text file in the app folder. A runtime control
 * file can add temporary overrides on top of them, and a sync-state file tracks pending timed
 * actions. Most file reads sit behind caches keyed on last-write ticks and throttled by elapsed
 * seconds, so paint and timer code can call the getters often. The constructor sets up paths,
 * fonts, icon, settings and timers. The Shown handler then goes full screen and starts the startup
 * update check and the time calibration.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using ExamClock.SharedUi;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;
using ExamClock.SharedAI;
using ExamClock.SharedCore;

namespace ExamClock
{
    public sealed partial class ExamClockForm : Form
    {
        private const string CURRENT_VERSION_LABEL = "考试时钟2.5.3 (23) 20260603";
        private const int CURRENT_BUILD = 23;
        private static readonly string GROUP_JSON_URL = Environment.GetEnvironmentVariable("EXAMCLOCK_GROUP_JSON_URL") ?? "https://updates.example/examclock/group.json";
        private const string UPDATE_SUCCESS_FILENAME = "update_success.json";
        private const string DeveloperTriggerSignalName = "ExamClock.Core.DeveloperTrigger";
        private const int UPDATE_PREPARE_EXIT_CODE = 20;
        private static readonly string UPDATE_LOG_URL = Environment.GetEnvironmentVariable("EXAMCLOCK_UPDATE_LOG_URL") ?? "https://updates.example/examclock/%E6%9B%B4%E6%96%B0%E6%97%A5%E5%BF%97.txt";
        private const string UPDATE_LOG_FILENAME = "考试时钟更新日志.txt";
        private const string FEEDBACK_FORM_URL = "http://feedback.example/form";
        private const int FEEDBACK_PROMPT_DELAY_DAYS = 2;
        /// <summary>
        /// Time numbers at or above this value count as developer control numbers, as tested by
        /// IsDeveloperControlTimeNo and by SanitizeControlSyncState.
        /// </summary>
        private const int DeveloperControlTimeNoBase = 900000;

        private readonly Timer clockTimer;
        private readonly Timer tempTopmostClearTimer;
        private readonly Timer startupTimer;
        private readonly TextBox aiInputBox;
        private readonly List<ClickRegion> clickRegions = new List<ClickRegion>();
        /// <summary>
        /// Uses ordinal comparison, so keys that differ only in case or culture are kept as
        /// separate entries.
        /// </summary>
        private readonly Dictionary<string, int> normalModeFontCache = new Dictionary<string, int>(StringComparer.Ordinal);

        private readonly string baseDir;
        private readonly string settingsPath;
        private readonly string versionJsonPath;
        private readonly string currentExePath;
        private readonly string pendingUpdatePath;
        private readonly string updateSuccessPath;
        private readonly string updaterPath;
        private readonly string coreStatusPath;
        private readonly string controlRuntimePath;
        private readonly string controlSyncStatePath;
        private readonly string developerTriggerPath;
        private readonly string appIconPath;
        private Bitmap aboutHeaderBitmap;

        private LocalSettings configData;
        private float fileOffsetSeconds;
        private float displayOffsetSeconds;
        /// <summary>
        /// Every double field holding a moment in this class uses the clock of GetNowSeconds: Unix
        /// seconds with a millisecond fraction. The "Until" fields are deadlines on that same
        /// clock.
        /// </summary>
        private double appStartTime;
        private double startupForegroundBoostUntil;
        private double passiveTopmostBackoffUntil;
        private double lastForceTopmostTime;
        private double lastForegroundRecoveryTime;
        private double lastExitActionTime;
        private double pendingExitClickAt;
        private Point pendingExitClickPoint;
        private bool pendingExitClickActive;
        private double exitHintUntil;
        private double exitHintFlashStart;
        private double localExitHintUntil;
        private double localExitHintFlashStart;
        private Point localExitHintPoint;
        private string localExitHintText = string.Empty;
        private double exitRegionFlashUntil;
        private double exitRegionFlashStart;
        private double ignoreClickUntil;
        private double suspendTopmostUntil;
        private double strictExitWindowUntil;
        private double brandVisibleUntil;
        private double feedbackFormOpenedAt;
        private bool feedbackFormPendingReturn;
        private bool feedbackFormLostFocus;
        private bool settingsVisible;
        private bool broadcastHelpVisible;
        private bool aiHelpVisible;
        private bool aiModelMenuVisible;
        private bool aiSending;
        private bool aiInputFocused;
        private double aiReplyVisibleUntil;
        private double aiSuggestionVisibleUntil;
        private bool redrawPending;
        private bool renderDirty = true;
        private bool allowExit;
        private bool isCheckingUpdate;
        private string lastRenderState;
        private string lastBrandStateKey = string.Empty;
        private string aiLastReply = string.Empty;
        private Tuple<string, int> previewNormalFontSizeCache;
        private float settingsUiScale;
        private bool shutdownTimeEditorExpanded;
        private bool floatingNumpadVisible;
        private int strictExitPressCount;
        private RectangleF settingsRect = RectangleF.Empty;
        private string shutdownEditHour = string.Empty;
        private string shutdownEditMinute = string.Empty;
        private string shutdownEditFocusedPart = "hour";
        private RectangleF aiBarRect = RectangleF.Empty;
        private RectangleF aiTextRect = RectangleF.Empty;
        private string floatingNumpadTarget = string.Empty;
        private string floatingNumpadValue = string.Empty;
        private ControlRuntimeState currentControlRuntime;
        private bool controlRuntimeCacheLoaded;
        private ControlRuntimeState cachedControlRuntimeState;
        /// <summary>
        /// long.MinValue can never equal a value from GetFileWriteTicks, which returns 0 for a
        /// missing file, so the first comparison always forces a read.
        /// </summary>
        private long cachedControlRuntimeWriteTicks = long.MinValue;
        /// <summary>
        /// A check time of -1000 makes the first "now minus checked-at" difference far larger than
        /// any throttle window, so the first call always rereads.
        /// </summary>
        private double cachedControlRuntimeCheckedAt = -1000d;
        private bool controlSyncStateCacheLoaded;
        private ControlSyncState cachedControlSyncState;
        private long cachedControlSyncWriteTicks = long.MinValue;
        private AiUsageSnapshot cachedAiUsageSnapshot;
        private string cachedAiUsageSignature = string.Empty;
        private long cachedAiUsageStorageTicks = long.MinValue;
        private double cachedAiUsageCheckedAt = -1000d;
        private CoreDeploymentStatusInfo cachedCoreDeploymentStatus;
        private string cachedCoreStatusWriteStamp = string.Empty;
        private long cachedCoreStatusWriteTicks = long.MinValue;
        private double cachedCoreStatusCheckedAt = -1000d;
        private long cachedCoreDeploymentStatusTicks = long.MinValue;
        private long cachedCoreExeWriteTicks = long.MinValue;
        private double cachedCoreDeploymentStatusCheckedAt = -1000d;
        private string cachedControlRuntimeWriteStamp = string.Empty;
        private long cachedControlRuntimeStampTicks = long.MinValue;
        private double cachedControlRuntimeStampCheckedAt = -1000d;
        private int developerIconClickCount;
        private double developerIconClickWindowStart;
        private readonly List<Timer> developerTimers = new List<Timer>();
        private readonly Queue<double> foregroundRecoveryMoments = new Queue<double>();
        private bool aiInputLastVisible;
        private bool aiInputLastReadOnly;
        private bool aiInputCueBannerApplied;
        private Rectangle aiInputLastBounds = Rectangle.Empty;
        private Color aiInputLastForeColor = Color.Empty;
        private Color aiInputLastBackColor = Color.Empty;
        private long lastSettingsWriteTicks;
        private int aiInputPreferredHeightCache = -1;
        private int pendingSmartStartLevel = -1;
        /// <summary>
        /// Counts nested dialog suppressions. Any value above zero turns enhanced foreground off
        /// and pauses foreground management.
        /// </summary>
        private int dialogForegroundSuppressionDepth;

        private int screenW;
        private int screenH;
        private int digitH;
        private int digitW;
        private int segT;
        private int bevel;
        private int segGap;
        private int gap;
        private int colonW;
        private int innerPadX;
        private int innerPadY;
        private int rightSafePad;
        private int borderW;
        private int noteFontSize;
        private int cornerTextSize;
        private int clockW;
        private int clockH;
        private int noteH;
        private int examPanelW;
        private int examPanelH;
        private int settingsBoxW;
        private int settingsBoxH;
        private int settingsInnerPad;
        private int settingsHeaderH;
        private int tabH;
        private int tabGap;
        private int tabW;
        private int entryW;
        private int entryH;
        private int entryMargin;
        private SegmentMetrics previewExamMetrics;
        private string activeTab = TabNames[0];

        public ExamClockForm()
        {
            // AllPaintingInWmPaint and OptimizedDoubleBuffer make all drawing go through
            // double-buffered user painting, which avoids flicker on a window that is redrawn on
            // each clock tick.
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            UpdateStyles();
            DoubleBuffered = true;
            KeyPreview = true;
            Text = "考试时钟";
            BackColor = Color.Black;
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.Manual;
            ShowInTaskbar = false;
            MinimizeBox = false;
            MaximizeBox = false;

            // baseDir must be set first, because every file path below and PickUpdaterPath are
            // built from it.
            baseDir = AppDomain.CurrentDomain.BaseDirectory;
            settingsPath = Path.Combine(baseDir, "考试时钟设置.txt");
            versionJsonPath = Path.Combine(baseDir, "version.json");
            currentExePath = Application.ExecutablePath;
            pendingUpdatePath = Path.Combine(baseDir, "pending_update.json");
            updateSuccessPath = Path.Combine(baseDir, UPDATE_SUCCESS_FILENAME);
            updaterPath = PickUpdaterPath();
            // The shared font manager is initialized before the form font and the AI input box are
            // created, since both depend on fonts resolved from baseDir.
            SharedFontManager.EnsureInitialized(baseDir);
            Font = SharedFontManager.CreateFont(baseDir, 10.5f, FontStyle.Regular, GraphicsUnit.Point);
            aiInputBox = CreateAiInputBox();
            Controls.Add(aiInputBox);
            coreStatusPath = Path.Combine(baseDir, "core_status.json");
            controlRuntimePath = Path.Combine(baseDir, "control_runtime.json");
            controlSyncStatePath = Path.Combine(baseDir, "control_sync_state.json");
            developerTriggerPath = Path.Combine(baseDir, "developer_trigger.txt");
            appIconPath = Path.Combine(baseDir, "examclock.ico");
            // ApplyAppIcon needs appIconPath and currentExePath, so it runs only after both are
            // assigned.
            ApplyAppIcon();

            // LoadLocalSettings also writes the sanitized settings back to disk, which changes the
            // file's write time. The baseline ticks are read only after that write, so
            // RefreshLocalSettingsIfChanged does not treat the app's own write as an outside
            // change.
            configData = LoadLocalSettings();
            EnsureBuildFeedbackState();
            lastSettingsWriteTicks = GetSettingsWriteTicks();
            fileOffsetSeconds = 0f;
            displayOffsetSeconds = 0f;
            appStartTime = GetNowSeconds();
            // Both windows are measured from appStartTime: a foreground boost for the first 5
            // seconds and brand display for the first 300 seconds (5 minutes).
            startupForegroundBoostUntil = appStartTime + 5d;
            brandVisibleUntil = appStartTime + 300d;

            clockTimer = new Timer();
            clockTimer.Tick += ClockTimer_Tick;
            // This timer works as a one-shot: it stops itself on its first tick and then clears
            // the temporary topmost state about one second after it is started.
            tempTopmostClearTimer = new Timer();
            tempTopmostClearTimer.Interval = 1000;
            tempTopmostClearTimer.Tick += delegate
            {
                tempTopmostClearTimer.Stop();
                ClearTempTopmost();
            };
            // Also a one-shot. It stops before awaiting the startup update-success handler, so a
            // slow await cannot let the handler run again.
            startupTimer = new Timer();
            startupTimer.Interval = 800;
            startupTimer.Tick += async delegate
            {
                startupTimer.Stop();
                await HandleStartupUpdateSuccessAsync();
            };

            BuildMetrics();
            LoadClassislandOffsetOnce();

            Resize += delegate { OnWindowSizeChanged(); };
            MouseDown += ExamClockForm_MouseDown;
            Activated += delegate { HandleWindowActivated(); };
            Deactivate += delegate { HandleWindowDeactivated(); };
            FormClosing += ExamClockForm_FormClosing;
            // Runs only once the window is on screen. It goes full screen, schedules the 800 ms
            // startup check, and forces one clock tick so the first frame is drawn before
            // clockTimer's first interval. The await on time calibration comes last, so
            // calibration does not delay the first paint.
            Shown += async delegate
            {
                EnterFullscreen();
                startupTimer.Start();
                ClockTimer_Tick(this, EventArgs.Empty);
                await SyncTimeCalibrationOnStartupAsync();
            };
        }

        /// <summary>
        /// Divides milliseconds by 1000 to keep fractional seconds, so the 0.75 s and 2 s cache
        /// windows below can be measured.
        /// </summary>
        private double GetNowSeconds()
        {
            return DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() / 1000d;
        }

        private static long GetNowUnixSeconds()
        {
            return DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        }

        /// <summary>
        /// Returns 0 for a blank path, a missing file or any I/O error. Callers therefore treat
        /// "missing" and "unreadable" alike, as the tick value 0.
        /// </summary>
        private static long GetFileWriteTicks(string path)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
                {
                    return 0L;
                }

                return File.GetLastWriteTimeUtc(path).Ticks;
            }
            catch
            {
                return 0L;
            }
        }

        /// <summary>
        /// Gives a string that changes whenever the file's write time changes, but touches the disk
        /// at most once every 0.75 s. Inside that window the cached stamp comes back unchanged.
        /// After it, a changed tick count, or an empty stamp, rebuilds the stamp. For example, a
        /// missing file gives ticks 0, so the stamp becomes missingText. A file written at tick
        /// 638000000000000000 gives that number as invariant-culture text.
        /// </summary>
        private string GetCachedFileWriteStamp(string path, string missingText, ref string cachedStamp, ref long cachedTicks, ref double cachedCheckedAt, double now)
        {
            if (now - cachedCheckedAt < 0.75)
            {
                return cachedStamp;
            }

            cachedCheckedAt = now;
            var ticks = GetFileWriteTicks(path);
            if (ticks != cachedTicks || string.IsNullOrWhiteSpace(cachedStamp))
            {
                cachedTicks = ticks;
                cachedStamp = ticks > 0L
                    ? ticks.ToString(CultureInfo.InvariantCulture)
                    : missingText;
            }

            return cachedStamp;
        }

        /// <summary>
        /// Takes the latest write time across all AI usage storage files, so a change to any one of
        /// them moves the result. If listing the paths throws, the maximum gathered so far is
        /// returned, and that is 0 when the throw happens before any path is read.
        /// </summary>
        private long GetAiUsageStorageTicks()
        {
            var ticks = 0L;
            try
            {
                foreach (var aiPath in AiUsageStore.GetStoragePaths(baseDir))
                {
                    ticks = Math.Max(ticks, GetFileWriteTicks(aiPath));
                }
            }
            catch
            {
            }

            return ticks;
        }

        /// <summary>
        /// Two levels of caching. Within 2 s of the last check the cached snapshot is returned as
        /// is. After that the snapshot is reloaded only if the storage ticks moved or none is
        /// cached. The signature is recomputed together with the snapshot so the two stay paired.
        /// </summary>
        private AiUsageSnapshot GetCachedAiUsageSnapshot(double now)
        {
            if (now - cachedAiUsageCheckedAt < 2d && cachedAiUsageSnapshot != null)
            {
                return cachedAiUsageSnapshot;
            }

            cachedAiUsageCheckedAt = now;
            var ticks = GetAiUsageStorageTicks();
            if (ticks != cachedAiUsageStorageTicks || cachedAiUsageSnapshot == null)
            {
                cachedAiUsageStorageTicks = ticks;
                cachedAiUsageSnapshot = AiUsageStore.LoadSnapshotForDisplay(baseDir, GetCalibratedBaseNow());
                cachedAiUsageSignature = cachedAiUsageSnapshot.ToSignature();
            }

            return cachedAiUsageSnapshot ?? new AiUsageSnapshot();
        }

        /// <summary>
        /// The signature is filled lazily if it is still empty, for example when ToSignature
        /// returned an empty string on the last load.
        /// </summary>
        private string GetCachedAiUsageSignature(double now)
        {
            var snapshot = GetCachedAiUsageSnapshot(now);
            if (string.IsNullOrEmpty(cachedAiUsageSignature))
            {
                cachedAiUsageSignature = snapshot.ToSignature();
            }

            return cachedAiUsageSignature;
        }

        /// <summary>
        /// Any previous header bitmap is disposed first, so repeated calls do not leak GDI handles.
        /// The bitmap is copied into a new Bitmap because the one from ToBitmap is disposed at the
        /// end of its using block. An icon file in the app folder takes priority over the icon of
        /// the executable. Any failure leaves the current window icon and a null header bitmap.
        /// </summary>
        private void ApplyAppIcon()
        {
            try
            {
                if (aboutHeaderBitmap != null)
                {
                    aboutHeaderBitmap.Dispose();
                    aboutHeaderBitmap = null;
                }

                if (File.Exists(appIconPath))
                {
                    Icon = new Icon(appIconPath);
                    using (var appIcon = new Icon(appIconPath, new Size(256, 256)))
                    using (var appBitmap = appIcon.ToBitmap())
                    {
                        aboutHeaderBitmap = new Bitmap(appBitmap);
                    }
                    return;
                }

                var extractedIcon = Icon.ExtractAssociatedIcon(currentExePath);
                if (extractedIcon != null)
                {
                    Icon = extractedIcon;
                    using (var appBitmap = extractedIcon.ToBitmap())
                    {
                        aboutHeaderBitmap = new Bitmap(appBitmap);
                    }
                    return;
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Falls back in three steps: the cached header bitmap, then the window icon, then a dark
        /// box with the text "EC". A failed draw at one step moves on to the next. The finally
        /// block restores the caller's interpolation, pixel-offset and smoothing modes even on the
        /// early return.
        /// </summary>
        private void DrawAboutHeaderIcon(Graphics g, RectangleF rect)
        {
            if (aboutHeaderBitmap != null)
            {
                var oldInterpolation = g.InterpolationMode;
                var oldPixelOffset = g.PixelOffsetMode;
                var oldSmoothing = g.SmoothingMode;
                try
                {
                    g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                    g.PixelOffsetMode = PixelOffsetMode.HighQuality;
                    g.SmoothingMode = SmoothingMode.HighQuality;
                    g.DrawImage(aboutHeaderBitmap, rect);
                    return;
                }
                catch
                {
                }
                finally
                {
                    g.InterpolationMode = oldInterpolation;
                    g.PixelOffsetMode = oldPixelOffset;
                    g.SmoothingMode = oldSmoothing;
                }
            }

            if (Icon != null)
            {
                try
                {
                    g.DrawIcon(Icon, Rectangle.Round(rect));
                    return;
                }
                catch
                {
                }
            }

            using (var fallbackFill = new SolidBrush(Color.FromArgb(18, 18, 18)))
            using (var fallbackOutline = new Pen(Color.FromArgb(46, 46, 46), 1.2f))
            using (var fallbackFont = CreateUiFont(14.5f, FontStyle.Bold, "SimHei"))
            {
                g.FillRectangle(fallbackFill, rect);
                g.DrawRectangle(fallbackOutline, rect.X, rect.Y, rect.Width, rect.Height);
                DrawUiText(g, "EC", fallbackFont, Color.White, rect, CreateUiCenterFlags());
            }
        }

        /// <summary>
        /// Prefers whichever updater file exists, checking the .exe name first. If neither exists,
        /// the .exe path is returned anyway, so callers must check that the file exists before
        /// launching it.
        /// </summary>
        private string PickUpdaterPath()
        {
            var candidates = new[]
            {
                Path.Combine(baseDir, "ExamClock.Updater.exe"),
                Path.Combine(baseDir, "ExamClock.Updater")
            };

            return candidates.FirstOrDefault(File.Exists) ?? candidates[0];
        }

        /// <summary>
        /// When the reader gives null, defaults are used. The model is always reset to "standard"
        /// after sanitizing, and the result is written straight back, so the file on disk always
        /// matches the in-memory copy.
        /// </summary>
        private LocalSettings LoadLocalSettings()
        {
            var local = JsonHelper.ReadFromFile<LocalSettings>(settingsPath) ?? LocalSettings.CreateDefault();

            local.Sanitize();
            local.ai_model = "standard";
            SaveLocalSettings(local);
            return local;
        }

        /// <summary>
        /// Passing null saves the current configData. Passing an object replaces configData first.
        /// The write ticks are refreshed after the write so the change detector ignores this write.
        /// </summary>
        private void SaveLocalSettings(LocalSettings data = null)
        {
            if (data != null)
            {
                configData = data;
            }

            configData.Sanitize();
            JsonHelper.WriteToFile(settingsPath, configData);
            lastSettingsWriteTicks = GetSettingsWriteTicks();
        }

        private long GetSettingsWriteTicks()
        {
            try
            {
                return File.Exists(settingsPath) ? File.GetLastWriteTimeUtc(settingsPath).Ticks : 0L;
            }
            catch
            {
                return 0L;
            }
        }

        /// <summary>
        /// A reload happens only when the file exists and its write time differs from the last
        /// recorded one. The reload saves the file again, which resets the baseline. The offset
        /// file is reread because the settings decide whether that offset is used.
        /// </summary>
        private void RefreshLocalSettingsIfChanged()
        {
            var currentTicks = GetSettingsWriteTicks();
            if (currentTicks <= 0L || currentTicks == lastSettingsWriteTicks)
            {
                return;
            }

            configData = LoadLocalSettings();
            LoadClassislandOffsetOnce();
        }

        /// <summary>
        /// Works on a clone, so runtime overrides never leak into configData or get saved.
        /// Temporary settings are applied first and force_exam_mode second, so the forced exam
        /// theme wins over any temporary theme_mode. Sanitize runs last, so the override values are
        /// sanitized too.
        /// </summary>
        private LocalSettings GetEffectiveLocalSettings(bool refreshRuntime = false)
        {
            var effective = (configData ?? LocalSettings.CreateDefault()).Clone();
            var runtime = GetActiveControlRuntimeState(refreshRuntime);
            if (runtime != null)
            {
                if (runtime.temp_settings != null && runtime.temp_settings.HasAnyValue())
                {
                    runtime.temp_settings.ApplyTo(effective);
                }

                if (runtime.force_exam_mode)
                {
                    effective.theme_mode = "exam";
                }
            }

            effective.Sanitize();
            return effective;
        }

        /// <summary>
        /// Picks the offset in this order. An active runtime manual offset wins, rounded to one
        /// decimal place, so 2.46 becomes 2.5. Next, if external offset use is off, the result is
        /// 0. Next comes a manual offset that was set today. Last comes the offset loaded from
        /// file.
        /// </summary>
        private float GetEffectiveDisplayOffsetSeconds()
        {
            var runtime = GetActiveControlRuntimeState(false);
            if (runtime != null && runtime.temp_settings != null && runtime.temp_settings.manual_broadcast_offset_seconds.HasValue)
            {
                return (float)Math.Round(runtime.temp_settings.manual_broadcast_offset_seconds.Value, 1);
            }

            var local = GetEffectiveLocalSettings(false);
            if (!local.use_classisland_offset)
            {
                return 0f;
            }

            var manual = GetManualBroadcastOffsetSeconds();
            if (HasManualBroadcastOffsetForToday())
            {
                return manual;
            }

            return fileOffsetSeconds;
        }

        /// <summary>
        /// Caches at two levels: within 0.75 s it does not touch the disk; after that it rereads
        /// JSON only when the write ticks changed, unless force is set. The raw state is cached
        /// even when inactive, but only a state that is active at the calibrated base time is
        /// returned, so an expired state reads as null without a reread.
        /// </summary>
        private ControlRuntimeState LoadControlRuntimeState(bool force = false)
        {
            var now = GetNowSeconds();
            var baseNow = GetCalibratedBaseNow();
            if (!force && controlRuntimeCacheLoaded && now - cachedControlRuntimeCheckedAt < 0.75)
            {
                return cachedControlRuntimeState != null && cachedControlRuntimeState.IsActive(baseNow)
                    ? cachedControlRuntimeState
                    : null;
            }

            cachedControlRuntimeCheckedAt = now;
            var writeTicks = GetFileWriteTicks(controlRuntimePath);
            if (controlRuntimeCacheLoaded && writeTicks == cachedControlRuntimeWriteTicks)
            {
                return cachedControlRuntimeState != null && cachedControlRuntimeState.IsActive(baseNow)
                    ? cachedControlRuntimeState
                    : null;
            }

            var state = JsonHelper.ReadFromFile<ControlRuntimeState>(controlRuntimePath);
            cachedControlRuntimeWriteTicks = writeTicks;
            cachedControlRuntimeState = state;
            controlRuntimeCacheLoaded = true;
            return state != null && state.IsActive(baseNow) ? state : null;
        }

        /// <summary>
        /// Unlike the runtime loader this has no time throttle. It checks the write ticks on every
        /// call and rereads only when they differ or nothing is cached. A missing or unreadable
        /// file gives a fresh state, which is then sanitized.
        /// </summary>
        private ControlSyncState LoadControlSyncState()
        {
            var writeTicks = GetFileWriteTicks(controlSyncStatePath);
            if (controlSyncStateCacheLoaded && writeTicks == cachedControlSyncWriteTicks && cachedControlSyncState != null)
            {
                return cachedControlSyncState;
            }

            var state = JsonHelper.ReadFromFile<ControlSyncState>(controlSyncStatePath) ?? new ControlSyncState();
            SanitizeControlSyncState(state);
            cachedControlSyncWriteTicks = writeTicks;
            cachedControlSyncState = state;
            controlSyncStateCacheLoaded = true;
            return state;
        }

        /// <summary>
        /// After the write, the cache takes the saved object and the file's new ticks, so the next
        /// load sees matching ticks and skips rereading the file it just wrote.
        /// </summary>
        private void SaveControlSyncState(ControlSyncState state)
        {
            if (state == null)
            {
                return;
            }

            SanitizeControlSyncState(state);
            JsonHelper.WriteToFile(controlSyncStatePath, state);
            cachedControlSyncState = state;
            cachedControlSyncWriteTicks = GetFileWriteTicks(controlSyncStatePath);
            controlSyncStateCacheLoaded = true;
        }

        /// <summary>
        /// Deletes the file, ignoring errors, and resets every runtime cache field to its first-use
        /// sentinel. The next lookup therefore rereads from disk whether or not the delete worked.
        /// </summary>
        private void ClearControlRuntimeState()
        {
            try
            {
                if (File.Exists(controlRuntimePath))
                {
                    File.Delete(controlRuntimePath);
                }
            }
            catch
            {
            }

            currentControlRuntime = null;
            cachedControlRuntimeState = null;
            cachedControlRuntimeWriteTicks = long.MinValue;
            cachedControlRuntimeCheckedAt = -1000d;
            controlRuntimeCacheLoaded = false;
            cachedControlRuntimeWriteStamp = string.Empty;
            cachedControlRuntimeStampTicks = long.MinValue;
            cachedControlRuntimeStampCheckedAt = -1000d;
        }

        private bool IsStrictRuntimeActive(bool refresh = false)
        {
            var runtime = GetActiveControlRuntimeState(refresh);
            return runtime != null && runtime.strict_mode;
        }

        private bool IsForegroundManagedRuntimeActive(bool refresh = false)
        {
            var runtime = GetActiveControlRuntimeState(refresh);
            return runtime != null && runtime.foreground_mode;
        }

        /// <summary>
        /// Returns false while any dialog, overlay or input is active. For example, with the
        /// settings panel open, the toggle is not even checked.
        /// </summary>
        private bool IsEnhancedForegroundEffective()
        {
            if (dialogForegroundSuppressionDepth > 0 ||
                settingsVisible ||
                broadcastHelpVisible ||
                aiHelpVisible ||
                aiModelMenuVisible ||
                aiInputFocused ||
                floatingNumpadVisible)
            {
                return false;
            }

            return IsEnhancedForegroundToggleOn();
        }

        private bool IsEnhancedForegroundToggleOn()
        {
            return IsForegroundManagedRuntimeActive(false) || GetEffectiveLocalSettings(false).enhanced_foreground;
        }

        private bool ShouldPauseForegroundManagement()
        {
            return dialogForegroundSuppressionDepth > 0 ||
                settingsVisible ||
                broadcastHelpVisible ||
                aiHelpVisible ||
                aiModelMenuVisible ||
                aiInputFocused ||
                floatingNumpadVisible;
        }

        private bool IsSeewoGuardEffective()
        {
            return IsForegroundManagedRuntimeActive(false) || GetEffectiveLocalSettings(false).prevent_seewo_screensaver;
        }

        /// <summary>
        /// Reloads when asked, when nothing is held, when the held state is no longer active, or
        /// when 0.75 s have passed since the last runtime check. The loader's own throttle and tick
        /// check keep most of these reloads off the disk. A null return means no active runtime
        /// control.
        /// </summary>
        private ControlRuntimeState GetActiveControlRuntimeState(bool refresh = false)
        {
            if (refresh || currentControlRuntime == null || !currentControlRuntime.IsActive(GetCalibratedBaseNow()) ||
                GetNowSeconds() - cachedControlRuntimeCheckedAt >= 0.75)
            {
                currentControlRuntime = LoadControlRuntimeState(refresh);
            }

            return currentControlRuntime;
        }

        /// <summary>
        /// A missing or invalid code is replaced by a freshly generated one. The settings are saved
        /// only when the normalized code differs from the stored one other than by letter case.
        /// After the first save the code stays stable, since later calls find it already stored.
        /// </summary>
        private string GetDisplayDeviceCode()
        {
            var normalized = DeviceCodeHelper.NormalizeExisting(configData.device_code);
            if (string.IsNullOrWhiteSpace(normalized))
            {
                normalized = DeviceCodeHelper.Generate();
            }

            if (!string.Equals(configData.device_code, normalized, StringComparison.OrdinalIgnoreCase))
            {
                configData.device_code = normalized;
                SaveLocalSettings();
            }

            return normalized;
        }

        private static bool IsDeveloperControlTimeNo(int timeNo)
        {
            return timeNo >= DeveloperControlTimeNoBase;
        }

        /// <summary>
        /// A last-executed number in the developer range is reset to 0, so developer-triggered
        /// numbers are never kept as the last executed normal number. A null action list becomes
        /// empty, so callers can enumerate it without null checks.
        /// </summary>
        private static void SanitizeControlSyncState(ControlSyncState state)
        {
            if (state == null)
            {
                return;
            }

            if (state.last_executed_time_no >= DeveloperControlTimeNoBase)
            {
                state.last_executed_time_no = 0;
            }

            if (state.pending_time_actions == null)
            {
                state.pending_time_actions = new List<ControlTimeAction>();
            }
        }

        private string FormatControlSummaryValue(int value, string emptyText)
        {
            return value > 0 ? value.ToString() : emptyText;
        }

        /// <summary>
        /// Lists pending time numbers, excluding non-positive ones and the one currently active,
        /// with duplicates removed and in ascending order. For example, pending 5, 3, 3, 0, 7 with
        /// active 7 gives "3、5". More than six numbers show the first six followed by " 等".
        /// </summary>
        private string FormatPendingTimeNos(ControlSyncState syncState, ControlRuntimeState runtime)
        {
            var activeTimeNo = runtime != null ? runtime.active_time_no : 0;
            var pendingTimeNos = (syncState != null && syncState.pending_time_actions != null
                    ? syncState.pending_time_actions
                    : new List<ControlTimeAction>())
                .Where(item => item != null && item.time_no > 0 && item.time_no != activeTimeNo)
                .Select(item => item.time_no)
                .Distinct()
                .OrderBy(item => item)
                .ToList();

            if (!pendingTimeNos.Any())
            {
                return "无";
            }

            if (pendingTimeNos.Count <= 6)
            {
                return string.Join("、", pendingTimeNos);
            }

            return string.Join("、", pendingTimeNos.Take(6)) + " 等";
        }

        /// <summary>
        /// Null or blank entries are dropped and the rest trimmed, then deduplicated
        /// case-insensitively, keeping the first spelling. So " A" and "a" give only "A".
        /// </summary>
        private List<string> GetVisiblePolicyGroups()
        {
            return (configData.policy_groups ?? new List<string>())
                .Where(item => !string.IsNullOrWhiteSpace(item))
                .Select(item => item.Trim())
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
        }

        /// <summary>
        /// The effective set always holds "全部" and this device's code besides the chosen groups.
        /// Matching is case-insensitive. Calling it can persist a newly generated device code
        /// through GetDisplayDeviceCode.
        /// </summary>
        private HashSet<string> GetEffectivePolicyGroups()
        {
            var result = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            {
                "全部",
                GetDisplayDeviceCode()
            };

            foreach (var item in GetVisiblePolicyGroups())
            {
                result.Add(item);
            }

            return result;
        }

        /// <summary>
        /// Any network or decoding failure leaves raw null, which the parser turns into an empty
        /// list, so callers only need to handle an empty result.
        /// </summary>
        private List<string> LoadAvailableGroupNames()
        {
            string raw = null;
            try
            {
                using (var webClient = new WebClient())
                {
                    webClient.Encoding = Encoding.UTF8;
                    raw = webClient.DownloadString(GROUP_JSON_URL);
                }
            }
            catch
            {
            }

            return ParseGroupNamesFromJson(raw);
        }

        /// <summary>
        /// Each value gathered by CollectGroupValues is converted to text and trimmed, and blanks
        /// are skipped. A JSON error keeps whatever was gathered before it. "全部" is excluded
        /// because GetEffectivePolicyGroups always adds it. Names are then deduplicated
        /// case-insensitively and sorted by the current culture.
        /// </summary>
        private List<string> ParseGroupNamesFromJson(string raw)
        {
            var values = new List<string>();
            if (string.IsNullOrWhiteSpace(raw))
            {
                return values;
            }

            try
            {
                var serializer = new JavaScriptSerializer();
                var root = serializer.DeserializeObject(raw);
                var flat = new List<object>();
                CollectGroupValues(root, flat);
                foreach (var groupValue in flat)
                {
                    var text = Convert.ToString(groupValue) ?? string.Empty;
                    if (!string.IsNullOrWhiteSpace(text))
                    {
                        values.Add(text.Trim());
                    }
                }
            }
            catch
            {
            }

            return values
                .Where(item => !string.IsNullOrWhiteSpace(item) && !string.Equals(item, "全部", StringComparison.OrdinalIgnoreCase))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(item => item, StringComparer.CurrentCulture)
                .ToList();
        }

        /// <summary>
        /// Reads only one level. For a top-level object, each property whose value is an array
        /// contributes its items, and other property values are ignored. A top-level array
        /// contributes its items directly. For example, {"a":["x","y"],"b":"z"} gives x and y.
        /// Deeper nesting is not walked.
        /// </summary>
        private void CollectGroupValues(object node, List<object> output)
        {
            var dict = node as Dictionary<string, object>;
            if (dict != null)
            {
                foreach (var kv in dict)
                {
                    if (kv.Value is object[])
                    {
                        output.AddRange((object[])kv.Value);
                    }
                }
                return;
            }

            var arr = node as object[];
            if (arr != null)
            {
                output.AddRange(arr);
            }
        }

        /// <summary>
        /// State 1 means groups were already chosen, so the dialog opens only once.
        /// </summary>
        private void HandleConfigurePolicyGroups()
        {
            if (configData.group_policy_state == 1)
            {
                return;
            }

            List<string> available;
            try
            {
                available = LoadAvailableGroupNames();
            }
            catch
            {
                available = new List<string>();
            }

            if (available.Count == 0)
            {
                ShowProtectedMessageBox(
                    "未能获取可选组策略。",
                    "组策略",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error);
                return;
            }

            // Topmost is suspended, and foreground handling suppressed for the dialog's lifetime,
            // so the full-screen clock does not cover the selection dialog.
            SuspendTopmostTemporarily(90);
            List<string> selected;
            using (EnterDialogForegroundSuppression())
            {
                selected = PromptDialogs.ShowGroupSelection(this, "组策略", available, GetVisiblePolicyGroups());
            }

            // Zeroing the last force time means the following MaybeForceTopmost call sees no
            // recent forced topmost as it restores the clock over other windows after the dialog
            // closes.
            lastForceTopmostTime = 0d;
            MaybeForceTopmost(GetNowSeconds());
            if (selected == null)
            {
                // Treated as no selection: keep visible options unchanged.
                return;
            }

            // Setting state 1 and saving together stops the dialog from offering itself again on
            // later calls.
            configData.policy_groups = selected;
            configData.group_policy_state = 1;
            SaveLocalSettings();
            RequestRedraw(true);
        }

        /// <summary>
        /// State 0 always shows the setup prompt. With no groups left, state 2 also shows the
        /// prompt and other states show the "no custom group" text. Otherwise the groups are joined
        /// with "、".
        /// </summary>
        private string GetPolicyGroupDisplayText()
        {
            var groups = GetVisiblePolicyGroups();
            if (configData.group_policy_state == 0)
            {
                return "点击设置组策略";
            }

            if (groups.Count == 0)
            {
                return configData.group_policy_state == 2 ? "点击设置组策略" : "未设置自定义组";
            }

            return string.Join("、", groups);
        }
    }
}
