/*
 * Keeps an ordered list of column view models in a data grid and shows either a format column or a
 * database-type column, depending on Target. Columns are added through a modal dialog, moved one
 * step with the up/down buttons, or reordered by dragging a row header. A drag keeps one piece of
 * state, the dragged item: a header press sets it, each mouse move shifts it under the pointer,
 * and mouse-up clears it. Every reorder changes the bound collection, and the grid follows through
 * its binding.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Lorvinor.Recorder.RecorderUI.ViewModel;

namespace Lorvinor.Recorder.RecorderUI.UI {

  /// <summary>
  /// Interaction logic for ColumnsControl.xaml
  /// </summary>
  public partial class ColumnsControl {

    #region Fields

    /// <summary>
    /// Row item picked up by a header press; while it is null, the move and release handlers do
    /// nothing.
    /// </summary>
    private object _draggedItem;

    public static readonly DependencyProperty ColumnsProperty =
      DependencyProperty.Register(nameof(Columns), typeof(ObservableCollection<ColumnViewModel>), typeof(ColumnsControl));

    public static readonly DependencyProperty TargetProperty =
      DependencyProperty.Register(nameof(Target), typeof(ColumnsControlTarget), typeof(ColumnsControl),
                                  new PropertyMetadata(ColumnsControlTarget.Text, TargetPropertyChangedCallback));

    #endregion

    #region Constructors

    public ColumnsControl() {
      InitializeComponent();
      // Each control gets its own collection unless Columns is bound.
      SetCurrentValue(ColumnsProperty, new ObservableCollection<ColumnViewModel>());
    }

    #endregion

    #region Properties

    public ObservableCollection<ColumnViewModel> Columns {
      get { return (ObservableCollection<ColumnViewModel>)GetValue(ColumnsProperty); }
      set { SetValue(ColumnsProperty, value); }
    }

    public ColumnsControlTarget Target {
      get { return (ColumnsControlTarget)GetValue(TargetProperty); }
      set { SetValue(TargetProperty, value); }
    }

    #endregion

    #region Methods

    #region Private Methods

    /// <summary>
    /// Runs only when Target actually changes, so the initial Text layout comes from the XAML,
    /// where the database-type column starts collapsed.
    /// </summary>
    private static void TargetPropertyChangedCallback(DependencyObject d, DependencyPropertyChangedEventArgs e) {
      var cc = (ColumnsControl)d;
      switch ((ColumnsControlTarget)e.NewValue) {
        case ColumnsControlTarget.Text:
          cc.FormatColumn.Visibility = Visibility.Visible;
          cc.DatabaseTypeColumn.Visibility = Visibility.Collapsed;
          break;
        case ColumnsControlTarget.Database:
          cc.FormatColumn.Visibility = Visibility.Collapsed;
          cc.DatabaseTypeColumn.Visibility = Visibility.Visible;
          break;
        default: throw new ArgumentOutOfRangeException();
      }
    }

    private void AddColumnButton_OnClick(object sender, RoutedEventArgs e) {
      var viewModel = new AddColumnDialogViewModel();
      var view = new AddColumnDialog {
        DataContext = viewModel,
        Owner = Window.GetWindow(this)
      };
      if (view.ShowDialog() == true) {
        var newColumn = viewModel.NewColumn;
        if (newColumn != null) {
          Columns.Add(newColumn);
        }
      }
    }

    private void MoveUpButton_OnClick(object sender, RoutedEventArgs e) {
      var rows = GetRows(sender);
      if (rows.Any()) {
        // Indices are taken in ascending order, so each selected row swaps with the row above
        // before that row is handled. With rows 2 and 3 selected, 2 moves to 1 and then 3 moves to
        // 2, and the block stays together. A selected row at the top stays, and so does each
        // selected row right below one that stays: with rows 0 and 1 selected nothing moves.
        var top = 0;
        var indices = rows.Select(b => ColumnDataGrid.Items.IndexOf(b)).OrderBy(b => b);
        foreach (var index in indices) {
          if (index > top) {
            Columns.Move(index, index - 1);
          } else {
            top = index + 1;
          }
        }
      }
    }

    private void MoveDownButton_OnClick(object sender, RoutedEventArgs e) {
      var rows = GetRows(sender);
      if (rows.Any()) {
        // Descending order mirrors the upward case: with rows 1 and 2 selected out of four, 2
        // moves to 3 and then 1 moves to 2; rows 2 and 3 of four stay.
        var bottom = Columns.Count - 1;
        var indices = rows.Select(b => ColumnDataGrid.Items.IndexOf(b)).OrderByDescending(b => b);
        foreach (var index in indices) {
          if (index < bottom) {
            Columns.Move(index, index + 1);
          } else {
            bottom = index - 1;
          }
        }
      }
    }

    /// <summary>
    /// Returns the selected columns plus the column whose row holds the clicked button, without
    /// duplicates, so a button in an unselected row still moves its own row.
    /// </summary>
    private ColumnViewModel[] GetRows(object sender) {
      var result = ColumnDataGrid.SelectedItems.Cast<ColumnViewModel>().ToList();
      var row = GetVisualParentOfType<DataGridRow>(sender as DependencyObject);
      if (row != null) {
        var item = row.DataContext as ColumnViewModel;
        if (item != null) {
          if (!result.Contains(item)) {
            result.Add(item);
          }
        }
      }
      return result.ToArray();
    }

    /// <summary>
    /// Starts at the parent, not at the child itself, and climbs until it finds a T; it returns
    /// null once the root is passed.
    /// </summary>
    public static T GetVisualParentOfType<T>(DependencyObject child) where T : DependencyObject {
      var parent = child;
      do {
        parent = VisualTreeHelper.GetParent(parent);
        var result = parent as T;
        if (result != null) {
          return result;
        }
      }
      while (parent != null);
      return null;
    }

    /// <summary>
    /// Hit-tests at a point relative to reference and returns the hit element if it is a T,
    /// otherwise its nearest T ancestor, or null when nothing is hit.
    /// </summary>
    public static T TryFindFromPoint<T>(UIElement reference, Point point) where T : DependencyObject {
      var element = reference.InputHitTest(point) as DependencyObject;
      if (element == null) {
        return null;
      }
      var result = element as T;
      if (result != null) {
        return result;
      }
      return GetVisualParentOfType<T>(element);
    }

    private void ColumnDataGridRowHeader_OnPreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e) {
      var dataGrid = GetVisualParentOfType<DataGrid>((DependencyObject)sender);
      var row = TryFindFromPoint<DataGridRow>(dataGrid, e.GetPosition(dataGrid));
      if (row == null || row.IsNewItem || row.IsEditing) {
        return;
      }
      _draggedItem = row.Item;
    }

    private void ColumnDataGrid_OnPreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e) {
      if (_draggedItem == null) {
        return;
      }
      var dataGrid = (DataGrid)sender;
      // On release the dragged item is exchanged with the selected item and then reselected, so
      // the selection follows the moved column.
      ExchangeItems(dataGrid, dataGrid.SelectedItem);
      dataGrid.SelectedItem = _draggedItem;
      _draggedItem = null;
    }

    private void ColumnDataGrid_OnPreviewMouseMove(object sender, MouseEventArgs e) {
      if (_draggedItem == null) {
        return;
      }
      var dataGrid = (DataGrid)sender;
      var row = TryFindFromPoint<DataGridRow>(dataGrid, e.GetPosition(dataGrid));
      if (row == null || row.IsNewItem || row.IsEditing) {
        return;
      }
      ExchangeItems(dataGrid, row.Item);
    }

    /// <summary>
    /// Removes the dragged item and reinserts it at the target's former index. In [A,B,C], dragging
    /// A onto C gives [B,C,A] and dragging C onto A gives [C,A,B]. Nothing changes for the same
    /// item or a non-IList source.
    /// </summary>
    private void ExchangeItems(DataGrid dataGrid, object targetItem) {
      if (_draggedItem == null) {
        return;
      }
      if ((targetItem != null) && (_draggedItem != targetItem)) {
        var list = dataGrid.ItemsSource as IList;
        if (list != null) {
          var targetIndex = list.IndexOf(targetItem);
          list.Remove(_draggedItem);
          list.Insert(targetIndex, _draggedItem);
        }
      }
    }

    #endregion

    #endregion
  }
}
