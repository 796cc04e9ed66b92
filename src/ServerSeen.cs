/*
 * Keeps a last-seen time for each server in memory and mirrors it to servers-seen.txt, one line
 * per server: the key, a tab, then the UTC tick count. Both public calls load the file lazily on
 * first use. Online stamps the server's PasswordStore key with the current UTC time and writes the
 * whole map back at most once every 30 seconds. Flush forces a write of anything still pending.
 * Neither writes over a file that could not be read whole.
 * Keys come from PasswordStore.KeyOf, so both files name a server the same way.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Hlidskjalf
{
    // Stamps of when each saved server was last seen, in BepInEx/Hlidskjalf.
    internal static class ServerSeen
    {
        private static readonly string FilePath = Path.Combine(
            Path.Combine(BepInEx.Paths.BepInExRootPath, "Hlidskjalf"), "servers-seen.txt");

        /// <summary>
        /// Null until the first Load; after that it is never reloaded, so the file is read at most
        /// once per run.
        /// </summary>
        private static Dictionary<string, DateTime> _seen;
        /// <summary>
        /// Starts at DateTime.MinValue, so the first Online call always writes.
        /// </summary>
        private static DateTime _lastWrite;
        /// <summary>
        /// Set when Load could not read the file whole; Write then leaves it as it is.
        /// </summary>
        private static bool _unread;

        internal static void Online(ServerJoinData s)
        {
            Load();
            _seen[PasswordStore.KeyOf(s)] = DateTime.UtcNow;
            // Throttles disk writes. Stamps at 12:00:00, 12:00:20 and 12:00:45 write at the first
            // and third; the second stays in memory until the next write or Flush.
            if ((DateTime.UtcNow - _lastWrite).TotalSeconds > 30)
                Write();
        }

        internal static bool LastOnline(ServerJoinData s, out DateTime utc)
        {
            Load();
            // False when the server was never stamped; utc is then the default DateTime.
            return _seen.TryGetValue(PasswordStore.KeyOf(s), out utc);
        }

        private static void Load()
        {
            // _seen is assigned before reading, so a missing or unreadable file leaves an empty or
            // partial map that is kept for the rest of the run.
            if (_seen != null) return;
            _seen = new Dictionary<string, DateTime>();
            try
            {
                if (!File.Exists(FilePath)) return;
                foreach (var line in File.ReadAllLines(FilePath))
                {
                    // The last tab splits key from ticks. tab <= 0 skips lines with no tab or an
                    // empty key, and lines whose ticks don't parse are dropped.
                    int tab = line.LastIndexOf('\t');
                    if (tab <= 0) continue;
                    if (long.TryParse(line.Substring(tab + 1), out long ticks))
                        _seen[line.Substring(0, tab)] = new DateTime(ticks, DateTimeKind.Utc);
                }
            }
            catch (Exception e)
            {
                _unread = true;
                HlidskjalfPlugin.Log.LogWarning($"servers-seen.txt could not be read: {e.Message}");
            }
        }

        // Keys never end in a tab and ticks are digits, so the last tab is always the
        // time's; a tab inside an address (never seen) becomes a space.
        internal static void Flush()
        { if (_seen != null && _seen.Count > 0) Write(); }

        private static void Write()
        {
            // A file that was not read whole is not overwritten, so its stamps are not lost.
            if (_unread) return;
            // Set before the attempt, so after a failed write the next Online-driven retry waits
            // another 30 seconds.
            _lastWrite = DateTime.UtcNow;
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
                // Rewrites the whole file from the map on each call.
                File.WriteAllLines(FilePath, _seen
                    .Select(kv => kv.Key.Replace("\t", " ") + "\t" + kv.Value.Ticks)
                    .ToArray());
            }
            catch (Exception e)
            {
                HlidskjalfPlugin.Log.LogWarning($"servers-seen.txt could not be written: {e.Message}");
            }
        }
    }
}
