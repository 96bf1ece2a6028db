namespace Evritra.VantageService.Utilities.Contract
{
    /// <summary>
    /// A progress report precedes the final result of a request.
    /// </summary>
    public enum ResponseType
    {
        Result,
        Progress
    }
}
