/*
 * Lists computer names found through the WinNT directory provider and caches the list for a
 * minute. Refreshes run on a thread-pool thread, and the cache and its timestamp are shared under
 * one lock between callers and that worker.
 */
using System;
using System.Collections.Generic;
using System.DirectoryServices;
using System.Threading;

namespace InternalCommunications
{
    public static class NetworkFunctions
    {
        private static object _lock = new object();
        private static DateTime _updateTime = DateTime.MinValue;
        private static TimeSpan _updateFrequency = new TimeSpan(0, 1, 0);

        private static List<String> _cache;
        public static List<String> NetworkComputers()
        {
            lock (_lock)
            {
                // A missing or stale cache starts a background refill; a caller that already has
                // an older list gets it without waiting.
                if (_cache == null || DateTime.Now - _updateTime > _updateFrequency)
                {
                    _fillCache();
                }
            }
            // Waits up to 20 × 100 ms = 2 seconds for the first fill; if it has not finished, an
            // empty list is returned and nothing is cached.
            for (int i = 0; i < 20; i ++)
            {
                lock (_lock)
                {
                    if (_cache != null)
                        return _cache;
                }
                Thread.Sleep(100); // Pause for å gi _fillCache en sjanse til å fylle cachen
            }
            return new List<String>();
        }

        private static void _fillCache()
        {
            ThreadPool.QueueUserWorkItem(o =>
            {
                var cache = new List<String>();
                try { cache = _getComputers(); } catch (Exception) { } // Uten domene eller nettverk: ingen maskiner
                lock (_lock)
                {
                    _cache = cache;
                    _updateTime = DateTime.Now;
                }
            });
        }

        private static List<String> _getComputers()
        {
            List<String> computers = new List<string>();
            using (DirectoryEntry root = new DirectoryEntry("WinNT:"))
                foreach (DirectoryEntry domains in root.Children)
                    using (domains)
                        foreach (DirectoryEntry c in domains.Children)
                            using (c)
                                if (c.Name != "Schema")
                                    computers.Add(c.Name);
            return computers;
        }
    }
}
