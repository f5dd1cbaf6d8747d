/*
 * Edits one player's name and email inside a session view. The text boxes are copied back to the
 * player object only when the choose button is clicked and validation passes, after which the
 * parent view handles the selection. Delete goes straight to the parent. The outer border shows a
 * selection colour, a valid-data colour or light gray. Each box shows a hint while it is empty and
 * unfocused.
 */
#region

using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using ZalvaNor.Belvora.User;
using ZalvaNor.Util;
using LauncherApp.Views.MainViewControls;

#endregion

namespace MasterLauncher.Views.MainViewControls.GameSessionViews;

/// <summary>
///     Interaction logic for PlayerDetails.xaml
/// </summary>
public partial class PlayerDetails : UserControl
{
    private readonly BelvoraUser _player;
    private readonly GameSessionView _parentView;

    public PlayerDetails(GameSessionView parentView, BelvoraUser player)
    {
        _parentView = parentView;
        _player = player;
        InitializeComponent();

        PlayerNameBox.Text = player.UserName;
        PlayerMailBox.Text = player.UserEmailAddress;
        PlayerHandleTextBlock.Text = $"PLAYER {player.UserID}";
    }

    private void ChoosePlayerButton_OnClick(object sender, RoutedEventArgs e)
    {
        if( ValidatePlayerData() )
        {
            // Trimmed text is compared and stored, so surrounding whitespace never reaches the
            // player.
            if( _player.UserName != PlayerNameBox.Text.Trim() )
            {
                _player.UserName = PlayerNameBox.Text.Trim();
            }

            if( _player.UserEmailAddress != PlayerMailBox.Text.Trim() )
            {
                _player.UserEmailAddress = PlayerMailBox.Text.Trim();
            }

            _parentView.HandlePlayerSelectButtonClicked(sender, e);
        }
    }

    private void DeletePlayerButton_OnClick(object sender, RoutedEventArgs e)
    {
        _parentView.OnDeletePlayerButtonClicked(sender, e);
    }

    public void ChangeVisibility(Visibility targetVisibility)
    {
        OuterBorder.Visibility = targetVisibility;

        if( targetVisibility == Visibility.Visible )
        {
            DetermineNameBoxHintVisibility();
        }
    }

    /// <summary>
    /// The name is required. The email is optional, but when present it must pass IsMailValid. Each
    /// failing field gets a red border and each passing one gets light gray. The outer border gets
    /// the valid colour only when both pass.
    /// </summary>
    private bool ValidatePlayerData()
    {
        Log.LogInfo("[PlayerDetails] Validating user data: " + PlayerNameBox.Text + ", " + PlayerMailBox.Text);

        var valid = true;

        if( string.IsNullOrWhiteSpace(PlayerNameBox.Text) )
        {
            valid = false;
            PlayerNameBox.BorderBrush = Brushes.Red;
        }
        else
        {
            PlayerNameBox.BorderBrush = Brushes.LightGray;
        }

        if( !string.IsNullOrWhiteSpace(PlayerMailBox.Text) && !IsMailValid(PlayerMailBox.Text) )
        {
            valid = false;
            PlayerMailBox.BorderBrush = Brushes.Red;
        }
        else
        {
            PlayerMailBox.BorderBrush = Brushes.LightGray;
        }

        if( valid )
        {
            OuterBorder.BorderBrush = (Brush)new BrushConverter().ConvertFrom("#82B2AA");
        }
        else
        {
            OuterBorder.BorderBrush = Brushes.LightGray;
        }

        return valid;
    }

    private bool IsMailValid(string eMail)
    {
        var atSymbolIndex = -1;
        var dotSymbolIndex = -1;

        for( var i = 0 ; i < eMail.Length ; ++i )
        {
            if( eMail[i] == '@' )
            {
                if( atSymbolIndex == -1 )
                {
                    atSymbolIndex = i;
                }
                else
                {
                    return false;
                }
            }
            else if( eMail[i] == '.' )
            {
                dotSymbolIndex = i;
            }
        }

        if( atSymbolIndex == -1 )
        {
            return false;
        }
        if( dotSymbolIndex == -1 )
        {
            return false;
        }
        if( dotSymbolIndex < atSymbolIndex )
        {
            return false;
        }

        return true;
    }

    /// <summary>
    /// When deselected, this repeats ValidatePlayerData's rules for the outer border only and
    /// leaves the field borders untouched.
    /// </summary>
    public void SetSelectionState(bool isSelected)
    {
        if( isSelected )
        {
            OuterBorder.BorderBrush = (Brush)new BrushConverter().ConvertFrom("#FFC235");
        }
        else
        {
            if( string.IsNullOrWhiteSpace(PlayerNameBox.Text) ||
                !string.IsNullOrWhiteSpace(PlayerMailBox.Text) && !IsMailValid(PlayerMailBox.Text) )
            {
                OuterBorder.BorderBrush = Brushes.LightGray;
            }
            else
            {
                OuterBorder.BorderBrush = (Brush)new BrushConverter().ConvertFrom("#82B2AA");
            }
        }
    }

    private void PlayerNameBox_OnGotFocus(object sender, RoutedEventArgs e)
    {
        NameBoxHint.Visibility = Visibility.Hidden;
    }

    /// <summary>
    /// Leaving the box re-validates both fields and updates their borders.
    /// </summary>
    private void PlayerNameBox_OnLostFocus(object sender, RoutedEventArgs e)
    {
        ValidatePlayerData();
        DetermineNameBoxHintVisibility();
    }

    private void DetermineNameBoxHintVisibility()
    {
        NameBoxHint.Visibility =
            string.IsNullOrWhiteSpace(PlayerNameBox.Text) ? Visibility.Visible : Visibility.Hidden;
    }

    private void PlayerMailBox_OnGotFocus(object sender, RoutedEventArgs e)
    {
        MailBoxHint.Visibility = Visibility.Hidden;
    }

    private void PlayerMailBox_OnLostFocus(object sender, RoutedEventArgs e)
    {
        ValidatePlayerData();
        MailBoxHint.Visibility =
            string.IsNullOrWhiteSpace(PlayerMailBox.Text) ? Visibility.Visible : Visibility.Hidden;
    }

    public bool IsPlayerVisible()
    {
        return OuterBorder.Visibility == Visibility.Visible;
    }
}
