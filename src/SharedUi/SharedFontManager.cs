/*
 * Chooses UI fonts so that Chinese text renders even when the requested family is missing. The
 * first call to any method reads the installed families once, under a lock. It picks the first
 * installed entry of ChineseFamilies as the fallback, or the generic sans-serif family when none
 * of them is installed.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Text;
using System.Linq;

namespace ExamClock.SharedUi
{
    /// <summary>
    /// 统一创建界面字体：所要的字体没有安装时，改用一款能显示中文的字体。
    /// </summary>
    public static class SharedFontManager
    {
        private static readonly string[] ChineseFamilies =
        {
            "SimHei", "Microsoft YaHei", "WenQuanYi Zen Hei", "WenQuanYi Micro Hei", "Noto Sans CJK SC", "Source Han Sans SC", "Droid Sans Fallback", "AR PL UMing CN"
        };

        private static readonly object SyncRoot = new object();
        private static HashSet<string> installedFamilies;
        private static string uiFamily;

        public static void EnsureInitialized(string baseDir)
        {
            lock (SyncRoot)
            {
                // Once set, installedFamilies is never replaced, so later calls return at once.
                if (installedFamilies != null)
                {
                    return;
                }

                using (var fonts = new InstalledFontCollection())
                {
                    installedFamilies = new HashSet<string>(fonts.Families.Select(item => item.Name), StringComparer.OrdinalIgnoreCase);
                }
                uiFamily = ChineseFamilies.FirstOrDefault(installedFamilies.Contains) ?? FontFamily.GenericSansSerif.Name;
            }
        }

        public static Font CreateFont(string baseDir, float size, FontStyle style, GraphicsUnit unit, string family = "SimHei")
        {
            EnsureInitialized(baseDir);
            // The check ignores case; because SimHei heads the fallback list, the default family
            // always resolves to the same name as uiFamily.
            string name = !string.IsNullOrWhiteSpace(family) && installedFamilies.Contains(family) ? family : uiFamily;
            // Each call returns a new Font, which the caller owns.
            return new Font(name, size, style, unit);
        }

        public static string GetCurrentFontDisplayName(string baseDir)
        {
            EnsureInitialized(baseDir);
            return uiFamily;
        }
    }
}
