/*
 * Measures how long the session has gone without keyboard or mouse input by subtracting the tick
 * count of the last input, reported by Windows, from the current tick count.
 */
using System;
using System.Runtime.InteropServices;

namespace AlraDex.Updater
{
    /// <summary>
    /// Сколько времени прошло с последнего ввода с клавиатуры или мыши.
    /// </summary>
    internal static class Idle
    {
        [DllImport("user32.dll")]
        private static extern bool GetLastInputInfo(ref LASTINPUTINFO info);

        private struct LASTINPUTINFO { public uint cbSize; public uint dwTime; }

        public static TimeSpan SinceLastInput()
        {
            // GetLastInputInfo requires cbSize to hold the structure size before the call.
            var info = new LASTINPUTINFO { cbSize = (uint)Marshal.SizeOf(typeof(LASTINPUTINFO)) };
            // If the call fails, idle time is zero, i.e. the user counts as active.
            if (!GetLastInputInfo(ref info)) return TimeSpan.Zero;
            // Both counters are taken as uint, so the subtraction wraps correctly when the 32-bit
            // millisecond tick counter rolls over.
            return TimeSpan.FromMilliseconds((uint)Environment.TickCount - info.dwTime);
        }
    }
}
