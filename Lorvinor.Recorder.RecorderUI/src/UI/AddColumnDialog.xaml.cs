/*
 * Code-behind for a modal dialog where the user picks a logged event property. The tree selection
 * is copied into the AddColumnDialogViewModel in DataContext, and either the OK button or a
 * double-click on a selected tree item accepts the dialog.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.CommandWpf;
using Lorvinor.Recorder.RecorderUI.ViewModel;

namespace Lorvinor.Recorder.RecorderUI.UI
{
	/// <summary>
	/// Interaction logic for AddColumnDialog.xaml
	/// </summary>
	public partial class AddColumnDialog : Window
	{
		public AddColumnDialog()
		{
			InitializeComponent();
		}

		private void Properties_OnSelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
		{
			if (DataContext is AddColumnDialogViewModel viewModel)
			{
				// The cast requires every tree item to be a LoggerEventPropertyViewModel.
				viewModel.SelectedProperty = (LoggerEventPropertyViewModel)((TreeView)sender).SelectedItem;
			}
		}

		private void OkButton_OnClick(object sender, RoutedEventArgs e)
		{
			DialogResult = true;
		}

		private void PropertyTree_OnMouseDoubleClick(object sender, MouseButtonEventArgs e)
		{
			// A double-click with nothing selected leaves the dialog open.
			if (((TreeView)sender).SelectedItem != null)
			{
				DialogResult = true;
			}
		}
	}
}
