/*
 * Represents one client in a list, showing a computer name with a choose button that reports this
 * entry to the parent GameSessionView. Hovering swaps the button between the two image sources
 * given at construction. Visibility and selection are applied to the outer border: selected
 * entries get a brush parsed from a hex colour string, and unselected entries get light gray.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using LauncherApp.Views.MainViewControls;
// ReSharper disable PossibleNullReferenceException

namespace MasterLauncher.Views.MainViewControls.GameSessionViews
{
    public partial class ClientListEntry
    {
        private GameSessionView _parentView;

        private ImageSource _assignClientButtonSource;
        private ImageSource _assignClientButtonHoverSource;

        public ClientListEntry(GameSessionView parentView, string computerName, ImageSource assignClientButtonSource, ImageSource assignClientButtonHoverSource)
        {
            _parentView = parentView;

            _assignClientButtonSource = assignClientButtonSource;
            _assignClientButtonHoverSource = assignClientButtonHoverSource;

            // Runs before the name is set because ClientNameTextBlock is created by the XAML load.
            InitializeComponent();

            ClientNameTextBlock.Text = computerName;
        }

        private void ChooseClientButton_OnMouseEnter(object sender, MouseEventArgs e)
        {
            // Change the content to the hover image of the row
            ChooseClientButton.Content = new Image { Source = _assignClientButtonHoverSource };
        }

        private void ChooseClientButton_OnMouseLeave(object sender, MouseEventArgs e)
        {
            // Change the content to the default image of the row
            ChooseClientButton.Content = new Image { Source = _assignClientButtonSource };
        }

        private void ChooseClientButton_OnClick(object sender, RoutedEventArgs e)
        {
            // Passes the entry itself so the parent can tell which client was chosen.
            _parentView.OnClientButtonClicked(this);
        }

        public void ChangeVisibility(Visibility targetVisibility)
        {
            ClientListEntryBorder.Visibility = targetVisibility;
        }

        public void SetSelectionState(bool isSelected)
        {
            if (isSelected)
            {
                var converter = new BrushConverter();
                // BrushConverter parses the hex string into a brush on every call where the entry
                // is selected.
                ClientListEntryBorder.BorderBrush = (Brush)converter.ConvertFrom("#FFC235");
            }
            else
            {
                ClientListEntryBorder.BorderBrush = Brushes.LightGray;
            }
        }
    }
}
