namespace Lorvinor.Recorder.RecorderUI.ViewModel
{
  /// <summary>
  /// The operation (+ post conversion action) to perform
  /// </summary>
  public enum ConvertOperation
  {
    /// <summary>
    /// Just performs a conversion 
    /// </summary>
    ConvertIndividual = 0,
    /// <summary>
    /// Combines several files into one
    /// </summary>
    Combine = 1,
    /// <summary>
    /// Exports to a database
    /// </summary>
    ExportToDatabase = 2,
    /// <summary>
    /// Displays an .rdat in the analysis panel
    /// </summary>
    DisplayInAnalysisPanel

  }
}
