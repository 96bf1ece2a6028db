namespace Evritra.VantageService.Utilities.TelemetryClient
{
    /// <summary>
    /// Format string for a UTC date-time with a literal Z suffix.
    /// </summary>
    public class Constant
    {
        public const string SqliteUTCFormat = "yyyy-MM-ddTHH:mm:ssZ";
    }
}
