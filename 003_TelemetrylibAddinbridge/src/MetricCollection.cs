/*
 * Sends hotkey-press telemetry events through one of two TelemetryLogger instances kept in static
 * fields, one created with the add-in app ID and one with the service app ID. A lazily created
 * singleton's private constructor builds each logger only while its field is still null, and
 * swallows any exception, so a logger that failed to build stays null. The static send methods
 * fetch the singleton and forward to instance methods that log a "KbdHotkeyPress" event carrying
 * the three strings. Those methods return true only when the matching logger exists and LogEvent
 * did not throw.
 */
using System;
using System.Reflection;
using Evritra.VantageService.Utilities.TelemetryClient;

namespace TelemetrylibAddinbridge
{
    public class MetricCollection
    {
        /// <summary>
        /// Both constructor blocks overwrite this with the same executing-assembly version string,
        /// which each logger receives as its version.
        /// </summary>
        private static string appVersion = "";
        private static TelemetryLogger g_suTelemetryLogger_HotkeysAppDriverAsAddin = null;
        private static TelemetryLogger g_suTelemetryLogger_EvritraVantageService = null;

        private MetricCollection()
        {
            // If version lookup or logger creation throws, the field stays null and
            // SendTelemetryDataAsAddinIF then returns false.
            if (g_suTelemetryLogger_HotkeysAppDriverAsAddin == null)
            {
                try
                {
                    appVersion = Assembly.GetExecutingAssembly().GetName().Version.ToString();
                    g_suTelemetryLogger_HotkeysAppDriverAsAddin = new TelemetryLogger("EvritraHotkeysAppDriver", appVersion, "ADDIN_TELEMETRY_APP_ID");
                }
                catch(Exception e)
                {

                }
            }
            if (g_suTelemetryLogger_EvritraVantageService == null)
            {
                // This trace is written only when the service logger has not been created yet.
                Evritra.VantageService.Utilities.LogUtil.Logger.Log(Evritra.VantageService.Utilities.LogUtil.Logger.Level.Trace, "hot keys InitMetricCollectionAgent");

                try
                {
                    appVersion = Assembly.GetExecutingAssembly().GetName().Version.ToString();
                    g_suTelemetryLogger_EvritraVantageService = new TelemetryLogger("EvritraHotkeysAppDriver", appVersion, "SERVICE_TELEMETRY_APP_ID");
                }
                catch(Exception e)
                {

                }
            }
        }

        /// <summary>
        /// Set on the first GetInstance call; later calls return this same object.
        /// </summary>
        private static MetricCollection g_MetricCollection = null;

        public static  MetricCollection GetInstance()
        {
            if (g_MetricCollection == null)
            {
                g_MetricCollection = new MetricCollection();
            }
            return g_MetricCollection;
        }

        public bool SendTelemetryDataAsVtanageIF(string strName, string strValue, string strState)
        {
            try
            {
                if (g_MetricCollection == null)
                {
                    g_MetricCollection = new MetricCollection();
                }
                if (g_suTelemetryLogger_EvritraVantageService != null)
                {
                    // The property names become the event fields, and the @ prefix does not change
                    // them. For example, SendTelemetryDataAsVantage("F1", "on", "ok") logs Action
                    // "click", ComponentName "F1", Performance "on" and Reliability "ok".
                    g_suTelemetryLogger_EvritraVantageService.LogEvent("KbdHotkeyPress", new
                    {
                        @Action = "click",
                        @ComponentName = strName,
                        @Performance = strValue,
                        @Reliability = strState,
                    });
                    return true;
                }
                return false;
            }
            catch(Exception e)
            {
                // Any exception from LogEvent is reported to the caller as false rather than
                // rethrown.
                return false;
            }
        }

        public bool SendTelemetryDataAsAddinIF(string strName, string strValue, string strState)
        {
            try
            {
                if (g_MetricCollection == null)
                {
                    g_MetricCollection = new MetricCollection();
                }
                if (g_suTelemetryLogger_HotkeysAppDriverAsAddin != null)
                {
                    // Builds the same event as the service path, sent through the logger created
                    // with the add-in app ID.
                    g_suTelemetryLogger_HotkeysAppDriverAsAddin.LogEvent("KbdHotkeyPress", new
                    {
                        @Action = "click",
                        @ComponentName = strName,
                        @Performance = strValue,
                        @Reliability = strState,
                    });
                    return true;
                }
                return false;
            }
            catch (Exception e)
            {
                return false;
            }
        }

        /// <summary>
        /// The Vantage and Addin entry points differ only in which static logger ends up sending
        /// the event.
        /// </summary>
        public static bool SendTelemetryDataAsVantage(string strName, string strValue, string strState)
        {
            return MetricCollection.GetInstance().SendTelemetryDataAsVtanageIF(strName, strValue, strState);
        }

        public static bool SendTelemetryDataAsAddin(string strName, string strValue, string strState)
        {
            return MetricCollection.GetInstance().SendTelemetryDataAsAddinIF(strName, strValue, strState);
        }

    }
}
