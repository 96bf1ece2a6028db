// Stands in for the suite's service that owns pipe 8EEFA2E8-D033-4A08-A484-139C0B09371D: answers telemetry
// and messaging requests with the project's own contract classes and journals every accepted request.
using System;
using System.IO;
using System.IO.Pipes;
using System.Text;
using Evritra.VantageService.Utilities.Contract;
using Evritra.VantageService.Utilities.Contract.Messaging;
using Evritra.VantageService.Utilities.TelemetryClient;

namespace VantageService
{
    /// <summary>
    /// Serves a named pipe forever, one request per connection: Serve reads one UTF-8 line, parses
    /// it as a Request, and lets Handle pick a response by contract and command. Only accepted
    /// requests are appended to the journal file, and a response line is then written back. Log
    /// events are accepted unless validation gives InvalidFormatError. Upload activation is always
    /// accepted. Queued messages are accepted when they carry an id. Unknown requests get 404, and
    /// any exception from parsing or handling gets 500 without journaling.
    /// </summary>
    public static class Program
    {
        private const string PipeName = "8EEFA2E8-D033-4A08-A484-139C0B09371D";
        private const int UnknownRequestErrorCode = 404;
        private const int InternalErrorCode = 500;

        public static int Main(string[] args)
        {
            if (args.Length != 1)
            {
                Console.Error.WriteLine("usage: VantageService.exe <journal file>");
                return 1;
            }

            var journalPath = Path.GetFullPath(args[0]);
            var pipe = CreatePipe();
            Console.WriteLine($"Listening on pipe {PipeName}, journal {journalPath}");

            while (true)
            {
                pipe.WaitForConnection();
                // The next instance is opened before this one closes, so the pipe name never goes away
                // and a client connecting meanwhile waits for its turn instead of being dropped.
                var next = CreatePipe();
                using (pipe)
                {
                    try
                    {
                        Serve(pipe, journalPath);
                    }
                    catch (IOException ex)
                    {
                        Console.WriteLine("connection lost: " + ex.Message);
                    }
                }

                pipe = next;
            }
        }

        private static NamedPipeServerStream CreatePipe()
        {
            return new NamedPipeServerStream(PipeName, PipeDirection.InOut, NamedPipeServerStream.MaxAllowedServerInstances, PipeTransmissionMode.Byte);
        }

        /// <summary>
        /// Reads one request line and writes one response line.
        /// </summary>
        private static void Serve(Stream pipe, string journalPath)
        {
            var encoding = new UTF8Encoding(false);
            var line = new StreamReader(pipe, encoding).ReadLine();
            if (line == null)
            {
                return;
            }

            Response response;
            bool accepted;
            Request request = null;
            try
            {
                request = Request.FromJson(line);
                response = Handle(request, out accepted);
            }
            catch (Exception ex)
            {
                response = new Response { ErrorCode = InternalErrorCode, ErrorDesc = ex.Message };
                accepted = false;
            }

            if (accepted)
            {
                File.AppendAllText(journalPath, line + "\n", encoding);
            }

            Console.WriteLine($"{request?.Contract}/{request?.Command}: {response.ErrorCode} {response.ErrorDesc}");

            var writer = new StreamWriter(pipe, encoding);
            writer.WriteLine(response.ToJson());
            writer.Flush();
        }

        private static Response Handle(Request request, out bool accepted)
        {
            accepted = false;
            if (request.Contract == TelemetryContract.Contract)
            {
                switch (request.Command)
                {
                    case TelemetryContract.LogEvent:
                    case TelemetryContract.LogPrioritizedEvent:
                        var code = LogEventRequest.FromJson(request.Payload).ValidateFormat();
                        if (code == ErrorCode.InvalidFormatError)
                        {
                            return new Response { ErrorCode = (int)code, ErrorDesc = code.ToString() };
                        }

                        accepted = true;
                        return new Response { ErrorCode = 0, ErrorDesc = code.ToString() };

                    case TelemetryContract.ActivateUploading:
                        accepted = true;
                        return new Response { ErrorCode = 0, ErrorDesc = "Succeed" };
                }
            }
            else if (request.Contract == MessagingContract.Contract && request.Command == MessagingContract.QueueMessageCommand)
            {
                var messageRequest = MessageQueueRequest.FromXml(request.Payload);
                accepted = !string.IsNullOrEmpty(messageRequest.Id);
                var result = new MessageRequestResult
                {
                    Result = accepted ? Result.Success : Result.Failed,
                    Description = accepted ? $"Message {messageRequest.Id} queued" : "Message id is missing"
                };
                return new Response { ErrorCode = 0, ErrorDesc = "Succeed", Payload = result.ToXml() };
            }

            return new Response
            {
                ErrorCode = UnknownRequestErrorCode,
                ErrorDesc = $"Unknown contract or command: {request.Contract}/{request.Command}"
            };
        }
    }
}
