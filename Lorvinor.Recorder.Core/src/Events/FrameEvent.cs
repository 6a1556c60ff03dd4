/*
 * Holds one captured frame, optionally with decryption results, and decodes it on demand into a
 * KnxMessage. The first successful decode is cached, so the frame format chosen on that call fixes
 * the result for all later reads. Most properties forward to that message and return fixed
 * fallbacks when nothing decodes. Formatting tries raw hex first, then the message's own
 * placeholders, and finally the base event ones.
 */
using System.ComponentModel;
using Lorvinor.Recorder.Core.Dissector;
using Lorvinor.Recorder.Core.Dissector.ApplicationLayer;
using Lorvinor.Recorder.Core.MetaData;
using Lorvinor.Recorder.Core.Serialization;

namespace Lorvinor.Recorder.Core.Events;

public sealed class FrameEvent(
    DateTime timestamp,
    string interfaceId,
    byte[] data,
    DecryptionStatus? decryptionStatus,
    byte[]? decryptedData,
    List<string>? tags = null)
    : LoggerEvent(timestamp, interfaceId, tags)
{
    private readonly byte[] _data = data;
    private readonly DecryptionStatus? _decryptionStatus = decryptionStatus;
    private readonly byte[]? _decryptedData = decryptedData;
    /// <summary>
    /// Decode cache; a null result is stored as null too, so an undecodable frame is re-checked on
    /// each later call.
    /// </summary>
    private KnxMessage? _knxMessage;

    public FrameEvent(DateTime timestamp, string interfaceId, byte[] data, List<string>? tags = null)
        : this(timestamp, interfaceId, data, null, null, tags)
    {
    }

    /// <summary>
    /// Consulted only when GetMessage receives Unknown; changing it after a successful decode has
    /// no effect because of the cache.
    /// </summary>
    [Browsable(false)]
    public BusmonFrameFormat BusmonFrameFormat { get; set; }

    public override EventType EventType => EventType.Frame;

    public override string ShortEventTypeName => "T";

    public byte[] RawData => _data;

    public bool IsValidMessage
    {
        get
        {
            if (_data == null)
            {
                return false;
            }

            if (_data.Length < 2)
            {
                return false;
            }

            // data[1] counts the bytes that follow the first two, so [code, 3, …] needs at least 5
            // bytes before anything else is checked.
            if (_data.Length < 2 + _data[1])
            {
                return false;
            }

            if (_data[0] == (byte)MessageCode.LBusmonInd)
            {
                // For bus-monitor frames the bytes after 2 + data[1] must number exactly 1 or at
                // least 6, e.g. a remainder of 3 fails; other codes need at least 7.
                if (_data.Length - (2 + _data[1]) != 1 && _data.Length - (2 + _data[1]) < 6)
                {
                    return false;
                }
            }
            else
            {
                if (_data.Length - (2 + _data[1]) < 7)
                {
                    return false;
                }
            }

            return true;
        }
    }

    public KnxMessage? GetMessage(BusmonFrameFormat busmonFrameFormat = BusmonFrameFormat.Unknown)
    {
        if (_knxMessage != null)
        {
            return _knxMessage;
        }

        if (busmonFrameFormat == BusmonFrameFormat.Unknown)
        {
            busmonFrameFormat = BusmonFrameFormat;
        }

        // Decrypted bytes are decoded without the length checks, which only inspect _data.
        if (_decryptedData != null)
        {
            return _knxMessage = KnxMessage.Create(_decryptedData, busmonFrameFormat);
        }

        return _knxMessage = IsValidMessage
            ? KnxMessage.Create(_data, busmonFrameFormat)
            : null;
    }

    [Browsable(false)]
    public KnxMessage? Message => GetMessage(BusmonFrameFormat.Unknown);

    /// <summary>
    /// Reads _data directly, so it throws on an empty or null array where IsValidMessage returns
    /// false.
    /// </summary>
    public MessageCode MessageCode => (MessageCode)_data[0];

    /// <summary>
    /// Builds a new wrapper on every read.
    /// </summary>
    public AdditionalInfoCollection AdditionalInfo => new AdditionalInfoCollection(Message?.AdditionalInfo ?? []);

    public bool IsTpLinkLayerAck => Message is KnxMessageBusmonTp { IsAck: true };

    public bool IsExtendedFrame => Message?.IsExtendedFrame ?? false;

    public bool IsStandardFrame => Message?.IsStandardFrame ?? false;

    public bool IsRepeated => Message?.IsRepeated ?? false;

    public bool IsBroadcast => Message?.IsBroadcast ?? false;

    public bool IsSystemBroadcast => Message?.IsSystemBroadcast ?? false;

    /// <summary>
    /// When no message decodes, this and the following properties return their shown fallbacks,
    /// which look like real values; test Message for null to tell them apart.
    /// </summary>
    public Dissector.Priority Priority => Message?.Priority ?? Dissector.Priority.System;

    public bool IsDestinationIndividual => Message?.IsDestinationIndividual ?? false;

    public bool IsDestinationGroup => Message?.IsDestinationGroup ?? false;

    public byte HopCount => Message?.HopCount ?? 0;

    public byte ExtendedFrameFormat => Message?.ExtendedFrameFormat ?? 0;

    public IndividualAddress SourceAddress => Message?.SourceAddress ?? new IndividualAddress(0);

    public KnxAddress DestinationAddress => Message?.DestinationAddress ?? new IndividualAddress(0);

    public byte TpduLength => Message?.TpduLength ?? 0;

    public Tpci Tpci => Message?.Tpci ?? Tpci.TData;

    public byte TlSequenceNumber => Message?.TlSequenceNumber ?? 0;

    public Apci Apci => Message?.Apci ?? Apci.AGroupValueRead;

    [Browsable(false)]
    public byte[]? RawAsdu => Message?.RawAsdu;

    public Asdu? Asdu => Message?.Asdu;

    /// <summary>
    /// The ! only silences the nullable warning; an unset ServiceProvider is still passed on as
    /// null.
    /// </summary>
    public string? SourceName => Message?.GetSourceName(ServiceProvider!);

    public string? DestinationName => Message?.GetDestinationName(ServiceProvider!);

    public DatapointTypeId? DatapointType => Message?.GetDatapointType(ServiceProvider!);

    public object? Value => Message?.GetValue(ServiceProvider!);

    public string? FormattedValue => Message?.GetFormattedValue(ServiceProvider!);

    protected override string? FormatPart(string info, string? infoFmt, IServiceProvider? serviceProvider)
    {
        if (info is "RawData" or "D")
        {
            return Convert.ToHexString(RawData);
        }

        // Link-layer acks on TP skip message formatting and get only base placeholders.
        if (Message is { } knxMessage && knxMessage is not KnxMessageBusmonTp { IsAck: true })
        {
            // A null from the message means it does not know the placeholder, so the base gets a
            // turn; the caller's provider takes precedence over the event's own.
            if (knxMessage.FormatPart(info, infoFmt, serviceProvider ?? ServiceProvider) is { } value)
            {
                return value;
            }
        }

        return base.FormatPart(info, infoFmt, serviceProvider);
    }
}
