using System;

namespace WinClient.Common.InterProcess
{
    /// <summary>
    /// Asks the service to install the downloaded update package; echoed back when done.
    /// </summary>
    [Serializable]
    public class IPCMessageAppUpdate : IPCMessage
    {
        public const string AppUpdateCommand = "AppUpdate";

        public IPCMessageAppUpdate(string filePath) : base(AppUpdateCommand)
        {
            FilePath = filePath;
        }

        public string FilePath { get; }
    }
}
