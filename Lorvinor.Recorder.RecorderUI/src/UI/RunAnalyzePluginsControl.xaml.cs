// Shown in the analyze panel by AnalyzeCommand; its DataContext is the AnalyzePanelViewModel (AnalysisPlugins, RunAnalyzeCommand, AnalyzeOutput).
namespace Lorvinor.Recorder.RecorderUI.UI
{
    public partial class RunAnalyzePluginsControl
    {
        public RunAnalyzePluginsControl()
        {
            InitializeComponent();
        }
    }
}
