/*
 * Command-line options: metadata files and an interface language shared by all verbs, plus the
 * analyze verb, which adds one input file taken from the first unnamed argument.
 */
using System.Collections.Generic;
using CommandLine;

namespace Lorvinor.Recorder.RecorderUI
{
    public class Options
    {
        [Option('m', "metadata", Required = false, HelpText = "Specify metadata file(s).")]
        public IEnumerable<string> Metadata { get; set; }

        [Option('l', "language", Required = false, HelpText = "Specify UI language.")]
        public string Language { get; set; }
    }

    [Verb("analyze", HelpText = "Open the analyze panel")]
    public class AnalyzeOptions : Options
    {
        [Value(0)]
        public string InputFile { get; set; }
    }
}
