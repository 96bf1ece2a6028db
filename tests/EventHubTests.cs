/*
 * Checks how the event hub pairs events with subscriptions. An Event turns its Name and JSON
 * EventArgs into hash strings. Each IEventSubArgs kind, parsed from JSON by Parse, decides whether
 * it handles an event and lists the hashes it produces. The tests check that event and
 * subscription hashes agree, that AddOrUpdate merges entries, and that TryRemove takes entries out
 * and reports the hashes that disappear. Malformed or foreign-kind input must change nothing, and
 * the ScheduleTrigger factories and their JSON form are checked last.
 */
using System;
using Evritra.VantageService.Utilities.EventHub.EventArgs;
using Evritra.VantageService.Utilities.EventHub.Subscription.SubArgs;
using Evritra.VantageService.Utilities.SerializeUtil;
using Xunit;

namespace Tests
{
    public class EventHubTests
    {
        /// <summary>
        /// Deserialises json into the given subscription type and casts it, so one theory can drive
        /// every subscription kind.
        /// </summary>
        private static IEventSubArgs Parse(Type type, string json) => (IEventSubArgs)SerializationReflect.FromJson(json, type);

        /// <summary>
        /// The hub routes an event to the subscriptions whose hashes it produces, so an event's hash must be one its
        /// handling subscription produces too.
        /// </summary>
        [Theory]
        [InlineData("AppxDeploymentEvent", "{AppxPfn:'Contoso.App_abc',Trigger:'Update'}", "AppxDeploymentEvent_CONTOSO.APP_ABC_Update", null, null)]
        [InlineData("BulkProcessMonitorEvent", null, "BulkProcessMonitorEvent", null, null)]
        [InlineData("DeviceChangeEvent", "{DeviceName:'usb',DeviceGuid:'a5dcbf10-6530-11d2-901f-00c04fb951ed',Trigger:32772}", "DeviceChangeEvent_a5dcbf10-6530-11d2-901f-00c04fb951ed_DeviceRemoveComplete", null, null)]
        [InlineData("networkchangeevent", "{Trigger:'AvailabilityChanged',IsConnected:true}", "NetworkChangeEvent_AvailabilityChanged", null, null)]
        [InlineData("MyAddinEvent", "anything", "CustomEvent_MyAddinEvent", null, null)]
        [InlineData("PowerEvent", "{Trigger:'ResumeSuspend'}", "PowerEvent_ResumeSuspend", typeof(PowerEventSubArgs), "{Triggers:['Suspend','ResumeSuspend']}")]
        [InlineData("ProcessMonitorEvent", "{AppxPfn:'Contoso.App_abc',Trigger:'Start',Pid:4}", "ProcessMonitorEvent_CONTOSO.APP_ABC_Start", typeof(ProcessMonitorSubArgs), "{Apps:[{AppxPfn:'Contoso.App_abc',Triggers:['Start']}]}")]
        [InlineData("ProcessMonitorEvent", @"{ProcessFullPath:'C:\\Tools\\Note.exe',Trigger:'Stop'}", "ProcessMonitorEvent_Regex_Stop", typeof(ProcessMonitorSubArgs), @"{Apps:[{PathPattern:'note\\.exe$',Triggers:['Stop']}]}")]
        [InlineData("RegistryChangeEvent", @"{KeyPath:'HKEY_LOCAL_MACHINE\\Software\\Evritra',ValueName:'Mode'}", @"RegistryChangeEvent_64_HKEY_LOCAL_MACHINE\SOFTWARE\EVRITRA_MODE", typeof(RegistryChangeEventSubArgs), "{Keys:[{KeyPath:'hklm/Software/Evritra',ValueName:'Mode'}]}")]
        [InlineData("RegistryChangeEvent", @"{KeyPath:'HKLM\\Software\\Evritra',ValueName:'Other',Is32BitView:true}", @"RegistryChangeEvent_32_HKEY_LOCAL_MACHINE\SOFTWARE\EVRITRA_", typeof(RegistryChangeEventSubArgs), "{Keys:[{KeyPath:'HKEY_LOCAL_MACHINE|Software|Evritra',Is32BitView:true}]}")]
        [InlineData("ScheduleEvent", "{TaskName:'Backup'}", "ScheduleEvent_Backup", typeof(ScheduleSubArgs), "{Schedules:[{TaskName:'Backup',Triggers:[{Type:'Idle'}]}]}")]
        [InlineData("SessionChangeEvent", "{Trigger:'Unlock'}", "SessionChangeEvent_Unlock", typeof(SessionChangeSubArgs), "{Triggers:['Lock','Unlock']}")]
        [InlineData("UndelayedSessionChangeEvent", "{Trigger:'Logon'}", "UndelayedSessionChangeEvent_Logon", typeof(UndelayedSessionChangeSubArgs), "{Triggers:['Logon']}")]
        [InlineData("WlanNotificationEvent", "{Trigger:'Disconnected'}", "WlanNotificationEvent_Disconnected", typeof(WlanEventSubArgs), "{Triggers:['Disconnected']}")]
        public void EventHashIsOneTheHandlingSubscriptionProduces(string name, string args, string hash, Type subArgsType, string subArgs)
        {
            // The event names and hashes follow these rules. The name matches ignoring case but is
            // written canonically, so networkchangeevent gives NetworkChangeEvent_. An unknown
            // name becomes CustomEvent_<name> whatever its args. Package names are upper-cased,
            // and triggers, even numeric ones, appear by enum name. A path-pattern process event
            // gets the shared Regex hash. A registry key is expanded from HKLM, upper-cased and
            // prefixed by 64, or 32 when Is32BitView is set.
            var e = new Event { Name = name, EventArgs = args };

            // The check uses Contains because one event may produce several hashes. The 32-bit
            // registry event with ValueName Other must also yield the key-level hash ending in an
            // underscore, which a subscription without ValueName produces.
            Assert.Contains(hash, e.GetEventHashes());
            // Kinds without a subscription argument here are checked only for the hash the event
            // produces.
            if (subArgsType != null)
            {
                // In the registry cases the subscription writes its key with slashes, pipes, a
                // short or long hive name and other casing. It must still normalise to the same
                // hash as the event.
                var subscription = Parse(subArgsType, subArgs);
                Assert.True(subscription.ShouldHandleEvent(e));
                Assert.Contains(hash, subscription.GetEventHashes());
            }
        }

        /// <summary>
        /// Each subscription kind with several entries: the event is handled only once the added entry is merged in,
        /// and no longer once it is removed. Hash lists are space-separated, in the order the code gives them.
        /// Trigger kinds report the requested triggers as removed; entry kinds (keyed by name) report the hashes that only the removed entries produced.
        /// </summary>
        [Theory]
        [InlineData(typeof(PowerEventSubArgs), "{Triggers:['Suspend','ResumeSuspend']}", "{Triggers:['ResumeSuspend','BatteryLow']}",
            "PowerEvent", "{Trigger:'BatteryLow'}", "{Triggers:['BatteryLow','OemEvent']}",
            "PowerEvent_Suspend PowerEvent_ResumeSuspend PowerEvent_BatteryLow", "PowerEvent_BatteryLow PowerEvent_OemEvent", "PowerEvent_Suspend PowerEvent_ResumeSuspend")]
        [InlineData(typeof(ProcessMonitorSubArgs),
            @"{Apps:[{FriendlyName:'edge',AppxPfn:'Contoso.Edge_abc',Triggers:['Start']},{FriendlyName:'note',PathPattern:'note\\.exe$',Triggers:['Start','Stop']}]}",
            "{Apps:[{FriendlyName:'edge',AppxPfn:'Contoso.Edge_abc',Triggers:['Start','Stop']},{FriendlyName:'all',AppxPfn:'.*',PathPattern:'.*',Triggers:['Start']}]}",
            "ProcessMonitorEvent", "{AppxPfn:'contoso.edge_abc',Trigger:'Stop'}", "{Apps:[{FriendlyName:'edge'},{FriendlyName:'ghost'}]}",
            "ProcessMonitorEvent_CONTOSO.EDGE_ABC_Start ProcessMonitorEvent_CONTOSO.EDGE_ABC_Stop ProcessMonitorEvent_Regex_Start ProcessMonitorEvent_Regex_Stop BulkProcessMonitorEvent",
            "ProcessMonitorEvent_CONTOSO.EDGE_ABC_Start ProcessMonitorEvent_CONTOSO.EDGE_ABC_Stop",
            "ProcessMonitorEvent_Regex_Start ProcessMonitorEvent_Regex_Stop BulkProcessMonitorEvent")]
        [InlineData(typeof(RegistryChangeEventSubArgs),
            @"{Keys:[{FriendlyName:'a',KeyPath:'HKLM\\Software\\Evritra\\A',ValueName:'Enabled'},{FriendlyName:'b',KeyPath:'HKCU/Software/Evritra/B'}]}",
            @"{Keys:[{FriendlyName:'a',KeyPath:'HKLM\\Software\\Evritra\\A',ValueName:'Mode',Is32BitView:true},{FriendlyName:'c',KeyPath:'HKEY_LOCAL_MACHINE\\Software\\Evritra\\C'}]}",
            "RegistryChangeEvent", @"{KeyPath:'HKEY_LOCAL_MACHINE\\SOFTWARE\\Evritra\\A',ValueName:'Mode',Is32BitView:true}", "{Keys:[{FriendlyName:'a'},{FriendlyName:'ghost'}]}",
            @"RegistryChangeEvent_32_HKEY_LOCAL_MACHINE\SOFTWARE\EVRITRA\A_MODE RegistryChangeEvent_64_HKEY_CURRENT_USER\SOFTWARE\EVRITRA\B_ RegistryChangeEvent_64_HKEY_LOCAL_MACHINE\SOFTWARE\EVRITRA\C_",
            @"RegistryChangeEvent_32_HKEY_LOCAL_MACHINE\SOFTWARE\EVRITRA\A_MODE",
            @"RegistryChangeEvent_64_HKEY_CURRENT_USER\SOFTWARE\EVRITRA\B_ RegistryChangeEvent_64_HKEY_LOCAL_MACHINE\SOFTWARE\EVRITRA\C_")]
        [InlineData(typeof(ScheduleSubArgs),
            "{Schedules:[{TaskName:'Backup',Triggers:[{Type:'Daily'}]},{TaskName:'Scan',Triggers:[]}]}",
            "{Schedules:[{TaskName:'Scan',Triggers:[{Type:'Idle'}]},{TaskName:'Report',Triggers:[{Type:'Weekly'}]}]}",
            "ScheduleEvent", "{TaskName:'Report'}", "{Schedules:[{TaskName:'Report'},{TaskName:'Ghost'}]}",
            "ScheduleEvent_Backup ScheduleEvent_Scan ScheduleEvent_Report", "ScheduleEvent_Report", "ScheduleEvent_Backup ScheduleEvent_Scan")]
        [InlineData(typeof(SessionChangeSubArgs), "{Triggers:['Logon','Lock']}", "{Triggers:['Lock','Unlock']}",
            "SessionChangeEvent", "{Trigger:'Unlock'}", "{Triggers:['Unlock','RemoteControl']}",
            "SessionChangeEvent_Logon SessionChangeEvent_Lock SessionChangeEvent_Unlock", "SessionChangeEvent_Unlock SessionChangeEvent_RemoteControl", "SessionChangeEvent_Logon SessionChangeEvent_Lock")]
        [InlineData(typeof(UndelayedSessionChangeSubArgs), "{Triggers:['Logon','Lock']}", "{Triggers:['Lock','Unlock']}",
            "UndelayedSessionChangeEvent", "{Trigger:'Unlock'}", "{Triggers:['Unlock','RemoteControl']}",
            "UndelayedSessionChangeEvent_Logon UndelayedSessionChangeEvent_Lock UndelayedSessionChangeEvent_Unlock",
            "UndelayedSessionChangeEvent_Unlock UndelayedSessionChangeEvent_RemoteControl", "UndelayedSessionChangeEvent_Logon UndelayedSessionChangeEvent_Lock")]
        [InlineData(typeof(WlanEventSubArgs), "{Triggers:['Connected']}", "{Triggers:['Disconnected','Connected']}",
            "WlanNotificationEvent", "{Trigger:'Disconnected'}", "{Triggers:['Disconnected']}",
            "WlanNotificationEvent_Connected WlanNotificationEvent_Disconnected", "WlanNotificationEvent_Disconnected", "WlanNotificationEvent_Connected")]
        public void SubscriptionMergesMatchesAndRemoves(Type type, string initial, string added, string eventName, string eventArgs, string removed,
            string hashesAfterAdd, string removedHashes, string hashesLeft)
        {
            // initial alone does not handle e. added carries the trigger or entry that does.
            var subscription = Parse(type, initial);
            var e = new Event { Name = eventName, EventArgs = eventArgs };
            var malformed = new Event { Name = eventName, EventArgs = "{oops" };
            // A subscription of a different kind, so merging it must change nothing and removing
            // it must fail. Wlan stands in for the Power case so that the kind always differs from
            // type.
            IEventSubArgs otherKind = type == typeof(PowerEventSubArgs) ? new WlanEventSubArgs() : new PowerEventSubArgs();

            Assert.False(subscription.ShouldHandleEvent(e));
            // Trigger kinds merge as a union in first-seen order, giving Suspend, ResumeSuspend,
            // then BatteryLow. Entry kinds replace an entry with the same FriendlyName and append
            // new names: edge gains Stop, registry entry a moves to Mode in the 32-bit view, and
            // Scan takes the Idle trigger.
            subscription.AddOrUpdate(Parse(type, added));
            subscription.AddOrUpdate(otherKind);
            Assert.True(subscription.ShouldHandleEvent(e));
            // A name that merely contains the subscribed name is a different, custom event and is
            // not handled.
            Assert.False(subscription.ShouldHandleEvent(new Event { Name = "Custom" + eventName, EventArgs = eventArgs }));
            // Args that are not valid JSON make the event produce no hashes and match nothing,
            // without throwing.
            Assert.False(subscription.ShouldHandleEvent(malformed));
            Assert.Empty(malformed.GetEventHashes());
            // Compared in order. In the process case the catch-all entry contributes
            // BulkProcessMonitorEvent after the per-app and Regex hashes.
            Assert.Equal(hashesAfterAdd.Split(' '), subscription.GetEventHashes());

            // Trigger kinds remove by trigger and entry kinds by FriendlyName. Names with no
            // entry, such as ghost, are ignored, and the call still returns true.
            Assert.True(subscription.TryRemove(Parse(type, removed), out var removedNow));
            // PowerEvent_OemEvent is reported although it was never subscribed, while the registry
            // case reports only entry a's 32-bit hash, which no other entry produces.
            Assert.Equal(removedHashes.Split(' '), removedNow);
            Assert.Equal(hashesLeft.Split(' '), subscription.GetEventHashes());
            Assert.False(subscription.ShouldHandleEvent(e));
            // The same removal a second time returns false because none of its entries or triggers
            // is left.
            Assert.False(subscription.TryRemove(Parse(type, removed), out _));
            // A subscription of another kind is never removed and reports an empty hash list, not
            // null.
            Assert.False(subscription.TryRemove(otherKind, out var none));
            Assert.Empty(none);
        }

        /// <summary>
        /// Entries that share a hash: removing one reports only the hashes no remaining entry produces, and the
        /// remaining entry still handles its event.
        /// </summary>
        [Theory]
        [InlineData(typeof(ProcessMonitorSubArgs),
            @"{Apps:[{FriendlyName:'a',PathPattern:'a\\.exe$',Triggers:['Start']},{FriendlyName:'b',PathPattern:'b\\.exe$',Triggers:['Start','Stop']}]}",
            "{Apps:[{FriendlyName:'b'}]}", "ProcessMonitorEvent_Regex_Stop", "ProcessMonitorEvent", @"{ProcessFullPath:'C:\\a.exe',Trigger:'Start'}")]
        [InlineData(typeof(RegistryChangeEventSubArgs),
            @"{Keys:[{FriendlyName:'a',KeyPath:'HKLM\\Software\\X',ValueName:'Mode'},{FriendlyName:'b',KeyPath:'HKLM\\Software\\X',ValueName:'Mode'}]}",
            "{Keys:[{FriendlyName:'b'}]}", "", "RegistryChangeEvent", @"{KeyPath:'HKLM\\Software\\X',ValueName:'Mode'}")]
        public void RemovingAnEntryKeepsTheHashesOthersStillProduce(Type type, string initial, string removed, string removedHashes, string eventName, string eventArgs)
        {
            // In the process case a and b both produce Regex_Start, so removing b reports only
            // Regex_Stop. In the registry case both produce an identical hash, so nothing is
            // reported.
            var subscription = Parse(type, initial);

            Assert.True(subscription.TryRemove(Parse(type, removed), out var removedNow));
            // RemoveEmptyEntries turns the registry case's empty expectation into an empty array,
            // where a plain Split would give one empty string.
            Assert.Equal(removedHashes.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries), removedNow);
            // Entry a must still be routed through the shared hash after b is gone.
            Assert.True(subscription.ShouldHandleEvent(new Event { Name = eventName, EventArgs = eventArgs }));
        }

        [Fact]
        public void RegistryValueNamesMatchIgnoringCaseAndAKeyEventWithoutValueReachesLaterKeys()
        {
            // Three entries: key X with value Mode, key Y with value Other, and key Y without a
            // value.
            var subscription = Parse(typeof(RegistryChangeEventSubArgs),
                @"{Keys:[{KeyPath:'HKLM\\Software\\X',ValueName:'Mode'},{KeyPath:'HKLM\\Software\\Y',ValueName:'Other'},{KeyPath:'HKLM\\Software\\Y'}]}");

            // Value names match ignoring case, so mode matches Mode.
            Assert.True(subscription.ShouldHandleEvent(new Event { Name = "RegistryChangeEvent", EventArgs = @"{KeyPath:'HKLM\\Software\\X',ValueName:'mode'}" }));
            // The event for Y without a value name does not match the Other entry, but it is
            // handled because matching goes on to the later Y entry without a value.
            Assert.True(subscription.ShouldHandleEvent(new Event { Name = "RegistryChangeEvent", EventArgs = @"{KeyPath:'HKLM\\Software\\Y'}" }));
        }

        [Fact]
        public void ScheduleTriggerFactoriesFillTheirKind()
        {
            // Time and delay are passed as strings and parsed. A time that cannot be parsed throws
            // FormatException, as the last assertion shows.
            var daily = ScheduleTrigger.CreateDailyTrigger("2024-03-01T08:30:00", "00:10:00", 2);
            // Optional fields left null are omitted, enums travel by name.
            Assert.Equal(@"{""Type"":""Daily"",""TriggerTime"":""2024-03-01T08:30:00"",""RandomDelay"":""00:10:00"",""Xml"":null,""DaysIntervals"":2}", daily.ToJson());

            // Round-trips through JSON, so the weekly fields must survive serialisation.
            // RandomDays, which is not given, comes back null.
            var weekly = ScheduleTrigger.FromJson(ScheduleTrigger.CreateWeeklyTrigger(days: DaysOfWeek.Monday | DaysOfWeek.Friday, weeksIntervals: 2).ToJson());
            Assert.Equal((ScheduleTypes.Weekly, DaysOfWeek.Monday | DaysOfWeek.Friday, (short?)2, (int?)null), (weekly.Type, weekly.DaysOfWeek, weekly.WeeksIntervals, weekly.RandomDays));

            // The days of the month are passed as an array, and DaysOfWeek stays null for this
            // kind.
            var monthly = ScheduleTrigger.CreateMonthlyTrigger(new[] { 1, 15 }, months: MonthsOfYear.January | MonthsOfYear.July);
            Assert.Equal((ScheduleTypes.Monthly, MonthsOfYear.January | MonthsOfYear.July, (DaysOfWeek?)null), (monthly.Type, monthly.MonthsOfYear, monthly.DaysOfWeek));
            Assert.Equal(new[] { 1, 15 }, monthly.DaysOfMonth);

            // Given only the week, months and days default to all. The trigger time defaults to
            // the same fixed value that the idle trigger gets.
            var byWeekday = ScheduleTrigger.CreateMonthlyDayOfWeekTrigger(weeks: WeeksOfMonth.LastWeek);
            Assert.Equal((ScheduleTypes.MonthlyDayOfWeek, MonthsOfYear.AllMonths, DaysOfWeek.AllDays, WeeksOfMonth.LastWeek, new DateTime(2019, 1, 1)),
                (byWeekday.Type, byWeekday.MonthsOfYear, byWeekday.DaysOfWeek, byWeekday.WeeksOfMonth, byWeekday.TriggerTime));

            var idle = ScheduleTrigger.CreateIdleTrigger();
            Assert.Equal((ScheduleTypes.Idle, new DateTime(2019, 1, 1)), (idle.Type, idle.TriggerTime));
            var xml = ScheduleTrigger.CreateXmlTrigger("<Triggers/>");
            // The XML trigger keeps the given XML and leaves TriggerTime at DateTime.MinValue, not
            // the default the other factories use.
            Assert.Equal((ScheduleTypes.Xml, "<Triggers/>", DateTime.MinValue), (xml.Type, xml.Xml, xml.TriggerTime));

            Assert.Throws<FormatException>(() => ScheduleTrigger.CreateDailyTrigger("tomorrow"));
        }
    }
}
