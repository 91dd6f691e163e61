using CommunityToolkit.Mvvm.ComponentModel;
using System.Windows.Media;

namespace WinClient.Models.ControlTower
{
    /// <summary>
    /// An icon by the link the backend gives; Image is there once the storage has downloaded it.
    /// </summary>
    public class IconLink : ObservableObject
    {
        private readonly NetworkIconStorage _storage;

        public IconLink(NetworkIconStorage storage, string iconName)
        {
            _storage = storage;
            Icon = iconName;
            _storage.IconDownloaded += url =>
            {
                if (url == Icon)
                {
                    OnPropertyChanged(nameof(Image));
                }
            };
        }

        public string Icon { get; }

        public ImageSource Image => _storage.Get(Icon);
    }
}
