using Newtonsoft.Json.Linq;

namespace Evritra.VantageService.Utilities.Jsonlogic
{
    /// <summary>
    /// Evaluates a json logic rule against a data object.
    /// </summary>
    public interface IJsonLogicProcessor
    {
        /// <summary>
        /// Evaluate.
        /// </summary>
        object Evaluate(JToken rule, object data = null);
    }
}
