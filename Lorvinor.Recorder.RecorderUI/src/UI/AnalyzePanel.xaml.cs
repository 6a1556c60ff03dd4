/*
 * Builds the event list's right-click "filter by cell value" submenu and provides text search,
 * bookmark navigation and bookmark commands over the EventList grid. When the submenu opens, the
 * clicked cell's text and the text of the other selected cells in the same column go through
 * GetCellValue into GetCellFilters. GetCellFilters yields pairs of menu header and filter
 * expression. A clicked entry passes its expression to the Filter control and then runs the view
 * model's ApplyFilterCommand. Search and bookmark navigation share the grid's SelectedIndex as
 * their cursor, stepping one row at a time in the requested direction. The DataContext is expected
 * to be an AnalyzePanelViewModel.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Threading;
using GalaSoft.MvvmLight.CommandWpf;
using Lorvinor.Recorder.Core.Events;
using Lorvinor.Recorder.RecorderUI.Properties;
using Lorvinor.Recorder.RecorderUI.ViewModel;

namespace Lorvinor.Recorder.RecorderUI.UI
{
    public partial class AnalyzePanel : UserControl
    {
        /// <summary>
        /// Backing fields for the command properties below; each command is created on first access
        /// and then reused, so every binding sees the same instance.
        /// </summary>
        private ICommand _searchCommand;
        private ICommand _toggleBookmarkCommand;
        private ICommand _searchBookmarkCommand;
        private ICommand _clearAllBookmarksCommand;

        public AnalyzePanel()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Rebuilds the submenu each time it opens. A null or empty value, a column type with no
        /// filters, or an empty filter list all end in one disabled placeholder entry.
        /// </summary>
        private void FilterByCellValueMenuItem_OnOpened(object sender, RoutedEventArgs e)
        {
            var menuItem = (MenuItem) sender;
            // Cleared on every opening so the entries always belong to the cell that was just
            // right-clicked, not to the one from the previous opening.
            menuItem.Items.Clear();
            // Requires the item to sit directly in a ContextMenu whose placement target is a
            // DataGridCell; any other arrangement makes these casts throw.
            var contextMenu = (ContextMenu) menuItem.Parent;
            var cell = (DataGridCell) contextMenu.PlacementTarget;

            var cellValue = GetCellValue(cell.Content);
            // Collects the text of each selected cell in the clicked column, matched by column
            // instance through ReferenceEquals. Cells that yield no text are dropped. These values
            // feed the in and not-in set filters.
            var selected = cell.GetVisualParent<DataGrid>().SelectedCells
                .Where(b => ReferenceEquals(b.Column, cell.Column))
                .Select(b => GetCellValue(cell.Column.GetCellContent(b.Item)))
                .Where(t => t != null)
                .ToList();
            // A blank clicked cell falls back to the first selected value in that column, so a
            // right-click on an empty cell inside a selection still offers filters.
            if (string.IsNullOrEmpty(cellValue))
            {
                cellValue = selected.FirstOrDefault();
            }

            if (!string.IsNullOrEmpty(cellValue))
            {
                // The filter property comes from the bound column's path. A template column is
                // taken to be the tag column. Any other column type leaves this null, which
                // matches no case in GetCellFilters and so produces no entries.
                string binding = null;
                if (cell.Column is DataGridBoundColumn boundColumn)
                {
                    binding = ((Binding) boundColumn.Binding).Path.Path;
                }
                else if (cell.Column is DataGridTemplateColumn)
                {
                    binding = nameof(LoggerEventViewModel.TagList);
                }

                var loggerEvent = (cell.DataContext as LoggerEventViewModel)?.Event;
                var anySeparator = false;
                foreach (var item in GetCellFilters(binding, cellValue, selected, loggerEvent))
                {
                    // A null from GetCellFilters marks a group boundary. It only sets a flag, and
                    // the separator is inserted just before the next real entry, so repeated or
                    // trailing markers never produce doubled or dangling separators.
                    if (item == null)
                    {
                        anySeparator = true;
                    }
                    else
                    {
                        if (anySeparator)
                        {
                            menuItem.Items.Add(new Separator());
                            anySeparator = false;
                        }

                        // Header is the text the user sees; Tag carries the full filter expression
                        // that AddFilterCellValue_OnClick hands to the filter control.
                        var subMenuItem = new MenuItem
                        {
                            Header = item.Item1,
                            Tag = item.Item2
                        };
                        subMenuItem.Click += AddFilterCellValue_OnClick;
                        menuItem.Items.Add(subMenuItem);
                    }
                }
            }

            if (menuItem.Items.Count == 0)
            {
                var subMenuItem = new MenuItem
                {
                    Header = Properties.Resources.AnalyzePanel_Command_FilterByCellValueNotAvailable,
                    IsEnabled = false
                };
                menuItem.Items.Add(subMenuItem);
            }
        }

        /// <summary>
        /// Reads display text from a realized cell element. A TextBlock gives its Text, a
        /// ContentPresenter showing a LoggerEventViewModel gives that event's Tags string, and
        /// anything else, including null, gives null.
        /// </summary>
        private string GetCellValue(object cellContent)
        {
            if (cellContent is TextBlock textBlock)
            {
                return textBlock.Text;
            }

            if (cellContent is ContentPresenter contentPresenter)
            {
                if (contentPresenter.Content is LoggerEventViewModel loggerEvent)
                {
                    return loggerEvent.Tags;
                }
            }

            return null;
        }

        /// <summary>
        /// Lazily yields (header, expression) pairs for one column, with null as a group separator.
        /// The operators are =, !=, :[set], !:[set], ~, !~, &lt;=, &gt;= and ?. Unknown bindings
        /// yield nothing.
        /// </summary>
        private IEnumerable<Tuple<string, string>> GetCellFilters(string binding, string cellValue, IEnumerable<string> selectedValues, LoggerEvent loggerEvent)
        {
            // Starts as pass-through. Text-like columns swap in Quote before building their
            // entries, while timestamps, addresses, hop counts, Meta.Type and tags stay unquoted.
            Func<string, string> quote = b => b;

            switch (binding)
            {
                case nameof(LoggerEventViewModel.Timestamp):
                case nameof(LoggerEventViewModel.LocalTimestamp):
                {
                    var property = binding;
                    // Timestamps only get range filters, built from the text as displayed; a cell
                    // showing 12:00:01 gives Timestamp<=12:00:01 and Timestamp>=12:00:01.
                    yield return Tuple.Create("<= " + quote(cellValue), property + "<=" + quote(cellValue));
                    yield return Tuple.Create(">= " + quote(cellValue), property + ">=" + quote(cellValue));
                    break;
                }

                case nameof(LoggerEventViewModel.Interface):
                {
                    const string property = nameof(LoggerEventViewModel.Interface);
                    quote = Quote;
                    // quote is assigned before this line, so set members are quoted too; selecting
                    // A and B gives Interface:["A","B"].
                    var distinctSelectedValues = selectedValues.Distinct().OrderBy(b => b).Select(quote).ToArray();
                    yield return Tuple.Create("= " + quote(cellValue), property + "=" + quote(cellValue));
                    yield return Tuple.Create("!= " + quote(cellValue), property + "!=" + quote(cellValue));
                    // Set filters appear only when the selection covers at least two distinct
                    // values; with a single value they would repeat = and !=.
                    if (distinctSelectedValues.Length > 1)
                    {
                        yield return null;
                        var set = string.Join(",", distinctSelectedValues);
                        yield return Tuple.Create(Properties.Resources.QuickFilter_In + " [" + set + "]", property + ":[" + set + "]");
                        yield return Tuple.Create(Properties.Resources.QuickFilter_NotIn + " [" + set + "]", property + "!:[" + set + "]");
                    }
                    break;
                }

                case nameof(LoggerEventViewModel.SourceAddress):
                {
                    const string property = nameof(Frame) + "." + nameof(LoggerEventViewModel.SourceAddress);
                    var distinctSelectedValues = selectedValues.Distinct().OrderBy(b => b).Select(quote).ToArray();
                    yield return Tuple.Create("= " + quote(cellValue), property + "=" + quote(cellValue));
                    yield return Tuple.Create("!= " + quote(cellValue), property + "!=" + quote(cellValue));
                    if (distinctSelectedValues.Length > 1)
                    {
                        yield return null;
                        var set = string.Join(",", distinctSelectedValues);
                        yield return Tuple.Create(Properties.Resources.QuickFilter_In + " [" + set + "]", property + ":[" + set + "]");
                        yield return Tuple.Create(Properties.Resources.QuickFilter_NotIn + " [" + set + "]", property + "!:[" + set + "]");
                    }
                    // The first '/' or '.' in the address picks the separator. Addresses
                    // containing neither get no wildcard entries.
                    var sep = cellValue.FirstOrDefault(b => b == '/' || b == '.');
                    if (sep != default(char))
                    {
                        yield return null;
                        var numbers = cellValue.Split(sep);
                        for (var itr = 1; itr < (1 << numbers.Length) - 1; ++itr)
                        {
                            var clone = (string[]) numbers.Clone();
                            for (var i = 0; i < clone.Length; ++i)
                            {
                                if ((1 << i & itr) != 0)
                                {
                                    clone[i] = "*";
                                }
                            }

                            var cmp = string.Join(new string(sep, 1), clone);
                            yield return Tuple.Create(Properties.Resources.QuickFilter_In + " [" + cmp + "]", property + ":[" + cmp + "]");
                        }
                    }

                    break;
                }

                case nameof(LoggerEventViewModel.SourceName):
                {
                    const string property = nameof(Frame) + "." + nameof(LoggerEventViewModel.SourceName);
                    quote = Quote;
                    var distinctSelectedValues = selectedValues.Distinct().OrderBy(b => b).Select(quote).ToArray();
                    yield return Tuple.Create("= " + quote(cellValue), property + "=" + quote(cellValue));
                    yield return Tuple.Create("!= " + quote(cellValue), property + "!=" + quote(cellValue));
                    if (distinctSelectedValues.Length > 1)
                    {
                        yield return null;
                        var set = string.Join(",", distinctSelectedValues);
                        yield return Tuple.Create(Properties.Resources.QuickFilter_In + " [" + set + "]", property + ":[" + set + "]");
                        yield return Tuple.Create(Properties.Resources.QuickFilter_NotIn + " [" + set + "]", property + "!:[" + set + "]");
                    }
                    yield return null;
                    // Escaping plus anchors yields a pattern that matches exactly this name, which
                    // the user can then loosen; Hall (2) becomes ^Hall\ \(2\)$, which Quote then
                    // wraps in quotes.
                    var regex = "^" + Regex.Escape(cellValue) + "$";
                    yield return Tuple.Create(Properties.Resources.QuickFilter_Match + " " + quote(regex), property + "~" + quote(regex));
                    yield return Tuple.Create(Properties.Resources.QuickFilter_NotMatch + " " + quote(regex), property + "!~" + quote(regex));
                    break;
                }

                case nameof(LoggerEventViewModel.DestinationAddress):
                {
                    const string property = nameof(Frame) + "." + nameof(LoggerEventViewModel.DestinationAddress);
                    var sep = cellValue.FirstOrDefault(b => b == '/' || b == '.');
                    var distinctSelectedValues = selectedValues.Distinct().OrderBy(b => b).Select(quote).ToArray();
                    yield return Tuple.Create("= " + quote(cellValue), property + "=" + quote(cellValue));
                    yield return Tuple.Create("!= " + quote(cellValue), property + "!=" + quote(cellValue));
                    if (distinctSelectedValues.Length > 1)
                    {
                        yield return null;
                        var set = string.Join(",", distinctSelectedValues);
                        yield return Tuple.Create(Properties.Resources.QuickFilter_In + " [" + set + "]", property + ":[" + set + "]");
                        yield return Tuple.Create(Properties.Resources.QuickFilter_NotIn + " [" + set + "]", property + "!:[" + set + "]");
                    }
                    // Same wildcard scheme as for source addresses: every partial star mask of the
                    // split parts, with the separator found before the equality entries were
                    // built.
                    if (sep != default(char))
                    {
                        yield return null;
                        var numbers = cellValue.Split(sep);
                        for (var itr = 1; itr < (1 << numbers.Length) - 1; ++itr)
                        {
                            var clone = (string[]) numbers.Clone();
                            for (var i = 0; i < clone.Length; ++i)
                            {
                                if ((1 << i & itr) != 0)
                                {
                                    clone[i] = "*";
                                }
                            }

                            var cmp = string.Join(new string(sep, 1), clone);
                            yield return Tuple.Create(Properties.Resources.QuickFilter_In + " [" + cmp + "]", property + ":[" + cmp + "]");
                        }
                    }

                    break;
                }

                case nameof(LoggerEventViewModel.DestinationName):
                {
                    const string property = nameof(Frame) + "." + nameof(LoggerEventViewModel.DestinationName);
                    quote = Quote;
                    var distinctSelectedValues = selectedValues.Distinct().OrderBy(b => b).Select(quote).ToArray();
                    yield return Tuple.Create("= " + quote(cellValue), property + "=" + quote(cellValue));
                    yield return Tuple.Create("!= " + quote(cellValue), property + "!=" + quote(cellValue));
                    if (distinctSelectedValues.Length > 1)
                    {
                        yield return null;
                        var set = string.Join(",", distinctSelectedValues);
                        yield return Tuple.Create(Properties.Resources.QuickFilter_In + " [" + set + "]", property + ":[" + set + "]");
                        yield return Tuple.Create(Properties.Resources.QuickFilter_NotIn + " [" + set + "]", property + "!:[" + set + "]");
                    }
                    yield return null;
                    var regex = "^" + Regex.Escape(cellValue) + "$";
                    yield return Tuple.Create(Properties.Resources.QuickFilter_Match + " " + quote(regex), property + "~" + quote(regex));
                    yield return Tuple.Create(Properties.Resources.QuickFilter_NotMatch + " " + quote(regex), property + "!~" + quote(regex));
                    break;
                }

                case nameof(LoggerEventViewModel.HopCount):
                {
                    const string property = nameof(Frame) + "." + nameof(LoggerEventViewModel.HopCount);
                    var distinctSelectedValues = selectedValues.Distinct().OrderBy(b => b).Select(quote).ToArray();
                    yield return Tuple.Create("= " + quote(cellValue), property + "=" + quote(cellValue));
                    yield return Tuple.Create("!= " + quote(cellValue), property + "!=" + quote(cellValue));
                    if (distinctSelectedValues.Length > 1)
                    {
                        yield return null;
                        var set = string.Join(",", distinctSelectedValues);
                        yield return Tuple.Create(Properties.Resources.QuickFilter_In + " [" + set + "]", property + ":[" + set + "]");
                        yield return Tuple.Create(Properties.Resources.QuickFilter_NotIn + " [" + set + "]", property + "!:[" + set + "]");
                    }
                    // Hop counts also get range filters after the set filters, using the value
                    // unquoted.
                    yield return Tuple.Create("<= " + quote(cellValue), property + "<=" + quote(cellValue));
                    yield return Tuple.Create(">= " + quote(cellValue), property + ">=" + quote(cellValue));
                    break;
                }

                case nameof(LoggerEventViewModel.Service):
                {
                    // The Service column filters on the Frame.Apci property, not on a property
                    // named after the column.
                    var property = nameof(Frame) + "." + nameof(LoggerEventViewModel.Apci);
                    quote = Quote;
                    var distinctSelectedValues = selectedValues.Distinct().OrderBy(b => b).Select(quote).ToArray();
                    yield return Tuple.Create("= " + quote(cellValue), property + "=" + quote(cellValue));
                    yield return Tuple.Create("!= " + quote(cellValue), property + "!=" + quote(cellValue));
                    if (distinctSelectedValues.Length > 1)
                    {
                        yield return null;
                        var set = string.Join(",", distinctSelectedValues);
                        yield return Tuple.Create(Properties.Resources.QuickFilter_In + " [" + set + "]", property + ":[" + set + "]");
                        yield return Tuple.Create(Properties.Resources.QuickFilter_NotIn + " [" + set + "]", property + "!:[" + set + "]");
                    }
                    break;
                }

                case nameof(LoggerEventViewModel.FormattedValue):
                {
                    string property;
                    // The filtered property depends on the row's event. Frame events use the
                    // frame's formatted value, meta events use Meta.Type unquoted, and anything
                    // else, including a null event, uses FormattedData.
                    if (loggerEvent is FrameEvent)
                    {
                        property = nameof(Frame) + "." + nameof(LoggerEventViewModel.FormattedValue);
                        quote = Quote;
                    }
                    else if (loggerEvent is MetaEvent)
                    {
                        property = "Meta.Type";
                    }
                    else
                    {
                        property = nameof(LoggerEventViewModel.FormattedData);
                        quote = Quote;
                    }

                    var distinctSelectedValues = selectedValues.Distinct().OrderBy(b => b).Select(quote).ToArray();
                    yield return Tuple.Create("= " + quote(cellValue), property + "=" + quote(cellValue));
                    yield return Tuple.Create("!= " + quote(cellValue), property + "!=" + quote(cellValue));
                    if (distinctSelectedValues.Length > 1)
                    {
                        yield return null;
                        var set = string.Join(",", distinctSelectedValues);
                        yield return Tuple.Create(Properties.Resources.QuickFilter_In + " [" + set + "]", property + ":[" + set + "]");
                        yield return Tuple.Create(Properties.Resources.QuickFilter_NotIn + " [" + set + "]", property + "!:[" + set + "]");
                    }
                    break;
                }

                case nameof(LoggerEventViewModel.TagList):
                    // Tags are split on spaces with empty pieces dropped, and each tag gets its
                    // own entry; "a b" gives TagList?a and TagList?b, with no separator between
                    // them.
                    foreach (var tag in cellValue.Split(new[] {' '}, StringSplitOptions.RemoveEmptyEntries))
                    {
                        yield return Tuple.Create("? " + quote(tag), "TagList?" + quote(tag));
                    }

                    break;
            }
        }

        /// <summary>
        /// A value already wrapped in double quotes, with at least two characters, is returned
        /// untouched. Otherwise inner quotes are backslash-escaped and the whole value is wrapped:
        /// ab"c becomes "ab\"c". A lone " is not treated as wrapped and becomes "\"".
        /// </summary>
        private static string Quote(string str)
        {
            if (str.Length >= 2 && str.StartsWith("\"") && str.EndsWith("\""))
            {
                return str;
            }

            return "\"" + str.Replace("\"", "\\\"") + "\"";
        }

        /// <summary>
        /// Adds the expression stored in the clicked entry's Tag to the filter control, then
        /// applies filters through the view model. Without an AnalyzePanelViewModel as DataContext
        /// the expression is added but not applied.
        /// </summary>
        private void AddFilterCellValue_OnClick(object sender, RoutedEventArgs e)
        {
            var content = (string) ((MenuItem) sender).Tag;
            Filter.AddFilter(content);
            if (DataContext is AnalyzePanelViewModel viewModel)
            {
                viewModel.ApplyFilterCommand.Execute(null);
            }
        }

        /// <summary>
        /// Finds the next row, in the given direction, whose visible cell text contains the search
        /// text, ignoring case under the current culture. The text is recorded in the view model's
        /// recent searches first, and a cast to AnalyzePanelViewModel is required.
        /// </summary>
        private void Search(int direction)
        {
            var text = SearchControl.SearchText;
            if (string.IsNullOrEmpty(text))
            {
                return;
            }

            ((AnalyzePanelViewModel) DataContext).AddMruSearch(text);

            // With no selection the scan starts at the last row when going backward and at the
            // first row otherwise. With a selection it starts one step past it; selection 5 with
            // direction -1 starts at 4.
            var startOffset = EventList.SelectedIndex < 0
                ? direction < 0 ? EventList.ItemContainerGenerator.Items.Count - 1 : 0
                : EventList.SelectedIndex + direction;

            // There is no wrap-around: the scan stops at either end and leaves the selection
            // unchanged if nothing matches. Items that are not LoggerEventViewModel are skipped.
            for (var itr = startOffset; itr >= 0 && itr < EventList.ItemContainerGenerator.Items.Count; itr += direction)
            {
                if (!(EventList.ItemContainerGenerator.Items[itr] is LoggerEventViewModel item))
                {
                    continue;
                }

                // Visible columns are tried in collection order. Bound columns compare the text
                // GetCellContent rebuilds, the column whose header equals the Tags resource
                // compares each tag, and any other column never matches.
                foreach (var column in EventList.Columns.Where(c => c.Visibility == Visibility.Visible))
                {
                    var found = false;
                    if (column is DataGridBoundColumn boundColumn)
                    {
                        var cellContent = GetCellContent(item, boundColumn);
                        found = cellContent != null && cellContent.IndexOf(text, StringComparison.CurrentCultureIgnoreCase) >= 0;
                    }
                    else if (Equals(column.Header, Properties.Resources.AnalyzePanel_Column_Tags))
                    {
                        var tags = item.TagList;
                        found = tags != null && tags.Any(tag => tag.IndexOf(text, StringComparison.CurrentCultureIgnoreCase) >= 0);
                    }

                    if (!found)
                    {
                        continue;
                    }

                    // Scrolls the matching cell into view, then selects its row and makes its
                    // column current, so both the row and the cell holding the hit are marked.
                    EventList.ScrollIntoView(item, column);
                    EventList.SelectedIndex = itr;
                    EventList.CurrentColumn = column;
                    return;
                }
            }
        }

        /// <summary>
        /// Returns null when the column's binding is not a Binding or has no path.
        /// </summary>
        private static string GetBindingPath(DataGridBoundColumn col)
        {
            return ((col.Binding as Binding)?.Path)?.Path;
        }

        /// <summary>
        /// Rebuilds a cell's text from the view model rather than from the grid's visual cells.
        /// This way every row can be searched whether or not its cells have been created.
        /// </summary>
        private static string GetCellContent(LoggerEventViewModel loggerEvent, DataGridBoundColumn col)
        {
            var name = GetBindingPath(col);
            if (name == null)
            {
                return null;
            }

            object value = null;
            switch (name)
            {
                case nameof(LoggerEventViewModel.Timestamp):
                    value = loggerEvent.Timestamp;
                    break;

                case nameof(LoggerEventViewModel.LocalTimestamp):
                    value = loggerEvent.LocalTimestamp;
                    break;

                case nameof(LoggerEventViewModel.Interface):
                    value = loggerEvent.Interface;
                    break;

                case nameof(LoggerEventViewModel.SourceAddress):
                    value = loggerEvent.SourceAddress;
                    break;

                case nameof(LoggerEventViewModel.SourceName):
                    value = loggerEvent.SourceName;
                    break;

                case nameof(LoggerEventViewModel.DestinationAddress):
                    value = loggerEvent.DestinationAddress;
                    break;

                case nameof(LoggerEventViewModel.DestinationName):
                    value = loggerEvent.DestinationName;
                    break;

                case nameof(LoggerEventViewModel.HopCount):
                    value = loggerEvent.HopCount;
                    break;

                case nameof(LoggerEventViewModel.Service):
                    value = loggerEvent.Service;
                    break;

                case nameof(LoggerEventViewModel.DatapointType):
                    value = loggerEvent.DatapointType;
                    break;

                case nameof(LoggerEventViewModel.FormattedValue):
                    value = loggerEvent.FormattedValue;
                    break;

                case nameof(LoggerEventViewModel.Data):
                    value = loggerEvent.Data;
                    break;

                case nameof(LoggerEventViewModel.RawData):
                    value = loggerEvent.RawData;
                    break;

                default:
                    // Other paths are read by reflection on the view model's runtime type. A path
                    // that names no property gives null, so that column never matches.
                    var property = loggerEvent.GetType().GetProperty(name);
                    if (property != null)
                    {
                        value = property.GetValue(loggerEvent);
                    }
                    break;
            }

            if (value == null)
            {
                return null;
            }

            // When the value is IFormattable, the column's StringFormat is passed as its format
            // string with the current culture, so search compares formatted text. Otherwise plain
            // ToString is used.
            if (col.Binding.StringFormat != null && value is IFormattable formattable)
            {
                return formattable.ToString(col.Binding.StringFormat, CultureInfo.CurrentCulture);
            }

            return value.ToString();
        }

        /// <summary>
        /// Enables searching only with non-empty search text, and either no selection or a further
        /// row in the requested direction.
        /// </summary>
        private bool CanSearch(int direction)
        {
            if (string.IsNullOrEmpty(SearchControl.SearchText))
            {
                return false;
            }

            if (EventList.SelectedIndex < 0)
            {
                return true;
            }

            if (direction < 0)
            {
                return EventList.SelectedIndex > 0;
            }

            // Only checks that another row exists, not that it matches, so Search can run and find
            // nothing.
            return EventList.SelectedIndex < EventList.ItemContainerGenerator.Items.Count - 1;
        }

        /// <summary>
        /// The int parameter is the search direction, negative for backward and positive for
        /// forward, and CanSearch receives the same value.
        /// </summary>
        public ICommand SearchCommand => _searchCommand ?? (_searchCommand = new RelayCommand<int>(Search, CanSearch, false));

        public ICommand ToggleBookmarkCommand => _toggleBookmarkCommand ?? (_toggleBookmarkCommand = new RelayCommand(ToggleBookmark, false));

        /// <summary>
        /// Flips the flag of the single SelectedItem only; other rows in a multi-row selection are
        /// left as they are.
        /// </summary>
        private void ToggleBookmark()
        {
            if (EventList.SelectedItem is LoggerEventViewModel item)
            {
                item.IsBookmarked = !item.IsBookmarked;
            }
        }

        public ICommand ClearAllBookmarksCommand => _clearAllBookmarksCommand ?? (_clearAllBookmarksCommand = new RelayCommand(ClearAllBookmarks, false));

        /// <summary>
        /// Every element of Data must be a LoggerEventViewModel, since the typed foreach casts each
        /// one.
        /// </summary>
        private void ClearAllBookmarks()
        {
            var viewModel = (AnalyzePanelViewModel) DataContext;
            foreach (LoggerEventViewModel item in viewModel.Data)
            {
                item.IsBookmarked = false;
            }
        }

        /// <summary>
        /// Unlike SearchCommand, this has no can-execute check, so it stays enabled even when no
        /// row is bookmarked.
        /// </summary>
        public ICommand SearchBookmarkCommand => _searchBookmarkCommand ?? (_searchBookmarkCommand = new RelayCommand<int>(SearchBookmark, false));

        /// <summary>
        /// Uses the same start and stop rules as Search, but stops at the next row whose
        /// IsBookmarked is set and leaves the current column unchanged.
        /// </summary>
        private void SearchBookmark(int direction)
        {
            var startOffset = EventList.SelectedIndex < 0
                ? direction < 0 ? EventList.ItemContainerGenerator.Items.Count - 1 : 0
                : EventList.SelectedIndex + direction;

            for (var itr = startOffset; itr >= 0 && itr < EventList.ItemContainerGenerator.Items.Count; itr += direction)
            {
                var item = EventList.ItemContainerGenerator.Items[itr] as LoggerEventViewModel;
                if (item == null || !item.IsBookmarked)
                {
                    continue;
                }

                EventList.ScrollIntoView(item);
                EventList.SelectedIndex = itr;
                return;
            }
        }

        /// <summary>
        /// Acts only when the element becomes visible. Focus is posted at ContextIdle so it runs
        /// after pending higher-priority work, such as layout, rather than during the visibility
        /// change itself.
        /// </summary>
        private void FilterSearch_OnIsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if ((bool) e.NewValue)
            {
                Dispatcher.BeginInvoke(DispatcherPriority.ContextIdle, new Action(() => ((DependencyObject) sender).GetFirstFocusableChild()?.Focus()));
            }
        }

        /// <summary>
        /// Flips IsChecked by hand on each click; if the item also had IsCheckable set, WPF's own
        /// toggle and this one would cancel out.
        /// </summary>
        private void ColumnVisibilityMenuItem_OnClick(object sender, RoutedEventArgs e)
        {
            var menuItem = (MenuItem) sender;
            menuItem.IsChecked = !menuItem.IsChecked;
        }
    }
}
