/*
 * Outcome of a message queue request, carried by MessageRequestResult.
 */
namespace Evritra.VantageService.Utilities.Contract.Messaging
{
    public enum Result
    {
        Success,
        Failed
    }
}
