/*
 * Validation rule that accepts a PasswordBox only when its password is not blank and has at least
 * eight characters.
 */
using System.Globalization;
using System.Windows.Controls;

namespace SWManager.Validation
{
    public class PasswordValidationRule : ValidationRule
    {
        public override ValidationResult Validate(object value, CultureInfo cultureInfo)
        {
            var passwordBox = value as PasswordBox;
            if (passwordBox == null)
            {
                return new ValidationResult(false, "Das Eingabefeld ist keine PasswordBox");
            }
            var password = passwordBox.Password;
            // Checked before the length test, so whitespace-only input such as nine spaces is
            // reported as missing rather than accepted.
            if (string.IsNullOrWhiteSpace(password))
            {
                return new ValidationResult(false, "Die Eingabe wird benötigt.");
            }
            // Length counts UTF-16 characters: "abcdefg" (7) fails and "abcdefgh" (8) passes.
            if (password.Length < 8)
            {
                return new ValidationResult(false, "Das Passwort muss mindestens 8 Zeichen lang sein.");
            }
            return ValidationResult.ValidResult;
        }
    }
}
