/*
 * Writes LoggerEvents as delimited text, one line per event, after a header line of column
 * captions. Columns and FormatProvider may be set before opening; OnOpen fills in defaults for
 * them and creates the StreamWriter that every line goes through. Each cell is the column's
 * extracted value, formatted, then passed through CellFormatter. CellFormatter flattens line
 * breaks and tabs and quotes cells that contain a quote or the separator.
 */
using Lorvinor.Recorder.Core.Events;
using Lorvinor.Recorder.Core.Serialization;
using Microsoft.Extensions.DependencyInjection;
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;

namespace Lorvinor.Recorder.Evaluation.Serialization;

public class ConfigurableColumnsTextWriter : RecorderStreamWriter
{
    public ConfigurableColumnsTextWriter(string path, IServiceProvider? serviceProvider, FileMode fileMode = FileMode.Create) : this(new FileStream(path, fileMode, FileAccess.ReadWrite, FileShare.Write), serviceProvider) { }

    private StreamWriter? _textWriter;

    public char Separator { get; set; } = '\t';

    public ConfigurableColumnsTextWriter(Stream stream, IServiceProvider? serviceProvider) : base(stream, serviceProvider) { }

    public ColumnSpecification[] Columns { get; set; } = null!;

    public IFormatProvider FormatProvider { get; set; } = null!;

    [MemberNotNull(nameof(FormatProvider), nameof(Columns), nameof(_textWriter))]
    public override void OnOpen()
    {
        // Keeps a FormatProvider that was set beforehand. Otherwise it uses the service provider's
        // IFormatProvider, or the current culture when there is none.
        FormatProvider ??= ServiceProvider?.GetService<IFormatProvider>() ?? System.Globalization.CultureInfo.CurrentCulture;
        Columns ??= Array.Empty<ColumnSpecification>();
        _textWriter = new StreamWriter(Stream);
        WriteLine(Columns.Select(c => c.Caption));
    }

    public override void OnClose()
    {
        _textWriter?.Flush();
    }

    public override void Flush()
    {
        _textWriter?.Flush();
    }

    public override void Write(IEnumerable<LoggerEvent> loggerEvents)
    {
        // With no columns, events are dropped without writing anything.
        if (Columns == null || !Columns.Any())
        {
            return;
        }

        foreach (var loggerEvent in loggerEvents)
        {
            WriteLine(Columns.Select(c =>
            {
                var value = c.Extractor(loggerEvent, ServiceProvider);
                if (value == null)
                {
                    return "";
                }
                else if (c.Format != null && value is IFormattable formattable)
                {
                    return formattable.ToString(c.Format, FormatProvider);
                }

                // Byte arrays become uppercase hex, so bytes 0x0A and 0xFF give "0AFF". A null
                // ToString result becomes an empty cell, like a null value.
                return value is byte[] bytes ? Convert.ToHexString(bytes) : (value.ToString() ?? "");
            }));
        }
    }

    private void WriteLine(IEnumerable<string> content)
    {
        // Nothing is written before OnOpen has created _textWriter.
        _textWriter?.WriteLine(string.Join(new string(Separator, 1), content.Select(CellFormatter)));
    }

    private string CellFormatter(string content)
    {
        // Tabs become spaces even when a different separator is set. Example: the cell He said
        // "hi" contains a quote, so it is written as "He said ""hi""" with inner quotes doubled.
        content = content.Replace(Environment.NewLine, " ").Replace('\n', ' ').Replace('\t', ' ');
        var mustEscape = content.Contains('"');
        if (!mustEscape && content.Contains(Separator))
        {
            mustEscape = true;
        }
        if (mustEscape)
        {
            content = $"\"{content.Replace("\"", "\"\"")}\"";
        }
        return content;
    }
}
