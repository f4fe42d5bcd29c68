/*
 * Validation rule that passes only when the validated PasswordBox holds exactly the same text as
 * the PasswordBox referenced by SourcePasswordBox, so a confirm field can be checked against the
 * first entry.
 */
using System.Globalization;
using System.Windows.Controls;

namespace SWManager.Validation
{
    public class PasswordEqualsValidationRule : ValidationRule
    {
        public PasswordBox SourcePasswordBox { get; set; }

        public override ValidationResult Validate(object value, CultureInfo cultureInfo)
        {
            // The binding must hand over the PasswordBox control itself, not its text, or the rule
            // always fails.
            var passwordBox = value as PasswordBox;
            if (passwordBox == null)
            {
                return new ValidationResult(false, "Das Eingabefeld ist keine PasswordBox");
            }
            if (SourcePasswordBox == null)
            {
                return new ValidationResult(false, "Es ist keine SourcePasswordBox referenziert.");
            }
            var password = passwordBox.Password;
            var sourcePassword = SourcePasswordBox.Password;
            // string.Equals here is ordinal and case-sensitive, so "Abc" and "abc" differ, and two
            // empty boxes count as equal.
            if (!password.Equals(sourcePassword))
            {
                return new ValidationResult(false, "Die Passwörter müssen übereinstimmen.");
            }
            return ValidationResult.ValidResult;
        }
    }
}
