/*
 * Names the acknowledge byte values. A byte that matches none of the three still casts without
 * error and prints as its number.
 */
using System.Diagnostics.CodeAnalysis;

namespace Lorvinor.Recorder.Core.Dissector;

[SuppressMessage("StyleCop.CSharp.DocumentationRules", "SA1602:Enumeration items should be documented", Justification = "Defined by the standard.")]
public enum LinkLayerAck : byte
{
    INACK = 0xC, // NACK
    BUSY = 0xC0, // NACK
    IACK = 0xCC, // ACK
}
