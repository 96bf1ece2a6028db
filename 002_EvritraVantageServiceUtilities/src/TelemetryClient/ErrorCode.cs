namespace Evritra.VantageService.Utilities.TelemetryClient
{
    /// <summary>
    /// Outcome of LogEventRequest.ValidateFormat; Success is the 0 of a Response's ErrorCode.
    /// </summary>
    public enum ErrorCode
    {
        Success = 0,
        InvalidFormatWarn,
        InvalidFormatError
    }
}
