/*
 * Settings TelemetryLogger copies at construction; each value must be non-empty.
 */
namespace Evritra.VantageService.Utilities.TelemetryClient
{
    public class Configuration
    {
        public string AppName { get; set; }

        public string AppVersion { get; set; }

        public string AppKey { get; set; }
    }
}
