namespace Evritra.VantageService.Utilities.Contract.Messaging
{
    /// <summary>
    /// Contract and command names for messaging requests; these strings must match what the
    /// receiving side expects.
    /// </summary>
    public class MessagingContract
    {
        public const string Contract = "Evritra.Vantage.Messaging";
        public const string QueueMessageCommand = "QueueMessage";
    }
}
