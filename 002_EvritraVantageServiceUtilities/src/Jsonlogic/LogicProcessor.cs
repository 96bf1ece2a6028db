/*
 * Evaluates a JSON Logic rule recursively. Scalars are returned as they are, with numbers widened
 * to double, and arrays evaluate each element. For an object, its property name is looked up in
 * LogicOperators and that operator is called with this processor, the argument tokens and the
 * data.
 */
using System.Linq;
using Newtonsoft.Json.Linq;

namespace Evritra.VantageService.Utilities.Jsonlogic
{
    /// <summary>
    ///   A json logic process implement.
    /// </summary>
    public class LogicProcessor : IJsonLogicProcessor
    {
        /// <summary>
        /// Evaluate.
        /// </summary>
        public object Evaluate(JToken rule, object data = null)
        {
            if (rule == null)
            {
                return null;
            }

            // Simple value.
            if (rule is JValue jValue)
            {
                return AdjustType(jValue.Value);
            }

            // Simple array
            if (rule is JArray jArray)
            {
                return jArray.Select(item => Evaluate(item, data)).ToArray();
            }

            // Only the first property is used, and an empty object makes First throw.
            var prop = ((JObject)rule).Properties().First();
            var opName = prop.Name;

            // A single non-array argument is wrapped, so {"var":"a"} passes one token "a".
            var val = (prop.Value as JArray)?.ToArray() ?? new[] { prop.Value };
            // If GetOperator returns null, the result is null.
            return LogicOperators.GetOperator(opName)?.Invoke(this, val, data);
        }

        private object AdjustType(object value)
        {
            if (value.IsNumeric())
            {
                return System.Convert.ToDouble(value);
            }

            return value;
        }
    }
}
