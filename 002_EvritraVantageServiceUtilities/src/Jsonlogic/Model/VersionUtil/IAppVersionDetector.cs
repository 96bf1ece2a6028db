namespace Evritra.VantageService.Utilities.Jsonlogic.Model.VersionUtil
{
    /// <summary>
    /// Detects the installed version of an app.
    /// </summary>
    public interface IAppVersionDetector
    {
        string DetectVersion(string appid);
    }
}
