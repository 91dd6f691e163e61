using System;

namespace WinClient.Models.Caches
{
    /// <summary>
    /// Data shared by several parts of the app; each Execute runs alone on the current data and
    /// stores what the action left in it.
    /// </summary>
    public abstract class Cache<TProxy> where TProxy : new()
    {
        private readonly object _sync = new object();
        private TProxy _proxy;

        public void Execute(Action<TProxy> action)
        {
            lock (_sync)
            {
                var proxy = Load();
                action(proxy);
                Save(proxy);
            }
        }

        protected virtual TProxy Load()
        {
            return _proxy ??= new TProxy();
        }

        protected virtual void Save(TProxy proxy)
        {
            _proxy = proxy;
        }
    }
}
