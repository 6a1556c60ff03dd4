/*
 * Moves focus to a control when this attached property is set to true from XAML or a binding. The
 * focus call is queued at ContextIdle priority, so it runs after pending layout and rendering.
 * Text boxes, AutoCompleteBox text parts and other controls each receive focus in their own way.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;

namespace Lorvinor.Recorder.RecorderUI.UI {

  /// <summary>
  /// Class to give the focus to a target control. The focus behavior
  /// can be set via xaml and works with render-bindings
  /// </summary>
  public static class FocusBehavior {

    #region Fields

    public static readonly DependencyProperty IsFocusProperty =
      DependencyProperty.RegisterAttached("IsFocus", typeof(bool), typeof(FocusBehavior), new UIPropertyMetadata(false, IsFocusChanged));

    #endregion

    #region Methods

    public static void SetIsFocus(DependencyObject depObject, bool value) {
      depObject.SetValue(IsFocusProperty, value);
    }

    public static bool GetIsFocus(DependencyObject depObject) {
      return (bool)depObject.GetValue(IsFocusProperty);
    }

    private static void IsFocusChanged(DependencyObject sender, DependencyPropertyChangedEventArgs e) {
      var control = sender as Control;
      // Only a change to true acts; setting false, or setting true while it is already true,
      // raises no callback.
      if (control != null && e.NewValue is bool && (bool)e.NewValue) {
        control.Dispatcher.BeginInvoke(DispatcherPriority.ContextIdle, new Action(() => {
          if (control is TextBox) {
            Keyboard.Focus(control);
          }
          else {
            // An AutoCompleteBox gets keyboard focus on its template part named "Text"; if that
            // part is missing, it falls through to Focus on the box itself.
            var autoCompleteBox = control as AutoCompleteBox;
            if (autoCompleteBox != null) {
              var textBox = autoCompleteBox.Template.FindName("Text", autoCompleteBox) as TextBox;
              if (textBox != null) {
                Keyboard.Focus(textBox);
                return;
              }
            }
          }
          control.Focus();
        }));
      }
    }

    #endregion
  }
}
