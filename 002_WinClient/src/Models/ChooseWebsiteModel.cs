/*
 * Edits a list of website addresses, each with a selected flag, kept in a split-tunneling settings
 * cache. The list is loaded from the cache on construction and on Update, and edited in memory
 * through AddPlusCommand and item selection. It is written back by SaveSettings, which SaveChanges
 * calls. WindowClosed reloads from the cache unless SaveChanges ran first, which discards unsaved
 * edits. HasChanges is raised by list and selection edits and reset after each load and on close.
 * A logout message clears the list, the flags and the input through ExecuteInUiThreadSync.
 */
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Threading;
using NLog;
using WinClient.Common;
using WinClient.Controls.SmartRoute.WebList;
using WinClient.Messages;
using WinClient.Models.Caches;
using WinClient.Resources;
using WinClient.ThreadExecuters;

namespace WinClient.Models
{
	public class ChooseWebsiteModel : ChooseAppWebBaseModel
	{
		private readonly SplitTunnelingCache _splitTunnelingSettings;
		private readonly static Logger _logger = ApplicationDataManager.Instance.GetCurrentClassLogger();
		private string _addressInput;
		private bool _hasError;
		private bool _savedBeforeClose;

		/// <summary>
		/// A new command is built on each read. On losing focus the error stays only while text
		/// remains, so emptying the box hides it.
		/// </summary>
		public RelayCommand UserInputLostFocusCommand => new RelayCommand(delegate
		{
			HasError = HasError && !string.IsNullOrEmpty(UserAddressInput);
		});

		/// <summary>
		/// Also rebuilt on each read; CollectionChanged raises PropertyChanged under this name, so
		/// a binding reads it again.
		/// </summary>
		public RelayCommand AddPlusCommand => new RelayCommand(AddPlusHandler);

		public ObservableCollection<WebsiteListItem> CheckedWebsites { get; }

		public override string Title => Localization.AddIpWebsite;

		public bool HasError
		{
			get
			{
				return _hasError;
			}
			set
			{
				_hasError = value;
				OnPropertyChanged("HasError");
			}
		}

		public bool HasChanges { get; set; }

		public string UserAddressInput
		{
			get
			{
				return _addressInput;
			}
			set
			{
				_addressInput = value;
				// Any edit to the text hides the error left from the previous attempt.
				HasError = false;
				OnPropertyChanged("UserAddressInput");
			}
		}

		public ChooseWebsiteModel(SplitTunnelingCache splitTunnelingSettings)
		{
			_splitTunnelingSettings = splitTunnelingSettings;
			CheckedWebsites = new ObservableCollection<WebsiteListItem>();
			// Every add, remove or clear marks the list as changed, including the rebuilds done by
			// sorting; reloading from settings resets the flag once loaded.
			CheckedWebsites.CollectionChanged += delegate
			{
				OnPropertyChanged("AddPlusCommand");
				HasChanges = true;
			};
			LoadWebsitesFromSettings();
			WeakReferenceMessenger.Default.Register<LogoutMessage>(this, delegate
			{
				Executers.ExecuteInUiThreadSync(delegate
				{
					CheckedWebsites?.Clear();
					HasChanges = false;
					HasError = false;
					ClearUserInput();
				}, DispatcherPriority.Normal);
			});
		}

		private void LoadWebsitesFromSettings()
		{
			// Reset after loading, since the clear and the adds raise CollectionChanged.
			CheckedWebsites.Clear();
			_splitTunnelingSettings.Execute(delegate(SplitTunnelingProxy settings)
			{
				foreach (string site in settings.UserWebsites)
				{
					// Selection is matched case-insensitively, so "Example.com" among the selected
					// entries marks the item "example.com" as selected.
					bool isSelected = settings.UserSelectedWebsites.Any((string s) => string.Equals(s, site, StringComparison.OrdinalIgnoreCase));
					CheckedWebsites.Add(CreateItem(site, isSelected));
				}
			});
			HasChanges = false;
		}

		private WebsiteListItem CreateItem(string address, bool isSelected)
		{
			WebsiteListItem websiteListItem = new WebsiteListItem(address, isSelected);
			// Only IsSelected changes mark the model changed; other item property changes are
			// ignored.
			websiteListItem.PropertyChanged += delegate(object _, PropertyChangedEventArgs args)
			{
				if (args.PropertyName == "IsSelected")
				{
					HasChanges = true;
				}
			};
			return websiteListItem;
		}

		public void WindowClosed()
		{
			// Without a save since the window opened, the in-memory edits are thrown away by
			// reloading from the cache.
			if (!_savedBeforeClose)
			{
				LoadWebsitesFromSettings();
			}
			HasChanges = false;
			_savedBeforeClose = false;
		}

		protected override void SaveChanges(Window window)
		{
			// Set before saving so that a following WindowClosed keeps the list instead of
			// reloading it.
			_savedBeforeClose = true;
			SaveSettings();
			base.SaveChanges(window);
		}

		public void SaveSettings()
		{
			_splitTunnelingSettings.Execute(delegate(SplitTunnelingProxy settings)
			{
				// The stored list is rebuilt from scratch in the current display order, with each
				// item's selection flag.
				settings.ClearWebsites();
				foreach (WebsiteListItem item in CheckedWebsites)
				{
					settings.AddSite(item.Address, item.IsSelected);
				}
			});
		}

		/// <summary>
		/// Synchronized locks the instance, so concurrent Update calls run one at a time.
		/// </summary>
		[MethodImpl(MethodImplOptions.Synchronized)]
		public void Update(WebsiteListItem[] selectedItems)
		{
			Executers.ExecuteInUiThreadSync(delegate
			{
				try
				{
					LoadWebsitesFromSettings();
					ClearUserInput();
					// Reloaded items are re-added with their selection taken from selectedItems by
					// address, overriding the cache's flags; these adds leave HasChanges true. A
					// null array throws here and is only logged.
					WebsiteListItem[] items = CheckedWebsites.ToArray();
					CheckedWebsites.Clear();
					foreach (WebsiteListItem item in items)
					{
						item.IsSelected = selectedItems.Any((WebsiteListItem i) => i.CompareToAddress(item.Address));
						CheckedWebsites.Add(item);
					}
					SortWebsites();
				}
				catch (Exception exception)
				{
					_logger.Error(exception);
				}
			}, DispatcherPriority.Normal);
		}

		/// <summary>
		/// Returns the lowercased host or IPv4 address taken from user input, or an empty string
		/// when the input is rejected or parsing throws.
		/// </summary>
		public static string GetHostFromInput(string address)
		{
			try
			{
				// Input without a dot, such as a single word, is rejected before any parsing.
				if (string.IsNullOrWhiteSpace(address) || !address.Contains("."))
				{
					return string.Empty;
				}
				address = address.Trim().ToLowerInvariant();
				if (address.All((char i) => i == '.' || char.IsDigit(i)) && address.Contains("."))
				{
					string[] octets = address.Split('.');
					if (octets.Length != 4)
					{
						return string.Empty;
					}
					return (octets.All((string r) => byte.TryParse(r, out var _)) ? address : string.Empty);
				}
				if (address.All(char.IsDigit))
				{
					return string.Empty;
				}
				string uriText = address;
				if (!Uri.TryCreate(address, UriKind.Absolute, out var _) && !address.StartsWith(Uri.UriSchemeHttps) && !address.StartsWith(Uri.UriSchemeHttp))
				{
					uriText = $"{Uri.UriSchemeHttps}://{address}";
				}
				if (Uri.TryCreate(uriText, UriKind.Absolute, out Uri result))
				{
					return (!string.IsNullOrEmpty(result.Host)) ? result.Host : string.Empty;
				}
				// Fallback when even the prefixed text will not parse: the trimmed input is kept
				// only if CheckHostName recognises it.
				return ((Uri.CheckHostName(address) == UriHostNameType.Unknown) ? string.Empty : address);
			}
			catch (Exception exception)
			{
				_logger.Warn(exception);
				return string.Empty;
			}
		}

		private void AddPlusHandler()
		{
			string hostFromInput = GetHostFromInput(_addressInput);
			// An empty host means the input was rejected, so the error shows and the text stays
			// for correction.
			HasError = string.IsNullOrEmpty(hostFromInput);
			if (!HasError)
			{
				// An address already in the list is reselected rather than duplicated; this branch
				// does not re-sort.
				WebsiteListItem websiteListItem = CheckedWebsites.FirstOrDefault((WebsiteListItem c) => c.CompareToAddress(hostFromInput));
				if (websiteListItem != null)
				{
					websiteListItem.IsSelected = true;
				}
				else
				{
					// The host is computed again from the same input, giving the same value as
					// hostFromInput.
					CheckedWebsites.Add(CreateItem(GetHostFromInput(_addressInput), isSelected: true));
					SortWebsites();
				}
				ClearUserInput();
			}
		}

		private void SortWebsites()
		{
			WebsiteListItem[] items = CheckedWebsites.ToArray();
			CheckedWebsites.Clear();
			// Selected items come first, then the rest, each group in address order; for example,
			// unselected "a.com" follows selected "z.com".
			WebsiteListItem[] sorted = (from i in items
										orderby i.IsSelected descending, i.Address
										select i).ToArray();
			foreach (WebsiteListItem item in sorted)
			{
				CheckedWebsites.Add(item);
			}
		}

		private void ClearUserInput()
		{
			UserAddressInput = string.Empty;
		}
	}
}
