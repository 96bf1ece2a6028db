/*
 * Turns an event name plus JSON arguments into string keys called event hashes.
 * Event.GetEventHashes parses Name into KnownEvents, ignoring case. It deserializes EventArgs with
 * the matching args type's FromJson and lets that type build its hashes, shaped as
 * "{event}_{key}_{trigger}" or "{event}_{trigger}". Unknown names get a single "CustomEvent_"
 * hash, and failures give an empty array.
 */
using System;
using Evritra.VantageService.Utilities.LogUtil;
using Evritra.VantageService.Utilities.SerializeUtil;
using Newtonsoft.Json;

namespace Evritra.VantageService.Utilities.EventHub.EventArgs;

public class AppxDeploymentEventArgs : Serialization<AppxDeploymentEventArgs>, IKnownEventArgs
{
    public bool HasAllUserUninstalled { get; set; }

    public string AppxPfn { get; set; }

    public AppxDeploymentTrigger Trigger { get; set; }

    public string User { get; set; }


    /// <summary>
    /// Upper-casing makes the key ignore the package name's case, so "abc" and "ABC" give the same
    /// hash; a null AppxPfn leaves an empty segment between two underscores.
    /// </summary>
    public string[] GetEventHashes() => new[]
    {
        $"{KnownEvents.AppxDeploymentEvent}_{AppxPfn?.ToUpperInvariant()}_{Trigger}"
    };
}


public class DeviceChangeEventArgs : Serialization<DeviceChangeEventArgs>, IKnownEventArgs
{
    public DeviceChangeEventArgs(string deviceName, Guid deviceGuid, int action)
    {
        DeviceName = deviceName;
        DeviceGuid = deviceGuid;
        // The int is cast without a range check, so an action with no DeviceChangeTrigger member
        // is kept and prints as its number in the hash.
        Trigger = (DeviceChangeTrigger)action;
    }
        
    public string DeviceName { get; set; }
    public Guid DeviceGuid { get; set; }

    public DeviceChangeTrigger Trigger { get; set; }

    public string[] GetEventHashes() => new[]
    {
        $"{KnownEvents.DeviceChangeEvent}_{DeviceGuid}_{Trigger}"
    };
}


public class Event : Serialization<Event>
{
    public string Name { get; set; }
    public string EventArgs { get; set; }

    private string[] _eventHashes;
    public string[] EventHashes
    {
        // Computed on first read and then kept; later changes to Name or EventArgs are not seen
        // unless null is assigned through the setter first.
        get => _eventHashes ??= GetEventHashes();
        set => _eventHashes = value;
    }

    public string[] GetEventHashes()
    {
        if (!Enum.TryParse(Name, true, out KnownEvents result))
        {
            // The name keeps its original case, e.g. "MyEvent" gives "CustomEvent_MyEvent".
            return new[] { "CustomEvent_" + Name };
        }

        // Any exception from deserializing EventArgs or building hashes is logged and ends in the
        // empty result below instead of reaching the caller.
        try
        {
            switch (result)
            {
                case KnownEvents.AppxDeploymentEvent:
                    return AppxDeploymentEventArgs.FromJson(EventArgs).GetEventHashes();
                case KnownEvents.BulkProcessMonitorEvent:
                    return new[]
                    {
                        $"{KnownEvents.BulkProcessMonitorEvent}"
                    };
                case KnownEvents.DeviceChangeEvent:
                    return DeviceChangeEventArgs.FromJson(EventArgs).GetEventHashes();
                case KnownEvents.NetworkChangeEvent:
                    return NetworkChangeEventArgs.FromJson(EventArgs).GetEventHashes();
                case KnownEvents.PowerEvent:
                    return PowerEventArgs.FromJson(EventArgs).GetEventHashes();
                case KnownEvents.ProcessMonitorEvent:
                    return ProcessMonitorEventArgs.FromJson(EventArgs).GetEventHashes();
                case KnownEvents.RegistryChangeEvent:
                    return RegistryChangeEventArgs.FromJson(EventArgs).GetEventHashes();
                case KnownEvents.ScheduleEvent:
                    return ScheduleEventArgs.FromJson(EventArgs).GetEventHashes();
                case KnownEvents.SessionChangeEvent:
                case KnownEvents.UndelayedSessionChangeEvent:
                    // Both session kinds share one args type; the prefix comes from the parsed
                    // name, so the same trigger yields different hashes for SessionChangeEvent and
                    // UndelayedSessionChangeEvent.
                    SessionChangeEventArgs args = SessionChangeEventArgs.FromJson(EventArgs);
                    return new[] { $"{result}_{args.Trigger}" };
                case KnownEvents.WlanNotificationEvent:
                    return WlanEventArgs.FromJson(EventArgs).GetEventHashes();
            }
        }
        catch (Exception ex)
        {
            Logger.Error(ex.Message);
        }

        // Reached after a caught exception or for a parsed KnownEvents value with no case above.
        return Array.Empty<string>();
    }
}


public class NetworkChangeEventArgs : Serialization<NetworkChangeEventArgs>, IKnownEventArgs
{
    public NetworkChangeTrigger Trigger { get; set; }

    public bool? IsConnected { get; set; }

    public string[] GetEventHashes() => new[]
    {
        $"{KnownEvents.NetworkChangeEvent}_{Trigger}"
    };
}

public class PowerEventArgs : Serialization<PowerEventArgs>, IKnownEventArgs
{
    public PowerTrigger Trigger { get; set; }
    public string[] GetEventHashes() => new[]
    {
        $"{KnownEvents.PowerEvent}_{Trigger}"
    };
}

public class ProcessMonitorEventArgs : Serialization<ProcessMonitorEventArgs>, IKnownEventArgs
{
    public string ProcessFullPath { get; set; }
    public string AppxPfn { get; set; }

    public ProcMonitorTrigger Trigger { get; set; }

    /// <summary>
    /// Pid is left out of the JSON when it has no value.
    /// </summary>
    [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
    public int? Pid { get; set; }

    public string[] GetEventHashes()
    {
        // Without a package name, all events with the same trigger share one "_Regex_" hash; with
        // one, the name is upper-cased as in AppxDeploymentEventArgs.
        return AppxPfn == null
            ? new[] { $"{KnownEvents.ProcessMonitorEvent}_Regex_{Trigger}" }
            : new[] { $"{KnownEvents.ProcessMonitorEvent}_{AppxPfn.ToUpperInvariant()}_{Trigger}" };
    }
}
