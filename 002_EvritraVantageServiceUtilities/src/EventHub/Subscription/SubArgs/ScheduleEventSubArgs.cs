using System;
using System.Globalization;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace Evritra.VantageService.Utilities.EventHub.Subscription.SubArgs
{
    /// <summary>
    /// Schedule trigger
    /// There are two local conditions may lead to missing schedule, sleep & shutdown
    /// Currently:
    ///     Computer sleeping is not an issue unless the task is set its trigger as Reboot/Startup.
    /// In future:
    ///     Task Scheduler can register a tasks to be started as soon as possible after a scheduled start is missed
    /// </summary>
    public class ScheduleTrigger : SerializeUtil.Serialization<ScheduleTrigger>
    {
        /// <summary>
        /// Trigger kind, serialized by name. Which optional fields below apply depends on it.
        /// </summary>
        [JsonConverter(typeof(StringEnumConverter))]
        public ScheduleTypes Type { get; set; }

        /// <summary>
        /// The date and time when the trigger is activated
        /// </summary>
        [JsonProperty(ItemConverterType = typeof(IsoDateTimeConverter))]
        public DateTime TriggerTime { get; set; }

        /// <summary>
        /// A random amount of delay after the trigger is activated before the task is actually launched
        /// </summary>
        public TimeSpan RandomDelay { get; set; }

        /// <summary>
        /// XML trigger
        /// </summary>
        public string Xml { get; set; }

        /// <summary>
        /// Interval between days on which the task runs.
        /// For example, a value of 1 specifies every day,
        /// a value of 2 specifies every other day
        /// </summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public short? DaysIntervals { get; set; }

        /// <summary>
        /// Interval between weeks in which the task runs.
        /// For example, a value of 1 specifies every week,
        /// a value of 2 specifies every other week.
        /// </summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public short? WeeksIntervals { get; set; }

        /// <summary>
        /// Days of the week when the task runs.
        /// Used to define a weekly trigger or the days of week portion of a monthly day of week trigger.
        /// </summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        [JsonConverter(typeof(StringEnumConverter))]
        public DaysOfWeek? DaysOfWeek { get; set; }

        /// <summary>
        /// Used by WeeklyTrigger:
        /// Random number of days after run weekly to troggle the task.
        /// In this case, if the trigger will be activated on every day (RandomDays is set to 1)
        /// Note that for instances where random intervals would mean firing after a second instance of a particular day in the same week, the trigger does not fire.
        /// Instead, the task behaves as if the trigger was set to fire on the first instance of that day within a week.
        /// </summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public int? RandomDays { get; set; }

        /// <summary>
        /// Months of the year when the task runs
        /// </summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        [JsonConverter(typeof(StringEnumConverter))]
        public MonthsOfYear? MonthsOfYear { get; set; }

        /// <summary>
        /// Array of numbers that represent the days in a month that this trigger will start the Task
        /// </summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public int[] DaysOfMonth { get; set; }

        /// <summary>
        /// Weeks of the month when the task runs.
        /// Used to define a monthly day of week trigger
        /// </summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        [JsonConverter(typeof(StringEnumConverter))]
        public WeeksOfMonth? WeeksOfMonth { get; set; }

        /// <summary>
        /// triggerTime is parsed with the invariant culture. randomDelay uses TimeSpan.Parse under
        /// the current culture, so "00:00:00" means zero delay. Malformed input throws
        /// FormatException.
        /// </summary>
        public static ScheduleTrigger CreateDailyTrigger(
            string triggerTime = "2019-01-01T00:00:00",
            string randomDelay = "00:00:00",
            short? daysIntervals = null)
        {
            var parsedTriggerTime = DateTime.Parse(triggerTime, CultureInfo.InvariantCulture);
            var parsedRandomDelay = TimeSpan.Parse(randomDelay);

            return new ScheduleTrigger
            {
                Type = ScheduleTypes.Daily,
                TriggerTime = parsedTriggerTime,
                RandomDelay = parsedRandomDelay,
                DaysIntervals = daysIntervals
            };
        }

        /// <summary>
        /// By default it runs every day of the week. The week interval and random days stay null,
        /// and so are omitted from the JSON, unless given.
        /// </summary>
        public static ScheduleTrigger CreateWeeklyTrigger(
            string triggerTime = "2019-01-01T00:00:00",
            string randomDelay = "00:00:00",
            DaysOfWeek days = Subscription.SubArgs.DaysOfWeek.AllDays,
            short? weeksIntervals = null,
            int? randomDays = null)
        {
            var parsedTriggerTime = DateTime.Parse(triggerTime, CultureInfo.InvariantCulture);
            var parsedRandomDelay = TimeSpan.Parse(randomDelay);

            return new ScheduleTrigger
            {
                Type = ScheduleTypes.Weekly,
                TriggerTime = parsedTriggerTime,
                RandomDelay = parsedRandomDelay,
                WeeksIntervals = weeksIntervals,
                DaysOfWeek = days,
                RandomDays = randomDays
            };
        }

        /// <summary>
        /// days is required and unchecked: null leaves DaysOfMonth null, so it is omitted from the
        /// JSON.
        /// </summary>
        public static ScheduleTrigger CreateMonthlyTrigger(
            int[] days,
            string triggerTime = "2019-01-01T00:00:00",
            string randomDelay = "00:00:00",
            MonthsOfYear months = Subscription.SubArgs.MonthsOfYear.AllMonths)
        {
            var parsedTriggerTime = DateTime.Parse(triggerTime, CultureInfo.InvariantCulture);
            var parsedRandomDelay = TimeSpan.Parse(randomDelay);

            return new ScheduleTrigger
            {
                Type = ScheduleTypes.Monthly,
                TriggerTime = parsedTriggerTime,
                RandomDelay = parsedRandomDelay,
                MonthsOfYear = months,
                DaysOfMonth = days
            };
        }

        public static ScheduleTrigger CreateMonthlyDayOfWeekTrigger(
            string triggerTime = "2019-01-01T00:00:00",
            string randomDelay = "00:00:00",
            MonthsOfYear months = Subscription.SubArgs.MonthsOfYear.AllMonths,
            DaysOfWeek days = Subscription.SubArgs.DaysOfWeek.AllDays,
            WeeksOfMonth weeks = Subscription.SubArgs.WeeksOfMonth.AllWeeks)
        {
            var parsedTriggerTime = DateTime.Parse(triggerTime, CultureInfo.InvariantCulture);
            var parsedRandomDelay = TimeSpan.Parse(randomDelay);

            return new ScheduleTrigger
            {
                Type = ScheduleTypes.MonthlyDayOfWeek,
                TriggerTime = parsedTriggerTime,
                RandomDelay = parsedRandomDelay,
                MonthsOfYear = months,
                WeeksOfMonth = weeks,
                DaysOfWeek = days
            };
        }

        /// <summary>
        /// Idle triggers have no start time, so a fixed placeholder time is set. It is parsed with
        /// the current culture, unlike the factories above.
        /// </summary>
        public static ScheduleTrigger CreateIdleTrigger()
        {
            return new ScheduleTrigger
            {
                Type = ScheduleTypes.Idle,
                TriggerTime = DateTime.Parse("2019-01-01T00:00:00")
            };
        }

        /// <summary>
        /// Only Type and Xml are set. TriggerTime stays DateTime.MinValue and RandomDelay is zero.
        /// </summary>
        public static ScheduleTrigger CreateXmlTrigger(string xml)
        {
            return new ScheduleTrigger
            {
                Type = ScheduleTypes.Xml,
                Xml = xml
            };
        }
    }

    public class ScheduleSubscription : SerializeUtil.Serialization<ScheduleSubscription>
    {
        public string TaskName { get; set; }

        public ScheduleTrigger[] Triggers { get; set; }

        /// <summary>
        /// Tasks are matched by TaskName; on a match the trigger array is replaced, not merged.
        /// </summary>
        public bool TryUpdate(ScheduleSubscription another)
        {
            if (TaskName != another.TaskName)
            {
                return false;
            }

            Triggers = another.Triggers;
            return true;
        }
    }
}
