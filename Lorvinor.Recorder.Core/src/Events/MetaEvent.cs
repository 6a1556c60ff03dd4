/*
 * Marker event that carries only a MetaEventType. Its enum name is what Type/D render, and other
 * placeholders go to the base event.
 */
namespace Lorvinor.Recorder.Core.Events;

public sealed class MetaEvent : LoggerEvent
{
    public MetaEvent(DateTime timestamp, string interfaceId, MetaEventType type, List<string>? tags = null)
        : base(timestamp, interfaceId, tags)
    {
        Type = type;
    }

    public override EventType EventType => EventType.Meta;

    public override string ShortEventTypeName => "M";

    public MetaEventType Type { get; }

    protected override string? FormatPart(string info, string? infoFmt, IServiceProvider? serviceProvider)
    {
        if (info is "Type" or "D")
        {
            return Type.ToString();
        }

        return base.FormatPart(info, infoFmt, serviceProvider);
    }
}
