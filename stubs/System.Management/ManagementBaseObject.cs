// Stands in for WMI (System.Management), which Mono does not implement, answering from the JSON
// repository file named by WMI_REPOSITORY.
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace System.Management
{
    /// <summary>
    /// One WMI instance; its properties come back boxed in the CLR type of their CIM type.
    /// </summary>
    public class ManagementBaseObject : IDisposable
    {
        /// <summary>
        /// CIM type names, as the repository writes them, and the CLR type WMI returns for each.
        /// </summary>
        private static readonly Dictionary<string, Type> CimTypes = new (StringComparer.OrdinalIgnoreCase)
        {
            ["uint8"] = typeof(byte),
            ["sint8"] = typeof(sbyte),
            ["uint16"] = typeof(ushort),
            ["sint16"] = typeof(short),
            ["uint32"] = typeof(uint),
            ["sint32"] = typeof(int),
            ["uint64"] = typeof(ulong),
            ["sint64"] = typeof(long),
            ["real32"] = typeof(float),
            ["real64"] = typeof(double),
            ["char16"] = typeof(char),
            ["boolean"] = typeof(bool),
            ["string"] = typeof(string),
            ["datetime"] = typeof(string),
            ["reference"] = typeof(string),
        };

        internal ManagementBaseObject(JObject instance)
        {
            this.Instance = instance;
        }

        internal JObject Instance { get; set; }

        /// <summary>
        /// Holds no COM handle here, so there is nothing to release.
        /// </summary>
        public void Dispose()
        {
        }

        /// <summary>
        /// Reading a property the instance lacks throws, as WMI does.
        /// </summary>
        public object this[string propertyName] =>
            this.TryGetValue(propertyName, out object value) ? value : throw new ManagementException("Not found");

        internal bool TryGetValue(string propertyName, out object value)
        {
            JToken token = this.Instance.GetValue(propertyName, StringComparison.OrdinalIgnoreCase);
            value = token == null ? null : ToClr(token);
            return token != null;
        }

        /// <summary>
        /// A plain JSON value maps to String, Boolean, Int32, Double or String[]; an object
        /// {"cimtype": value} gives that CIM type's CLR type, a typed array when value is an array.
        /// </summary>
        private static object ToClr(JToken token)
        {
            switch (token.Type)
            {
                case JTokenType.Null:
                    return null;
                case JTokenType.String:
                    return (string)token;
                case JTokenType.Boolean:
                    return (bool)token;
                case JTokenType.Integer:
                    return (int)token;
                case JTokenType.Float:
                    return (double)token;
                case JTokenType.Array:
                    return token.Select(item => (string)item).ToArray();
            }

            JProperty typed = ((JObject)token).Properties().Single();
            if (!CimTypes.TryGetValue(typed.Name, out Type type))
            {
                throw new ManagementException($"Unknown CIM type '{typed.Name}'");
            }

            if (typed.Value is JArray items)
            {
                Array array = Array.CreateInstance(type, items.Count);
                for (int i = 0; i < items.Count; i++)
                {
                    array.SetValue(ToType(items[i], type), i);
                }

                return array;
            }

            return ToType(typed.Value, type);
        }

        private static object ToType(JToken token, Type type)
        {
            if (token.Type == JTokenType.Null)
            {
                return null;
            }

            if (type == typeof(char))
            {
                // char16 is written as a one-character string or as its number code.
                return token.Type == JTokenType.String ? ((string)token)[0] : (char)(int)token;
            }

            return token.ToObject(type);
        }
    }
}
