namespace Evritra.VantageService.Utilities.Jsonlogic.Model.VersionUtil
{
    /// <summary>
    /// Version of an installed Win32 app.
    /// </summary>
    public interface IWin32AppModel
    {
        string GetAppVersion(string appName);
    }
}
