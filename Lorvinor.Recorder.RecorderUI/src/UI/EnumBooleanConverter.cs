/*
 * Yields true when an enum value equals the member named by the string parameter, and converts
 * back to that member when checked, which suits radio buttons bound to one enum property.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace Lorvinor.Recorder.RecorderUI.UI {
  public class EnumBooleanConverter : IValueConverter {

    public object Convert(object value, Type targetType, object parameter, CultureInfo culture) {
      if ((value == null) || !(parameter is string))
        return DependencyProperty.UnsetValue;

      if (Enum.IsDefined(value.GetType(), value) == false)
        return DependencyProperty.UnsetValue;

      // For an enum value Combine and parameter "Combine" the result is true; Enum.Parse throws
      // when the parameter names no member.
      object parameterValue = Enum.Parse(value.GetType(), (string)parameter);

      return parameterValue.Equals(value);
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) {
      string parameterString = parameter as string;
      if (parameterString == null)
        return DependencyProperty.UnsetValue;

      // Only a checked button writes its member; an unchecked one leaves the value to the button
      // that was checked.
      if (!true.Equals(value))
        return Binding.DoNothing;

      return Enum.Parse(targetType, parameterString);
    }
  }
}
