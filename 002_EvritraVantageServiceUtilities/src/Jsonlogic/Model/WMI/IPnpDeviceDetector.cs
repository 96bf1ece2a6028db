namespace Evritra.VantageService.Utilities.Jsonlogic.Model.WMI
{
    /// <summary>
    /// Reads a property of a WMI device instance.
    /// </summary>
    public interface IPnpDeviceDetector
    {
        string DetectPnpDevice(string name, string path);
    }
}
