/*
 * Turns a web-log importance into a text brush: Failure is red, Success is green, and Info or any
 * other value is black.
 */
using System;
using System.Globalization;
using System.Windows.Data;
using System.Windows.Media;
using Draridex.AlsaliaDownloader.Presentation.Models.Structures;

namespace Draridex.AlsaliaDownloader.Presentation.Converters
{
    public class WebLogImportanceToBrush
        : IValueConverter
    {
        public Object Convert(Object value, Type targetType, Object parameter, CultureInfo culture)
        {
            // The value must be a boxed WebLogImportance. Unboxing null throws
            // NullReferenceException, and any other boxed type throws InvalidCastException.
            WebLogImportance importance = (WebLogImportance)value;

            switch (importance)
            {
                case WebLogImportance.Failure:
                    return Brushes.Red;
                case WebLogImportance.Info:
                    return Brushes.Black;
                case WebLogImportance.Success:
                    return Brushes.Green;
                default:
                    return Brushes.Black;
            }
        }

        /// <summary>
        /// Only one-way bindings are supported; converting a brush back throws.
        /// </summary>
        public Object ConvertBack(Object value, Type targetType, Object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
