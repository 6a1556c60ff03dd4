/*
 * Names the one-byte message codes of cEMI and EMI1 services and, in BusmonFrameFormat, the kinds
 * of busmonitor frame. Several codes share a value, so a byte alone can't select one name: 0x4c is
 * LSysBroadcastCon, TDataBroadcastReq and Emi1PcGetValueReq, and 0x11 is both LDataReq and
 * Emi1LDataReq.
 */
using System.Diagnostics.CodeAnalysis;

namespace Lorvinor.Recorder.Core.Dissector;

/// <summary>
/// For a shared value, ToString may return any of its names. Two switch cases on aliases of the
/// same value don't compile.
/// </summary>
[SuppressMessage("StyleCop.CSharp.DocumentationRules", "SA1602:Enumeration items should be documented", Justification = "Defined by the standard.")]
public enum MessageCode : byte
{
    // LBusmonInd — L‑Busmon.ind
    LBusmonInd = 0x2b,

    // L‑Raw.req / L‑Raw.ind / L‑Raw.con
    LRawInd = 0x2d,
    LRawReq = 0x10,
    LRawCon = 0x2f,

    // L‑Data.req / L‑Data.ind / L‑Data.con
    LDataReq = 0x11,
    LDataCon = 0x2e,
    LDataInd = 0x29,

    // L‑Poll‑Data.req / .con
    LPollDataReq = 0x13,
    LPollDataCon = 0x25,

    // M‑PropRead.req/.con
    MPropReadReq = 0xfc,
    MPropReadCon = 0xfb,

    // M‑PropWrite.req/.con
    MPropWriteReq = 0xf6,
    MPropWriteCon = 0xf5,

    // M‑PropInfo.ind
    MPropInfoInd = 0xf7,

    // M‑Reset.req/.ind
    MResetReq = 0xf1,
    MResetInd = 0xf0,

    // M‑FuncPropCommand.req / M‑FuncPropCon / M‑FuncPropState.req
    MFuncPropCommandReq = 0xf8,
    MFuncPropCon = 0xfa,
    MFuncPropStateReq = 0xf9,

    // PC‑Set‑Value.req / PC‑Get‑Value.req/.conf
    PcSetValueReq = 0xa6,
    PcGetValueReq = 0xac,
    PcGetValueConf = 0xab,

    // L‑SysBroadcast.req/.con/.ind
    LSysBroadcastReq = 0x15,
    LSysBroadcastCon = 0x4c,
    LSysBroadcastInd = 0x4d,

    // T‑DataConnected.req/.con/.ind
    TDataConnectedReq = 0x41,
    TDataConnectedCon = 0x8e,
    TDataConnectedInd = 0x89,

    // T‑DataGroup.req/.con/.ind
    TDataGroupReq = 0x32,
    TDataGroupCon = 0x7e,
    TDataGroupInd = 0x7a,

    // T‑DataBroadcast.req/.con/.ind
    TDataBroadcastReq = 0x4c,
    TDataBroadcastCon = 0x8f,
    TDataBroadcastInd = 0x8d,

    // T‑DataIndividual.req/.con/.ind
    TDataIndividualReq = 0x4a,
    TDataIndividualCon = 0x9c,
    TDataIndividualInd = 0x94,

    // EMI1
    Emi1PcGetValueConf = 0x4b,
    Emi1PcSetValueReq = 0x46,
    Emi1PcGetValueReq = 0x4c,
    Emi1LDataReq = 0x11,   // same as LDataReq
    Emi1LDataConf = 0x4e,
    Emi1LDataInd = 0x49,
}

/// <summary>
/// Unknown is 0, the default of an unset field, so a format that was never assigned reads as
/// Unknown.
/// </summary>
[SuppressMessage("StyleCop.CSharp.DocumentationRules", "SA1602:Enumeration items should be documented", Justification = "Defined by the standard.")]
public enum BusmonFrameFormat
{
    Unknown,
    Tp,
    Rf,
}
