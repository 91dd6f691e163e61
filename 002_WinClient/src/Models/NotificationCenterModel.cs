/*
 * Holds the notification-center list and two bound flags: whether the overlay is open and whether
 * unseen notifications exist. BellCommand toggles the overlay, and any real open or close clears
 * the unseen flag. AddNotification and ClearItems make their changes through RunDispatcher,
 * keeping the list newest first.
 */
using CommunityToolkit.Mvvm.Input;
using System.Collections.ObjectModel;
using System.Runtime.CompilerServices;
using System.Windows.Threading;
using WinClient.DataModel;
using WinClient.Serenity;
using WinClient.ThreadExecuters;
using System;

namespace WinClient.Models
{
	public class NotificationCenterModel : ExtendedViewModelBase
	{
		private bool _showNotificationCenterOverlay;

		private bool _hasNewNotifications;

		public NotificationCenterModel()
		{
			BellCommand = new RelayCommand(NotificationHandler);
			NotificationItems = new ObservableCollection<NotificationCenterItem>();
		}

		public bool HasNewNotifications
		{
			get
			{
				return _hasNewNotifications;
			}
			set
			{
				this.SetField(ref _hasNewNotifications, value, "HasNewNotifications");
			}
		}

		public bool ShowNotificationCenterOverlay
		{
			get
			{
				return _showNotificationCenterOverlay;
			}
			set
			{
				// The setter notifies even when the value is unchanged; ShowOverlayChanged
				// compares the old and new values.
				bool wasShown = _showNotificationCenterOverlay;
				_showNotificationCenterOverlay = value;
				OnPropertyChanged("ShowNotificationCenterOverlay");
				ShowOverlayChanged(wasShown, value);
			}
		}

		private void ShowOverlayChanged(bool before, bool after)
		{
			// XOR is true only on a real change, so setting true while already open leaves the
			// flag alone. Opening or closing counts as seeing the notifications.
			if (before ^ after)
			{
				HasNewNotifications = false;
			}
		}

		public RelayCommand BellCommand { get; }

		public ObservableCollection<NotificationCenterItem> NotificationItems { get; }

		public void ClearItems()
		{
			RunDispatcher(delegate
			{
				NotificationItems.Clear();
				HasNewNotifications = false;
			});
		}

		public void AddNotification(string messageType, EventPart eventPart, DateTime time, bool newNotification)
		{
			RunDispatcher(delegate
			{
				// The message type is stored as the item's MessageId.
				NotificationCenterItem item = new NotificationCenterItem(messageType, eventPart.Subject, eventPart.Body, time);
				// Index 0 keeps the newest entry on top. Passing newNotification false adds the
				// item without raising the unseen flag.
				NotificationItems.Insert(0, item);
				if (!HasNewNotifications && newNotification)
				{
					HasNewNotifications = true;
				}
			});
		}

		private void NotificationHandler()
		{
			ShowNotificationCenterOverlay = !ShowNotificationCenterOverlay;
		}
	}
}
