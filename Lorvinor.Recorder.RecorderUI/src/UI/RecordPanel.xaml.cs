/*
 * Keeps a one-way-to-source SelectedObject binding on whichever of the panel's grids has focus, so
 * the data context receives only the focused grid's selection. It also supplies visual-tree
 * helpers for finding an ancestor of a type, the first focusable descendant and a depth-first
 * walk.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;

namespace Lorvinor.Recorder.RecorderUI.UI
{
    /// <summary>
    /// Interaction logic for RecordPanel.xaml
    /// </summary>
    public partial class RecordPanel : UserControl
    {
        /// <summary>
        /// Binding currently attached to a grid; at most one grid carries it at a time.
        /// </summary>
        private BindingExpressionBase _selectedItemBinding = null;

        public RecordPanel()
        {
            InitializeComponent();
        }

        private void DataGrid_OnGotFocus(object sender, RoutedEventArgs e)
        {
            DataGrid dataGrid = (DataGrid) sender;
            // Removing the binding from the previously focused grid first keeps two grids from
            // pushing selections at once.
            if (_selectedItemBinding != null) {
                BindingOperations.ClearBinding(_selectedItemBinding.Target, Selector.SelectedItemProperty);
                _selectedItemBinding = null;
            }
            _selectedItemBinding = BindingOperations.SetBinding(dataGrid, Selector.SelectedItemProperty, new Binding("SelectedObject") { Mode = BindingMode.OneWayToSource });
        }

        private void DataGrid_OnLostFocus(object sender, RoutedEventArgs e)
        {
            DataGrid dataGrid = (DataGrid) sender;
            // Only the grid that carries the binding clears it; a LostFocus from the other grid
            // leaves the binding in place.
            if (_selectedItemBinding != null && _selectedItemBinding.Target == dataGrid) {
                BindingOperations.ClearBinding(dataGrid, Selector.SelectedItemProperty);
                _selectedItemBinding = null;
            }
        }
    }

    /// <summary>
    /// Extensions&Helpers
    /// </summary>
    internal static class UIExtensions
    {
        /// <summary>
        /// Returns the object itself when it already is a T, else the nearest visual ancestor that
        /// is, or null.
        /// </summary>
        public static T GetVisualParent<T>(this DependencyObject d) where T : class
        {
            while (d != null && !(d is T)) {
                d = VisualTreeHelper.GetParent(d);
            }
            return d as T;
        }

        public static IInputElement GetFirstFocusableChild(this DependencyObject dpo)
        {
            // The walk does not descend into nested focus scopes. An element matches when
            // focusable, enabled and, if a UIElement, visible; the result is null when none
            // matches.
            return dpo.EnumerateVisualTree(c => !FocusManager.GetIsFocusScope(c))
                .OfType<IInputElement>()
                .FirstOrDefault(ie => ie.Focusable && ie.IsEnabled && ((ie as UIElement) == null || ((UIElement)ie).IsVisible));
        }

        public static IEnumerable<DependencyObject> EnumerateVisualTree(this DependencyObject start,
            Func<DependencyObject, bool> dive = null)
        {

            // Pre-order: each child is yielded before its descendants, and dive decides whether to
            // descend below it, with null meaning always.
            for (int loop = 0; loop < VisualTreeHelper.GetChildrenCount(start); loop++) {
                DependencyObject dpo = VisualTreeHelper.GetChild(start, loop);
                yield return dpo;

                if (dive == null || dive(dpo)) {
                    foreach (DependencyObject child in EnumerateVisualTree(dpo, dive)) {
                        yield return child;
                    }
                }
            }
        }
    }

}
