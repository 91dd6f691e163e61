using System;
using System.Linq;
using System.Threading;
using NLog.Targets;
using WinClient.Common;
using Xunit;

// The kill switch and split tunnelling are process-wide singletons; the tests read one shared log.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace WinClient.KillSwitch.Tests
{
    /// <summary>
    /// What the code logged: off Windows the native calls fail, and the log shows how far a job got.
    /// </summary>
    internal static class Logs
    {
        private static readonly MemoryTarget Target = Attach();

        private static MemoryTarget Attach()
        {
            var target = new MemoryTarget { Layout = "${level}|${logger}|${message} ${exception}" };
            ApplicationDataManager.Instance.Configuration.AddRuleForAllLevels(target);
            ApplicationDataManager.Instance.ReconfigExistingLoggers();
            return target;
        }

        public static int Count => Target.Logs.Count;

        public static string[] Since(int start) => Target.Logs.Skip(start).ToArray();

        /// <summary>
        /// Waits up to five seconds for a line logged after start that contains text.
        /// </summary>
        public static bool WaitFor(int start, string text)
        {
            for (var i = 0; i < 50; i++)
            {
                if (Since(start).Any(l => l.Contains(text)))
                    return true;
                Thread.Sleep(100);
            }

            return false;
        }
    }
}
