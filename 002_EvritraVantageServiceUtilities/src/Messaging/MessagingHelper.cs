/*
 * Queues a message in one round trip. The queue request goes as XML inside a Request, the Request
 * goes as JSON through RpcClient, and the JSON Response is checked before its XML payload is read
 * back as the result.
 */
using Evritra.Vantage.RpcCommon;
using Evritra.VantageService.Utilities.Contract;
using Evritra.VantageService.Utilities.Contract.Messaging;

namespace Evritra.VantageService.Utilities.Messaging
{
    public static class MessagingHelper
    {
        /// <summary>
        /// The id RpcClient uses to address the service.
        /// </summary>
        private const string VantageServiceId = "8EEFA2E8-D033-4A08-A484-139C0B09371D";

        /// <summary>
        /// Asks the service to queue the message with the given id. No answer, an error response or
        /// an empty payload gives a Failed result carrying the response's error description.
        /// </summary>
        public static MessageRequestResult QueueMessage(string id, Substitution[] resources, string associatedApp)
        {
            var messageRequest = new MessageQueueRequest
            {
                Id = id,
                AssociatedApp = associatedApp,
                Resources = resources
            };
            var request = new Request
            {
                Contract = MessagingContract.Contract,
                Command = MessagingContract.QueueMessageCommand,
                Payload = messageRequest.ToXml()
            };

            var vantageServiceClient = new RpcClient(VantageServiceId);
            var responseStr = vantageServiceClient.MakeRequest(request.ToJson(), null, () => RpcCallbackResult.OK);
            // A null reply string counts the same as a failed reply.
            var response = responseStr == null ? null : Response.FromJson(responseStr);
            if (response == null || response.ErrorCode != 0 || string.IsNullOrEmpty(response.Payload))
            {
                return new MessageRequestResult
                {
                    Result = Result.Failed,
                    Description = response?.ErrorDesc
                };
            }

            // The returned Result comes from the payload, so a reply with ErrorCode 0 can still
            // carry Failed.
            return MessageRequestResult.FromXml(response.Payload);
        }
    }
}
