/*
 * Defines two serializable setting payloads: a single key and value scoped by component and user
 * name, and a dictionary that holds every setting at once.
 */
namespace Evritra.VantageService.Utilities.Contract.LocalConfig
{
    using System.Collections.Generic;
    using SerializeUtil;

    public class LocalSetting : Serialization<LocalSetting>
    {
        public string Key { get; set; }

        public string Value { get; set; }

        public string Component { get; set; }

        public string UserName { get; set; }
    }

    public class LocalSettings : Serialization<LocalSettings>
    {
        public Dictionary<string, string> AllSettings { get; set; }
    }
}
