/*
 * Code-behind for the main state window. It opens and closes the server list, steps through the
 * tutorial overlay panels, closes dialog overlays, and handles keyboard and mouse input. User
 * choices go on to CurrentStateViewModel or out as messenger messages. ServerListVisible and
 * CenterIcon raise PropertyChanged so the XAML can bind to them. SelectServerVisibility is the
 * common gate for showing or hiding the list, and it refuses while tutorial steps 4 to 6 are on
 * screen. When the account is over quota, an overquota check blocks server picks and best-location
 * presses and shows an overlay instead.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using CommunityToolkit.Mvvm.Input;
using System.Windows.Input;
using CommunityToolkit.Mvvm.Messaging;
using System.Windows.Threading;
using NLog;
using WinClient.API;
using WinClient.Common;
using WinClient.Common.Entities;
using WinClient.Controls.Tutorial;
using WinClient.Helpers;
using WinClient.Messages;
using WinClient.Resources;
using WinClient.Styles;
using WinClient.ThreadExecuters;
using WinClient.VPN;
using WinClient.ViewModel;
using static WinClient.Helpers.VisualTreeHelper;

using WinClient.Controls;

namespace WinClient.View
{
    public partial class CurrentStateWindow : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// CallerMemberName fills prop with the calling member's name, so each property setter
        /// raises PropertyChanged for itself without passing a string.
        /// </summary>
        private void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string prop = "")
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(prop));
        }

        private bool _serverListVisible;
        /// <summary>
        /// The setter raises PropertyChanged even when the value does not change.
        /// SelectServerVisibility does its own equality check before writing.
        /// </summary>
        public bool ServerListVisible
        {
            get => _serverListVisible;
            set
            {
                _serverListVisible = value;
                OnPropertyChanged();
            }
        }

        private NotificationCenterIconType _centerIcon;

        /// <summary>
        /// Set to Back while the server list is open and to Bell when it is closed or after logout.
        /// </summary>
        public NotificationCenterIconType CenterIcon
        {
            get => _centerIcon;
            set
            {
                _centerIcon = value;
                OnPropertyChanged();
            }
        }

        private readonly Logger _logger = ApplicationDataManager.Instance.GetCurrentClassLogger();

        /// <summary>
        /// DataContext is assigned before InitializeComponent, so bindings created while the XAML
        /// loads see the view model from the start.
        /// </summary>
        public CurrentStateWindow()
        {
            DataContext = ViewModelLocator.CurrentStateViewModel;
            InitializeComponent();

            // GoToPage casts its parameter to string and hands it to StartBrowser. A parameter of
            // any other type throws InvalidCastException at the cast.
            CommandBindings.Add(new CommandBinding(
                NavigationCommands.GoToPage,
                (sender, e) => Helpers.ProcessUtils.StartBrowser((string)e.Parameter)));

            RegisterMessage();
        }

        /// <summary>
        /// A static recipient is shared by every instance of the window. Because the static field
        /// keeps it alive, the messenger's weak reference to it never lapses, and the handlers stay
        /// registered for the life of the process.
        /// </summary>
        private static readonly object CurrentStateWindowRecipient = new object();

        private void RegisterMessage()
        {
            // WeakReferenceMessenger throws when the same recipient registers twice for one
            // message type. Clearing first lets a second window construction replace the earlier
            // handlers.
            WeakReferenceMessenger.Default.UnregisterAll(CurrentStateWindowRecipient);

            WeakReferenceMessenger.Default.Register<LogoutMessage>(CurrentStateWindowRecipient, (_, _) => Logout());

            WeakReferenceMessenger.Default.Register<SortingChangedMessage>(CurrentStateWindowRecipient,
                (_, _) => ChangeSorting());

            // The message may arrive on any thread. It is marshalled synchronously to the UI
            // thread at Send priority, and the list is closed only if it is open.
            WeakReferenceMessenger.Default.Register<CloseServerListMessage>(CurrentStateWindowRecipient, (_, _) =>
            {
                Executers.ExecuteInUiThreadSync(() =>
                {
                    if (ServerListVisible)
                        SelectServerVisibility(false);
                }, DispatcherPriority.Send);
            });
        }

        public ICommand BackCommand => new RelayCommand(BackPress);

        /// <summary>
        /// Puts the window back into its first-run state on the UI thread. It collapses every group
        /// expander, hides tutorial steps 2 to 8, selects the All filter, clears the search box and
        /// selection, and resets sorting. The list is hidden directly rather than through
        /// SelectServerVisibility, so the tutorial gate cannot block it and no
        /// OpenServerListMessage is sent.
        /// </summary>
        private void Logout()
        {
            
                Executers.ExecuteInUiThreadSync(() =>
                {
                    foreach (var expander in SelectServerGrid.GetVisualChildren<Expander>())
                    {
                        expander.IsExpanded = false;
                    }
                    ResetTutorialSteps();
                    FilterServersRadioButtonAllServers.IsChecked = true;
                    
                    ServerListVisible = false;
                    CenterIcon = NotificationCenterIconType.Bell;
                    SelectServerGrid.Visibility = Visibility.Collapsed;
                    ServerListPanel.Visibility = Visibility.Collapsed;
                    FindInSelectServer.Text = string.Empty;
                    FindInSelectServer.ShowFilterTextBox = false;
                    SelectServerGrid.UnselectAll();
                    // Selecting the first sort entry raises ComboBox_SelectionChanged when the
                    // index actually changes, which re-sorts the servers through the view model.
                    var items = comboBoxSortingServers.Items;
                    if (items != null && items.Count > 0)
                    {
                        comboBoxSortingServers.SelectedItem = comboBoxSortingServers.Items[0];
                    }
                }, DispatcherPriority.Send);
        }

        /// <summary>
        /// Whenever the window is hidden through OnHide, the list and pop-up overlays are closed
        /// too, so the next show starts clean.
        /// </summary>
        public override void OnHide()
        {
            base.OnHide();
            SelectServerVisibility(false);
            HideDialogOverlay();
        }
        
        /// <summary>
        /// Only in tray GUI style does losing focus hide the window, closing the list and overlays
        /// first. In other styles deactivation does nothing.
        /// </summary>
        private void Window_Deactivated(object sender, EventArgs e)
        {
            if (DataContext is not CurrentStateViewModel vm)
                return;

            if (vm?.IsGuiStyleSetInTray == true)
            {
                SelectServerVisibility(false);
                HideDialogOverlay();
                Hide();
            }
        }

        public bool ForceClose { get; set; }

        /// <summary>
        /// Closing is cancelled unless ForceClose is true. In both cases the window closes its list
        /// and overlays and hides, so a normal close behaves like a hide.
        /// </summary>
        private void Window_Closing(object sender, CancelEventArgs e)
        {
            e.Cancel = !ForceClose;
            SelectServerVisibility(false);
            HideDialogOverlay();
            Hide();
        }

        /// <summary>
        /// True while any of the eight tutorial panels is visible. OnPreviewKeyDown and
        /// WindowKeyUpEvent use it to decide whether keys are allowed through.
        /// </summary>
        private bool TutorialVisible => TutorialPanelStep1.Visibility == Visibility.Visible ||
                                        TutorialPanelStep2.Visibility == Visibility.Visible ||
                                        TutorialPanelStep3.Visibility == Visibility.Visible ||
                                        TutorialPanelStep4.Visibility == Visibility.Visible ||
                                        TutorialPanelStep5.Visibility == Visibility.Visible ||
                                        TutorialPanelStep6.Visibility == Visibility.Visible ||
                                        TutorialPanelStep7.Visibility == Visibility.Visible ||
                                        TutorialPanelStep8.Visibility == Visibility.Visible;

        /// <summary>
        /// Covers four overlays. DialogOverlayFreemiumUserClickedOnPremium is not among them, so it
        /// does not make OnPreviewKeyDown swallow keys.
        /// </summary>
        private bool DialogOverlayVisible => DialogOverlayOutPeriodPremium.Visibility == Visibility.Visible ||
                                             DialogOverlayOutTrafficFreemium.Visibility == Visibility.Visible ||
                                             DialogOverlayOutPeriodFreemiumOverquota.Visibility == Visibility.Visible ||
                                             DialogOverlayOverquotaServerClicked.Visibility == Visibility.Visible;

        /// <summary>
        /// A tunnelling handler, so it runs before the focused control sees the key. Example:
        /// Escape with the list open and no overlay showing closes the list and keeps the window.
        /// The same key with the list closed hides the window.
        /// </summary>
        protected override void OnPreviewKeyDown(KeyEventArgs e)
        {
            try
            {
                // While a tutorial panel is showing, every key is swallowed unless the credentials
                // panel is also visible.
                if (TutorialVisible && CredentialsPanel.Visibility != Visibility.Visible)
                {
                    e.Handled = true;
                    return;
                }

                if (e.Key == Key.Escape)
                {
                    FindInSelectServer.ShowFilterTextBox = false;
                    bool isAnyDialogOverlayClosed = false;

                    // Closes every visible DialogOverlay that has a close button, anywhere in the
                    // window's visual tree.
                    foreach (var dialogOverlay in this.GetVisualChildren<DialogOverlay>())
                    {
                        if (dialogOverlay.CloseButton && dialogOverlay.Visibility == Visibility.Visible)
                        {
                            isAnyDialogOverlayClosed = true;
                            dialogOverlay.Close();
                        }
                    }

                    // If Escape closed an overlay, it does only that for this press. When the
                    // favourites filter is active, the favourites filter is re-run through the
                    // view model before returning.
                    if (isAnyDialogOverlayClosed)
                    {
                        if (FilterServersRadioButtonFavorites.IsChecked)
                        {
                            if (DataContext is CurrentStateViewModel vm)
                            {
                                vm.FilterCategoriesPanelClick.Execute(
                                    new FilterTextChangedEventArgs(Localization.Favorites));
                            }
                        }

                        return;
                    }

                    if (ServerListVisible)
                        SelectServerVisibility(false);
                    else
                        Hide();
                }

                // While a blocking overlay is still visible after the Escape logic, the key is
                // marked handled so controls underneath do not act on it.
                if (DialogOverlayVisible)
                    e.Handled = true;
            }
            catch (Exception exception)
            {
                _logger.Error(exception);
            }
        }

        ///скрывает всплывающие окна
        private void HideDialogOverlay()
        {
            try
            {
                if (DialogOverlayFreemiumUserClickedOnPremium != null)
                    DialogOverlayFreemiumUserClickedOnPremium.Visibility = Visibility.Hidden;
                if (NotificationCenterFrame != null)
                    NotificationCenterFrame.Visibility = Visibility.Hidden;
                DialogOverlayOutPeriodFreemiumOverquota?.Close();
                DialogOverlayOutPeriodPremium?.Close();
                DialogOverlayOutTrafficFreemium?.Close();
            }
            catch (Exception exception)
            {
                _logger.Error(exception);
            }
        }

        private void DialogOverlayFreemiumUserClickedOnPremium_IsVisibleChanged(object sender,
            DependencyPropertyChangedEventArgs e)
        {
            // Reacts only when the overlay becomes visible, clearing the grid selection. Hiding it
            // changes nothing.
            if (sender is DialogOverlay overlay && (bool)e.NewValue)
            {
                SelectServerGrid.UnselectAll();
            }
        }

        private void WaitingLogin_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // Reads the control's current Visibility rather than e.NewValue. Once the login wait
            // panel shows, the server list is closed.
            if (WaitingLogin.Visibility == Visibility.Visible)
            {
                SelectServerVisibility(false);
            }
        }

        private void ButtonServerSelectExpandClick(object sender, RoutedEventArgs e)
        {
            SelectServerVisibility(true);
        }

        /// <summary>
        /// With the list open, Back closes the list and overlays. Otherwise it forwards to the
        /// control tower model, but only when that model shows its back button. In both cases a
        /// visible notification center frame is collapsed afterwards.
        /// </summary>
        public void BackPress()
        {
            if (ServerListVisible)
            {
                SelectServerVisibility(false);
                HideDialogOverlay();
            }
            else if (DataContext is CurrentStateViewModel vm)
            {
                if (vm.ControlTowerModel.ShowControlTowerBack)
                    vm.ControlTowerModel.BackButtonPressed();
            }

            if (NotificationCenterFrame?.Visibility == Visibility.Visible)
                NotificationCenterFrame.Visibility = Visibility.Collapsed;
        }
        
        /// <summary>
        /// Обработка нажатия на клавишы Ентер и Пробел в всписке серверов
        /// </summary>
        private void DataCellPreviewKeyDown(object sender, KeyEventArgs e)
        {
            // When over quota, Enter and Space on a row do nothing here.
            // PreviewServerListRowKeyDown has already shown the overquota overlay.
            if (IsOverquota())
                return;

            if (SelectServerGrid == null)
                return;

            if (e.Key is Key.Enter or Key.Space)
            {
                // If nothing is selected yet, the row with keyboard focus (CurrentItem) is
                // selected. This raises SelectionChanged, which reports the server to the view
                // model before the connect message goes out. An empty grid still closes the list
                // and sends NeedConnectMessage.
                if (SelectServerGrid.SelectedItem == null &&
                    SelectServerGrid.Items.Count > 0)
                {
                    SelectServerGrid.SelectedItem = SelectServerGrid.CurrentItem;
                }

                SelectServerVisibility(false);
                WeakReferenceMessenger.Default.Send<NeedConnectMessage>();
            }
        }

        /// <summary>
        /// Обработка щелчка левой кнопкой мыши на строку в списке серверов
        /// </summary>
        private void DataCellMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            // Acts only on a click in a column other than display index 4, which the code treats
            // as the favourites star column. The list is then closed and a connect is requested.
            if (DataContext is not CurrentStateViewModel vm)
                return;

            if (SelectServerGrid?.CurrentItem != null)
                if (SelectServerGrid.CurrentCell != default(DataGridCellInfo))
                    if (SelectServerGrid.CurrentCell.Column != null)
                        if (SelectServerGrid.CurrentCell.Column.DisplayIndex != 4)
                        {
                            // A click on an unselected row changes SelectedItem, and
                            // SelectionChanged reports the server. A click on the row that is
                            // already selected raises no SelectionChanged, so the server is
                            // reported directly instead.
                            if (SelectServerGrid.SelectedItem != SelectServerGrid.CurrentItem)
                                SelectServerGrid.SelectedItem = SelectServerGrid.CurrentItem;
                            else
                            {
                                vm.UserHasSelectedServerFromServerList((VpnServer)SelectServerGrid.SelectedItem);
                            }

                            SelectServerVisibility(false);
                            WeakReferenceMessenger.Default.Send<NeedConnectMessage>();
                        }
        }

        /// <summary>
        /// Обработка выбора сервера
        /// </summary>
        private void SelectServerGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            try
            {
                // Without a current cell column nothing is reported. Exceptions from this handler
                // are swallowed.
                if (DataContext is not CurrentStateViewModel vm)
                    return;
                if (SelectServerGrid?.CurrentCell.Column == null ||
                    SelectServerGrid.CurrentCell == default(DataGridCellInfo))
                    return;

                //не выбирать сервер при нажатии на звезду добавления в избранное
                if (SelectServerGrid.CurrentCell.Column.DisplayIndex == 4)
                {
                    e.Handled = true;
                }
                else if (SelectServerGrid.SelectedItem != null)
                {
                    vm.UserHasSelectedServerFromServerList((VpnServer)SelectServerGrid.SelectedItem);
                }
            }
            catch
            {
            }
        }

          /// <summary>
          /// Returns without work when the list is already in the requested state. It also refuses
          /// while tutorial steps 4 to 6 are visible, so callers that drive those steps must call
          /// it before showing or after hiding those panels.
          /// </summary>
          private void SelectServerVisibility(bool visible)
        {
            if (ServerListVisible == visible)
            {
                return;
            }

            if (this.TutorialPanelStep4.Visibility == Visibility.Visible ||
                TutorialPanelStep5.Visibility == Visibility.Visible ||
                TutorialPanelStep6.Visibility == Visibility.Visible)
            {
                return;
            }

            ServerListVisible = visible;
            if (visible)
            {
                // OpenServerListMessage is sent only on opening, before the grid is made visible.
                CommunityToolkit.Mvvm.Messaging.WeakReferenceMessenger.Default.Send(new OpenServerListMessage());
                CenterIcon = NotificationCenterIconType.Back;
                SelectServerGrid.Visibility = Visibility.Visible;
                ServerListPanel.Visibility = Visibility.Visible;
                return;
            }

            // Closing also resets the filter to All and clears and hides the search box, so the
            // next opening shows the full list.
            CenterIcon = NotificationCenterIconType.Bell;
            SelectServerGrid.Visibility = Visibility.Collapsed;
            ServerListPanel.Visibility = Visibility.Collapsed;
            FilterServersRadioButtonAllServers.IsChecked = true;
            FindInSelectServer.Text = string.Empty;
            FindInSelectServer.ShowFilterTextBox = false;
        }

        /// <summary>
        /// Обработка добавления сервера в избранное
        /// </summary>
        private void CheckBox_Checked(object sender, RoutedEventArgs e)
        {
            try
            {
                // Sends a message only when a row is selected and the current cell is the star
                // column holding a VpnServer. The message carries the server's IsFavorite, City
                // and IsPremium values as read at this moment.
                if (SelectServerGrid?.SelectedItem != null)
                    if (SelectServerGrid.CurrentCell != default(DataGridCellInfo))
                        if (SelectServerGrid.CurrentCell.Column != null)
                            // если был клик по звезде избранного
                            if (SelectServerGrid.CurrentCell.Column.DisplayIndex == 4)
                                if (SelectServerGrid.CurrentCell.Item is VpnServer vpnServer)
                                    WeakReferenceMessenger.Default.Send<FavoriteCityMessage>(
                                        new FavoriteCityMessage(vpnServer.IsFavorite, vpnServer.City,
                                            vpnServer.IsPremium));
                // The event is marked handled whether or not a message was sent. Exceptions are
                // logged as warnings.
                e.Handled = true;
            }
            catch (Exception exception)
            {
                _logger.Warn(exception);
            }
        }

        /// <summary>
        /// Обработка выбора сортировки серверов
        /// </summary>
        private void ComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            ChangeSorting();
        }

        /// <summary>
        /// Обработка события изменения сортировки серверов
        /// </summary>
        private void ChangeSorting()
        {
            // Runs from both the combo box and SortingChangedMessage. The refresh executes
            // synchronously on the UI thread at Send priority, whichever thread the message
            // arrived on.
            Executers.ExecuteInUiThreadSync(RefreshView, DispatcherPriority.Send);
        }

        private void RefreshView()
        {
            // Passes SelectedIndex straight to the view model, including -1 when nothing is
            // selected.
            if (DataContext is CurrentStateViewModel vm && comboBoxSortingServers != null)
                vm.SortServers(comboBoxSortingServers.SelectedIndex);
        }

        private void FilterServersCheckedChanged(object sender, FilterTextChangedEventArgs e)
        {
            // A check of one filter unchecks the other first, so the last event names the chosen filter.
            (DataContext as CurrentStateViewModel)?.FilterCategoriesPanelClick.Execute(e);
        }

        /// <summary>
        /// The box's current text goes to the view model's search on every change.
        /// </summary>
        private void FindInSelectServerTextChanged(object sender, FilterTextChangedEventArgs e)
        {
            (DataContext as CurrentStateViewModel)?.SearchServers(e.Text);
        }

        /// <summary>
        /// Only a fresh Enter or Space press counts. Over quota, the overquota overlay is shown and
        /// the best-location command is not run.
        /// </summary>
        private void BestLocationPanelKeyDown(object sender, KeyEventArgs args)
        {
            if (UserInteractEvent(args))
            {
                if (PreviewLiteModeAction(args))
                    return;

                BestLocationPress();
            }
        }

        /// <summary>
        /// True for Enter or Space that is not an auto-repeat, so holding a key acts once.
        /// </summary>
        private bool UserInteractEvent(KeyEventArgs args) =>
            !args.IsRepeat && (args.Key is Key.Enter or Key.Space);

        private void BestLocationPanelMouseDown(object sender, MouseButtonEventArgs args)
        {
            if (PreviewLiteModeAction(args))
                return;

            BestLocationPress();
        }

        /// <summary>
        /// The grid selection is cleared and the list closed first, so the list is closed even when
        /// the command cannot execute.
        /// </summary>
        private void BestLocationPress()
        {
            SelectServerGrid.UnselectAll();
            SelectServerVisibility(false);

            if (DataContext is not CurrentStateViewModel vm)
                return;

            if (vm?.PressBestLocationCommand.CanExecute(null) == true)
            {
                vm.PressBestLocationCommand.Execute(null);
            }
        }

        /// <summary>
        /// Any non-repeated key switches the filter to All servers, so searching always covers the
        /// full list.
        /// </summary>
        private void FindServerTextBoxKeyDown(object sender, KeyEventArgs e)
        {
            if (e.IsRepeat)
                return;

            FilterServersRadioButtonAllServers.IsChecked = true;
            if (e.Key is Key.Enter)
            {
                e.Handled = true;
                SelectServerGrid.Focus();
                // After the grid takes focus, one synthetic Tab key-down is built and pushed
                // through the input manager twice, moving focus forward two steps from the grid.
                var tabKeyArgs = new KeyEventArgs(e.KeyboardDevice, e.InputSource, e.Timestamp, Key.Tab)
                {
                    RoutedEvent = Keyboard.KeyDownEvent
                };
                InputManager.Current.ProcessInput(tabKeyArgs);
                InputManager.Current.ProcessInput(tabKeyArgs);
            }

            if (e.Key is Key.Escape)
            {
                e.Handled = true;
                FindInSelectServer.ShowFilterTextBox = false;
            }
        }

        private void FindSelectedServerEnabledChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // When the search box becomes disabled, its text is cleared and it is hidden. Enabling
            // it changes nothing.
            if (!FindInSelectServer.IsEnabled)
            {
                FindInSelectServer.Text = string.Empty;
                FindInSelectServer.ShowFilterTextBox = false;
            }
        }

        /// <summary>
        /// Any visibility change of the search box, shown or hidden, selects the All servers
        /// filter.
        /// </summary>
        private void FindInSelectServer_OnVisibilityChanged(object sender, EventArgs e)
        {
            FilterServersRadioButtonAllServers.IsChecked = true;
        }

        private void WindowKeyUpEvent(object sender, KeyEventArgs args)
        {
            if (TutorialVisible)
                if (CredentialsPanel.Visibility != Visibility.Visible)
                    return;
        }

        /// <summary>
        /// Opens the main menu under its button; the menu takes the view model from its target.
        /// </summary>
        private void LiteModeExpanderClick(object sender, RoutedEventArgs e)
        {
            // The toggle is unchecked right away so it does not stay pressed. The context menu is
            // placed under it and opened by hand.
            LiteModeExpander.IsChecked = false;
            LiteModeExpander.ContextMenu.PlacementTarget = LiteModeExpander;
            LiteModeExpander.ContextMenu.IsOpen = true;
        }

        /// <summary>
        /// Acts only when the sender is the context menu. A fresh Down arrow moves focus to the
        /// next element unless a MenuItem already has focus, so the first press enters the menu
        /// items.
        /// </summary>
        private void ActionMenuKeyDown(object sender, KeyEventArgs e)
        {
            if (sender is not System.Windows.Controls.ContextMenu)
                return;

            if (!e.IsRepeat && e.Key == Key.Down)
            {
                if (Keyboard.FocusedElement is MenuItem)
                    return;

                if (Keyboard.FocusedElement is UIElement uiElement)
                {
                    var request = new TraversalRequest(FocusNavigationDirection.Next);
                    uiElement.MoveFocus(request);
                }
            }
        }

        #region Tutorial Methods

        /// <summary>
        /// Clicking the first tutorial panel hides it and the credentials panel and moves on to
        /// step 2.
        /// </summary>
        private void OnTutorialPanelStep1Click(object sender, MouseButtonEventArgs e)
        {
            CredentialsPanel.Visibility = Visibility.Collapsed;
            TutorialPanelStep1.Visibility = Visibility.Collapsed;
            ShowTutorialStep2();
        }

        private void ShowTutorialStep2()
        {
            TutorialPanelStep2.Visibility = Visibility.Visible;
            // Hidden rather than Collapsed, so the panel keeps its layout space while invisible.
            ServerListPanel.Visibility = Visibility.Hidden;
        }

        private void ShowTutorialStep3()
        {
            TutorialPanelStep3.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Steps 4 to 6 open the list before their own panel becomes visible, because
        /// SelectServerVisibility refuses while those panels show. CenterIcon is set again to cover
        /// a list that was already open, where that call returns early.
        /// </summary>
        private void ShowTutorialStep4()
        {
            ServerListPanel.Visibility = Visibility.Visible;
            SelectServerVisibility(true);
            TutorialPanelStep4.Visibility = Visibility.Visible;
            CenterIcon = NotificationCenterIconType.Back;
        }

        private void ShowTutorialStep5()
        {
            ServerListPanel.Visibility = Visibility.Visible;
            SelectServerVisibility(true);
            TutorialPanelStep5.Visibility = Visibility.Visible;
            CenterIcon = NotificationCenterIconType.Back;
        }

        private void ShowTutorialStep6()
        {
            ServerListPanel.Visibility = Visibility.Visible;
            SelectServerVisibility(true);
            TutorialPanelStep6.Visibility = Visibility.Visible;
            CenterIcon = NotificationCenterIconType.Back;
            // Expands the first group in the grid, if there is one, for step 6.
            var expanders = SelectServerGrid.GetVisualChildren<Expander>();
            if (expanders?.Count > 0)
            {
                var expander = expanders[0];

                if (expander != null)
                    expander.IsExpanded = true;
            }
        }

        private void ShowTutorialStep7()
        {
            TutorialPanelStep7.Visibility = Visibility.Visible;
        }

        private void ShowTutorialStep8()
        {
            TutorialPanelStep8.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Also called with null arguments from the default branch of OnTutorialStepChanged to end
        /// the tutorial.
        /// </summary>
        private void OnCloseButtonClick(object sender, MouseButtonEventArgs e)
        {
            TutorialPanelStep1.Visibility = Visibility.Collapsed;
            WeakReferenceMessenger.Default.Send(new CloseTutorialMessage());
        }

        private void OnTutorialPanelCloseButtonClick(object sender, RoutedEventArgs e)
        {
            WeakReferenceMessenger.Default.Send(new CloseTutorialMessage());
            // Steps 4 to 6 are collapsed before BackPress runs. With them gone,
            // SelectServerVisibility is no longer blocked, and BackPress closes the list because
            // ServerListVisible is still true.
            if (this.TutorialPanelStep4.Visibility == Visibility.Visible ||
                this.TutorialPanelStep5.Visibility == Visibility.Visible ||
                this.TutorialPanelStep6.Visibility == Visibility.Visible)
            {
                this.TutorialPanelStep4.Visibility = Visibility.Collapsed;
                this.TutorialPanelStep5.Visibility = Visibility.Collapsed;
                this.TutorialPanelStep6.Visibility = Visibility.Collapsed;
                this.ServerListPanel.Visibility = Visibility.Collapsed;
                this.BackPress();
            }
        }

        /// <summary>
        /// Leaves step 1 untouched. Logout and CloseAllTutorialSteps use it for steps 2 to 8.
        /// </summary>
        private void ResetTutorialSteps()
        {
            TutorialPanelStep2.Visibility = Visibility.Collapsed;
            TutorialPanelStep3.Visibility = Visibility.Collapsed;
            TutorialPanelStep4.Visibility = Visibility.Collapsed;
            TutorialPanelStep5.Visibility = Visibility.Collapsed;
            TutorialPanelStep6.Visibility = Visibility.Collapsed;
            TutorialPanelStep7.Visibility = Visibility.Collapsed;
            TutorialPanelStep8.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Also hides step 1 and the credentials panel. The list is closed only if its panel is
        /// visible, after the steps are collapsed so the gate in SelectServerVisibility lets the
        /// close through.
        /// </summary>
        private void CloseAllTutorialSteps()
        {
            TutorialPanelStep1.Visibility = Visibility.Collapsed;
            CredentialsPanel.Visibility = Visibility.Collapsed;
            ResetTutorialSteps();
            if(this.ServerListPanel.Visibility == Visibility.Visible)
            {
                this.ServerListPanel.Visibility = Visibility.Collapsed;
                this.SelectServerVisibility(false);
                this.CenterIcon = NotificationCenterIconType.Bell;
            }
        }

        private void OnTutorialStepChanged(object sender, TutorialStepChangedRoutedEventArgs e)
        {
            // A null or negative step is ignored and leaves the current panels as they are.
            if (!e.Step.HasValue || e.Step.Value < 0)
            {
                return;
            }

            // The step value is zero-based, and each case shows the panel one higher. Example:
            // step 2 closes everything and shows panel 3. Step 0 and any value from 8 upward fall
            // to the default branch, which closes the tutorial.
            int step = e.Step.Value;
            CloseAllTutorialSteps();
            switch (step)
            {
                case 1:
                    ShowTutorialStep2();
                    break;
                case 2:
                    ShowTutorialStep3();
                    break;
                case 3:
                    ShowTutorialStep4();
                    break;
                case 4:
                    ShowTutorialStep5();
                    break;
                case 5:
                    ShowTutorialStep6();
                    break;
                case 6:
                    ShowTutorialStep7();
                    break;
                case 7:
                    ShowTutorialStep8();
                    break;
                default:
                    OnCloseButtonClick(null, null);
                    break;
            }
        }

        #endregion

        private void NarratorCurrentStateTextBox_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            
            // On each text change, focus goes first to the element named currentStateWindow, then
            // to the text box, both logically and as keyboard focus.
            Executers.ExecuteInUiThreadSync(() =>
            {
                if (sender is SilentControlTypeTextBox silentControlTypeTextBox)
                {
                    currentStateWindow.Focus();
                    silentControlTypeTextBox.Focus();
                    Keyboard.Focus(silentControlTypeTextBox);
                }
            }, DispatcherPriority.Send);
        }

        private void PreviewServerListRowMouseDown(object sender, MouseButtonEventArgs e)
        {
            // Presses that start on the element named MouseOverStar skip the overquota check, so
            // the favourites star still works when over quota.
            if (e.OriginalSource is FrameworkElement { Name: "MouseOverStar" })
                return;

            PreviewLiteModeAction(e);
        }

        private void PreviewServerListRowKeyDown(object sender, KeyEventArgs args)
        {
            // Keys on the favourites check box skip the overquota check. Other fresh Enter or
            // Space presses run it.
            if (args.OriginalSource is FrameworkElement { Name: "FavoriteCheckBox" })
                return;

            if (UserInteractEvent(args))
                PreviewLiteModeAction(args);
        }

        /// <summary>
        /// Over quota, marks the event handled and shows the overquota overlay. The return value is
        /// args.Handled, so it can also be true when an earlier handler already handled the event.
        /// </summary>
        private bool PreviewLiteModeAction(RoutedEventArgs args)
        {
            if (IsOverquota())
            {
                args.Handled = true;
                DialogOverlayOverquotaServerClicked.Visibility = Visibility.Visible;
            }

            return args.Handled;
        }

        /// <summary>
        /// Reads the view model from the locator, not from DataContext. A null view model counts as
        /// not over quota.
        /// </summary>
        private static bool IsOverquota() => ViewModelLocator.CurrentStateViewModel?.IsOverquota ?? false;
    }
}
