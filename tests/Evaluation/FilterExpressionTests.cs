/*
 * Checks the filter language against three fixed events. Each filter is turned into a predicate by
 * FilterExpression.Parse, and the test lists the events it keeps as type letters in array order.
 * The passing cases cover comparisons, address ranges and wildcards, regular expressions, tags,
 * comments, negation, grouping and hex numbers. The failing cases list filters that must throw.
 */
using Lorvinor.Recorder.Core.Events;
using Lorvinor.Recorder.Evaluation.Expressions;

namespace Lorvinor.Recorder.Tests.Evaluation;

public class FilterExpressionTests
{
    /// <summary>
    /// All three events share this UTC time, so Timestamp.Minute = 20 holds for each of them, and
    /// only the added Busload term narrows that case to L.
    /// </summary>
    private static readonly DateTime T = new(2024, 5, 3, 10, 20, 30, DateTimeKind.Utc);

    // A group write 1.1.1 -> 1/2/3 (value 1, hop count 6), a meta and a busload event.
    private static readonly LoggerEvent[] Events =
    [
        new FrameEvent(T, "if", Convert.FromHexString("2900BCE011010A03010081"), ["x"]),
        new MetaEvent(T, "if", MetaEventType.ConnectionLost),
        new BusloadEvent(T, "bus", 12, 40),
    ];

    // The short type names (T frame, M meta, L busload) of the events the filter lets through.
    private static string Match(string filter) => string.Concat(Events.Where(FilterExpression.Parse(filter)).Select(e => e.ShortEventTypeName));

    /// <summary>
    /// Letters follow array order, so a filter that keeps everything reads TML. Example:
    /// Busload.Mean &gt; 10 keeps the busload event (its mean is 12, as the 0x0C case shows), and
    /// Tags ? 'x' keeps the tagged frame, giving TL.
    /// </summary>
    [Theory]
    [InlineData("Frame.DestinationAddress = 1/2/3", "T")]
    [InlineData("Frame.SourceAddress : [1.1.0 - 1.1.5, 2.*.*]", "T")]
    [InlineData("Frame.Apci = AGroupValueWrite AND Frame.HopCount >= 6", "T")]
    [InlineData("Meta.Type = ConnectionLost // comment", "M")]
    [InlineData("Busload.Mean > 10 OR /* comment */ Tags ? 'x'", "TL")]
    [InlineData("Interface ~ '^i' AND NOT Frame", "M")]
    [InlineData("Interface = \"bus\" || Interface !~ 'b'", "TML")]
    [InlineData("Timestamp.Minute = 20 AND Busload", "L")]
    public void FilterSelectsEvents(string filter, string expected) => Assert.Equal(expected, Match(filter));

    /// <summary>
    /// Covers a stray ')', an unknown property, a leading operator, an unclosed group and a
    /// non-numeric value for a numeric property; any exception type passes.
    /// </summary>
    [Theory]
    [InlineData("Frame.HopCount = 1 )")]
    [InlineData("Frame.Nope = 1")]
    [InlineData("AND Frame")]
    [InlineData("(Frame")]
    [InlineData("Frame.HopCount = abc")]
    public void MalformedFilterIsAParseError(string filter) => Assert.ThrowsAny<Exception>(() => FilterExpression.Parse(filter));

    [Theory]
    [InlineData("Busload.Mean = 0x0C", "L")]
    [InlineData("Frame.SourceAddress : [0x1100 - 0x11FF]", "T")]
    public void HexNumbersWithLetters(string filter, string expected) => Assert.Equal(expected, Match(filter));

    /// <summary>
    /// On an event of another type a boolean path does not hold, so its negation does. That is why
    /// !Frame.IsDestinationGroup drops only the frame, while NOT Frame.IsRepeated keeps all three
    /// events.
    /// </summary>
    [Theory]
    [InlineData("!Frame", "ML")]
    [InlineData("!!Frame", "T")]
    [InlineData("NOT Frame.IsRepeated", "TML")]
    [InlineData("!Frame.IsDestinationGroup", "ML")]
    public void NegationOfAPath(string filter, string expected) => Assert.Equal(expected, Match(filter));

    /// <summary>
    /// The bare number 2 matches the meta event, so Meta.Type also compares against numbers, not
    /// only against enum names.
    /// </summary>
    [Theory]
    [InlineData("(Frame) AND Frame.HopCount = 6", "T")]
    [InlineData("Meta.Type = 2 OR (Busload)", "ML")]
    [InlineData("NOT (Frame OR Meta)", "L")]
    [InlineData("(Frame OR Meta) AND (Interface = 'if')", "TM")]
    public void GroupsInsideExpressions(string filter, string expected) => Assert.Equal(expected, Match(filter));

    /// <summary>
    /// !: also passes events that have no destination address, which is why the meta and busload
    /// events come back.
    /// </summary>
    [Theory]
    [InlineData("Frame.DestinationAddress : [1/2/*]", "T")]
    [InlineData("Frame.DestinationAddress !: [1/2/*]", "ML")]
    [InlineData("Frame.SourceAddress > 1.1.0", "T")]
    public void AddressListsAndComparisonsOnNonFrameEvents(string filter, string expected) => Assert.Equal(expected, Match(filter));

    /// <summary>
    /// Both the text list and the address list must report the missing bracket in the exception
    /// message.
    /// </summary>
    [Theory]
    [InlineData("Interface : [abc")]
    [InlineData("Frame.DestinationAddress : [1/2/3,")]
    public void UnterminatedListIsAParseError(string filter) =>
        Assert.Contains("Missing ']'", Assert.ThrowsAny<Exception>(() => FilterExpression.Parse(filter)).Message);
}
