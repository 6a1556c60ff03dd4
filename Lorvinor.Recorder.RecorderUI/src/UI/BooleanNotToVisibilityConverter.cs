/*
 * The inverse of BooleanToVisibilityConverter: true collapses the element and false shows it; the
 * tag editor pairs the two to swap its "+" button for the editing box.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace Lorvinor.Recorder.RecorderUI.UI
{
    /// <summary>
    /// Converts a boolean value to a visibility value, returning Visible when the boolean value is FALSE.
    /// </summary>
    public sealed class BooleanNotToVisibilityConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // The value is unboxed straight to bool, so a null or non-bool value throws.
            return (bool)value ? Visibility.Collapsed : Visibility.Visible;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
