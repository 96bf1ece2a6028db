namespace Evritra.VantageService.Utilities.Jsonlogic.Model.VersionUtil
{
    /// <summary>
    /// Version of an installed Appx package.
    /// </summary>
    public interface IUapAppModel
    {
        string GetAppxVersion(string packagePfn);
    }
}
