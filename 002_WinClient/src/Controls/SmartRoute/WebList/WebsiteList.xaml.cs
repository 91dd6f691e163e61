/*
 * A WPF user control that shows a list of website items. Its collection and its two flags, delete
 * allowed and multi-select, are dependency properties so a parent can set or bind them from XAML.
 * The delete command takes the clicked item as its parameter and removes it from that same
 * collection, so the caller's list changes too.
 */
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace WinClient.Controls.SmartRoute.WebList
{
    /// <summary>
    /// Interaction logic for WebsiteList.xaml
    /// </summary>
    public partial class WebsiteList : UserControl
    {
        /// <summary>
        /// Both flags default to false, so deleting and multi-select stay off unless a parent turns
        /// them on.
        /// </summary>
        public static readonly DependencyProperty CanDeleteProperty = DependencyProperty.Register(
            nameof(CanDelete), typeof(bool), typeof(WebsiteList), new PropertyMetadata(default(bool)));

        public static readonly DependencyProperty CanMultiSelectProperty = DependencyProperty.Register(
    nameof(CanMultiSelect), typeof(bool), typeof(WebsiteList), new PropertyMetadata(default(bool)));

        /// <summary>
        /// The default is null, so Websites must be set before the delete command runs.
        /// </summary>
        public static readonly DependencyProperty WebsitesProperty =
            DependencyProperty.Register(nameof(Websites), typeof(ObservableCollection<WebsiteListItem>), typeof(WebsiteList), new PropertyMetadata(default(ObservableCollection<WebsiteListItem>)));

        public ObservableCollection<WebsiteListItem> Websites
        {
            get => (ObservableCollection<WebsiteListItem>)GetValue(WebsitesProperty);
            set => SetValue(WebsitesProperty, value);
        }

        public bool CanDelete
        {
            get => (bool)GetValue(CanDeleteProperty);
            set => SetValue(CanDeleteProperty, value);
        }

        public bool CanMultiSelect
        {
            get => (bool)GetValue(CanMultiSelectProperty);
            set => SetValue(CanMultiSelectProperty, value);
        }

        /// <summary>
        /// Each read builds a new command that wraps WebsiteDelete.
        /// </summary>
        public ICommand WebsiteDeleteCommand => new RelayCommand<WebsiteListItem>(WebsiteDelete);

        private void WebsiteDelete(WebsiteListItem? item)
        {
            // A missing command parameter arrives as null and is ignored.
            if (item != null)
            {
                // Removes the first equal item and raises CollectionChanged so bound views
                // refresh; an item not in the list is a no-op.
                Websites.Remove(item);
            }
        }

        public WebsiteList()
        {
            InitializeComponent();
        }
    }
}
