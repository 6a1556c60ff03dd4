/*
 * Shortens a bound value for display: it keeps only the first line, cuts that line to a maximum
 * length taken from the converter parameter, and appends an ellipsis whenever anything was
 * removed. Converting back is not supported.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace Lorvinor.Recorder.RecorderUI.UI
{
    public sealed class TruncateTextConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // With no parameter the limit is 40 characters; e.g. parameter "10" and value
            // "abcdefghijklmn" yield "abcdefghij…".
            int len = (parameter != null) ? System.Convert.ToInt32(parameter) : 40;
            string str = System.Convert.ToString(value);
            bool truncated = false;
            int pos = str.IndexOfAny(new char[] { '\r', '\n' });
            if (pos >= 0) {
                str = str.Substring(0, pos);
                truncated = true;
            }
            if (str.Length > len) {
                str = str.Substring(0, len);
                truncated = true;
            }
            if (truncated) {
                str += "…";
            }
            return str;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
