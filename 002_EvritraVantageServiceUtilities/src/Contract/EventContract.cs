/*
 * Holds string constants for the event hub: one dotted contract name and seven command names,
 * which are sent as text, so changing a value changes the text sent.
 */
namespace Evritra.VantageService.Utilities.Contract
{
    public class EventContract
    {
        public const string Contract = "Evritra.Vantage.EventHub";
        public const string RegisterEventCommand = "RegisterEvent";
        public const string FireEventCommand = "FireEvent";
        /// <summary>
        /// The constant's name differs from its value, so the text sent for this command is
        /// "Listen".
        /// </summary>
        public const string StartMonitorEventCommand = "Listen";
        public const string UnRegisterEventCommand = "UnRegisterEvent";
        public const string GetEventSubscriptionCommand = "GetEventSubscription";
        public const string GetNextRunTimeCommand = "GetNextRunTime";
        public const string EventRecievedCommand = "EventRecieved";
    }
}
