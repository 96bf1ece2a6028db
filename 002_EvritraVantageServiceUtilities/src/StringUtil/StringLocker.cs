/*
 * Hands out one shared lock object per string so callers can lock on a value; entries are never
 * removed.
 */
using System.Collections.Concurrent;

namespace Evritra.VantageService.Utilities.StringUtil
{
    public static class StringLocker
    {
        private static readonly ConcurrentDictionary<string, object> Locks = new();

        public static object GetLockObject(string s)
        {
            lock (Locks)
            {
                return Locks.GetOrAdd(s, (k) => new object());
            }
        }
    }
}
