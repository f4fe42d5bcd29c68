using System.Windows.Controls;
using SWManager.ViewModels.Admin;

namespace SWManager.Views
{
    public partial class UserView : UserControl
    {
        public UserView()
        {
            InitializeComponent();
            // The panel stays on screen, so a password typed for one user must not go with the next.
            DataContextChanged += (sender, args) =>
            {
                if (args.NewValue is UserViewModel viewModel)
                    viewModel.PropertyChanged += (o, e) =>
                    {
                        if (e.PropertyName == nameof(UserViewModel.EditUser))
                            EditPassword.Clear();
                    };
            };
        }
    }
}
