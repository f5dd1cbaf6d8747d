/*
 * Builds the download page: a grid with a game master row at the top and one row per client PC,
 * plus a details area. The details area shows the game master download view, a client's download
 * view or the add-client view. The constructor loads images, creates the game master view, fills
 * the grid and subscribes to install completion. Events from the computer manager add rows later,
 * while disconnects collapse them. Every change to the grid and its lookup maps runs under one
 * recursive write lock, and selection highlighting is reset across all entries each time the
 * details area changes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using ZalvaNor.Bifrost;
using ZalvaNor.Belvora.Session;
using ZalvaNor.Util;
using ZalvaNor.YggBifrost;
using ZalvaNor.YggBifrost.Networking;
using LauncherApp.Logic;
using static LauncherApp.Logic.GameInstaller;
using LauncherApp.Views.MainViewControls.DownloadPageViews;
using MasterLauncher.Views.MainViewControls.DownloadPageViews;

namespace LauncherApp.Views.MainViewControls
{
    /// <summary>
    /// Interaction logic for DownloadPage.xaml
    /// </summary>
    public partial class DownloadPage : UserControl
    {
        private GameSessionView _sessionView;

        // All available versions
        private List<VersionInformation> _gameData;

        /// <summary>
        /// Maps each client row's details button to its PC; the game master button is never added,
        /// since it has its own click handler.
        /// </summary>
        private Dictionary<Button, Computer> _pcInfoByButton = new Dictionary<Button, Computer>();
        private readonly List<DownloadPageClientEntry> _clientEntries = new List<DownloadPageClientEntry>();
        /// <summary>
        /// Unlike the PC map above, this one also holds the game master button, so both click
        /// handlers can find the entry to highlight.
        /// </summary>
        private readonly Dictionary<Button, DownloadPageClientEntry> _clientEntryByButton = new Dictionary<Button, DownloadPageClientEntry>();
        
        /// <summary>
        /// Null while the game master or add-client view is shown; a disconnect compares against it
        /// to decide whether to fall back to the game master view.
        /// </summary>
        private Computer _showingDetailsForClientPc = null;

        private GmDownloadDetailsView _gmDetails = null;
        private AddClientView _addClientDetails = null;

        private ImageSource _installImageSource;

        private ImageSource _updateRequiredImageSource;
        private ImageSource _upToDateImageSource;
        private ImageSource _noLicenseImageSource;
        private ImageSource _clientUpToDateSource;
        private ImageSource _clientUpdatingSource;
        private ImageSource _clientNeedsUpdateSource;
        private ImageSource _addClientSource;
        private ImageSource _addClientHoverSource;

        private readonly ImageBrush _gmSelectedBrush;
        /// <summary>
        /// Recursion is required because locked calls nest, for example FillClientGrid into
        /// AddClientElements and SortClients, or HandleClientDisconnect into ShowGmDetails and
        /// UpdateSelectionState.
        /// </summary>
        private readonly SmartReadWriteLock _clientGridLock;

        /// <summary>
        /// Holding a key here means the PC has a live row; AddClientElements uses it to reject
        /// duplicates and HandleClientDisconnect removes the key.
        /// </summary>
        private readonly Dictionary<Computer, DownloadPageClientEntry> _guiElementsByPc;

        /// <summary>
        /// Keyed by the PC's BifrostClient with BifrostClientComparer, so two Computer objects with
        /// equal clients share one details view.
        /// </summary>
        private Dictionary<BifrostClient, DownloadDetailsView> _downloadViewByClient;

        private DownloadPageClientEntry _gmEntry;

        public DownloadPage(GameSessionView sessionView, List<VersionInformation> gameData)
        {
            _gmSelectedBrush = new ImageBrush();
            _clientGridLock = new SmartReadWriteLock(LockRecursionPolicy.SupportsRecursion);
            _guiElementsByPc = new Dictionary<Computer, DownloadPageClientEntry>();
            _downloadViewByClient =
                new Dictionary<BifrostClient, DownloadDetailsView>(BifrostClient.BifrostClientComparer);
            
            _sessionView = sessionView;
            _gameData = gameData;

            InitializeComponent();

            // Order matters: the images must exist before the game master view is built, and that
            // view must exist before FillClientGrid creates client views that receive _gmDetails.
            // At this point _gmEntry is still null, so the UpdateSelectionState call inside
            // ShowGmDetails deselects an empty list and returns.
            InitGuiImages();
            ShowGmDetails();
            FillClientGrid();

            MasterLauncherApp.GameInstaller.GameInstallerStateChange.Listener.RegisterListener(GameInstallerState.InstallComplete, HandleGameUpdateFromWeb);
        }

        private void HandleGameUpdateFromWeb()
        {
            // Asks every entry, the game master's included, to refresh its state after a web
            // install completes.
            _clientGridLock.ExecuteWithWriteLock(() =>
            {
                foreach (DownloadPageClientEntry clientEntry in _clientEntries)
                {
                    clientEntry.UpdateClientState();
                }
            });
        }

        private void FillClientGrid() 
        {
            _clientGridLock.ExecuteWithWriteLock(() =>
            {
                // Row 0 is reserved for the game master entry; SortClients places clients from row
                // 1 on.
                RowDefinition row = new RowDefinition {Height = GridLength.Auto};
                ClientGrid.RowDefinitions.Add(row);

                int rowIndex = 0;

                ContentControl container = new ContentControl();
                Grid.SetRow(container, rowIndex);
                ClientGrid.Children.Add(container);

                _gmEntry = new DownloadPageClientEntry("GAME MASTER", _gmSelectedBrush);
                _gmEntry.ShowDetailsButton.Click += OnGmButtonClicked;
                container.Content = _gmEntry;
                _clientEntries.Add(_gmEntry);
                _clientEntryByButton.Add(_gmEntry.ShowDetailsButton, _gmEntry);
                
                // Runs inside this write lock, and its own locked calls re-enter it.
                AddClients();
            });
        }

        private void AddNewClient(Computer clientPC)
        {
            Log.LogInfo(
                $"[DownloadPage] Adding new client {clientPC.ComputerName} who is up to date {!clientPC.HasWrongClientVersion()}");
            AddClientElements(clientPC);
            // Re-sorts after each single addition, so a late client still lands in name order.
            SortClients();
        }

        private void InitGuiImages()
        {
            _gmSelectedBrush.ImageSource =
                Application.Current.FindResource("ClientsUpdates_Background_GMSelectedDrawingImage") as ImageSource;
            _gmSelectedBrush.Stretch = Stretch.Fill;

            _clientUpToDateSource = Application.Current.FindResource("Icon_Client_OnlineDrawingImage") as ImageSource;
            _clientNeedsUpdateSource =
                Application.Current.FindResource("Icon_UpdateRequiredDrawingImage") as ImageSource;
            _clientUpdatingSource = Application.Current.FindResource("Icon_Client_DownloadingDrawingImage") as ImageSource;

            _installImageSource = Application.Current.FindResource("Btn_Install_GameDrawingImage") as ImageSource;
            _updateRequiredImageSource = Application.Current.FindResource("Btn_Update_GameDrawingImage") as ImageSource;
            _upToDateImageSource = Application.Current.FindResource("Icon_Game_UpToDateDrawingImage") as ImageSource;
            _noLicenseImageSource = Application.Current.FindResource("Icon_NoLicenseDrawingImage") as ImageSource;
            _addClientSource = new BitmapImage(new Uri("pack://application:,,,/images/Btn_AddClient_NotSelected.png"));
            _addClientHoverSource = new BitmapImage(new Uri("pack://application:,,,/images/Btn_AddClient_Selected.png"));
        }

        private void OnGmButtonClicked(object sender, RoutedEventArgs e)
        {
            ShowGmDetails();
            UpdateSelectionState(_gmEntry);
        }

        private void AddClients()
        {
            List<Computer> connectedPcs = MasterLauncherApp.ComputerManager.GetConnectedPcs();

            // The listener is registered before the current list is walked, and AddClientElements
            // skips known PCs, so a PC reported both ways gets one row.
            MasterLauncherApp.ComputerManager.NewComputerAddedAction.ListenerOnMainThread.RegisterMasterListener(
                AddNewClient);

            foreach (Computer clientPC in connectedPcs)
            {
                AddClientElements(clientPC);
            }

            // A PC with a wrong client version can also appear in the connected list; the
            // duplicate check in AddClientElements keeps it to one row.
            List<Computer> wrongVersionPcs = MasterLauncherApp.ComputerManager.GetPcsWithWrongClientVersion();
            MasterLauncherApp.ComputerManager.NewClientWithWrongVersionAction.ListenerOnMainThread.RegisterMasterListener(
                AddNewClient);

            foreach (Computer clientPC in wrongVersionPcs)
            {
                AddClientElements(clientPC);
            }

            SortClients();
        }

        private void SortClients()
        {
            _clientGridLock.ExecuteWithWriteLock(() =>
            {
                // Includes entries whose rows were collapsed by a disconnect, because they stay in
                // _clientEntries. Example: clients "PC-B" at row 1 and "PC-A" at row 2 end up as
                // PC-A at row 1 and PC-B at row 2.
                List<DownloadPageClientEntry> sortedClients =
                    _clientEntries.FindAll(client => client != _gmEntry).OrderBy(client => client.Pc.ComputerName)
                        .ToList();

                for (int i = 0; i < sortedClients.Count; i++)
                {
                    Grid.SetRow(sortedClients[i].Container, i + 1);
                }
            });
        }

        private void AddClientElements(Computer client)
        {
            _clientGridLock.ExecuteWithWriteLock(() =>
            {
                // The duplicate guard also protects the three maps below, since Dictionary.Add
                // would throw on a repeated key.
                if (_guiElementsByPc.ContainsKey(client))
                {
                    return;
                }

                RowDefinition row = new RowDefinition {Height = GridLength.Auto};
                ClientGrid.RowDefinitions.Add(row);
    
                // The new row is always last; its final position is set later by SortClients.
                int rowIndex = ClientGrid.RowDefinitions.Count - 1;

                ContentControl container = new ContentControl();
                Grid.SetRow(container, rowIndex);
                ClientGrid.Children.Add(container);

                DownloadPageClientEntry entry = new DownloadPageClientEntry(client, container,
                    _gmSelectedBrush, _clientUpToDateSource, _clientNeedsUpdateSource,
                    _clientUpdatingSource);

                container.Content = entry;

                entry.ShowDetailsButton.Click += OnClientButtonClicked;
        
                _clientEntries.Add(entry);
                _clientEntryByButton.Add(entry.ShowDetailsButton, entry);
                _pcInfoByButton.Add(entry.ShowDetailsButton, client);

                _guiElementsByPc.Add(client, entry);

                // A view may already exist for an equal BifrostClient, in which case it is reused.
                if (!_downloadViewByClient.ContainsKey(client.Client))
                {
                    DownloadDetailsView downloadDetailsView =
                        new DownloadDetailsView(_gameData, client, _gmDetails,
                            _installImageSource, _updateRequiredImageSource, _upToDateImageSource, _noLicenseImageSource);
                    _downloadViewByClient.Add(client.Client, downloadDetailsView);
                }
            });
        }

        public void OnClientButtonClicked(object sender, RoutedEventArgs e)
        {
            Button clickedButton = sender as Button;

            if (clickedButton == null)
            {
                Log.LogInfo("Problem with parsing the button!");
                return;
            }

            // The indexer throws if the button is unknown; only client buttons are wired to this
            // handler, and each is registered here when its row is created.
            Computer clickedPc = _pcInfoByButton[clickedButton];
            ShowClientDetails(clickedPc);

            // Highlighting follows the details switch; ShowClientDetails itself does not touch
            // selection.
            if (_clientEntryByButton.ContainsKey(clickedButton))
            {
                UpdateSelectionState(_clientEntryByButton[clickedButton]);
            }
        }

        private void UpdateSelectionState(DownloadPageClientEntry selectedEntry)
        {
            _clientGridLock.ExecuteWithWriteLock(() =>
            {
                // Clears every entry first, so at most one stays highlighted; passing null leaves
                // none selected, as the add-client view does.
                foreach (DownloadPageClientEntry clientEntry in _clientEntries)
                {
                    clientEntry.Deselect();
                }

                if (selectedEntry == null)
                {
                    return;
                }

                selectedEntry.Select();
            });
        }

        private void ShowGmDetails()
        {
            Log.LogInfo("Showing the gm details");
            // Created once and reused; client views keep a reference to this instance.
            if (_gmDetails == null)
            {
                _gmDetails = new GmDownloadDetailsView(this, _gameData, MasterLauncherApp.GameInstaller, _sessionView, _installImageSource,
                    _updateRequiredImageSource, _upToDateImageSource, _noLicenseImageSource);
            }

            _showingDetailsForClientPc = null;
            DetailsControl.Content = _gmDetails;
            UpdateSelectionState(_gmEntry);
        }

        private void ShowClientDetails(Computer client)
        {
            Log.LogInfo("Showing the details for client " + client.ComputerName);

            _clientGridLock.ExecuteWithWriteLock(() => 
            {
                // Recreates the view if a disconnect removed it, so clicking a row whose view is
                // gone still works.
                if (!_downloadViewByClient.ContainsKey(client.Client))
                {
                    DownloadDetailsView downloadDetailsView =
                        new DownloadDetailsView(_gameData, client, _gmDetails, 
                            _installImageSource, _updateRequiredImageSource, _upToDateImageSource, _noLicenseImageSource);
                    _downloadViewByClient.Add(client.Client, downloadDetailsView);
                }
            });
    
            // Read outside the lock, after the block above has ensured the key is present.
            DownloadDetailsView downloadView = _downloadViewByClient[client.Client];

            _showingDetailsForClientPc = client;
            DetailsControl.Content = downloadView;
        }

        public void HandleClientDisconnect(List<Computer> disconnectedPCs)
        {
            Log.LogInfo($"[DownloadPage] {disconnectedPCs.Count} ClientLaunchers disconnected!");
            _clientGridLock.ExecuteWithWriteLock(() =>
            {
                foreach (Computer pc in disconnectedPCs)
                {
                    if (_guiElementsByPc.ContainsKey(pc))
                    {
                        // The row is only collapsed, not removed: its grid row, button mappings
                        // and _clientEntries item remain, while the detail view is dropped.
                        _guiElementsByPc[pc].Visibility = Visibility.Collapsed;
                        _guiElementsByPc.Remove(pc);

                        if (_downloadViewByClient.ContainsKey(pc.Client))
                        {
                            _downloadViewByClient.Remove(pc.Client);
                        }

                        // Compared with ==, so this matches only when the disconnected PC is the
                        // one whose details are on screen.
                        if (_showingDetailsForClientPc == pc)
                        {
                            _showingDetailsForClientPc = null;
                            // Nested lock entry, allowed by the recursive lock policy.
                            ShowGmDetails();
                        }
                    }
                }
            });
        }

        public void HandleSessionCreated(GameType runningGame, List<Computer> clientsTheGameIsRunOn)
        {
            // The game master view is notified even if none of the listed PCs has a details view.
            _gmDetails?.HandleSessionCreated(runningGame);

            foreach (Computer pc in clientsTheGameIsRunOn)
            {
                // PCs without a details view, such as ones already disconnected, are skipped
                // silently.
                if (_downloadViewByClient.ContainsKey(pc.Client))
                {
                    _downloadViewByClient[pc.Client].HandleSessionCreated(runningGame);
                }
            }
        }

        private void AddClientButton_OnClick(object sender, RoutedEventArgs e)
        {
            Log.LogInfo("Showing the add client details");
            // No grid entry represents this view, so every entry is deselected.
            UpdateSelectionState(null);
            if (_addClientDetails == null)
            {
                // Built on first use and kept for later clicks.
                _addClientDetails = new AddClientView();
            }
            DetailsControl.Content = _addClientDetails;
        }

        private void AddClientButton_OnMouseEnter(object sender, MouseEventArgs e)
        {
            // Replaces the button content with a new Image on each hover change, swapping between
            // the two bitmaps loaded in InitGuiImages.
            AddClientButton.Content = new Image {Source = _addClientHoverSource};
        }

        private void AddClientButton_OnMouseLeave(object sender, MouseEventArgs e)
        {
            AddClientButton.Content = new Image {Source = _addClientSource};
        }

        public void DeactivateUpdateButtons(List<Computer> pcsToDeactivateButton, GameType game)
        {
            // A null list is rejected, but PCs in it without a details view are simply skipped.
            if (pcsToDeactivateButton == null)
            {
                throw new ArgumentNullException(nameof(pcsToDeactivateButton));
            }

            foreach (Computer pc in pcsToDeactivateButton)
            {
                if (_downloadViewByClient.TryGetValue(pc.Client, out DownloadDetailsView detailsView))
                {
                    detailsView.DeactivateUpdateButtonFor(game);
                }
            }
        }
    }
}
