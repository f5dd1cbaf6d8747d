/*
 * Lets the user get the client launcher installer for another machine. The constructor shows this
 * machine's host name and a download URL built from that name. The save button copies the
 * installer to a path chosen in a save dialog. The button's normal and hover images are looked up
 * once at construction and swapped on mouse enter and leave.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using static LauncherApp.MasterLauncherApp;
using Microsoft.Win32;

namespace LauncherApp.Views.MainViewControls.DownloadPageViews
{
    public partial class AddClientView : UserControl
    {
        private ImageSource _saveClientLauncherButtonSource;
        private ImageSource _saveClientLauncherButtonHoverSource;
        
        public AddClientView()
        {
            InitializeComponent();
            // The images must be loaded here, before any mouse event can fire, or the hover
            // handlers would set an Image with a null source.
            LoadGuiImages();
            
            // The machine name is the fallback. If the DNS lookup throws, the error is logged and
            // this value is used for both the URL and the displayed name.
            string hostname = Environment.MachineName;

            try
            {
                hostname = System.Net.Dns.GetHostName();
            }
            catch (Exception e)
            {
                ZalvaNor.Util.Log.LogError(e.ToString());
            }
            ClientDownloadUrlBox.Text = MasterLauncherApp.PathFinder.GetUrlForClientLauncherInitialInstaller(hostname);

            HostNameTextBlock.Text = hostname;
        }
        
        private void LoadGuiImages()
        {
            // FindResource throws if a key is missing; the `as` cast yields null if the resource
            // is not an ImageSource.
            _saveClientLauncherButtonSource = Application.Current.FindResource("Btn_Install_GameDrawingImage") as ImageSource;
            _saveClientLauncherButtonHoverSource = Application.Current.FindResource("Btn_Install_Game_HoverDrawingImage") as ImageSource;
        }

        private void OnSaveClientLauncherButtonClicked(object sender, RoutedEventArgs e)
        {
            string pathToInstaller = PathFinder.GetPathToClientLauncherInstaller();
            // With no installer path there is nothing to copy, so a message is shown and no dialog
            // opens.
            if (string.IsNullOrWhiteSpace(pathToInstaller))
            {
                MessageBox.Show(LauncherApp.Utils.UserMessages_eng.ClientLauncherInstallerNotFound, LauncherApp.Utils.UserMessages_eng.ClientLauncherInstallerNotFound_Caption);
                return;
            }
            
            var dialog = new SaveFileDialog();
            dialog.Filter = "Executables (*.exe)|*.exe";
            dialog.FileName = "ZalvaNor_Client_Launcher_Setup.exe";

            // ShowDialog returns a nullable bool, so only an explicit confirm copies. The
            // overwrite flag replaces any existing file at the chosen path.
            if (dialog.ShowDialog() == true)
                System.IO.File.Copy(pathToInstaller, dialog.FileName, true);
        }

        private void SaveClientLauncherButton_OnMouseEnter(object sender, MouseEventArgs e)
        {
            // A new Image is created on each enter and leave rather than reusing one.
            SaveClientLauncherButton.Content = new Image
            {
                Source = _saveClientLauncherButtonHoverSource
            };
        }

        private void SaveClientLauncherButton_OnMouseLeave(object sender, MouseEventArgs e)
        {
            SaveClientLauncherButton.Content = new Image
            {
                Source = _saveClientLauncherButtonSource
            };
        }
    }
}
