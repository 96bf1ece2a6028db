/*
 * Telemetry event record that TelemetryLogger serializes to JSON as the payload of its RPC
 * request. ValidateFormat rejects or fills in missing fields.
 */
using Evritra.VantageService.Utilities.SerializeUtil;

namespace Evritra.VantageService.Utilities.TelemetryClient
{
    public class LogEventRequest : Serialization<LogEventRequest>
    {
        public string AppKey { get; set; }

        public string AppName { get; set; }

        public string AppVersion { get; set; }

        public string EventName { get; set; }

        public string EData { get; set; }

        public string EventDate { get; set; }

        public string SID { get; set; }

        /// <summary>
        /// A missing AppKey or SID is a hard error, and then nothing is filled in. Otherwise each
        /// empty name field becomes "unknown" and the result becomes a warning. For example, an
        /// empty AppName and EventName are both filled, and the single result is InvalidFormatWarn.
        /// </summary>
        public ErrorCode ValidateFormat()
        {
            if (string.IsNullOrEmpty(AppKey) || string.IsNullOrEmpty(SID))
            {
                return ErrorCode.InvalidFormatError;
            }

            var errorCode = ErrorCode.Success;

            if (string.IsNullOrEmpty(AppName))
            {
                AppName = "unknown";
                errorCode = ErrorCode.InvalidFormatWarn;
            }
            if (string.IsNullOrEmpty(AppVersion))
            {
                AppVersion = "unknown";
                errorCode = ErrorCode.InvalidFormatWarn;
            }
            if (string.IsNullOrEmpty(EventName))
            {
                EventName = "unknown";
                errorCode = ErrorCode.InvalidFormatWarn;
            }

            return errorCode;
        }
    }
}
