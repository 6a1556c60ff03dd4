/*
 * Code-behind for a modal filter dialog that copies choices into the AddFilterDialogViewModel
 * found in DataContext: the property picked in the tree, and the values picked in a list box. The
 * OK button accepts the dialog.
 */
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.CommandWpf;
using Lorvinor.Recorder.RecorderUI.ViewModel;

namespace Lorvinor.Recorder.RecorderUI.UI
{
	/// <summary>
	/// Interaction logic for AddFilterDialog.xaml
	/// </summary>
	public partial class AddFilterDialog : Window
	{
		public AddFilterDialog()
		{
			InitializeComponent();

		}

		/// <summary>
		/// Captures the text between the first "(" and the last ")" of an item; because .* is
		/// greedy, "a (b) (c)" yields "b) (c".
		/// </summary>
		private static readonly Regex ExtractEnumValue = new Regex("(?<=\\().*(?=\\))");

		private void Properties_OnSelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
		{
			if (DataContext is AddFilterDialogViewModel viewModel)
			{
				viewModel.SelectedProperty = (LoggerEventPropertyViewModel)((TreeView)sender).SelectedItem;
			}
		}

		private void OkButton_OnClick(object sender, RoutedEventArgs e)
		{
			DialogResult = true;
		}

		private void SelectedValues_OnSelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			var listBox = (ListBox)sender;
			if (DataContext is AddFilterDialogViewModel viewModel)
			{
				// Replaces the whole array on every selection change. Items without parentheses
				// pass through unchanged, so "Alpha" stays "Alpha" while "Alpha (Beta)" becomes
				// "Beta".
				viewModel.SelectedEnumValues = listBox.SelectedItems.Cast<string>().Select(s =>
				{
					var match = ExtractEnumValue.Match(s);
					if (!match.Success)
					{
						return s;
					}
					return match.Value;
				}).ToArray();
			}
		}
	}
}
