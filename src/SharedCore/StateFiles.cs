/*
 * Defines the shapes of the JSON state files that the clock and its Core program share; the
 * property names are used as the JSON keys. ControlSettingsPatch carries optional overrides from a
 * control message. It can be applied onto a LocalSettings or turned into a signature string.
 * ControlRuntimeState decides whether the running message still applies by comparing a Unix time
 * with active_until_ts.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace ExamClock.SharedCore
{
    /// <summary>
    /// 集控消息附带的临时设置；null 表示未设置。
    /// </summary>
    public sealed class ControlSettingsPatch
    {
        public string theme_mode { get; set; }
        public string normal_mode_size { get; set; }
        public bool? enhanced_foreground { get; set; }
        public bool? prevent_seewo_screensaver { get; set; }
        public bool? immersive_display { get; set; }
        public bool? use_classisland_offset { get; set; }
        public double? manual_broadcast_offset_seconds { get; set; }

        /// <summary>
        /// True when at least one of the seven fields is set; an empty string counts as set.
        /// </summary>
        public bool HasAnyValue()
        {
            return theme_mode != null || normal_mode_size != null || enhanced_foreground.HasValue || prevent_seewo_screensaver.HasValue
                || immersive_display.HasValue || use_classisland_offset.HasValue || manual_broadcast_offset_seconds.HasValue;
        }

        /// <summary>
        /// Each non-null value from theme_mode through use_classisland_offset overwrites the
        /// matching setting as given; null leaves that setting as it was.
        /// </summary>
        public void ApplyTo(LocalSettings settings)
        {
            if (settings == null)
            {
                return;
            }

            settings.theme_mode = theme_mode ?? settings.theme_mode;
            settings.normal_mode_size = normal_mode_size ?? settings.normal_mode_size;
            settings.enhanced_foreground = enhanced_foreground ?? settings.enhanced_foreground;
            settings.prevent_seewo_screensaver = prevent_seewo_screensaver ?? settings.prevent_seewo_screensaver;
            settings.immersive_display = immersive_display ?? settings.immersive_display;
            settings.use_classisland_offset = use_classisland_offset ?? settings.use_classisland_offset;
        }

        /// <summary>
        /// Values joined with commas, bools as True or False and the offset with one decimal; e.g.
        /// theme_mode "exam", enhanced_foreground true and offset 2 give "exam,,True,,,,2.0".
        /// </summary>
        public string ToSignature()
        {
            return string.Join(",", new object[]
            {
                theme_mode, normal_mode_size, enhanced_foreground, prevent_seewo_screensaver, immersive_display, use_classisland_offset,
                manual_broadcast_offset_seconds.HasValue ? manual_broadcast_offset_seconds.Value.ToString("0.0", CultureInfo.InvariantCulture) : null
            });
        }
    }

    /// <summary>
    /// control_runtime.json：正在执行的集控消息。
    /// </summary>
    public sealed class ControlRuntimeState
    {
        public int message_number { get; set; }
        public int active_time_no { get; set; }
        public string display_title { get; set; }
        public List<string> footer_lines { get; set; }
        public ControlSettingsPatch temp_settings { get; set; }
        public string control_mode { get; set; }
        public bool foreground_mode { get; set; }
        public bool strict_mode { get; set; }
        public bool force_exam_mode { get; set; }
        /// <summary>
        /// Unix time in seconds up to which the message applies.
        /// </summary>
        public long active_until_ts { get; set; }

        public bool IsActive(DateTime baseNow)
        {
            // 校准后的时间是不带时区的北京时间；未校准时为本机时间。
            var now = baseNow.Kind == DateTimeKind.Unspecified
                ? new DateTimeOffset(baseNow, TimeSpan.FromHours(8))
                : new DateTimeOffset(baseNow);
            // Active strictly before active_until_ts; e.g. an unspecified 08:00 counts as 00:00
            // UTC, and an active_until_ts of 0 is never active for any time after 1970.
            return now.ToUnixTimeSeconds() < active_until_ts;
        }
    }

    /// <summary>
    /// control_sync_state.json：Core 拉取集控信息的状态。
    /// </summary>
    public sealed class ControlSyncState
    {
        public int latest_message_number { get; set; }
        public int last_executed_time_no { get; set; }
        public List<ControlTimeAction> pending_time_actions { get; set; }
        public bool last_fetch_success { get; set; }
    }

    public sealed class ControlTimeAction
    {
        public int time_no { get; set; }
    }

    /// <summary>
    /// core_status.json：Core 的部署状态（green/red/其他）。
    /// </summary>
    public sealed class CoreDeploymentStatusInfo
    {
        public string status { get; set; }
        public string status_text { get; set; }
        public bool pending_validation { get; set; }
    }

    /// <summary>
    /// pending_update.json：更新程序已准备好的更新；files 为空表示没有可用更新。
    /// </summary>
    public sealed class PendingUpdateInfo
    {
        public List<string> files { get; set; }
        public string version_label { get; set; }
        public string short_version { get; set; }
        public string update_message { get; set; }
        public string defer_until_date { get; set; }
    }

    /// <summary>
    /// update_success.json：更新完成后下次启动时提示一次。
    /// </summary>
    public sealed class AppliedUpdateInfo
    {
        public string update_message { get; set; }
    }
}
