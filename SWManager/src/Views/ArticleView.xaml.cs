/*
 * Code-behind that only runs InitializeComponent; the XAML defines everything else.
 */
using System.Windows.Controls;

namespace SWManager.Views
{
    public partial class ArticleView : UserControl
    {
        public ArticleView()
        {
            InitializeComponent();
        }
    }
}
