/*
 * Code-behind that only runs InitializeComponent; the content comes from the XAML.
 */
using System.Windows.Controls;

namespace SWManager.Views
{
    public partial class SettingsView : UserControl
    {
        public SettingsView()
        {
            InitializeComponent();
        }
    }
}
