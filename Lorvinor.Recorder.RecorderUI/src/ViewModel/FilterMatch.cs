using System;

namespace Lorvinor.Recorder.RecorderUI.ViewModel
{
  public enum FilterMatch
  {
    /// <summary>
    /// The event does not pass the filter
    /// </summary>
    None,
    /// <summary>
    /// The event lies within the filter extent of a matching event
    /// </summary>
    Environment,
    /// <summary>
    /// The event passes the filter, or no filter is set
    /// </summary>
    Match
  }
}
