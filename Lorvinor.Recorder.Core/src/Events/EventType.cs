/*
 * Defines the kind of a recorded event and, for meta events, a subtype covering recording start
 * and stop, connection changes and two kinds of frame loss.
 */
using System.Diagnostics.CodeAnalysis;
using Lorvinor.Recorder.Core.Dissector;

namespace Lorvinor.Recorder.Core.Events;

[SuppressMessage("StyleCop.CSharp.DocumentationRules", "SA1602:Enumeration items should be documented", Justification = "Defined by the standard.")]
public enum EventType : int
{
    Meta = 0,
    Frame = 1,
    Busload = 2,
}

/// <summary>
/// The subtype is byte-sized, and values 6 to 255 have no name.
/// </summary>
[SuppressMessage("StyleCop.CSharp.DocumentationRules", "SA1602:Enumeration items should be documented", Justification = "Defined by the standard.")]
public enum MetaEventType : byte
{
    RecordingStarted = 0,
    RecordingStopped = 1,
    ConnectionLost = 2,
    ConnectionEstablished = 3,
    InterfaceFrameLoss = 4,
    SerializationFrameLoss = 5,
}
