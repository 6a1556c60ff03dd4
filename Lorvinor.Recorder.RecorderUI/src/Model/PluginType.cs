using System;

namespace Lorvinor.Recorder.RecorderUI.Model
{
  /// <summary>
  /// The type of plugin to load
  /// </summary>
  [Flags]
  public enum PluginType
  {
    UIPlugin = 1,
    AnalysisPlugin = 2
  }
}
