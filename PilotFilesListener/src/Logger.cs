/*
 * Builds a single log4net logger on first use. The logger writes every level to the console and
 * lives in its own named repository, configured only through BasicConfigurator for that
 * repository.
 */
using System;
using log4net;
using log4net.Appender;
using log4net.Config;
using log4net.Core;
using log4net.Filter;
using log4net.Layout;
using LoggerManager = log4net.Core.LoggerManager;

namespace PilotFilesListener
{
    public sealed class Logger
    {
        /// <summary>
        /// Lazy runs InitLog once even under concurrent first access. This matters because creating
        /// a repository with an existing name fails.
        /// </summary>
        private static readonly Lazy<ILog> InstanceHolder = new Lazy<ILog>(InitLog);

        public static ILog Instance => InstanceHolder.Value;

        private static ILog InitLog()
        {
            var console = new ConsoleAppender();
            // Each line shows the date, thread, padded level, last segment of the logger name, and
            // the message.
            var layoutConsole = new PatternLayout("%date [%thread] %-5level [%logger{1}] %message%newline");

            var filter = new LevelMatchFilter { LevelToMatch = Level.All };
            filter.ActivateOptions();

            console.ActivateOptions();
            console.Layout = layoutConsole;
            console.AddFilter(filter);

            var repositoryName = "PilotRvtListener Repository";
            var hierarchy = LoggerManager.CreateRepository(repositoryName);
            var loggerName = "PilotRvtListener Logger";
            BasicConfigurator.Configure(hierarchy, console);
            return LogManager.GetLogger(repositoryName, loggerName);
        }
    }
}
