/*
 * Edits the list of play areas as a draft. Rows are built from a copy of
 * MasterLauncherApp.SavedPlayAreas, and additions, renames and deletions change only that copy, a
 * list of new unsaved areas, a list of deleted areas and each area's Temp values. A row's buttons
 * and name box map back to their PlayArea through two dictionaries, and one area at a time is
 * shown in a PlayAreaDetails control. Saving merges new areas into the saved list, commits Temp
 * values, hands the lists to MasterLauncherApp, writes the serialized list to the play area file
 * and returns to the main view. Cancelling restores rows, lists and Temp values to the last saved
 * state.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.IO;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using ZalvaNor.YggBifrost.Networking;
using MasterLauncher.Views.MainViewControls.GameSessionViews;
using ZalvaNor.Belvora.Session;
using LauncherApp;
using System.Linq;
using ZalvaNor.Serialization;
using LauncherApp.Logic;
using static LauncherApp.Views.MainViewControls.GameSessionView;
using ZalvaNor.Util;

namespace MasterLauncher.Views.PlayAreaViews
{
    /// <summary>
    /// Interaction logic for PlayAreaView.xaml
    /// </summary>
    public partial class PlayAreaView : UserControl
    {
        private PathFinder _pathFinder;
        /// <summary>
        /// Fetched once from the shared SerializerManager and passed to
        /// PlayArea.SerializePlayAreaList on save.
        /// </summary>
        private Serializer<string> _stringSerializer;
        private Serializer<byte> _byteSerializer;
        private Serializer<bool> _boolSerializer;
        /// <summary>
        /// A copy of the shared MasterLauncherApp.SavedPlayAreas, so removals and additions here
        /// reach that shared list only on save.
        /// </summary>
        private List<PlayArea> _savedAreas = new List<PlayArea>();
        /// <summary>
        /// Areas added since the last save or cancel; they join _savedAreas only on save.
        /// </summary>
        private List<PlayArea> _unsavedAreas = new List<PlayArea>();
        /// <summary>
        /// Areas deleted since the last save or cancel, from either list; their rows are only
        /// collapsed, so a cancel can show them again.
        /// </summary>
        private List<PlayArea> _deletedAreas = new List<PlayArea>();
        /// <summary>
        /// The name box currently in edit mode, or null; at most one box is edited at a time, and
        /// SavePlayAreaNameChange needs it set.
        /// </summary>
        private TextBox _lastSelectedBox;
        /// <summary>
        /// A row's name, edit and delete buttons all map to the same area; rows are never removed
        /// from the grid, so entries for deleted or discarded areas stay.
        /// </summary>
        private Dictionary<Button, PlayArea> _playAreaByButton = new Dictionary<Button, PlayArea>();
        private Dictionary<TextBox, PlayArea> _playAreaByTextBox = new Dictionary<TextBox, PlayArea>();
        private PlayArea _currentlyShownArea;
        private List<VersionInformation> _gameData;
        /// <summary>
        /// Normal, hover and disabled images of the add button, swapped in as new Image contents.
        /// </summary>
        ImageSource _addPlayAreaSource;
        ImageSource _addPlayAreaHoverSource;
        ImageSource _addPlayAreaDisabledSource;
        /// <summary>
        /// Caps saved plus unsaved areas; deleted areas do not count.
        /// </summary>
        private const int PLAY_AREA_LIMIT = 12;

        public PlayAreaView(List<VersionInformation> gameData)
        {
            _gameData = gameData;
            
            _pathFinder = MasterLauncherApp.PathFinder;
            _stringSerializer = MasterLauncherApp.SerializerManager.GetSerializer<string>();
            _byteSerializer = MasterLauncherApp.SerializerManager.GetSerializer<byte>();
            _boolSerializer = MasterLauncherApp.SerializerManager.GetSerializer<bool>();
            
            InitializeComponent();
            LoadGuiImages();
            // The copy of the saved areas must exist before rows are built from it.
            LoadPredefinedPlayAreas();
            FillAreaListWithSavedAreas();
        }

        private void LoadGuiImages()
        {
            _addPlayAreaSource = new BitmapImage(new Uri(@"pack://application:,,,/images/Btn_AddClient_NotSelected.png"));
            _addPlayAreaHoverSource = new BitmapImage(new Uri(@"pack://application:,,,/images/Btn_AddClient_Selected.png"));
            _addPlayAreaDisabledSource = new BitmapImage(new Uri(@"pack://application:,,,/images/Btn_AddClient_Disabled.png"));
        }

        private void LoadPredefinedPlayAreas()
        {
            // A copy, so a cancel leaves MasterLauncherApp's list as it was.
            _savedAreas = new List<PlayArea>(MasterLauncherApp.SavedPlayAreas);
        }

        private void FillAreaListWithSavedAreas()
        {
            // Only the first area's details are shown; with no saved areas the details pane stays
            // empty.
            bool firstArea = true;
            foreach (var area in _savedAreas)
            {
                AddGuiElementsForArea(area);
                //Show first area immediately
                if(firstArea == true)
                {
                    ShowAreaDetails(area);
                    firstArea = false;
                }
            }
        }

        private void AddGuiElementsForArea(PlayArea area)
        {
            var rowDefinition = new RowDefinition() { Height = GridLength.Auto };
            PlayAreaListGrid.RowDefinitions.Add(rowDefinition);
            var rowIndex = PlayAreaListGrid.RowDefinitions.Count - 1;
            
            PlayAreaControlRow row = new PlayAreaControlRow(this);
            row.AreaNameTextBlock.Text = area.TempPlayAreaName;
            row.AreaNameBox.Text = area.TempPlayAreaName;
            
            //Play area is deselected by default
            row.DeselectPlayArea();

            ContentControl content = new ContentControl();
            content.Content = row;
            Grid.SetRow(content, rowIndex);
            PlayAreaListGrid.Children.Add(content);

            _playAreaByButton.Add(row.AreaNameButton, area);
            _playAreaByButton.Add(row.EditNameButton, area);
            _playAreaByButton.Add(row.DeleteAreaButton, area);
            _playAreaByTextBox.Add(row.AreaNameBox, area);

            // The area keeps its row, so later handlers reach the row's controls through
            // area.Controls.
            area.Controls = row;
        }
        
        public void HandlePlayAreaNameInput(object sender, KeyEventArgs e)
        {
            TextBox editedNameBox = sender as TextBox;
            if (editedNameBox == null)
            {
                Log.LogInfo($"Problem with parsing the textbox!");
                return;
            }
            if (_lastSelectedBox == null)
            {
                Log.LogInfo($"[AssignmentControl] _activeBox not set!");
                return;
            }
            // Key events from any box other than the one in edit mode are ignored.
            if (editedNameBox != _lastSelectedBox)
            {
                Log.LogInfo($"[AssignmentControl] unexpected box changed!");
                return;
            }

            //We are only interested in enter key events
            if (e.Key != Key.Enter)
                return;

            SavePlayAreaNameChange();
        }

        public void SavePlayAreaNameChange()
        {
            var area = _playAreaByTextBox[_lastSelectedBox];
            // Only the Temp name changes; the saved name stays until the configuration is saved.
            area.TempPlayAreaName = _lastSelectedBox.Text;

            area.Controls.AreaNameBox.Visibility = Visibility.Collapsed;
            area.Controls.SaveNameButton.Visibility = Visibility.Collapsed;
                    
            area.Controls.EditNameButton.Visibility = Visibility.Visible;
            area.Controls.AreaNameButton.Visibility = Visibility.Visible;
            area.Controls.AreaNameTextBlock.Visibility = Visibility.Visible;
            

            // Ends edit mode, so a further Enter in this box is ignored by
            // HandlePlayAreaNameInput.
            _lastSelectedBox = null;
        }

        public void HandleDeleteAreaClicked(object sender, RoutedEventArgs e)
        {
            Button button = sender as Button;
            if (button == null)
            {
                Log.LogInfo($"Problem with parsing the button!");
                return;
            }

            PlayArea area = _playAreaByButton[button];

            // Collapsed rather than removed, so a cancel can show the row again if the area was
            // saved.
            area.Controls.AreaGrid.Visibility = Visibility.Collapsed;
            if (_currentlyShownArea == area)
            {
                PlayAreaDetailsContentControl.Content = null;
                _currentlyShownArea = null;
            }
            
            if (_savedAreas.Contains(area))
            {
                _savedAreas.Remove(area);
            }

            if (_unsavedAreas.Contains(area))
            {
                _unsavedAreas.Remove(area);
            }
            // Added even for an area that was never saved, so a cancel checks each entry against
            // the saved list.
            _deletedAreas.Add(area);
            
            //If there are less playareas than the limit, we can let users add more
            if (_unsavedAreas.Count + _savedAreas.Count < PLAY_AREA_LIMIT)
            {
                ChangeAddPlayAreaButtonEnabledness(true);
            }
        }

        public void HandleEditAreaNameClicked(object sender, RoutedEventArgs e)
        {
            Button button = sender as Button;
            if (button == null)
            {
                Log.LogInfo($"Problem with parsing the button!");
                return;
            }

            PlayArea area = _playAreaByButton[button];
            TextBox targetNameBox = area.Controls.AreaNameBox;

            // Taken before the save below clears _lastSelectedBox: clicking the edit button of the
            // box being edited commits and leaves edit mode, while another area's edit button
            // commits the open name first and then opens this one.
            var isSameBoxClickedAgain = targetNameBox == _lastSelectedBox;
            if (_lastSelectedBox != null)
            {
                SavePlayAreaNameChange();
            }

            if (isSameBoxClickedAgain)
                return;

            _lastSelectedBox = targetNameBox;

            area.Controls.AreaNameBox.Visibility = Visibility.Visible;
            // Focus lets typing and Enter go straight into the box.
            area.Controls.AreaNameBox.Focus();

            area.Controls.AreaNameButton.Visibility = Visibility.Hidden;
            area.Controls.AreaNameTextBlock.Visibility = Visibility.Hidden;
        }

        public void HandleShowAreaDetailsButtonClicked(object sender, RoutedEventArgs e)
        {
            Button button = sender as Button;
            if (button == null)
            {
                Log.LogInfo($"Problem with parsing the button!");
                return;
            }

            PlayArea area = _playAreaByButton[button];
            ShowAreaDetails(area);
        }

        private void ShowAreaDetails(PlayArea targetArea)
        {
            // A new details control is built on every call and replaces the previous one.
            PlayAreaDetails areaDetailsControl = new PlayAreaDetails(this, targetArea, _gameData);

            PlayAreaDetailsContentControl.Content = areaDetailsControl;
            
            // Null on the first call and after the shown area was deleted, so no row needs
            // deselecting then.
            _currentlyShownArea?.Controls.DeselectPlayArea();

            targetArea.Controls.SelectPlayArea();
            _currentlyShownArea = targetArea;
        }

        public void HandleSaveConfigButtonClicked(object sender, RoutedEventArgs e)
        { 
            //Add unsaved areas to persistent areas before saving
            _savedAreas.AddRange(_unsavedAreas);
            // Cleared so a later save does not add the same areas twice.
            _unsavedAreas.Clear();

            //Save changes for all areas
            foreach (PlayArea area in _savedAreas)
            {
                // Commits the Temp values of every kept area, including renames made in this view.
                area.SaveTemporaryChanges();
            }

            // Copies are handed over, so later edits here do not change the shared lists;
            // DeletedPlayAreas is replaced by this session's deletions, not added to.
            MasterLauncherApp.DeletedPlayAreas = new List<PlayArea>(_deletedAreas);
            _deletedAreas.Clear();
            MasterLauncherApp.SavedPlayAreas = new List<PlayArea>(_savedAreas);

            // The shared lists are already updated at this point, so an exception while writing
            // leaves them updated.
            var areaBytes = PlayArea.SerializePlayAreaList(_savedAreas, _stringSerializer, _byteSerializer, _boolSerializer);
            
            //Save play areas
            using (FileStream stream = new FileStream(_pathFinder.PlayAreaFilePath, FileMode.Create,
                FileAccess.Write))
            {
                // FileMode.Create replaces any existing file, so it holds only the current list.
                stream.Write(areaBytes, 0, areaBytes.Length);
                stream.Close();
            }

            ShowLastView();
        }

        public void HandleCancelConfigButtonClicked(object sender, RoutedEventArgs e)
        {
            // Discarded edits are reverted: the rows follow the last saved list again, and the Temp
            // values get the saved values back.
            foreach (PlayArea area in _deletedAreas.Concat(_unsavedAreas))
            {
                // Example: delete a saved area A and add an area B, then cancel; A's row shows
                // again and B's stays collapsed.
                area.Controls.AreaGrid.Visibility = MasterLauncherApp.SavedPlayAreas.Contains(area) ? Visibility.Visible : Visibility.Collapsed;
            }
            _savedAreas = new List<PlayArea>(MasterLauncherApp.SavedPlayAreas);
            _unsavedAreas.Clear();
            _deletedAreas.Clear();
            foreach (PlayArea area in _savedAreas)
            {
                // Drops edits by copying each saved value back into its Temp value.
                area.TempPlayAreaName = area.GetSavedPlayAreaName();
                area.TempPlayerLimit = area.GetSavedPlayerLimit();
                area.TempIsFreeRoamingArea = area.SupportsFreeRoaming();
            }
            // Counts only saved areas, because the unsaved ones were just discarded.
            ChangeAddPlayAreaButtonEnabledness(_savedAreas.Count < PLAY_AREA_LIMIT);
            // The details control reads the Temp values when built, so it is built again.
            if (_currentlyShownArea != null && _savedAreas.Contains(_currentlyShownArea))
            {
                ShowAreaDetails(_currentlyShownArea);
            }
            ShowLastView();
        }

        private void ShowLastView()
        {
            MasterLauncherApp.LauncherWindow.RestoreMainView();
        }

        private void AddPlayAreaButton_OnClick(object sender, RoutedEventArgs e)
        {
            // The new area is not shown in the details pane until its row is clicked.
            var playArea = new PlayArea("Playarea", 2, true);
            _unsavedAreas.Add(playArea);

            AddGuiElementsForArea(playArea);
            //If we go over the playarea limit, the button should be disabled
            if (_unsavedAreas.Count + _savedAreas.Count >= PLAY_AREA_LIMIT)
            {
                ChangeAddPlayAreaButtonEnabledness(false);
            }
        }

        private void ChangeAddPlayAreaButtonEnabledness(bool isEnabled)
        {
            // Dispatcher.Invoke runs the change on the button's UI thread and waits for it.
            AddPlayAreaButton.Dispatcher.Invoke(() =>
            {
                AddPlayAreaButton.IsEnabled = isEnabled;
                if (isEnabled)
                {
                    AddPlayAreaButton.Content = new Image() { Source = _addPlayAreaSource};
                }
                else
                {
                    AddPlayAreaButton.Content = new Image() { Source = _addPlayAreaDisabledSource };
                }
            });
        }

        private void AddPlayAreaButton_OnMouseEnter(object sender, MouseEventArgs e)
        {
            // A disabled button keeps its disabled image instead of the hover image.
            if (AddPlayAreaButton.IsEnabled == false)
                return;

            AddPlayAreaButton.Content = new Image() { Source = _addPlayAreaHoverSource };
        }

        private void AddPlayAreaButton_OnMouseLeave(object sender, MouseEventArgs e)
        {
            // Leaving a disabled button must not put back the enabled image.
            if (AddPlayAreaButton.IsEnabled == false)
                return;

            AddPlayAreaButton.Content = new Image() { Source = _addPlayAreaSource };
        }

        public void HandleSaveRenameButtonClicked()
        {
            // Commits the rename as Enter in the name box does; _lastSelectedBox must be set.
            SavePlayAreaNameChange();
        }
    }
}
