/*
 * Lets the user type a filter expression bound to FilterText, apply it with ApplyFilterCommand on
 * Enter, pick a recent one from MruFilters through the button's context menu, or add a condition
 * with AddFilter. Picking a recent entry replaces the whole text and applies it at once, while
 * AddFilter only appends to the current text and leaves applying it to the user.
 */
using GalaSoft.MvvmLight.Command;
using Lorvinor.Recorder.RecorderUI.ViewModel;
using System;
using System.Collections;
using System.Windows;
using System.Windows.Input;

namespace Lorvinor.Recorder.RecorderUI.UI {

    /// <summary>
    /// User control that allows the user to enter a filter and supports MRU filters.
    /// </summary>
    public partial class FilterControl {

        # region DependencyProperties

        public static readonly DependencyProperty FilterTextProperty =
            DependencyProperty.Register("FilterText", typeof(string), typeof(FilterControl));

        public static readonly DependencyProperty MruFiltersProperty =
            DependencyProperty.Register("MruFilters", typeof(IEnumerable), typeof(FilterControl));

        public static readonly DependencyProperty ApplyFilterCommandProperty =
            DependencyProperty.Register("ApplyFilterCommand", typeof(ICommand), typeof(FilterControl));
        #endregion

        public FilterControl() {
            InitializeComponent();
        }

        public string FilterText {
            get { return (string)GetValue(FilterTextProperty); }
            set { SetValue(FilterTextProperty, value); }
        }

        public IEnumerable MruFilters {
            get { return (IEnumerable)GetValue(MruFiltersProperty); }
            set { SetValue(MruFiltersProperty, value); }
        }

        public ICommand ApplyFilterCommand {
            get { return (ICommand)GetValue(ApplyFilterCommandProperty); }
            set { SetValue(ApplyFilterCommandProperty, value); }
        }

        ICommand _setFilterCommand;
        public ICommand SetFilterCommand {
            get {
                // Cached once; it runs ApplyFilterCommand with a null parameter, the same as the
                // Enter key binding.
                return _setFilterCommand ?? (_setFilterCommand = new RelayCommand<string>(filter => {
                    FilterText = filter;
                    ApplyFilterCommand?.Execute(null);
                }));
            }
        }

        ICommand _addFilterCommand;
        public ICommand AddFilterCommand {
            get {
                return _addFilterCommand ?? (_addFilterCommand = new RelayCommand<string>(AddFilter));
            }
        }

        /// <summary>
        /// A null argument, as from AddFilterCommand without a parameter, asks the user through
        /// AddFilterDialog. Its view model's Filter is taken only when the dialog returns true, so
        /// cancelling leaves filter null and the method returns without change.
        /// </summary>
        public void AddFilter(string filter) {
            if (filter == null) {
                var viewModel = new AddFilterDialogViewModel();
                var dialog = new AddFilterDialog() {
                    DataContext = viewModel,
                    Owner = Window.GetWindow(this)
                };
                if (dialog.ShowDialog() == true) {
                    filter = viewModel.Filter;
                }
            }
            if (string.IsNullOrWhiteSpace(filter)) return;
            string newFilterValue = (FilterText ?? "").TrimEnd();
            // Joins with " && " unless the existing text is empty or already ends with &, |, "
            // AND" or " OR" (ignoring case); in those cases the new condition is appended
            // directly. Example: "a == 1 " plus " b == 2" gives "a == 1 && b == 2", and an empty
            // FilterText gives just "b == 2".
            if (newFilterValue != "" && !newFilterValue.EndsWith("&") && !newFilterValue.EndsWith("|") && !newFilterValue.EndsWith(" AND", StringComparison.OrdinalIgnoreCase) && !newFilterValue.EndsWith(" OR", StringComparison.OrdinalIgnoreCase)) {
                newFilterValue = newFilterValue + " && ";
            }
            newFilterValue = newFilterValue + filter.Trim();
            FilterText = newFilterValue;
        }

        /// <summary>
        /// Sends a synthetic right-button press and release to the clicked button, so it opens its
        /// context menu of recent filters as on a real right-click.
        /// </summary>
        private void MruFilterButton_OnClick(object sender, RoutedEventArgs e) {
            MouseButtonEventArgs eventArg = new MouseButtonEventArgs(Mouse.PrimaryDevice, Environment.TickCount, MouseButton.Right);
            eventArg.RoutedEvent = Mouse.MouseDownEvent;
            eventArg.Source = sender;
            InputManager.Current.ProcessInput(eventArg);

            MouseButtonEventArgs eventArg2 = new MouseButtonEventArgs(Mouse.PrimaryDevice, Environment.TickCount, MouseButton.Right);
            eventArg2.RoutedEvent = Mouse.MouseUpEvent;
            eventArg2.Source = sender;
            InputManager.Current.ProcessInput(eventArg2);
        }
    }
}
