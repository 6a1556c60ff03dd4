/*
 * Maps a boolean to a list selection mode for one-way bindings: true gives Multiple and false
 * gives Single, a non-boolean value makes the cast throw, and ConvertBack is unsupported.
 */
using System;
using System.Windows.Controls;
using System.Windows.Data;

namespace Lorvinor.Recorder.RecorderUI.UI
{
    /// <summary>
    /// Converts a boolean to SelectionMode enum
    /// </summary>
    public class BooleanToSelectionModeConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            return (bool)value ? SelectionMode.Multiple : SelectionMode.Single;
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
