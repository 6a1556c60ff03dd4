/*
 * Holds one analysis finding with its severity, numeric code and a message that is formatted once,
 * when the issue is created.
 */
using Lorvinor.Recorder.Core.Events;

namespace Lorvinor.Recorder.Evaluation.Analysis;

public class AnalysisIssue
{
    public AnalysisIssue( AnalysisIssueSeverity severity, int code, string fmt, params object[] args )
    {
        Severity = severity;
        Code = code;
        // String.Format runs here, so a placeholder index with no matching argument throws
        // FormatException at construction.
        Message = String.Format( fmt, args );
    }

    public AnalysisIssueSeverity Severity { get; }

    public int Code { get; }

    public string Message { get; }
}
