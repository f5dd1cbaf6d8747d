/*
 * Edits one PlayArea's pending player limit and movement mode through two radio groups, and passes
 * Save and Cancel clicks to the owning PlayAreaView, which decides what happens to the pending
 * values. The constructor preselects the radio buttons from the area's pending values and only
 * then sets _isLoaded. The Checked handlers ignore events until that point and afterwards write
 * the chosen value into the area's Temp properties. Images are loaded once from application
 * resources and packaged image files. The Save and Cancel buttons swap between normal and hover
 * images as the mouse enters and leaves.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using ZalvaNor.YggBifrost;
using ZalvaNor.YggBifrost.Networking;

namespace MasterLauncher.Views.PlayAreaViews
{
    /// <summary>
    /// Interaction logic for PlayAreaDetails.xaml
    /// </summary>
    public partial class PlayAreaDetails : UserControl
    {
        /// <summary>
        /// Stays false while the constructor sets the initial radio selection, so Checked events
        /// raised by that setup do not write back into the area.
        /// </summary>
        private bool _isLoaded;

        private PlayArea _area;
        private List<VersionInformation> _gameData;

        private ImageSource _installImageSource;
        private ImageSource _updateRequiredImageSource;
        private ImageSource _upToDateImageSource;
        private ImageSource _noLicenseImageSource;
        
        private ImageSource _savePlayAreaSource;
        private ImageSource _savePlayAreaHoverSource;

        private ImageSource _cancelPlayAreaSource;
        private ImageSource _cancelPlayAreaHoverSource;

        private ImageSource _onePlayerLayoutSource;
        private ImageSource _twoPlayerLayoutSource;
        private ImageSource _fourPlayerLayoutSource;

        private PlayAreaView _parentView;

        private BitmapImage _playerLayoutSource;

        public PlayAreaDetails(PlayAreaView parentView, PlayArea area, List<VersionInformation> gameData)
        {
            _parentView = parentView;
            _area = area;
            _gameData = gameData;

            // Named controls exist only after InitializeComponent, so it has to run before the
            // radio buttons are set.
            InitializeComponent();
            LoadGuiImages();

            // Any limit other than 1 or 4 selects the two-player button. Because the handlers are
            // not active yet, an area whose pending limit is 3, for example, keeps 3 until the
            // user picks a button.
            if (area.TempPlayerLimit == 1)
            {
                MaxOnePlayRadioButton.IsChecked = true;
            }else if (area.TempPlayerLimit == 4)
            {
                MaxFourPlayRadioButton.IsChecked = true;
            }
            else
            {
                MaxTwoPlayRadioButton.IsChecked = true;
            }

            // Free roaming is the checked option unless the pending flag is false.
            if (!area.TempIsFreeRoamingArea)
            {
                TeleportOnlyRadioButton.IsChecked = true;
            }
            else
            {
                FreeRoamingRadioButton.IsChecked = true;
            }

            PlayAreaImage.Source = _playerLayoutSource;
            // The flag turns true only after the image and both radio groups are set, which
            // switches the Checked handlers on.
            _isLoaded = true;
        }

        /// <summary>
        /// Theme images are looked up by key in the application resources. The layout pictures are
        /// loaded from pack URIs that point at image files built into the application.
        /// </summary>
        private void LoadGuiImages()
        {
            _installImageSource = Application.Current.FindResource("Btn_Install_GameDrawingImage") as ImageSource;
            _updateRequiredImageSource = Application.Current.FindResource("Icon_UpdateRequiredDrawingImage") as ImageSource;
            _upToDateImageSource = Application.Current.FindResource("Icon_Game_UpToDateDrawingImage") as ImageSource;
            _noLicenseImageSource = Application.Current.FindResource("Icon_NoLicenseDrawingImage") as ImageSource;

            _savePlayAreaSource = Application.Current.FindResource("Btn_SaveDrawingImage") as ImageSource;
            _savePlayAreaHoverSource = Application.Current.FindResource("Btn_Save_ClickedDrawingImage") as ImageSource;

            _cancelPlayAreaSource = Application.Current.FindResource("Btn_CancelDrawingImage") as ImageSource;
            _cancelPlayAreaHoverSource = Application.Current.FindResource("Btn_Cancel_ClickedDrawingImage") as ImageSource;

            _onePlayerLayoutSource = new BitmapImage(new System.Uri("pack://application:,,,/images/PlayAreaConfig_1Player.png"));
            _twoPlayerLayoutSource = new BitmapImage(new System.Uri("pack://application:,,,/images/PlayAreaConfig_2Player.png"));
            _fourPlayerLayoutSource = new BitmapImage(new System.Uri("pack://application:,,,/images/PlayAreaConfig_4Player.png"));

            _playerLayoutSource = new BitmapImage(new System.Uri("pack://application:,,,/images/PlayAreaConfig_PlayerSetUp.png"));
        }

        private void MaxOnePlayRadioButton_OnChecked(object sender, RoutedEventArgs e)
        {
            if (!_isLoaded) return;
            //Always changing states in controls seem to be a common problem with sloppy wpf.
            //So just doing a sort of measure against it
            if (MaxOnePlayRadioButton.IsChecked != null)
                if ((bool) MaxOnePlayRadioButton.IsChecked)
                {
                    // Only the pending limit changes, and its setter logs the change. The saved
                    // limit stays the same until PlayArea.SaveTemporaryChanges runs.
                    _area.TempPlayerLimit = 1;
                }
        }

        /// <summary>
        /// Same guard pattern as the one-player handler, writing 2.
        /// </summary>
        private void MaxTwoPlayRadioButton_OnChecked(object sender, RoutedEventArgs e)
        {
            if (!_isLoaded) return;
            if (MaxTwoPlayRadioButton.IsChecked != null)
                if ((bool) MaxTwoPlayRadioButton.IsChecked)
                {
                    _area.TempPlayerLimit = 2;
                }
        }

        /// <summary>
        /// Same pattern, writing 4. No button here sets 3 or any other limit.
        /// </summary>
        private void MaxFourPlayRadioButton_OnChecked(object sender, RoutedEventArgs e)
        {
            if (!_isLoaded) return;
            if (MaxFourPlayRadioButton.IsChecked != null)
                if ((bool) MaxFourPlayRadioButton.IsChecked)
                {
                    _area.TempPlayerLimit = 4;
                }
        }

        /// <summary>
        /// Saving and cancelling are left to the parent view. This control keeps no copy of the
        /// original values to restore.
        /// </summary>
        private void SaveConfigButton_OnClick(object sender, RoutedEventArgs e)
        {
            _parentView.HandleSaveConfigButtonClicked(sender, e);
        }

        private void CancelConfigButton_OnClick(object sender, RoutedEventArgs e)
        {
            _parentView.HandleCancelConfigButtonClicked(sender, e);
        }

        /// <summary>
        /// On enter, the hover image replaces the button content; the leave handler puts the normal
        /// image back. A new Image is created on each swap.
        /// </summary>
        private void CancelConfigButton_OnMouseEnter(object sender, MouseEventArgs e)
        {
            CancelConfigButton.Content = new Image { Source = _cancelPlayAreaHoverSource };
        }

        private void CancelConfigButton_OnMouseLeave(object sender, MouseEventArgs e)
        {
            CancelConfigButton.Content = new Image { Source = _cancelPlayAreaSource };
        }

        private void SaveConfigButton_OnMouseEnter(object sender, MouseEventArgs e)
        {
            SaveConfigButton.Content = new Image { Source = _savePlayAreaHoverSource };
        }

        private void SaveConfigButton_OnMouseLeave(object sender, MouseEventArgs e)
        {
            SaveConfigButton.Content = new Image { Source = _savePlayAreaSource };
        }

        /// <summary>
        /// Sets the pending flag to true. The saved mode, and any description built from it, change
        /// only when the area's changes are saved.
        /// </summary>
        private void FreeRoamingRadioButton_OnChecked(object sender, RoutedEventArgs e)
        {
            if (!_isLoaded) return;
            if (FreeRoamingRadioButton.IsChecked != null)
                if ((bool)FreeRoamingRadioButton.IsChecked)
                {
                    _area.TempIsFreeRoamingArea = true;
                }
        }

        /// <summary>
        /// This is the only handler here that clears the pending free-roaming flag.
        /// </summary>
        private void TeleportOnlyRadioButton_OnChecked(object sender, RoutedEventArgs e)
        {
            if (!_isLoaded) return;
            if (TeleportOnlyRadioButton.IsChecked != null)
                if ((bool)TeleportOnlyRadioButton.IsChecked)
                {
                    _area.TempIsFreeRoamingArea = false;
                }
        }
    }
}
