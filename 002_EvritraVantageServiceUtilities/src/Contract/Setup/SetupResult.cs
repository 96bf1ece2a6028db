/*
 * Serializable setup outcome: a success flag and an ExceptionReport for the last exception.
 */
namespace Evritra.VantageService.Utilities.Contract.Setup
{
    using SerializeUtil;

    public class SetupResult : Serialization<SetupResult>
    {
        public bool Succeed { get; set; }

        public ExceptionReport LastException { get; set; }
    }
}
