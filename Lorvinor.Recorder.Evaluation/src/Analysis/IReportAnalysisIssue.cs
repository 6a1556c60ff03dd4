/*
 * Receives each issue an analysis plugin reports, along with the plugin that sent it.
 */
using Lorvinor.Recorder.Core.Events;

namespace Lorvinor.Recorder.Evaluation.Analysis;

public interface IReportAnalysisIssue
{
    void Report( IAnalysisPlugin sender, AnalysisIssue issue );
}
