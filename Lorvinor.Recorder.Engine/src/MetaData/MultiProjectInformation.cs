/*
 * Merges several project information sources. Name and datapoint type lookups ask each source in
 * the order given and return the first non-null answer, or null when no source has one, while key
 * lookups concatenate the keys of every source. Sources are copied into an array at construction,
 * so later changes to the passed sequence have no effect.
 */
using System.Runtime.CompilerServices;
using Lorvinor.Recorder.Core.MetaData;

namespace Lorvinor.Recorder.Engine.MetaData;

/// <summary>
/// Combines multiple project information instances into a single merged result
/// </summary>
public sealed class MultiProjectInformation : IProjectInformation
{
    private readonly IProjectInformation[] _sources;

    public MultiProjectInformation(IEnumerable<IProjectInformation> sources)
    {
        _sources = sources.ToArray();
    }

    public DatapointTypeId GetDatapointTypeId(ushort groupAddress)
    {
        foreach (IProjectInformation source in _sources)
        {
            DatapointTypeId result = source.GetDatapointTypeId(groupAddress);
            if (result != null)
                return result;
        }

        return null;
    }

    public string GetGroupName(ushort groupAddress)
    {
        foreach (IProjectInformation source in _sources)
        {
            string result = source.GetGroupName(groupAddress);
            if (result != null)
                return result;
        }

        return null;
    }

    public string GetDeviceName(ushort individualAddress)
    {
        foreach (IProjectInformation source in _sources)
        {
            string result = source.GetDeviceName(individualAddress);
            if (result != null)
                return result;
        }

        return null;
    }

    public IEnumerable<SecureKey> GetGroupKeys(ushort groupAddress)
    {
        // SelectMany is lazy, so the sources are queried each time the result is enumerated, not
        // when this method returns.
        return _sources.SelectMany(s => s.GetGroupKeys(groupAddress));
    }

    public IEnumerable<SecureKey> GetPointToPointKeys(ushort sourceAddress, ushort destAddress, bool tool)
    {
        return _sources.SelectMany(s => s.GetPointToPointKeys(sourceAddress, destAddress, tool));
    }
}
