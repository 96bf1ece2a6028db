/*
 * Matches registry-change events against subscriptions that each name a key path, an optional
 * value name and a 32- or 64-bit registry view. RegistryChangeSubscription normalizes paths on
 * assignment so separators and root-key abbreviations are uniform. IsSameKey compares an event's
 * path with a subscription's segment by segment and accepts either short or long root names.
 * Subscriptions are merged and removed by FriendlyName, and GetEventHashes derives one key per
 * distinct path, view and value name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Evritra.VantageService.Utilities.EventHub.EventArgs;

namespace Evritra.VantageService.Utilities.EventHub.Subscription.SubArgs
{
    public class RegistryChangeSubscription
    {
        /// <summary>
        /// Expands a leading abbreviation to the full root name; the keys are upper case because
        /// the setter upper-cases only the first segment for the lookup.
        /// </summary>
        private static readonly Dictionary<string, string> RegistryKeyShortMaps = new()
        {
            { "HKCR", "HKEY_CLASSES_ROOT" },
            { "HKCU", "HKEY_CURRENT_USER" },
            { "HKLM", "HKEY_LOCAL_MACHINE" },
            { "HKUS", "HKEY_USERS" },
            { "HKCC", "HKEY_CURRENT_CONFIG" }
        };

        private string _keyPath;

        public string FriendlyName { get; set; }

        public string KeyPath
        {
            get => _keyPath;
            set
            {
                if (value == null)
                {
                    _keyPath = null;
                    return;
                }

                // Example: "hklm/Software//Foo" splits into hklm, Software and Foo with the empty
                // segment dropped, and is stored as HKEY_LOCAL_MACHINE\Software\Foo. Segments
                // after the root keep their case.
                var keyPathArray = value.Replace('|', '\\').Replace('/', '\\').Split('\\')
                    .Where(item => item != string.Empty).ToArray();
                var firstPathUpper = keyPathArray[0].ToUpperInvariant();
                // A root that is not an abbreviation, including a name already in full, is kept
                // with its original case.
                if (RegistryKeyShortMaps.ContainsKey(firstPathUpper))
                {
                    keyPathArray[0] = RegistryKeyShortMaps[firstPathUpper];
                }

                _keyPath = string.Join("\\", keyPathArray);
            }
        }

        public string ValueName { get; set; }

        public bool Is32BitView { get; set; }

        /// <summary>
        /// Succeeds only for the same FriendlyName, then overwrites all fields; KeyPath passes
        /// through the normalizing setter again.
        /// </summary>
        public bool TryUpdate(RegistryChangeSubscription another)
        {
            if (FriendlyName != another.FriendlyName)
            {
                return false;
            }

            KeyPath = another.KeyPath;
            ValueName = another.ValueName;
            Is32BitView = another.Is32BitView;

            return true;
        }
    }

    public class RegistryChangeEventSubArgs : SerializeUtil.Serialization<RegistryChangeEventSubArgs>, IEventSubArgs
    {
        /// <summary>
        /// Holds both abbreviations and full names so IsSameKey can map either form to one
        /// canonical root; the keys are upper case to match the upper-cased segments it looks up.
        /// </summary>
        private static readonly Dictionary<string, string> RegistryKeyShortMaps = new()
        {
            { "HKCR", "HKEY_CLASSES_ROOT" },
            { "HKCU", "HKEY_CURRENT_USER" },
            { "HKLM", "HKEY_LOCAL_MACHINE" },
            { "HKUS", "HKEY_USERS" },
            { "HKCC", "HKEY_CURRENT_CONFIG" },
            { "HKEY_CLASSES_ROOT", "HKEY_CLASSES_ROOT" },
            { "HKEY_CURRENT_USER", "HKEY_CURRENT_USER" },
            { "HKEY_LOCAL_MACHINE", "HKEY_LOCAL_MACHINE" },
            { "HKEY_USERS", "HKEY_USERS" },
            { "HKEY_CURRENT_CONFIG", "HKEY_CURRENT_CONFIG" }
        };

        public RegistryChangeSubscription[] Keys { get; set; }

        public bool ShouldHandleEvent(EventArgs.Event e)
        {
            try
            {
                // Check name
                if (!$"{KnownEvents.RegistryChangeEvent}".Equals(e?.Name, StringComparison.OrdinalIgnoreCase))
                {
                    return false;
                }

                // Check args
                if (e?.EventArgs == null)
                {
                    return false;
                }

                // Try parse args
                var registryChangeArgs = SerializeUtil.Serialization<RegistryChangeEventArgs>.FromJson(e.EventArgs);

                // Check keys
                if (registryChangeArgs == null)
                {
                    return false;
                }

                // Keys are tried in order, and a key whose path matches but whose value name
                // differs does not end the search, so a later key for the same path can still
                // match.
                foreach (var key in Keys)
                {
                    // Whether same key was changed
                    if (!IsSameKey(registryChangeArgs, key))
                    {
                        continue;
                    }

                    // Return true if no need to check Value Name match
                    if (string.IsNullOrEmpty(key.ValueName))
                    {
                        // An empty ValueName subscribes to every value under the key.
                        return true;
                    }

                    // Whether same value name in the key was changed
                    if (string.Equals(registryChangeArgs.ValueName, key.ValueName, StringComparison.OrdinalIgnoreCase))
                    {
                        return true;
                    }
                }
            }
            catch (Exception ex)
            {
                // Exceptions from parsing or from comparing paths are logged at debug level and
                // yield false.
                LogUtil.Logger.Debug(ex.Message);
            }

            return false;
        }

        public void AddOrUpdate(IEventSubArgs another)
        {
            if (another is not RegistryChangeEventSubArgs newArg)
            {
                return;
            }

            var currentKeys = Keys.ToList();
            foreach (var key in newArg.Keys)
            {
                // Any stops at the first key that accepts the update, so one entry per
                // FriendlyName changes, and keys with no match are appended.
                var found = currentKeys.Any(originalKey => originalKey.TryUpdate(key));
                if (!found)
                {
                    currentKeys.Add(key);
                }
            }

            Keys = currentKeys.ToArray();
        }

        public bool TryRemove(IEventSubArgs another, out string[] removedEventHashes)
        {
            if (another is not RegistryChangeEventSubArgs newArg || Keys == null)
            {
                removedEventHashes = Array.Empty<string>();
                return false;
            }

            var currentKeys = Keys.ToList();
            var removedKeys = new System.Collections.Generic.List<RegistryChangeSubscription>();
            var removeCount = 0;
            foreach (var key in newArg.Keys)
            {
                // Keys are collected before removal so their hashes can be computed. The hash
                // difference below then keeps any key still produced by a remaining subscription
                // with the same path, view and value name.
                removedKeys.AddRange(currentKeys.Where(variable => key.FriendlyName == variable.FriendlyName));
                removeCount += currentKeys.RemoveAll(variable => key.FriendlyName == variable.FriendlyName);
            }

            // Get subscription hash to remove, keeping those the remaining keys still produce
            removedEventHashes = new RegistryChangeEventSubArgs
            {
                Keys = removedKeys.ToArray()
            }.GetEventHashes().Except(new RegistryChangeEventSubArgs { Keys = currentKeys.ToArray() }.GetEventHashes()).ToArray();

            Keys = currentKeys.ToArray();
            return removeCount > 0;
        }

        private static bool IsSameKey(RegistryChangeEventArgs registryChangeEventArgs,
            RegistryChangeSubscription subscription)
        {
            // A 32-bit subscription never matches a 64-bit event on the same path, and the reverse
            // also holds.
            if (subscription.Is32BitView != registryChangeEventArgs.Is32BitView)
            {
                return false;
            }

            // Both paths are upper-cased before splitting, so segments compare case-insensitively.
            // The event path is split only on backslashes, so it must already use them.
            var actualKeyPath = registryChangeEventArgs.KeyPath.ToUpperInvariant().Split('\\');
            var subKeyPath = subscription.KeyPath.ToUpperInvariant().Split('\\');
            if (actualKeyPath.Length != subKeyPath.Length)
            {
                return false;
            }

            // Example: event HKLM\SOFTWARE\FOO and subscription HKEY_LOCAL_MACHINE\Software\Foo
            // both have three segments, and both roots map to HKEY_LOCAL_MACHINE. The other
            // segments are equal after upper-casing, so the keys match. An unknown root on either
            // side means no match.
            if (!RegistryKeyShortMaps.TryGetValue(actualKeyPath[0], out var actualKeyFirstPath))
            {
                return false;
            }

            if (!RegistryKeyShortMaps.TryGetValue(subKeyPath[0], out var subKeyFirstPath))
            {
                return false;
            }

            if (actualKeyFirstPath != subKeyFirstPath)
            {
                return false;
            }

            // Starts after the root, because the roots were already compared through the map.
            for (var i = 1; i < actualKeyPath.Length; ++i)
            {
                if (actualKeyPath[i] != subKeyPath[i])
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Counts keys only, so a key with an empty KeyPath still makes the args valid but
        /// contributes no hash.
        /// </summary>
        public bool IsValid()
        {
            // Check keys
            if (Keys == null)
            {
                return false;
            }

            // Check keys length
            return Keys.Any();
        }

        public string[] GetEventHashes()
        {
            // Example: a 64-bit key HKEY_LOCAL_MACHINE\Software\Foo with no ValueName gives
            // {RegistryChangeEvent}_64_HKEY_LOCAL_MACHINE\SOFTWARE\FOO_, ending in an underscore.
            // Keys with a null or empty path are skipped.
            return Keys?
                       .Where(it => !string.IsNullOrEmpty(it.KeyPath))
                       .Select(it =>
                           $"{KnownEvents.RegistryChangeEvent}_{(it.Is32BitView ? "32" : "64")}_{it.KeyPath.ToUpperInvariant()}_{it.ValueName?.ToUpperInvariant()}")
                       .Distinct()
                       .ToArray() ??
                   Array.Empty<string>();
        }
    }
}
