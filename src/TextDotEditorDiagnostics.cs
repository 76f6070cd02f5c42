/*
 * Keeps an in-memory log of the latest 400 timestamped lines from the TextDot editor code. A
 * single lock guards the queue, so Log, Dump and Clear can be called from different threads.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace ModelingCommands
{
    internal static class TextDotEditorDiagnostics
    {
        private static readonly object SyncRoot = new object();
        private static readonly Queue<string> Entries = new Queue<string>();
        private const int MaxEntries = 400;

        public static void Log(string source, string message)
        {
            var now = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff", System.Globalization.CultureInfo.InvariantCulture);
            var sourceName = string.IsNullOrWhiteSpace(source) ? "Unknown" : source.Trim();
            var text = string.IsNullOrWhiteSpace(message) ? string.Empty : message.Trim();
            // Each line reads "[local time] [source] message". A blank source becomes "Unknown"
            // and a blank message is left empty.
            var line = $"[{now}] [{sourceName}] {text}";

            lock (SyncRoot)
            {
                Entries.Enqueue(line);
                // Once the count passes 400, the oldest lines are dropped, so the 401st entry
                // removes the first.
                while (Entries.Count > MaxEntries)
                {
                    Entries.Dequeue();
                }
            }
        }

        public static string Dump()
        {
            lock (SyncRoot)
            {
                // Returns lines oldest first, each ending in a newline, or an empty string when
                // there are none.
                if (Entries.Count == 0)
                {
                    return string.Empty;
                }

                var builder = new StringBuilder();
                foreach (var line in Entries)
                {
                    builder.AppendLine(line);
                }
                return builder.ToString();
            }
        }

        public static void Clear()
        {
            lock (SyncRoot)
            {
                Entries.Clear();
            }
        }
    }
}
