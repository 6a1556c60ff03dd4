namespace Lorvinor.Recorder.Core.Dissector;

/// <summary>
/// Attribute to indicate which property should be displayed for a method. 
/// </summary>
[AttributeUsage(AttributeTargets.Method)]
public sealed class PropertyWithContextAttribute : Attribute
{
    public PropertyWithContextAttribute(string propertyName)
    {
        PropertyName = propertyName;
    }

    public string PropertyName { get; }
}
