/*
 * Names the add-in setting contract and its four commands, which read one setting, write one, read
 * all, or delete one.
 */
namespace Evritra.VantageService.Utilities.Contract.LocalConfig
{
    public class AddinSettingContract
    {
        public const string Contract = "Evritra.Vantage.AddinSetting";
        public const string ReadSettingCommand = "ReadSetting";
        public const string WriteSettingCommand = "WriteSetting";
        public const string ReadAllSettingsCommand = "ReadAllSettings";
        public const string DeleteSettingCommand = "DeleteSetting";
    }
}
