/*
 * Sets up NLog for the app, sending entries to a log.txt file next to the settings file and to the
 * console, and exposes a shared Logger. InitializeLogger has to run before code uses
 * NLogger.Logger, which stays null until then.
 */
using NLog.Config;
using NLog;
using NLog.Targets;
using System.IO;
using ZalvaVex.Core;
using System;

namespace ZalvaVex.Mac
{
    public class NLogger
    {
        public static Logger Logger;
        public static void InitializeLogger()
        {
            try
            {
                var config = new LoggingConfiguration();

                // Targets where to log to: File and Console
                var logfile = new FileTarget()
                {
                    FileName = Path.Combine(Path.GetDirectoryName(TempoSettings.SettingsPath), "log.txt")
                };

                var logconsole = new ConsoleTarget("console");

                config.AddTarget("logfile", logfile);
                config.AddTarget("console", logconsole);
                // Rules for mapping loggers to targets         
                var rule1 = new LoggingRule("*", LogLevel.Info, logfile);
                var rule2 = new LoggingRule("*", LogLevel.Debug, logconsole);

                config.LoggingRules.Add(rule1);
                config.LoggingRules.Add(rule2);

                // Apply config           
                LogManager.Configuration = config;
                Logger = LogManager.GetCurrentClassLogger();
            }
            catch (Exception ex)
            {

                // Logger is assigned only after the configuration is applied, so if setup fails
                // before that, the null check leaves the error unlogged.
                Logger?.Info(ex);
            }
        }

    }
}
