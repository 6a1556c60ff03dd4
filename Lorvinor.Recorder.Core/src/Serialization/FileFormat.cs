/*
 * Names the file formats. Auto is 0, so an unset value means Auto rather than a specific format.
 */
using System.Diagnostics.CodeAnalysis;

namespace Lorvinor.Recorder.Core.Serialization;

[SuppressMessage("StyleCop.CSharp.DocumentationRules", "SA1602:Enumeration items should be documented", Justification = "Defined by the standard.")]
public enum FileFormat
{
    Auto,
    Binary,
    Text,
    Xml,
}
