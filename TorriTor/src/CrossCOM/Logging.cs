using System;

namespace CrossCOM.Utilities
{
    /// <summary>
    /// Message levels, lowest first; a provider may drop those below its own level.
    /// </summary>
    public enum LogEventLevel
    {
        Verbose,
        Debug,
        Info,
        Warning,
        Error,
        Fatal
    }

    public interface ILoggingProvider
    {
        void LogMessage(string message, LogEventLevel messageType = LogEventLevel.Info);

        void LogMessage(Exception ex);
    }

    /// <summary>
    /// Writes every message to the console.
    /// </summary>
    public class ConsoleLoggingProvider : ILoggingProvider
    {
        public void LogMessage(string message, LogEventLevel messageType = LogEventLevel.Info)
        {
            Console.WriteLine($"{DateTime.Now:HH:mm:ss.fff} [{messageType}] {message}");
        }

        public void LogMessage(Exception ex)
        {
            LogMessage(ex.ToString(), LogEventLevel.Error);
        }
    }
}
