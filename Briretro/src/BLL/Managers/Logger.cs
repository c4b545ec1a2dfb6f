/*
 * Writes every log call as one timestamped line with its level through System.Diagnostics.Trace.
 * Error variants append the exception or details on a new line.
 */
using System;
using System.Diagnostics;

namespace Briretro.BLL.Managers
{
    /// <summary>
    /// Writes log lines to the trace listeners that the configuration names.
    /// </summary>
    public class Logger : ILogger
    {
        public void Info(string message)
        {
            Write("INFO", message);
        }

        public void Warn(string message)
        {
            Write("WARN", message);
        }

        public void Error(string message, Exception exception)
        {
            // Appending the exception uses its ToString, which includes its type, message and
            // stack trace.
            Write("ERROR", message + Environment.NewLine + exception);
        }

        public void Error(string message, Exception exception, string moduleName)
        {
            // The module name goes in brackets before the message.
            Write("ERROR", "[" + moduleName + "] " + message + Environment.NewLine + exception);
        }

        public void Error(string message, string details)
        {
            Write("ERROR", message + Environment.NewLine + details);
        }

        private static void Write(string level, string message)
        {
            // Times are UTC, as in 2024-01-31 14:05:09 ERROR message.
            Trace.WriteLine($"{DateTime.UtcNow:yyyy-MM-dd HH:mm:ss} {level} {message}");
            // Flushing after each line makes it reach the listeners before the process can end.
            Trace.Flush();
        }
    }
}
