using System.Linq;
using System.Security;
using System.Text;
using Lorvinor.Recorder.Core.Dissector;
using Lorvinor.Recorder.Core.Events;

namespace Lorvinor.Recorder.Core.Serialization;

public class RecorderXmlWriter : RecorderStreamWriter
{
    public bool IncludeInterfaceAsComment { get; set; }
    public bool EnableRecorderSchemaExtensions { get; set; }

    public RecorderXmlWriter(Stream stream, IServiceProvider serviceProvider)
        : base(stream, serviceProvider)
    {
        IncludeInterfaceAsComment = true;
    }

    private StreamWriter? _textWriter;
    private bool _closeTagWritten;

    public override void OnOpen()
    {
        if (Stream.CanSeek && Stream.Length > 0)
        {
            RemoveClosingNode(Stream);
            // It is not required to use Stream.Position = Stream.Length because StreamWriter
            // already knows about Stream's Length and positions itself.
            // See also https://learn.microsoft.com/en-us/dotnet/api/system.io.streamwriter
            Stream.Seek(0, SeekOrigin.End);
        }
        _textWriter = new StreamWriter(Stream);
        _closeTagWritten = false;
        if (!Stream.CanSeek || Stream.Length == 0)
        {
            _textWriter.WriteLine(@"<?xml version=""1.0"" encoding=""utf-8"" ?> ");
            _textWriter.WriteLine(@"<CommunicationLog xmlns=""http://knx.org/xml/telegrams/01"">");
        }
    }

    public override void OnClose()
    {
        if (_closeTagWritten) return;
        _textWriter?.WriteLine(@"</CommunicationLog>");
        _textWriter?.Flush();
        _closeTagWritten = true;
    }

    public override void Flush()
    {
        _textWriter?.Flush();
    }

    public override void Write(IEnumerable<LoggerEvent> loggerEvents)
    {
        if (_textWriter == null)
            return;
        foreach (var loggerEvent in loggerEvents)
        {
            var timestamp = loggerEvent.Timestamp;
            var ifAttr = IncludeInterfaceAsComment
                         && (EnableRecorderSchemaExtensions || loggerEvent is FrameEvent)
                         && !string.IsNullOrEmpty(loggerEvent.Interface)
                ? " Comment=\"" + SecurityElement.Escape(loggerEvent.Interface) + "\""
                : "";
            var tagsAttr = EnableRecorderSchemaExtensions && loggerEvent.Tags is not null && loggerEvent.Tags.Any()
                ? " Tags=\"" + SecurityElement.Escape(string.Join(" ", loggerEvent.Tags)) + "\""
                : "";

            if (loggerEvent is FrameEvent frameEvent)
            {
                var service = frameEvent.RawData[0] switch
                {
                    (byte)MessageCode.LDataInd => "L_Data.ind",
                    (byte)MessageCode.LBusmonInd => "L_Busmon.ind",
                    _ => frameEvent.RawData[0].ToString("X2")
                };
                _textWriter.WriteLine(
                    $@"  <Telegram Timestamp=""{timestamp:O}"" Service=""{service}"" FrameFormat=""CommonEmi"" RawData=""{Convert.ToHexString(frameEvent.RawData)}""{ifAttr}{tagsAttr} />");
            }
            else if (loggerEvent is MetaEvent metaEvent)
            {
                switch (metaEvent.Type)
                {
                    case MetaEventType.RecordingStarted:
                        _textWriter.WriteLine(
                            $@"  <RecordStart Timestamp=""{timestamp:O}"" Mode=""Unknown""{ifAttr}{tagsAttr} />");
                        break;
                    case MetaEventType.RecordingStopped:
                        _textWriter.WriteLine($@"  <RecordStop Timestamp=""{timestamp:O}""{ifAttr}{tagsAttr} />");
                        break;
                    case MetaEventType.ConnectionLost:
                        _textWriter.WriteLine(
                            $@"  <Connection Timestamp=""{timestamp:O}"" State=""Lost""{ifAttr}{tagsAttr} />");
                        break;
                    case MetaEventType.ConnectionEstablished:
                        _textWriter.WriteLine(
                            $@"  <Connection Timestamp=""{timestamp:O}"" State=""Established""{ifAttr}{tagsAttr} />");
                        break;
                    case MetaEventType.InterfaceFrameLoss or MetaEventType.SerializationFrameLoss:
                        if (!EnableRecorderSchemaExtensions) continue;
                        _textWriter.WriteLine(
                            $@"  <Meta Timestamp=""{timestamp:O}"" Type=""{metaEvent.Type}""{ifAttr}{tagsAttr} />");
                        break;
                }
            }
            else if (loggerEvent is BusloadEvent busLoadEvent)
            {
                _textWriter.WriteLine(
                    $@"  <Comment Timestamp=""{timestamp:O}""{ifAttr}{tagsAttr}>Busload: {busLoadEvent.Mean}/{busLoadEvent.Maximum}</Comment>");
            }
        }
    }

    /// <summary>
    /// Searches for the last occurence of a closing XML node or empty space and deletes it
    /// so that new content can be appended outside the XML root node.
    /// The stream is placed at the last valid position ready for new content to be written.
    /// This function as a helper to support write-appending to previously closed
    /// XML logger output.
    /// </summary>
    /// <param name="stream"></param>
    private void RemoveClosingNode(Stream stream)
    {
        // search for the last occurrence of the root node closing tag
        // or some empty space.
        //
        // Bad luck if the file has a BOM terminator characters but this
        // is in the header so currently not expected to occur at
        // this relative location to the end
        var searchBytes = Encoding.UTF8.GetBytes("</CommunicationLog>");

        var masterLength = searchBytes.Length;

        var maxSkip = 2;

        var masterPos = stream.Length;

        for (var skip = maxSkip; skip >= 1; skip--)
        {
            if (masterPos < (masterLength + skip)) continue;
            var readPos = masterPos - (masterLength + skip);
            stream.Seek(readPos, SeekOrigin.Begin);
            var compare = new byte[masterLength];
            stream.Read(compare, 0, masterLength);
            if (!searchBytes.SequenceEqual(compare)) continue;
            // remove the ending from the file
            stream.SetLength(readPos);
            return;
        }

        // nothing found: start from scratch: 
        _closeTagWritten = false;
    }
}
