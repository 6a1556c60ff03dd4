// A plugin that shows its own control in the analyze panel; the plugin manager loads it like an analysis plugin.
using System;
using System.Collections.Generic;
using System.Windows.Controls;
using Lorvinor.Recorder.Core.Events;
using Lorvinor.Recorder.Evaluation.Analysis;

namespace Lorvinor.Recorder.UIPlugin
{
    public interface IUIPlugin : IPlugin
    {
        Control CreateControl(IEnumerable<LoggerEvent> displayedEvents, IEnumerable<LoggerEvent> selectedEvents, IServiceProvider serviceProvider);
    }
}
