/*
 * Turns schedule settings (start-time text, day string, mode, repeat step and window) into
 * concrete local run times and display text. GetUpcomingRuns drives the work: TryParseTime reads
 * the start, ParseDays the day set and GetRepeatOffsets the offsets within a day. It then walks
 * the days from yesterday to two weeks ahead and keeps each start plus offset that is later than
 * now; GetNextRun takes the first of these. Day strings use 1 = Monday to 7 = Sunday and indexes
 * use 0 to 6, both mapped onto Sunday-first DayOfWeek by IndexToDay and DayToIndex. PickLastRun
 * and IsOverdue compare times against a grace span.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using App.Strings;
using AlraDex.ModelExport.Models;
using AlraDex.ModelExport.Services;

namespace ExportCore
{
    // Pure time arithmetic for the schedule, no file, no Revit, no Windows.
    //
    // Every time is local naive time.
    public static class ScheduleCalculator
    {
        /// <summary>
        /// Separated is tried first and Solid second. Each pattern must capture hours in group 1
        /// and minutes in group 2.
        /// </summary>
        private static readonly Regex Separated = new Regex(StringTable.GetString787());
        private static readonly Regex Solid = new Regex(StringTable.GetString788());

        // Upper bound on the repeat offsets expanded within one cycle.
        private const int MaxPerCycle = 500;

        public static bool TryParseTime(string text, out TimeSpan time)
        {
            // On any failure `time` stays zero.
            time = TimeSpan.Zero;
            if (string.IsNullOrWhiteSpace(text))
            {
                return false;
            }

            string value = text.Trim();
            Match match = Separated.Match(value);
            if (!match.Success)
            {
                match = Solid.Match(value);
            }

            if (!match.Success)
            {
                return false;
            }

            // An empty or non-numeric capture fails here rather than throwing.
            if (!int.TryParse(match.Groups[1].Value, out int hours))
            {
                return false;
            }

            if (!int.TryParse(match.Groups[2].Value, out int minutes))
            {
                return false;
            }

            // Rejects values such as 24:00 or 12:60, so a parsed time is always within a single
            // day.
            if (hours > 23 || minutes > 59)
            {
                return false;
            }

            time = new TimeSpan(hours, minutes, 0);
            return true;
        }

        public static string FormatTime(TimeSpan time)
        {
            // Uses TotalHours, so a span of a day or more shows hours above 23, for example 25 for
            // 1.01:00.
            return ((int)time.TotalHours).ToString(StringTable.LoadString770()) + StringTable.GetString771() + time.Minutes.ToString(StringTable.LoadString770());
        }

        // First occurrence of the clock time strictly after `from`.
        public static DateTime NextOccurrence(DateTime from, TimeSpan time)
        {
            DateTime candidate = from.Date + time;
            // With from = 10:00 and time = 09:00, today's 09:00 is not later, so tomorrow 09:00 is
            // returned. A time equal to `from` also moves to the next day.
            return (candidate <= from) ? candidate.AddDays(1.0) : candidate;
        }

        // "12345" style day string <-> set. 1 = Monday .. 7 = Sunday (ISO, matching what users mean).
        public static HashSet<DayOfWeek> ParseDays(string days)
        {
            HashSet<DayOfWeek> result = new HashSet<DayOfWeek>();
            if (string.IsNullOrWhiteSpace(days))
            {
                return result;
            }

            for (int i = 0; i < days.Length; i++)
            {
                char c = days[i];
                if (c < '1' || c > '7')
                {
                    continue;
                }

                // '1' to '6' cast straight to DayOfWeek, because Monday = 1 … Saturday = 6 there;
                // '7' becomes Sunday = 0. Other characters are skipped and repeats collapse in the
                // set.
                result.Add((c == '7') ? DayOfWeek.Sunday : ((DayOfWeek)(c - '0')));
            }

            return result;
        }

        public static string FormatDays(IEnumerable<DayOfWeek> days)
        {
            if (days == null)
            {
                return string.Empty;
            }

            // The set removes duplicates and the loop emits Monday-first, so {Sunday, Monday}
            // gives "17" whatever the input order.
            HashSet<DayOfWeek> set = new HashSet<DayOfWeek>(days);
            string result = string.Empty;
            for (int i = 0; i < 7; i++)
            {
                if (set.Contains(IndexToDay(i)))
                {
                    result += (char)('1' + i);
                }
            }

            return result;
        }

        // Index 0 .. 6 is Monday .. Sunday; DayOfWeek numbers Sunday first.
        public static DayOfWeek IndexToDay(int index)
        {
            // Inverse of DayToIndex: index 6 is Sunday (0), and every other index shifts up by
            // one.
            return (index != 6) ? ((DayOfWeek)(index + 1)) : DayOfWeek.Sunday;
        }

        public static int DayToIndex(DayOfWeek day)
        {
            return (day != DayOfWeek.Sunday) ? ((int)day - 1) : 6;
        }

        public static DateTime? GetNextRun(DateTime now, ScheduleSettings settings)
        {
            List<DateTime> runs = GetUpcomingRuns(now, settings, 1);
            return (runs.Count > 0) ? new DateTime?(runs[0]) : null;
        }

        public static List<DateTime> GetUpcomingRuns(DateTime now, ScheduleSettings settings, int count)
        {
            List<DateTime> runs = new List<DateTime>();
            // A null settings object or a count of zero or less yields an empty list.
            if (settings == null || count <= 0)
            {
                return runs;
            }

            if (!TryParseTime(settings.StartTime, out TimeSpan start))
            {
                return runs;
            }

            HashSet<DayOfWeek> days = ParseDays(settings.Days);
            // Weekly mode with no valid day characters yields nothing. Other modes ignore the day
            // string and accept every day.
            if (settings.Mode == ScheduleMode.Weekly && days.Count == 0)
            {
                return runs;
            }

            List<TimeSpan> offsets = GetRepeatOffsets(settings);
            // Starting at yesterday catches a repeat window that crosses midnight. For example,
            // start 23:00, window 120, step 30 and now 00:15 gives yesterday 23:00 + 1:30 = 00:30
            // today.
            for (int i = -1; i <= 14 && runs.Count < count; i++)
            {
                DateTime day = now.Date.AddDays(i);
                if (settings.Mode != ScheduleMode.Weekly || days.Contains(day.DayOfWeek))
                {
                    foreach (TimeSpan offset in offsets)
                    {
                        DateTime run = day + start + offset;
                        // A run exactly at `now` is skipped, so results are strictly in the
                        // future.
                        if (!(run <= now))
                        {
                            runs.Add(run);
                            if (runs.Count >= count)
                            {
                                // Only leaves the offset loop; the outer loop stops through its
                                // own runs.Count < count test.
                                break;
                            }
                        }
                    }
                }
            }

            return runs;
        }

        // Offsets from the start time: 00:00, 00:30, 01:00 ... up to the window.
        private static List<TimeSpan> GetRepeatOffsets(ScheduleSettings settings)
        {
            List<TimeSpan> offsets = new List<TimeSpan>
            {
                TimeSpan.Zero
            };
            if (settings.Mode == ScheduleMode.Once || !settings.Repeat)
            {
                return offsets;
            }

            // The step is clamped to 1–1440 minutes and the window to 0–1440. Step 30 with window
            // 90 gives 0, 30, 60 and 90.
            TimeSpan step = TimeSpan.FromMinutes(Clamp(settings.RepeatEveryMinutes, 1, 1440));
            TimeSpan window = TimeSpan.FromMinutes(Clamp(settings.RepeatWindowMinutes, 0, 1440));
            // Offsets reach the window inclusively but stay below 24 hours, so window 1440 with
            // step 60 ends at 23:00.
            for (TimeSpan offset = step; offset <= window && offset < TimeSpan.FromDays(1.0); offset += step)
            {
                offsets.Add(offset);
                // The list already holds Zero, so it never exceeds 500 entries; step 1 with window
                // 1440 stops at offset 499 minutes.
                if (offsets.Count >= 500)
                {
                    break;
                }
            }

            return offsets;
        }

        private static int Clamp(int value, int min, int max)
        {
            return (value < min) ? min : ((value > max) ? max : value);
        }

        public static string DescribeSchedule(ScheduleSettings settings)
        {
            if (settings == null)
            {
                return string.Empty;
            }

            // An unparsable start time is shown as the raw text.
            string startText = TryParseTime(settings.StartTime, out TimeSpan start) ? FormatTime(start) : settings.StartTime;
            string summary = settings.Mode switch
            {
                ScheduleMode.Daily => StringTable.GetString772() + startText,
                ScheduleMode.Weekly => DescribeDays(settings.Days) + StringTable.LoadString431() + startText,
                _ => StringTable.GetString773() + startText,
            };
            if (settings.Mode == ScheduleMode.Once || !settings.Repeat)
            {
                return summary;
            }

            List<TimeSpan> offsets = GetRepeatOffsets(settings);
            // Fewer than two offsets means the window is shorter than the step (for example step
            // 60, window 30), so nothing repeats and no repeat clause is added.
            if (offsets.Count < 2)
            {
                return summary;
            }

            int every = Clamp(settings.RepeatEveryMinutes, 1, 1440);
            // Only the Hours and Minutes components are shown, so 23:00 + 2:00 wraps to 01:00.
            TimeSpan end = start + offsets[offsets.Count - 1];
            return summary + StringTable.GetString774() + FormatMinutes(every) + StringTable.GetString775() + FormatTime(new TimeSpan(end.Hours, end.Minutes, 0));
        }

        // Returns `last` when it is set and no older than `grace` at `now`; otherwise `fallback`.
        public static DateTime PickLastRun(DateTime now, DateTime last, DateTime fallback, TimeSpan grace)
        {
            // An unset or older-than-grace `last` gives `fallback`. With a 10-minute grace, a
            // `last` from 5 minutes ago is kept, and so is any `last` in the future.
            return (!(last != default(DateTime)) || !(now - last <= grace)) ? fallback : last;
        }

        public static bool IsOverdue(DateTime now, DateTime due, TimeSpan grace)
        {
            // An unset due time is never overdue, and being exactly `grace` late does not count
            // yet.
            return due != default(DateTime) && now - due > grace;
        }

        public static string DescribeDays(string days)
        {
            // Checks run in order: empty, all seven days, Monday–Friday, Saturday–Sunday, then a
            // Monday-first list of names.
            HashSet<DayOfWeek> set = ParseDays(days);
            if (set.Count == 0)
            {
                return StringTable.GetString776();
            }

            if (set.Count == 7)
            {
                return StringTable.GetString777();
            }

            HashSet<DayOfWeek> weekdays = new HashSet<DayOfWeek>
            {
                DayOfWeek.Monday, DayOfWeek.Tuesday, DayOfWeek.Wednesday, DayOfWeek.Thursday, DayOfWeek.Friday
            };
            if (set.SetEquals(weekdays))
            {
                return StringTable.GetString778();
            }

            HashSet<DayOfWeek> weekend = new HashSet<DayOfWeek>
            {
                DayOfWeek.Saturday, DayOfWeek.Sunday
            };
            if (set.SetEquals(weekend))
            {
                return StringTable.GetString779();
            }

            List<string> names = new List<string>();
            for (int i = 0; i < 7; i++)
            {
                if (set.Contains(IndexToDay(i)))
                {
                    // DayNames uses the same Monday-first index as IndexToDay.
                    names.Add(DayNames[i]);
                }
            }

            return StringTable.GetString780() + string.Join(StringTable.TextEntry162(), names);
        }

        public static string FormatMinutes(int minutes)
        {
            if (minutes <= 0)
            {
                return StringTable.GetString781();
            }

            // 45 gives minutes only, 120 gives "2" with the whole-hours suffix, and 90 gives one
            // hour plus 30 minutes.
            int hours = minutes / 60;
            int rest = minutes % 60;
            if (hours == 0)
            {
                return rest + StringTable.GetString782();
            }

            return (rest == 0) ? (hours + StringTable.GetString784()) : (hours + StringTable.GetString783() + rest + StringTable.GetString782());
        }

        // Countdown text; seconds are shown below one hour.
        public static string FormatDuration(TimeSpan span)
        {
            // A countdown already past is shown as zero.
            if (span < TimeSpan.Zero)
            {
                span = TimeSpan.Zero;
            }

            // At an hour or more the seconds are dropped, and days fold into hours, so 26:05:30
            // shows 26 and 5. Below an hour, 5:07 shows minutes and seconds, and 0:42 shows
            // seconds only.
            if (span.TotalHours >= 1.0)
            {
                return ((int)span.TotalHours) + StringTable.GetString783() + span.Minutes + StringTable.GetString782();
            }

            if (span.TotalMinutes < 1.0)
            {
                return span.Seconds + StringTable.GetString786();
            }

            return span.Minutes + StringTable.GetString785() + span.Seconds + StringTable.GetString786();
        }

        /// <summary>
        /// Seven names, Monday first, so they can be indexed with DayToIndex or the loop index used
        /// with IndexToDay.
        /// </summary>
        public static readonly string[] DayNames = new string[]
        {
            StringTable.GetString789(), StringTable.GetString790(), StringTable.GetString791(), StringTable.GetString792(), StringTable.GetString793(), StringTable.GetString794(), StringTable.GetString795()
        };
    }
}
