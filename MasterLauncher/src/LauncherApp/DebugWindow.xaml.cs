/*
 * Debug window with two actions: it can swap itself for the normal launcher window, or clear the
 * stored sessions from the registry and log what remains.
 */
using System.Windows;
using ZalvaNor.Util;
using ZalvaNor.YggBifrost.Networking;

namespace LauncherApp
{
    /// <summary>
    /// Interaction logic for DebugWindow.xaml
    /// </summary>
    public partial class DebugWindow : Window
    {
        public DebugWindow()
        {
            InitializeComponent();
        }

        private void StartNormalButton_Click(object sender, RoutedEventArgs e)
        {
            // Shows the normal launcher first, then closes this debug window.
            new MasterLauncher().Show();
            Close();
        }

        private void ClearRegistry_OnClick(object sender, RoutedEventArgs e)
        {
            var pf = new PathFinder(0, "");
            // The PathFinder is built here only to reach its registry session methods. Reading the
            // sessions back afterwards logs whatever is still stored after the clear.
            pf.ClearSessionsInRegistry();
            Log.LogInfo($"Cleared sessions in registry, sessions remaining: {pf.GetSessionsFromRegistry()}");
        }
    }
}
