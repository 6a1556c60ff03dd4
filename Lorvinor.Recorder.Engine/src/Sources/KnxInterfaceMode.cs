/*
 * Defines how the recorder asks a bus interface to deliver frames.
 */
using System.Collections.Concurrent;
using MailKit;
using Microsoft.Extensions.Logging;

namespace Lorvinor.Recorder.Engine.Sources;

public enum KnxInterfaceMode
{
    LinkLayer, // ONLY L-DATA frames
    Busmon, // transmit and busmonitor frames
    PreferBusmon, // use busmonitor if available, fallback to link-layer
}
