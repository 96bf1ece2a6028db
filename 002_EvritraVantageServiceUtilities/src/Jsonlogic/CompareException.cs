using System;

namespace Evritra.VantageService.Utilities.Jsonlogic
{
    /// <summary>
    /// Thrown when two values cannot be compared.
    /// </summary>
    public class CompareException : Exception
    {
        public CompareException(string message) : base(message)
        {
        }
    }
}
