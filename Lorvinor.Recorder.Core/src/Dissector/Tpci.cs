/*
 * Names transport control byte values. The regions separate the unnumbered codes 0x80–0x81 from
 * the numbered codes 0x00 and 0x40, while TAck 0xC2 and TNak 0xC3 sit outside both.
 */
using System.Diagnostics.CodeAnalysis;

namespace Lorvinor.Recorder.Core.Dissector;

[SuppressMessage("StyleCop.CSharp.DocumentationRules", "SA1602:Enumeration items should be documented", Justification = "Defined by the standard.")]
public enum Tpci : byte
{
    #region Unnumbered

    TConnect = 0x80,
    TDisconnect = 0x81,

    #endregion Unnumbered

    TAck = 0xC2,
    TNak = 0xC3,

    #region Numbered

    TDataConnected = 0x40,
    TData = 0x00,

    #endregion Numbered
}
