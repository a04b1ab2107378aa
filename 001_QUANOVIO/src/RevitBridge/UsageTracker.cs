using System;
using System.Globalization;
using Microsoft.Win32;

namespace RevitBridge
{
    /// <summary>
    /// Token counts by kind.
    /// </summary>
    internal struct TokenUsage
    {
        public int InputTokens, OutputTokens, CacheWriteTokens, CacheReadTokens;
        /// <summary>
        /// Plain sum of the four counters, with no weighting.
        /// </summary>
        public int Total { get { return InputTokens + OutputTokens + CacheWriteTokens + CacheReadTokens; } }

        /// <summary>Input-side tokens in uncached-input-equivalent units for billing.</summary>
        public double BilledInput
        {
            // Cache writes cost 1.25x and cache reads 0.10x of uncached input.
            get { return InputTokens + CacheWriteTokens * 1.25 + CacheReadTokens * 0.10; }
        }
    }

    /// <summary>Daily/total ledger for COMBINED token use, persisted under the bridge registry key.</summary>
    internal static class UsageTracker
    {
        private const string RegistryPath = "Software\\QUANOVIO\\AiConnect";

        // Price points in dollars per million tokens.
        private const double InputPrice = 3.0;
        private const double OutputPrice = 15.0;

        public static double PendingCost;

        /// <summary>
        /// A stale day stamp reads as 0 but writes nothing; the reset happens in RecordUsage.
        /// </summary>
        public static long TodayTokens { get { return DateStamp() == Stamp(Resources.Strings.kP()) ? GetLong(Resources.Strings.kp()) : 0; } }
        public static long TotalTokens { get { return GetLong(Resources.Strings.kQ()); } }

        public static void RecordUsage(TokenUsage d)
        {
            string today = DateStamp();
            // The day counter restarts whenever the stored stamp is not today.
            long day = Stamp(Resources.Strings.kP()) == today ? GetLong(Resources.Strings.kp()) : 0;
            SetStamp(Resources.Strings.kP(), today);
            SetLong(Resources.Strings.kp(), day + d.Total);
            SetLong(Resources.Strings.kQ(), GetLong(Resources.Strings.kQ()) + d.Total);
            // A CLI run's own reported cost (PendingCost) is recorded in place of the fixed-price
            // estimate, once.
            double cost = PendingCost > 0 ? PendingCost : ComputeCost(d);
            PendingCost = 0;
            // Cost is stored as whole micro-dollars in a QWORD and rounded on each call: $0.0285
            // is stored as 28500.
            SetLong(Resources.Strings.kq(), GetLong(Resources.Strings.kq()) + (long)Math.Round(cost * 1000000.0));
        }

        /// <summary>Dollar cost of one tally.</summary>
        public static double ComputeCost(TokenUsage d)
        {
            // Example: 1000 input, 2000 cache-write and 10000 cache-read tokens give 1000 + 2500 +
            // 1000 = 4500 billed input. With 1000 output tokens the cost is (4500*3 + 1000*15) /
            // 1e6 = $0.0285.
            return (d.BilledInput * InputPrice + d.OutputTokens * OutputPrice) / 1000000.0;
        }

        /// <summary>Running rough dollar total, as stored in the ledger.</summary>
        public static double TotalCost { get { return GetLong(Resources.Strings.kq()) / 1000000.0; } }

        /// <summary>Wipes daily, total, and cost ledgers.</summary>
        public static void ResetUsage()
        {
            SetLong(Resources.Strings.kp(), 0);
            SetLong(Resources.Strings.kQ(), 0);
            SetLong(Resources.Strings.kq(), 0);
            // The stamp is set to today so TodayTokens reads 0 at once.
            SetStamp(Resources.Strings.kP(), DateStamp());
        }

        /// <summary>Formats a token count for the UI.</summary>
        public static string FormatTokens(long n)
        {
            return n.ToString(Resources.Strings.kR(), CultureInfo.InvariantCulture);
        }

        # region private helpers

        private static string DateStamp()
        {
            // Local time, so the day changes at the machine's own midnight.
            return DateTime.Now.ToString(Resources.Strings.kr());
        }

        private static long GetLong(string name)
        {
            try
            {
                using (RegistryKey k = Registry.CurrentUser.OpenSubKey(Resources.Strings.Ku()))
                {
                    object v = k?.GetValue(name);
                    if (v is long l) return l;
                    if (v is int i) return i;
                    string s = v as string;
                    // QWORD, DWORD or a numeric string are accepted; anything else reads as 0.
                    return s != null && long.TryParse(s, out long parsed) ? parsed : 0;
                }
            }
            catch { return 0; }
        }
        private static string Stamp(string name)
        {
            try { using (RegistryKey k = Registry.CurrentUser.OpenSubKey(Resources.Strings.Ku())) return k?.GetValue(name) as string; }
            catch { return null; }
        }
        private static void SetLong(string name, long v)
        {
            try { using (RegistryKey k = Registry.CurrentUser.CreateSubKey(Resources.Strings.Ku())) k?.SetValue(name, v, RegistryValueKind.QWord); }
            catch { }
        }
        private static void SetStamp(string name, string v)
        {
            try { using (RegistryKey k = Registry.CurrentUser.CreateSubKey(Resources.Strings.Ku())) k?.SetValue(name, v ?? Resources.Strings.p()); }
            catch { }
        }

        # endregion
    }
}
