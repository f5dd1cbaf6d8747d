using System.Windows;

namespace ClientLauncher
{
    public partial class App : Application
    {
    }
}
