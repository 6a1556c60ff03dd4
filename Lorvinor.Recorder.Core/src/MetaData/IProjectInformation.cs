/*
 * Contract for looking up project data by 16-bit address. It gives a group's datapoint type and
 * name, a device's name, and the keys for a group or for a source–destination pair, the latter
 * also taking a tool flag.
 */
namespace Lorvinor.Recorder.Core.MetaData;

public interface IProjectInformation
{
#pragma warning disable CA1716 // Identifiers should not match keywords
    DatapointTypeId GetDatapointTypeId(ushort groupAddress);

    string GetGroupName(ushort groupAddress);

    string GetDeviceName(ushort individualAddress);

    IEnumerable<SecureKey> GetGroupKeys(ushort groupAddress);

    IEnumerable<SecureKey> GetPointToPointKeys(ushort sourceAddress, ushort destAddress, bool tool);
#pragma warning restore CA1716 // Identifiers should not match keywords
}
