/*
 * Lists application-layer service codes as ushort values. Every code except the None placeholder
 * fits in ten bits, 0x000 to 0x3ff. Some services, such as the group and memory services, use
 * multiples of 0x40 and leave the low six bits clear, while others, such as APropertyValueRead
 * 0x3d5, use bits across the whole range. Members are grouped by family rather than in numeric
 * order, which has no effect on their values.
 */
using System.Diagnostics.CodeAnalysis;

namespace Lorvinor.Recorder.Core.Dissector.ApplicationLayer;

[SuppressMessage("StyleCop.CSharp.DocumentationRules", "SA1602:Enumeration items should be documented", Justification = "Defined by the standard.")]
public enum Apci : ushort
{
    None = 0xffff, // No command - in cEMI L-Data frame, APDU is always at least 2 bytes long, so this can be used as an internal placeholder for chars with APCI actually undefined.
    /// <summary>
    /// Because 0x0000 is a real code, a default or zeroed Apci reads as AGroupValueRead, not None.
    /// </summary>
    AGroupValueRead = 0x0000,
    AGroupValueResponse = 0x0040,
    AGroupValueWrite = 0x0080,

    AIndividualAddressWrite = 0x00c0,
    AIndividualAddressRead = 0x0100,
    AIndividualAddressResponse = 0x140,

    ANetworkParameterRead = 0x3da,
    ANetworkParameterResponse = 0x3db,

    AIndividualAddressSerialNumberRead = 0x3dc,
    AIndividualAddressSerialNumberResponse = 0x3dd,
    AIndividualAddressSerialNumberWrite = 0x3de,

    ADomainAddressWrite = 0x3e0,
    ADomainAddressRead = 0x3e1,
    ADomainAddressResponse = 0x3e2,
    ADomainAddressSelectiveRead = 0x3e3,
    ANetworkParameterWrite = 0x3e4,
    ALinkRead = 0x3e5,
    ALinkResponse = 0x3e6,
    ALinkWrite = 0x3e7,

    ADomainAddressSerialNumberRead = 0x3ec,
    ADomainAddressSerialNumberResponse = 0x3ed,
    ADomainAddressSerialNumberWrite = 0x3ee,
    ADomainAddressSerialNumberInfoReport = 0x3ef,

    ASystemNetworkParameterRead = 0x1c8,
    ASystemNetworkParameterResponse = 0x1c9,
    ASystemNetworkParameterWrite = 0x1ca,

    ADeviceDescriptorRead = 0x300,
    ADeviceDescriptorResponse = 0x340,

    ARestart = 0x380,
    AConfirmedRestart = 0x381,
    AConfirmedRestartResponse = 0x3a1,

    AADCRead = 0x180,
    AADCResponse = 0x1c0,

    AAuthorizeRequest = 0x3d1,
    AAuthorizeResponse = 0x3d2,
    AKeyWriteRequest = 0x3d3,
    AKeyWriteResponse = 0x3d4,

    AMemoryRead = 0x200,
    AMemoryResponse = 0x240,
    AMemoryWrite = 0x280,

    /// <summary>
    /// The AUMemory codes skip 0x2c3, which has no member here, so that value prints as a number.
    /// </summary>
    AUMemoryRead = 0x2c0,
    AUMemoryResponse = 0x2c1,
    AUMemoryWrite = 0x2c2,
    AUMemoryWriteBit = 0x2c4,

    AMemoryBitWrite = 0x3d0,

    AMemoryExtendedWrite = 0x1fb,
    AMemoryExtendedWriteResponse = 0x1fc,
    AMemoryExtendedRead = 0x1fd,
    AMemoryExtendedReadResponse = 0x1fe,

    AFunctionPropertyCommand = 0x2c7,
    AFunctionPropertyStateRead = 0x2c8,
    AFunctionPropertyStateResponse = 0x2c9,

    APropertyValueRead = 0x3d5,
    APropertyValueResponse = 0x3d6,
    APropertyValueWrite = 0x3d7,
    APropertyDescriptionRead = 0x3d8,
    APropertyDescriptionResponse = 0x3d9,

    APropertyExtValueRead = 0x1cc,
    APropertyExtValueResponse = 0x1cd,
    APropertyExtValueWriteCon = 0x1ce,
    APropertyExtValueWriteConRes = 0x1cf,
    APropertyExtValueWriteUnCon = 0x1d0,
    APropertyExtValueInfoReport = 0x1d1,
    APropertyExtDescriptionRead = 0x1d2,
    APropertyExtDescriptionResponse = 0x1d3,

    AFunctionPropertyExtCommand = 0x1d4,
    AFunctionPropertyExtStateRead = 0x1d5,
    AFunctionPropertyExtStateResponse = 0x1d6,

    ARoutingTableOpen = 0x3c0,
    ARoutingTableRead = 0x3c1,
    ARoutingTableResponse = 0x3c2,
    ARoutingTableWrite = 0x3c3,

    ARouterMemoryRead = 0x3c8,
    ARouterMemoryResponse = 0x3c9,
    ARouterMemoryWrite = 0x3ca,

    ARoutingStatusRead = 0x3cd,
    ARoutingStatusResponse = 0x3ce,
    ARoutingStatusWrite = 0x3cf,

    AServiceInfo = 0x3df,

    AGroupPropValueRead = 0x3e8,
    AGroupPropValueResponse = 0x3e9,
    AGroupPropValueWrite = 0x3ea,
    AGroupPropValueInfoReport = 0x3eb,

    /// <summary>
    /// Begin and End mark the ends of the span 0x2ca to 0x2f7. Codes inside it have no member of
    /// their own and a cast keeps the raw number, so only a range check between these two values
    /// recognises them.
    /// </summary>
    AUserMsgBegin = 0x2ca,
    AUserMsgEnd = 0x2f7,

    /// <summary>
    /// The same holds for 0x2f8 to 0x2fe, which directly follows the span above.
    /// </summary>
    AManufUserMsgBegin = 0x2f8,
    AManufUserMsgEnd = 0x2fe,

    ASec = 0x3f1,
}
