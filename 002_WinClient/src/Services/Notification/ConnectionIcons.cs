/*
 * Loads a fixed sequence of 24 tray-animation frames once, in the static constructor, and hands
 * them out one at a time in a loop. GetNextChangingIcon moves a shared index forward and wraps it,
 * so a caller that asks for a frame every FrameRateMilliseconds gets a repeating animation. A
 * frame that cannot be loaded is replaced by the Disconnected icon, so type initialization does
 * not fail because of one missing resource.
 */
using System;
using System.Drawing;
using System.IO;
using System.Windows;
using NLog;
using WinClient.Common;
using Icon = System.Drawing.Icon;

namespace WinClient.Services.Notification
{
    public static class ConnectionIcons
    {
        private static readonly Logger _logger = ApplicationDataManager.Instance.GetCurrentClassLogger();
        /// <summary>
        /// Shared by every caller. It starts at 0, but GetNextChangingIcon increments it before
        /// reading, so the first call returns the second frame (index 1) and frame 0 only appears
        /// after the first wrap.
        /// </summary>
        private static int _connectChangingIndex;
        private static readonly Icon[] ConnectChangingSequence;

        public const int FrameRateMilliseconds = 41;

        static ConnectionIcons()
        {
            // The frame order here is the order in which the animation plays.
            ConnectChangingSequence = new Icon[]
            {
                GetResourceIcon("ConnectChanging01.ico"),
                GetResourceIcon("ConnectChanging02.ico"),
                GetResourceIcon("ConnectChanging03.ico"),
                GetResourceIcon("ConnectChanging04.ico"),
                GetResourceIcon("ConnectChanging05.ico"),
                GetResourceIcon("ConnectChanging06.ico"),
                GetResourceIcon("ConnectChanging07.ico"),
                GetResourceIcon("ConnectChanging08.ico"),
                GetResourceIcon("ConnectChanging09.ico"),
                GetResourceIcon("ConnectChanging10.ico"),
                GetResourceIcon("ConnectChanging11.ico"),
                GetResourceIcon("ConnectChanging12.ico"),
                GetResourceIcon("ConnectChanging13.ico"),
                GetResourceIcon("ConnectChanging14.ico"),
                GetResourceIcon("ConnectChanging15.ico"),
                GetResourceIcon("ConnectChanging16.ico"),
                GetResourceIcon("ConnectChanging17.ico"),
                GetResourceIcon("ConnectChanging18.ico"),
                GetResourceIcon("ConnectChanging19.ico"),
                GetResourceIcon("ConnectChanging20.ico"),
                GetResourceIcon("ConnectChanging21.ico"),
                GetResourceIcon("ConnectChanging22.ico"),
                GetResourceIcon("ConnectChanging23.ico"),
                GetResourceIcon("ConnectChanging24.ico"),
            };
        }

        /// <summary>
        /// Builds a WPF pack URI under Resources/AnimationIcons. A missing resource (null result)
        /// and any exception while reading are both logged and return the Disconnected icon instead
        /// of throwing.
        /// </summary>
        private static Icon GetResourceIcon(string fileName)
        {
            try
            {
                var resourceStream = Application.GetResourceStream(new Uri($"pack://application:,,,/Resources/AnimationIcons/{fileName}"));
                if (resourceStream == null)
                {
                    _logger.Warn($"Resource file {fileName} not found");
                    return ARM.Properties.Resources.Disconnected;
                }
                // The resource stream is disposed as soon as the Icon has been constructed from
                // it.
                using (var stream = resourceStream.Stream)
                {
                    return new Icon(stream);
                }
            }
            catch (Exception e)
            {
                _logger.Warn(e);
                return ARM.Properties.Resources.Disconnected;
            }
        }

        public static Icon GetNextChangingIcon()
        {
            _connectChangingIndex++;
            // Example of the wrap: when the index is 23, the increment gives 24, which equals
            // Length, so the index is reset to 0 before it is used. The index never reaches 24
            // when it is read.
            if (_connectChangingIndex == ConnectChangingSequence.Length)
            {
                _connectChangingIndex = 0;
            }
            return ConnectChangingSequence[_connectChangingIndex];
        }
    }
}
