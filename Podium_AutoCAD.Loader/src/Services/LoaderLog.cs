/*
 * Writes levelled, timestamped entries to a per-day file in the release's logs folder, and can
 * echo a message to the active drawing's command line. Each entry is built in full before the lock
 * is taken, so concurrent callers on one instance append whole entries without interleaving.
 */
using System;
using System.IO;
using System.Text;
using Autodesk.AutoCAD.ApplicationServices.Core;

namespace Podium_AutoCAD.Loader.Services
{
    internal sealed class LoaderLog
    {
        private readonly string _logFilePath;
        private readonly object _gate = new();

        public LoaderLog(LoaderPaths paths)
        {
            // The file name uses the UTC date at construction, so one instance keeps writing to
            // the same file after midnight.
            _logFilePath = Path.Combine(paths.LogsRoot, $"loader-{DateTime.UtcNow:yyyyMMdd}.log");
        }

        public void Info(string message)
        {
            Write("INFO", message, null);
        }

        public void Warn(string message)
        {
            Write("WARN", message, null);
        }

        public void Error(string message, Exception ex = null)
        {
            Write("ERROR", message, ex);
        }

        public void WriteToCommandLine(string message)
        {
            try
            {
                // The null-conditional chain plus the catch make this a no-op when no document is
                // open.
                Autodesk.AutoCAD.ApplicationServices.Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager?.MdiActiveDocument;
                doc?.Editor?.WriteMessage("\n" + message);
            }
            catch
            {
            }
        }

        private void Write(string level, string message, Exception ex)
        {
            var builder = new StringBuilder();
            builder.Append(DateTime.UtcNow.ToString("o"));
            builder.Append(" [").Append(level).Append("] ");
            builder.AppendLine(message);
            if (ex != null)
            {
                builder.AppendLine(ex.ToString());
            }

            lock (_gate)
            {
                File.AppendAllText(_logFilePath, builder.ToString());
            }
        }
    }
}
