using Evritra.VantageService.Utilities.SerializeUtil;

namespace Evritra.VantageService.Utilities.EventHub.Subscription
{
    /// <summary>
    /// One entry of a FullEventSubscrition.
    /// </summary>
    public class EventSubscription : Serialization<EventSubscription>
    {
    }
}
