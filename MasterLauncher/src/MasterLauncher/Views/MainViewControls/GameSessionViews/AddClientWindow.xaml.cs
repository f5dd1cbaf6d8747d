/*
 * Shows a window listing the clients that may join the current game session. From the given list
 * it keeps only clients that are Connected and whose game version the GameHandler reports as
 * UpToDate, and gives each one a button in its own grid row. Two dictionaries link each button and
 * its ClientData both ways, so a click can find its client and the previous selection can be
 * reset. A click makes that button the single selection and shows AddClientButton. Adding hands
 * the selection to the AssignmentControl, and cancelling only notifies it.
 */
using static LauncherApp.Views.MainViewControls.GameSessionView;
using LauncherApp.Views.MainViewControls.GameSessionViews;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using LauncherApp.Logic;
using ZalvaNor.Belvora.Session;
using ZalvaNor.Util;
using ClientData = LauncherApp.Views.MainViewControls.GameSessionView.ClientData;

namespace MasterLauncher.Views.MainViewControls.GameSessionViews
{
    /// <summary>
    /// Interaction logic for AddClientWindow.xaml
    /// </summary>
    public partial class AddClientWindow : Window
    {
        /// <summary>
        /// Button-to-client and client-to-button lookups, filled together in FillClientGrid and
        /// never cleared, so every shown button has an entry in both.
        /// </summary>
        private Dictionary<Button, ClientData> _clientDataByButton = new Dictionary<Button, ClientData>();
        private Dictionary<ClientData, Button> _buttonByClientData = new Dictionary<ClientData, Button>();
        /// <summary>
        /// The client whose button has the selected look; null before any click and again after an
        /// add.
        /// </summary>
        private ClientData _lastSelectedClient = null;

        private GameHandler _gameHandler;
        private GameType _currentGame;
        private AssignmentControl _assignmentControl;
        private ControlRow _relevantControls;
        private ImageBrush _clientButtonNotSelectedBrush;
        private ImageBrush _clientButtonSelectedBrush;

        /// <summary>
        /// The AssignmentControl receives the add and cancel callbacks, and relevantControls is
        /// passed back with an added client; the brushes are the unselected and selected looks of a
        /// client button.
        /// </summary>
        public AddClientWindow(AssignmentControl assignmentControl, ControlRow relevantControls, GameHandler gameHandler, GameType currentGame, List<ClientData> availableClients, ImageBrush clientButtonNotSelectedBrush, ImageBrush clientButtonSelectedBrush)
        {
            this._assignmentControl = assignmentControl;
            this._relevantControls = relevantControls;

            this._gameHandler = gameHandler;
            this._currentGame = currentGame;
            this._clientButtonNotSelectedBrush = clientButtonNotSelectedBrush;
            this._clientButtonSelectedBrush = clientButtonSelectedBrush;

            InitializeComponent();
            FillClientGrid(availableClients);
        }

        private void FillClientGrid(List<ClientData> availableClients)
        {
            //import chosen data into window
            Log.LogInfo($"[AddClientWindow] {availableClients.Count} clients could be added");

            foreach (ClientData client in availableClients)
            {
                //only display connected bifrost clients
                if (client.Client.Client.ConnectionState != ZalvaNor.Bifrost.BifrostClient.ConnectionStatus.Connected)
                {
                    Log.LogInfo($"[AddClientWindow] {client} not connected yet!");
                    continue;
                }
                
                // Checked only for connected clients; every state other than UpToDate hides the
                // client.
                var gameState = _gameHandler.GetRelativeVersionState(_currentGame, client.Client);
                //display clients whose version of the game matches the master's
                if (gameState != ZalvaNor.LauncherCore.Logic.Game.GameStates.UpToDate)
                {
                    Log.LogInfo($"[AddClientWindow] {client} has version {gameState}, so it is not shown!");
                    continue;
                }

                //now we have clientdata of a valid client here, add it to list
                var rowDefinition = new RowDefinition();
                ClientGrid.RowDefinitions.Add(rowDefinition);
                // The row just added is the last one, so with two clients already shown the new
                // button goes in row index 2.
                var rowIndex = ClientGrid.RowDefinitions.Count-1;

                var button = new Button();
                button.Content = client.Client.ComputerName;
                button.Width = 150;
                button.Height = 50;
                button.Style = Application.Current.FindResource("TransparentButton") as Style;
                button.Background = _clientButtonNotSelectedBrush;

                Label label = new Label();
                label.Content = client.Client.ComputerName;
                label.VerticalAlignment = VerticalAlignment.Center;
                label.Foreground = Brushes.Black;

                // The label replaces the text set above, and the click handlers cast Content back
                // to Label to recolour the text.
                button.Content = label;
                button.Click += OnSelectClientButtonClicked;

                Grid.SetRow(button, rowIndex);
                ClientGrid.Children.Add(button);

                //save in mapping-dictionaries
                _clientDataByButton.Add(button, client);
                // Dictionary.Add throws if the same client appears twice in availableClients.
                _buttonByClientData.Add(client, button);
            }
        }

        private void OnSelectClientButtonClicked(object sender, RoutedEventArgs e)
        {
            Button button = sender as Button;
            if (button == null)
            {
                Log.LogWarning($"[AddClientWindow] Problem with parsing the button!");
                return;
            }

            Button btn = null; 
            //Reset selected button
            if (_lastSelectedClient != null)
            {
                // Restores the unselected look of the previous choice; clicking the selected
                // button again resets it here and sets it again below.
                btn = _buttonByClientData[_lastSelectedClient];
                btn.Background = _clientButtonNotSelectedBrush;
                var label = btn.Content as Label;
                label.Foreground = Brushes.Black;
            }
            //Set newly selected button
            _lastSelectedClient = _clientDataByButton[button];

            btn = _buttonByClientData[_lastSelectedClient];
            btn.Background = _clientButtonSelectedBrush;
            var label2 = btn.Content as Label;
            label2.Foreground = Brushes.White;

            // Shown only here, so adding is offered only once a client is selected.
            AddClientButton.Visibility = Visibility.Visible;
        }

        private void AddClientButton_OnClick(object sender, RoutedEventArgs e)
        {
            // The added client keeps its button in the grid, so it can be selected and added
            // again.
            _assignmentControl.HandleAddClientWindowAddedClient(_relevantControls, _lastSelectedClient);
            // The window does not close here; the selection is cleared and the last button gets
            // its unselected look back.
            var btn = _buttonByClientData[_lastSelectedClient];
            btn.Background = _clientButtonNotSelectedBrush;
            var label = btn.Content as Label;
            label.Foreground = Brushes.Black;
            AddClientButton.Visibility = Visibility.Hidden;
            _lastSelectedClient = null;
        }

        private void Cancel_OnClick(object sender, RoutedEventArgs e)
        {
            // Only notifies the AssignmentControl; nothing here closes the window or clears the
            // selection.
            _assignmentControl.HandleAddClientWindowCancelled();
        }
    }
}
