/*
 * Records a bus-load measurement as a mean and a maximum byte, built either from two numbers or
 * from a combined "mean/maximum" text. It adds the placeholders Mean/M, Maximum/X and
 * MeanMaximum/D to the base event's formatting.
 */
using System.ComponentModel;
using System.Globalization;

namespace Lorvinor.Recorder.Core.Events;

public sealed class BusloadEvent : LoggerEvent
{
    public BusloadEvent(DateTime timestamp, string interfaceId, byte mean, byte maximum, List<string>? tags = null)
        : base(timestamp, interfaceId, tags)
    {
        Mean = mean;
        Maximum = maximum;
    }

    public BusloadEvent(DateTime timestamp, string interfaceId, string meanMaximum, List<string>? tags = null)
        : base(timestamp, interfaceId, tags)
    {
        // "12/40" gives 12 and 40; parts after a second slash are ignored, a missing slash makes
        // values[1] throw, and text above 255 or non-numeric makes Convert.ToByte throw.
        var values = meanMaximum.Split('/');
        Mean = Convert.ToByte(values[0]);
        Maximum = Convert.ToByte(values[1]);
    }

    public override EventType EventType => EventType.Busload;

    public override string ShortEventTypeName => "L";

    public byte Mean { get; }

    public byte Maximum { get; }

    [Browsable(false)]
    public string MeanMaximum => $"{Mean}/{Maximum}";

    protected override string? FormatPart(string info, string? infoFmt, IServiceProvider? serviceProvider)
    {
        // Because "D" maps here, FormattedData and ToString show the pair; unmatched names fall
        // through to the base placeholders.
        return info switch
        {
            "Mean" or "M" => Mean.ToString(CultureInfo.InvariantCulture),
            "Maximum" or "X" => Maximum.ToString(CultureInfo.InvariantCulture),
            "MeanMaximum" or "D" => MeanMaximum,
            _ => base.FormatPart(info, infoFmt, serviceProvider)
        };
    }
}
