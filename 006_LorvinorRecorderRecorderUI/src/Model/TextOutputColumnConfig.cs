using System;
using Lorvinor.Recorder.Engine.Binary.FileFormat;
using Lorvinor.Recorder.Core.MetaData;
using Lorvinor.Recorder.Evaluation.Column;

namespace Lorvinor.Recorder.RecorderUI.Model
{
  public class TextOutputColumnConfig
  {
    public String Title { get; set; }
    public String Content { get; set; }
    public String Format { get; set; }
  }
}
