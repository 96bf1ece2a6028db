/*
 * Defines a message queue request and its reply as payloads that carry the same data as XML or
 * JSON. A request gives an id, the associated app, the requesting component and a file location,
 * plus an array of key and value substitutions. A result reports a Result value and a description.
 * Each simple field uses the same lowercase name as an XML attribute and as a JSON property.
 */
using System.Xml.Serialization;
using Newtonsoft.Json;
using SerializeUtil = Evritra.VantageService.Utilities.SerializeUtil;

namespace Evritra.VantageService.Utilities.Contract.Messaging
{
    [XmlRoot(ElementName = "MessageQueueRequest")]
        public sealed class MessageQueueRequest : SerializeUtil.Serialization<MessageQueueRequest>
    {
        [XmlAttribute(AttributeName = "id")]
        [JsonProperty("id")]
        public string Id { get; set; }

        [XmlAttribute(AttributeName = "associatedApp")]
        [JsonProperty("associatedApp")]
        public string AssociatedApp { get; set; }

        [XmlAttribute(AttributeName = "requestingComponent")]
        [JsonProperty("requestingComponent")]
        public string RequestingComponent { get; set; }

        [XmlAttribute(AttributeName = "fileLocation")]
        [JsonProperty("fileLocation")]
        public string FileLocation { get; set; }

        /// <summary>
        /// In XML the substitutions nest as Substitution elements inside a Resources element, while
        /// in JSON they form a "resources" array of key and value objects.
        /// </summary>
        [JsonProperty("resources")]
        [XmlArray(ElementName = "Resources")]
        [XmlArrayItem(ElementName = "Substitution")]
        public Substitution[] Resources { get; set; }
    }

    public sealed class Substitution : SerializeUtil.Serialization<Substitution>
    {
        [XmlAttribute(AttributeName = "key")]
        [JsonProperty("key")]
        public string Key { get; set; }

        [XmlAttribute(AttributeName = "value")]
        [JsonProperty("value")]
        public string Value { get; set; }
    }

    [XmlRoot(ElementName = "MessageRequestResult")]
    public sealed class MessageRequestResult : SerializeUtil.Serialization<MessageRequestResult>
    {
        /// <summary>
        /// StringEnumConverter writes the enum in JSON as its member name rather than its number,
        /// while XML keeps it in a result attribute.
        /// </summary>
        [XmlAttribute(AttributeName = "result")]
        [JsonConverter(typeof(Newtonsoft.Json.Converters.StringEnumConverter))]
        public Result Result { get; set; }

        [XmlAttribute(AttributeName = "description")]
        [JsonProperty("description")]
        public string Description { get; set; }
    }
}
