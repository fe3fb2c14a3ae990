/*
 * Sends log messages from the ILoggingProvider interface into Serilog's shared static logger,
 * which the constructor points at a daily rolling text file under the user's Documents folder.
 * Each message is filtered against LoggingLevel and then passed to the matching Serilog method.
 */
using System;
using System.IO;
using ASCOM.Common;
using ASCOM.Common.Alpaca;
using Serilog;
using CrossCOM.Utilities;

namespace FocusLynx.Alpaca
{
    /// <summary>
    /// Adapts the CrossCOM ILoggingProvider interface onto the process-wide static Serilog logger.
    /// </summary>
    public class SerilogInjectable : ILoggingProvider
    {
        static string GetLoggingPath
        {
            get
            {
                return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), @"Jalrobex/Logs/FocusLynx");
            }
        }


        public LogEventLevel LoggingLevel { get; set; } = LogEventLevel.Info;

        public SerilogInjectable()
        {
            // This replaces the process-wide Serilog logger, so each new instance redirects every
            // Serilog call in the process. With a daily interval, Serilog puts the date after the
            // trailing hyphen, giving one file per day.
            Serilog.Log.Logger = new LoggerConfiguration()
                .WriteTo.File(Path.Combine(GetLoggingPath, "FocusLynx-Log-.txt"), rollingInterval: RollingInterval.Day)
                .CreateLogger();
        }

        public void LogMessage(string message, LogEventLevel messageType = LogEventLevel.Info)
        {
            // Filtering follows the enum's numeric order, and levels whose value is below
            // LoggingLevel are dropped here.
            if (messageType < LoggingLevel) return;
            switch (messageType)
            {
                case LogEventLevel.Fatal: Serilog.Log.Fatal(message); break;
                case LogEventLevel.Error: Serilog.Log.Error(message); break;
                case LogEventLevel.Warning: Serilog.Log.Warning(message); break;
                case LogEventLevel.Info: Serilog.Log.Information(message); break;
                case LogEventLevel.Debug: Serilog.Log.Debug(message); break;
                case LogEventLevel.Verbose: Serilog.Log.Verbose(message); break;
                default: Serilog.Log.Information(message); break;
            }
        }

        public void LogMessage(Exception ex)
        {
            // Only the message text is written, not the stack trace or inner exceptions.
            Serilog.Log.Error(ex.Message);
        }
    }
}
