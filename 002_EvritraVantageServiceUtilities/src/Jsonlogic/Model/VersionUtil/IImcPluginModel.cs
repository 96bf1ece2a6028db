namespace Evritra.VantageService.Utilities.Jsonlogic.Model.VersionUtil
{
    /// <summary>
    /// Version of an installed plug-in.
    /// </summary>
    public interface IImcPluginModel
    {
        string GetPluginVersion(string plugin);
    }
}
