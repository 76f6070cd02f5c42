/*
 * Writes timestamped diagnostic lines to two files at once: a shared latest.log and a separate run
 * file per run. Reset starts a run by creating a new run file and overwriting latest.log. Log then
 * appends to both. If Log is called before any Reset, it creates both paths on first use. All path
 * state and writes go through one lock, and the log folder is chosen beside the project file when
 * one is found above the assembly, otherwise under the user's application data.
 */
using System;
using System.Globalization;
using System.IO;
using System.Reflection;
using Rhino;

namespace ModelingCommands
{
    internal static class ZidongZhebianDiagnostics
    {
        /// <summary>
        /// Serializes access to both path fields and to the file writes, so lines from concurrent
        /// callers do not interleave.
        /// </summary>
        private static readonly object SyncRoot = new object();
        private static string _latestLogPath;
        private static string _currentRunLogPath;

        /// <summary>
        /// Computes the path on first use without creating the directory or starting a run file.
        /// </summary>
        public static string LatestLogPath
        {
            get
            {
                lock (SyncRoot)
                {
                    if (_latestLogPath == null)
                    {
                        _latestLogPath = Path.Combine(ResolveLogDirectory(), "latest.log");
                    }

                    return _latestLogPath;
                }
            }
        }

        /// <summary>
        /// Each call picks a fresh run file named by local time down to the millisecond and
        /// overwrites latest.log, then writes the same reset and context lines to both files. There
        /// is no catch here, so I/O exceptions reach the caller, unlike in Log.
        /// </summary>
        public static void Reset(string context)
        {
            lock (SyncRoot)
            {
                _latestLogPath = Path.Combine(ResolveLogDirectory(), "latest.log");
                _currentRunLogPath = Path.Combine(
                    ResolveLogDirectory(),
                    "run-" + DateTime.Now.ToString("yyyyMMdd-HHmmss-fff", CultureInfo.InvariantCulture) + ".log");

                Directory.CreateDirectory(Path.GetDirectoryName(_latestLogPath));

                string resetLine = $"[{Timestamp()}] [Run] reset{Environment.NewLine}";
                string contextLine = $"[{Timestamp()}] [Run] {context}{Environment.NewLine}";
                File.WriteAllText(_latestLogPath, resetLine + contextLine);
                File.WriteAllText(_currentRunLogPath, resetLine + contextLine);
            }
        }

        /// <summary>
        /// A blank source is written as "Unknown" and the message is trimmed, giving lines of the
        /// form "[timestamp] [source] message". Any exception during the write is swallowed.
        /// </summary>
        public static void Log(string source, string message)
        {
            string safeSource = string.IsNullOrWhiteSpace(source) ? "Unknown" : source.Trim();
            string safeMessage = string.IsNullOrWhiteSpace(message) ? string.Empty : message.Trim();
            string line = $"[{Timestamp()}] [{safeSource}] {safeMessage}";

            lock (SyncRoot)
            {
                try
                {
                    if (string.IsNullOrWhiteSpace(_latestLogPath))
                    {
                        _latestLogPath = Path.Combine(ResolveLogDirectory(), "latest.log");
                    }
                    if (string.IsNullOrWhiteSpace(_currentRunLogPath))
                    {
                        _currentRunLogPath = Path.Combine(
                            ResolveLogDirectory(),
                            "run-" + DateTime.Now.ToString("yyyyMMdd-HHmmss-fff", CultureInfo.InvariantCulture) + ".log");
                    }

                    Directory.CreateDirectory(Path.GetDirectoryName(_latestLogPath));
                    File.AppendAllText(_latestLogPath, line + Environment.NewLine);
                    File.AppendAllText(_currentRunLogPath, line + Environment.NewLine);
                }
                catch
                {
                    // 上報不能中斷折邊主流程。
                }
            }
        }

        /// <summary>
        /// The command line gets the message untrimmed, while the log gets the trimmed form
        /// produced by Log.
        /// </summary>
        public static void WriteRhinoAndLog(string source, string message)
        {
            RhinoApp.WriteLine(message);
            Log(source, message);
        }

        private static string Timestamp()
        {
            return DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Walks up from the assembly folder toward the root and uses a logs subfolder beside the
        /// first ModelingCommands.csproj it finds. If none is found, it falls back to a
        /// ModelingCommands logs folder under the roaming application data directory.
        /// </summary>
        private static string ResolveLogDirectory()
        {
            string assemblyDir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            if (!string.IsNullOrWhiteSpace(assemblyDir))
            {
                DirectoryInfo dir = new DirectoryInfo(assemblyDir);
                while (dir != null)
                {
                    string projectFile = Path.Combine(dir.FullName, "ModelingCommands.csproj");
                    if (File.Exists(projectFile))
                    {
                        return Path.Combine(dir.FullName, "logs", "codex", "zidongzhebian-corner-debug");
                    }
                    dir = dir.Parent;
                }
            }

            return Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "ModelingCommands",
                "logs",
                "zidongzhebian-corner-debug");
        }
    }
}
