/*
 * Holds the clock's local settings, whose property names are also the JSON keys, and brings loaded
 * or default values into known ranges. CreateDefault fills in a few defaults and runs Sanitize.
 * Sanitize maps text choices to allowed values, reformats the time and the date, makes sure there
 * is a valid device code, replaces nulls and clamps numbers. Clone gives a copy whose group list
 * can be changed without touching the original.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace ExamClock.SharedCore
{
    /// <summary>
    /// 考试时钟设置.txt 的内容。
    /// </summary>
    public sealed class LocalSettings
    {
        public string ai_model { get; set; }
        public string theme_mode { get; set; }
        public string normal_mode_size { get; set; }
        public string scheduled_shutdown_time { get; set; }
        public string device_code { get; set; }
        public string classisland_settings_path { get; set; }
        public string ntp_server { get; set; }
        public string update_channel { get; set; }
        public string manual_broadcast_date { get; set; }
        public string manual_broadcast_time { get; set; }
        public string last_ntp_sync_server { get; set; }
        public int smart_start_reference_level { get; set; }
        public int group_policy_state { get; set; }
        public int feedback_clicked_build { get; set; }
        public int build_first_seen_build { get; set; }
        public int last_executed_time_no { get; set; }
        public bool smart_start_quiet_morning { get; set; }
        public bool smart_start_quiet_evening { get; set; }
        public bool enhanced_foreground { get; set; }
        public bool immersive_display { get; set; }
        public bool prevent_seewo_screensaver { get; set; }
        public bool use_classisland_offset { get; set; }
        public bool time_calibration_enabled { get; set; }
        public List<string> policy_groups { get; set; }
        public long last_update_check_ts { get; set; }
        public long build_first_seen_ts { get; set; }
        public long last_ntp_sync_utc_ms { get; set; }
        public long last_ntp_sync_local_utc_ms { get; set; }
        public float manual_broadcast_offset_seconds { get; set; }

        /// <summary>
        /// Sanitize also generates a fresh device code here, so each default object gets its own.
        /// </summary>
        public static LocalSettings CreateDefault()
        {
            var settings = new LocalSettings
            {
                ai_model = "standard",
                theme_mode = "exam",
                normal_mode_size = "medium",
                update_channel = "release",
                smart_start_reference_level = 1,
                prevent_seewo_screensaver = true
            };
            settings.Sanitize();
            return settings;
        }

        public void Sanitize()
        {
            // The first option listed is the fallback for any value that is not recognised.
            ai_model = OneOf(ai_model, "standard", "mini", "pro");
            theme_mode = OneOf(theme_mode, "exam", "normal");
            normal_mode_size = OneOf(normal_mode_size, "medium", "small", "large");
            update_channel = OneOf(update_channel, "release", "beta");

            DateTime parsed;
            // Accepts one- or two-digit hours and minutes and stores them zero-padded, e.g. "7:5"
            // becomes "07:05"; a value that does not parse, such as "25:00", is cleared.
            scheduled_shutdown_time = DateTime.TryParseExact((scheduled_shutdown_time ?? string.Empty).Trim(), new[] { "H:m", "HH:mm" }, CultureInfo.InvariantCulture, DateTimeStyles.None, out parsed)
                ? parsed.ToString("HH:mm", CultureInfo.InvariantCulture)
                : string.Empty;
            // Only the exact yyyy-MM-dd form is kept; anything else clears the date.
            manual_broadcast_date = DateTime.TryParseExact((manual_broadcast_date ?? string.Empty).Trim(), "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out parsed)
                ? parsed.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)
                : string.Empty;

            // A missing or invalid code is replaced by a newly generated one, so after Sanitize
            // device_code is never empty.
            device_code = DeviceCodeHelper.NormalizeExisting(device_code);
            if (device_code.Length == 0)
            {
                device_code = DeviceCodeHelper.Generate();
            }

            classisland_settings_path = (classisland_settings_path ?? string.Empty).Trim();
            ntp_server = (ntp_server ?? string.Empty).Trim();
            manual_broadcast_time = (manual_broadcast_time ?? string.Empty).Trim();
            last_ntp_sync_server = last_ntp_sync_server ?? string.Empty;
            policy_groups = policy_groups ?? new List<string>();

            // Valid levels are 0 to 3; anything else goes back to the default of 1.
            if (smart_start_reference_level < 0 || smart_start_reference_level > 3)
            {
                smart_start_reference_level = 1;
            }
            // Valid states are 0 to 2; anything else becomes 0.
            if (group_policy_state < 0 || group_policy_state > 2)
            {
                group_policy_state = 0;
            }

            // Counters and timestamps cannot be negative, e.g. -5 becomes 0.
            feedback_clicked_build = Math.Max(0, feedback_clicked_build);
            build_first_seen_build = Math.Max(0, build_first_seen_build);
            last_executed_time_no = Math.Max(0, last_executed_time_no);
            last_update_check_ts = Math.Max(0L, last_update_check_ts);
            build_first_seen_ts = Math.Max(0L, build_first_seen_ts);
            last_ntp_sync_utc_ms = Math.Max(0L, last_ntp_sync_utc_ms);
            last_ntp_sync_local_utc_ms = Math.Max(0L, last_ntp_sync_local_utc_ms);

            // Infinity also fails the 200-second bound, so both it and NaN reset to 0.
            if (float.IsNaN(manual_broadcast_offset_seconds) || Math.Abs(manual_broadcast_offset_seconds) > 200f)
            {
                manual_broadcast_offset_seconds = 0f;
            }
            // Keeps one decimal, e.g. 12.34 becomes 12.3.
            manual_broadcast_offset_seconds = (float)Math.Round(manual_broadcast_offset_seconds, 1);
        }

        public LocalSettings Clone()
        {
            // MemberwiseClone copies every field, and strings cannot be changed in place, so only
            // the list needs its own copy.
            var copy = (LocalSettings)MemberwiseClone();
            copy.policy_groups = policy_groups == null ? null : new List<string>(policy_groups);
            return copy;
        }

        private static string OneOf(string value, string fallback, params string[] others)
        {
            string normalized = (value ?? string.Empty).Trim().ToLowerInvariant();
            // Compared after trimming and lowercasing, e.g. " Pro " gives "pro" and "ultra" gives
            // the fallback "standard".
            return normalized == fallback || others.Contains(normalized) ? normalized : fallback;
        }
    }
}
