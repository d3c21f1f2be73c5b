/*
 * Appends timestamped INFO, WARN and ERROR lines to a per-day log file. Writes are serialised by
 * one lock, and any failure is swallowed so that logging never throws to callers. The folder is
 * resolved once, from the settings folder or else from fallback paths, and then cached. Error also
 * shows the message to the user, while ErrorSilent only logs it. BeginScope returns a disposable
 * that logs BEGIN on creation and END with elapsed milliseconds on Dispose, so it belongs in a
 * using block.
 */
using System;
using System.Diagnostics;
using System.IO;
using Autodesk.Revit.UI;
using System.Windows;

namespace FenbeVel
{
    public static class AQLogger
    {
        /// <summary>
        /// Folder segment used in both fallback log paths.
        /// </summary>
        private const string RevitVersion = "2027";
        /// <summary>
        /// Times one operation between its constructor and Dispose. A blank name is logged as
        /// "Operation".
        /// </summary>
        private sealed class OperationScope : IDisposable
        {
            private readonly string _name;
            private readonly Stopwatch _sw;
            public OperationScope(string name)
            {
                _name = string.IsNullOrWhiteSpace(name) ? "Operation" : name;
                _sw = Stopwatch.StartNew();
                Info("BEGIN " + _name);
            }
            public void Dispose()
            {
                _sw.Stop();
                Info($"END {_name} | {_sw.Elapsed.TotalMilliseconds:F0} ms");
            }
        }

        private static readonly object _lock = new object();
        private static string _cachedLogFolder = null;

        /// <summary>
        /// Double-checked locking resolves the folder only once. The outer check skips the lock
        /// after the first resolution. The inner check stops two threads that both passed the outer
        /// check from resolving it twice.
        /// </summary>
        private static string LogFolder
        {
            get
            {
                if (_cachedLogFolder != null) return _cachedLogFolder;
                lock (_lock)
                {
                    if (_cachedLogFolder != null) return _cachedLogFolder;

                    string folder;
                    try
                    {
                        // Any exception while reading the settings folder switches to the fallback
                        // paths.
                        folder = Path.Combine(DCQConstraint.Instance.SettingFolder, "Logs");
                    }
                    catch
                    {
                        folder = GetFallbackLogFolder();
                    }

                    // A failed create is ignored here, and the folder is cached anyway. Later
                    // writes into it then fail silently inside WriteToFile.
                    try { Directory.CreateDirectory(folder); } catch { }
                    _cachedLogFolder = folder;
                    return _cachedLogFolder;
                }
            }
        }

        /// <summary>
        /// Tries the machine-wide ProgramData path first and then the roaming AppData path. The
        /// second CreateDirectory is unguarded, so if it throws, LogFolder stays uncached and
        /// resolution is retried on the next write.
        /// </summary>
        private static string GetFallbackLogFolder()
        {
            // Thử ProgramData/Autodesk/Revit/Addins/<version>/FenbeVel/Logs
            string programData = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
            string path = Path.Combine(programData, "Autodesk", "Revit", "Addins", RevitVersion, "FenbeVel", "Logs");
            try { Directory.CreateDirectory(path); return path; } catch { }

            // Thử AppData/Autodesk/Revit/Addins/<version>/FenbeVel/Logs
            string appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            string fallback2 = Path.Combine(appData, "Autodesk", "Revit", "Addins", RevitVersion, "FenbeVel", "Logs");
            Directory.CreateDirectory(fallback2);
            return fallback2;
        }

        /// <summary>
        /// Re-evaluated on every write, so a new file starts when the local date changes.
        /// </summary>
        private static string LogFile => Path.Combine(LogFolder, $"FenbeVel_{DateTime.Now:yyyy-MM-dd}.log");

        public static IDisposable BeginScope(string operationName)
        {
            return new OperationScope(operationName);
        }

        public static void Info(string message) => WriteToFile("INFO", message);
        public static void Warn(string message) => WriteToFile("WARN", message);

        public static void Error(string message, Exception ex = null)
        {
            string text = ex != null ? $"{message}\n{ex.GetType().Name}: {ex.Message}" : message;
            WriteToFile("ERROR", text);
            try
            {
                // If the Revit task dialog cannot be shown and throws, a WPF message box is used
                // instead.
                TaskDialog.Show("FenbeVel Error", text);
            }
            catch
            {
                MessageBox.Show(text, "FenbeVel Error");
            }
        }

        public static void ErrorSilent(string message, Exception ex = null)
        {
            string text = ex != null ? $"{message}\n{ex.GetType().Name}: {ex.Message}" : message;
            WriteToFile("ERROR", text);
        }

        private static void WriteToFile(string level, string message)
        {
            try
            {
                // LogFile may resolve LogFolder, which takes the same lock. C# locks are
                // reentrant, so this nested acquisition on the same thread does not deadlock.
                lock (_lock)
                {
                    string line = $"[{DateTime.Now:HH:mm:ss}] [{level}] {message}";
                    File.AppendAllText(LogFile, line + Environment.NewLine);
                }
            }
            catch { }
        }
    }
}
