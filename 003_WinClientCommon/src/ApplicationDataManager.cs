/*
 * Builds the application's single NLog LogFactory, created lazily on first read of Instance.
 * BuildLogFactory reads the CrashReports registry value and passes the result to Configure.
 * Configure always adds a file target at Trace level, adds a Sentry target at Error level when
 * crash reports are on, and returns an empty configuration when the NoSupportData switch is given.
 * The AppData folder, its Archive subfolder and the log file are created on demand under
 * AboutApp.CommonFolder, and their permissions are replaced when running as administrator.
 * WriteError logs an exception and then each exception nested inside it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using WinClient.Common.Helpers;
using NLog;
using NLog.Config;
using NLog.Targets;
using Sentry.NLog;
using System.Linq;

namespace WinClient.Common
{
    public static class ApplicationDataManager
    {
        /// <summary>
        /// Lazy&lt;T&gt; is thread-safe by default, so BuildLogFactory runs at most once even if
        /// several threads read Instance at the same time.
        /// </summary>
        private static readonly Lazy<LogFactory> _instance =
            new Lazy<LogFactory>(BuildLogFactory);

        public static LogFactory Instance
        {
            get
            {
                return _instance.Value;
            }
        }

        private static class SentryLogging
        {
            public static Target Target()
            {
                // IgnoreEventsWithNoException means only log events that carry an exception are
                // sent to Sentry.
                using var sentryTarget = new SentryTarget
                {
                    Dsn = Constants.SENTRYDSN,
                    IgnoreEventsWithNoException = true,
                    Environment = "Release"// Debug, Release
                };
                return sentryTarget;
            }

            public static LoggingRule Rule()
            {
                using var target = Target();
                return new LoggingRule("*", LogLevel.Error, target);
            }
        }

        private static class SentinelLogging
        {
            public static Target Target()
            {
                // Sends events in NLog viewer format over UDP to a local listener on port 9999.
                return new NLogViewerTarget
                {
                    Name = "SentinelTarget",
                    IncludeSourceInfo = true,
                    Address = "udp://127.0.0.1:9999"
                };
            }

            public static LoggingRule Rule()
            {
                using var target = Target();
                return new LoggingRule("*", LogLevel.Trace, target);
            }
        }

        private static class ConsoleLogging
        {
            public static Target Target()
            {
                return new ConsoleTarget
                {
                    Layout = "${longdate}|${pad:padding=5:inner=${level:uppercase=true}}| ${message}"
                };
            }

            public static LoggingRule Rule()
            {
                using var target = Target();
                return new LoggingRule("*", LogLevel.Info, target);
            }
        }

        private static class FileLogging
        {
            /// <summary>
            /// The target is cached so that Configure and Rule share one FileTarget: Rule calls
            /// Target again and gets the same object Configure already added.
            /// </summary>
            private static Target? _target;

            public static Target Target()
            {
                if(_target is not null)
                    return _target;

                CreateDirIfNotExists(AppDataFolder);
                CreateDirIfNotExists(AppDataArchiveFolder);
                if(AboutRights.IsAdministrator)
                {
                    // The file must exist before its permissions can be replaced along with the
                    // folder's.
                    if(!File.Exists(AppDataFile))
                        File.Create(AppDataFile).Close();
                    FileSecurityExtension.ReplacePermissionsToAllowAllUsers(AppDataFolder);
                    FileSecurityExtension.ReplacePermissionsToAllowAllUsers(AppDataFile);
                }

                // The {#####} placeholder is NLog's archive number padded to five digits, so with
                // sequence numbering the archives are named AppData.00001.txt, AppData.00002.txt
                // and so on.
                string archiveFormat = Path.Combine(AppDataArchiveFolder, "AppData.{#####}.txt");
                // The file is archived when it grows past 4,048,576 bytes or once a day, and at
                // most 20 archives are kept. KeepFileOpen false together with ConcurrentWrites
                // lets several processes append to the same file.
                _target = new FileTarget
                {
                    FileName = AppDataFile,
                    Layout = "${longdate}| ${pad:padding=5:inner=${level:uppercase=true}} | ${logger} | ${message} ${exception:format=tostring}",
                    Encoding = Encoding.UTF8,
                    ArchiveFileName = archiveFormat,
                    ArchiveAboveSize = 4048576,
                    ArchiveEvery = FileArchivePeriod.Day,
                    MaxArchiveFiles = 20,
                    ArchiveNumbering = ArchiveNumberingMode.Sequence,
                    ConcurrentWrites = true,
                    ConcurrentWriteAttempts = 10,
                    KeepFileOpen = false,
                    AutoFlush = true
                };
                return _target;
            }

            public static LoggingRule Rule()
            {
                var target = Target();
                return new LoggingRule("*", LogLevel.Trace, target);
            }
        }

        private static LogFactory BuildLogFactory()
        {
            var registry = new RegistryService();
            object value = registry.GetValue("CrashReports");
            var crashReport =
                string.IsNullOrEmpty(value?.ToString()) || value.ToString() != "False";
            return new LogFactory().Setup().LoadConfiguration(Configure(crashReport)).LogFactory;
        }

        public static LoggingConfiguration Configure(bool crashReport)
        {
            var config = new LoggingConfiguration();
            CommandLine commandLine = new CommandLine();
            // With NoSupportData the configuration has no targets or rules, so every log event is
            // discarded.
            if (commandLine.NoSupportData)
                return config;

            Target fileTarget = FileLogging.Target();
            config.AddTarget("fileTarget", fileTarget); // to capture logs from NLog into an NLog Target
            config.LoggingRules.Add(FileLogging.Rule()); // then to register that NLog Target to handle all logs log level from Trace

            if (crashReport)
            {
                using Target sentryTarget = SentryLogging.Target();
                config.AddTarget("sentryTarget", sentryTarget);
                config.LoggingRules.Add(SentryLogging.Rule());
            }

            return config;
        }

        public static string AppDataFolder
        {
            get
            {
                // Each read checks the directory and, when running as administrator, reapplies
                // permissions, so every use of AppDataFile or AppDataArchiveFolder does this
                // file-system work.
                string folder = Path.Combine(AboutApp.CommonFolder, "AppData");
                CreateDirIfNotExists(folder);
                return folder;
            }
        }

        public static string AppDataArchiveFolder
        {
            get
            {
                // Reading AppDataFolder here also ensures the parent folder exists before the
                // subfolder is created.
                string folder = Path.Combine(AppDataFolder, "Archive");
                CreateDirIfNotExists(folder);
                return folder;
            }
        }

        public static string AppDataFile => Path.Combine(AppDataFolder, "AppData.txt");

        private static void CreateDirIfNotExists(string path)
        {
            if (!Directory.Exists(path))
                Directory.CreateDirectory(path);

            // Permissions are replaced on every call, not only when the directory was just
            // created.
            if (AboutRights.IsAdministrator)
                FileSecurityExtension.ReplacePermissionsToAllowAllUsers(path);
        }

        /// <summary>
        /// An extension method that logs the top exception first and then its nested ones in
        /// depth-first order. For example, an AggregateException holding X and Y, where Y has inner
        /// Z, logs the aggregate, then X, Y and Z.
        /// </summary>
        public static void WriteError(this Exception? exception, Logger logger)
        {
            if (exception is null || logger is null)
                return;
            logger.Error(exception);
            if (exception is AggregateException aggregateException)
            {
                foreach (var ex in aggregateException.InnerExceptions.SelectMany(e => e.GetAllExceptions()))
                {
                    if (ex != null)
                        logger.Error(ex);
                }
            }
            else if (exception.InnerException != null)
            {
                foreach (var ex in exception.InnerException.GetAllExceptions())
                {
                    if (ex != null)
                        logger.Error(ex);
                }
            }
        }

        /// <summary>
        /// Yields the exception itself and then, recursively, either every inner exception of an
        /// AggregateException or the InnerException chain. For example, A with inner B with inner C
        /// yields A, B, C.
        /// </summary>
        private static IEnumerable<Exception?> GetAllExceptions(this Exception? exception)
        {
            if (exception is null)
            {
                yield return null;
            }

            yield return exception;

            if (exception is AggregateException aggregateException)
            {
                foreach (Exception? ex in aggregateException.InnerExceptions.SelectMany(e => e.GetAllExceptions()))
                {
                    yield return ex;
                }
            }
            else if (exception.InnerException != null)
            {
                foreach (Exception? ex in exception.InnerException.GetAllExceptions())
                {
                    yield return ex;
                }
            }
        }
    }
}
