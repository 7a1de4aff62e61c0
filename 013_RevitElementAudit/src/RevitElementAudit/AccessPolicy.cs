/*
 * Decides whether a step may change a shared resource and builds the message shown when it can't
 * be written. EvaluateAccess refuses outright when another user holds the resource. Otherwise it
 * proceeds if the resource is writable, or asks if not. BuildMessage chooses one message in
 * priority order: lock timeout, then checkout owner, then plain read-only. WaitTimer measures a
 * single wait against a limit using an injected clock.
 */
using System;

namespace RevitElementAudit
{
    public static class AccessPolicy
    {
        /// <summary>
        /// Wait budget for a locked resource. BuildMessage reports it as whole seconds, so the
        /// timeout text says 30.
        /// </summary>
        public static readonly TimeSpan Patience = TimeSpan.FromSeconds(30);

        public static StepResult EvaluateAccess(string resource, bool isWritable, bool heldByOther,
                                                string checkoutOwner)
        {
            if (heldByOther)
            {
                return new StepResult(ConflictChoice.Refuse,
                    TranslationStrings.TranslationResourceRefused(resource, checkoutOwner));
            }

            return new StepResult(isWritable ? ConflictChoice.Proceed : ConflictChoice.Ask, null);
        }

        public static string BuildMessage(string resource, bool isWritable, bool lockTimedOut,
                                          string checkoutOwner)
        {
            // A null message means there is nothing to report for a writable resource.
            if (isWritable) { return null; }

            if (lockTimedOut)
            {
                return TranslationStrings.TranslationResourceLocked(resource, (int)Patience.TotalSeconds);
            }

            if (!string.IsNullOrWhiteSpace(checkoutOwner))
            {
                return TranslationStrings.TranslationResourceCheckedOut(resource, checkoutOwner);
            }

            return TranslationStrings.TranslationResourceReadOnly(resource);
        }

        // Tracks one wait. `GaveUp` means the time budget ran out.
        public sealed class WaitTimer
        {
            private readonly Func<DateTime> _now;
            private readonly DateTime _from;
            private readonly TimeSpan _limit;

            public WaitTimer(Func<DateTime> now, TimeSpan limit)
            {
                _now = now;
                _limit = limit;
                // The start time is read once here, so the budget runs from construction and not
                // from the first ShouldWait call.
                _from = now();
            }

            public bool GaveUp { get; private set; }

            /// <summary>
            /// Returns true only while elapsed time is strictly below the limit. With a 30 s limit,
            /// a call at exactly 30 s returns false and sets GaveUp, and GaveUp never resets.
            /// </summary>
            public bool ShouldWait()
            {
                if (_now() - _from < _limit)
                {
                    return true;
                }
                GaveUp = true;
                return false;
            }
        }
    }
}
