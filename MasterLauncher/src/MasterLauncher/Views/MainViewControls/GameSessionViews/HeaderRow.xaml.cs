/*
 * A header row control that only loads its XAML layout.
 */
using System.Windows.Controls;

namespace MasterLauncher.Views.MainViewControls.GameSessionViews
{
    public partial class HeaderRow
    {
        public HeaderRow()
        {
            InitializeComponent();
        }
    }
}
