/*
 * Shows and edits the game settings kept in the launcher's settings file, and offers a few
 * maintenance actions. When the view is built or shown again, HandleDisplayedToUser reads and
 * parses the file, keeps the result as a snapshot and copies its values into the controls. When
 * the view unloads, unless Cancel cleared _saveChangesOnUnload, the file is read again, the
 * control values are laid over that fresh copy, and an update starts only if the result differs
 * from the snapshot. Other handlers check the IP box, swap button images on hover, run firewall
 * helpers for the launcher and each game executable, and open log files through Explorer.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using ZalvaNor.Firewall.FirewallHelper;
using ZalvaNor.Belvora.Session;
using ZalvaNor.Util;
using ZalvaNor.Settings;
using LauncherApp;
using Samsara.Settings;
using Game = ZalvaNor.Belvora.Session.GameType;
using Path = System.IO.Path;

namespace MasterLauncher.Views.GameSettings
{
    using GameSettings = Samsara.Settings.GameSettings;

    public partial class GameSettingsView : UserControl
    {
        /// <summary>
        /// Snapshot of the file as it was when the view was last shown; SettingsGrid_OnUnloaded
        /// compares the edited settings against it to decide whether anything must be written.
        /// </summary>
        private GameSettings _loadedSettings = null;

        /// <summary>
        /// Normal and hover images for the Save and Cancel buttons, fetched once so the mouse
        /// handlers only swap Content.
        /// </summary>
        private ImageSource _saveSettingsButtonNormal;
        private ImageSource _saveSettingsButtonsHover;
        private ImageSource _cancelSettingsButtonNormal;
        private ImageSource _cancelSettingsButtonHover;

        /// <summary>
        /// Background used to flag an IP text that CheckIpTextBox rejects; valid or empty text gets
        /// white.
        /// </summary>
        private Brush _badIpContentBrush = Brushes.PaleVioletRed;
        /// <summary>
        /// Read by SettingsGrid_OnUnloaded: true keeps the user's edits, false discards them; Save
        /// and Cancel set it before leaving the view.
        /// </summary>
        private bool _saveChangesOnUnload = true;

        public GameSettingsView()
        {
            InitializeComponent();

            LoadImages();
            HandleDisplayedToUser();
        }

        private void LoadImages()
        {
            // FindResource throws if a key is missing, and the as cast yields null if the resource
            // is not an ImageSource, in which case the button shows an empty image on hover.
            _saveSettingsButtonNormal = Application.Current.FindResource("Btn_SaveDrawingImage") as ImageSource;
            _saveSettingsButtonsHover = Application.Current.FindResource("Btn_Save_ClickedDrawingImage") as ImageSource;

            _cancelSettingsButtonNormal = Application.Current.FindResource("Btn_CancelDrawingImage") as ImageSource;
            _cancelSettingsButtonHover = Application.Current.FindResource("Btn_Cancel_ClickedDrawingImage") as ImageSource;
        }

        /// <summary>
        /// Called by the constructor and whenever the view is shown again, so the controls always
        /// start from the current file rather than from earlier, possibly discarded edits.
        /// </summary>
        public void HandleDisplayedToUser()
        {
            // Reset so that a Cancel from an earlier visit does not make the next unload drop
            // changes.
            _saveChangesOnUnload = true;

            try
            {
                GameSettings gameSettings = LoadGameSettings();
                // On a failed load the controls and the snapshot keep whatever they held before;
                // nothing is cleared.
                if (gameSettings == null)
                {
                    Log.LogError("[GameSettingsView.xaml.cs] No game settings loaded!");
                    return;
                }

                _loadedSettings = gameSettings;

                ApplyGameSettings(gameSettings);
            }
            catch (Exception e)
            {
                Log.LogError($"[GameSettingsView.xaml.cs] An error occurred when trying to parse the game settings: {e}");
            }
        }

        /// <summary>
        /// Reads the whole settings file line by line and hands the lines to the parser; any
        /// exception, such as a missing file or a parse error, is logged and turned into null,
        /// which every caller treats as a reason to stop.
        /// </summary>
        private static GameSettings LoadGameSettings()
        {
            try
            {
                string settingsFilePath = MasterLauncherApp.PathFinder.GetPathToSettingsFile();
                List<string> lines = new List<string>();

                using (StreamReader reader = new StreamReader(settingsFilePath))
                {
                    while (!reader.EndOfStream)
                        lines.Add(reader.ReadLine());
                    
                    reader.Close();
                }

                return GameSettingsParser.ParseGameSettings(lines);
            }
            catch (Exception e)
            {
                Log.LogError($"[GameSettingsView.xaml.cs] An error occurred when loading the game settings: {e}");
                return null;
            }
        }

        private void ApplyGameSettings(GameSettings gameSettings)
        {
            // The IP box is checked right away so a bad stored value shows the warning color
            // before the user touches it.
            NetworkIpTextBox.Text = gameSettings.NetworkPowerIP;

            if (CheckIpTextBox())
                NetworkIpTextBox.Background = Brushes.White;
            else
                NetworkIpTextBox.Background = _badIpContentBrush;

            string[] powerPorts = gameSettings.NetworkPowerPorts;
            UpdatePortSelectionState(powerPorts);

            int audioVolume = gameSettings.AudioVolume;

            // A negative volume means no fixed volume: the checkbox is cleared and the slider
            // keeps its prior value. For example 35 checks the box and moves the slider to 35,
            // while -1 clears the box.
            if (audioVolume < 0)
                EnableFixedVolumeCheckbox.IsChecked = false;
            else
            {
                EnableFixedVolumeCheckbox.IsChecked = true;
                FixedVolumeSlider.Value = audioVolume;
            }

            VoiceOverIpCheckbox.IsChecked = gameSettings.UseVoiceOverIp;
            HintsCheckbox.IsChecked = gameSettings.UseHints;
        }

        private bool CheckIpTextBox()
        {
            string text = NetworkIpTextBox.Text;
            if (string.IsNullOrWhiteSpace(text))
                return true;

            string[] split = text.Split(new char[] {'.'});
            if (split.Length != 4)
                return false;

            foreach (string s in split)
            {
                if (!byte.TryParse(s, out byte b))
                    return false;
            }

            return true;
        }

        private void UpdatePortSelectionState(string[] powerPorts)
        {
            // All eight boxes are cleared first so ports missing from the array end up unchecked
            // instead of keeping an old state.
            for (byte i = 0; i < 8; i++)
                ChangePortIsSelectedState(i, false);

            // Entries that do not parse as a byte are skipped, and bytes above 7 match no case in
            // ChangePortIsSelectedState and are ignored; a null array throws here, which
            // HandleDisplayedToUser catches and logs.
            foreach (string s in powerPorts)
            {
                if (byte.TryParse(s, out var portNumber))
                    ChangePortIsSelectedState(portNumber, true);
            }
        }

        /// <summary>
        /// Maps a port number 0 to 7 onto its checkbox; any other number falls through the switch
        /// and changes nothing.
        /// </summary>
        private void ChangePortIsSelectedState(byte portNumber, bool isChecked)
        {
            switch (portNumber)
            {
                case 0:
                    NetworkPowerPort0CheckBox.IsChecked = isChecked;
                    break;
                case 1:
                    NetworkPowerPort1CheckBox.IsChecked = isChecked;
                    break;
                case 2:
                    NetworkPowerPort2CheckBox.IsChecked = isChecked;
                    break;
                case 3:
                    NetworkPowerPort3CheckBox.IsChecked = isChecked;
                    break;
                case 4:
                    NetworkPowerPort4CheckBox.IsChecked = isChecked;
                    break;
                case 5:
                    NetworkPowerPort5CheckBox.IsChecked = isChecked;
                    break;
                case 6:
                    NetworkPowerPort6CheckBox.IsChecked = isChecked;
                    break;
                case 7:
                    NetworkPowerPort7CheckBox.IsChecked = isChecked;
                    break;
            }
        }

        /// <summary>
        /// The slider and its value box are only editable while a fixed volume is chosen, matching
        /// how DetermineChanges ignores the slider when the box is unchecked.
        /// </summary>
        private void EnableFixedVolumeCheckbox_Checked(object sender, RoutedEventArgs e)
        {
            FixedVolumeSlider.IsEnabled = true;
            VolumeSliderValueTextBox.IsEnabled = true;
        }

        private void EnableFixedVolumeCheckbox_OnUnchecked(object sender, RoutedEventArgs e)
        {
            FixedVolumeSlider.IsEnabled = false;
            VolumeSliderValueTextBox.IsEnabled = false;
        }

        /// <summary>
        /// Runs when the view leaves the visual tree, which is where edits are committed; Save and
        /// Cancel only choose the outcome through _saveChangesOnUnload.
        /// </summary>
        private void SettingsGrid_OnUnloaded(object sender, RoutedEventArgs e)
        {
            if (!_saveChangesOnUnload)
            {
                Log.LogInfo("[GameSettingsView.xaml.cs] User requested to discard the changes!");
                return;
            }

            // The file is read again instead of reusing the snapshot, so values this view does not
            // edit are taken from the file as it is now and passed through unchanged.
            GameSettings changesToSet = LoadGameSettings();
            if (changesToSet == null)
            {
                Log.LogError("[GameSettingsView.xaml.cs] No game settings loaded!");
                return;
            }

            DetermineChanges(changesToSet);

            string path = MasterLauncherApp.PathFinder.GetPathToSettingsFile();

            // When the edited copy matches the snapshot from display time, no update is started
            // and the file stays as it is.
            if (changesToSet.IsEqual(_loadedSettings))
            {
                Log.LogInfo("[GameSettingsView.xaml.cs] No settings change detected!");
                return;
            }
          
            Log.LogInfo("[GameSettingsView.xaml.cs] Settings were changed by the user -> updating the session file");
            ZalvaNor.Settings.GameSettingsUpdater.StartGameSettingsUpdate(path, changesToSet);
        }

        /// <summary>
        /// Copies control values onto the given settings in place; an invalid IP and any checkbox
        /// in the indeterminate state leave the matching field at the value read from the file.
        /// </summary>
        private void DetermineChanges(GameSettings settingsToUpdate)
        {
            if (CheckIpTextBox())
                settingsToUpdate.NetworkPowerIP = NetworkIpTextBox.Text;

            settingsToUpdate.NetworkPowerPorts = GetNetworkPowerPortArray();

            if (EnableFixedVolumeCheckbox.IsChecked.HasValue)
            {
                if (EnableFixedVolumeCheckbox.IsChecked.Value)
                    settingsToUpdate.AudioVolume = (int) FixedVolumeSlider.Value;
                else
                    settingsToUpdate.AudioVolume = -1;
            }

            if (VoiceOverIpCheckbox.IsChecked.HasValue)
                settingsToUpdate.UseVoiceOverIp = VoiceOverIpCheckbox.IsChecked.Value;

            if (HintsCheckbox.IsChecked.HasValue)
                settingsToUpdate.UseHints = HintsCheckbox.IsChecked.Value;
        }

        /// <summary>
        /// Builds the port list in ascending order from the eight checkboxes, treating an
        /// indeterminate box as unchecked. For example, with boxes 1 and 5 checked the result is
        /// ["1", "5"]; with none checked it is an empty array.
        /// </summary>
        private string[] GetNetworkPowerPortArray()
        {
            List<string> powerPorts = new List<string>();

            if (NetworkPowerPort0CheckBox.IsChecked.HasValue)
                if (NetworkPowerPort0CheckBox.IsChecked.Value)
                    powerPorts.Add("0");

            if (NetworkPowerPort1CheckBox.IsChecked.HasValue)
                if (NetworkPowerPort1CheckBox.IsChecked.Value)
                    powerPorts.Add("1");

            if (NetworkPowerPort2CheckBox.IsChecked.HasValue)
                if (NetworkPowerPort2CheckBox.IsChecked.Value)
                    powerPorts.Add("2");

            if (NetworkPowerPort3CheckBox.IsChecked.HasValue)
                if (NetworkPowerPort3CheckBox.IsChecked.Value)
                    powerPorts.Add("3");

            if (NetworkPowerPort4CheckBox.IsChecked.HasValue)
                if (NetworkPowerPort4CheckBox.IsChecked.Value)
                    powerPorts.Add("4");

            if (NetworkPowerPort5CheckBox.IsChecked.HasValue)
                if (NetworkPowerPort5CheckBox.IsChecked.Value)
                    powerPorts.Add("5");

            if (NetworkPowerPort6CheckBox.IsChecked.HasValue)
                if (NetworkPowerPort6CheckBox.IsChecked.Value)
                    powerPorts.Add("6");

            if (NetworkPowerPort7CheckBox.IsChecked.HasValue)
                if (NetworkPowerPort7CheckBox.IsChecked.Value)
                    powerPorts.Add("7");

            return powerPorts.ToArray();
        }

        /// <summary>
        /// Colors the box only when focus leaves it, so the user is not warned while still typing.
        /// </summary>
        private void NetworkIpTextBox_OnLostFocus(object sender, RoutedEventArgs e)
        {
            if (!CheckIpTextBox())
                NetworkIpTextBox.Background = _badIpContentBrush;
            else
                NetworkIpTextBox.Background = Brushes.White;
        }

        private void NetworkIpTextBox_OnKeyDown(object sender, KeyEventArgs e)
        {
            // Enter with invalid text keeps focus and shows the warning color; valid text is
            // confirmed by dropping keyboard focus.
            if (e.Key == Key.Enter)
            {
                if (!CheckIpTextBox())
                {
                    NetworkIpTextBox.Background = _badIpContentBrush;
                    return;
                }

                NetworkIpTextBox.Background = Brushes.White;

                Keyboard.ClearFocus();
            }
        }

        /// <summary>
        /// Focus and each edit reset the background to white, so the warning color only comes back
        /// after the next check on Enter or focus loss.
        /// </summary>
        private void NetworkIpTextBox_OnGotFocus(object sender, RoutedEventArgs e)
        {
            NetworkIpTextBox.Background = Brushes.White;
        }

        private void NetworkIpTextBox_OnTextChanged(object sender, TextChangedEventArgs e)
        {
            NetworkIpTextBox.Background = Brushes.White;
        }

        private void SaveConfigButton_OnClick(object sender, RoutedEventArgs e)
        {
            // Set before RestoreMainView so that it is already in place when
            // SettingsGrid_OnUnloaded runs.
            _saveChangesOnUnload = true;
            MasterLauncherApp.LauncherWindow.RestoreMainView();
        }

        private void CancelConfigButton_OnClick(object sender, RoutedEventArgs e)
        {
            // Tells SettingsGrid_OnUnloaded to skip reading the controls and leave the settings
            // file untouched.
            _saveChangesOnUnload = false;
            MasterLauncherApp.LauncherWindow.RestoreMainView();
        }

        private void CancelConfigButton_OnMouseEnter(object sender, MouseEventArgs e)
        {
            // A new Image is built on each hover change, so the button never shares one element
            // between the two states.
            CancelConfigButton.Content = new Image { Source = _cancelSettingsButtonHover };
        }

        private void CancelConfigButton_OnMouseLeave(object sender, MouseEventArgs e)
        {
            CancelConfigButton.Content = new Image { Source = _cancelSettingsButtonNormal };
        }

        private void SaveConfigButton_OnMouseEnter(object sender, MouseEventArgs e)
        {
            SaveConfigButton.Content = new Image() { Source = _saveSettingsButtonsHover };
        }

        private void SaveConfigButton_OnMouseLeave(object sender, MouseEventArgs e)
        {
            SaveConfigButton.Content = new Image() { Source = _saveSettingsButtonNormal };
        }

        private void FixFirewallButton_OnMouseEnter(object sender, MouseEventArgs e)
        {
        }

        private void FixFirewallButton_OnMouseLeave(object sender, MouseEventArgs e)
        {
        }

        /// <summary>
        /// Runs a FirewallHelper for the launcher and then for each of the three game executables
        /// in turn, all with the same netsh runner path; an exception from any helper stops the
        /// ones after it.
        /// </summary>
        private void FixFirewallButton_OnClick(object sender, RoutedEventArgs e)
        {
            string pathToLauncherNetshRunner = MasterLauncherApp.PathFinder.PathToLauncherNetshRunner;

            // The launcher path is built from LocalPath and converted to backslashes, so it has
            // the same Windows separator form as the other paths given to FirewallHelper.
            string pathToFind = Path.Combine(MasterLauncherApp.PathFinder.LocalPath, "MasterLauncher.exe")
                .Replace("/", "\\");

            // The launcher's helper reads the runner path from PathFinder again, while the game
            // helpers use the copy stored above.
            FirewallHelper launcherFirewallHelper = new FirewallHelper(GameType.MasterLauncher, pathToFind,
                MasterLauncherApp.PathFinder.PathToLauncherNetshRunner, false);
            launcherFirewallHelper.FixFirewall();

            pathToFind = MasterLauncherApp.PathFinder.GetPathToGameExe(Game.Huxley1);
            FirewallHelper huxley1FirewallHelper = new FirewallHelper(Game.Huxley1, pathToFind,
                pathToLauncherNetshRunner, false);
            huxley1FirewallHelper.FixFirewall();

            pathToFind = MasterLauncherApp.PathFinder.GetPathToGameExe(Game.Huxley2);
            FirewallHelper huxley2FirewallHelper = new FirewallHelper(Game.Huxley2, pathToFind,
                pathToLauncherNetshRunner, false);
            huxley2FirewallHelper.FixFirewall();

            pathToFind = MasterLauncherApp.PathFinder.GetPathToGameExe(Game.Huxmanji);
            FirewallHelper huxmanjiFirewallHelper = new FirewallHelper(Game.Huxmanji, pathToFind,
                pathToLauncherNetshRunner, false);
            huxmanjiFirewallHelper.FixFirewall();
        }

        private void OpenLauncherLogButton_OnMouseEnter(object sender, MouseEventArgs e)
        {
        }

        private void OpenLauncherLogButton_OnMouseLeave(object sender, MouseEventArgs e)
        {
        }

        private void OpenLauncherLogButton_OnClick(object sender, RoutedEventArgs e)
        {
            // The path is converted to backslashes before it goes to explorer.exe, which opens the
            // log with the program registered for its file type.
            string filePath = MasterLauncherApp.PathFinder.GetLogFilePathForLauncher().Replace("/", "\\");
            Process.Start("explorer.exe", filePath);
        }

        private void OpenHuxley1LogButton_OnMouseEnter(object sender, MouseEventArgs e)
        {
        }

        private void OpenHuxley1LogButton_OnMouseLeave(object sender, MouseEventArgs e)
        {
        }

        private void OpenHuxley1LogButton_OnClick(object sender, RoutedEventArgs e)
        {
            // Same approach as the launcher log, using the game-specific log path for the first
            // game type.
            string filePath = MasterLauncherApp.PathFinder.GetLogFilePathForGame(Game.Huxley1).Replace("/", "\\");
            Process.Start("explorer.exe", filePath);
        }

        private void OpenHuxley2LogButton_OnMouseEnter(object sender, MouseEventArgs e)
        {
        }

        private void OpenHuxley2LogButton_OnMouseLeave(object sender, MouseEventArgs e)
        {
        }

        private void OpenHuxley2LogButton_OnClick(object sender, RoutedEventArgs e)
        {
            // Same approach, using the log path of the second game type.
            string filePath = MasterLauncherApp.PathFinder.GetLogFilePathForGame(Game.Huxley2).Replace("/", "\\");
            Process.Start("explorer.exe", filePath);
        }

        private void OpenHuxmanjiLogButton_OnMouseEnter(object sender, MouseEventArgs e)
        {
        }

        private void OpenHuxmanjiLogButton_OnMouseLeave(object sender, MouseEventArgs e)
        {
        }

        private void OpenHuxmanjiLogButton_OnClick(object sender, RoutedEventArgs e)
        {
            // Same approach, using the log path of the third game type.
            string filePath = MasterLauncherApp.PathFinder.GetLogFilePathForGame(Game.Huxmanji).Replace("/", "\\");
            Process.Start("explorer.exe", filePath);
        }
    }
}
