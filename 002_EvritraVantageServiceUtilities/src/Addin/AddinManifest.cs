using Evritra.VantageService.Utilities.SerializeUtil;

namespace Evritra.VantageService.Utilities.Addin
{
    /// <summary>
    /// An add-in's manifest, read from "&lt;AddinRootFolder&gt;\&lt;name&gt;\AddinManifest.xml".
    /// </summary>
    public class AddinManifest : Serialization<AddinManifest>
    {
        public string Version { get; set; }
    }

    /// <summary>
    /// The service component of a VantageSubscription.
    /// </summary>
    public class UpdateComponent : Serialization<UpdateComponent>
    {
    }
}
