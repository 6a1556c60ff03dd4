/*
 * Wraps one LoggerEvent for display in the event list, exposing column values that depend on the
 * event's concrete type and giving null, or a fixed label, where a column does not apply. It also
 * holds UI-only state (selection, bookmark, filter match) with change notification. A tag
 * collection is built on first access, and edits to it are written back to the wrapped event.
 * UpdateOnProjectInformationChanged re-raises notifications for the columns that show
 * project-derived names or data, so bound views re-read them without the wrapper being replaced.
 */
using System;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Data;
using System.Linq;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using GalaSoft.MvvmLight.Messaging;
using Lorvinor.Recorder.Core;
using Lorvinor.Recorder.Core.Dissector;
using Lorvinor.Recorder.Core.Dissector.ApplicationLayer;
using Lorvinor.Recorder.Core.Events;
using Lorvinor.Recorder.Core.MetaData;
using Lorvinor.Recorder.Core.Utilities;

namespace Lorvinor.Recorder.RecorderUI.ViewModel
{
    public class LoggerEventViewModel : ViewModelBase
    {
        private readonly LoggerEvent _loggerEvent;
        private bool _isSelected;
        private bool _isBookmarked;
        private FilterMatch _filterMatch;
        private ObservableCollection<string> _tagList;


        public LoggerEventViewModel(LoggerEvent loggerEvent)
        {
            _loggerEvent = loggerEvent;
        }

        /// <summary>
        /// Only these four values are re-announced, so bindings re-read them while all other
        /// columns keep their last value.
        /// </summary>
        internal void UpdateOnProjectInformationChanged()
        {
            RaisePropertyChanged(() => SourceName);
            RaisePropertyChanged(() => DestinationName);
            RaisePropertyChanged(() => Service);
            RaisePropertyChanged(() => Data);
        }

        public LoggerEvent Event
        {
            get { return _loggerEvent; }
        }

        public bool IsSelected
        {
            get { return _isSelected; }
            set { Set(() => IsSelected, ref _isSelected, value); }
        }

        public FilterMatch FilterMatch
        {
            get { return _filterMatch; }
            set { Set(() => FilterMatch, ref _filterMatch, value); }
        }

        public bool IsBookmarked
        {
            get { return _isBookmarked; }
            set { Set(() => IsBookmarked, ref _isBookmarked, value); }
        }

        public DateTime Timestamp
        {
            get { return _loggerEvent.Timestamp; }
        }

        public DateTime LocalTimestamp
        {
            get { return _loggerEvent.LocalTimestamp; }
        }

        public string Interface
        {
            get { return _loggerEvent.Interface; }
        }

        /// <summary>
        /// Frames give their raw bytes as a hex string; other event kinds give null.
        /// </summary>
        public string RawData
        {
            get
            {
                // ReSharper disable SuspiciousTypeConversion.Global
                if (_loggerEvent is FrameEvent)
                    return HexConverter.FormatHex(((FrameEvent) _loggerEvent).RawData);
                return null;
            }
        }

        public string SourceAddress
        {
            get
            {
                if (_loggerEvent is FrameEvent)
                    return ((FrameEvent) _loggerEvent).SourceAddress.ToString();
                return null;
            }
        }

        public string SourceName
        {
            get
            {
                if (_loggerEvent is FrameEvent)
                    return ((FrameEvent) _loggerEvent).SourceName;
                return null;
            }
        }

        public string DestinationAddress
        {
            get
            {
                if (_loggerEvent is FrameEvent)
                    return ((FrameEvent) _loggerEvent).DestinationAddress.ToString();
                return null;
            }
        }

        public string DestinationName
        {
            get
            {
                if (_loggerEvent is FrameEvent)
                {
                    return ((FrameEvent)_loggerEvent).DestinationName;
                }
                return null;
            }
        }

        public byte? HopCount
        {
            get
            {
                if (_loggerEvent is FrameEvent)
                    return ((FrameEvent)_loggerEvent).HopCount;
                return null;
            }
        }

        /// <summary>
        /// Checks are made in order. An invalid frame gives "Invalid", and an acknowledgement frame
        /// gives its Ack value. A frame with no APCI gives its TPCI, with the transport sequence
        /// number appended for TNak, TDataConnected and TAck, for example "TAck#3". Any other frame
        /// gives its APCI name, and busload and meta events give fixed labels.
        /// </summary>
        public string Service
        {
            get
            {
                if (_loggerEvent is FrameEvent)
                {
                    var frame = (FrameEvent) _loggerEvent;
                    if (frame.IsValidMessage)
                    {
                        var knxTp = frame.Message as KnxMessageBusmonTp;
                        if (knxTp?.IsAck ?? false)
                            return knxTp.Ack.ToString();

                        if (frame.Apci == Apci.None)
                        {
                            var tpci = frame.Tpci;
                            if (tpci == Tpci.TNak || tpci == Tpci.TDataConnected || tpci == Tpci.TAck)
                                return $"{tpci}#{frame.TlSequenceNumber}";
                            return frame.Tpci.ToString();
                        }
                        return frame.Apci.ToString();
                    }
                    else
                    {
                        return "Invalid";
                    }
                }

                if (_loggerEvent is BusloadEvent)
                    return "Busload";

                if (_loggerEvent is MetaEvent)
                    return "Meta";

                return null;
            }
        }

        /// <summary>
        /// A datapoint type is given only for frames that carry a message sent to a group
        /// destination; everything else gives null.
        /// </summary>
        public DatapointTypeId DatapointType
        {
            get
            {
                if (_loggerEvent is FrameEvent)
                {
                    var msg = ((FrameEvent)_loggerEvent).Message;
                    if (msg != null && msg.IsDestinationGroup)
                        return ((FrameEvent)_loggerEvent).DatapointType;
                }

                return null;
            }
        }

        /// <summary>
        /// Frames show their ASDU, busload events their MeanMaximum text and meta events their meta
        /// type.
        /// </summary>
        public string Data
        {
            get
            {
                if (_loggerEvent is FrameEvent)
                    return ((FrameEvent)_loggerEvent).Asdu?.ToString();

                if (_loggerEvent is BusloadEvent)
                    return ((BusloadEvent)_loggerEvent).MeanMaximum;

                if (_loggerEvent is MetaEvent)
                    return ((MetaEvent)_loggerEvent).Type.ToString();

                return null;
            }
        }

        /// <summary>
        /// Non-frame events report Apci.None.
        /// </summary>
        public Apci Apci => (_loggerEvent as FrameEvent)?.Apci ?? Apci.None;

        public string FormattedData => _loggerEvent.FormattedData;

        /// <summary>
        /// Non-frame events fall back to the Data column.
        /// </summary>
        public string FormattedValue
        {
            get
            {
                if (_loggerEvent is FrameEvent)
                    return ((FrameEvent) _loggerEvent).FormattedValue;

                return Data;
            }
        }

        public string Tags
        {
            get { return _loggerEvent.Tags; }
        }

        /// <summary>
        /// Built on the first read as a copy of the event's tags, or as an empty list when the
        /// event has none; later reads return the same instance.
        /// </summary>
        public ObservableCollection<string> TagList
        {
            get
            {
                if (_tagList == null)
                {
                    _tagList = _loggerEvent.TagList != null ? new ObservableCollection<string>(_loggerEvent.TagList) : new ObservableCollection<string>();

                    // Single adds and removes are passed straight to the event; this keeps the
                    // event's tags in step with the collection.
                    _tagList.CollectionChanged += (sender, args) =>
                    {
                        switch (args.Action)
                        {
                            case NotifyCollectionChangedAction.Add:
                                foreach (string tag in args.NewItems.Cast<string>())
                                    _loggerEvent.AddTag(tag);
                                break;

                            case NotifyCollectionChangedAction.Remove:
                                foreach (string tag in args.OldItems.Cast<string>())
                                    _loggerEvent.RemoveTag(tag);
                                break;

                            // Reset, Replace and Move give no usable item lists, so both sides are
                            // compared instead. For example, event tags {a,b} and a collection of
                            // {a,c} remove b and add c. ToList snapshots each difference before
                            // the event is changed.
                            default:
                                foreach (string tag in (_loggerEvent.TagList ?? Enumerable.Empty<string>()).Except(_tagList).ToList())
                                    _loggerEvent.RemoveTag(tag);
                                foreach (string tag in _tagList.Except(_loggerEvent.TagList ?? Enumerable.Empty<string>()).ToList())
                                    _loggerEvent.AddTag(tag);
                                break;
                        }
                        // Raised after every change so that bindings to the Tags text re-read it.
                        RaisePropertyChanged(() => Tags);
                    };
                }
                return _tagList;
            }
        }

        /// <summary>
        /// The index string is passed as the format to the event's Format, with both other
        /// arguments null, so a binding can ask for a formatted value by key.
        /// </summary>
        public string this[string format]
        {
            get { return _loggerEvent.Format(format, null, null); }
        }
    }
}
