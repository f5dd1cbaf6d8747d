/*
 * Builds and drives the grid in which client computers, and later players, are assigned to the
 * slots of each play area. Each play area gets a nested grid with a header label and one
 * ControlRow per saved player slot. Buttons, name boxes, computers and play areas map back to
 * their rows through dictionaries guarded by a recursive read/write lock. Two flags mark whether
 * the session has been created and started, and most handlers branch on them: the created step
 * switches rows from client assignment to player assignment, and ResetGuiElements clears both. The
 * parent GameSessionView holds the shared selection state and is asked to recheck what can proceed
 * after each change.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using ZalvaNor.Bifrost;
using ZalvaNor.Belvora.Client;
using ZalvaNor.Belvora.Session;
using ZalvaNor.Belvora.User;
using static ZalvaNor.LauncherCore.Logic.Game;
using ZalvaNor.Util;
using LauncherApp.Logic;
using MasterLauncher.Views.MainViewControls.GameSessionViews;
using MasterLauncher.Views.PlayAreaViews;

namespace LauncherApp.Views.MainViewControls.GameSessionViews
{
    /// <summary>
    /// Interaction logic for AssignmentControl.xaml
    /// </summary>
    public partial class AssignmentControl : UserControl
    {
        /// <summary>
        /// Text put into a row's client label when its client is removed, marking the slot as empty
        /// again.
        /// </summary>
        public const string LABEL_WITHOUT_CONTENT = "Free client slot";
        
        /// <summary>
        /// Parent view that holds the preselected client, the player and client lists, and the
        /// checks that run after each assignment change.
        /// </summary>
        private GameSessionView _parentView;

        /// <summary>
        /// Every row that is still in use, in creation order. Most bulk methods walk this list.
        /// UpdatePlayAreas removes rows from it when their area is rebuilt or deleted.
        /// </summary>
        private List<ControlRow> _assignmentControls = new List<ControlRow>();

        /// <summary>
        /// Each row registers six of its buttons here, so one click handler can serve every row and
        /// find the row from the sender.
        /// </summary>
        private Dictionary<Button, ControlRow> _controlsByButton = new Dictionary<Button, ControlRow>();
        /// <summary>
        /// Filled in HandleAddClient, emptied in HandleRemoveClient and re-keyed on reconnect.
        /// Dictionary.Add throws on a duplicate key, so a computer can sit in only one row at a
        /// time.
        /// </summary>
        private Dictionary<Computer, ControlRow> _controlsByPc = new Dictionary<Computer, ControlRow>();
        /// <summary>
        /// Lets SaveUserChanges find the row that owns the name box being edited.
        /// </summary>
        private Dictionary<TextBox, ControlRow> _controlsByPlayerBox = new Dictionary<TextBox, ControlRow>();
        /// <summary>
        /// Rows of each play area in on-screen order. That order sets the 1-based positions in
        /// DeterminePlayAreaNumberForClients and decides which row counts as an area's last shown
        /// row in HandleCreateSession.
        /// </summary>
        private Dictionary<PlayArea, List<ControlRow>> _controlsByPlayArea = new Dictionary<PlayArea, List<ControlRow>>();

        /// <summary>
        /// Recursion is required because write-locked sections call methods that take the same lock
        /// again. For example, UpdatePlayAreas calls AddControlForPlayArea, and
        /// HandleClientDisconnected calls HandleRemoveClient.
        /// </summary>
        private SmartReadWriteLock _dictionaryLock = new SmartReadWriteLock(LockRecursionPolicy.SupportsRecursion);

        /// <summary>
        /// Name box that has unsaved typing. It is saved when typing moves to another box or Enter
        /// is pressed, and it is cleared once SaveUserChanges writes a changed name.
        /// </summary>
        private TextBox _activePlayerNameTextBox;

        /// <summary>
        /// Set by HandleCreateSession and cleared by ResetGuiElements. While it is true, rows
        /// assign players instead of clients, and removing a client sends its player back to the
        /// unassigned list.
        /// </summary>
        private bool _hasSessionBeenCreated = false;
        /// <summary>
        /// Set by HandleStartSession and cleared by ResetGuiElements. Once it is true, name edits
        /// are pushed to the running games, remove-player buttons stay hidden, and add-player
        /// buttons cannot be disabled.
        /// </summary>
        private bool _hasSessionBeenStarted = false;

        /// <summary>
        /// Only one selection window of each kind is kept. Any earlier window is closed before a
        /// new one is shown.
        /// </summary>
        private ChooseUnassignedPlayerWindow _unassignedPlayerWindow = null;
        private AddClientWindow _addClientWindow = null;

        /// <summary>
        /// "No play areas defined!" label in row 0 of the outer grid. It is visible only while
        /// MasterLauncherApp.SavedPlayAreas is empty.
        /// </summary>
        private Label _noDefinedAreaLabel;

        /// <summary>
        /// Icons for the game state of a row's client, looked up once in LoadGuiImages.
        /// </summary>
        private ImageSource _gameNotConnectedToGmSource;
        private ImageSource _gameConnectedToGmSource;
        private ImageSource _gameCrashedSource;

        /// <summary>
        /// Icons for a row's computer. Reconnects set the online icon, and disconnects set the
        /// offline icon in UpdateGameStateLabel.
        /// </summary>
        private ImageSource _clientOfflineSource;
        private ImageSource _clientOnlineSource;

        /// <summary>
        /// Handed to every new ControlRow for the normal, disabled and hover looks of its
        /// add-client button.
        /// </summary>
        private ImageSource _addClientButtonSource;
        private ImageSource _addClientButtonDisabledSource;
        private ImageSource _addClientButtonHoverSource;

        /// <summary>
        /// Not used here directly. They are passed through to the add-client and player selection
        /// windows.
        /// </summary>
        private ImageBrush _clientNotSelectedBrush;
        private ImageBrush _clientSelectedBrush;

        /// <summary>
        /// Bottom margin each area's last assigned row had before HandleCreateSession replaced it.
        /// ResetGuiElements puts the value back and removes the entry.
        /// </summary>
        private Dictionary<ControlRow, double> _oldBottomMarginByControls = new Dictionary<ControlRow, double>();

        /// <summary>
        /// InitializeComponent must run before AssignmentControlGrid is touched. The images must be
        /// loaded before GenerateAssignmentControls, because each new row receives the add-client
        /// button images. The play-area listener is registered last, after all initial rows exist.
        /// </summary>
        public AssignmentControl( GameSessionView parentView, ImageBrush clientNotSelectedBrush, ImageBrush clientSelectedBrush )
        {
            _parentView = parentView;
            _clientNotSelectedBrush = clientNotSelectedBrush;
            _clientSelectedBrush = clientSelectedBrush;
            InitializeComponent();
            LoadGuiImages();
            GenerateAssignmentControls();

            // Registered through the main-thread listener, so UpdatePlayAreas can create WPF
            // elements directly.
            MasterLauncherApp.PlayAreasChangedEvent.ListenerOnMainThread.RegisterMasterListener( UpdatePlayAreas );
        }

        /// <summary>
        /// FindResource throws when a key is missing. The `as` casts give null when a resource
        /// exists but is not an ImageSource.
        /// </summary>
        private void LoadGuiImages()
        {
            _gameNotConnectedToGmSource = Application.Current.FindResource( "Icon_SessionNotRunning_UpdatedDrawingImage" ) as ImageSource;
            _gameConnectedToGmSource = Application.Current.FindResource( "Icon_RunningSession_UpdatedDrawingImage" ) as ImageSource;
            _gameCrashedSource = Application.Current.FindResource( "Icon_Game_Disconnected_UpdatedDrawingImage" ) as ImageSource;
            
            _clientOfflineSource = Application.Current.FindResource( "Icon_GameSession_ClientOffline_UpdatedDrawingImage" ) as ImageSource;
            _clientOnlineSource = Application.Current.FindResource( "Icon_GameSession_ClientOnline_UpdatedDrawingImage" ) as ImageSource;
            
            _addClientButtonSource = Application.Current.FindResource( "Btn_Session_AddClient_UpdatedDrawingImage" ) as ImageSource;
            _addClientButtonHoverSource = Application.Current.FindResource( "Btn_Session_AddClient_Clicked_UpdatedDrawingImage" ) as ImageSource;
            _addClientButtonDisabledSource = Application.Current.FindResource( "Btn_Session_AddClient_Disabled_UpdatedDrawingImage" ) as ImageSource;
        }

        /// <summary>
        /// Brings the rows in line with the saved and deleted play areas. An unknown area gets a
        /// new grid. A known area whose saved player limit no longer matches its row count has all
        /// its rows deleted and recreated. Example: an area with 3 rows and a new limit of 2 loses
        /// all 3 rows, then gets 2 new ones, the second flagged as last. A deleted area has its
        /// header collapsed and its rows deleted.
        /// </summary>
        private void UpdatePlayAreas()
        {
            // Both collections are read once before the locked section. The label check below
            // reads SavedPlayAreas again.
            var newPlayAreas = MasterLauncherApp.SavedPlayAreas;
            var deletedPlayAreas = MasterLauncherApp.DeletedPlayAreas;
            
            // Dispatcher.Invoke runs synchronously, so the label is updated before the rows are
            // reconciled.
            _noDefinedAreaLabel.Dispatcher?.Invoke( () =>
            {
                if( MasterLauncherApp.SavedPlayAreas.Count == 0 )
                {
                    _noDefinedAreaLabel.Visibility = Visibility.Visible;
                }
                else
                {
                    _noDefinedAreaLabel.Visibility = Visibility.Collapsed;
                }
            });
            
            // The whole reconcile runs under one write lock. The nested write-lock calls inside it
            // succeed because the lock supports recursion.
            _dictionaryLock.ExecuteWithWriteLock(() =>
            {
                foreach( var area in newPlayAreas )
                {
                    if( !_controlsByPlayArea.ContainsKey( area ) )
                    {
                        GenerateControlsForArea( area );
                    }
                    else
                    {
                        var targetRowCount = area.GetSavedPlayerLimit();
                        var existingRows = _controlsByPlayArea[area];
                        // Only the count is compared. An area whose limit is unchanged keeps its
                        // rows and their assignments.
                        if( targetRowCount != existingRows.Count )
                        {
                            // recreate the controls
                            foreach( var control in existingRows )
                            {
                                // DeleteControls clears the row's player and client and collapses
                                // it. Its host stays in the area grid, and the new rows are
                                // appended below it.
                                DeleteControls( control );
                                _assignmentControls.Remove( control );
                            }

                            // The list is emptied so the loop below fills it only with fresh rows
                            // through AddControlForPlayArea.
                            _controlsByPlayArea[area].Clear();

                            for( int i = 0; i < targetRowCount; i++ )
                            {
                                // The last flag is true only for the final index. With a target of
                                // 2, i = 1 gets true.
                                AddControlForPlayArea( area, i == targetRowCount - 1 );
                            }
                        }
                    }
                }
                
                // Areas that were never shown here have no entry and are skipped after logging.
                foreach( var playAreaToDelete in deletedPlayAreas )
                {
                    Log.LogInfo( $"handle deleting {playAreaToDelete.GetSavedPlayAreaName()}" );
                    
                    if( _controlsByPlayArea.ContainsKey( playAreaToDelete ) )
                    {
                        Log.LogInfo( $"Collapsing gui for {playAreaToDelete.GetSavedPlayAreaName()}" );
                        // Only the header label is collapsed. The area's grid row stays in
                        // AssignmentControlGrid.
                        playAreaToDelete.OuterAreaNameLabel.Visibility = Visibility.Collapsed;
                        
                        foreach( var control in _controlsByPlayArea[playAreaToDelete] )
                        {
                            DeleteControls( control );
                            _assignmentControls.Remove( control );
                        }

                        // With the key gone, a later save of the same area goes through
                        // GenerateControlsForArea and builds a new grid row.
                        _controlsByPlayArea.Remove( playAreaToDelete );
                    }
                    
                }
            });
        }

        /// <summary>
        /// Row 0 of the outer grid holds the "no play areas" label. Every saved area then appends
        /// its own row below it.
        /// </summary>
        private void GenerateAssignmentControls()
        {
            var playAreas = MasterLauncherApp.SavedPlayAreas;

            // The label gets no Grid.SetRow call, so it sits in row 0 by default.
            RowDefinition labelRow = new RowDefinition {Height = GridLength.Auto};
            AssignmentControlGrid.RowDefinitions.Add( labelRow );

            _noDefinedAreaLabel = new Label();
            _noDefinedAreaLabel.Content = "No play areas defined!";
            _noDefinedAreaLabel.FontSize = 20;
            _noDefinedAreaLabel.FontWeight = FontWeights.Bold;
            _noDefinedAreaLabel.Visibility = Visibility.Collapsed;
            AssignmentControlGrid.Children.Add( _noDefinedAreaLabel );
            
            // The label starts collapsed and is shown only when there are no areas. When areas
            // exist, the label stays collapsed and one grid is built per area.
            if( playAreas.Count == 0 )
            {
                _noDefinedAreaLabel.Visibility = Visibility.Visible;
            }
            else
            {
                foreach( var area in playAreas )
                {
                    GenerateControlsForArea( area );
                }
            }
        }

        /// <summary>
        /// Appends one outer grid row holding a nested grid: a black header row with the area
        /// description, then one ControlRow per saved player slot. The header label, its text block
        /// and the nested grid are stored on the area. UpdatePlayAreas, HandleCreateSession,
        /// ResetGuiElements and AddControlForPlayArea use them later.
        /// </summary>
        private void GenerateControlsForArea( PlayArea area )
        {
            RowDefinition areaRow = new RowDefinition {Height = GridLength.Auto};
            AssignmentControlGrid.RowDefinitions.Add( areaRow );
            // Index of the row just added, which is always the last one.
            int areaRowIndex = AssignmentControlGrid.RowDefinitions.Count - 1;

            Grid playAreaGrid = new Grid();
            Grid.SetRow( playAreaGrid, areaRowIndex );
            AssignmentControlGrid.Children.Add( playAreaGrid );

            RowDefinition labelRowDef = new RowDefinition {Height = GridLength.Auto};
            playAreaGrid.RowDefinitions.Add( labelRowDef );
            
            Label playAreaOuterLabel = new Label();
            playAreaOuterLabel.Background = Brushes.Black;
            playAreaOuterLabel.VerticalContentAlignment = VerticalAlignment.Center;
            playAreaOuterLabel.Height = 41;
            TextBlock labelContent = new TextBlock();
            labelContent.VerticalAlignment = VerticalAlignment.Center;
            labelContent.FontWeight = FontWeights.Bold;
            labelContent.FontSize = 20;
            labelContent.Foreground = Brushes.White;
            labelContent.Text = area.GetPlayAreaDescription();
            labelContent.Margin = new Thickness( 5, 0, 0, 0 );

            playAreaOuterLabel.Content = labelContent;
            
            // The header takes the nested grid's first row, index 0.
            Grid.SetRow( playAreaOuterLabel, playAreaGrid.RowDefinitions.Count - 1 );
            playAreaGrid.Children.Add( playAreaOuterLabel );

            // PlayAreaGrid must be set before the loop below, because AddControlForPlayArea reads
            // area.PlayAreaGrid.
            area.OuterAreaNameLabel = playAreaOuterLabel;
            area.InnerAreaNameLabel = labelContent;
            area.PlayAreaGrid = playAreaGrid;
            
            // Example: a limit of 4 creates rows 0 to 3, and only row 3 gets the last flag. A
            // limit of 0 creates no slot rows.
            for( int playerIndex = 0; playerIndex < area.GetSavedPlayerLimit(); ++playerIndex )
            {
                AddControlForPlayArea( area, playerIndex == area.GetSavedPlayerLimit() - 1 );
            }
        }

        /// <summary>
        /// Appends one ControlRow in a new auto-height row of the area's grid. It then registers
        /// the row's six buttons and its name box, and adds it to the area's list, creating that
        /// list for the area's first row.
        /// </summary>
        private void AddControlForPlayArea( PlayArea area, bool isLastControlForArea )
        {
            var currentGrid = area.PlayAreaGrid;
            
            RowDefinition controlRow = new RowDefinition {Height = GridLength.Auto};
            currentGrid.RowDefinitions.Add( controlRow );
            int controlRowIndex = currentGrid.RowDefinitions.Count - 1;
            
            // The row receives this control so that its buttons and name box can call the handlers
            // below.
            ControlRow controls = new ControlRow( this, _parentView, _addClientButtonSource, _addClientButtonDisabledSource, _addClientButtonHoverSource, isLastControlForArea);
            ContentControl hostControl = new ContentControl();
            hostControl.Content = controls;

            Grid.SetRow( hostControl, controlRowIndex );
            currentGrid.Children.Add( hostControl );
            
            // Re-entered without blocking when called from UpdatePlayAreas, which already holds
            // the write lock.
            _dictionaryLock.ExecuteWithWriteLock( () =>
            {
                _assignmentControls.Add( controls );
                
                // Dictionary.Add throws on duplicates. Each new row brings its own button
                // instances.
                _controlsByButton.Add( controls.AddClientButton, controls );
                _controlsByButton.Add( controls.RemoveClientButton, controls );
                _controlsByButton.Add( controls.DeleteClientButton, controls );
                _controlsByButton.Add( controls.AddPlayerButton, controls );
                _controlsByButton.Add( controls.RemovePlayerButton, controls );
                _controlsByButton.Add( controls.RestoreGameButton, controls );
                
                _controlsByPlayerBox.Add( controls.PlayerNameBox, controls );

                if( !_controlsByPlayArea.ContainsKey( area ) )
                {
                    _controlsByPlayArea.Add( area, new List<ControlRow>() );
                }
                    
                _controlsByPlayArea[area].Add( controls );
            });
        }
        
        /// <summary>
        /// Key handler for every name box. Typing in a different box first saves the pending edit
        /// of the previous one. Example: after typing in box A, a key in box B saves A, then B
        /// becomes the tracked box. Enter drops keyboard focus and saves the current box at once.
        /// </summary>
        public void OnPlayerNameChanged( object sender, KeyEventArgs e )
        {
            var clickedBox = sender as TextBox;

            if( clickedBox == null )
            {
                Log.LogInfo( "Problem with parsing the textbox!" );
                return;
            }

            if( _activePlayerNameTextBox != null && _activePlayerNameTextBox != clickedBox )
            {
                SaveUserChanges();
            }

            _activePlayerNameTextBox = clickedBox;

            if( e.Key == Key.Enter )
            {
                Keyboard.ClearFocus();
                SaveUserChanges();
            }
        }

        /// <summary>
        /// Copies the tracked box's text into the row's player. After the session has started, the
        /// change is also sent to the running games and to the Belvora tracker. With no tracked
        /// box, nothing happens. A box whose row has no player is simply untracked.
        /// </summary>
        public void SaveUserChanges()
        {
            if( _activePlayerNameTextBox == null )
            {
                return;
            }
            
            _dictionaryLock.ExecuteWithWriteLock( () =>
            {
                // The indexer throws KeyNotFoundException for a box that was never registered by
                // AddControlForPlayArea.
                var control = _controlsByPlayerBox[_activePlayerNameTextBox];

                if( control.AssignedPlayerData != null )
                {
                    string prevName = control.AssignedPlayerData.Player.UserName;
                    string currentName = control.PlayerNameBox.Text;

                    // This return leaves only the lambda, so the box stays tracked when the name
                    // is unchanged.
                    if( prevName == currentName )
                    {
                        return;
                    }

                    control.AssignedPlayerData.Player.UserName = currentName;
                    // Before the start, only the local player object changes. Later reads such as
                    // GetInitialPlayerInSessionData pick up the new name.
                    if( _hasSessionBeenStarted )
                    {
                        MasterLauncherApp.RunningGamesManager.SendPlayerDataUpdate(control.AssignedPlayerData.Player);
                        MasterLauncherApp.BelvoraTracker.UpdateUser(control.AssignedPlayerData.Player);
                    }
                }

                _activePlayerNameTextBox = null;
            });
        }

        public void HandleRestoreGameButtonClicked( object sender, RoutedEventArgs e )
        {
            Log.LogInfo( $"HandleRestoreGameButtonClicked" );
        }

        public void HandleRestartGameButtonClicked( object sender, RoutedEventArgs e )
        {
            Log.LogInfo( $"HandleRestartGameButtonClicked" );
        }

        /// <summary>
        /// Looks up the row of the clicked button and starts the game on that row's client. The row
        /// must have a client, because AssignedClientData is dereferenced.
        /// </summary>
        public void HandleStartGameButtonClicked( object sender, RoutedEventArgs e )
        {
            Log.LogInfo( $"HandleStartGameButtonClicked" );

            var clickedButton = sender as Button;

            if( clickedButton == null )
            {
                Log.LogInfo( "Problem with parsing the button!" );
                return;
            }

            // ExecuteWithReadLock returns the lambda's value. The indexer throws if the button is
            // not registered.
            var controls = _dictionaryLock.ExecuteWithReadLock(() =>
            {
                return _controlsByButton[clickedButton];
            });
            
            Log.LogInfo($"Starting the game on {controls.AssignedClientData.Client.ComputerName}");
            MasterLauncherApp.RunningGamesManager.StartGameOnClient( controls.AssignedClientData.Client );
        }

        /// <summary>
        /// Asks Bifrost to stop the current game on the row's client. The button is disabled until
        /// the callback runs. The callback re-enables the button through its dispatcher and hides
        /// it once the session exists, then asks the parent whether the session can start.
        /// </summary>
        public void HandleStopGameButtonClicked( object sender, RoutedEventArgs e )
        {
            var clickedButton = sender as Button;

            if( clickedButton == null )
            {
                Log.LogInfo( "Problem with parsing the button!" );
                return;
            }

            Log.LogInfo( $"'{clickedButton.Content}' Button Clicked!" );
            
            //The client actually has to send something back. To avoid multiple clicks, disable the buttons
            clickedButton.IsEnabled = false;

            var controls = _dictionaryLock.ExecuteWithReadLock( () =>
            {
                return _controlsByButton[clickedButton];
            });

            MasterLauncherApp.LauncherBifrost.StopGameOn( controls.AssignedClientData.Client, _parentView.CurrentGame, _ =>
            {
                clickedButton.Dispatcher?.Invoke( () =>
                {
                    clickedButton.IsEnabled = true;
                    if( _hasSessionBeenCreated )
                    {
                        clickedButton.Visibility = Visibility.Collapsed;
                    }
                });

                // This call runs outside the dispatcher invoke, on whatever thread delivers the
                // callback.
                _parentView.CheckIfSessionCanBeStarted();
            } );
        }

        /// <summary>
        /// Add and remove client buttons share this handler. The clicked button is compared by
        /// identity with the row's AddClientButton, and any other registered button is treated as
        /// remove.
        /// </summary>
        public void OnAssignClientButtonClicked( object sender, RoutedEventArgs e )
        {
            Log.LogInfo( $"Client Assignment Button Clicked!" );
            var clickedButton = sender as Button;

            if( clickedButton == null )
            {
                Log.LogInfo( "Problem with parsing the button!" );
                return;
            }

            var controls = _dictionaryLock.ExecuteWithReadLock( () =>
            {
                return _controlsByButton[clickedButton];
            });
            
            if( clickedButton == controls.AddClientButton )
            {
                Log.LogInfo("Add Button clicked");
                
                // A preselected client blocks assignment when its version of the current game is
                // not UpToDate. With no preselection, the check is skipped, and HandleAddClient
                // opens the selection window if the session exists.
                if (_parentView.LastSelectedClientData != null && MasterLauncherApp.GameHandler.GetRelativeVersionState(_parentView.CurrentGame, _parentView.LastSelectedClientData.Client) != GameStates.UpToDate)
                {
                    Log.LogWarning("The user tried to assign a client to a game that is not up-to-date on the client");
                    return;
                }
                
                HandleAddClient( controls, _parentView.LastSelectedClientData );
                
                //This is needed for assigning a type client to multiple boxes
                _parentView.LastSelectedClientData = null;
            }
            else 
            {
                // Example: the row's RemoveClientButton lands here.
                Log.LogInfo( "Remove button clicked" );

                HandleRemoveClient( controls );
            }
        }

        /// <summary>
        /// Turns a row back into an empty client slot. Before the session exists, it only clears
        /// the completion mark. After creation, the row's player returns to the parent's unassigned
        /// list, tagged with the client id, and the add-client button is enabled. In both cases,
        /// the client is shown again in the parent's list, removed from _controlsByPc, and the
        /// parent rechecks whether a session can be created.
        /// </summary>
        private void HandleRemoveClient( ControlRow controls )
        {
            Log.LogInfo( "Removing client " + controls.AssignedClientData?.Client?.ComputerName + " from its control row!" );
            controls.RemovePlayerButton.Visibility = Visibility.Collapsed;
            
            controls.RemoveClientButton.Visibility = Visibility.Collapsed;
            controls.AddClientButton.Visibility = Visibility.Visible;
            // Disabled here. Outside the created branch below, it stays disabled until
            // SetAddClientButtonActivity enables it.
            controls.ChangeAddClientButtonEnabledness( false );

            if( _hasSessionBeenCreated )
            {
                var player = controls.AssignedPlayerData;
                if( player != null )
                {
                    //this player needs to be assigned again
                    player.LastAssignedClientId = controls.AssignedClientData.Client.GetClientID();
                    // The parent gets the player back so it can be assigned to another row.
                    _parentView.HandleUnassignedPlayer( player );
                }
                
                // RemovePlayer receives the tracked name box along with this control.
                controls.RemovePlayer( this, _activePlayerNameTextBox );
                controls.ChangeAddClientButtonEnabledness( true );
            }
            else
            {
                //deselect the completion state
                controls.DisplayCompletionState( false );
            }

            controls.AddPlayerButton.Visibility = Visibility.Collapsed;
            controls.ClientNameLabel.Text = LABEL_WITHOUT_CONTENT;

            controls.PcStateIcon.Visibility = Visibility.Hidden;
            controls.GameStateIcon.Visibility = Visibility.Hidden;

            // Rows without a client, such as empty rows deleted by UpdatePlayAreas, skip the list
            // and dictionary updates.
            if( controls.AssignedClientData != null )
            {
                _parentView.ChangeClientDataVisibility( controls.AssignedClientData, true );
                // Nested under the write lock when called from HandleClientDisconnected.
                _dictionaryLock.ExecuteWithWriteLock(() =>
                {
                    _controlsByPc.Remove(controls.AssignedClientData.Client);
                });
            }

            // Cleared only after its Client has been used as the dictionary key above.
            controls.AssignedClientData = null;

            // Runs for every removal, including rows that were already empty.
            _parentView.CheckIfSessionCanBeCreated();

        }

        /// <summary>
        /// Fills a row with a client. With data, the client is assigned directly: buttons swap,
        /// name and status icons are set, the client is hidden from the parent's list and mapped in
        /// _controlsByPc. With null data after session creation, a window lists the connected but
        /// unassigned clients. With null data before creation, only the shared reset and check
        /// below run.
        /// </summary>
        private void HandleAddClient( ControlRow controls, GameSessionView.ClientData dataToAssign)
        {
            if(dataToAssign != null)
            {
                controls.AddClientButton.Visibility = Visibility.Collapsed;
                controls.RemoveClientButton.Visibility = Visibility.Visible;

                controls.AssignedClientData = dataToAssign;
                controls.ClientNameLabel.Text = controls.AssignedClientData.Client.ComputerName;

                // The row's computer icon copies the image currently shown for this client in the
                // parent's list entry.
                var status = dataToAssign.ListEntry.ClientStatusImage;

                controls.PcStateIcon.Source = status.Source;
                controls.PcStateIcon.Visibility = Visibility.Visible;

                controls.GameStateIcon.Source = _gameNotConnectedToGmSource;
                controls.GameStateIcon.Visibility = Visibility.Visible;

                _parentView.ChangeClientDataVisibility( dataToAssign, false );
                
                _dictionaryLock.ExecuteWithWriteLock(() =>
                {
                    // Throws if this computer already has a row, so the same computer cannot fill
                    // two slots.
                    _controlsByPc.Add(dataToAssign.Client, controls);
                });

                // Before creation, the row shows its completion mark. HandleCreateSession clears
                // it again.
                if( !_hasSessionBeenCreated )
                {
                    controls.DisplayCompletionState( true );
                }
            }
            else if( _hasSessionBeenCreated )
            {
                // no client was preselected, so we have to show the add client window
                _addClientWindow?.Close();

                // The candidate list is taken once, when the window opens.
                var connectedClients = GetConnectedButUnassignedClients();
                _addClientWindow = new AddClientWindow( this, controls, MasterLauncherApp.GameHandler, _parentView.CurrentGame, connectedClients,
                                                        _clientNotSelectedBrush, _clientSelectedBrush );
                _addClientWindow.Show();
                _addClientWindow.Activate();
            }

            // Runs on every path. A new add click needs a new preselection.
            _parentView.LastSelectedClientData = null;
            _parentView.CheckIfSessionCanBeCreated();
        }

        /// <summary>
        /// Returns each connected client from the parent that no row holds, compared with ==.
        /// Example: connected A, B and C, with B in a row, returns A and C. The rows list is read
        /// without taking the lock.
        /// </summary>
        private List<GameSessionView.ClientData> GetConnectedButUnassignedClients()
        {
            var ret = new List<GameSessionView.ClientData>();

            foreach( var connected in _parentView.AllConnectedClients )
            {
                bool isAssigned = false;
                foreach( var row in _assignmentControls )
                {
                    if( row.AssignedClientData != null && row.AssignedClientData == connected )
                    {
                        isAssigned = true;
                        break;
                    }
                }

                if( !isAssigned )
                {
                    ret.Add( connected );
                }
            }

            return ret;
        }

        /// <summary>
        /// Delete button handler. It finds the row of the button and runs DeleteControls on it.
        /// </summary>
        public void OnDeleteClientClicked( object sender, RoutedEventArgs e )
        {
            Log.LogInfo( $"Delete client clicked!" );
            var clickedButton = sender as Button;

            if( clickedButton == null )
            {
                Log.LogInfo( "Problem with parsing the button!" );
                return;
            }

            var controls = _dictionaryLock.ExecuteWithReadLock( () =>
            {
                return _controlsByButton[clickedButton];
            });
            DeleteControls( controls );
        }

        /// <summary>
        /// Sequence: tell the parent about the client, drop the player, free the client slot, then
        /// collapse the row. Before the session has started, the parent rechecks whether it can
        /// start. The row stays in _assignmentControls, so ResetGuiElements shows it again.
        /// </summary>
        private void DeleteControls( ControlRow controls )
        {
            // After session creation, the parent is told about a row that has a client; the player
            // passed along may be null when the row has none.
            if( _hasSessionBeenCreated && controls.AssignedClientData != null )
            {
                _parentView.ClientDeleted( controls.AssignedClientData.Client, controls.AssignedPlayerData?.Player );
            }

            // HandleRemoveClient calls RemovePlayer again when the session exists. Here it runs in
            // every state.
            controls.RemovePlayer( this, _activePlayerNameTextBox );
            HandleRemoveClient( controls );
            controls.ChangeVisibility( Visibility.Collapsed );

            if( !_hasSessionBeenStarted )
            {
                _parentView.CheckIfSessionCanBeStarted();
            }
        }

        /// <summary>
        /// Add and remove player buttons share this handler. The clicked button is compared with
        /// the row's AddPlayerButton. Add opens the player selection window, and any other button
        /// removes the row's player. The parent rechecks whether the session can start in both
        /// cases.
        /// </summary>
        public void OnAssignPlayerButtonClicked( object sender, GameSessionView.PlayerData playerData )
        {
            var clickedButton = sender as Button;

            if( clickedButton == null )
            {
                Log.LogInfo( "Problem with parsing the button!" );
                return;
            }

            var controls = _dictionaryLock.ExecuteWithReadLock( () =>
            {
                return _controlsByButton[clickedButton];
            });

            if( clickedButton == controls.AddPlayerButton )
            {
                Log.LogInfo( "Add Button clicked" );
                ShowUnassignedPlayerSelectionWindow( controls );
            }
            else
            {
                Log.LogInfo( "Remove player button clicked" );
                controls.RemovePlayer( this, _activePlayerNameTextBox );
            }

            _parentView.CheckIfSessionCanBeStarted();
        }

        /// <summary>
        /// Closes any earlier player window, then opens a new one for this row, listing the
        /// parent's unassigned players at this moment.
        /// </summary>
        private void ShowUnassignedPlayerSelectionWindow( ControlRow controlRow )
        {
            _unassignedPlayerWindow?.Close();
            _unassignedPlayerWindow = new ChooseUnassignedPlayerWindow( _parentView, controlRow, _parentView.GetUnassignedPlayers(), _clientNotSelectedBrush, _clientSelectedBrush );
            _unassignedPlayerWindow.Show();
            _unassignedPlayerWindow.Activate();
        }

        /// <summary>
        /// Puts a player into a row and updates the buttons and name box. Null player data is
        /// ignored. The player is hidden from the parent's list and the parent's selection is
        /// cleared. Before the start, the remove-player button is shown. After the start, it stays
        /// hidden, and the parent checks whether a restart or restore is possible.
        /// </summary>
        public void AddPlayerDataToControl( ControlRow controlRow, GameSessionView.PlayerData playerData)
        {
            if(playerData != null)
            {
                controlRow.AddPlayerButton.Visibility = Visibility.Hidden;
                controlRow.ChangeAddPlayerButtonEnabledness( false );
                if( !_hasSessionBeenStarted )
                {
                    controlRow.RemovePlayerButton.Visibility = Visibility.Visible;
                }
                
                controlRow.PlayerNameBox.Visibility = Visibility.Visible;
                controlRow.AssignedPlayerData = playerData;
                // Filling the box does not track it in _activePlayerNameTextBox. Only key presses
                // do that.
                controlRow.PlayerNameBox.Text = playerData.Player.UserName;

                controlRow.ChosenPlayerIconLabel.Visibility = Visibility.Visible;

                controlRow.HandlePlayerAdded();
                _parentView.ChangePlayerDataVisibility( playerData, false );
                _parentView.DeselectPlayer();
                
                if( _hasSessionBeenStarted )
                {
                    _parentView.CheckIfGameCanBeRestartedOrRestored();
                }
            }
        }

        /// <summary>
        /// Switches every row from client assignment to player assignment and sets the name length
        /// per game. Rows without a client are collapsed. Rows with a client subscribe to their
        /// computer's game state changes. Per area, the last row holding a client gets the last-row
        /// bottom margin, and an area with no client gets its header collapsed.
        /// </summary>
        public void HandleCreateSession( GameType game )
        {
            _hasSessionBeenCreated = true;

            foreach( ControlRow controlRow in _assignmentControls )
            {
                controlRow.AddClientButton.Visibility = Visibility.Collapsed;
                controlRow.RemoveClientButton.Visibility = Visibility.Collapsed;
                controlRow.AddPlayerButton.Visibility = Visibility.Visible;
                
                if( game == GameType.FourPlayerScavengerHunt )
                {
                    // Names are limited to 12 characters for FourPlayerScavengerHunt and 20 for
                    // every other game.
                    controlRow.PlayerNameBox.MaxLength = 12;
                }
                else
                {
                    controlRow.PlayerNameBox.MaxLength = 20;
                }

                // Clears the completion mark that HandleAddClient showed before creation.
                controlRow.DisplayCompletionState( false );

                if( controlRow.AssignedClientData == null )
                {
                    controlRow.ChangeVisibility( Visibility.Collapsed );
                }
                else
                {
                    // register a new listener
                    controlRow.AssignedClientData.Client.GameStateChanged.Listener.RegisterMasterListener( newGameState =>
                    {
                        UpdateGameStateLabel( controlRow );
                    } );
                }

                controlRow.GameStateIcon.Visibility = Visibility.Visible;
                // Restore stays disabled until a reconnect or a client added through the window
                // enables it.
                controlRow.RestoreGameButton.IsEnabled = false;
            }

            // Only margins and headers change under this lock. The row loop above runs without it.
            _dictionaryLock.ExecuteWithWriteLock( () =>
            {
                foreach( var playArea in _controlsByPlayArea.Keys )
                {
                    var controls = _controlsByPlayArea[playArea];

                    ControlRow lastShownControl = null;
                    foreach( var control in controls )
                    {
                        // Assignment happens without a break, so this ends up holding the last row
                        // with a client.
                        if( control.AssignedClientData != null )
                        {
                            lastShownControl = control;
                        }
                    }

                    // No row with a client in this area, so its header is hidden along with its
                    // collapsed rows.
                    if( lastShownControl == null )
                    {
                        playArea.OuterAreaNameLabel.Visibility = Visibility.Collapsed;
                    }
                    else
                    {
                        // The margin is stored before it is replaced. Example: a bottom margin of
                        // 10 is stored and swapped for
                        // ControlRow.BOTTOM_MARGIN_OFFSET_FOR_LAST_ROW, and ResetGuiElements later
                        // restores 10.
                        if( _oldBottomMarginByControls.ContainsKey( lastShownControl ) )
                        {
                            _oldBottomMarginByControls[lastShownControl] = lastShownControl.OuterBorder.Margin.Bottom;
                        }
                        else
                        {
                            _oldBottomMarginByControls.Add( lastShownControl, lastShownControl.OuterBorder.Margin.Bottom );
                        }

                        // Thickness is a struct, so the copy is changed and then assigned back to
                        // take effect.
                        var margin = lastShownControl.OuterBorder.Margin;
                        margin.Bottom = ControlRow.BOTTOM_MARGIN_OFFSET_FOR_LAST_ROW;
                        lastShownControl.OuterBorder.Margin = margin;
                    }
                }
            } );
        }

        /// <summary>
        /// Numbers the assigned clients of each area by row order, 1-based, together with the
        /// area's total. Example: rows A (client), B (empty) and C (client) give A position 1 of 2
        /// and C position 2 of 2. Empty rows get no number and do not count.
        /// </summary>
        public void DeterminePlayAreaNumberForClients()
        {
            _dictionaryLock.ExecuteWithWriteLock( () =>
            {
                foreach( var playArea in _controlsByPlayArea.Keys )
                {
                    var controls = _controlsByPlayArea[playArea];

                    List<Computer> activeClients = new();

                    foreach( var control in controls )
                    {
                        if( control.AssignedClientData != null )
                        {
                            activeClients.Add( control.AssignedClientData.Client );
                        }
                    }

                    var totalNumber = activeClients.Count;

                    for( int clientIndex = 0; clientIndex < totalNumber; ++clientIndex )
                    {
                        activeClients[clientIndex].RegisterPositionInArea( (clientIndex + 1), totalNumber );
                    }
                }
            } );
        }

        /// <summary>
        /// Sets a row's icons from its client's connection and game state, synchronously through
        /// the icon's dispatcher. A disconnected or failed connection shows the offline and crashed
        /// icons. Otherwise, the game state picks the connected, crashed or not-connected icon. The
        /// row is told whether its game is connected to the master.
        /// </summary>
        public void UpdateGameStateLabel( ControlRow controlWrapper )
        {
            controlWrapper.GameStateIcon.Dispatcher?.Invoke( () =>
            {
                // Checked inside the invoke, because the client may have been removed by the time
                // the dispatcher runs this.
                if( controlWrapper.AssignedClientData == null )
                {
                    return;
                }

                if( controlWrapper.AssignedClientData.Client.Client.ConnectionState == BifrostClient.ConnectionStatus.Disconnected ||
                    controlWrapper.AssignedClientData.Client.Client.ConnectionState == BifrostClient.ConnectionStatus.ConnectionFailed )
                {
                    controlWrapper.PcStateIcon.Source = _clientOfflineSource;
                    
                    controlWrapper.GameStateIcon.Visibility = Visibility.Visible;
                    controlWrapper.GameStateIcon.Source = _gameCrashedSource;

                    controlWrapper.HandleGameNotConnectedToGM();
                    
                    return;
                }

                // Reached only when the connection is neither Disconnected nor ConnectionFailed.
                var clientComputer = controlWrapper.AssignedClientData.Client;

                if( clientComputer.CurrentGameState == Computer.GameStates.ConnectedToMasterClient )
                {
                    controlWrapper.GameStateIcon.Source = _gameConnectedToGmSource;
                    controlWrapper.HandleGameConnectedToGM();
                }
                else if( clientComputer.CurrentGameState == Computer.GameStates.Crashed )
                {
                    controlWrapper.GameStateIcon.Source = _gameCrashedSource;
                }
                else
                {
                    controlWrapper.GameStateIcon.Source = _gameNotConnectedToGmSource;
                    controlWrapper.HandleGameNotConnectedToGM();
                }

                // Only Starting has extra handling: the restore button is hidden while the game
                // starts.
                switch( clientComputer.CurrentGameState )
                {
                    case Computer.GameStates.Starting:
                        controlWrapper.RestoreGameButton.Visibility = Visibility.Hidden;
                        break;
                }
            } );
        }

        /// <summary>
        /// Collects connected, assigned computers and sets each one's Player from its row, or null.
        /// The first area in dictionary order with exactly two connected clients puts those two at
        /// the front. Every other connected client follows in row order, without duplicates.
        /// Example: area X with 3 connected and area Y with 2 gives Y's two first, then X's three.
        /// Position numbers are refreshed before returning.
        /// </summary>
        public List<Computer> GetAssignedClients()
        {
            List<Computer> ret = new();
            foreach( var area in _controlsByPlayArea.Keys )
            {
                int activeClientAmount = 0;
                foreach( var control in _controlsByPlayArea[area] )
                {
                    if( control.AssignedClientData != null &&
                        control.AssignedClientData.Client.Client != null &&
                        control.AssignedClientData.Client.Client.ConnectionState == BifrostClient.ConnectionStatus.Connected )
                    {
                        activeClientAmount += 1;
                    }
                }

                // Only the first area with exactly two connected clients is moved to the front.
                // The break stops the search after it.
                if( activeClientAmount == 2 )
                {
                    foreach( var control in _controlsByPlayArea[area] )
                    {
                        if( control.AssignedClientData != null &&
                            control.AssignedClientData.Client.Client != null &&
                            control.AssignedClientData.Client.Client.ConnectionState == BifrostClient.ConnectionStatus.Connected )
                        {
                            Computer pc = control.AssignedClientData.Client;
                            pc.Player = control.AssignedPlayerData?.Player;
                            ret.Add( pc );
                        }
                    }
                    break;
                }
            }
            
            foreach( var control in _assignmentControls )
            {
                if( control.AssignedClientData != null &&
                    control.AssignedClientData.Client.Client != null &&
                    control.AssignedClientData.Client.Client.ConnectionState == BifrostClient.ConnectionStatus.Connected )
                {
                    Computer pc = control.AssignedClientData.Client;
                    pc.Player = control.AssignedPlayerData?.Player;

                    // Skips computers already added by the first pass.
                    if( !ret.Contains( pc ) )
                    {
                        ret.Add( pc );
                    }
                }
            }

            // Also writes each assigned client's position in its area, as a side effect of this
            // getter.
            DeterminePlayAreaNumberForClients();
            
            // returns a list of all assigned computers
            return ret;
        }

        /// <summary>
        /// True when no row holds a client without a player. Rows without a client are ignored, so
        /// an empty grid also gives true.
        /// </summary>
        public bool DoesEveryClientHaveAPlayer()
        {
            bool ret = true;
            foreach( var control in _assignmentControls )
            {
                if( control.AssignedClientData != null &&
                    control.AssignedPlayerData == null )
                {
                    ret = false;
                    break;
                }
            }

            return ret;
        }

        /// <summary>
        /// Under the write lock, frees the row of a disconnected computer before the session
        /// exists. After creation, the row keeps its client, but player editing and restore are
        /// disabled and the icons show the offline state. Computers with no row are only logged.
        /// </summary>
        public void HandleClientDisconnected( Computer disconnectedClient )
        {
            Log.LogInfo( $"Client {disconnectedClient.ComputerName} disconnected!" );
            _dictionaryLock.ExecuteWithWriteLock( () =>
            {
                if( _controlsByPc.ContainsKey( disconnectedClient ) )
                {
                    Log.LogInfo( $"Found associated controls" );
                    
                    var controls = _controlsByPc[disconnectedClient];

                    if( !_hasSessionBeenCreated )
                    {
                        HandleRemoveClient( controls );
                        return;
                    }

                    // The remove-client button is shown so the user can free the slot of the lost
                    // client.
                    controls.RemoveClientButton.Visibility = Visibility.Visible;
                    
                    controls.AddPlayerButton.Visibility = Visibility.Collapsed;
                    controls.ChangeAddPlayerButtonEnabledness( false );
                    
                    controls.RemovePlayerButton.IsEnabled = false;

                    controls.RestoreGameButton.IsEnabled = false;

                    // Nested dispatcher invoke. With the client disconnected, this sets the
                    // offline and crashed icons.
                    UpdateGameStateLabel( controls );

                    controls.AssignedClientData.Client.GameStateChanged.Listener.DeregisterMasterListener( newGameState =>
                    {
                        UpdateGameStateLabel( controls );
                    } );
                }
            } );
        }

        public GameSessionView GetParentView()
        {
            return _parentView;
        }

        /// <summary>
        /// Looks for rows whose client is Disconnected or ConnectionFailed and matches the new
        /// connection by computer name and IP. A matching row takes the new client data, gets its
        /// controls enabled, resubscribes to game state changes and is reported to the parent. The
        /// loop continues after a match, so every matching row is restored. The rows list is read
        /// without the lock.
        /// </summary>
        public void HandleNewClientConnected( GameSessionView.ClientData connectedClientData, GameType currentGame )
        {
            Computer connectedPc = connectedClientData.Client;
            foreach( ControlRow controls in _assignmentControls )
            {
                if( controls.AssignedClientData != null )
                {
                    if( controls.AssignedClientData.Client.Client.ConnectionState == BifrostClient.ConnectionStatus.Disconnected ||
                        controls.AssignedClientData.Client.Client.ConnectionState == BifrostClient.ConnectionStatus.ConnectionFailed )
                    {
                        // Both name and IP must match. The same name on a different IP is not
                        // treated as a reconnection.
                        if( connectedPc.ComputerName == controls.AssignedClientData.Client.ComputerName &&
                            controls.AssignedClientData.Client.ComputerIp.Equals( connectedPc.Client.RemoteIP ) )
                        {
                            Log.LogInfo( "[AssignmentControl] reconnected client detected!" );
                            
                            // The old key is removed first, because _controlsByPc is keyed by the
                            // old Computer object.
                            _dictionaryLock.ExecuteWithWriteLock( () =>
                            {
                                _controlsByPc.Remove( controls.AssignedClientData.Client );
                                
                                //update client ip in data
                                controls.AssignedClientData = connectedClientData;

                                _controlsByPc.Add( connectedPc, controls );
                            } );
                            
                            controls.ChangeAddPlayerButtonEnabledness( true );
                            controls.RemovePlayerButton.IsEnabled = true;

                            controls.RestoreGameButton.IsEnabled = true;

                            // After creation, the row returns to player assignment: add player if
                            // it has none, or remove player before the start.
                            if( _hasSessionBeenCreated )
                            {
                                controls.RemoveClientButton.Visibility = Visibility.Hidden;

                                if( controls.AssignedPlayerData == null )
                                {
                                    controls.AddPlayerButton.Visibility = Visibility.Visible;
                                }
                                else if( !_hasSessionBeenStarted )
                                {
                                    controls.RemovePlayerButton.Visibility = Visibility.Visible;
                                }

                                controls.RestoreGameButton.Visibility = Visibility.Hidden;
                                controls.DeleteClientButton.Visibility = Visibility.Collapsed;
                                controls.GameStateIcon.Visibility = Visibility.Visible;
                            }
                            
                            UpdateGameStateLabel( controls );

                            //register a new listener
                            controls.AssignedClientData.Client.GameStateChanged.Listener.RegisterMasterListener( newGameState =>
                            {
                                UpdateGameStateLabel( controls );
                            } );
                            
                            // Set after UpdateGameStateLabel, so the online icon is what remains.
                            controls.PcStateIcon.Source = _clientOnlineSource;
                            _parentView.HandleReconnectedClient( connectedPc );
                            _parentView.ChangeClientDataVisibility( controls.AssignedClientData, false );
                            _parentView.CheckIfSessionCanBeStarted();
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Returns every row in _assignmentControls to client-assignment mode while keeping client
        /// assignments. Players are removed, client buttons are shown per assignment, collapsed
        /// rows are made visible, saved margins are restored, controls are reactivated, both flags
        /// are cleared and every area header is shown.
        /// </summary>
        public void ResetGuiElements()
        {
            foreach( ControlRow controls in _assignmentControls )
            {
                controls.RemovePlayer( this, _activePlayerNameTextBox );
                
                controls.AddPlayerButton.Visibility = Visibility.Hidden;
                controls.RemovePlayerButton.Visibility = Visibility.Hidden;
                controls.DeleteClientButton.Visibility = Visibility.Hidden;
                
                if( controls.AssignedClientData != null )
                {
                    controls.RemoveClientButton.Visibility = Visibility.Visible;
                }
                else
                {
                    controls.AddClientButton.Visibility = Visibility.Visible;
                }

                controls.ChangeVisibility( Visibility.Visible );

                controls.RestoreGameButton.Visibility = Visibility.Hidden;
                controls.GameStateIcon.Visibility = Visibility.Hidden;

                controls.ChosenPlayerIconLabel.Visibility = Visibility.Hidden;

                // Only rows that HandleCreateSession marked as last have a saved margin. The entry
                // is removed once it has been restored.
                if( _oldBottomMarginByControls.ContainsKey( controls ) )
                {
                    var margin = controls.OuterBorder.Margin;
                    margin.Bottom = _oldBottomMarginByControls[controls];
                    controls.OuterBorder.Margin = margin;
                    _oldBottomMarginByControls.Remove( controls );
                }

                controls.ReactivateAllControls();
            }

            // The flags are cleared after the row loop, so RemovePlayer above still runs while the
            // session counts as created.
            _hasSessionBeenCreated = false;
            _hasSessionBeenStarted = false;
            
            foreach( var playArea in _controlsByPlayArea.Keys )
            {
                playArea.OuterAreaNameLabel.Visibility = Visibility.Visible;
            }
        }

        /// <summary>
        /// Frees every row whose client is this exact Computer object, compared by reference.
        /// </summary>
        public void TryDeselectClient( Computer pc )
        {
            Log.LogInfo( $"Checking if client {pc.ComputerName} has to be deselected" );
            foreach( ControlRow control in _assignmentControls )
            {
                if( control.AssignedClientData != null && control.AssignedClientData.Client == pc )
                {
                    HandleRemoveClient( control );
                }
            }
        }

        /// <summary>
        /// Hides all remove-player buttons. AddPlayerDataToControl and HandleNewClientConnected
        /// stop showing them while the started flag is set.
        /// </summary>
        public void HandleStartSession()
        {
            _hasSessionBeenStarted = true;

            foreach( ControlRow controls in _assignmentControls )
            {
                controls.RemovePlayerButton.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// BelvoraClient of every row that has both a client and a player, in row order.
        /// </summary>
        public List<BelvoraClient> GetUserClients()
        {
            List<BelvoraClient> ret = new();

            foreach( ControlRow controls in _assignmentControls )
            {
                if( controls.AssignedClientData != null && controls.AssignedPlayerData != null )
                {
                    var clientData = controls.AssignedClientData;
                    var client = clientData.Client;

                    ret.Add( client.BelvoraClient );
                }
            }

            return ret;
        }

        /// <summary>
        /// One PlayerInSession per row with both a client and a player. Each one starts with a
        /// single usage of that row's client from the current UTC time, with the end set to
        /// DateTime.MaxValue.
        /// </summary>
        public List<PlayerInSession> GetInitialPlayerInSessionData()
        {
            List<PlayerInSession> ret = new();

            foreach( ControlRow controls in _assignmentControls )
            {
                if( controls.AssignedClientData != null && controls.AssignedPlayerData != null )
                {
                    var playerData = controls.AssignedPlayerData;

                    List<PlayerClientUsage> usage = new();
                    PlayerClientUsage initialUsage = new PlayerClientUsage()
                        {TimeUsageStart = DateTime.UtcNow, TimeUsageEnd = DateTime.MaxValue, UsedClient = controls.AssignedClientData.Client.BelvoraClient};
                    usage.Add( initialUsage );
                    
                    PlayerInSession playerSessionData = new() {User = playerData.Player, ClientUsage = usage};
                    ret.Add( playerSessionData );
                }
            }

            return ret;
        }

        /// <summary>
        /// Does nothing beyond logging for a computer without a row. For a mapped computer, it
        /// hides that row's restore button under the write lock.
        /// </summary>
        public void HandleGameCrash( Computer pcWithCrash )
        {
            if( _dictionaryLock.ExecuteWithReadLock(() =>
            {
                return !_controlsByPc.ContainsKey(pcWithCrash);
            }))
            {
                Log.LogInfo( "Pc with crash not active" );
                return;
            }

            _dictionaryLock.ExecuteWithWriteLock(() =>
            {
                ControlRow controls = _controlsByPc[pcWithCrash];

                controls.RestoreGameButton.Visibility = Visibility.Hidden; 
                if( !_hasSessionBeenCreated || _hasSessionBeenStarted )
                {
                    if( _hasSessionBeenStarted )
                    {
                        controls.RestoreGameButton.Visibility = Visibility.Hidden;
                    }
                }
            });
        }

        /// <summary>
        /// Closes the add-client window without assigning anything.
        /// </summary>
        public void HandleAddClientWindowCancelled()
        {
            _addClientWindow?.Close();
        }

        /// <summary>
        /// Runs after the add-client window picks a client. The client is assigned through
        /// HandleAddClient and queued with RunningGamesManager to start. The row moves straight to
        /// player assignment and subscribes to game state changes. The parent is then asked to find
        /// a player for it and to check restart or restore.
        /// </summary>
        public void HandleAddClientWindowAddedClient( ControlRow controls, GameSessionView.ClientData clientData )
        {
            HandleAddClient( controls, clientData );
            _addClientWindow?.Close();

            MasterLauncherApp.RunningGamesManager.AddClientToStart( clientData.Client );

            // Hides the remove-client button that HandleAddClient showed, since the session
            // already exists here.
            controls.RemoveClientButton.Visibility = Visibility.Collapsed;
            controls.AddPlayerButton.Visibility = Visibility.Visible;
            controls.ChangeAddPlayerButtonEnabledness( true );
            controls.RemovePlayerButton.IsEnabled = true;

            controls.AssignedClientData.Client.GameStateChanged.Listener.RegisterMasterListener( newGameState =>
            {
                UpdateGameStateLabel( controls );
            } );

            _parentView.FindPlayerForClientLauncher( controls );

            _parentView.CheckIfGameCanBeRestartedOrRestored();
        }

        /// <summary>
        /// Maps each assigned row's player UserID to its client's BelvoraClient, setting pc.Player
        /// from the row first. Dictionary.Add throws if two rows hold the same UserID.
        /// </summary>
        public Dictionary<ulong, BelvoraClient> GetBelvoraClientUserMapping()
        {
            Dictionary<ulong, BelvoraClient> ret = new Dictionary<ulong, BelvoraClient>();

            foreach( ControlRow controls in _assignmentControls )
            {
                if( controls.AssignedClientData != null )
                {
                    Computer pc = controls.AssignedClientData.Client;
                    pc.Player = controls.AssignedPlayerData?.Player;

                    ret.Add( pc.Player.UserID, pc.BelvoraClient );
                }
            }

            return ret;
        }

        /// <summary>
        /// True while the computer holds a row, meaning between HandleAddClient and
        /// HandleRemoveClient.
        /// </summary>
        public bool WasPcAssigned( Computer pc )
        {
            return _dictionaryLock.ExecuteWithReadLock( () =>
            {
                return _controlsByPc.ContainsKey( pc );
            } );
        }

        /// <summary>
        /// No effect after creation. Otherwise, it applies the state to every row's add-client
        /// button.
        /// </summary>
        public void SetAddClientButtonActivity( bool isEnabled )
        {
            if( _hasSessionBeenCreated )
            {
                //The add client buttons are collapsed. No need to set their visibility
                return;
            }

            foreach( ControlRow control in _assignmentControls )
            {
                control.ChangeAddClientButtonEnabledness( isEnabled );
            }
        }

        /// <summary>
        /// After the start, a request to disable is ignored and only enabling goes through.
        /// </summary>
        public void SetAddPlayerButtonActivity( bool isEnabled )
        {
            if( _hasSessionBeenStarted && isEnabled == false )
            {
                //Dont allow to disable this button after sessions started
                return;
            }
            
            foreach( ControlRow control in _assignmentControls )
            {
                control.ChangeAddPlayerButtonEnabledness( isEnabled );
            }
        }

        /// <summary>
        /// Only TwoPlayerArCarousel is limited: any area with more than two assigned clients fails.
        /// Example: 3 clients in one area give false, and 2 give true. Every other game always
        /// passes.
        /// </summary>
        public bool IsClientAssignmentValid( GameType currentGame )
        {
            if( currentGame == GameType.TwoPlayerArCarousel )
            {
                foreach( var controlList in _controlsByPlayArea.Values )
                {
                    int assignedClientsInArea = 0;
                    foreach( var controls in controlList )
                    {
                        if( controls.AssignedClientData != null )
                        {
                            assignedClientsInArea += 1;
                        }
                    }

                    if( assignedClientsInArea > 2 )
                    {
                        return false;
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// True as soon as any area without free roaming has a row with a client. Areas that
        /// support free roaming never count.
        /// </summary>
        public bool DoWeNeedToTeleport()
        {
            foreach( var area in _controlsByPlayArea.Keys )
            {
                if( !area.SupportsFreeRoaming() )
                {
                    foreach( var control in _controlsByPlayArea[area] )
                    {
                        if( control.AssignedClientData != null )
                        {
                            return true;
                        }
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Assigns players to client rows by computer, only before the start. A count mismatch is
        /// logged as a warning, and the method continues. A computer with no entry in playersByPC
        /// is skipped.
        /// </summary>
        public void AddPlayersToClients( Dictionary<Computer, GameSessionView.PlayerData> playersByPC )
        {
            if( _hasSessionBeenStarted )
            {
                return;
            }
            
            if( playersByPC.Count != _controlsByPc.Count )
            {
                Log.LogWarning( "The number of players does not match the number of connected clients!" );
            }

            int playerIndex = 0;
            _dictionaryLock.ExecuteWithWriteLock( () =>
            {
                // Enumeration follows dictionary order, not the row order on screen; each pc is
                // looked up in playersByPC by key, and a pc without an entry there is skipped.
                foreach( var pc in _controlsByPc.Keys )
                {
                    // Stops once as many players have been placed as playersByPC holds. Example: 2
                    // entries and 3 assigned computers stop after the second assignment.
                    if( playerIndex >= playersByPC.Count )
                    {
                        return;
                    }

                    ControlRow controlCell = _controlsByPc[pc];
                    if( !playersByPC.TryGetValue( pc, out GameSessionView.PlayerData playerData ) )
                    {
                        continue;
                    }
                    playerIndex++;

                    // AddPlayerDataToControl runs inside the write lock and calls into the parent
                    // view for each assigned row.
                    AddPlayerDataToControl( controlCell, playerData );
                }
            } );
        }
    }
}
