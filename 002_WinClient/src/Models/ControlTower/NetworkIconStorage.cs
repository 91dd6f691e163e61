using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using NLog;
using WinClient.Common;

namespace WinClient.Models.ControlTower
{
    /// <summary>
    /// Icons of the Control Tower groups, downloaded once from the links the backend gives and kept
    /// for the run.
    /// </summary>
    public class NetworkIconStorage
    {
        private static readonly HttpClient HttpClient = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
        private readonly ConcurrentDictionary<string, ImageSource> _icons = new ConcurrentDictionary<string, ImageSource>();
        private readonly Logger _logger = ApplicationDataManager.Instance.GetCurrentClassLogger();

        /// <summary>
        /// Raised with the URL of each icon that has been downloaded.
        /// </summary>
        public event Action<string> IconDownloaded;

        public ImageSource Get(string url)
        {
            return url != null && _icons.TryGetValue(url, out var image) ? image : null;
        }

        public void DownloadCache(string[] urls)
        {
            Task.Run(() => DownloadAll(urls));
        }

        public void DownloadCacheSynchronously(string[] urls)
        {
            DownloadAll(urls).Wait();
        }

        private Task DownloadAll(string[] urls)
        {
            return Task.WhenAll(urls.Where(u => !string.IsNullOrEmpty(u) && !_icons.ContainsKey(u)).Distinct().Select(Download));
        }

        private async Task Download(string url)
        {
            try
            {
                var bytes = await HttpClient.GetByteArrayAsync(url).ConfigureAwait(false);
                var image = new BitmapImage();
                image.BeginInit();
                image.CacheOption = BitmapCacheOption.OnLoad;
                image.StreamSource = new MemoryStream(bytes);
                image.EndInit();
                // Frozen, so the views can use it from the UI thread.
                image.Freeze();
                _icons[url] = image;
                IconDownloaded?.Invoke(url);
            }
            catch (Exception e)
            {
                _logger.Warn($"Icon {url} not downloaded: {e.Message}");
            }
        }
    }
}
