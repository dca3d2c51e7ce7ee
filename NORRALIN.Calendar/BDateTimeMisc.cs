using System;

namespace NORRALIN
{
    /// <summary>
    /// Lengths, day-of-week and day arithmetic on DateTime ticks.
    /// </summary>
    public static class BDateTimeMisc
    {
        public const long UnitTicks_1Minute = TimeSpan.TicksPerMinute;
        public const long UnitTicks_1Day = TimeSpan.TicksPerDay;
        public const long UnitTicks_1Week = TimeSpan.TicksPerDay * 7;

        /// <summary>
        /// dates of the end cells of every BitPattern_Whole: DateTime.MinValue and the last whole day DateTime holds.
        /// </summary>
        public static readonly long MinTicks = DateTime.MinValue.Ticks;
        public static readonly long MaxTicks = DateTime.MaxValue.Date.Ticks;

        /// <summary>
        /// first and last day that an all-ON BitPattern_Whole switches on.
        /// </summary>
        public static readonly long MinTicks0000 = new DateTime(1900, 1, 1).Ticks;
        public static readonly long MaxTicks0000 = new DateTime(3500, 12, 31).Ticks;

        /// <summary>
        /// computed from the ticks (0001-01-01 was a Monday), so that it also holds past DateTime.MaxValue.
        /// </summary>
        public static System.DayOfWeek DayOfWeek(long ticks)
        {
            // Day 0 (0001-01-01) is a Monday, so a remainder of 0 must map to 1 = Monday. Adding 8
            // rather than 1 keeps the sum positive when % gives a negative remainder for negative
            // ticks. Example: day 6 gives (6 + 8) % 7 = 0, Sunday.
            return (System.DayOfWeek)((ticks / UnitTicks_1Day % 7 + 8) % 7);
        }
        /// <summary>
        /// Latest date at or before date0000 that falls on dayOfWeek. Example: a Wednesday (3)
        /// floored to Sunday (0) moves back (3 - 0 + 7) % 7 = 3 days.
        /// </summary>
        public static long FloorDayOfWeek(long date0000, int dayOfWeek)
        {
            return date0000 - ((int)DayOfWeek(date0000) - dayOfWeek + 7) % 7 * UnitTicks_1Day;
        }
        /// <summary>
        /// Earliest date at or after date0000 that falls on dayOfWeek; returns date0000 itself when
        /// it already matches.
        /// </summary>
        public static long CeilDayOfWeek(long date0000, int dayOfWeek)
        {
            return date0000 + (dayOfWeek - (int)DayOfWeek(date0000) + 7) % 7 * UnitTicks_1Day;
        }
        public static long BeginningOfDay(long atDateTime)
        {
            return atDateTime - atDateTime % UnitTicks_1Day;
        }
        public static long EndOfDay(long atDateTime)
        {
            // The end is exclusive: the start of the next day.
            return BeginningOfDay(atDateTime) + UnitTicks_1Day;
        }
    }
}
