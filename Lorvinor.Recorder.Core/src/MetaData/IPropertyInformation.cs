/*
 * Contract for naming interface objects and properties and for formatting a property value, where
 * the object type may be null.
 */
using System;

namespace Lorvinor.Recorder.Core.MetaData;

public interface IPropertyInformation
{
    string GetInterfaceObjectName(ushort objectType);

    string GetPropertyName(ushort? objectType, ushort propertyId);

    string FormatPropertyValue(ushort? objectType, ushort propertyId, ReadOnlySpan<byte> value);
}
