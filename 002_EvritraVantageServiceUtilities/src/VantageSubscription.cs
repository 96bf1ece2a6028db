/*
 * XML-serializable description of a service component and its add-ins, with JSON and XML helpers
 * inherited from Serialization<T>.
 */
using System.Xml.Serialization;
using Evritra.VantageService.Utilities.Addin;
using Evritra.VantageService.Utilities.Jsonlogic;
using Evritra.VantageService.Utilities.Jsonlogic.Model;
using Evritra.VantageService.Utilities.LogUtil;
using Evritra.VantageService.Utilities.SerializeUtil;

namespace Evritra.VantageService.Utilities;

[XmlRoot("VantageSubscription")]
public class VantageSubscription : Serialization<VantageSubscription>
{
    private static readonly LogicProcessor Processor = new();

    private static readonly IEvritraFilterDataProvidor DataSource = new DefaultFilterData();
    private AddinManifest[] _addins;

    [XmlElement("Service")]
    public UpdateComponent Service { get; set; }

    [XmlArray("Addins")]
    [XmlArrayItem("Addin")]
    public AddinManifest[] Addins
    {
        // Reads an unset or null array as empty, so callers can enumerate without a null check.
        get => _addins ?? [];
        set => _addins = value;
    }
}
