namespace Evritra.VantageService.Utilities.Jsonlogic.Model.WMI
{
    /// <summary>
    /// Reads a property of a WMI class instance.
    /// </summary>
    public interface IWmiPropertyDetector
    {
        string DetectWmiProperty(string name, string path);
    }
}
