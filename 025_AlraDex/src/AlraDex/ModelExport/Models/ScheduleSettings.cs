/*
 * Timing of scheduled exports: start time, days, a repeat interval and window in minutes, and an
 * optional queue of profiles.
 */
using System.Collections.Generic;

namespace AlraDex.ModelExport.Models
{
    public class ScheduleSettings
    {
        public ScheduleMode Mode { get; set; }

        public string StartTime { get; set; } = "05:00";

        public string Days { get; set; } = "1,2,3,4,5";
        public int RepeatEveryMinutes { get; set; } = 120;
        public int RepeatWindowMinutes { get; set; } = 480;

        public bool UseProfileQueue { get; set; }

        public bool Repeat { get; set; }

        public bool Daily { get; set; }

        public List<string> ProfileNames { get; set; } = new List<string>();

        public ScheduleSettings Copy()
        {
            ScheduleSettings copy = (ScheduleSettings)MemberwiseClone();
            // MemberwiseClone shares reference fields, so the copy gets its own list; a null list
            // becomes an empty one.
            copy.ProfileNames = new List<string>(ProfileNames ?? new List<string>());

            return copy;
        }
    }
}
