/*
 * Holds the settings that every sink shares: an enable flag, an optional filter expression, and a
 * source pattern deciding which interfaces a sink accepts. Sources and SourcesRegex both feed one
 * private compiled regex, so whichever was set last decides matching.
 */
using System.ComponentModel;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using Lorvinor.Recorder.Core.Events;
using Lorvinor.Recorder.Evaluation.Expressions;

namespace Lorvinor.Recorder.Engine.Sinks;

public abstract class SinkConfiguration
{
    [DefaultValue(true)]
    public bool IsEnabled { get; set; } = true;

    private string _sourcesRegexString;

    private Regex? _sourcesRegex;

    private string? _filter;

    private Func<LoggerEvent, bool>? _filterPredicate;

    public string? Filter
    {
        get => _filter;
        set
        {
            _filter = value;
            _filterPredicate = null;
        }
    }

    [JsonIgnore]
    public Func<LoggerEvent, bool> FilterPredicate => _filterPredicate ??= string.IsNullOrWhiteSpace(_filter) ? e => true : FilterExpression.Parse(_filter);

    [DefaultValue("*")]
    public string Sources
    {
        get => _sources;
        set
        {
            _sources = value;
            // Sources and SourcesRegex describe the same thing, so the regex text is cleared here
            // and _sources is cleared in SourcesRegex.
            _sourcesRegexString = null;
            if (string.IsNullOrEmpty(_sources) || _sources == "*")
            {
                _sourcesRegex = null;
                return;
            }

            // Turns a wildcard list into an anchored alternation, for example "a*;b?" escapes to
            // "a\*;b\?" and becomes "^(a.*|b.)$".
            _sourcesRegex = new Regex("^(" + Regex.Escape(_sources).Replace(";", "|").Replace("\\?", ".").Replace("\\*", ".*") + ")$");
        }
    }

    private string _sources = "*";

    public string SourcesRegex
    {
        get => _sourcesRegexString;
        set
        {
            _sourcesRegexString = value;
            if (string.IsNullOrEmpty(value) || value == ".*")
            {
                _sourcesRegex = null;
                return;
            }

            _sourcesRegex = new Regex(value);
            _sources = null;
        }
    }

    public bool IsMatchingInterface(string id)
    {
        // A null regex means no restriction, so every id matches.
        return _sourcesRegex == null || _sourcesRegex.IsMatch(id);
    }
}
