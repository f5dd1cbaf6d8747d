/*
 * Exposes MasterLauncherApp's static backend connection flag through IBackendConnectionHolder, the
 * form SessionSaver receives it in.
 */
using ZalvaNor.YggBifrost.Networking;

using LauncherApp;


namespace MasterLauncher.Logic.YggBifrost
{
    public class MasterLauncherAppWrapper : IBackendConnectionHolder
    {
        public bool IsConnectedToBackend()
        {
            return MasterLauncherApp.IsConnectedToBackend;
        }
    }
}
