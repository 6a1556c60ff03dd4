/*
 * Wraps an analysis plugin as a checkable menu entry whose text is the plugin's MenuTitle and
 * whose selection flag starts out true. The plugin itself stays reachable through Plugin.
 */
using System.Windows;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.CommandWpf;
using Lorvinor.Recorder.Evaluation.Analysis;

namespace Lorvinor.Recorder.RecorderUI.ViewModel
{
	public class AnalysisPluginViewModel : ViewModelBase
	{
		private readonly IAnalysisPlugin _analysisPlugin;
		private bool _isSelected = true;

		public AnalysisPluginViewModel(IAnalysisPlugin analysisPlugin)
		{
			_analysisPlugin = analysisPlugin;
		}

		public bool IsSelected
		{
			get { return _isSelected; }
			set
			{
				Set(() => IsSelected, ref _isSelected, value);
			}
		}

		public string Text => _analysisPlugin.MenuTitle;

		public IAnalysisPlugin Plugin => _analysisPlugin;
	}
}
