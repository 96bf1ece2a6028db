using System;
using System.Threading;
using System.Xml.Serialization;
using Newtonsoft.Json;

namespace Evritra.VantageService.Utilities.Contract
{
    using System.Security.AccessControl;
    using System.Text.RegularExpressions;
    using SerializeUtil;

    [JsonObject("request")]
    public sealed class Request : MarshalByRefObject
    {
        /// <summary>
        /// A 32-character hex GUID with no dashes, so it contains only word characters and fits the
        /// Id pattern.
        /// </summary>
        private string _id = Guid.NewGuid().ToString("N");

        /// <summary>
        /// Gets or sets contract name, used by the pipe server to
        /// find correct handler to process this request.
        /// </summary>
        [JsonProperty("contract")]
        public string Contract { get; set; }

        /// <summary>
        /// Gets or sets command for current contract.
        /// Every contract can process multiple commands.
        /// </summary>
        [JsonProperty("command")]
        public string Command { get; set; }

        /// <summary>
        /// Gets or sets payload string for current command.
        /// We are using XML as data transfer interface.
        /// </summary>
        [JsonProperty("payload")]
        public string Payload { get; set; }

        /// <summary>
        /// Gets or sets the name of target addin that meet following criteria:
        /// 1. AddinType = query;
        /// 2. QueryType = respond.
        /// This means current request will directly send to target addin without broadcasting.
        /// </summary>
        [JsonProperty("targetAddin")]
        public string TargetAddin { get; set; }

        /// <summary>
        /// Gets or sets the id which will used to pass into CancellationTokenSource.
        /// this id is readonly right now, as we already put <see cref="Contract"/> and
        /// <see cref="Command"/> as prefix.
        /// </summary>
        [JsonProperty("cancelEvent")]
        public string Id
        {
            get
            {
                // Example: contract "A" and command "B" give "A-B#<guid>", which is also the name
                // of the cancel event.
                return $"{this.Contract}-{this.Command}#{this._id}";
            }

            set
            {
                // Only the part after the first '#' is kept; Contract and Command are not changed
                // by the setter. Values that do not match the pattern are ignored.
                if ((value != null) && Regex.IsMatch(value, @"\w+-\w+#\w+"))
                {
                    this._id = value.Split('#')[1];
                }
            }
        }

        /// <summary>
        /// Gets or sets the value that uniquely identify a client, this can be User Name, Machine Name, or Machine UUID.
        /// </summary>
        [JsonProperty("clientId")]
        public string ClientId { get; set; }

        /// <summary>
        /// Gets or sets the value that represented the process id where the request was made from.
        /// </summary>
        [JsonProperty("callerPid")]
        public uint CallerPid { get; set; }

        /// <summary>
        /// Gets the existing named EventWaitHandle whose name is <see cref="Id"/>,
        /// opened for waiting upon.
        /// </summary>
        [XmlIgnore]
        [JsonIgnore]
        public EventWaitHandle CancelEventHandle
        {
            get
            {
                // Throws if no event with this name exists; there is only Synchronize access, so
                // the handle can be waited on but not signalled.
                return EventWaitHandleAcl.OpenExisting(this.Id, EventWaitHandleRights.Synchronize);
            }
        }

        public static Request FromJson(string payload) => Serialization<Request>.FromJson(payload);

        public static Request FromXml(string payload) => Serialization<Request>.FromXml(payload);

        public string ToJson() => SerializeUtil.ToJson(this);

        public string ToIntentedJson() => SerializeUtil.ToIntentedJson(this);

        public string ToXml() => SerializeUtil.ToXml(this);
    }
}
