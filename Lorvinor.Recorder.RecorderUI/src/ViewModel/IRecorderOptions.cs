using Lorvinor.Recorder.Core.MetaData;

namespace Lorvinor.Recorder.RecorderUI.ViewModel
{
  /// <summary>
  /// Conveys options to be used throughout log recording
  /// </summary>
  public interface IRecorderOptions
  {
    IProjectInformation ProjectInformation { get; }
  }
}
