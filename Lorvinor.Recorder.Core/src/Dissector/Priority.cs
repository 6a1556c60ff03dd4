/*
 * Names the four priority codes 0 to 3. They are declared out of order, so comparing values ranks
 * them System, High, Alarm, Low.
 */
using System.Diagnostics.CodeAnalysis;

namespace Lorvinor.Recorder.Core.Dissector;

[SuppressMessage("StyleCop.CSharp.DocumentationRules", "SA1602:Enumeration items should be documented", Justification = "Defined by the standard.")]
public enum Priority : int
{
    System = 0,
    Alarm = 2,
    High = 1,
    Low = 3,
}
