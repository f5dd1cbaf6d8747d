/*
 * Shows the startup screen while the launcher connects to the backend, then moves on to the login
 * view whether the connection succeeds or times out. The constructor swaps the window background
 * for a flat colour, hides the header and starts a connector; if the connector is already
 * connected or timed out, the matching handler runs at once, otherwise handlers are registered for
 * those states. Each handler tells the window whether the backend is online, runs the firewall
 * check padded to at least three seconds, and fires the action that restores the background and
 * shows LoginView.
 */
using System;
using LauncherApp.Logic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Threading;
using ZalvaNor.Firewall.FirewallHelper;
using ZalvaNor.Util;
using ZalvaNor.YggBifrost.Networking;

namespace LauncherApp.Views
{
    /// <summary>
    /// Interaction logic for StartView.xaml
    /// </summary>
    public partial class StartView : UserControl
    {
        private RegistrableAction _loadNextViewAction = new RegistrableAction();
        /// <summary>
        /// Kept so LoadNextView can restore the window background replaced here.
        /// </summary>
        private Brush _oldImageBrush;

        public StartView()
        {
            InitializeComponent();

            _oldImageBrush = MasterLauncherApp.LauncherWindow.Background;
            MasterLauncherApp.LauncherWindow.Background = (Brush) new BrushConverter().ConvertFrom("#82B2AA");
            MasterLauncherApp.LauncherWindow.HeaderGrid.Visibility = Visibility.Collapsed;
            
            float timeout = 0.1f;
            MasterClientConnector masterClientConnector = new MasterClientConnector(MasterLauncherApp.YggIP, MasterLauncherApp.YggPort, MasterLauncherApp.BackendWorld, () => { MasterLauncherApp.IsConnectedToBackend = true; } , timeout, 100);
            // Registered as a single-use listener before any connection state is checked, so
            // either handler can fire it.
            _loadNextViewAction.ListenerOnMainThread.RegisterSingleUseMasterListener(LoadNextView);
            
            // The state is checked right after construction, since a connection or timeout reached
            // already would not trigger the listeners registered below.
            if (masterClientConnector.CurrentState == MasterClientConnector.MasterClientConnectionState.Connected)
            {
                OnBackendConnected();
                return;
            }
		
            if (masterClientConnector.CurrentState == MasterClientConnector.MasterClientConnectionState.TimeOutReached)
            {
                OnTimeout();
                return;
            }
		
            masterClientConnector.LauncherConnectionStateChange.Listener.RegisterListener(MasterClientConnector.MasterClientConnectionState.Connected, OnBackendConnected);
            masterClientConnector.LauncherConnectionStateChange.Listener.RegisterListener(MasterClientConnector.MasterClientConnectionState.TimeOutReached, OnTimeout);
        }

        private void OnBackendConnected()
        {
            MasterLauncherApp.LauncherWindow.OnBackendConnected();
            CheckFirewallAndWait();
            _loadNextViewAction.BeginInvoke();
        }

        /// <summary>
        /// Pads the firewall check to at least three seconds by blocking the calling thread; for
        /// example, a check taking 1.2 s is followed by a 1800 ms sleep, and one taking 3 s or more
        /// adds no wait.
        /// </summary>
        private void CheckFirewallAndWait()
        {
            DateTime before = DateTime.UtcNow;
            CheckFullFirewall();
            TimeSpan timePassed = DateTime.UtcNow - before;
            if (timePassed.TotalSeconds < 3)
            {
                Thread.Sleep((int) (new TimeSpan(0, 0, 0, 3) - timePassed).TotalMilliseconds);
            }
        }

        /// <summary>
        /// Does nothing when the rules are up to date; otherwise the user is asked, and Cancel only
        /// logs a warning, so startup continues without the rules.
        /// </summary>
        private static void CheckFullFirewall()
        {
            FullFirewallChecker firewallChecker = new FullFirewallChecker(MasterLauncherApp.PathFinder.LocalPath, true);
            if (!firewallChecker.IsFirewallUpToDate())
            {
                MessageBoxResult result = MessageBox.Show("In order to use the software, it needs to be allowed access through the firewall. " +
                                                          "Admin rights are requested once to add those rules for the Windows firewall. Press OK to continue or Cancel to abort.",
                    "FIREWALL SETUP", MessageBoxButton.OKCancel, MessageBoxImage.None, MessageBoxResult.OK, MessageBoxOptions.DefaultDesktopOnly);
                if (result == MessageBoxResult.OK)
                {
                    firewallChecker.SetUpFirewall();
                }
                else
                {
                    Log.LogWarning("[StartView.xaml.cs] The user refused to update the firewall!");
                }
            }
        }

        private void OnTimeout()
        {
            Log.LogInfo("Could not connect to the backend!");
            MasterLauncherApp.LauncherWindow.OnBackendDisconnected();
            CheckFirewallAndWait();
            _loadNextViewAction.BeginInvoke();
        }

        private void LoadNextView()
        {
            MasterLauncherApp.LauncherWindow.Background = _oldImageBrush;
            LoginView loginView = new LoginView();
            MasterLauncherApp.LauncherContentControl.Content = loginView;
        }
    }
}
