/*
 * Exercises RegistryHelper against Mono's file-backed HKLM, and the Win32 app models that read the
 * Uninstall key. Every key name carries a per-instance GUID, so leftovers from other runs cannot
 * collide. Dispose deletes every key a test may create and ignores keys that were never written.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Evritra.VantageService.Utilities.Jsonlogic.Model.VersionUtil;
using Evritra.VantageService.Utilities.RegistryUtil;
using Microsoft.Win32;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Mono keeps HKLM in files under MONO_REGISTRY_PATH, which the test run points at /tmp/systems-tests/registry.
    /// Mono stores key names in lower case, so the keys written here are lower case too.
    /// </summary>
    [Collection("Process state")]
    public class RegistryTests : IDisposable
    {
        private const string Uninstall = @"HKLM\Software\Microsoft\Windows\CurrentVersion\Uninstall\";
        /// <summary>
        /// The "N" format gives 32 hex digits with no hyphens, so the value can go straight into a
        /// key name.
        /// </summary>
        private readonly string _id = Guid.NewGuid().ToString("N");
        private readonly RegistryHelper _registry = new();

        private string Root => @"HKLM\software\systemstests-" + _id;

        public void Dispose()
        {
            // The order matters: "sub" is deleted before Root, because DeleteKey throws on a key
            // that still has subkeys.
            foreach (var key in new[] { Root + @"\sub", Root, Uninstall + _id + "-app", Uninstall + _id + "-child", Uninstall + _id + "-hotfix", Uninstall + _id + "-late" })
            {
                _registry.DeleteKey(key, true);
            }
        }

        [Fact]
        public void RegistryHelperWritesQueriesListsAndDeletesUnderHklm()
        {
            // The same key under the long hive name. Writing through one spelling and reading
            // through the other shows that HKLM and HKEY_LOCAL_MACHINE resolve alike.
            var full = @"HKEY_LOCAL_MACHINE\software\systemstests-" + _id;
            Assert.True(_registry.WriteValue(full + @"\sub", "Name", "text", true, RegistryValueType.String));
            Assert.True(_registry.WriteValue(Root, "Count", 7, true, RegistryValueType.DWord));
            // Binary and MultiString are cast from RegistryValueKind into the helper's own
            // RegistryValueType parameter.
            Assert.True(_registry.WriteValue(Root, "Bin", new byte[] { 1, 0xAB }, true, (RegistryValueType)RegistryValueKind.Binary));
            Assert.True(_registry.WriteValue(Root, "Multi", new[] { "a", "b" }, true, (RegistryValueType)RegistryValueKind.MultiString));
            // Passing true creates the missing parent keys, which appear as nested folders in
            // Mono's registry store.
            Assert.True(Directory.Exists(Path.Combine("/tmp/systems-tests/registry/LocalMachine/software", "systemstests-" + _id, "sub")));

            // The upper-cased path still finds the key, and a DWord value comes back as text: 7
            // becomes "7".
            Assert.Equal("7", _registry.QueryValue(Root.ToUpperInvariant(), "Count"));
            Assert.Equal("text", _registry.QueryValue(full + @"\sub", "Name"));
            // QueryAll turns bytes {1, 0xAB} into "01-AB" and joins multi-strings with a newline.
            // Values of the "sub" child are not included.
            Assert.Equal(new Dictionary<string, string> { ["Count"] = "7", ["Bin"] = "01-AB", ["Multi"] = "a\nb" }, _registry.QueryAll(full));
            Assert.Equal(new[] { "sub" }, _registry.QuerySubKeys(Root));

            // Lookups of a missing value, a missing key, a bare hive or an unknown hive all return
            // null instead of throwing. A write to an unknown hive returns false.
            Assert.Null(_registry.QueryValue(Root, "Missing"));
            Assert.Null(_registry.QueryAll(Root + @"\missing"));
            Assert.Null(_registry.QueryAll("HKLM"));
            Assert.Null(_registry.QueryAll(@"HKXX\software"));
            Assert.False(_registry.WriteValue(@"HKXX\software\x", "v", 1, true, RegistryValueType.DWord));

            _registry.DeleteValue(Root, "Count", true);
            Assert.Null(_registry.QueryValue(Root, "Count"));
            // A key with a subkey cannot be deleted, so "sub" has to go first.
            Assert.Throws<InvalidOperationException>(() => _registry.DeleteKey(full, true));
            _registry.DeleteKey(Root + @"\sub", true);
            _registry.DeleteKey(full, true);
            Assert.Null(_registry.QuerySubKeys(Root));
            Assert.DoesNotContain("systemstests-" + _id, _registry.QuerySubKeys(@"HKLM\software"));
        }

        /// <summary>
        /// Entries with a parent product or an update release type are updates, not apps. (The "KB" key-name filter
        /// cannot be shown here: Mono gives key names back in lower case.)
        /// </summary>
        [Fact]
        public void Win32AppVersionSkipsUpdatesAndTheCachedModelKeepsItsSnapshot()
        {
            // Writes DisplayName "<id> <name>" and DisplayVersion under the key "<id>-<name>",
            // plus one optional extra string value.
            void Entry(string name, string version, string extraName = null, string extraValue = null)
            {
                _registry.WriteValue(Uninstall + _id + "-" + name, "DisplayName", _id + " " + name, true, RegistryValueType.String);
                _registry.WriteValue(Uninstall + _id + "-" + name, "DisplayVersion", version, true, RegistryValueType.String);
                if (extraName != null)
                {
                    _registry.WriteValue(Uninstall + _id + "-" + name, extraName, extraValue, true, RegistryValueType.String);
                }
            }

            Entry("app", "1.0");
            Entry("child", "1.1", "ParentKeyName", "app");
            Entry("hotfix", "1.2", "ReleaseType", "Hotfix");
            // The cached model is created before the "late" entry exists, so its snapshot must not
            // contain that entry.
            var cached = new CachedWin32AppModel();
            Entry("late", "2.0");
            var model = new Win32AppModel();

            Assert.Equal("1.0", model.GetAppVersion(_id + " app"));
            // A lookup by key name finds the same entry as a lookup by display name.
            Assert.Equal("1.0", model.GetAppVersion(_id + "-app"));
            Assert.Equal("2.0", model.GetAppVersion(_id + " late"));
            // The entry that names a parent product and the one with a Hotfix release type are
            // both treated as updates, so they yield an empty string.
            Assert.Equal(string.Empty, model.GetAppVersion(_id + " child"));
            Assert.Equal(string.Empty, model.GetAppVersion(_id + " hotfix"));
            Assert.Equal("1.0", cached.GetAppVersion(_id + " app"));
            Assert.Equal(string.Empty, cached.GetAppVersion(_id + " late"));
        }
    }
}
