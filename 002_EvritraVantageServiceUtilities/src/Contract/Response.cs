using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Xml.Serialization;
using Newtonsoft.Json;
using SerializeUtil = Evritra.VantageService.Utilities.SerializeUtil;

namespace Evritra.VantageService.Utilities.Contract
{
    /// <summary>
    /// Serialized with the JSON names given below.
    /// </summary>
    [JsonObject("response")]
    public sealed class Response : MarshalByRefObject
    {
        /// <summary>
        /// Gets or sets response type, default value is Result.
        /// </summary>
        [DefaultValue(ResponseType.Result)]
        [JsonProperty("type")]
        public ResponseType Type { get; set; }

        /// <summary>
        /// Gets or sets percentage value for Progress, default value is -1.
        /// </summary>
        [Obsolete("Percentage is deprecated, Only for SUPlugin in the time being.")]
        [JsonProperty("percentage")]
        public int Percentage { get; set; }

        /// <summary>
        /// Gets or sets error code, default value is 0.
        /// </summary>
        [DefaultValue(0)]
        [JsonProperty("errorcode")]
        public int ErrorCode { get; set; }

        /// <summary>
        /// Gets or sets error description, default value is Succeed.
        /// </summary>
        [DefaultValue("Succeed")]
        [JsonProperty("errordesc")]
        public string ErrorDesc { get; set; } = "Succeed";

        /// <summary>
        /// Gets or sets payload data, default value is Null.
        /// </summary>
        [DefaultValue(null)]
        [JsonProperty("payload")]
        public string Payload { get; set; }

        /// <summary>
        /// Stays null until SetPerformanceData first creates it.
        /// </summary>
        [DefaultValue(null)]
        [XmlIgnore]
        [JsonProperty("performance")]
        public Dictionary<string, string> Performance { get; set; }

        public static Response FromJson(string payload) => SerializeUtil.Serialization<Response>.FromJson(payload);

        public static Response FromXml(string payload) => SerializeUtil.Serialization<Response>.FromXml(payload);

        public string ToJson() => SerializeUtil.SerializeUtil.ToJson(this);

        public string ToIntentedJson() => SerializeUtil.SerializeUtil.ToIntentedJson(this);

        public string ToXml() => SerializeUtil.SerializeUtil.ToXml(this);

        /// <summary>
        /// Writing an existing key overwrites its value rather than throwing.
        /// </summary>
        public void SetPerformanceData(string key, string value)
        {
            if (this.Performance == null)
            {
                this.Performance = new Dictionary<string, string>();
            }

            this.Performance[key] = value;
        }
    }
}
