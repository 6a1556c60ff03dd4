using Lorvinor.Recorder.Core.Events;

namespace Lorvinor.Recorder.Evaluation.Analysis;

/// <summary>
/// Analyse-Plugins für Recorder
/// 
/// Grundidee analog zum LoggerPlugin, aber mit Fokus auf post-hoc Analysen.
/// </summary>
public interface IAnalysisPlugin : IPlugin
{
    /// <summary>
    /// Führt eine Analyse über die aktuell angezeigte (gefilterte) Historie durch.
    /// </summary>
    /// <param name="displayedEvents">
    /// Alle aktuell in der UI angezeigten Events (gefiltert, sortiert)
    /// </param>
    /// <param name="selectedEvents">
    /// Aktuell selektierte Events in der Status - Taskpanel Historie (Kann leer sein)
    /// </param>
    /// <param name="serviceProvider">
    /// ServiceProvider mit Zugriff auf ActiveLogger, Storage, Config, Session
    /// </param>
    /// <param name="output">
    /// Callback zur Anzeige von Analyse-Meldungen in der Recorder.Host Evaluation-Ansicht
    /// </param>
    void Analyze( IEnumerable<LoggerEvent> displayedEvents, IEnumerable<LoggerEvent> selectedEvents, IServiceProvider serviceProvider, IReportAnalysisIssue output );
}
