/*
 * Window whose extend-session button fires UserExtendedSessionAction for its subscribers; the
 * click handler does not close the window.
 */
#region

using System.Windows;
using ZalvaNor.Util;

#endregion

namespace MasterLauncher.Views.MainViewControls.GameSessionViews.Windows;

/// <summary>
///     Interaction logic for AutocloseWarningWindow.xaml
/// </summary>
public partial class AutocloseWarningWindow : Window
{
    public RegistrableAction UserExtendedSessionAction { get; } = new();

    public AutocloseWarningWindow()
    {
        InitializeComponent();
    }

    private void ExtendSessionButton_OnClick(object sender, RoutedEventArgs e)
    {
        UserExtendedSessionAction.BeginInvoke();
    }
}
