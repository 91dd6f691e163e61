/*
 * A WPF user control that shows a list of application items. Its collection and its two flags,
 * delete allowed and multi-select, are dependency properties so a parent can set or bind them from
 * XAML. The delete command takes the clicked item as its parameter and removes it from that same
 * collection, so the change reaches whoever supplied it.
 */
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace WinClient.Controls.SmartRoute.AppList
{
    /// <summary>
    /// Interaction logic for ApplicationList.xaml
    /// </summary>
    public partial class ApplicationList : UserControl
    {
        /// <summary>
        /// Both flags default to false, so deleting and multi-select stay off unless a parent turns
        /// them on.
        /// </summary>
        public static readonly DependencyProperty CanDeleteProperty = DependencyProperty.Register(
            nameof(CanDelete), typeof(bool), typeof(ApplicationList), new PropertyMetadata(default(bool)));

        public static readonly DependencyProperty CanMultiSelectProperty = DependencyProperty.Register(
    nameof(CanMultiSelect), typeof(bool), typeof(ApplicationList), new PropertyMetadata(default(bool)));

        /// <summary>
        /// The default is null, so Apps must be set before the delete command runs.
        /// </summary>
        public static readonly DependencyProperty AppsProperty =
            DependencyProperty.Register(nameof(Apps), typeof(ObservableCollection<ApplicationListItem>), typeof(ApplicationList), new PropertyMetadata(default(ObservableCollection<ApplicationListItem>)));

        public ObservableCollection<ApplicationListItem> Apps
        {
            get => (ObservableCollection<ApplicationListItem>)GetValue(AppsProperty);
            set => SetValue(AppsProperty, value);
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
        /// Each read builds a new command that wraps AppDelete.
        /// </summary>
        public ICommand AppDeleteCommand => new RelayCommand<ApplicationListItem>(AppDelete);

        private void AppDelete(ApplicationListItem? item)
        {
            // A missing command parameter arrives as null and is ignored.
            if (item != null)
            {
                // Removes the first equal item and raises CollectionChanged so bound views update;
                // an item not in the list is a no-op.
                Apps.Remove(item);
            }
        }

        public ApplicationList()
        {
            InitializeComponent();
        }
    }
}
