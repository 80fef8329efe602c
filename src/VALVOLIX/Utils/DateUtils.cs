/*
 * Formats a duration in seconds as a short clock string, optionally with hundredths, and can tint
 * the hundredths with a rich-text color.
 */
using System;

namespace VALVOLIX.Utils {
    public static class DateUtils {
        public static string SecondsToString(float seconds) {
            TimeSpan time = TimeSpan.FromSeconds(seconds);
            if(time.TotalHours > 24) {
                // Above 24 total hours only the whole hour count is shown, e.g. ">30 hrs".
                return $">{(int)time.TotalHours} hrs";
            } else if(time.Hours > 0) {
                // 3725 seconds gives "01:02:05", 65 gives "01:05" and 5 gives "05".
                return time.ToString(@"hh\:mm\:ss");
            } else if(time.Minutes > 0) {
                return time.ToString(@"mm\:ss");
            }
            return time.ToString("ss");
        }

        public static string SecondsToStringWithMilliseconds(float seconds) {
            TimeSpan time = TimeSpan.FromSeconds(seconds);
            if(time.TotalHours > 24) {
                return $">{(int)time.TotalHours} hrs";
            } else if(time.Hours > 0) {
                return time.ToString(@"hh\:mm\:ss\.ff");
            } else if(time.Minutes > 0) {
                return time.ToString(@"mm\:ss\.ff");
            }
            return time.ToString("ss\\.ff");
        }

        public static string SecondsToStringWithMillisecondsColor(float seconds, uint msColor = 0xC5C5C5) {
            var str = SecondsToStringWithMilliseconds(seconds);
            var parts = str.Split('.');
            // 65.25 seconds gives "01:05" plus a colored ".25"; strings without a dot, such as
            // ">30 hrs", come back uncolored.
            if(parts.Length == 2) {
                str = parts[0] + ColorUtils.RichTextColorWrap("." + parts[1], msColor);
            }
            return str;
        }
    }
}
