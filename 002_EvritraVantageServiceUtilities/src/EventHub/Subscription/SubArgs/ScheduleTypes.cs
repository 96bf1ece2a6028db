/*
 * Names the kinds of schedule a subscription can use, and the Task Scheduler bit masks for days,
 * months and weeks of a month. Masks are combined with |, so Monday|Wednesday|Friday is 0x2A, and
 * each All value has every single bit set, such as 0x7F for the seven days.
 */
using System;

namespace Evritra.VantageService.Utilities.EventHub.Subscription.SubArgs
{
    public enum ScheduleTypes
    {
        Daily,
        Weekly,
        Monthly,
        MonthlyDayOfWeek,
        Idle,
        Xml
    }

    /// <summary>
    /// Task Scheduler's day-of-week bits.
    /// </summary>
    [Flags]
    public enum DaysOfWeek : short
    {
        Sunday = 0x1,
        Monday = 0x2,
        Tuesday = 0x4,
        Wednesday = 0x8,
        Thursday = 0x10,
        Friday = 0x20,
        Saturday = 0x40,
        AllDays = 0x7F
    }

    /// <summary>
    /// Task Scheduler's month bits.
    /// </summary>
    [Flags]
    public enum MonthsOfYear : short
    {
        January = 0x1,
        February = 0x2,
        March = 0x4,
        April = 0x8,
        May = 0x10,
        June = 0x20,
        July = 0x40,
        August = 0x80,
        September = 0x100,
        October = 0x200,
        November = 0x400,
        December = 0x800,
        AllMonths = 0xFFF
    }

    /// <summary>
    /// Task Scheduler's week-of-month bits.
    /// </summary>
    [Flags]
    public enum WeeksOfMonth : short
    {
        FirstWeek = 0x1,
        SecondWeek = 0x2,
        ThirdWeek = 0x4,
        FourthWeek = 0x8,
        /// <summary>
        /// LastWeek is its own bit, so it can be set alongside FourthWeek.
        /// </summary>
        LastWeek = 0x10,
        AllWeeks = 0x1F
    }
}
