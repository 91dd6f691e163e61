using System.Diagnostics;
using System.Runtime.CompilerServices;
using NLog;

namespace WinClient.Tiger
{
    /// <summary>
    /// The product's logging names over NLog: <see cref="Tigger"/> is an NLog <see cref="Logger"/>,
    /// <see cref="ITigger"/> its <see cref="ILogger"/>.
    /// </summary>
    public interface ITigger : ILogger
    {
    }

    public class Tigger : Logger, ITigger
    {
    }
}

namespace WinClient
{
    /// <summary>
    /// In the namespace that encloses every project namespace, so files that name the logger as
    /// Tiger.Tigger without importing WinClient.Tiger still find the extension.
    /// </summary>
    public static class LogFactoryExtensions
    {
        /// <summary>
        /// Same as <see cref="LogFactory.GetCurrentClassLogger()"/>: the logger is named after the calling class.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static Tiger.Tigger GetCurrentClassTigger(this LogFactory factory)
        {
            return factory.GetLogger<Tiger.Tigger>(new StackFrame(1, false).GetMethod().DeclaringType.FullName);
        }
    }
}
