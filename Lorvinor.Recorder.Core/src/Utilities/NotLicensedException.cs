namespace Lorvinor.Recorder.Core.Utilities;

/// <summary>
/// Thrown when a job goes beyond what the demo mode allows.
/// </summary>
public class NotLicensedException : Exception
{
    public NotLicensedException()
    {
    }

    public NotLicensedException(string message) : base(message)
    {
    }
}
