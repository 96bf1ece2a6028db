namespace Evritra.VantageService.Utilities.TelemetryClient
{
    /// <summary>
    /// Contract name and command names that TelemetryLogger puts into each Request it sends over
    /// RPC.
    /// </summary>
    public class TelemetryContract
    {
        public const string Contract = "Vantage.Telemetry";
        public const string LogPrioritizedEvent = "LogPrioritizedEvent";
        public const string LogEvent = "LogEvent";
        public const string ActivateUploading = "ActiveUploading";
    }
}
