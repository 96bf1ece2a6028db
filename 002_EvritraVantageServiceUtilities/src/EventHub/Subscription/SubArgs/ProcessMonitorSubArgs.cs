/*
 * Matches process-monitor events against a list of per-app subscriptions. Each subscription is
 * keyed by FriendlyName and holds regex patterns for the package family name and the process path,
 * plus a set of triggers. ShouldHandleEvent scans the apps for one whose triggers include the
 * event's trigger and whose pattern matches. AddOrUpdate and TryRemove merge or drop apps by
 * FriendlyName, and TryRemove runs GetEventHashes twice so it reports only keys that no remaining
 * app still produces.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;
using Evritra.VantageService.Utilities.EventHub.EventArgs;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace Evritra.VantageService.Utilities.EventHub.Subscription.SubArgs
{
    public class ProcessMonitorSubscription
    {
        public string FriendlyName { get; set; }

        public string PathPattern { get; set; }

        public string AppxPfn { get; set; }

        [JsonProperty(ItemConverterType = typeof(StringEnumConverter))]
        public ProcMonitorTrigger[] Triggers { get; set; }

        /// <summary>
        /// Succeeds only for the same FriendlyName, and then replaces the three other fields
        /// wholesale, so null values in the update overwrite existing ones.
        /// </summary>
        public bool TryUpdate(ProcessMonitorSubscription another)
        {
            if (FriendlyName != another.FriendlyName)
            {
                return false;
            }

            AppxPfn = another.AppxPfn;
            Triggers = another.Triggers;
            PathPattern = another.PathPattern;

            return true;
        }
    }

    public class ProcessMonitorSubArgs : SerializeUtil.Serialization<ProcessMonitorSubArgs>, IEventSubArgs
    {
        public ProcessMonitorSubscription[] Apps;

        public bool ShouldHandleEvent(EventArgs.Event e)
        {
            try
            {
                // Check name
                if (!$"{KnownEvents.ProcessMonitorEvent}".Equals(e?.Name, StringComparison.OrdinalIgnoreCase))
                {
                    return false;
                }

                // Check args
                if (e?.EventArgs == null)
                {
                    return false;
                }

                // Try parse args
                var processArgs = SerializeUtil.Serialization<ProcessMonitorEventArgs>.FromJson(e.EventArgs);

                // Check Apps
                if (processArgs == null)
                {
                    return false;
                }

                var hasAppxPfn = !string.IsNullOrEmpty(processArgs.AppxPfn);
                
                // Apps are tried in array order, and the first app whose trigger and either
                // pattern match decides the result.
                foreach (var appProc in Apps)
                {
                    if (appProc.Triggers is not { } || !appProc.Triggers.Contains(processArgs.Trigger))
                    {
                        continue;
                    }
                    
                    // Whether AppxPfn match the pattern in subscriptions
                    if (hasAppxPfn)
                    {
                        // The subscription's AppxPfn is used as a regex pattern, and Regex.IsMatch
                        // is unanchored, so a pattern matches anywhere in the name unless it uses
                        // ^ and $. An invalid pattern throws into the catch below.
                        if (processArgs.AppxPfn is not null &&
                            appProc.AppxPfn is not null &&
                            Regex.IsMatch(processArgs.AppxPfn, appProc.AppxPfn,
                                RegexOptions.IgnoreCase | RegexOptions.CultureInvariant))
                        {
                            return true;
                        }
                    }

                    // Whether ProcessFullPath match the pattern in subscriptions
                    if (!string.IsNullOrEmpty(appProc.PathPattern) &&
                        processArgs.ProcessFullPath is not null &&
                        Regex.IsMatch(processArgs.ProcessFullPath, appProc.PathPattern,
                            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant))
                    {
                        return true;
                    }
                }
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Debug(ex.Message);
            }

            return false;
        }

        public void AddOrUpdate(IEventSubArgs another)
        {
            if (another is not ProcessMonitorSubArgs newArg)
            {
                return;
            }

            var currentApps = Apps.ToList();
            foreach (var appProc in newArg.Apps)
            {
                // Any stops at the first existing app that accepts the update, so only one entry
                // per FriendlyName is changed; an app with no match is appended as a new entry.
                var found = currentApps.Any(originalProc => originalProc.TryUpdate(appProc));
                if (!found)
                {
                    currentApps.Add(appProc);
                }
            }

            Apps = currentApps.ToArray();
        }

        public bool TryRemove(IEventSubArgs another, out string[] removedEventHashes)
        {
            if (another is not ProcessMonitorSubArgs newArg || Apps == null)
            {
                removedEventHashes = Array.Empty<string>();
                return false;
            }

            var currentApps = Apps.ToList();
            var removedApps = new System.Collections.Generic.List<ProcessMonitorSubscription>();
            var removeCount = 0;
            foreach (var appProc in newArg.Apps)
            {
                // Matches are collected before RemoveAll deletes them, because once removed they
                // can no longer be found in currentApps.
                removedApps.AddRange(currentApps.Where(proc => proc.FriendlyName == appProc.FriendlyName));
                removeCount += currentApps.RemoveAll(proc => proc.FriendlyName == appProc.FriendlyName);
            }

            // Get subscription hash to remove, keeping those the remaining apps still produce
            removedEventHashes = new ProcessMonitorSubArgs
            {
                Apps = removedApps.ToArray()
            }.GetEventHashes().Except(new ProcessMonitorSubArgs { Apps = currentApps.ToArray() }.GetEventHashes()).ToArray();

            // Example of the hash difference above: two regex apps both use trigger T and one is
            // removed. Both sides yield the shared Regex_T key, so Except drops it, and
            // removedEventHashes stays empty while the method still returns true.
            Apps = currentApps.ToArray();
            return removeCount > 0;
        }

        /// <summary>
        /// Valid when at least one app has a non-empty trigger list; apps without triggers may sit
        /// alongside it.
        /// </summary>
        public bool IsValid()
        {
            // Check apps
            if (Apps == null)
            {
                return false;
            }

            // Check apps length and triggers
            return Apps.Any(it => it.Triggers != null && it.Triggers.Any());
        }

        public string[] GetEventHashes()
        {
            if (Apps == null)
            {
                return Array.Empty<string>();
            }

            var eventHashList = new System.Collections.Generic.List<string>();
            foreach (var app in Apps)
            {
                // There are three key shapes. Both patterns ".*" give a single bulk key for all
                // triggers. A package name with no path pattern gives one key per trigger with the
                // name upper-cased, so "abc" with trigger T gives {ProcessMonitorEvent}_ABC_T.
                // Anything else gives a shared Regex key per trigger.
                if (app.AppxPfn == ".*" && app.PathPattern == ".*")
                {
                    eventHashList.AddRange(
                        app.Triggers?.Select(it => $"{KnownEvents.BulkProcessMonitorEvent}") ??
                        Array.Empty<string>());
                }
                else if (app.AppxPfn != null && app.PathPattern == null)
                {
                    eventHashList.AddRange(
                        app.Triggers?.Select(it => $"{KnownEvents.ProcessMonitorEvent}_{app.AppxPfn.ToUpperInvariant()}_{it}") ??
                        Array.Empty<string>());
                }
                else
                {
                    eventHashList.AddRange(
                        app.Triggers?.Select(it => $"{KnownEvents.ProcessMonitorEvent}_Regex_{it}") ??
                        Array.Empty<string>());
                }
            }

            // Distinct collapses repeats, such as the identical bulk key emitted once per trigger.
            return eventHashList.Distinct().ToArray();
        }
    }
}
