/*
 * Describes one output column: a caption, a path that is parsed into a delegate pulling a value
 * out of a LoggerEvent, an optional format string, a DbType, a maximum length and nullability.
 * ToSqlColumnSpec turns these settings into a column definition for a CREATE TABLE statement. The
 * SQL type name comes from the DbProvider passed in.
 */
using System.ComponentModel;
using System.Data;
using System.Text.Json.Serialization;
using Lorvinor.Recorder.Core.Events;
using Lorvinor.Recorder.Core.Serialization;
using Lorvinor.Recorder.Evaluation.Expressions;

namespace Lorvinor.Recorder.Evaluation.Serialization;

public class ColumnSpecification
{
    private Func<LoggerEvent, IServiceProvider?, object?>? _extractor;

    [DefaultValue(true)]
    public bool IsNullable { get; set; } = true;

    public ColumnSpecification(string path, string? format, string caption, DbType dataType)
    {
        Path = path;
        Format = format;
        Caption = caption;
        DataType = dataType;
    }

    /// <summary>
    /// Parsed from Path on first access and cached in _extractor, so assigning Path afterwards
    /// leaves the earlier extractor in use. It is kept out of JSON.
    /// </summary>
    [JsonIgnore]
    public Func<LoggerEvent, IServiceProvider?, object?> Extractor => _extractor ??= ExtractExpression.Parse(Path);

    public string Caption { get; set; }
    public string Path { get; set; }

    [DefaultValue(null)]
    public string? Format { get; set; }

    public DbType DataType { get; set; }

    [DefaultValue(0)]
    public int MaxLength { get; set; }

    public override string ToString()
    {
        return Caption;
    }

    /// <summary>
    /// Example: a caption "Source Address" with MaxLength 64 and IsNullable false gives "[Source
    /// Address] &lt;provider type&gt;(64) NOT NULL".
    /// </summary>
    public string ToSqlColumnSpec(DbProvider provider)
    {
        var result = new System.Text.StringBuilder();

        // Plain word captions go in bare; anything else, such as spaces or dots, is wrapped in
        // brackets so CREATE TABLE accepts it.
        if (System.Text.RegularExpressions.Regex.IsMatch(Caption, @"^\w+$"))
        {
            result.Append(Caption);
        }
        else
        {
            result.Append($"[{Caption}]");
        }

        result.Append(' ');
        result.Append(GetSqlTypeName(DataType, provider));

        // Zero, the default, leaves the length suffix off.
        if (MaxLength > 0)
        {
            result.Append($"({MaxLength})");
        }

        if (!IsNullable)
        {
            result.Append(" NOT NULL");
        }

        return result.ToString();
    }

    public static string GetSqlTypeName(DbType dataType, DbProvider provider)
    {
        return provider.GetSqlTypeName(dataType);
    }
}
