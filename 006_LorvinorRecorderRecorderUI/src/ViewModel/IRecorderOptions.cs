using Lorvinor.Recorder.Core.MetaData;
using static Lorvinor.Recorder.Core.MetaData.ProjectInformation;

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
