/*
 * Shows a dialog that lists unassigned players, one button per grid row, and lets the user pick
 * one to hand to the game session view for a given control row. FillPlayerGrid builds the buttons
 * and keeps two dictionaries that map button to player and player to button. A click can then find
 * its player, and the previously selected button can be reset. Selecting a player swaps brushes
 * and label colours so only the latest choice looks selected, then reveals the add button. Adding
 * calls AssignUnassignedPlayer and closes the dialog; cancel closes without assigning anyone.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using ZalvaNor.Util;
using LauncherApp.Views.MainViewControls;
// ReSharper disable PossibleNullReferenceException

namespace MasterLauncher.Views.MainViewControls.GameSessionViews
{
    public partial class ChooseUnassignedPlayerWindow
    {
        /// <summary>
        /// Null until the first player button is clicked; afterwards it is the player whose button
        /// shows the selected brush.
        /// </summary>
        private GameSessionView.PlayerData _lastSelectedPlayer;

        /// <summary>
        /// Filled together with the reverse map below, one entry per created button, so lookups in
        /// either direction succeed for any button in the grid.
        /// </summary>
        private readonly Dictionary<Button, GameSessionView.PlayerData> _playerDataByButton = new Dictionary<Button,GameSessionView.PlayerData>();

        private readonly Dictionary<GameSessionView.PlayerData, Button> _buttonByPlayerData = new Dictionary<GameSessionView.PlayerData,Button>();

        private GameSessionView _gameSessionView;

        private ControlRow _controlRow;

        private ImageBrush _playerButtonNotSelectedBrush;
        private ImageBrush _playerButtonSelectedBrush;

        public ChooseUnassignedPlayerWindow(GameSessionView gameSessionView, ControlRow controlRow,
            List<GameSessionView.PlayerData> unassignedPlayers, ImageBrush playerButtonNotSelectedBrush, ImageBrush playerButtonSelectedBrush)
        {
            _gameSessionView = gameSessionView;
            _controlRow = controlRow;

            _playerButtonNotSelectedBrush = playerButtonNotSelectedBrush;
            _playerButtonSelectedBrush = playerButtonSelectedBrush;

            // Must run before FillPlayerGrid because PlayerGrid only exists once the XAML has been
            // loaded.
            InitializeComponent();

            FillPlayerGrid(unassignedPlayers);
        }

        private void FillPlayerGrid(List<GameSessionView.PlayerData> unassignedPlayers)
        {
            Log.LogInfo($"[ChooseUnassignedPlayerWindow] {unassignedPlayers.Count} players could be added");
            foreach (var player in unassignedPlayers)
            {
                // Add new row to grid
                var newRow = new RowDefinition();
                PlayerGrid.RowDefinitions.Add(newRow);
                // The row just added is the last one, so for the third player the count is 3 and
                // the button goes into row 2.
                var rowIndex = PlayerGrid.RowDefinitions.Count - 1;
                
                // Add player button to new row
                var playerButton = new Button()
                {
                    Content = player.Player.UserName,
                    Width = 150,
                    Height = 50,
                    Style = Application.Current.FindResource("TransparentButton") as System.Windows.Style,
                    Background = _playerButtonNotSelectedBrush
                };

                var label = new Label()
                {
                    Content = player.Player.UserName,
                    VerticalAlignment = VerticalAlignment.Center,
                    Foreground = Brushes.Black
                };
                // The label replaces the plain string content set above, so the click handler can
                // cast Content to Label and recolour its text.
                playerButton.Content = label;

                playerButton.Click += OnSelectPlayerButtonClicked;

                playerButton.SetValue(Grid.RowProperty, rowIndex);

                PlayerGrid.Children.Add(playerButton);

                // Update our storages
                _playerDataByButton.Add(playerButton, player);
                // Dictionary.Add throws if the same player appears twice in the list.
                _buttonByPlayerData.Add(player, playerButton);
            }
        }

        private void OnSelectPlayerButtonClicked(object sender, RoutedEventArgs e)
        {
            var selectedButton = sender as Button;

            if (selectedButton == null)
            {
                Log.LogWarning($"[ChooseUnassignedPlayerWindow] Problem with parsing the button!");
                return;
            }

            if (_lastSelectedPlayer != null)
            {
                // Restores the unselected brush and black text on the previous choice before
                // marking the new one.
                _buttonByPlayerData[_lastSelectedPlayer].Background = _playerButtonNotSelectedBrush;
                ((Label)_buttonByPlayerData[_lastSelectedPlayer].Content).Foreground = Brushes.Black;
            }

            _lastSelectedPlayer = _playerDataByButton[selectedButton];

            selectedButton.Background = _playerButtonSelectedBrush;
            ((Label)_buttonByPlayerData[_lastSelectedPlayer].Content).Foreground = Brushes.White;

            AddPlayerButton.Visibility = Visibility.Visible;
        }

        private void AddPlayerButton_OnClick(object sender, RoutedEventArgs e)
        {
            _gameSessionView.AssignUnassignedPlayer(_controlRow, _lastSelectedPlayer);

            // Cleared before closing, so the window keeps no selection after the player has been
            // handed over.
            _lastSelectedPlayer = null;
            this.Close();
        }

        private void Cancel_OnClick(object sender, RoutedEventArgs e)
        {
            this.Close();
        }
    }
}
