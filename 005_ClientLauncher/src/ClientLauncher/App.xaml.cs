using System.Windows;
using ZalvaNor.ClientLauncher.Networking;
using ZalvaNor.Util;

namespace ClientLauncher
{
    public partial class App : Application
    {
    }
}
