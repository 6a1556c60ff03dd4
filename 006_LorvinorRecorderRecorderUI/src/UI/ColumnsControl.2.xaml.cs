using Lorvinor.Recorder.RecorderUI.Model;
using Lorvinor.Recorder.RecorderUI.ViewModel;
using Newtonsoft.Json;
using Lorvinor.Recorder.Core.MetaData;
using Lorvinor.Recorder.RecorderUI.Model.Database;
using Lorvinor.Recorder.Evaluation.Column;

namespace Lorvinor.Recorder.RecorderUI.UI
{
  public enum ColumnsControlTarget
  {
    Text,
    Database
  }
}
