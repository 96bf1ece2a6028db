namespace Evritra.VantageService.Utilities.EventHub.EventArgs;

/// <summary>
/// Event kinds the hub knows; an event name that parses as one of these is hashed by its args.
/// </summary>
public enum KnownEvents
{
    AppxDeploymentEvent,
    BulkProcessMonitorEvent,
    DeviceChangeEvent,
    NetworkChangeEvent,
    PowerEvent,
    ProcessMonitorEvent,
    RegistryChangeEvent,
    ScheduleEvent,
    SessionChangeEvent,
    UndelayedSessionChangeEvent,
    WlanNotificationEvent
}

public interface IKnownEventArgs
{
    string[] GetEventHashes();
}

public enum AppxDeploymentTrigger
{
    Install,
    Update,
    Uninstall
}

/// <summary>
/// The device event types a service receives with SERVICE_CONTROL_DEVICEEVENT.
/// </summary>
public enum DeviceChangeTrigger
{
    DeviceArrival = 0x8000,
    DeviceRemoveComplete = 0x8004
}

public enum NetworkChangeTrigger
{
    AddressChanged,
    AvailabilityChanged
}

/// <summary>
/// Same names and numbers as System.ServiceProcess.PowerBroadcastStatus.
/// </summary>
public enum PowerTrigger
{
    QuerySuspend = 0,
    QuerySuspendFailed = 2,
    Suspend = 4,
    ResumeCritical = 6,
    ResumeSuspend = 7,
    BatteryLow = 9,
    PowerStatusChange = 10,
    OemEvent = 11,
    ResumeAutomatic = 18
}

public enum ProcMonitorTrigger
{
    Start,
    Stop
}

/// <summary>
/// Same numbers as System.ServiceProcess.SessionChangeReason.
/// </summary>
public enum SessionChangeTrigger
{
    ConsoleConnect = 1,
    ConsoleDisconnect = 2,
    RemoteConnect = 3,
    RemoteDisconnect = 4,
    Logon = 5,
    Logoff = 6,
    Lock = 7,
    Unlock = 8,
    RemoteControl = 9
}

public enum WlanEventTrigger
{
    Connected,
    Disconnected
}
