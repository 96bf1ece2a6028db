using System.Collections.Generic;

namespace Evritra.VantageService.Utilities.RegistryUtil
{
    /// <summary>
    /// Registry reads and writes by full key path, e.g. "HKLM\SOFTWARE\Evritra".
    /// </summary>
    public interface IRegistryQuery
    {
        Dictionary<string, string> QueryAll(string fullPath, bool readFromX64 = true);

        string QueryValue(string keyPath, string valueName, bool readFromX64 = true);

        bool WriteValue(string keyPath, string valueName, object value, bool isSystem, RegistryValueType valueType);
    }

    /// <summary>
    /// Same numbers as Microsoft.Win32.RegistryValueKind.
    /// </summary>
    public enum RegistryValueType
    {
        String = 1,
        DWord = 4
    }
}
