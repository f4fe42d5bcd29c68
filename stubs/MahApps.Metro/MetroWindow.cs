// Stand-in for MahApps.Metro (not served here): only the window type that MainWindow derives from.
using System.Windows;

namespace MahApps.Metro.Controls
{
    public class MetroWindow : Window
    {
    }
}
