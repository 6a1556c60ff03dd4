/*
 * Shows the strings in SelectedTags as coloured chips in a wrapping ItemsControl, where the user
 * can remove them or type new ones into an autocomplete box. The panel is never bound to the
 * collection; every change to SelectedTags, to its contents or to IsReadOnly rebuilds the whole
 * item list through UpdateInnerPanelItems. Each tag becomes an Item, and the editor slot at the
 * end is a NewItem; TagEditorItemTemplateSelector picks the chip or editor template by that type.
 * Keys typed in the editor are caught in OnPreviewKeyDown, which normalises the text and adds it
 * through TryAddTag.
 */
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace Lorvinor.Recorder.RecorderUI.UI {
    /// <summary>
    /// User control that allows the user to edit tags.
    /// </summary>
    public partial class TagEditorControl : UserControl {

        // DependencyProperties

        public ObservableCollection<string> SelectedTags {
            get { return (ObservableCollection<string>)GetValue(SelectedTagsProperty); }
            set { SetValue(SelectedTagsProperty, value); }
        }
        public static readonly DependencyProperty SelectedTagsProperty =
            DependencyProperty.Register("SelectedTags", typeof(ObservableCollection<string>), typeof(TagEditorControl), new PropertyMetadata(new PropertyChangedCallback(SelectedTagsChanged)));

        public ObservableCollection<string> SuggestedTags {
            get { return (ObservableCollection<string>)GetValue(SuggestedTagsProperty); }
            set { SetValue(SuggestedTagsProperty, value); }
        }
        public static readonly DependencyProperty SuggestedTagsProperty = DependencyProperty.Register(
            "SuggestedTags", typeof(ObservableCollection<string>), typeof(TagEditorControl));

        public bool IsReadOnly {
            get { return (bool)GetValue(IsReadOnlyProperty); }
            set { SetValue(IsReadOnlyProperty, value); }
        }
        public static readonly DependencyProperty IsReadOnlyProperty = DependencyProperty.Register(
            "IsReadOnly", typeof(bool), typeof(TagEditorControl), new PropertyMetadata(false, IsReadOnlyChanged));

        public TagEditorControl() {
            InitializeComponent();
            // Each editor gets its own suggestions unless SuggestedTags is bound.
            SetCurrentValue(SuggestedTagsProperty, new ObservableCollection<string>());
        }

        /// <summary>
        /// Is called when the DependencyProperty SelectedTags is changed. In the callback we register for CollectionChanged events from the
        /// new object and unregister from the event in the old value.
        /// </summary>
        /// <param name="obj">The object raising the event, i.e. this control</param>
        /// <param name="args">Property changed arguments</param>
        static void SelectedTagsChanged(DependencyObject obj, DependencyPropertyChangedEventArgs args) {
            TagEditorControl control = (TagEditorControl)obj;
            INotifyCollectionChanged oldItemsSource = args.OldValue as INotifyCollectionChanged;
            // Detaching from the old collection means that edits made to it after it is replaced
            // no longer rebuild this control's panel.
            if (oldItemsSource != null) {
                oldItemsSource.CollectionChanged -= control.ItemsSource_OnCollectionChanged;
            }
            INotifyCollectionChanged newItemsSource = args.NewValue as INotifyCollectionChanged;
            if (newItemsSource != null) {
                newItemsSource.CollectionChanged += control.ItemsSource_OnCollectionChanged;
            }
            // Rebuilds at once, because the new collection may already hold tags; a null value
            // leaves only the editor slot.
            control.UpdateInnerPanelItems();
        }

        /// <summary>
        /// Is called when the DependencyProperty for IsReadOnly changes. Since the ReadOnly property changes the way items are displayed we have to update the inner ItemsControl.
        /// </summary>
        static void IsReadOnlyChanged(DependencyObject obj, DependencyPropertyChangedEventArgs args) {
            TagEditorControl control = (TagEditorControl)obj;
            control.UpdateInnerPanelItems();
        }

        /// <summary>
        /// Is called when the assigned SelectedTags collection is changed. We mainly need this to know when the collection is cleared.
        /// </summary>
        void ItemsSource_OnCollectionChanged(object sender, NotifyCollectionChangedEventArgs e) {
            // Every kind of change, including the Reset raised by Clear, rebuilds all items, so
            // Item objects never survive a collection change.
            UpdateInnerPanelItems();
        }

        /// <summary>
        /// Clears the inner items panel and fills it with the current state of the SelectedTags collection.
        /// </summary>
        void UpdateInnerPanelItems() {
            if (InnerPanel != null) {
                InnerPanel.Items.Clear();
                if (SelectedTags != null) {
                    foreach (string tag in SelectedTags) {
                        // A null delete action makes CanDelete false, which hides the chip's
                        // remove button.
                        InnerPanel.Items.Add(IsReadOnly ? new Item(tag, null) : new Item(tag, DeleteTag));
                    }
                }
                if (!IsReadOnly) {
                    InnerPanel.Items.Add(new NewItem(CreateTag));
                }
            }
        }

        #region Commands
        void DeleteTag(Item item) {
			// Removes the first entry equal to the chip's text, and the resulting
			// CollectionChanged rebuilds the panel without that chip.
			SelectedTags.Remove(item.Text);
        }

        void CreateTag(NewItem item) {
            // Do nothing - this doesn't really matter.
        }
        #endregion

        /// <summary>
        /// Runs in the tunnelling phase, so Enter, Tab and Escape are seen before the editor's own
        /// text box acts on them; marking them handled keeps Tab from moving focus onward.
        /// </summary>
        protected override void OnPreviewKeyDown(KeyEventArgs e) {
			TextBox textbox = e.OriginalSource as TextBox;
			if (textbox != null) {
                Item item = textbox.DataContext as Item;
				if (item != null) {
					switch (e.Key) {
                        case Key.Enter:
						case Key.Tab:
                            // Only a NewItem with non-blank text creates a tag. For example, "  My
                            // Tag " becomes "my_tag" after trimming, replacing spaces with
                            // underscores and lower-casing with the current culture; text that is
                            // only whitespace is discarded.
                            if (!String.IsNullOrWhiteSpace(item.Text) && item is NewItem) {
                                TryAddTag(item.Text.Trim().Replace(' ', '_').ToLower());
                            }
                            // The text is cleared before edit mode ends, so the box is empty when
                            // it is shown again. Focus moves keyboard focus to the control itself
                            // once the box is hidden.
                            item.Text = "";
                            Focus();
                            item.IsEditing = false;
                            e.Handled = true;
                            break;
                        case Key.Escape:
                            item.Text = "";
                            Focus();
                            item.IsEditing = false;
                            e.Handled = true;
                            break;
                    }
				}
			}
			base.OnPreviewKeyDown(e);
		}

        /// <summary>
        /// Returns false and changes nothing when the tag is already selected or there is no
        /// SelectedTags collection; otherwise the add
        /// triggers a full panel rebuild through CollectionChanged, which also creates a fresh
        /// editor slot.
        /// </summary>
        bool TryAddTag(string tag) {
            if (SelectedTags != null && !SelectedTags.Contains(tag)) {
                SelectedTags.Add(tag);
                if (SuggestedTags != null && !SuggestedTags.Contains(tag)) {
                    SuggestedTags.Add(tag);
                }
                return true;
            }
            return false;
        }

        /// <summary>
        /// LostFocus bubbles up from the AutoCompleteBox, and editing ends when that box loses
        /// focus, except while its suggestion drop-down is open.
        /// </summary>
        protected override void OnLostFocus(RoutedEventArgs e) {
            base.OnLostFocus(e);
            AutoCompleteBox autoCompleteBox = e.OriginalSource as AutoCompleteBox;
            if (autoCompleteBox != null) {
                Item item = autoCompleteBox.DataContext as Item;
                if (item != null && !autoCompleteBox.IsDropDownOpen) {
                    item.IsEditing = false;
                }
            }
        }

        public class Item : ViewModelBase {
            /// <summary>
            /// Palette for the chip colour; the index depends only on the text, so a tag keeps its
            /// colour across rebuilds.
            /// </summary>
            static readonly Color[] _colors = new Color[] {
                System.Windows.Media.Color.FromRgb(239, 239, 179),
                System.Windows.Media.Color.FromRgb(225, 155, 147),
                System.Windows.Media.Color.FromRgb(178, 162, 207),
                System.Windows.Media.Color.FromRgb(120, 210, 236),
                System.Windows.Media.Color.FromRgb(247, 235, 137),
                System.Windows.Media.Color.FromRgb(239, 196, 215),
                System.Windows.Media.Color.FromRgb(255, 207, 143),
                System.Windows.Media.Color.FromRgb(248, 184, 198),
                System.Windows.Media.Color.FromRgb(184, 229, 252),
                System.Windows.Media.Color.FromRgb(202, 166, 227),
                System.Windows.Media.Color.FromRgb(243, 216, 197),
                System.Windows.Media.Color.FromRgb(188, 228, 220),
                System.Windows.Media.Color.FromRgb(210, 191, 177),
                System.Windows.Media.Color.FromRgb(158, 230, 218),
                System.Windows.Media.Color.FromRgb(243, 189, 225)
            };

            bool _isEditing;
            string _text;

            readonly Action<Item> _deleteTag;


            public Item(string text, Action<Item> deleteTag) {
                _text = text;
                _deleteTag = deleteTag;
            }

            public bool IsEditing {
                get { return _isEditing; }
                set {
                    Set(() => IsEditing, ref _isEditing, value);
                }
            }

            public bool CanDelete => _deleteTag != null;

            public string Text {
                get { return _text; }
                set {
                    // Color is derived from Text, so an actual text change also notifies bindings
                    // of Color.
                    if (Set(() => Text, ref _text, value)) {
                        RaisePropertyChanged(() => Color);
                    }
                }
            }

            public Brush Color {
                get {
                    if (String.IsNullOrEmpty(_text)) {
                        return Brushes.White;
                    }
                    else {
                        // Starts at 5381; for each character it multiplies by 33 (shift by 5, plus
                        // itself) and adds the char code, then takes the remainder by the palette
                        // length. Example: "a" gives 5381 × 33 + 97 = 177670, and 177670 % 15 =
                        // 10.
                        uint hash = 5381;
                        foreach (char ch in _text) {
                            hash = (hash << 5) + hash + ch;
                        }
                        return new SolidColorBrush(_colors[hash % _colors.Length]);
                    }
                }
            }

            public ICommand DeleteTagCommand {
                get {
                    // Returns null when deletion is not allowed; otherwise it builds a new
                    // RelayCommand on each read, which passes this chip to the delete action.
                    return _deleteTag == null ? null : new RelayCommand(() => { _deleteTag(this); });
                }
            }
        }

        public class NewItem : Item {
            readonly Action<NewItem> _createTag;

            public NewItem(Action<NewItem> createTag) : base("", null) {
                _createTag = createTag;
            }

            /// <summary>
            /// Only switches into edit mode, which the template shows by hiding the "+" button and
            /// showing the AutoCompleteBox; the tag itself is added from OnPreviewKeyDown.
            /// </summary>
            public ICommand CreateTagCommand {
                get {
                    return new RelayCommand(() => { IsEditing = true; });
                }
            }
        }
    }
}
