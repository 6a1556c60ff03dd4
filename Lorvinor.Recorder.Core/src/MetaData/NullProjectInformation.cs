/*
 * Provides an IProjectInformation with no data behind it, where every lookup returns null or an
 * empty key sequence. Callers can pass it when no project is loaded and use its results without
 * null checks on the provider.
 */
namespace Lorvinor.Recorder.Core.MetaData;

public class NullProjectInformation : IProjectInformation
{
    public DatapointTypeId? GetDatapointTypeId(ushort groupAddress) => null;

    public string? GetDeviceName(ushort individualAddress) => null;

    public IEnumerable<SecureKey> GetGroupKeys(ushort groupAddress) => Enumerable.Empty<SecureKey>();

    public string? GetGroupName(ushort groupAddress) => null;

    public IEnumerable<SecureKey> GetPointToPointKeys(ushort sourceAddress, ushort destAddress, bool tool) =>
        Enumerable.Empty<SecureKey>();
}
