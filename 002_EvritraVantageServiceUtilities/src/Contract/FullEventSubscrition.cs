/*
 * Wraps an array of event subscriptions so the shared Serialization base can read and write them
 * as one payload.
 */
namespace Evritra.VantageService.Utilities.Contract
{
    using System.Xml.Serialization;
    using EventHub.Subscription;
    using SerializeUtil;

    public class FullEventSubscrition : Serialization<FullEventSubscrition>
    {
        /// <summary>
        /// In XML, each array item becomes its own EventSubscription element inside an
        /// EventSubscriptions element.
        /// </summary>
        [XmlArray("EventSubscriptions")]
        [XmlArrayItem("EventSubscription")]
        public EventSubscription[] EventSubscriptions { get; set; }
    }
}
