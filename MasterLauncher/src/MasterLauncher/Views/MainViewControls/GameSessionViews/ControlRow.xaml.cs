using ZalvaNor.Util;
using static LauncherApp.Logic.Computer;
using LauncherApp.Views.MainViewControls;
using LauncherApp.Views.MainViewControls.GameSessionViews;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using static LauncherApp.Views.MainViewControls.GameSessionView;

namespace MasterLauncher.Views.MainViewControls.GameSessionViews
{
    public partial class ControlRow
    {
        /// <summary>
        /// Shown while no computer is assigned to the row.
        /// </summary>
        public const string LABEL_WITHOUT_CONTENT = "Free client slot";
        /// <summary>
        /// Extra bottom space (20) after the last row of an area, replacing the default bottom
        /// margin of 5 from the XAML.
        /// </summary>
        public const int BOTTOM_MARGIN_OFFSET_FOR_LAST_ROW = 20;

        private GameSessionView _parentView;

        private AssignmentControl _assignmentControl;

        /// <summary>
        /// A row holds at most one computer and one player; both fields are null while the slot is
        /// free.
        /// </summary>
        private bool _hasSessionBeenCreated;

        public ClientData AssignedClientData = null;
        public PlayerData AssignedPlayerData = null;

        private ImageSource _addClientButtonSource;
        private ImageSource _addClientButtonDisabledSource;
        private ImageSource _addClientButtonHoverSource;

        private ImageSource _removeClientButtonSource;
        private ImageSource _removeClientButtonHoverSource;

        private ImageSource _addPlayerButtonSource;
        private ImageSource _addPlayerButtonHoverSource;
        private ImageSource _addPlayerButtonDisabledSource;

        private ImageSource _removePlayerButtonSource;
        private ImageSource _removePlayerButtonHoverSource;

        private bool _isGameConnected = false;

        public ControlRow(AssignmentControl assignmentControl, GameSessionView parentView, ImageSource addClientButtonSource, ImageSource addClientButtonDisabledSource, ImageSource addClientButtonHoverSource, bool isLastControlForArea)
        {
            _assignmentControl = assignmentControl;
            _parentView = parentView;

            _addClientButtonSource = addClientButtonSource;
            _addClientButtonDisabledSource = addClientButtonDisabledSource;
            _addClientButtonHoverSource = addClientButtonHoverSource;
            
            InitializeComponent();

            // Must run after InitializeComponent and before any hover or enable handler swaps
            // images, or those handlers would show null sources.
            LoadGuiImages();

            // Change the bottom margin if this is the last row displayed for a specific area
            if (isLastControlForArea)
            {
                // Thickness is a struct, so the margin is copied, changed and written back;
                // changing OuterBorder.Margin.Bottom directly would not compile.
                var margin = OuterBorder.Margin;
                margin.Bottom = BOTTOM_MARGIN_OFFSET_FOR_LAST_ROW;
                OuterBorder.Margin = margin;
            }

            ClientNameLabel.Text = LABEL_WITHOUT_CONTENT;
        }

        private void LoadGuiImages()
        {
            _addPlayerButtonSource = Application.Current.FindResource("Icon_Player_AddPlayer_UpdatedDrawingImage") as ImageSource;
            _addPlayerButtonHoverSource = Application.Current.FindResource("Icon_Player_AddPlayer_Mouseover_UpdatedDrawingImage") as ImageSource;
            _addPlayerButtonDisabledSource = Application.Current.FindResource("Icon_Player_GreyOutline_UpdatedDrawingImage") as ImageSource;

            _removePlayerButtonSource = Application.Current.FindResource("Icon_Player_RemovePlayer_UpdatedDrawingImage") as ImageSource;
            _removePlayerButtonHoverSource = Application.Current.FindResource("Icon_Player_RemovePlayer_Mouseover_UpdatedDrawingImage") as ImageSource;

            _removeClientButtonSource = Application.Current.FindResource("Btn_Session_RemoveClient_UpdatedDrawingImage") as ImageSource;
            _removeClientButtonHoverSource = Application.Current.FindResource("Btn_Session_RemoveClient_Clicked_UpdatedDrawingImage") as ImageSource;
        }

        private void AddClientButton_OnClick(object sender, RoutedEventArgs e)
        {
            // Propagate event to GameSessionView
            this._assignmentControl.OnAssignClientButtonClicked(sender, e);
        }

        /// <summary>
        /// Uses the same handler as adding a client; the assignment control tells the two apart by
        /// sender.
        /// </summary>
        private void RemoveClientButton_OnClick(object sender, RoutedEventArgs e)
        {
            // Hide the chosen player icon (the preview of the chosen player)
            ChosenPlayerIconLabel.Visibility = System.Windows.Visibility.Hidden;
            // Propagate event to GameSessionView
            this._assignmentControl.OnAssignClientButtonClicked(sender, e);
        }

        private void AddPlayerButton_OnClick(object sender, RoutedEventArgs e)
        {
            // Propagate event to GameSessionView
            _parentView.OnAssignPlayerButtonClicked(sender);
        }

        /// <summary>
        /// Uses the same parent handler as adding a player; the parent tells the two apart by
        /// sender.
        /// </summary>
        private void RemovePlayerButton_OnClick(object sender, RoutedEventArgs e)
        {
            // Hide the chosen player icon (the preview of the chosen player)
            ChosenPlayerIconLabel.Visibility = System.Windows.Visibility.Hidden;

            // Propagate event to GameSessionView
            this._parentView.OnAssignPlayerButtonClicked(sender);
        }

        private void DeleteClientButton_OnClick(object sender, RoutedEventArgs e)
        {
            // Hide the chosen player icon (the preview of the chosen player)
            ChosenPlayerIconLabel.Visibility = System.Windows.Visibility.Hidden;

            // Propgate event to GameSessionView
            _assignmentControl.OnDeleteClientClicked(sender, e);
        }

        /// <summary>
        /// Does nothing to the player when none is assigned, but always clears the completion
        /// border.
        /// </summary>
        public void RemovePlayer(AssignmentControl assignmentView, TextBox activeTextBox)
        {
            if(AssignedPlayerData != null)
            {
                // Remove the 'remove player button' (not needed anymore)
                RemovePlayerButton.Visibility = System.Windows.Visibility.Hidden;
                // Bring the 'add player button' back into the center
                AddPlayerButton.Visibility = System.Windows.Visibility.Visible;
                // Display the enabled 'add player button'
                ChangeAddPlayerButtonEnabledness(true);
                // Hide the player name box
                PlayerNameBox.Visibility = System.Windows.Visibility.Collapsed;

                // Check if the last changes can be saved in the name box
                if (activeTextBox == PlayerNameBox)
                {
                    // Pending edits in the name box are saved before the player is handed back,
                    // while it is still assigned to this row.
                    assignmentView.SaveUserChanges();
                }
                // Set the old player again visible in the player menu
                assignmentView.GetParentView().ChangePlayerDataVisibility(AssignedPlayerData, true);
                // Handover the player so that it can be added elsewhere
                assignmentView.GetParentView().HandleUnassignedPlayer(AssignedPlayerData);
                // Deregister the master listener
                AssignedClientData?.Client.GameStateChanged.Listener.DeregisterMasterListener((newGameState) => assignmentView.UpdateGameStateLabel(this));
                // Reset the player data, cause there is no player assigned to this control row anymore
                AssignedPlayerData = null;
            }

            // Update the border thickness ...
            DisplayCompletionState(false);
        }

        /// <summary>
        /// Turns every control in the row back on, including the add buttons' enabled images.
        /// </summary>
        public void ReactivateAllControls()
        {
            // Enable the 'add client button'
            ChangeAddClientButtonEnabledness(true);

            // Enable the 'remove client' button
            RemoveClientButton.IsEnabled = true;

            // Enable the client name label
            ClientNameLabel.IsEnabled = true;

            // Enable the 'delete client from list' button
            DeleteClientButton.IsEnabled = true;

            // Enable the 'add player' button
            ChangeAddPlayerButtonEnabledness(true);

            // Enable the 'remove player' button
            RemovePlayerButton.IsEnabled = true;

            // Enable the 'player name' box
            PlayerNameBox.IsEnabled = true;

            // Enable the 'restore game' button
            RestoreGameButton.IsEnabled = true;
        }
        
        public void ChangeVisibility(Visibility targetVisibility)
        {
            OuterBorder.Visibility = targetVisibility;
        }

        private void PlayerNameBox_OnKeyDown(object sender, KeyEventArgs e)
        {
            _assignmentControl.OnPlayerNameChanged(sender, e);
        }

        private void AddClientButton_OnMouseEnter(object sender, MouseEventArgs e)
        {
            // Change the content to the hover button of the row
            AddClientButton.Content = new Image { Source = _addClientButtonHoverSource };
        }

        private void AddClientButton_OnMouseLeave(object sender, MouseEventArgs e)
        {
            // Change the content to the default button (Plus button) of the row
            AddClientButton.Content = new Image { Source = _addClientButtonSource };
        }

        /// <summary>
        /// The enabled state and the image are set together so a disabled button never shows the
        /// active plus.
        /// </summary>
        public void ChangeAddClientButtonEnabledness(bool isEnabled)
        {
            AddClientButton.IsEnabled = isEnabled;

            if (isEnabled)
            {
                // Change the content to the default button (Plus button) of the row
                AddClientButton.Content = new Image { Source = _addClientButtonSource };
            }
            else
            {
                // Change the content to the disabled button (gray plus) of the row
                AddClientButton.Content = new Image { Source = _addClientButtonDisabledSource };
            }
        }

        public void ChangeAddPlayerButtonEnabledness(bool isEnabled)
        {
            AddPlayerButton.IsEnabled = isEnabled;

            if (isEnabled)
            {
                AddPlayerButton.Content = new Image { Source = _addPlayerButtonSource };
            }
            else
            {
                AddPlayerButton.Content = new Image { Source = _addPlayerButtonDisabledSource };
            }
        }

        private void AddPlayerButton_OnMouseEnter(object sender, MouseEventArgs e)
        {
            AddPlayerButton.Content = new Image { Source = _addPlayerButtonHoverSource };
        }

        private void AddPlayerButton_OnMouseLeave(object sender, MouseEventArgs e)
        {
            AddPlayerButton.Content = new Image { Source = _addPlayerButtonSource };
        }

        /// <summary>
        /// Recursive, so a lock holder can call another locked method on this row without
        /// deadlocking.
        /// </summary>
        private ZalvaNor.Util.SmartReadWriteLock _guiLock = new ZalvaNor.Util.SmartReadWriteLock(LockRecursionPolicy.SupportsRecursion);

        /// <summary>
        /// A row counts as complete only when a player is assigned and the game is connected; this
        /// covers the player side of that check.
        /// </summary>
        public void HandlePlayerAdded()
        {
            _guiLock.ExecuteWithReadLock(() =>
            {
                DisplayCompletionState(_isGameConnected);
            });
        }

        /// <summary>
        /// Writes the flag under the write lock so HandlePlayerAdded never reads it half-updated;
        /// complete only if a player is already assigned.
        /// </summary>
        public void HandleGameConnectedToGM()
        {
            bool isCompleted = false;
            _guiLock.ExecuteWithWriteLock(() =>
            {
                _isGameConnected = true;
                isCompleted = this.AssignedPlayerData != null;
            });
            DisplayCompletionState(isCompleted);
        }

        /// <summary>
        /// Losing the connection always clears completion, whatever the player state.
        /// </summary>
        public void HandleGameNotConnectedToGM()
        {
            _guiLock.ExecuteWithWriteLock(() =>
            {
                _isGameConnected = false;
            });
            DisplayCompletionState(false);
        }

        /// <summary>
        /// Dispatcher.Invoke lets this be called from the game-state handlers off the UI thread; it
        /// blocks until the border is updated.
        /// </summary>
        public void DisplayCompletionState(bool isCompleted)
        {
            this.OuterBorder.Dispatcher.Invoke(() =>
            {
                if (isCompleted)
                {
                    // Complete: a thicker, colored border. Not complete: the default 1-pixel light
                    // gray border.
                    this.OuterBorder.BorderThickness = new Thickness(2);
                    var converter = new BrushConverter();
                    this.OuterBorder.BorderBrush = (Brush)converter.ConvertFrom("#82B2AA");
                }
                else
                {
                    this.OuterBorder.BorderThickness = new Thickness(1);
                    this.OuterBorder.BorderBrush = Brushes.LightGray;
                }
            });
        }
        
        /// <summary>
        /// Leaving the name box saves its contents, just as RemovePlayer does for the active box.
        /// </summary>
        private void PlayerNameBox_OnLostFocus(object sender, RoutedEventArgs e)
        {
            _assignmentControl.SaveUserChanges();
        }

        private void RemovePlayerButton_OnMouseEnter(object sender, MouseEventArgs e)
        {
            RemovePlayerButton.Content = new Image { Source = _removePlayerButtonHoverSource };
        }

        private void RemovePlayerButton_OnMouseLeave(object sender, MouseEventArgs e)
        {
            RemovePlayerButton.Content = new Image { Source = _removePlayerButtonSource };
        }

        private void RemoveClientButton_OnMouseEnter(object sender, MouseEventArgs e)
        {
            RemoveClientButton.Content = new Image { Source = _removeClientButtonHoverSource };
        }

        private void RemoveClientButton_OnMouseLeave(object sender, MouseEventArgs e)
        {
            RemoveClientButton.Content = new Image { Source = _removeClientButtonSource };
        }
    }
}
