using System;
using System.Runtime.InteropServices;

namespace ExportCore
{
    // Keeps the machine from sleeping while a scheduled run is in progress.
    //
    // The execution state belongs to the calling thread, so it is set and released on the thread doing the
    // work. Releasing returns the thread to its normal power behaviour.
    internal static class SleepBlocker
    {
        // The thread execution state flags. Stable Win32 contract:
        //   ES_CONTINUOUS         0x80000000  until cleared, not for this call alone
        //   ES_SYSTEM_REQUIRED    0x00000001  the machine must not sleep
        //   ES_AWAYMODE_REQUIRED  0x00000040  the screen may turn off, the machine keeps working (Win Vista+)
        //
        // Windows refuses the away-mode request on machines that do not support it, in which case the first
        // call returns 0 and we fall back below.
        [Flags]
        private enum ExecutionState : uint
        {
            /// <summary>
            /// Continuous keeps the flags in force until a later call on this thread replaces them.
            /// </summary>
            Continuous = 0x80000000u,
            SystemRequired = 1u,
            AwayModeRequired = 0x40u
        }

        /// <summary>
        /// Returns the previous state, or 0 on failure; only zero versus non-zero is used here.
        /// </summary>
        [DllImport("kernel32.dll", EntryPoint = "SetThreadExecutionState")]
        private static extern uint SetThreadExecutionState(ExecutionState state);

        // True when the machine can no longer sleep under us.
        public static bool TryBlockSleep()
        {
            try
            {
                // Preferred: the machine stays awake while the screen may turn off.
                if (SetThreadExecutionState(ExecutionState.Continuous | ExecutionState.SystemRequired | ExecutionState.AwayModeRequired) != 0u)
                {
                    return true;
                }

                // Windows rejects the away-mode bit atomically on machines that do not support it: the whole
                // request fails with 0, which must never read as "not protected". Retry without it.
                return SetThreadExecutionState(ExecutionState.Continuous | ExecutionState.SystemRequired) != 0u;
            }
            catch
            {
                // A helper must never throw into the run.
                return false;
            }
        }

        public static void ReleaseSleepBlock()
        {
            try
            {
                // Continuous alone clears the system and away-mode requirements set earlier. It
                // has to run on the thread that called TryBlockSleep.
                SetThreadExecutionState(ExecutionState.Continuous);
            }
            catch
            {
            }
        }
    }
}
