/*
 * Checks that the real Config persists settings in the registry and exports them in the shape the
 * settings import reads. The constructor saves the current value of each name in TouchedValues,
 * and Dispose writes those values back, so the tests can change the user's stored settings. A new
 * Config object then reads the values back from storage.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using WinClient.Common.Entities.Customer;
using WinClient.Common.Enums;
using WinClient.Common.Helpers;
using Xunit;

namespace WinClient.Common.Tests
{
    /// <summary>
    /// Config writes the user's registry key (under Mono the file registry in ~/.mono/registry); the
    /// values these tests change are put back afterwards.
    /// </summary>
    public class ConfigTests : IDisposable
    {
        /// <summary>
        /// Lists each registry value written by the tests below; a test that sets another property
        /// needs its name here, or the user's value is not put back.
        /// </summary>
        private static readonly string[] TouchedValues =
        {
            "LastSelectedCity", "CrashReports", "AutoConnectType", "BestLocationAlgorithm", "TunnelMode", "OpenVPNPort",
            "KillSwitch", "SplitTunnelingSettings", "KillSwitchSettings", "FavoriteCities"
        };

        private readonly RegistryService _registry = new RegistryService();
        private readonly Dictionary<string, object> _saved;

        public ConfigTests()
        {
            // Runs before every test, because xUnit creates a new instance per test and calls
            // Dispose after it.
            _saved = TouchedValues.ToDictionary(name => name, name => _registry.GetValue(name));
        }

        public void Dispose()
        {
            foreach (var value in _saved)
                _registry.SetValue(value.Key, value.Value);
        }

        [Fact]
        public void Values_SurviveANewConfig_AndCrashReportsOffReachesTheLogSetup()
        {
            // This object is dropped at once, so each setter must write to storage immediately.
            new Config
            {
                LastSelectedCity = "Paris",
                CrashReports = false,
                AutoConnectType = AutoConnectType.Last,
                BestLocationAlgorithm = BestLocationAlgorithm.Latency,
                TunnelMode = SplitTunnelingMode.Tunnel,
                OpenVPNPort = "443"
            };

            var config = new Config();
            Assert.Equal("Paris", config.LastSelectedCity);
            Assert.False(config.CrashReports);
            // The test expects Last to read back as PreviouslySelectedServer, Latency as Ping and
            // Tunnel as VpnOnly.
            Assert.Equal(AutoConnectType.PreviouslySelectedServer, config.AutoConnectType);
            Assert.Equal(BestLocationAlgorithm.Ping, config.BestLocationAlgorithm);
            Assert.Equal(SplitTunnelingMode.VpnOnly, config.TunnelMode);
            Assert.Equal("443", config.OpenVPNPort);
            // ApplicationDataManager turns crash reports off only for this exact text.
            Assert.Equal("False", _registry.GetValue("CrashReports"));
        }

        [Fact]
        public void Export_CarriesEveryKeyTheSettingsImportReads()
        {
            // The null algorithm and the null split-tunnelling settings are checked below in their
            // exported form.
            var config = new Config
            {
                KillSwitch = true,
                AutoConnectType = AutoConnectType.Favorites,
                BestLocationAlgorithm = null,
                TunnelMode = SplitTunnelingMode.Bypass,
                FavoriteCities = "[{\"City\":\"Paris\"}]",
                SplitTunnelingSettings = null,
                KillSwitchSettings = "{\"UserSelectedApps\":[\"C:\\\\app.exe\"]}"
            };

            // Read back the way SettingsViewModel's import does.
            dynamic imported = JsonConvert.DeserializeObject(config.Export());
            var keys = ((JObject)imported).Properties().Select(p => p.Name);
            // Except leaves only the import keys that are missing from the export, so a failure
            // lists exactly those that are absent.
            Assert.Empty(new[]
            {
                "VPNType", "KillSwitch", "KillSwitchAllowLocal", "KillSwitchPerApps", "BestLocationAlgorithm",
                "BestLocationAutomaticallyLogic", "ApplicationAutoStart", "AutoUpdate", "CrashReports", "SilentMode",
                "ApplicationAutoConnect", "AutoConnectType", "GuiWindowStyle", "AppLanguage", "OpenVPNScramble",
                "OpenVPNPort", "OpenVPNProtocol", "IsSplitTunnelingEnabled", "TunnelMode", "FavoriteCities",
                "SplitTunnelingSettings", "KillSwitchSettings"
            }.Except(keys));

            bool killSwitch = imported.KillSwitch;
            Assert.True(killSwitch);
            // After parsing the exported text, Favorites is expected to come back as
            // FavoriteServer and Bypass as InternetOnly.
            Assert.Equal(AutoConnectType.FavoriteServer, Enum.Parse(typeof(AutoConnectType), imported.AutoConnectType.ToString()));
            Assert.Equal(SplitTunnelingMode.InternetOnly, Enum.Parse(typeof(SplitTunnelingMode), imported.TunnelMode.ToString()));
            // A null algorithm is expected to export as an empty text.
            Assert.Equal("", imported.BestLocationAlgorithm.ToString());
            Assert.Equal(config.FavoriteCities, imported.FavoriteCities.ToString());
            dynamic splitTunneling = JsonConvert.DeserializeObject(imported.SplitTunnelingSettings.ToString());
            // Null split-tunnelling settings still export as JSON, with an empty UserWebsites
            // list.
            Assert.Empty(splitTunneling.UserWebsites.ToObject<List<string>>());
            dynamic killSwitchSettings = JsonConvert.DeserializeObject(imported.KillSwitchSettings.ToString());
            // The C# literal holds a JSON string whose escaped backslash decodes to a single one,
            // so the path must round-trip as C:\app.exe.
            Assert.Equal(new[] { @"C:\app.exe" }, killSwitchSettings.UserSelectedApps.ToObject<string[]>());
        }
    }
}
