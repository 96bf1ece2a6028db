/*
 * Serializable progress update that pairs a step name with a percentage.
 */
namespace Evritra.VantageService.Utilities.Contract.Setup
{
    using SerializeUtil;

    public class ProgressReport : Serialization<ProgressReport>
    {
        public string StepName { get; set; }

        public int Percentage { get; set; }
    }
}
