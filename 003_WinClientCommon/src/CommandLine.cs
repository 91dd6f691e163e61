/*
 * Reads switches and values from Environment.GetCommandLineArgs. A switch counts as present when
 * some argument, after trimming whitespace and any leading ':', ';', '/', '\\', '_' or '-'
 * characters, begins with the switch name, ignoring case. Boolean flags scan the arguments again
 * on every read, while string values are scanned once and cached in fields. Any failure during
 * lookup yields an empty string instead of an exception.
 */
using System;
using WinClient.Common.Interfaces;

namespace WinClient.Common
{
    public class CommandLine : ICommandLine
    {
        /// <summary>
        /// Matching is by prefix, so "/HelpMe" also sets Help, and any argument beginning with "?"
        /// after trimming counts too.
        /// </summary>
        public bool Help => ArgumentExists(argumentName: "Help") || ArgumentExists(argumentName: "?");
        public bool Restart => ArgumentExists(argumentName: "Restart");
        public bool NoSave => ArgumentExists(argumentName: "NoSave");
        public bool Undock => ArgumentExists(argumentName: "Undock");
        public bool NoSupportData => ArgumentExists(argumentName: "NoSupportData");
        public bool RemoveAdapters => ArgumentExists(argumentName: "RemoveAdapters");
        public bool FullServers => ArgumentExists(argumentName: "FullServers");
        public bool AuthLinkExists => !string.IsNullOrEmpty(AuthLink);

        private string? _authLink;
        /// <summary>
        /// Returns the whole matching argument as passed, untrimmed. GetArgument returns an empty
        /// string rather than null, so a missing link is also cached after the first read.
        /// </summary>
        public string AuthLink => _authLink ?? (_authLink = GetArgument(authLinkArgument));

        /// <summary>
        /// "/restart" matches Restart, because GetArgument strips the leading slash and ignores
        /// case.
        /// </summary>
        public const string RestartArgument = "/restart";

        private readonly string authLinkArgument = "TorneriaVPN://auth";
        public bool Autostart => ArgumentExists(argumentName: "Autostart");
        public bool RunMinimized => ArgumentExists(argumentName: "RunMinimized");

        public string Username
        {
            get
            {
                // GetArgumentValue never returns null, so the first result, even an empty one, is
                // cached for the object's lifetime.
                if(_username == null)
                {
                    _username = GetArgumentValue(argumentName: "Username");
                }
                return _username;
            }
        }

        public string L10n
        {
            get
            {
                if(_l10n == null)
                {
                    _l10n = GetArgumentValue(argumentName: "L10n");
                }
                return _l10n;
            }
        }

        public string Password
        {
            get
            {
                if(_password == null)
                {
                    _password = GetArgumentValue(argumentName: "Password");
                }

                return _password;
            }
        }

        public string AutoConnectToCity
        {
            get
            {
                if(_autoConnectToCity == null)
                {
                    _autoConnectToCity = GetArgumentValue(argumentName: "AutoConnectToCity");
                }
                return _autoConnectToCity;
            }
        }

        public string VpnProtocol
        {
            get
            {
                if(_vpnProtocol == null)
                {
                    _vpnProtocol = GetArgumentValue(argumentName: "VpnProtocol");
                }
                return _vpnProtocol;
            }
        }

        private string? _username;
        private string? _l10n;
        private string? _password;
        private string? _autoConnectToCity;
        private string? _vpnProtocol;

        private static bool ArgumentExists(string argumentName)
        {
            return !string.IsNullOrEmpty(GetArgument(argumentName: argumentName));
        }

        private static string GetArgumentValue(string argumentName)
        {
            try
            {
                string argument = GetArgument(argumentName);
                string trimmedArgument = argument.Trim().TrimStart(':', ';', '/', '\\', '_', '-');
                // Skips the name plus exactly one separator character of any kind. For example,
                // "-Username=alice" trims to "Username=alice", and Substring(9) gives "alice". A
                // bare "/Username" makes Substring run past the end and throw, which the catch
                // turns into an empty string.
                return string.IsNullOrEmpty(trimmedArgument) ? string.Empty : trimmedArgument.Substring(argumentName.Length + 1);
            }
            catch(Exception)
            {
                return string.Empty;
            }
        }

        private static string GetArgument(string argumentName)
        {
            try
            {
                // Returns the first matching argument, so later duplicates are ignored. Names that
                // are prefixes of each other can match the wrong argument.
                return Array.Find(Environment.GetCommandLineArgs(), (arg) => !string.IsNullOrEmpty(arg) && arg.Trim().TrimStart(':', ';', '/', '\\', '_', '-').StartsWith(value: argumentName, StringComparison.OrdinalIgnoreCase)) ?? string.Empty;
            }
            catch(Exception)
            {
                return string.Empty;
            }
        }
    }
}
