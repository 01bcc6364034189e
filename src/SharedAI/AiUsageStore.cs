/*
 * Tracks weekly use of the limited assistant tiers in ai_usage.json: 100 standard and 20 pro
 * requests, with no limit for mini. Each read works out the Monday that starts the current local
 * week and discards a stored record from any other week, so counts reset on Monday with no
 * separate job. TryReserveModel checks the limit and, if there is room, increments the count and
 * writes it before returning. LoadSnapshotForDisplay only reads. Both report remaining counts
 * through AiUsageSnapshot.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using ExamClock.SharedCore;

namespace ExamClock.SharedAI
{
    /// <summary>
    /// 本周剩余额度：小L帮帮1.5 每周100次，Pro 每周20次，mini 不限量。
    /// </summary>
    public sealed class AiUsageSnapshot
    {
        public const int StandardWeeklyLimit = 100;
        public const int ProWeeklyLimit = 20;

        /// <summary>
        /// A new snapshot starts full; ToSnapshot overwrites both values.
        /// </summary>
        public int StandardRemaining { get; set; } = StandardWeeklyLimit;
        public int ProRemaining { get; set; } = ProWeeklyLimit;

        public string ToSignature()
        {
            // E.g. "100/20" for a week with no use yet.
            return StandardRemaining.ToString(CultureInfo.InvariantCulture) + "/" + ProRemaining.ToString(CultureInfo.InvariantCulture);
        }
    }

    public sealed class AiQuotaReservation
    {
        public bool Success { get; set; }
        public string ErrorMessage { get; set; }
        public string Tier { get; set; }
        public AiUsageSnapshot Snapshot { get; set; }
    }

    /// <summary>
    /// ai_usage.json：本周（周一起）各模型已用次数。
    /// </summary>
    public sealed class AiUsageRecord
    {
        /// <summary>
        /// Monday of the stored week as yyyy-MM-dd; the property names are the JSON keys.
        /// </summary>
        public string week_start { get; set; }
        public int standard_used { get; set; }
        public int pro_used { get; set; }
    }

    public static class AiUsageStore
    {
        private const string UsageFileName = "ai_usage.json";
        private static readonly object SyncRoot = new object();

        public static IEnumerable<string> GetStoragePaths(string baseDir)
        {
            return new[] { UsagePath(baseDir) };
        }

        public static AiUsageSnapshot LoadSnapshotForDisplay(string baseDir, DateTime now)
        {
            return ToSnapshot(LoadRecord(baseDir, now));
        }

        public static AiQuotaReservation TryReserveModel(string baseDir, string tier)
        {
            // Case and spaces are ignored, and an unknown or null tier counts as standard, e.g. "
            // PRO " becomes pro and "gpt" becomes standard.
            string normalized = (tier ?? string.Empty).Trim().ToLowerInvariant();
            if (normalized != "mini" && normalized != "pro")
            {
                normalized = "standard";
            }

            // The lock makes load, check, increment and write one step for callers in this
            // process.
            lock (SyncRoot)
            {
                AiUsageRecord record = LoadRecord(baseDir, DateTime.Now);
                // mini is never counted, so the file is not touched for it.
                if (normalized != "mini")
                {
                    bool pro = normalized == "pro";
                    int used = pro ? record.pro_used : record.standard_used;
                    // A count at or above the limit is refused: pro_used 20 fails, while 19 passes
                    // and becomes 20.
                    if (used >= (pro ? AiUsageSnapshot.ProWeeklyLimit : AiUsageSnapshot.StandardWeeklyLimit))
                    {
                        return new AiQuotaReservation
                        {
                            Success = false,
                            Tier = normalized,
                            Snapshot = ToSnapshot(record),
                            ErrorMessage = pro
                                ? "小L帮帮1.5 Pro本周20次额度已用完，下周一恢复，可先切换其他模型。"
                                : "小L帮帮1.5本周100次额度已用完，下周一恢复，可先切换mini模型。"
                        };
                    }

                    if (pro)
                    {
                        record.pro_used++;
                    }
                    else
                    {
                        record.standard_used++;
                    }
                    // The increment is saved before Success is returned, so the use is already
                    // counted by the time the caller acts on it.
                    JsonHelper.WriteToFile(UsagePath(baseDir), record);
                }

                return new AiQuotaReservation { Success = true, Tier = normalized, Snapshot = ToSnapshot(record) };
            }
        }

        private static string UsagePath(string baseDir)
        {
            return Path.Combine(baseDir, UsageFileName);
        }

        private static AiUsageRecord LoadRecord(string baseDir, DateTime now)
        {
            DateTime day = now.Date;
            // Steps back to Monday: DayOfWeek runs from Sunday 0 to Saturday 6, so Wednesday (3)
            // goes back (3+6)%7 = 2 days and Sunday (0) goes back 6.
            string weekStart = day.AddDays(-(((int)day.DayOfWeek + 6) % 7)).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            AiUsageRecord record = JsonHelper.ReadFromFile<AiUsageRecord>(UsagePath(baseDir));
            // A missing, unreadable or older-week file gives zero counts; that fresh record is
            // only written when a reservation succeeds.
            return record != null && record.week_start == weekStart ? record : new AiUsageRecord { week_start = weekStart };
        }

        private static AiUsageSnapshot ToSnapshot(AiUsageRecord record)
        {
            // Clamped at zero, so a hand-edited pro_used of 25 shows 0 remaining, not -5.
            return new AiUsageSnapshot
            {
                StandardRemaining = Math.Max(0, AiUsageSnapshot.StandardWeeklyLimit - record.standard_used),
                ProRemaining = Math.Max(0, AiUsageSnapshot.ProWeeklyLimit - record.pro_used)
            };
        }
    }
}
