/*
 * Names every four-bit RF frame type code, 0x00 to 0x0f, including the reserved ones, so any value
 * from 0 to 15 maps to a member.
 */
using System.Diagnostics.CodeAnalysis;

namespace Lorvinor.Recorder.Core.Dissector;

[SuppressMessage("StyleCop.CSharp.DocumentationRules", "SA1602:Enumeration items should be documented", Justification = "Defined by the standard.")]
public enum RfFrameType : int
{
    AsyncData = 0x00,
    FastAck = 0x01,
    Reserved2 = 0x02,
    Reserved3 = 0x03,
    SyncData = 0x04,
    BiBatSync = 0x05,
    BiBatHelpCall = 0x06,
    BiBatHelpResponse = 0x07,
    RfMultiAsyncData = 0x08,
    RfMultiAsyncDataFrameAckReq = 0x09,
    RepAckFrame = 0x0a,
    ReservedB = 0x0b,
    ReservedC = 0x0c,
    ReservedD = 0x0d,
    ReservedE = 0x0e,
    ReservedF = 0x0f,
}
