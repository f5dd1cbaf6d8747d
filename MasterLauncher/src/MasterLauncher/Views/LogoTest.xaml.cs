using System.Windows.Controls;

namespace MasterLauncher.Views
{
    /// <summary>
    /// Interaction logic for LogoTest.xaml
    /// </summary>
    public partial class LogoTest : UserControl
    {
        /// <summary>
        /// Empty placeholder view; its markup holds only an empty grid.
        /// </summary>
        public LogoTest()
        {
            InitializeComponent();
        }
    }
}
