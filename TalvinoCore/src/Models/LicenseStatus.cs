/*
 * Enforces the free-version entry cap: SharewarePolicy reads a LicenseStatus record, lets licensed
 * mode skip the limit of ten entries, and otherwise compares entry counts against it.
 * CanAddEntries answers whether a planned addition fits, while GetRemainingFreeEntries reports the
 * headroom left.
 */
namespace Talvino.Core.Models
{
    public static class SharewarePolicy
    {
        /// <summary>
        /// Free version keeps a small but usable cap.
        /// </summary>
        public const int FreeEntryLimit = 10;

        /// <summary>
        /// Determines whether the current license state still permits adding more entries.
        /// </summary>
        public static bool CanAddEntries(LicenseStatus status, int currentEntryCount, int entriesToAdd = 1)
        {
            ArgumentNullException.ThrowIfNull(status);

            // A negative count would lower the sum and could let an over-limit vault pass the
            // check, so it is rejected.
            if (entriesToAdd < 0)
            {
                throw new ArgumentOutOfRangeException(nameof(entriesToAdd));
            }

            if (status.IsLicensed)
            {
                return true;
            }

            // The check is inclusive: with 7 stored entries, adding 3 gives 10 and passes, while
            // adding 4 gives 11 and fails.
            return currentEntryCount + entriesToAdd <= FreeEntryLimit;
        }

        /// <summary>
        /// Reports how many entries the free version still has available before the cap is reached.
        /// Licensed mode returns a very large sentinel value because it is uncapped.
        /// </summary>
        public static int GetRemainingFreeEntries(LicenseStatus status, int currentEntryCount)
        {
            ArgumentNullException.ThrowIfNull(status);

            if (status.IsLicensed)
            {
                // No cap applies here, so int.MaxValue is returned rather than a real count.
                return int.MaxValue;
            }

            // Clamped at zero: a vault already holding 12 entries gives 10 - 12 = -2, reported as
            // 0.
            return Math.Max(0, FreeEntryLimit - currentEntryCount);
        }
    }

    /// <summary>
    /// Summarizes the currently detected license state for UI and enforcement logic.
    /// </summary>
    public sealed record LicenseStatus(
        LicenseMode Mode,
        string? LicensedEmail = null,
        string? LicenseSourcePath = null)
    {
        /// <summary>
        /// True when a valid paid-mode license file was found and accepted.
        /// </summary>
        public bool IsLicensed => Mode == LicenseMode.Licensed;

        /// <summary>
        /// True when the app should behave as a shareware copy.
        /// </summary>
        public bool IsShareware => Mode == LicenseMode.Shareware;
    }
}
