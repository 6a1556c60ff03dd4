/*
 * Lets the user type a query into a watermark text box bound to SearchText, run SearchCommand with
 * Enter, and rerun a recent query from MruSearches. The recent list is the side button's context
 * menu, opened by a click on the button or by the Down key. The menu reaches this control through
 * the button's Tag, because a context menu is not part of the control's visual tree, and each
 * entry calls SetSearchCommand with its own text.
 */
using System;
using System.Collections;
using System.Windows;
using System.Windows.Input;
using GalaSoft.MvvmLight.Command;

namespace Lorvinor.Recorder.RecorderUI.UI
{

    /// <summary>
    /// User control that allows the user to enter a query and supports MRU queries.
    /// </summary>
    public partial class SearchControl
    {
        ICommand _setSearchCommand;
        
        

        /// <summary>
        /// Backing store for the dependency property SearchText
        /// </summary>
        public static readonly DependencyProperty SearchTextProperty =
            DependencyProperty.Register("SearchText", typeof(string), typeof(SearchControl));

        /// <summary>
        /// Backing store for the dependency property MruSearches
        /// </summary>
        public static readonly DependencyProperty MruSearchesProperty =
            DependencyProperty.Register("MruSearches", typeof(IEnumerable), typeof(SearchControl));

        /// <summary>
        /// Backing store for the dependency property SearchCommand
        /// </summary>
        public static readonly DependencyProperty SearchCommandProperty =
            DependencyProperty.Register("SearchCommand", typeof(ICommand), typeof(SearchControl));

        public SearchControl()
        {
            InitializeComponent();
        }
        
        /// <summary>
        /// The text being searched for.
        /// </summary>
        public string SearchText { get { return (string)GetValue(SearchTextProperty); } set { SetValue(SearchTextProperty, value); } }

        /// <summary>
        /// The MRU collection of searches.
        /// </summary>
        public IEnumerable MruSearches { get { return (IEnumerable)GetValue(MruSearchesProperty); } set { SetValue(MruSearchesProperty, value); } }


        /// <summary>
        /// Gets or sets the search command.
        /// </summary>
        /// <value>
        /// The search command.
        /// </value>
        public ICommand SearchCommand {
            get { return (ICommand)GetValue(SearchCommandProperty); }
            set { SetValue(SearchCommandProperty, value); }
        }
        
        private void MruSearchButton_OnClick(object sender, RoutedEventArgs e)
        {
            ShowMruMenu();
        }

        private void SearchTextBox_OnKeyDown(object sender, KeyEventArgs e)
        {
            // Down opens the recent list; every other key is left to the text box.
            if (e.Key == Key.Down) ShowMruMenu();
        }
        
        private void ShowMruMenu()
        {
            // Feeds a synthetic right-button press and release on the MRU button through the input
            // manager, so the button opens its context menu as it would for a real right-click.
            MouseButtonEventArgs eventArg = new MouseButtonEventArgs(Mouse.PrimaryDevice, Environment.TickCount, MouseButton.Right);
            eventArg.RoutedEvent = Mouse.MouseDownEvent;
            eventArg.Source = MruSearchButton;
            InputManager.Current.ProcessInput(eventArg);

            MouseButtonEventArgs eventArg2 = new MouseButtonEventArgs(Mouse.PrimaryDevice, Environment.TickCount, MouseButton.Right);
            eventArg2.RoutedEvent = Mouse.MouseUpEvent;
            eventArg2.Source = MruSearchButton;
            InputManager.Current.ProcessInput(eventArg2);
        }

        public ICommand SetSearchCommand {
            get {
                // Created once and cached, so the menu items bind to the same command instance. It
                // copies the chosen entry into SearchText before running SearchCommand with the
                // parameter 1, and does nothing further when no SearchCommand is set.
                return _setSearchCommand ?? (_setSearchCommand = new RelayCommand<string>(query => {
                    SearchText = query;
                    SearchCommand?.Execute(1);
                }));
            }
        }
    }
}
