/*
 * Validation rule that accepts only whole numbers from -99 to 0.
 */
using System.Globalization;
using System.Windows.Controls;

namespace Draridex.AlsaliaDownloader.Presentation.Views.Rules
{
	public class RankRule : ValidationRule
	{
		public override ValidationResult Validate(object value,
			CultureInfo cultureInfo)
		{
			var number = 0;
			// The value's text form is parsed, so "-5" passes while "-100", "1" and "abc" fail,
			// with no error message.
			if (int.TryParse(value.ToString(), out number) && number > -100 & number <= 0)
				return new ValidationResult(true, null);
			return new ValidationResult(false, null);
		}
	}
}
