/*
 * Holds three settable strings for one text output column: its title, content and format.
 */
using System;
using Lorvinor.Recorder.Core.MetaData;

namespace Lorvinor.Recorder.RecorderUI.Model
{
  public class TextOutputColumnConfig
  {
    public String Title { get; set; }
    public String Content { get; set; }
    public String Format { get; set; }
  }
}
