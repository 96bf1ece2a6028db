/*
 * Filters power events for one subscriber by trigger type and keeps the set of subscribed
 * triggers. ShouldHandleEvent accepts an event only when three things hold: its name is the power
 * event, its JSON args parse, and the parsed trigger is in Triggers. AddOrUpdate merges another
 * instance's triggers into Triggers and TryRemove subtracts them, while GetEventHashes derives one
 * key per trigger from the same set.
 */
using System;
using System.Linq;
using Evritra.VantageService.Utilities.EventHub.EventArgs;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace Evritra.VantageService.Utilities.EventHub.Subscription.SubArgs
{
    public class PowerEventSubArgs : SerializeUtil.Serialization<PowerEventSubArgs>, IEventSubArgs
    {
        /// <summary>
        /// Triggers serialize to and from JSON as enum names rather than numbers.
        /// </summary>
        [JsonProperty(ItemConverterType = typeof(StringEnumConverter))]
        public PowerTrigger[] Triggers { get; set; }

        public bool ShouldHandleEvent(EventArgs.Event e)
        {
            try
            {
                // Check name
                if (!$"{KnownEvents.PowerEvent}".Equals(e?.Name, StringComparison.OrdinalIgnoreCase))
                {
                    return false;
                }

                // Check args
                if (e?.EventArgs == null)
                {
                    return false;
                }

                // Try parse args
                var powerEventArgs = SerializeUtil.Serialization<PowerEventArgs>.FromJson(e.EventArgs);

                // Check Triggers
                if (powerEventArgs == null || Triggers == null)
                {
                    return false;
                }

                // Whether event matching subscribing trigger
                if (Triggers.Contains(powerEventArgs.Trigger))
                    return true;
            }
            catch (Exception ex)
            {
                // Any failure, such as event args that are not valid JSON for PowerEventArgs, is
                // logged at debug level, and the method falls through to return false.
                LogUtil.Logger.Debug(ex.Message);
            }

            return false;
        }

        public void AddOrUpdate(IEventSubArgs another)
        {
            // Arguments of any other subscription type are ignored and leave Triggers unchanged.
            if (another is not PowerEventSubArgs newArg)
            {
                return;
            }

            var currentTriggers = Triggers.ToList();
            currentTriggers.AddRange(newArg.Triggers);
            // Distinct keeps the union free of duplicates, so adding a trigger that is already
            // present changes nothing.
            Triggers = currentTriggers.Distinct().ToArray();
        }

        public bool TryRemove(IEventSubArgs another, out string[] removedEventHashes)
        {
            if (another is not PowerEventSubArgs newArg || Triggers == null)
            {
                removedEventHashes = Array.Empty<string>();
                return false;
            }

            // Get unsubscription event hash list
            removedEventHashes = newArg.GetEventHashes();

            // The reported hashes come from every trigger in the request, whether or not it was
            // subscribed; only the return value tells whether anything was actually removed.
            var currentTriggers = Triggers.ToList();
            var removeCount = currentTriggers.RemoveAll(type => newArg.Triggers.Contains(type));
            Triggers = currentTriggers.Distinct().ToArray();

            return removeCount > 0;
        }

        public bool IsValid()
        {
            // Check events
            if (Triggers == null)
            {
                return false;
            }

            // Check events length
            return Triggers.Any();
        }

        public string[] GetEventHashes()
        {
            // Each hash is the power event name and the trigger joined by an underscore; a null
            // Triggers yields an empty array.
            return Triggers?
                .Select(trigger => $"{KnownEvents.PowerEvent}_{trigger}")
                .Distinct()
                .ToArray() ?? Array.Empty<string>();
        }
    }
}
