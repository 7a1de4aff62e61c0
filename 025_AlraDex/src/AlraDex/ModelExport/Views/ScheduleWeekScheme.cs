/*
 * Draws a seven-row week chart from a ScheduleSettings rule, starting with today's date, with each
 * row a 00:00 to 24:00 axis. Static helpers map minutes to x and back, clamping the result, and
 * map lanes to y and back; Draw, Tick and Band place every mark through them. Draw lays out the
 * axis, the rows and the now marker. If the rule has a parsable start time and is not a weekly
 * rule with no days, it then adds window bands from CycleStarts, ticks for the runs
 * ScheduleCalculator reports up to the end of the week, and dots on the first four.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using App;
using AlraDex.Core.Views;
using AlraDex.ModelExport.Models;
using ExportCore;

namespace AlraDex.ModelExport.Views
{
    /// <summary>The week plan in the time & frequency card: one day per row,
    /// starting today, over a 00:00-24:00 axis.</summary>
    public sealed class ScheduleWeekScheme : SchemeElement
    {
        public const double Left = 28;
        public const double DayWidth = 200;           //0:00..24:00 spans the full width
        public const double LaneTop = 16;
        public const double LaneStep = 20;
        public const double LaneHeight = 17;
        public const int Days = 7;
        private const double MinutesPerDay = 1440;

        public ScheduleWeekScheme()
        {
            // This is Left plus DayWidth with 12 to spare; the last row ends at 16 + 6 × 20 + 17 =
            // 153.
            Width = 240;
            Height = 160;
        }

        /// <summary>
        /// For example, 720 minutes gives 28 + 0.5 × 200 = 128. MinutesAt reverses this and clamps,
        /// so x = 0 gives 0 rather than −201.6.
        /// </summary>
        public static double XOf( double minutes ) => Left + minutes / MinutesPerDay * DayWidth;
        public static double MinutesAt( double x ) => Math.Max( 0 , Math.Min( MinutesPerDay , ( x - Left ) / DayWidth * MinutesPerDay ) );
        public static double LaneY( int lane ) => LaneTop + lane * LaneStep;
        public static int LaneAt( double y )
        {
            // The +1.5 starts each row's hit area 1.5 above its top, so the 3-unit gap between
            // rows is shared out. y = 14.5 gives lane 0 and y = 14.4 gives −1; anything below the
            // seventh row also gives −1.
            var lane = (int) Math.Floor( ( y - LaneTop + 1.5 ) / LaneStep );
            return lane < 0 || lane >= Days ? -1 : lane;
        }

        public static readonly DependencyProperty RuleProperty = Register( nameof( Rule ) , null as ScheduleSettings , typeof( ScheduleWeekScheme ) );
        /// <summary>
        /// DateTime.MinValue means no fixed clock, so Today, CycleStarts and Draw read DateTime.Now
        /// instead.
        /// </summary>
        public static readonly DependencyProperty NowProperty = Register( nameof( Now ) , DateTime.MinValue , typeof( ScheduleWeekScheme ) );

        public ScheduleSettings Rule { get => (ScheduleSettings) GetValue( RuleProperty ); set => SetValue( RuleProperty , value ); }

        public DateTime Now { get => (DateTime) GetValue( NowProperty ); set => SetValue( NowProperty , value ); }

        //today .. today + 6, in local time
        private DateTime Today => ( Now == DateTime.MinValue ? DateTime.Now : Now ).Date;
        public DayOfWeek DayOf( int lane ) => Today.AddDays( lane ).DayOfWeek;

        /// <summary>
        /// Once mode never counts as repeating, even with Repeat set; Draw treats that case
        /// separately.
        /// </summary>
        public bool Repeats => Rule != null && Rule.Mode != ScheduleMode.Once && Rule.Repeat;

        //RepeatWindowMinutes, clamped to one day
        private double WindowMinutes => Rule != null ? Math.Max( 0 , Math.Min( MinutesPerDay , Rule.RepeatWindowMinutes ) ) : 0;

        /// <summary>Cycle starts from the day before today up to the end of the grid week,
        /// taken from a copy of the rule with repeating switched off. One-shot has no
        /// cycles, only its single next occurrence.</summary>
        private List<DateTime> CycleStarts()
        {
            var today = Today;
            var end = today.AddDays( Days );
            // Working on a copy keeps the bound Rule unchanged when Repeat is switched off. Clone
            // dereferences Rule, so callers must already have checked it for null.
            var rule = Clone( Rule );
            rule.Repeat = false;
            // Starting a tick before yesterday's midnight lets a window that began yesterday still
            // show its tail in today's row, because Band skips the part before today.
            var starts = ScheduleCalculator.GetUpcomingRuns( today.AddDays( -1 ).AddTicks( -1 ) , rule , 16 ).Where( c => c < end ).ToList();
            if ( Rule.Mode != ScheduleMode.Once )
                return starts;
            // For one-shot rules the list is replaced by the single next run after the clock, if
            // that run falls inside the week.
            var next = ScheduleCalculator.GetNextRun( Now == DateTime.MinValue ? DateTime.Now : Now , Rule );
            return next.HasValue && next.Value < end ? new List<DateTime> { next.Value } : new List<DateTime>();
        }

        /// <summary>Where the open window is cut off, and the day it runs into. False when
        /// the mission does not repeat, has no start time, or the window ends outside the
        /// grid week.</summary>
        public bool TryWindowEnd( out int lane , out double x , out DateTime start )
        {
            lane = -1;
            x = 0;
            start = DateTime.MinValue;
            if ( !Repeats || !ScheduleCalculator.TryParseTime( Rule.StartTime , out var time ) )
                return false;
            var cycle = CycleStarts().FirstOrDefault( s => s >= Today );
            // FirstOrDefault yields default(DateTime) when no cycle starts today or later.
            if ( cycle == default )
                return false;
            var end = cycle.AddMinutes( WindowMinutes );
            // Example: a cycle at 22:00 today with a 180-minute window ends at 01:00 tomorrow, so
            // lane is 1 and x is XOf(60), about 36.3.
            lane = (int) ( end.Date - Today ).TotalDays;
            if ( lane >= Days )
                return false;
            x = XOf( end.TimeOfDay.TotalMinutes );
            start = cycle;
            return true;
        }

        protected override void Draw( DrawingContext dc , SchemeInk ink )
        {
            var now = Now == DateTime.MinValue ? DateTime.Now : Now;
            var today = now.Date;
            var rule = Rule;
            bool timed = rule != null && ScheduleCalculator.TryParseTime( rule.StartTime , out _ );
            var selected = rule == null ? new HashSet<DayOfWeek>() : ScheduleCalculator.ParseDays( rule.Days );
            bool weekly = rule != null && rule.Mode == ScheduleMode.Weekly;
            bool nothing = weekly && selected.Count == 0;
            // An inactive rule still gets hour labels, rows and the now marker, with a heavier
            // grid pen, but Draw returns before any band, tick or dot.
            bool inactive = !timed || nothing;

            //Hours along the top, labelled every sixth hour, then one row per day.
            for ( int h = 0 ; h <= 24 ; h += 6 )
                SchemeDraw.Text( dc , ink , h.ToString() , new Point( XOf( h * 60 ) , 7 ) , ink.Of( SchemeRole.Muted ) , 9 );

            var grid = inactive ? ink.Pen( SchemeRole.New , 1.2 ) : ink.Pen( SchemeRole.Hint , 1 );
            var guide = ink.Pen( SchemeRole.Hint, 0.8 );

            for ( int lane = 0 ; lane < Days ; lane++ )
            {
                var rect = new Rect( Left , LaneY( lane ) , DayWidth , LaneHeight );
                var day = today.AddDays( lane ).DayOfWeek;
                if ( lane == 0 )
                    dc.DrawRectangle( ink.Hover , null , new Rect( Left , rect.Y , XOf( now.TimeOfDay.TotalMinutes ) - Left , LaneHeight ) );

                //Weekly missions do not run on days that are not checked: hatch them.
                if ( weekly && !selected.Contains( day ) )
                    SchemeDraw.Hatch( dc , ink , rect , SchemeRole.Hint , 4 );

                for ( int h = 6 ; h < 24 ; h += 6 )
                    dc.DrawLine( guide , new Point( XOf( h * 60 ) , rect.Top ) , new Point( XOf( h * 60 ) , rect.Bottom ) );

                dc.DrawRectangle( null , grid , rect );
                SchemeDraw.Text( dc , ink , ScheduleCalculator.DayNames[ ScheduleCalculator.DayToIndex( day ) ] , new Point( 14 , rect.Y + 8.5 ) , ink.Of( lane == 0 ? SchemeRole.New : SchemeRole.Muted ) , 9 );
            }

            var tick = now.TimeOfDay.TotalMinutes;
            var x = XOf( tick );
            // The current-time marker appears on today's row only and overhangs it by 2 above and
            // below.
            dc.DrawLine( ink.Pen( SchemeRole.New , 1.2 ) , new Point( x , LaneY( 0 ) - 2 ) , new Point( x , LaneY( 0 ) + LaneHeight + 2 ) );
            if ( inactive )
                return;

            var end = today.AddDays( Days );
            var starts = CycleStarts();

            //Cycles get a band over their window, cut at midnight. One pen and one brush
            //for all of them.
            bool everyday = rule.Mode == ScheduleMode.Once && rule.Repeat;
            if ( Repeats || everyday )
            {
                var ribbon = everyday ? ink.Pen( SchemeRole.Muted, 1, SchemeDraw.GhostDash ) : ink.Pen( SchemeRole.Kept, 1.2 );
                var wash = everyday ? null : ink.AccentLight;
                foreach ( var start in starts )
                    Band( dc , ribbon , wash , today , start , start.AddMinutes( WindowMinutes ) );
            }

            //Occurrences from now to the end of the grid week; one-shot shows only the next.
            var occurrences = ScheduleCalculator.GetUpcomingRuns( now , rule , 2000 ).Where( c => c < end ).ToList();
            if ( rule.Mode == ScheduleMode.Once )
                occurrences = occurrences.Take( 1 ).ToList();
            var cycleStart = new HashSet<DateTime>( starts );
            var windowEnd = ink.Pen( SchemeRole.Kept, 2 );
            var windowPast = ink.Pen( SchemeRole.Kept, 1.2 );
            var pastPen = ink.Pen( SchemeRole.Muted, 1.5 );
            // Today's cycle starts that the clock has already passed get a muted tick, since the
            // occurrences only begin at now.
            foreach ( var window in starts.Where( c => c >= today && c <= now ) )
                Tick( dc , pastPen , today , window , 6 );
            foreach ( var occ in occurrences )
            {
                // Cycle starts get the longer tick, from 6 below the row top; runs inside a window
                // get a shorter one from 10. Both end at the row bottom.
                if ( cycleStart.Contains( occ ) )
                    Tick( dc , windowEnd , today , occ , 6 );
                else
                    Tick( dc , windowPast , today , occ , 10 );
            }

            //The next four occurrences also get a dot.
            var dot = ink.Of( SchemeRole.Kept );
            foreach ( var occ in occurrences.Take( 4 ) )
            {
                int lane = (int) ( occ.Date - today ).TotalDays;
                var at = occ.TimeOfDay.TotalMinutes;
                dc.DrawEllipse( dot , null , new Point( XOf( at ) , LaneY( lane ) + 3 ) , 2.3 , 2.3 );
            }
        }

        private static void Tick( DrawingContext dc , Pen pen , DateTime today , DateTime at , double from )
        {
            int lane = (int) ( at.Date - today ).TotalDays;
            // Marks outside the seven rows, such as cycle starts from yesterday, are dropped.
            if ( lane < 0 || lane >= Days )
                return;
            var tick = XOf( at.TimeOfDay.TotalMinutes );
            dc.DrawLine( pen , new Point( tick , LaneY( lane ) + from ) , new Point( tick , LaneY( lane ) + LaneHeight ) );
        }

        /// <summary>A filled interval along the axis, cut at midnight so it spans the
        /// rows it runs through. Clipped to the track, like Tick.</summary>
        private static void Band( DrawingContext dc , Pen pen , Brush fill , DateTime today , DateTime from , DateTime to )
        {
            for ( var chunk = from ; chunk < to ; )
            {
                // Floor keeps times before today negative, so a chunk from yesterday gets lane −1.
                // It is skipped, but the loop still advances to midnight.
                int lane = (int) Math.Floor( ( chunk - today ).TotalDays );
                var dayEnd = today.AddDays( lane + 1 );
                // Example: 22:00 today to 02:00 tomorrow draws x 211.3 to 228 in lane 0, then 28
                // to 44.7 in lane 1.
                var stop = to < dayEnd ? to : dayEnd;
                if ( lane >= Days )
                    break;
                if ( lane >= 0 )
                {
                    var x0 = XOf( ( chunk - today.AddDays( lane ) ).TotalMinutes );
                    var x1 = XOf( ( stop - today.AddDays( lane ) ).TotalMinutes );
                    // The 0.5 minimum keeps a very short chunk visible.
                    dc.DrawRectangle( fill , pen , new Rect( x0 , LaneY( lane ) + 9 , Math.Max( 0.5 , x1 - x0 ) , 6 ) );
                }
                chunk = stop;
            }
        }

        /// <summary>
        /// Copies only these six properties; any other property keeps its default in the copy.
        /// </summary>
        private static ScheduleSettings Clone( ScheduleSettings s ) => new ScheduleSettings
        {
            StartTime = s.StartTime ,
            Mode = s.Mode ,
            Days = s.Days ,
            Repeat = s.Repeat ,
            RepeatEveryMinutes = s.RepeatEveryMinutes ,
            RepeatWindowMinutes = s.RepeatWindowMinutes
        };
    }
}
