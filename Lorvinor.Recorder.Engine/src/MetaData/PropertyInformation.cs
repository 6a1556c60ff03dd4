/*
 * Resolves names and readable values for interface objects and their properties from the master
 * data XML. GetAsync builds one shared instance on its first call. It loads the XML and, when it
 * arrives, parses it into two sorted arrays: general properties that carry no ObjectType
 * attribute, and object types that each own their specific properties. The name and format methods
 * all go through one lookup. That lookup uses the general table for property ids up to 50 and the
 * object type's own list above that. When the master data or its expected elements are missing,
 * the arrays stay null and every lookup returns null.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Xml.Linq;
using Lorvinor.Recorder.Core.MetaData;
using Knx.Falcon.ApplicationData.PropertyDataTypes;

namespace Lorvinor.Recorder.Engine.MetaData;

/// <summary>
/// Maps interface object types and properties to their names using information
/// from the KNX Knowledge Base.
/// </summary>
public sealed class PropertyInformation : IPropertyInformation
{
    /// <summary>
    /// Stays null until the first GetAsync call finishes, then is returned to every later caller.
    /// </summary>
    private static PropertyInformation _instance;
    /// <summary>
    /// Sorted by ObjectType; null when no master data or no InterfaceObjectTypes element was
    /// loaded.
    /// </summary>
    private InterfaceObjectInfo[] _interfaceObjectTypes;
    /// <summary>
    /// Properties without an ObjectType attribute, sorted by PropertyId; consulted for every id up
    /// to 50.
    /// </summary>
    private InterfaceObjectPropertyInfo[] _generalInterfaceObjectProperties;

    private const ushort PID_TABLE_REFERENCE = 7;

    private PropertyInformation()
    {
    }

    /// <summary>
    /// Gets the singleton instance. This will download the knowledge base.
    /// </summary>
    public static async Task<PropertyInformation> GetAsync()
    {
        // The instance is fully loaded before it is stored in _instance. A failed download still
        // yields an instance, but all of its lookups return null.
        if (_instance == null)
        {
            var instance = new PropertyInformation();
            var masterData = await KnxMasterData.GetKnxMasterData();
            if (masterData != null)
            {
                instance.LoadInterfaceObjectInformation(masterData);
            }


            _instance = instance;
        }

        return _instance;
    }

    /// <summary>
    /// Gets the name of an interface object.
    /// </summary>
    public string GetInterfaceObjectName(ushort objectType)
        => _interfaceObjectTypes?.FirstOrDefault(x => x.ObjectType == objectType)?.Name;

    /// <summary>
    /// Gets the name for a specific property.
    /// </summary>
    public string GetPropertyName(ushort? objectType, ushort propertyId)
            => GetInterfaceObjectPropertyInfo(objectType, propertyId)?.Name;

    /// <summary>
    /// Converts a raw property value into a human readable value based on
    /// the knowledge base.
    /// </summary>
    public string FormatPropertyValue(ushort? objectType, ushort propertyId, ReadOnlySpan<byte> value)
    {
        // this is special
        if (propertyId == PID_TABLE_REFERENCE)
        {
            // Table reference values get no formatted text, so callers receive null, the same as
            // for an unknown property.
            return null;
        }

        var info = GetInterfaceObjectPropertyInfo(objectType, propertyId);
        if (info != null)
        {
            var valueLength = value.Length;
            // The data type is chosen by width: a 2-byte value matches only a PDT whose SizeInBit
            // is 16. When none of the listed types fits, the method returns null.
            var type = info.DataTypes?.FirstOrDefault(t => t.SizeInBit == 8 * valueLength);
            if (type != null)
            {
                var result = type.ToValue(value.ToArray());
                // Types that decode to raw bytes are shown as hex with an h suffix, so bytes 0x01
                // 0xAB become 01ABh.
                if (result is byte[] bytes)
                {
                    return $"{Convert.ToHexString(bytes)}h";
                }

                return result?.ToString();
            }
        }

        return null;
    }

    private InterfaceObjectPropertyInfo GetInterfaceObjectPropertyInfo(ushort? objectType, ushort propertyId)
    {
        // Ids 0 to 50 are looked up in the general table whatever objectType is, even null; higher
        // ids need a known object type.
        if (propertyId <= 50)
        {
            // general property
            return _generalInterfaceObjectProperties?.FirstOrDefault(p => p.PropertyId == propertyId);
        }

        if ((objectType != null) && (_interfaceObjectTypes != null))
        {
            // Returns null when the object type is not in the master data or has no property with
            // this id.
            var objectTypeInfo = _interfaceObjectTypes.FirstOrDefault(x => x.ObjectType == objectType);
            return objectTypeInfo?.SpecificProperties.FirstOrDefault(p => p.PropertyId == propertyId);
        }

        return null;
    }

    /// <summary>
    /// Uses the root's namespace for every child element; returns with both arrays left null when
    /// MasterData is absent.
    /// </summary>
    private void LoadInterfaceObjectInformation(XDocument doc)
    {
        XNamespace ns = doc.Root.Name.Namespace;
        var masterData = doc.Root.Element(ns + "MasterData");
        if (masterData == null)
        {
            return;
        }

        var interfaceObjectTypes = masterData.Element(ns + "InterfaceObjectTypes");
        if (interfaceObjectTypes != null)
        {
            // The property elements are read once and split by their ObjectType attribute into the
            // general array and a lookup keyed by object type number.
            var properties = masterData.Element(ns + "InterfaceObjectProperties");
            _generalInterfaceObjectProperties = properties
                .Elements(ns + "InterfaceObjectProperty")
                .Where(e => e.Attribute("ObjectType") == null)
                .Select(e => new InterfaceObjectPropertyInfo(e))
                .OrderBy(e => e.PropertyId)
                .ToArray();

            // The key is parsed by dropping the OT- prefix, so OT-9 becomes 9. Text after the
            // prefix that is not a number makes Convert.ToUInt16 throw while the lookup is built.
            var specificInterfaceObjectProperties = properties
                .Elements(ns + "InterfaceObjectProperty")
                .Where(e => e.Attribute("ObjectType") != null)
                .ToLookup(e => Convert.ToUInt16(((string)e.Attribute("ObjectType")).Substring("OT-".Length)),
                    e => new InterfaceObjectPropertyInfo(e));

            // Each object type pulls its specific properties from the lookup by its Number, so
            // properties must use the same number after OT-.
            _interfaceObjectTypes = interfaceObjectTypes
                .Elements(ns + "InterfaceObjectType")
                .Select(e => new InterfaceObjectInfo(e, specificInterfaceObjectProperties))
                .OrderBy(e => e.ObjectType)
                .ToArray();
        }
    }


    /// <summary>
    /// One property's id, names and candidate data types, which FormatPropertyValue picks from by
    /// value size.
    /// </summary>
    private class InterfaceObjectPropertyInfo
    {
        public InterfaceObjectPropertyInfo(ushort propertyId, string name, string text, PdtBase[] dataTypes)
        {
            PropertyId = propertyId;
            Name = name;
            Text = text;
            DataTypes = dataTypes;
        }

        public ushort PropertyId { get; }

        public string Name { get; }

        public string Text { get; }

        public PdtBase[] DataTypes { get; }

        internal InterfaceObjectPropertyInfo(XElement element)
        {
            // Number must be present, because the explicit uint conversion of a missing attribute
            // throws.
            this.PropertyId = (ushort)(uint)element.Attribute("Number");
            this.Name = (string)element.Attribute("Name");
            this.Text = (string)element.Attribute("Text");
            // PDT may list several space-separated types such as PDT-4 PDT-5; each is parsed after
            // its PDT- prefix and created through PdtFactory.
            var pdt = (string)element.Attribute("PDT");
            if (pdt != null)
            {
                this.DataTypes = pdt.Split(' ')
                    .Select(t => PdtFactory.Create((Knx.Falcon.PropertyDataType)Convert.ToByte(t["PDT-".Length..])))
                    .ToArray();
            }
        }
    }


    /// <summary>
    /// One object type with its specific properties sorted by PropertyId.
    /// </summary>
    private class InterfaceObjectInfo
    {
        private readonly InterfaceObjectPropertyInfo[] _specificProperties;

        internal InterfaceObjectInfo(ushort objectType, string name, string text,
            InterfaceObjectPropertyInfo[] specificProperties)
        {
            ObjectType = objectType;
            Name = name;
            Text = text;
            _specificProperties = specificProperties;
        }

        public ushort ObjectType { get; }

        public string Name { get; }

        public string Text { get; }

        public IReadOnlyList<InterfaceObjectPropertyInfo> SpecificProperties => _specificProperties;

        internal InterfaceObjectInfo(XElement element,
            ILookup<ushort, InterfaceObjectPropertyInfo> specificPropertiesLookup)
        {
            this.ObjectType = (ushort)(uint)element.Attribute("Number");
            this.Name = (string)element.Attribute("Name");
            this.Text = (string)element.Attribute("Text");
            // An object type with no entries in the lookup gets an empty array, since an ILookup
            // returns an empty sequence for a missing key.
            _specificProperties = specificPropertiesLookup[this.ObjectType]
                .OrderBy(p => p.PropertyId)
                .ToArray();
        }

        /// <summary>
        /// Lets an instance show its name when printed or inspected.
        /// </summary>
        public override string ToString() => this.Name;
    }
}
