/*
 * OnInputChanged rebuilds every error flag on each call, not just the one for the control that
 * raised it, so one handler serves all inputs. For the name fields, empty or whitespace text
 * counts as an error. The password boxes go through PasswordValidationRule, and Password2 goes
 * through PasswordEqualsValidationRule with Password1 as its source.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using SWManager.Validation;
using SWManager.ViewModels;

namespace SWManager.Views
{
    /// <summary>
    /// Checks the inputs with the validation rules and sets the view model's error flags, which
    /// enable the sign-in and register commands.
    /// </summary>
    public partial class LoginView : UserControl
    {
        public LoginView()
        {
            InitializeComponent();
        }

        private void OnInputChanged(object sender, RoutedEventArgs e)
        {
            var viewModel = DataContext as LoginViewModel;
            // Returns without a change while the DataContext is not a LoginViewModel, for example
            // before it has been set.
            if (viewModel == null)
                return;
            var passwordRule = new PasswordValidationRule();
            // The rules receive the PasswordBox controls themselves as the value to check.
            var login = passwordRule.Validate(LoginPassword, CultureInfo.CurrentCulture);
            var password1 = passwordRule.Validate(Password1, CultureInfo.CurrentCulture);
            var password2 = new PasswordEqualsValidationRule { SourcePasswordBox = Password1 }.Validate(Password2, CultureInfo.CurrentCulture);

            viewModel.UserNameHasError = string.IsNullOrWhiteSpace(UserName.Text);
            viewModel.PasswordHasError = !login.IsValid;
            viewModel.NameHasError = string.IsNullOrWhiteSpace(FirstName.Text);
            viewModel.LastNameHasError = string.IsNullOrWhiteSpace(LastName.Text);
            viewModel.RegistrationUserNameHasError = string.IsNullOrWhiteSpace(RegistrationUserName.Text);
            viewModel.Password1HasError = !password1.IsValid;
            viewModel.Password2HasError = !password2.IsValid;
            // Shows the first registration password's error if that check fails, else the match
            // error; the cast needs both rules to give a string or null as ErrorContent.
            Error.Text = (string)(!password1.IsValid ? password1.ErrorContent : password2.ErrorContent);
        }
    }
}
