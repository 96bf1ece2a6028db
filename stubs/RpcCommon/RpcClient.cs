// Stands in for the suite's RPC client library: sends one request line over the local named pipe
// named by the service id and returns the line the service answers with.
using System;
using System.IO;
using System.IO.Pipes;
using System.Text;

namespace Evritra.Vantage.RpcCommon
{
    public enum RpcCallbackResult
    {
        OK,
        Cancel
    }

    public class RpcClient
    {
        private const int ConnectTimeoutMilliseconds = 1500;
        private const int PollIntervalMilliseconds = 100;

        private readonly string _serviceId;

        public RpcClient(string serviceId)
        {
            _serviceId = serviceId;
        }

        /// <summary>
        /// Returns the service's response line, or null when no service answers within the connect
        /// time, the connection breaks, or the callback asks to cancel while waiting.
        /// </summary>
        public string MakeRequest(string request, Action<string> progress, Func<RpcCallbackResult> callback)
        {
            try
            {
                using (var pipe = new NamedPipeClientStream(".", _serviceId, PipeDirection.InOut, PipeOptions.Asynchronous))
                {
                    pipe.Connect(ConnectTimeoutMilliseconds);

                    var encoding = new UTF8Encoding(false);
                    var writer = new StreamWriter(pipe, encoding);
                    writer.WriteLine(request);
                    writer.Flush();

                    var reader = new StreamReader(pipe, encoding);
                    var readLine = reader.ReadLineAsync();
                    while (!readLine.Wait(PollIntervalMilliseconds))
                    {
                        if (callback != null && callback() == RpcCallbackResult.Cancel)
                        {
                            return null;
                        }
                    }

                    return readLine.Result;
                }
            }
            catch (TimeoutException)
            {
                return null;
            }
            catch (IOException)
            {
                return null;
            }
            catch (AggregateException)
            {
                // The pending read failed because the connection broke.
                return null;
            }
        }
    }
}
