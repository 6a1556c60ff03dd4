/*
 * A Freezable that takes on the DataContext of the element owning it. XAML outside the element
 * tree, such as resources used by grid columns, can then bind to that context through the spy.
 */
using System.Windows;
using System.Windows.Data;

namespace Lorvinor.Recorder.RecorderUI.UI {

  /// <summary>
  /// Helper to bind to another binding context.
  /// </summary>
  public class DataContextSpy : Freezable {

    #region Constructors

    public DataContextSpy() {
      // A binding with no path or source binds to the inherited DataContext itself, so this
      // property follows the owner.
      BindingOperations.SetBinding(this, DataContextProperty, new Binding());
    }

    #endregion

    #region Fields

    public static readonly DependencyProperty DataContextProperty = FrameworkElement.DataContextProperty.AddOwner(typeof(DataContextSpy));

    #endregion

    #region Properties

    public object DataContext {
      get { return GetValue(DataContextProperty); }
      set { SetValue(DataContextProperty, value); }
    }

    #endregion

    #region Methods

    #region Protected Methods

    #region Overrides of Freezable

    /// <summary>Creates a new instance of the <see cref="T:System.Windows.Freezable" /> derived class.</summary>
    /// <returns>The new instance.</returns>
    protected override Freezable CreateInstanceCore() {
      // Freezable clones through this; each clone runs the constructor and gets the same binding.
      return new DataContextSpy();
    }

    #endregion

    #endregion

    #endregion
  }
}
