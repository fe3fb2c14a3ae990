/*
 * Routes this library's log output to a logger the host can replace, and it starts with a console
 * logger.
 */
using System;
using CrossCOM.Utilities;

namespace Jalrobex.FocusLynx
{
    public static class Logging
    {
        internal static ILoggingProvider Logger { get; private set; } = new ConsoleLoggingProvider();

        public static void SetLogger(ILoggingProvider logger)
        {
            Logger = logger;
        }

        public static void LogMessage(Exception ex)
        {
            // The null-conditional makes this and LogError do nothing after SetLogger(null); code
            // that calls Logger directly gets no such guard.
            Logger?.LogMessage(ex);
        }

        public static void LogError(string error)
        {
            Logger?.LogMessage(error, LogEventLevel.Error);
        }
    }
}
