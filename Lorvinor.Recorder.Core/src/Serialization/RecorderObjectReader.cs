/*
 * Replays an in-memory list of logger events through the reader interface. It either hands out the
 * stored instances or builds fresh frame, meta and busload events with their own copies of the tag
 * lists, so changes to a yielded tag list leave the stored event unchanged.
 */
using System;
using System.Collections.Generic;
using Lorvinor.Recorder.Core.Events;

namespace Lorvinor.Recorder.Core.Serialization;

public class RecorderObjectReader : IRecorderReader
{
    private readonly List<LoggerEvent> _events;
    private readonly bool _clone;

    public RecorderObjectReader(List<LoggerEvent> events, bool clone)
    {
        _events = events;
        _clone = clone;
    }

    public void Dispose()
    {
    }

    /// <summary>
    /// Lazy: nothing is built until the result is enumerated, and each enumeration walks the list
    /// again.
    /// </summary>
    public IEnumerable<LoggerEvent> Read()
    {
        foreach (var ev in _events)
        {
            if (_clone)
            {
                if (ev is FrameEvent f)
                    yield return new FrameEvent(f.Timestamp, f.Interface, f.RawData,
                        f.TagList != null ? new List<string>(f.TagList) : null);
                else if (ev is MetaEvent m)
                    yield return new MetaEvent(m.Timestamp, m.Interface, m.Type,
                        m.TagList != null ? new List<string>(m.TagList) : null);
                else if (ev is BusloadEvent b)
                    yield return new BusloadEvent(b.Timestamp, b.Interface, b.Mean, b.Maximum,
                        b.TagList != null ? new List<string>(b.TagList) : null);
            }
            else
                yield return ev;
        }
    }
}
