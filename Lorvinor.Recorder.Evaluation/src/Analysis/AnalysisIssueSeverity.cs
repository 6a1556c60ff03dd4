/*
 * Ranks analysis findings by rising seriousness, from Info (0) to Error (2).
 */
using Lorvinor.Recorder.Core.Events;

namespace Lorvinor.Recorder.Evaluation.Analysis;

public enum AnalysisIssueSeverity
{
    Info = 0,
    Warning = 1,
    Error = 2
}
