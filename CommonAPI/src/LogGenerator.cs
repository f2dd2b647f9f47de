using System;
using System.IO;
using System.Runtime.CompilerServices;
using System.Threading;

namespace CommonAPI
{
    /// <summary>
    /// Writes log lines of one job into a daily file under "Logs" beside the application. One
    /// instance is shared by the backup tasks of a job, so writes are serialized; a log failure
    /// is swallowed because callers log from inside their catch blocks.
    /// </summary>
    public class LogGenerator
    {
        /// <summary>
        /// One lock for all instances: several loggers of one job may write the same file.
        /// </summary>
        private static readonly object s_lock = new object();

        private readonly string _folder;
        private readonly string _fileName;

        /// <param name="destinationPath">Log folder, relative to the application's Logs folder
        /// (e.g. "main_TempLog") or absolute.</param>
        /// <param name="jobId">Job whose file is written; empty for logs of no job.</param>
        public LogGenerator(string destinationPath, string jobId)
        {
            // No I/O here: loggers are created ad hoc and must not fail.
            _folder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Logs", destinationPath ?? "");
            _fileName = string.IsNullOrWhiteSpace(jobId) ? "general" : jobId;
        }

        /// <summary>
        /// Appends one line. Callers pass their own line and method labels; when they leave them
        /// out, the calling line and method are filled in.
        /// </summary>
        public void WriteLog(string message, [CallerLineNumber] int lineNumber = 0, [CallerMemberName] string methodName = "")
        {
            try
            {
                string line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [T{Environment.CurrentManagedThreadId}] {methodName}:{lineNumber} {message}";

                lock (s_lock)
                {
                    Directory.CreateDirectory(_folder);
                    File.AppendAllText(Path.Combine(_folder, $"{_fileName}_{DateTime.Now:yyyyMMdd}.log"), line + Environment.NewLine);
                }
            }
            catch (Exception)
            {
            }
        }
    }
}
