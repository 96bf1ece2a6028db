/*
 * JSON and XML serialization helpers built on Newtonsoft.Json, with XML handled by
 * XmlStringSerializer. JsonUtil checks whether text is JSON and re-indents it, turning a "payload"
 * property that holds JSON text into a real nested object. SerializeUtil adds extension methods
 * that serialize any value. Serialization<T> is a base class that gives a derived type static
 * parsers returning T and instance writers. SerializationReflect calls those same member names
 * (FromJson, ToJson, FromXml, ToXml) by reflection when the type is only known at run time.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Reflection;


namespace Evritra.VantageService.Utilities.SerializeUtil
{
    public static class JsonUtil
    {
        /// <summary>
        /// Returns true when a JSON token can be read from the start of the input, so a bare number
        /// such as "5" counts. Any exception, including the one thrown for a null input, gives
        /// false.
        /// </summary>
        public static bool IsJson(string input)
        {
            try
            {
                using (var reader = new JsonTextReader(new StringReader(input)))
                {
                    JToken.ReadFrom(reader);
                }
                return true;
            }
            catch
            {
                return false;
            }
        }

        // try format deeper nested json string for payload node.
        public static string Prettify(string input)
        {
            if (!IsJson(input))
            {
                return input;
            }

            try
            {
                using (var reader = new JsonTextReader(new StringReader(input)))
                {
                    // The cast throws for a top-level array or scalar that passed IsJson, and the
                    // catch below then returns the input unchanged.
                    var content = (JObject)JToken.ReadFrom(reader);
                    var payloadNode = content.Property("payload");
                    if (payloadNode != null)
                    {
                        string payloadContent = null;
                        // Only a string payload is expanded. For any other type payloadContent
                        // stays null, IsJson(null) is false, and the payload is left as it is.
                        if (payloadNode.Value.Type == JTokenType.String)
                        {
                            payloadContent = (string)payloadNode.Value;
                        }

                        if (IsJson(payloadContent))
                        {
                            using (var payload = new JsonTextReader(new StringReader(payloadContent)))
                            {
                                var node = JToken.ReadFrom(payload);
                                // A payload string holding a JSON array or scalar stays a string.
                                // For example, {"payload":"{\"a\":1}"} is written out indented,
                                // with payload as the nested object {"a":1}.
                                if (node.Type == JTokenType.Object)
                                {
                                    // replace deeper json string
                                    payloadNode.Value = (JObject)node;
                                }
                            }
                        }
                    }

                    return JsonConvert.SerializeObject(content, Formatting.Indented);
                }
            }
            catch
            {
            }

            return input;
        }
    }

    public static class SerializeUtil
    {
        /// <summary>
        /// The serializer writes straight to sw, unindented. The JsonTextWriter is never written
        /// to.
        /// </summary>
        public static string ToJson<T>(this T pThis)
        {
            using var sw = new StringWriter();
            using (new JsonTextWriter(sw)) // proper disposal of StringWriter
            {
                JsonSerializer serializer = new JsonSerializer();
                serializer.Serialize(sw, pThis);
            }
            return sw.ToString();
        }

        public static string ToIntentedJson<T>(this T pThis)
        {
            return JsonConvert.SerializeObject(pThis, Formatting.Indented);
        }

        public static string ToXml<T>(this T pThis)
        {
            return XmlStringSerializer.Serialize(pThis);
        }
    }

    public sealed class SerializationReflect
    {
        public static object FromJson(string payload, Type typeInfo)
        {
            // FlattenHierarchy lets the lookup find a public static FromJson declared on a base
            // class, such as Serialization<T>.FromJson for a derived type. The call throws when
            // the type has no matching member.
            return typeInfo.InvokeMember("FromJson", BindingFlags.Static | BindingFlags.Public | BindingFlags.FlattenHierarchy | BindingFlags.InvokeMethod,
                null, null, new object[] { payload });
        }

        public static string ToJson(object instance, Type typeInfo)
        {
            if (instance == null)
            {
                return null;
            }
            // Returns null for a null instance and also when the invoked method's result is not a
            // string.
            return typeInfo.InvokeMember("ToJson", BindingFlags.Instance | BindingFlags.Public | BindingFlags.InvokeMethod,
                null, instance, new object[] { }) as string;
        }

        public static object FromXml(string payload, Type typeInfo)
        {
            return typeInfo.InvokeMember("FromXml", BindingFlags.Static | BindingFlags.Public | BindingFlags.FlattenHierarchy | BindingFlags.InvokeMethod,
                null, null, new object[] { payload });
        }

        public static string ToXml(object instance, Type typeInfo)
        {
            if (instance == null)
            {
                return null;
            }
            return typeInfo.InvokeMember("ToXml", BindingFlags.Instance | BindingFlags.Public | BindingFlags.InvokeMethod,
                null, instance, new object[] { }) as string;
        }
    }

    /// <summary>
    /// T is meant to be the deriving type itself, so the static FromJson, FromJsonArray and FromXml
    /// return that type.
    /// </summary>
    public abstract class Serialization<T>
    {
        public static T FromJson(string jsonPayload)
        {
            using var reader = new JsonTextReader(new StringReader(jsonPayload));
            var serializer = new JsonSerializer();
            return serializer.Deserialize<T>(reader);
        }

        /// <summary>
        /// Expects a JSON array; the input "null" deserializes to null.
        /// </summary>
        public static T[] FromJsonArray(string payload)
        {
            using var reader = new JsonTextReader(new StringReader(payload));
            var serializer = new JsonSerializer();
            return serializer.Deserialize<T[]>(reader);
        }

        public static T FromXml(string payload)
        {
            return XmlStringSerializer.Deserialize<T>(payload);
        }

        /// <summary>
        /// Serialize receives this as an object, so the runtime type's properties are written, not
        /// only the base class's.
        /// </summary>
        public string ToJson()
        {
            using var sw = new StringWriter();
            using (new JsonTextWriter(sw))  // proper disposal of StringWriter
            {
                var serializer = new JsonSerializer();
                serializer.Serialize(sw, this);
            }
            return sw.ToString();
        }

        public string ToIntentedJson()
        {
            return JsonConvert.SerializeObject(this, Formatting.Indented);
        }

        public string ToXml()
        {
            return XmlStringSerializer.Serialize(this);
        }
    }

    
}
