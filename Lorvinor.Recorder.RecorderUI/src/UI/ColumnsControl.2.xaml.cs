using Lorvinor.Recorder.RecorderUI.Model;
using Lorvinor.Recorder.RecorderUI.ViewModel;
using Newtonsoft.Json;
using Lorvinor.Recorder.Core.MetaData;

namespace Lorvinor.Recorder.RecorderUI.UI
{
  public enum ColumnsControlTarget
  {
    Text,
    Database
  }
}
