using System.Runtime.CompilerServices;

[assembly: InternalsVisibleTo("WinClient.ARM.Tests")]
