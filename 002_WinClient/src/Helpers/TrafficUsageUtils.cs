/*
 * Formats byte counts and converts them to gigabytes. Every unit is decimal, using powers of 1000.
 */
using System;

namespace WinClient.Helpers {
    public static class TrafficUsageUtils {
        public const int KILOBYTE = 1000;
        public const int MEGABYTE = KILOBYTE * 1000;
        public const int GIGABYTE = MEGABYTE * 1000;

        public static string GetBytesString(long bytes) {
            var suffix = new[] { "B", "KB", "MB", "GB", "TB" };

            int i;
            double size = bytes;

            // Divides by 1000 until below 1000 or at TB. For example, 1,500,000 gives 1500 then
            // 1.5 and stops at "1.5 MB". Values of 1000 TB or more stay in TB.
            for (i = 0; i < suffix.Length - 1 && bytes >= KILOBYTE; i++, bytes /= KILOBYTE) {
                size = (double)bytes / KILOBYTE;
            }

            return $"{size:0.##} {suffix[i]}";
        }

        public static double GetGigabytes(long bytes) {
            return (double)bytes / GIGABYTE;
        }

        /// <summary>
        /// Whole gigabytes left, with a tenths fraction of 0.6 or more rounded up. Any remainder of
        /// at least 1000 bytes below 1 GB counts as 1. Usage above the total gives zero or a
        /// negative count.
        /// </summary>
        public static int GetGigabytesLeft(long trafficUsage, long trafficTotal) {
            const double mb600 = MEGABYTE * 600;
            var diff = (trafficTotal - trafficUsage) / (double)GIGABYTE;
            // Truncates to six decimal places of a gigabyte, which is whole kilobytes. Under 1000
            // bytes left therefore becomes 0.
            var truncated = Math.Truncate(diff * MEGABYTE) / MEGABYTE;
            var truncatedToTenths = Math.Truncate(diff * 10) / 10;

            var fractionBytes = truncatedToTenths * GIGABYTE - Math.Truncate(truncatedToTenths) * GIGABYTE;

            var gb = (int)Math.Truncate(truncatedToTenths);

            // For example, 2.75 GB left truncates to 2.7. Its fraction of 700,000,000 bytes
            // reaches 600,000,000, so 3 is returned, whereas 2.4 GB returns 2.
            if (fractionBytes - mb600 >= 0) {
                return gb + 1;
            }

            if (gb == 0 && truncated > 0) {
                return gb + 1;
            }

            return gb;
        }

    }
}
