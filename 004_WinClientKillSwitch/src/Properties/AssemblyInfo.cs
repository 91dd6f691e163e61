using System.Runtime.CompilerServices;

[assembly: InternalsVisibleTo("WinClient.KillSwitch.Tests")]
