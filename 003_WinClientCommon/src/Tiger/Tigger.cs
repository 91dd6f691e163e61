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

    public static class LogFactoryExtensions
    {
        /// <summary>
        /// Same as <see cref="LogFactory.GetCurrentClassLogger()"/>: the logger is named after the calling class.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static Tigger GetCurrentClassTigger(this LogFactory factory)
        {
            return factory.GetLogger<Tigger>(new StackFrame(1, false).GetMethod().DeclaringType.FullName);
        }
    }
}
