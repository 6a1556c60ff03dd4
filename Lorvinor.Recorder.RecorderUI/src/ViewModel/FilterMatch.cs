using System;

namespace Lorvinor.Recorder.RecorderUI.ViewModel
{
  public enum FilterMatch
  {
    /// <summary>
    /// The file was not a valid candidate for being a potential match
    /// </summary>
    None,
    /// <summary>
    /// The file matched the environment ID in the project file (data.xml)
    /// </summary>
    Environment,
    /// <summary>
    /// The file matched both the environment and file ID in the project file (data.xml)
    /// </summary>
    Match
  }
}
