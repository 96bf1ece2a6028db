/*
 * Subscription filters, one per event kind, decide which events a subscriber gets and hold what it
 * is subscribed to. ShouldHandleEvent checks an Event's name and deserialized args. AddOrUpdate
 * merges another instance of the same type, and TryRemove subtracts one while reporting the hashes
 * to drop. GetEventHashes builds "{event}_{key}" strings. ScheduleSubArgs matches by task name and
 * the others by a trigger set; an argument of another type is ignored by AddOrUpdate and rejected
 * by TryRemove.
 */
using System.Collections.Generic;
using System.Linq;
using Evritra.VantageService.Utilities.EventHub.EventArgs;
using Evritra.VantageService.Utilities.LogUtil;
using Evritra.VantageService.Utilities.SerializeUtil;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace Evritra.VantageService.Utilities.EventHub.Subscription.SubArgs;

public class ScheduleSubArgs : Serialization<ScheduleSubArgs>, IEventSubArgs
{
    /// <summary>
    /// Must be non-null: ShouldHandleEvent then throws and returns false through its catch, and
    /// AddOrUpdate throws to its caller.
    /// </summary>
    public ScheduleSubscription[] Schedules;

    public bool ShouldHandleEvent(Event e)
    {
        try
        {
            // Names compare ignoring case, and a null event fails here and returns false.
            if (!$"{KnownEvents.ScheduleEvent}".Equals(e?.Name, System.StringComparison.OrdinalIgnoreCase))
                return false;

            if (e?.EventArgs == null)
                return false;

            var scheduleEventArgs = ScheduleEventArgs.FromJson(e.EventArgs);
            // Task names must match exactly, including case; a null TaskName on an entry that is
            // reached throws, which the catch turns into false.
            return scheduleEventArgs != null && Schedules.Any(scheduler => scheduler.TaskName.Equals(scheduleEventArgs.TaskName));
        }
        catch (System.Exception ex)
        {
            Logger.Debug(ex.Message);
        }

        return false;
    }

    public void AddOrUpdate(IEventSubArgs another)
    {
        if (another is not ScheduleSubArgs schedule)
            return;

        // Any stops at the first existing entry whose TryUpdate returns true, so each incoming
        // schedule merges into at most one entry and is appended only when none accepts it.
        var updatedSchedules = Schedules.ToList();

        var schedulesToBeUpdated = schedule.Schedules;
        foreach (var currentSchedule in schedulesToBeUpdated)
        {
            var scheduleExist = updatedSchedules.Any(originalSchedule => originalSchedule.TryUpdate(currentSchedule));
            if (!scheduleExist)
                updatedSchedules.Add(currentSchedule);
        }

        // The array is replaced rather than edited, so anyone holding the old array keeps the
        // previous list.
        Schedules = updatedSchedules.ToArray();
    }

    public bool TryRemove(IEventSubArgs another, out string[] removedEventHashes)
    {
        if (another is not ScheduleSubArgs newArg || Schedules == null)
        {
            removedEventHashes = System.Array.Empty<string>();
            return false;
        }

        // Matches are collected before RemoveAll so they can be hashed; e.g. existing [A, B, A]
        // with a request for [A] removes both A entries (removeCount 2), leaves [B] and reports
        // ScheduleEvent_A once if a removed A had triggers.
        var gonnaBeRemovedSchedule = Schedules.ToList();
        var schedulesToBeRemoved = new List<ScheduleSubscription>();
        var removeCount = 0;
        foreach (var schedule in newArg.Schedules)
        {
            schedulesToBeRemoved.AddRange(gonnaBeRemovedSchedule.Where(oldSchedule => oldSchedule.TaskName == schedule.TaskName));
            removeCount += gonnaBeRemovedSchedule.RemoveAll(oldSchedule => oldSchedule.TaskName == schedule.TaskName);
        }
        var toBeRemovedArg = new ScheduleSubArgs
        {
            Schedules = schedulesToBeRemoved.ToArray()
        };

        // Only removed entries with triggers produce hashes, so removing trigger-less schedules
        // reports none yet still returns true.
        removedEventHashes = toBeRemovedArg.GetEventHashes();

        Schedules = gonnaBeRemovedSchedule.ToArray();

        return removeCount > 0;
    }

    /// <summary>
    /// Null Schedules or null trigger lists count as empty, so this needs at least one schedule
    /// with a non-empty trigger list.
    /// </summary>
    public bool IsValid() => Schedules?.Any(it => it.Triggers?.Any() ?? false) ?? false;

    /// <summary>
    /// Schedules without triggers are skipped, and repeated task names collapse to one hash.
    /// </summary>
    public string[] GetEventHashes() 
        => Schedules?.Where(it => it.Triggers?.Any() ?? false)
                    .Select(it => $"{KnownEvents.ScheduleEvent}_{it.TaskName}")
                    .Distinct()
                    .ToArray() ?? System.Array.Empty<string>();
}


public class SessionChangeSubArgs : Serialization<SessionChangeSubArgs>, IEventSubArgs
{
    /// <summary>
    /// Each trigger is written and read as its enum name rather than a number.
    /// </summary>
    [JsonProperty(ItemConverterType = typeof(StringEnumConverter))]
    public SessionChangeTrigger[] Triggers { get; set; }

    public bool ShouldHandleEvent(Event e)
    {
        try
        {
            // Only SessionChangeEvent passes; UndelayedSessionChangeEvent carries the same args
            // type but is handled by UndelayedSessionChangeSubArgs.
            if (!$"{KnownEvents.SessionChangeEvent}".Equals(e?.Name, System.StringComparison.OrdinalIgnoreCase))
                return false;

            if (e?.EventArgs == null) 
                return false;

            var schedulerEventArgs = SessionChangeEventArgs.FromJson(e.EventArgs);

            if (schedulerEventArgs == null || Triggers == null)
                return false;

            return Triggers.Contains(schedulerEventArgs.Trigger);
        }
        catch (System.Exception ex)
        {
            Logger.Debug(ex.Message);
        }

        return false;
    }

    public void AddOrUpdate(IEventSubArgs another)
    {
        if (another is not SessionChangeSubArgs schedule)
            return;

        // Set union, e.g. [A, B] merged with [B, C] gives [A, B, C]; both instances need non-null
        // Triggers.
        var updatedTriggers = Triggers.ToList();
        updatedTriggers.AddRange(schedule.Triggers);

        Triggers = updatedTriggers.Distinct().ToArray();
    }

    public bool TryRemove(IEventSubArgs another, out string[] removedEventHashes)
    {
        if (another is not SessionChangeSubArgs newArg || Triggers == null)
        {
            removedEventHashes = System.Array.Empty<string>();
            return false;
        }

        // Hashes come from the request's triggers whether or not each was subscribed, unlike
        // ScheduleSubArgs, which hashes only what it removed.
        removedEventHashes = newArg.GetEventHashes();
        var gonnaBeRemovedTriggers = Triggers.ToList();
        // The request's Triggers must be non-null unless the current list is empty.
        var removeCount = gonnaBeRemovedTriggers.RemoveAll(type => newArg.Triggers.Contains(type));

        Triggers = gonnaBeRemovedTriggers.Distinct().ToArray();

        return removeCount > 0;
    }

    public bool IsValid() => Triggers?.Any() ?? false;

    /// <summary>
    /// These strings equal what Event.GetEventHashes builds for a SessionChangeEvent with the same
    /// trigger.
    /// </summary>
    public string[] GetEventHashes() => Triggers?.Select(trigger => $"{KnownEvents.SessionChangeEvent}_{trigger}").Distinct().ToArray()
                                        ?? System.Array.Empty<string>();
}


/// <summary>
/// Same rules as SessionChangeSubArgs, keyed to UndelayedSessionChangeEvent; its hashes equal those
/// Event.GetEventHashes builds for that name.
/// </summary>
public class UndelayedSessionChangeSubArgs : Serialization<UndelayedSessionChangeSubArgs>, IEventSubArgs
{
    [JsonProperty(ItemConverterType = typeof(StringEnumConverter))]
    public SessionChangeTrigger[] Triggers { get; set; }

    public bool ShouldHandleEvent(Event e)
    {
        try
        {
            if (!$"{KnownEvents.UndelayedSessionChangeEvent}".Equals(e?.Name, System.StringComparison.OrdinalIgnoreCase))
                return false;

            // Unlike SessionChangeSubArgs, null Triggers is rejected before the JSON is parsed.
            if (e?.EventArgs == null || Triggers == null)
                return false;

            var schedulerEventArgs = SessionChangeEventArgs.FromJson(e.EventArgs);

            return schedulerEventArgs != null && Triggers.Contains(schedulerEventArgs.Trigger);
        }
        catch (System.Exception ex)
        {
            Logger.Debug(ex.Message);
        }

        return false;
    }

    public void AddOrUpdate(IEventSubArgs another)
    {
        if (another is not UndelayedSessionChangeSubArgs schedule)
            return;

        var updatedTriggers = Triggers.ToList();
        updatedTriggers.AddRange(schedule.Triggers);

        Triggers = updatedTriggers.Distinct().ToArray();
    }

    public bool TryRemove(IEventSubArgs another, out string[] removedEventHashes)
    {
        if (another is not UndelayedSessionChangeSubArgs newArg || Triggers == null)
        {
            removedEventHashes = System.Array.Empty<string>();
            return false;
        }

        removedEventHashes = newArg.GetEventHashes();
        var gonnaBeRemovedTriggers = Triggers.ToList();
        var removeCount = gonnaBeRemovedTriggers.RemoveAll(type => newArg.Triggers.Contains(type));

        Triggers = gonnaBeRemovedTriggers.Distinct().ToArray();

        return removeCount > 0;
    }

    public bool IsValid() => Triggers?.Any() ?? false;

    public string[] GetEventHashes() => Triggers?.Select(trigger => $"{KnownEvents.UndelayedSessionChangeEvent}_{trigger}").Distinct().ToArray()
                                        ?? System.Array.Empty<string>();
}

/// <summary>
/// Trigger-set filter for WlanNotificationEvent, with the same merge and removal rules as the
/// session filters.
/// </summary>
public class WlanEventSubArgs : Serialization<WlanEventSubArgs>, IEventSubArgs
{
    [JsonProperty(ItemConverterType = typeof(StringEnumConverter))]
    public WlanEventTrigger[] Triggers { get; set; }

    public bool ShouldHandleEvent(Event e)
    {
        try
        {
            if (!$"{KnownEvents.WlanNotificationEvent}".Equals(e?.Name, System.StringComparison.OrdinalIgnoreCase))
                return false;

            if (e?.EventArgs == null) 
                return false;

            var wlanEventArgs = WlanEventArgs.FromJson(e.EventArgs);

            if (wlanEventArgs == null || Triggers == null)
                return false;

            return Triggers.Contains(wlanEventArgs.Trigger);
        }
        catch (System.Exception ex)
        {
            Logger.Debug(ex.Message);
        }

        return false;
    }

    public void AddOrUpdate(IEventSubArgs another)
    {
        if (another is not WlanEventSubArgs @new)
            return;

        var updatedTriggers = Triggers.ToList();
        updatedTriggers.AddRange(@new.Triggers);

        // Distinct drops triggers already present, so adding one twice changes nothing.
        Triggers = updatedTriggers.Distinct().ToArray();
    }

    public bool TryRemove(IEventSubArgs another, out string[] removedEventHashes)
    {
        if (another is not WlanEventSubArgs newArg || Triggers == null)
        {
            removedEventHashes = System.Array.Empty<string>();
            return false;
        }

        removedEventHashes = newArg.GetEventHashes();
        var gonnaBeRemovedTriggers = Triggers.ToList();
        var removedCount = gonnaBeRemovedTriggers.RemoveAll(trigger => newArg.Triggers.Contains(trigger));

        Triggers = gonnaBeRemovedTriggers.Distinct().ToArray();

        // True only if a subscribed trigger was removed, though the hashes above are reported
        // either way.
        return removedCount > 0;
    }

    public bool IsValid() => Triggers?.Any() ?? false;

    /// <summary>
    /// One hash per distinct trigger, and null Triggers gives an empty array.
    /// </summary>
    public string[] GetEventHashes() => Triggers?.Select(trigger => $"{KnownEvents.WlanNotificationEvent}_{trigger}").Distinct().ToArray()
                                        ?? System.Array.Empty<string>();
}
