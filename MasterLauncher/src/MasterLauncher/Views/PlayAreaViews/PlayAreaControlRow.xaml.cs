/*
 * Displays one row of the play area list. It forwards the row's key and click events to the owning
 * PlayAreaView and restyles itself when the view selects or deselects it. Each button image comes
 * from application resources in a focused (white) and an unfocused variant. The Edit and Save
 * buttons trade visibility, so only one of them shows at a time during a rename.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace MasterLauncher.Views.PlayAreaViews
{
    /// <summary>
    /// Interaction logic for PlayAreaControlRow.xaml
    /// </summary>
    public partial class PlayAreaControlRow : UserControl
    {
        private const int FONT_SIZE_SELECTED = 20;
        private const int FONT_SIZE_NOT_SELECTED = 12;

        private PlayAreaView _parentView;
        private ImageBrush _areaSelectedBrush;
        private ImageSource _editNameFocusSource, _editNameNoFocusSource;
        private ImageSource _deleteAreaFocusSource, _deleteAreaNoFocusSource;
        private ImageSource _saveNameFocusSource, _saveNameNoFocusSource;

        public PlayAreaControlRow(PlayAreaView parentView)
        {
            _parentView = parentView;

            // The images are looked up into fields before the XAML is built, so they are in place
            // by the time the constructor returns.
            LoadImages();
            
            InitializeComponent();
        }

        private void LoadImages()
        {
            // FindResource throws when a key is missing, and "as" leaves a field null if the
            // resource found is not an ImageSource.
            _areaSelectedBrush = new ImageBrush
            {
                ImageSource = Application.Current.FindResource("ClientsUpdates_Background_ClientSelectedDrawingImage") as ImageSource,
                Stretch = Stretch.Fill
            };

            _editNameFocusSource = Application.Current.FindResource("Btn_Rename_WhiteDrawingImage") as ImageSource;
            _editNameNoFocusSource = Application.Current.FindResource("Btn_Rename_BlackDrawingImage") as ImageSource;

            _deleteAreaFocusSource = Application.Current.FindResource("Btn_Delete_WhiteDrawingImage") as ImageSource;
            _deleteAreaNoFocusSource = Application.Current.FindResource("Btn_Client_DeleteDrawingImage") as ImageSource;

            _saveNameFocusSource = Application.Current.FindResource("Btn_Rename_Save_WhiteDrawingImage") as ImageSource;
            _saveNameNoFocusSource = Application.Current.FindResource("Btn_Rename_Save_BlackDrawingImage") as ImageSource;

        }

        private void AreaNameBox_OnKeyDown(object sender, KeyEventArgs e)
        {
            _parentView.HandlePlayAreaNameInput(sender, e);
        }

        private void AreaNameButton_OnClick(object sender, RoutedEventArgs e)
        {
            _parentView.HandleShowAreaDetailsButtonClicked(sender,e);
        }

        /// <summary>
        /// After the parent handles the click, the row swaps Edit for Save so that the button in
        /// that spot now commits the name. SaveNameButton_OnClick swaps them back.
        /// </summary>
        private void EditNameButton_OnClick(object sender, RoutedEventArgs e)
        {
            _parentView.HandleEditAreaNameClicked(sender, e);
            SaveNameButton.Visibility = Visibility.Visible;
            EditNameButton.Visibility = Visibility.Hidden;
        }

        private void DeleteAreaButton_OnClick(object sender, RoutedEventArgs e)
        {
            _parentView.HandleDeleteAreaClicked(sender, e);
        }

        /// <summary>
        /// Selected style: the image background, white bold text at size 20, and the white variants
        /// of all three button images.
        /// </summary>
        public void SelectPlayArea()
        {
            AreaGrid.Background = _areaSelectedBrush;
            AreaNameTextBlock.Foreground = Brushes.White;
            AreaNameTextBlock.FontSize = FONT_SIZE_SELECTED;
            AreaNameTextBlock.FontWeight = FontWeights.Bold;

            EditNameButton.Content = new Image {Source = _editNameFocusSource};
            DeleteAreaButton.Content = new Image { Source = _deleteAreaFocusSource };
            SaveNameButton.Content = new Image { Source = _saveNameFocusSource };

        }

        /// <summary>
        /// Reverses SelectPlayArea: a transparent background, gray normal-weight text at size 12,
        /// and the unfocused button images.
        /// </summary>
        public void DeselectPlayArea()
        {
            AreaGrid.Background = Brushes.Transparent;
            AreaNameTextBlock.Foreground = Brushes.Gray;
            AreaNameTextBlock.FontSize = FONT_SIZE_NOT_SELECTED;
            AreaNameTextBlock.FontWeight = FontWeights.Normal;

            EditNameButton.Content = new Image {Source = _editNameNoFocusSource };
            DeleteAreaButton.Content = new Image { Source = _deleteAreaNoFocusSource };
            SaveNameButton.Content = new Image { Source = _saveNameNoFocusSource };
        }

        /// <summary>
        /// The parent is told first. Unlike the other forwarded handlers, it receives no sender or
        /// event arguments.
        /// </summary>
        private void SaveNameButton_OnClick(object sender, RoutedEventArgs e)
        {
            _parentView.HandleSaveRenameButtonClicked();
            SaveNameButton.Visibility = Visibility.Hidden;
            EditNameButton.Visibility = Visibility.Visible;
        }
    }
}
