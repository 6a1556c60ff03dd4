namespace Lorvinor.Recorder.RecorderUI.Service
{
  /// <summary>
  /// Offers information on the currently active UI panel
  /// </summary>
  public interface IActivePanelService
  {
    /// <summary>
    /// The current viewmodel
    /// </summary>
    string ActivePanelName { get; set; }
  }
}
