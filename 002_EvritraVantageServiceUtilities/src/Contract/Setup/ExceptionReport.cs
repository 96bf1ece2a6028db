/*
 * Serializable failure record holding an exception's type, stack trace and message as plain
 * strings.
 */
namespace Evritra.VantageService.Utilities.Contract.Setup
{
    using Evritra.VantageService.Utilities.SerializeUtil;

    public class ExceptionReport : Serialization<ExceptionReport>
    {
        public string ExceptionType { get; set; }

        public string ExceptionStack { get; set; }

        public string ExceptionMessage { get; set; }
    }
}
