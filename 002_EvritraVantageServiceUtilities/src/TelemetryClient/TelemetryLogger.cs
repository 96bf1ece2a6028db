/*
 * Sends telemetry events and an upload trigger to a local service over RPC. Each call builds a
 * Request from the telemetry contract and a command; for events, a serialized LogEventRequest
 * becomes the payload. The RPC runs on thread-pool tasks with a 30-second limit. The result is a
 * bool that is true only when the service answers with error code 0. Failures, bad responses and
 * timeouts are logged and give false instead of throwing. Construction throws when the name,
 * version or key is empty.
 */
using System;
using System.Globalization;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using Evritra.Vantage;
using Evritra.Vantage.RpcCommon;
using Evritra.VantageService.Utilities.Contract;
using Evritra.VantageService.Utilities.Impersonate;
using Evritra.VantageService.Utilities.LogUtil;
using Newtonsoft.Json;

namespace Evritra.VantageService.Utilities.TelemetryClient;
public class TelemetryLogger
{
    private readonly string _appName;
    private readonly string _appVersion;
    private readonly string _appKey;


    public TelemetryLogger(Configuration configuration)
    {
        _appName = configuration.AppName;
        _appVersion = configuration.AppVersion;
        _appKey = configuration.AppKey;
        ValidateConfig();
    }

    public TelemetryLogger(string productName, string productVersion, string appKey)
    {
        _appName = productName;
        _appVersion = productVersion;
        _appKey = appKey;
        ValidateConfig();
    }

    public Task<bool> LogEvent(string eventName, object eData, string userSid = null)
    {
        return LogEventEx(eventName, eData, userSid);
    }

    public Task<bool> ActivateUploading()
    {
        var request = new Request
        {
            Contract = TelemetryContract.Contract,
            Command = TelemetryContract.ActivateUploading,
            Payload = string.Empty
        };

        return SendRequest(request);
    }

    /// <summary>
    /// Reads the current identity's SID while an ImpersonateHelper is alive, and disposes the
    /// helper on return.
    /// </summary>
    public string GetLogUserId()
    {
        using (var imp = new ImpersonateHelper())
        {
            return WindowsIdentity.GetCurrent().User?.ToString();
        }
    }

    protected Task<bool> LogPrioritizedEvent(string eventName, object eData, string userSid = null)
    {
        return LogEventEx(eventName, eData, userSid, true);
    }

    private Task<bool> LogEventEx(string eventName, object eData, string userSid = null, bool prioritized = false)
    {
        // When no SID is passed, the current user's SID is used. If none is found, or the event
        // name is empty, the result is false and no RPC is made.
        if (string.IsNullOrEmpty(userSid))
        {
            userSid = GetLogUserId();
        }

        if (string.IsNullOrEmpty(eventName) || string.IsNullOrEmpty(userSid))
        {
            return Task.FromResult(false);
        }

        var eventRequest = CreateLogEventRequest(userSid, eventName, eData, prioritized);
        var request = new Request()
        {
            Contract = TelemetryContract.Contract,
            Command = prioritized ? TelemetryContract.LogPrioritizedEvent : TelemetryContract.LogEvent,
            Payload = eventRequest.ToJson()
        };

        return SendRequest(request);
    }

    private LogEventRequest CreateLogEventRequest(string userSid, string eventName, object eData, bool prioritized)
    {
        // Non-null data is JSON-encoded into a string, so the payload carries JSON nested as text.
        // EventDate is local time with its offset, for example ending "+02:00", unlike
        // Constant.SqliteUTCFormat.
        return new LogEventRequest
        {
            AppKey = _appKey,
            AppName = _appName,
            AppVersion = _appVersion,
            SID = userSid,
            EventName = eventName,
            EData = eData == null ? string.Empty : JsonConvert.SerializeObject(eData),
            EventDate = DateTimeOffset.Now.ToString("yyyy-MM-ddTHH:mm:sszzz", CultureInfo.InvariantCulture)
        };
    }

    private void ValidateConfig()
    {
        // Called by both constructors, so a logger can't exist with an empty name, version or key.
        if (string.IsNullOrEmpty(_appName) || string.IsNullOrEmpty(_appKey) || string.IsNullOrEmpty(_appVersion))
        {
            // The message never prints the key itself, only whether it is empty.
            throw new Exception($"Invalid configuration: appName: {_appName}, appVersion: {_appVersion}, appKey empty?: {string.IsNullOrEmpty(_appKey)}");
        }
    }

    private Task<bool> SendRequest(Request request)
    {
        // The lambda returns Task.FromResult values, so Task.Run's unwrapping overload yields a
        // plain Task<bool>.
        return Task.Run(() =>
        {
            var vantageServiceClient = new RpcClient("8EEFA2E8-D033-4A08-A484-139C0B09371D");
            string responseStr;
            
            try
            {
                // Default to Timeout 
                responseStr = new Response
                {
                    ErrorCode = 500,
                    ErrorDesc = "TimeOut"
                }.ToJson();

                using (var finishEvent = new ManualResetEventSlim(false))
                {
                    // The RPC runs on its own task so this task can stop waiting after 30 seconds.
                    // The callback asks the client to cancel once finishEvent is set.
                    Task.Run(() =>
                    {
                        responseStr = vantageServiceClient.MakeRequest(request.ToJson(), null,
                            () => finishEvent.IsSet ? RpcCallbackResult.Cancel : RpcCallbackResult.OK);
                        finishEvent.Set();
                    });

                    if (finishEvent.Wait(TimeSpan.FromSeconds(30)))
                    {
                        // A response that fails to parse throws and ends up in the catch below as
                        // a warning.
                        var response = Response.FromJson(responseStr);
                        if (response != null && response.ErrorCode == 0)
                        {
                            return Task.FromResult(true);
                        }

                        Logger.Warn($"metric warning: {response?.ErrorCode} - {response?.ErrorDesc}");
                    }
                    else
                    {
                        Logger.Error("30 seconds timeout reached");
                        // Setting the event makes the pending RPC's callback return Cancel on its
                        // next call.
                        finishEvent.Set();
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Warn("metric warning: " + ex.Message);
            }

            return Task.FromResult(false);
        });
    }
}
