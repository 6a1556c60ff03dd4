#pragma warning disable CS8524 // The switch expression does not handle some values of its input type (it is not exhaustive) involving an unnamed enum value.

namespace Lorvinor.Recorder.Core.Dissector;

using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using Lorvinor.Recorder.Core.Dissector.AdditionalInfo;
using Lorvinor.Recorder.Core.Dissector.ApplicationLayer;
using Lorvinor.Recorder.Core.MetaData;
using Lorvinor.Recorder.Core.Utilities;
using Microsoft.Extensions.DependencyInjection;

/// <summary>
/// Represents the base class of KNX and KNX Busmonitor messages.
/// </summary>
public class KnxMessage
{
    private readonly byte[] _buffer;

    /// <summary>
    /// Checks if buffer contains valid KNX raw data and returns <c>true</c> if buffer contains valid data and <c>false</c> if buffer is <c>null</c> or it was too short.
    /// </summary>
    /// <param name="buffer">Bytes to check, starting in first byte of buffer</param>
    public static bool IsValidRawData(byte[] buffer)
    {
        if (buffer == null)
            return false;

        if (buffer.Length < 2)
            return false;

        if (buffer.Length < 2 + buffer[1])
            return false;

        return true;
    }

    /// <summary>
    /// Creates an instance of KNX or KNX Busmonitor frames from supplied data.<br/>
    /// Busmonitor frame format is auto-detected by default.
    /// </summary>
    /// <param name="buffer">Bytes which will be parsed, starting in the first byte.</param>
    /// <param name="busmonFrameFormat">Specify busmonitor frame format, or use the default setting <see cref="BusmonFrameFormat.Unknown"/> to automatically detect frame format.</param>
    /// <exception cref="ArgumentOutOfRangeException">Invalid argument <paramref name="busmonFrameFormat"/> supplied. Must be one of <see cref="BusmonFrameFormat.Unknown"/>, <see cref="BusmonFrameFormat.Rf"/> or <see cref="BusmonFrameFormat.Tp"/>.</exception>
    /// <returns>An instance of <see cref="KnxMessageBusmonTp"/>, <see cref="KnxMessageBusmonRf"/> or <see cref="KnxMessage"/> (containing KNX).</returns>
	public static KnxMessage Create(byte[] buffer, BusmonFrameFormat busmonFrameFormat = BusmonFrameFormat.Unknown)
    { 
		return buffer[0] switch
		{
			// Busmonitor frame KNX TP or KNX RF
			(byte)MessageCode.LBusmonInd => busmonFrameFormat switch
			{
				BusmonFrameFormat.Unknown => GuessBusmonFrameFormat(buffer) switch
				{
					BusmonFrameFormat.Tp => new KnxMessageBusmonTp(buffer),
					BusmonFrameFormat.Rf => new KnxMessageBusmonRf(buffer),
					_ => throw new ArgumentOutOfRangeException(nameof(busmonFrameFormat), busmonFrameFormat, null)
				},
				BusmonFrameFormat.Tp => new KnxMessageBusmonTp(buffer),
				BusmonFrameFormat.Rf => new KnxMessageBusmonRf(buffer),
				_ => throw new ArgumentOutOfRangeException(nameof(busmonFrameFormat),busmonFrameFormat, null)
			},
			// KNX frame
			_ => new KnxMessage(buffer),
		};
	}

    /// <summary>
    /// Tries to guess busmonitor frame format from supplied buffer, by using a simple heuristic.
    /// </summary>
    public static BusmonFrameFormat GuessBusmonFrameFormat(byte[] buffer)
    {
        if (buffer[0] != (byte)MessageCode.LBusmonInd)
            return BusmonFrameFormat.Unknown;

        var frameOffset = 2 + buffer[1];
        if (buffer.Length > frameOffset + 2)
        {
            if (buffer[frameOffset + 1] == 0x44 || buffer[frameOffset + 1] == 0x00)
            {
                // This is RF frame data
                if (buffer[frameOffset + 2] == 0xFF)
                {
                    return BusmonFrameFormat.Rf;
                }
            }
        }

        // Chose KnxTp as it is more intuitive
        return BusmonFrameFormat.Tp;
    }

    internal KnxMessage(byte[] buffer)
    {
        _buffer = buffer;
    }

    /// <summary>
    /// Gets the underlying raw bytes.
    /// </summary>
    [Browsable(false)] public byte[] RawData => _buffer;

    /// <summary>
    /// Gets the message code.
    /// </summary>
    public MessageCode MessageCode => (MessageCode)_buffer[0];

    /// <summary>
    /// Gets the additional info length.
    /// </summary>
    protected byte AdditionalInfoLength => _buffer[1];

    /// <summary>
    /// Gets the additional information.
    /// </summary>
    [Browsable(false)] public virtual IEnumerable<Dissector.AdditionalInfo.AdditionalInfo> AdditionalInfo
    {
        get
        {
	        var offset = (byte)2;
	        
	        while (offset < 2 + AdditionalInfoLength)
	        {
		        var ai = Dissector.AdditionalInfo.AdditionalInfo.Create(_buffer, offset);

		        yield return ai;

                offset += (byte)(2 + _buffer[offset + 1]);
	        }
        }
    }

    /// <summary>
    /// Gets the first control field.
    /// </summary>
    [Browsable(false)] public virtual byte Ctrl1 => _buffer[2 + AdditionalInfoLength];

    /// <summary>
    /// Gets if message is an extended frame (K=0).
    /// </summary>
    public bool IsExtendedFrame => (Ctrl1 & 0x80) == 0;

    /// <summary>
    /// Gets if message is a standard frame (K=1)
    /// </summary>
    public bool IsStandardFrame => !IsExtendedFrame;

    /// <summary>
    /// Gets a value indicating if message is retransmitted (R=0).<br/>
    /// For KnxPhysicalMedium.TpRf true: send by RF backbone node, false: send by RF BiBat node.
    /// </summary>
    public bool IsRepeated => (Ctrl1 & 0x20) == 0;

    /// <summary>
    /// Gets a value indicating if message is broadcast.
    /// </summary>
    public bool IsBroadcast => IsDestinationGroup && RawDestinationAddress == 0;

    /// <summary>
    /// Gets a value indicating if message is a system broadcast (P=0).
    /// </summary>
    public bool IsSystemBroadcast => (Ctrl1 & 0x10) == 0;

    /// <summary>
    /// Gets the priority.
    /// </summary>
    public Priority Priority => (Priority)((Ctrl1 & 0x0C) >> 2);

    /// <summary>
    /// Gets a value indicating if an acknowledgment is required. (A=1)
    /// </summary>
    [Browsable(false)] public bool IsAcknowledgeRequested => (Ctrl1 & 0x02) != 0;

    /// <summary>
    /// Gets a value indicating if message is confirmed (F = 0) or not (F = 1).
    /// </summary>
    [Browsable(false)] public bool IsConfirmed => (Ctrl1 & 0x01) == 0;

    /// <summary>
    /// Gets the second control field.
    /// </summary>
    [Browsable(false)] public virtual byte Ctrl2 => _buffer[2 + AdditionalInfoLength + 1];

    /// <summary>
    /// Gets if message has individual destination address (DAF=0).
    /// </summary>
    public bool IsDestinationIndividual => (Ctrl2 & 0x80) == 0;

    /// <summary>
    /// Gets if message has group destination address (DAF=1).
    /// </summary>
    public bool IsDestinationGroup => !IsDestinationIndividual;

    /// <summary>
    /// Gets the hop count.
    /// </summary>
    public byte HopCount => (byte)((Ctrl2 & 0x70) >> 4);

    /// <summary>
    /// Gets the extended frame format.
    /// </summary>
    public byte ExtendedFrameFormat => (byte)(Ctrl2 & 0x0F);

    /// <summary>
    /// Gets the source address.
    /// </summary>
    [AdditionalTypeInfo(10)] public virtual IndividualAddress SourceAddress => BufferExtractor.ExtractUInt16(_buffer, 2 + AdditionalInfoLength + 2);

    /// <summary>
    /// Gets the destination address.
    /// </summary>
    protected virtual ushort RawDestinationAddress => BufferExtractor.ExtractUInt16(_buffer, 2 + AdditionalInfoLength + 4);

    /// <summary>
    /// Gets the destination address, either <see cref="IndividualAddress"/> if <see cref="IsDestinationIndividual"/> is <c>true</c> or a <see cref="GroupAddress"/> if <see cref="IsDestinationGroup"/> is <c>true</c>
    /// </summary>
    [AdditionalTypeInfo(10)] public KnxAddress DestinationAddress
    {
	    get
	    {
		    var raw = RawDestinationAddress;
			return IsDestinationIndividual ? new IndividualAddress(raw) : new GroupAddress(raw);
	    }
    }

    /// <summary>
    /// Gets the data length queried by layer 2 (TLL).
    /// </summary>
    public virtual byte TpduLength => _buffer[2 + AdditionalInfoLength + 6];

    /// <summary>
    /// Gets the raw transport control interface data.
    /// </summary>
    protected virtual byte RawTpci => _buffer[2 + AdditionalInfoLength + 7];

    /// <summary>
    /// Gets the type of the message using <see cref="Tpci"/> enum.
    /// </summary>
    public Tpci Tpci
    {
        get
        {
            // Get raw TPCI
            var rawTpci = RawTpci;

            // Clear remaining bits if masked data TPDU (xDTG-xxxx-xxxx)
            if ((rawTpci & 0x40) != 0)
                rawTpci &= 0xC3;

            // Clear remaining bits if not masked data TPDU (0xSS-SSSS-xx)
            if ((rawTpci & 0x80) == 0)
                rawTpci &= 0xFC;

            return (Tpci)rawTpci;
        }
    }

    /// <summary>
    /// Gets the transport layer sequence number.
    /// </summary>
    public byte TlSequenceNumber => (byte)((RawTpci & 0x3C) >> 2);

    /// <summary>
    /// Gets the raw application control interface.
    /// </summary>
    protected virtual ushort RawApci => BufferExtractor.ExtractUInt16(_buffer, 2 + AdditionalInfoLength + 7);

    /// <summary>
    /// Gets the application control interface.
    /// </summary>
    public Apci Apci
    {
        get
        {
            if (TpduLength == 0)
                return Apci.None;

            var apci = (Apci)(RawApci & 0x03FF);

            if (apci.IsShortApci())
                apci = (Apci)((ushort)apci & 0x03C0);

            return apci;
        }
    }

    /// <summary>
    /// Gets a slice of the raw TPDU data of this message.
    /// </summary>
    /// <param name="offs">Offset in bytes, starting at 0 for the first byte.</param>
    /// <param name="len">Number of bytes to read.</param>
    protected virtual Span<byte> GetRawData(int offs, int len)
    {
        return new Span<byte>(_buffer, 2 + AdditionalInfoLength + 8 + offs, len);
    }

    /// <summary>
    /// Gets the application service data unit.
    /// </summary>
    /// <returns>A byte array holding ASDU, APDU without APCI field.</returns>
    [Browsable(false)]
    public byte[] RawAsdu
    {
        get
        {
            if (this.Apci == Apci.None)
                return null;

            Span<byte> raw = null;

            if (this.Apci.IsShortApci())
            {
                raw = GetRawData(0, this.TpduLength);

                if (!raw.IsEmpty)
                {
                    var rawArr = raw.ToArray();
                    rawArr[0] &= 0x3F;
                    return rawArr;
                }
            }
            else if (this.TpduLength > 1)
            {
                raw = GetRawData(1, this.TpduLength - 1);
            }

            return raw.ToArray();
        }
    }

    /// <summary>
    /// Gets the application service data unit wrapped (APCI is not included in RawAsdu as opposed to ISO standard).
    /// </summary>
    public Asdu Asdu
    {
        get
        {
            var raw = this.RawAsdu;
            if (raw == null)
                return null;

            Asdu asdu = null;

            switch (this.Apci)
            {
                case Apci.AGroupValueRead:
                case Apci.AGroupValueResponse:
                case Apci.AGroupValueWrite:
                    asdu = GroupValueAsdu.Parse(this.Apci, raw);
                    break;
                case Apci.AIndividualAddressWrite:
                    asdu = IndividualAddressWriteAsdu.Parse(this.Apci, raw);
                    break;
                case Apci.ASystemNetworkParameterRead:
                case Apci.ASystemNetworkParameterResponse:
                case Apci.ASystemNetworkParameterWrite:
                    asdu = SystemNetworkParameterAsdu.Parse(this.Apci, raw);
                    break;
                case Apci.ADeviceDescriptorRead:
                    asdu = DeviceDescriptorReadAsdu.Parse(this.Apci, raw);
                    break;
                case Apci.ADeviceDescriptorResponse:
                    asdu = DeviceDescriptorResponseAsdu.Parse(this.Apci, raw);
                    break;
                case Apci.AADCRead:
                    asdu = AdcReadRequestAsdu.Parse(this.Apci, raw);
                    break;
                case Apci.AADCResponse:
                    asdu = AdcReadResponseAsdu.Parse(this.Apci, raw);
                    break;
                case Apci.AMemoryRead:
                case Apci.AMemoryResponse:
                case Apci.AMemoryWrite:
                    asdu = MemoryAsdu.Parse(this.Apci, raw);
                    break;
                case Apci.AUMemoryRead:
                case Apci.AUMemoryResponse:
                case Apci.AUMemoryWrite:
                    asdu = UserMemoryAsdu.Parse(this.Apci, raw);
                    break;
                case Apci.AMemoryExtendedWrite:
                    asdu = MemoryExtendedWriteAsdu.Parse(this.Apci, raw);
                    break;
                case Apci.AMemoryExtendedRead:
                    asdu = MemoryExtendedReadAsdu.Parse(this.Apci, raw);
                    break;
                case Apci.AMemoryExtendedWriteResponse:
                case Apci.AMemoryExtendedReadResponse:
                    asdu = MemoryExtendedResponseAsdu.Parse(this.Apci, raw);
                    break;
                case Apci.AFunctionPropertyCommand:
                case Apci.AFunctionPropertyStateRead:
                    asdu = FunctionPropertyRequestAsdu.Parse(this.Apci, raw);
                    break;
                case Apci.AFunctionPropertyStateResponse:
                    asdu = FunctionPropertyResponseAsdu.Parse(this.Apci, raw);
                    break;
                case Apci.APropertyExtValueRead:
                case Apci.APropertyExtValueResponse:
                case Apci.APropertyExtValueWriteCon:
                case Apci.APropertyExtValueWriteUnCon:
                case Apci.APropertyExtValueInfoReport:
                    asdu = PropertyExtendedValueAsdu.Parse(this.Apci, raw);
                    break;
                case Apci.APropertyExtValueWriteConRes:
                    asdu = PropertyExtendedValueWriteConAsdu.Parse(this.Apci, raw);
                    break;
                case Apci.APropertyExtDescriptionRead:
                    asdu = PropertyExtendedDescriptionReadAsdu.Parse(this.Apci, raw);
                    break;
                case Apci.APropertyExtDescriptionResponse:
                    asdu = PropertyExtendedDescriptionResponseAsdu.Parse(this.Apci, raw);
                    break;
                case Apci.AFunctionPropertyExtCommand:
                case Apci.AFunctionPropertyExtStateRead:
                    asdu = FunctionPropertyExtendedRequestAsdu.Parse(this.Apci, raw);
                    break;
                case Apci.AFunctionPropertyExtStateResponse:
                    asdu = FunctionPropertyExtendedResponseAsdu.Parse(this.Apci, raw);
                    break;
                case Apci.ANetworkParameterRead:
                case Apci.ANetworkParameterResponse:
                case Apci.ANetworkParameterWrite:
                    asdu = NetworkParameterAsdu.Parse(this.Apci, raw);
                    break;
                case Apci.ASec:
                    switch (raw[0] & 0b0111_0111)
                    {
                        case 0:
                        case 0b0001_0000:
                            asdu = SecureDataAsdu.Parse(this.Apci, raw);
                            break;
                        case 0b0001_0010:
                            asdu = SecureSyncRequestAsdu.Parse(this.Apci, raw);
                            break;
                        case 0b0001_0011:
                            asdu = SecureSyncResponseAsdu.Parse(this.Apci, raw);
                            break;
                    }

                    break;
                case Apci.AIndividualAddressSerialNumberRead:
                case Apci.AIndividualAddressSerialNumberResponse:
                    asdu = IndividualAddressSerialNumberAsdu.Parse(this.Apci, raw);
                    break;
                case Apci.AIndividualAddressSerialNumberWrite:
                    asdu = IndividualAddressSerialNumberWriteAsdu.Parse(this.Apci, raw);
                    break;
                case Apci.ADomainAddressWrite:
                case Apci.ADomainAddressResponse:
                    asdu = DomainAddressAsdu.Parse(this.Apci, raw);
                    break;
                case Apci.ADomainAddressSerialNumberRead:
                case Apci.ADomainAddressSerialNumberResponse:
                case Apci.ADomainAddressSerialNumberWrite:
                case Apci.ADomainAddressSerialNumberInfoReport:
                    asdu = DomainAddressSerialNumberAsdu.Parse(this.Apci, raw);
                    break;
                case Apci.AConfirmedRestart:
                    asdu = ConfirmedRestartRequestAsdu.Parse(this.Apci, raw);
                    break;
                case Apci.AConfirmedRestartResponse:
                    asdu = ConfirmedRestartResponseAsdu.Parse(this.Apci, raw);
                    break;
                case Apci.AAuthorizeRequest:
                    asdu = AuthorizeRequestAsdu.Parse(this.Apci, raw);
                    break;
                case Apci.AAuthorizeResponse:
                    asdu = AuthorizeResponseAsdu.Parse(this.Apci, raw);
                    break;
                case Apci.AKeyWriteRequest:
                    asdu = KeyWriteRequestAsdu.Parse(this.Apci, raw);
                    break;
                case Apci.AKeyWriteResponse:
                    asdu = KeyWriteResponseAsdu.Parse(this.Apci, raw);
                    break;
                case Apci.APropertyValueRead:
                case Apci.APropertyValueResponse:
                case Apci.APropertyValueWrite:
                    asdu = PropertyValueAsdu.Parse(this.Apci, raw);
                    break;
                case Apci.APropertyDescriptionRead:
                    asdu = PropertyDescriptionReadAsdu.Parse(this.Apci, raw);
                    break;
                case Apci.APropertyDescriptionResponse:
                    asdu = PropertyDescriptionResponseAsdu.Parse(this.Apci, raw);
                    break;
                case Apci.ARouterMemoryRead:
                case Apci.ARouterMemoryResponse:
                case Apci.ARouterMemoryWrite:
                case Apci.ARoutingTableRead:
                case Apci.ARoutingTableResponse:
                case Apci.ARoutingTableWrite:
                    asdu = LegacyRouterMemoryAsdu.Parse(this.Apci, raw);
                    break;
                case Apci.ARoutingTableOpen:
                case Apci.AMemoryBitWrite:
                case Apci.AServiceInfo:
                case Apci.ADomainAddressRead:
                case Apci.ADomainAddressSelectiveRead:
                case Apci.ALinkRead:
                case Apci.ALinkResponse:
                case Apci.ALinkWrite:
                case Apci.AGroupPropValueRead:
                case Apci.AGroupPropValueResponse:
                case Apci.AGroupPropValueWrite:
                case Apci.AGroupPropValueInfoReport:
                default:
                    break;
            }

            return asdu ?? new Asdu(raw);
        }
    }

    /// <summary>
    /// Gets the source device name from project file, if this KNX message was generated from project data.
    /// </summary>
    /// <param name="serviceProvider">An instance of <see cref="IServiceProvider"/> from which project information (exposed as <see cref="IProjectInformation"/>) can be obtained.</param>
    [PropertyWithContext("SourceName")]
    public string GetSourceName(IServiceProvider serviceProvider)
    {
        return serviceProvider?.GetService<IProjectInformation>()?.GetDeviceName((ushort)this.SourceAddress);
    }

    /// <summary>
    /// Gets the source/destination name from project file, if this KNX message was generated from project data.
    /// </summary>
    /// <param name="serviceProvider">An instance of <see cref="IServiceProvider"/> from which project information (exposed as <see cref="IProjectInformation"/>) can be obtained.</param>
    [PropertyWithContext("DestinationName")]
    public string GetDestinationName(IServiceProvider serviceProvider)
    {
        if (this.IsBroadcast)
        {
	        return this.IsSystemBroadcast ? "SystemBroadcast" : "Broadcast";
        }

        if (this.IsDestinationIndividual)
        {
	        return serviceProvider?.GetService<IProjectInformation>()?.GetDeviceName((ushort)this.DestinationAddress);
        }

		return serviceProvider?.GetService<IProjectInformation>()?.GetGroupName((ushort)this.DestinationAddress);
    }

    /// <summary>
    /// Gets the datapoint type of the destination group from project file, if this KNX message was generated from project data.
    /// </summary>
    /// <param name="serviceProvider">An instance of <see cref="IServiceProvider"/> from which project information (exposed as <see cref="IProjectInformation"/>) can be obtained.</param>
    [PropertyWithContext("DatapointType"), AdditionalTypeInfo(10)]
    public DatapointTypeId GetDatapointType(IServiceProvider serviceProvider)
    {
        return this.IsDestinationGroup ? serviceProvider?.GetService<IProjectInformation>()?.GetDatapointTypeId((ushort)this.DestinationAddress) : null;
    }

    /// <summary>
    /// Gets value in ASDU in a appropriate format.
    /// </summary>
    /// <param name="serviceProvider">An instance of <see cref="IServiceProvider"/> from which project information (exposed as <see cref="IProjectInformation"/>) can be obtained.</param>
    [PropertyWithContext("Value")]
    public object GetValue(IServiceProvider serviceProvider)
    {
        var asdu = this.Asdu;
        if (asdu == null)
            return null;

        if (asdu is GroupValueAsdu groupValueAsdu)
        {
            if (this.IsDestinationGroup)
                groupValueAsdu.DatapointType = serviceProvider?.GetService<IProjectInformation>()?.GetDatapointTypeId((ushort)this.DestinationAddress);

            return groupValueAsdu.GetValue(serviceProvider);
        }

        return asdu.Format(serviceProvider);
    }

    /// <summary>
    /// Gets formatted value in ASDU in a appropriate format.
    /// </summary>
    /// <param name="serviceProvider">An instance of <see cref="IServiceProvider"/> from which project information (exposed as <see cref="IProjectInformation"/>) can be obtained.</param>
    [PropertyWithContext("FormattedValue")]
    public string GetFormattedValue(IServiceProvider serviceProvider)
    {
        var asdu = this.Asdu;
        if (asdu == null)
            return null;

        if (asdu is GroupValueAsdu groupValueAsdu)
        {
            if (this.IsDestinationGroup)
                groupValueAsdu.DatapointType = serviceProvider?.GetService<IProjectInformation>()?.GetDatapointTypeId((ushort)this.DestinationAddress);

            return groupValueAsdu.GetFormattedValue(serviceProvider);
        }

        return asdu.Format(serviceProvider);
    }

    /// <summary>
    /// Formats a part in a generic way using string flags.
    /// </summary>
    /// <param name="info">String specifying info in this message</param>
    /// <param name="infoFmt">Format in which this info is output (if applicable)</param>
    /// <param name="serviceProvider">An instance of <see cref="IServiceProvider"/> from which project information (exposed as <see cref="IProjectInformation"/>) can be obtained.</param>
    public string FormatPart(string info, string infoFmt, IServiceProvider serviceProvider)
    {
        switch (info)
        {
	        case "Priority":
		        return this.Priority.ToString(infoFmt);
	        case "HopCount":
		        return this.HopCount.ToString(infoFmt);
	        case "SourceAddress":
	        case "Source":
		        return this.SourceAddress.ToString(infoFmt ?? "Z", CultureInfo.InvariantCulture);
	        case "SourceName":
		        return this.GetSourceName(serviceProvider);
	        case "DestinationAddress":
	        case "Destination":
		        if (this.IsDestinationIndividual)
		        {
			        return this.DestinationAddress.ToString(infoFmt ?? "Z", CultureInfo.InvariantCulture);
		        }

		        if (this.IsBroadcast)
		        {
			        return this.IsSystemBroadcast ? "SystemBroadcast" : "Broadcast";
		        }

		        return this.DestinationAddress.ToString(infoFmt ?? "Z3", CultureInfo.InvariantCulture);
	        case "DestinationName":
		        return this.GetDestinationName(serviceProvider);
	        case "Tpci":
		        return this.Tpci.ToString(infoFmt);
	        case "TlSequenceNumber":
	        case "Seq":
		        return (this.Tpci & Tpci.TDataConnected) != 0 ? this.TlSequenceNumber.ToString(infoFmt) : null;
	        case "Apci":
		        return this.TpduLength == 0 ? null : this.Apci.ToString(infoFmt);
	        case "Value":
		        switch (this.GetValue(serviceProvider))
		        {
			        case null:
				        return null;
			        case byte[] value:
				        return Convert.ToHexString(value);
			        default:
				        return this.GetValue(serviceProvider).ToString();
		        }
	        case "FormattedValue":
		        return this.GetFormattedValue(serviceProvider);
	        case "Asdu":
		        switch (this.Asdu)
		        {
			        case null:
				        return null;
			        case GroupValueAsdu:
			        {
				        switch (this.GetValue(serviceProvider))
				        {
					        case byte[] bytVal:
						        return Convert.ToHexString(bytVal);
					        case null:
						        return null;
					        default:
						        return this.GetValue(serviceProvider).ToString();
				        }
			        }
			        default:
				        return this.Asdu.ToString(infoFmt);
		        }
	        case "DatapointType":
	        case "DPT":
		        return this.GetDatapointType(serviceProvider)?.ToString();
	        default:
	        {
		        if (Enum.TryParse(info, out AdditionalInfoType infoType))
		        {
			        var additionalInfo = this.AdditionalInfo.FirstOrDefault(a => a.Type == infoType);
			        if (additionalInfo != null)
			        {
				        return additionalInfo.ToString();
			        }
		        }

		        return null;
	        }
        }
    }

    /// <summary>
    /// Tries to decrypt an encrypted message.
    /// </summary>
    /// <param name="key">128 bit key byte array</param>
    /// <param name="plainMessage">When successful contains decrypted APCI.</param>
    /// <returns>True if successful, otherwise false.</returns>
    public bool TryDecrypt(SecureKey key, out KnxMessage plainMessage)
    {
        plainMessage = null;

        if (this.Asdu is not SecureDataAsdu secureData)
            return false;

        var iv = new byte[16];
        BufferExtractor.WriteUInt48(iv, 0, secureData.SequenceNumber);
        BufferExtractor.WriteUInt16(iv, 6, (ushort)this.SourceAddress);
        BufferExtractor.WriteUInt16(iv, 8, (ushort)this.DestinationAddress);
        iv[14] = 1;

        var input = secureData.Mac.Concat(secureData.EncryptedApdu).ToArray();
        var pad = this.GenerateCipherPad(key, input.Length, iv);

        var decrypted = input.Zip(pad, (a, b) => (byte)(a ^ b)).ToArray();

        var receivedMac = BufferExtractor.Extract(decrypted, 0, 4);
        var plainApdu = BufferExtractor.Extract(decrypted, 4, decrypted.Length - 4);

        var associatedData = new byte[] { secureData.SCF };
        if ((secureData.SCF & 0b0111_0111) == 0)
            associatedData = associatedData.Concat(plainApdu).ToArray();

        var b0 = new byte[16];
        BufferExtractor.WriteUInt48(b0, 0, secureData.SequenceNumber);
        BufferExtractor.WriteUInt16(b0, 6, (ushort)this.SourceAddress);
        BufferExtractor.WriteUInt16(b0, 8, (ushort)this.DestinationAddress);
        b0[11] = (byte)(this.Ctrl2 & 0b1000_1111);
        b0[12] = this.RawData[2 + this.AdditionalInfoLength + 7];
        b0[13] = this.RawData[2 + this.AdditionalInfoLength + 8];
        b0[15] = (byte)plainApdu.Length;

        var mac = this.CcmCalcCbcMac(key, associatedData, 0, associatedData.Length, plainApdu, 0, plainApdu.Length, b0).Take(4).ToArray();

        if (!mac.SequenceEqual(receivedMac))
            return false;

        var plainFrame = new byte[2 + this.AdditionalInfoLength + 7 + plainApdu.Length];
        Array.Copy(this.RawData, 0, plainFrame, 0, 2 + this.AdditionalInfoLength + 7);
        plainFrame[2 + this.AdditionalInfoLength + 7] = (byte)((this.RawData[2 + this.AdditionalInfoLength + 7] & 0xFC) | (plainApdu[0] & 0x03));
        Array.Copy(plainApdu, 1, plainFrame, 2 + this.AdditionalInfoLength + 8, plainApdu.Length - 1);
        plainFrame[2 + this.AdditionalInfoLength + 6] -= 13;

        plainMessage = Create(plainFrame);

        return true;
    }

    private byte[] CcmCalcCbcMac(SecureKey key, byte[] aBytes, int aOffset, int aLength, byte[] pBytes, int pOffset, int pLength, byte[] b0, bool padAfterA = false)
    {
        using var aesAdv = System.Security.Cryptography.Aes.Create();
        aesAdv.Mode = System.Security.Cryptography.CipherMode.CBC;
        aesAdv.BlockSize = 128;
        aesAdv.Key = (byte[])key;
        aesAdv.Padding = System.Security.Cryptography.PaddingMode.Zeros;
        aesAdv.IV = new byte[16];
        using var memTarget = new MemoryStream();
        using var cs = new System.Security.Cryptography.CryptoStream(memTarget, aesAdv.CreateEncryptor(), System.Security.Cryptography.CryptoStreamMode.Write);
        // Config->B0
        cs.Write(b0, 0, 16);
        // A data in cbc_mac mode
        var aLen = new byte[2];
        BufferExtractor.WriteUInt16(aLen, 0, (ushort)aLength);
        cs.Write(aLen, 0, aLen.Length);
        if (aBytes != null)
        {
            cs.Write(aBytes, aOffset, aLength);
        }

        if (padAfterA)
        {
            var padlen = 16 - (2 + (aLength & 0x0F));
            if (padlen < 16)
            {
                var pad = new byte[padlen];
                // Pad remainder of block
                cs.Write(pad, 0, pad.Length);
            }
        }

        // P data in cbc_mac mode
        if (pBytes != null)
        {
            cs.Write(pBytes, pOffset, pLength);
        }

        // CMac of config|A|[Pad]|P-Data
        cs.FlushFinalBlock();
        var result = new byte[16];
        // Read last block
        memTarget.Seek(-16, SeekOrigin.End);
        memTarget.Read(result, 0, 16);
        return result;
    }

    private byte[] GenerateCipherPad(SecureKey key, int length, byte[] ctr0)
    {
        if (length > 16 * 256)
        {
            throw new ArgumentOutOfRangeException(nameof(length), "max 16*256");
        }

        var ctr = new byte[ctr0.Length];
        ctr0.CopyTo(ctr, 0);

        using var aesAdv = System.Security.Cryptography.Aes.Create();
        aesAdv.Mode = System.Security.Cryptography.CipherMode.ECB;
        aesAdv.BlockSize = 128;
        aesAdv.Key = (byte[])key;
        using var memTarget = new MemoryStream();
        using var cs = new System.Security.Cryptography.CryptoStream(memTarget, aesAdv.CreateEncryptor(), System.Security.Cryptography.CryptoStreamMode.Write);
        var len = (length + 15) >> 4;
        // S_0 + 16 * N
        for (var i = 0; i < len; i++)
        {
            cs.Write(ctr, 0, ctr.Length);
            ctr[15]++;
        }
        return memTarget.ToArray();
    }
}
