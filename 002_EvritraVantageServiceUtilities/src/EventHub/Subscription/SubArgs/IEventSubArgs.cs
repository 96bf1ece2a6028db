using Evritra.VantageService.Utilities.EventHub.EventArgs;

namespace Evritra.VantageService.Utilities.EventHub.Subscription.SubArgs
{
    /// <summary>
    /// The arguments of one kind of event subscription.
    /// </summary>
    public interface IEventSubArgs
    {
        bool ShouldHandleEvent(Event e);

        void AddOrUpdate(IEventSubArgs another);

        bool TryRemove(IEventSubArgs another, out string[] removedEventHashes);

        bool IsValid();

        string[] GetEventHashes();
    }
}
