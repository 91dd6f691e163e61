using System;
using Newtonsoft.Json;

namespace WinClient.Models.Caches
{
    /// <summary>
    /// A cache kept as JSON in one setting of the config, so it lasts between runs and is
    /// exported with the settings.
    /// </summary>
    public abstract class ConfigCache<TProxy> : Cache<TProxy> where TProxy : new()
    {
        private readonly Func<string> _read;
        private readonly Action<string> _write;

        protected ConfigCache(Func<string> read, Action<string> write)
        {
            _read = read;
            _write = write;
        }

        protected override TProxy Load()
        {
            var json = _read();
            return string.IsNullOrEmpty(json) ? new TProxy() : JsonConvert.DeserializeObject<TProxy>(json) ?? new TProxy();
        }

        protected override void Save(TProxy proxy)
        {
            _write(JsonConvert.SerializeObject(proxy));
        }
    }
}
