/*
 * Contract for turning raw group value bytes into a nullable validity result, a canonical object
 * and display text, each chosen by datapoint type.
 */
namespace Lorvinor.Recorder.Core.MetaData;

public interface IGroupValueFormatter
{
    bool? IsValid(byte[] rawData, DatapointTypeId dptid);
    object GetCanonicalValue(byte[] rawData, DatapointTypeId dptid);
    string Format(byte[] rawData, DatapointTypeId dptid);
}
