/*
 * Merges several IRecorderReader sequences into one, ordered by a comparer that defaults to
 * timestamp, then interface name. Each input is assumed to already be in that order. The
 * enumerator holds one look-ahead event per input and on each step yields the smallest of them.
 * Valid frame events that match a recently chosen frame within a time window are skipped as
 * duplicates. Disposing the MergeReader disposes every wrapped reader.
 */
using Lorvinor.Recorder.Core.Events;
using Lorvinor.Recorder.Core.Serialization;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Lorvinor.Recorder.Evaluation.Serialization;

public sealed class MergeReader : IRecorderReader, IDisposable
{
    private readonly IRecorderReader[] _readers;
    private readonly IComparer<LoggerEvent> _sortComparer;
    /// <summary>
    /// Duplicate window in milliseconds; zero or less turns duplicate detection off.
    /// </summary>
    private readonly int _maxDuplicateDistance;

    public static readonly IComparer<LoggerEvent> DefaultComparer = Comparer<LoggerEvent>.Create((x, y) =>
    {
        var v = x.Timestamp.CompareTo(y.Timestamp);
        if (v == 0)
        {
            // Ordinal comparison of Interface breaks timestamp ties, so the order does not depend
            // on culture.
            v = string.Compare(x.Interface, y.Interface, StringComparison.Ordinal);
        }
        return v;
    });

    public MergeReader(IEnumerable<IRecorderReader> readers, IComparer<LoggerEvent>? sortComparer = null, int maxDuplicateDistance = 1000)
    {
        _readers = readers.ToArray();
        _sortComparer = sortComparer ?? DefaultComparer;
        _maxDuplicateDistance = maxDuplicateDistance;
    }

    public IEnumerable<LoggerEvent> Read()
    {
        return new EnumerableImpl(_readers, _sortComparer, _maxDuplicateDistance);
    }

    public void Dispose()
    {
        foreach (var reader in _readers)
        {
            reader.Dispose();
        }
    }

    private class EnumerableImpl : IEnumerable<LoggerEvent>
    {
        private readonly IRecorderReader[] _readers;
        private readonly IComparer<LoggerEvent> _comparer;
        private readonly int _maxDuplicateDistance;

        public EnumerableImpl(IRecorderReader[] readers, IComparer<LoggerEvent> comparer, int maxDuplicateDistance)
        {
            _readers = readers;
            _comparer = comparer;
            _maxDuplicateDistance = maxDuplicateDistance;
        }

        public IEnumerator<LoggerEvent> GetEnumerator()
        {
            // Each enumeration calls Read on every reader again and builds fresh merge and
            // duplicate state.
            return new EnumeratorImpl(_readers.Select(c => c.Read()).ToArray(), _comparer, _maxDuplicateDistance);
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    private class EnumeratorImpl : IEnumerator<LoggerEvent>
    {
        private readonly IEnumerable<LoggerEvent>[] _enumerables;
        private readonly IComparer<LoggerEvent> _comparer;
        private IEnumerator<LoggerEvent>[] _enumerators;
        private bool[] _valid;
        private LoggerEvent? _current;
        /// <summary>
        /// Recently chosen valid frames that later frames are checked against; null when detection
        /// is off.
        /// </summary>
        private readonly Queue<FrameEvent>? _potentialDuplicates;
        private readonly int _maxPotentialDuplicatesQueueLength;
        private readonly int _maxDuplicateDistance;

        public EnumeratorImpl(IEnumerable<LoggerEvent>[] enumerables, IComparer<LoggerEvent> comparer, int maxDuplicateDistance)
        {
            _enumerables = enumerables;
            _comparer = comparer;
            _maxDuplicateDistance = maxDuplicateDistance;
            _enumerators = _enumerables.Select(c => c.GetEnumerator()).ToArray();
            // _valid[i] says whether input i currently holds an event. Every input is primed here,
            // so creating the enumerator already reads one event from each.
            _valid = _enumerators.Select(c => c.MoveNext()).ToArray();
            if (maxDuplicateDistance > 0)
            {
                // With 4 inputs this bound is 12. The trimming in FindDuplicate keeps the queue at
                // no more than 11 frames.
                _maxPotentialDuplicatesQueueLength = 3 * enumerables.Length;
                _potentialDuplicates = new Queue<FrameEvent>(_maxPotentialDuplicatesQueueLength);
            }
        }

        public void Dispose()
        {
            foreach (var enumerator in _enumerators)
            {
                enumerator.Dispose();
            }
        }

        // Returns true if there is at least one input left
        public bool MoveNext()
        {
            // Loops while the chosen event is a duplicate. A duplicate is consumed from its input
            // but never returned.
            do
            {
                _current = null;
                var selected = -1;
                LoggerEvent? candidate = null;
                for (var i = 0; i < _enumerators.Length; i++)
                {
                    if (_valid[i])
                    {
                        // Only a strictly smaller event replaces the candidate, so on equal
                        // comparison the input with the lowest index wins.
                        if (candidate == null || _comparer.Compare(_enumerators[i].Current, candidate) < 0)
                        {
                            selected = i;
                            candidate = _enumerators[i].Current;
                        }
                    }
                }

                if (candidate == null)
                {
                    return false;
                }
                _current = candidate;
                // Only the input that supplied the chosen event advances.
                _valid[selected] = _enumerators[selected].MoveNext();
            } 
            while (this.FindDuplicate(_current) != null);

            return true;
        }

        public void Reset()
        {
            foreach (var enumerator in _enumerators)
            {
                enumerator.Dispose();
            }
            _enumerators = _enumerables.Select(c => c.GetEnumerator()).ToArray();
            _valid = _enumerators.Select(c => c.MoveNext()).ToArray();
            // Clearing the history makes a restarted enumeration treat every frame as unseen.
            _potentialDuplicates?.Clear();
        }

        public LoggerEvent Current => _current!;

        object IEnumerator.Current => Current;

        private LoggerEvent? FindDuplicate(LoggerEvent loggerEvent)
        {
            LoggerEvent? result = null;
            if (_potentialDuplicates != null)
            {
                // Only FrameEvents with IsValidMessage take part. Other events are never
                // duplicates and are never queued.
                if (loggerEvent is FrameEvent frameReceivedEvent && frameReceivedEvent.IsValidMessage)
                {
                    result = _potentialDuplicates.FirstOrDefault(c =>
                    {
                        // With the default window of 1000, frames 400 ms apart can match, while
                        // frames 1.2 s apart cannot.
                        if (Math.Abs((frameReceivedEvent.Timestamp - c.Timestamp).TotalMilliseconds) <= _maxDuplicateDistance)
                        {
                            // A frame matches only if it came from another interface or is marked
                            // repeated, and all addressing and transport fields agree. Payload
                            // bytes are compared unless the APCI is None.
                            if ((frameReceivedEvent.IsRepeated || c.Interface != frameReceivedEvent.Interface) &&
                                c.SourceAddress.Equals(frameReceivedEvent.SourceAddress) &&
                                c.DestinationAddress.Equals(frameReceivedEvent.DestinationAddress) &&
                                c.TpduLength == frameReceivedEvent.TpduLength &&
                                c.Tpci == frameReceivedEvent.Tpci &&
                                c.TlSequenceNumber == frameReceivedEvent.TlSequenceNumber &&
                                c.Apci == frameReceivedEvent.Apci &&
                                (c.Apci == Core.Dissector.ApplicationLayer.Apci.None || c.RawAsdu != null && frameReceivedEvent.RawAsdu != null && c.RawAsdu.SequenceEqual(frameReceivedEvent.RawAsdu)))
                            {
                                return true;
                            }
                        }
                        return false;
                    });

                    // Dequeues until Count is at most the bound minus two, so after the enqueue
                    // below it holds at most the bound minus one.
                    while (_potentialDuplicates.Count >= (_maxPotentialDuplicatesQueueLength - 1))
                    {
                        _potentialDuplicates.Dequeue();
                    }
                    // The frame is queued even when a match was found, so later copies can match
                    // against it too.
                    _potentialDuplicates.Enqueue(frameReceivedEvent);
                }
            }
            return result;
        }
    }
}
