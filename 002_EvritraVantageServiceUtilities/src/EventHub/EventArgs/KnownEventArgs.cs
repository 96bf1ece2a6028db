/*
 * Event argument types that the event hub serializes. Each one reports the hash strings that
 * subscriptions to its event are matched by, built from the event kind and the argument's own
 * fields.
 */
using Evritra.VantageService.Utilities.EventHub.Subscription.SubArgs;
using Evritra.VantageService.Utilities.SerializeUtil;

namespace Evritra.VantageService.Utilities.EventHub.EventArgs;

public class RegistryChangeEventArgs : Serialization<RegistryChangeEventArgs>, IKnownEventArgs
{
    public string KeyPath { get; set; }

    public string ValueName { get; set; }

    public bool Is32BitView { get; set; }

    /// <summary>
    /// Hashed as a subscription to the changed value and as one to the whole key would be, so
    /// both kinds of subscription match.
    /// </summary>
    public string[] GetEventHashes() => new RegistryChangeEventSubArgs
    {
        Keys = new[]
        {
            new RegistryChangeSubscription { KeyPath = KeyPath, ValueName = ValueName, Is32BitView = Is32BitView },
            new RegistryChangeSubscription { KeyPath = KeyPath, Is32BitView = Is32BitView }
        }
    }.GetEventHashes();
}

public class ScheduleEventArgs : Serialization<ScheduleEventArgs>, IKnownEventArgs
{
    public string TaskName { get; set; }

    /// <summary>
    /// The hash joins KnownEvents.ScheduleEvent, an underscore and the task name, so each task
    /// hashes apart; a null name leaves just the trailing underscore.
    /// </summary>
    public string[] GetEventHashes() => new[] { $"{KnownEvents.ScheduleEvent}_{TaskName}" };
}

public class SessionChangeEventArgs : Serialization<SessionChangeEventArgs>, IKnownEventArgs
{
    public SessionChangeTrigger Trigger { get; set; }

    /// <summary>
    /// The trigger prints as its enum member name, so each trigger has its own hash; WlanEventArgs
    /// uses the same form.
    /// </summary>
    public string[] GetEventHashes() => new[] { $"{KnownEvents.SessionChangeEvent}_{Trigger}" };
}

public class WlanEventArgs : Serialization<WlanEventArgs>, IKnownEventArgs
{
    public WlanEventTrigger Trigger { get; set; }

    public string[] GetEventHashes() => new[] { $"{KnownEvents.WlanNotificationEvent}_{Trigger}" };
}
