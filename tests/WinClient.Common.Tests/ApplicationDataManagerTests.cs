/*
 * Checks logging through a separate process started with chosen switches, and through the test
 * process's own factory after it is configured again.
 */
using System;
using System.IO;
using Xunit;

namespace WinClient.Common.Tests
{
    public class ApplicationDataManagerTests
    {
        [Fact]
        public void Logger_WritesToAppDataFileInTheCommonFolder()
        {
            // A unique user name makes the marker line specific to this run, since the log file
            // can hold lines from earlier runs.
            var user = "user" + Guid.NewGuid().ToString("N");
            var result = ChildProgram.Run("/Username=" + user);

            var logFile = result["LogFile"];
            Assert.EndsWith(Path.Combine("Torneria", "TorneriaVPN", "AppData", "AppData.txt"), logFile);
            var line = Array.Find(File.ReadAllLines(logFile), l => l.Contains("marker " + user));
            Assert.NotNull(line);
            Assert.Contains(" INFO | WinClient.Common.Tests.ChildProgram | marker", line);
        }

        [Fact]
        public void ConfigureAgain_LeavesTheRunningFactoryWritingToTheFile()
        {
            var logger = ApplicationDataManager.Instance.GetCurrentClassLogger();
            // Configure is called after the logger was obtained; the marker written afterwards
            // must still reach the log file.
            ApplicationDataManager.Configure(false);

            var marker = "marker " + Guid.NewGuid().ToString("N");
            logger.Info(marker);
            ApplicationDataManager.Instance.Flush();
            Assert.Contains(marker, File.ReadAllText(ApplicationDataManager.AppDataFile));
        }

        [Fact]
        public void NoSupportData_LogsNothing()
        {
            var user = "user" + Guid.NewGuid().ToString("N");
            var result = ChildProgram.Run("/NoSupportData /Username=" + user);

            var logFile = result["LogFile"];
            // The log file may not exist at all; either way, the user name must not be in it.
            Assert.False(File.Exists(logFile) && File.ReadAllText(logFile).Contains(user));
        }
    }
}
