/*
 * Renders a property value as text. Elements are formatted through the given property information,
 * with hex plus an "h" suffix used when that information is null or returns null. Zero elements
 * give an empty string.
 */
namespace Lorvinor.Recorder.Core.MetaData;

public static class PropertyInformationExtensions
{
    public static string FormatPropertyValue(
        this IPropertyInformation propertyInformation,
        ushort? objectType,
        ushort propertyId,
        ushort startIndex,
        ushort numberOfElements,
        byte[] data)
    {
        if (numberOfElements == 0)
        {
            return string.Empty;
        }

        // A single element at index 0 is always shown as hex, without consulting
        // propertyInformation.
        if (startIndex == 0 && numberOfElements == 1)
        {
            return Convert.ToHexString(data) + "h";
        }

        if (numberOfElements == 1)
        {
            return propertyInformation?.FormatPropertyValue(objectType, propertyId, data) ??
                   (Convert.ToHexString(data) + "h");
        }

        // Integer division splits the data evenly, so 10 bytes over 3 elements gives size 3 and
        // drops the last byte. Data shorter than the element count gives size 0, and each element
        // gets an empty span.
        var elementSize = data.Length / numberOfElements;

        return "{ " +
               string.Join(", ",
                   Enumerable.Range(0, numberOfElements)
                       .Select(i =>
                       {
                           var span = data.AsSpan(i * elementSize, elementSize);
                           return propertyInformation?.FormatPropertyValue(objectType, propertyId, span) ??
                                  (Convert.ToHexString(span) + "h");
                       })) +
               " }";
    }
}
