/*
 * Builds a tree of selectable event fields for the filter and column pickers. Two static root
 * arrays list the top-level fields, and each node expands its children by reflection over its own
 * Type the first time they are read. Children come from the Type's public instance properties and
 * from public methods marked with PropertyWithContextAttribute. Their names and descriptions are
 * looked up in resources, and their dotted paths are built from the parent's prefix. FromPath
 * walks the column roots segment by segment, which forces that expansion at each level. Each node
 * also maps its CLR type to a DbType and keeps a maximum length, or -1 when none is given.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Linq;
using System.Reflection;
using System.Text;
using GalaSoft.MvvmLight;
using Lorvinor.Recorder.Core;
using Lorvinor.Recorder.Core.Dissector;
using Lorvinor.Recorder.Core.Events;
using Resources = Lorvinor.Recorder.RecorderUI.Properties.Resources;

namespace Lorvinor.Recorder.RecorderUI.ViewModel
{
    /// <summary>
    /// One node of the event-field tree; a node whose Type is a leaf type ends up with an empty
    /// Properties array.
    /// </summary>
    public class LoggerEventPropertyViewModel : ViewModelBase
    {
        /// <summary>
        /// Dotted path of the parent node, null for a root; Path and child prefixes are built from
        /// it.
        /// </summary>
        private readonly string _prefix;
        private readonly string _name;
        private readonly string _friendlyName;
        private readonly string _description;
        private readonly Type _type;
        private readonly DbType _dataType;
        /// <summary>
        /// -1 means no length was given, either from a constructor call without one or from a
        /// member without AdditionalTypeInfoAttribute.
        /// </summary>
        private readonly int _maxLength;

        private bool _isExpanded;
        /// <summary>
        /// Child nodes are built by reflection only when Properties is first read, so a deep tree
        /// is only expanded as far as it is browsed.
        /// </summary>
        private readonly Lazy<LoggerEventPropertyViewModel[]> _subProperties;
        /// <summary>
        /// Roots offered when building filters; unlike the column roots they include TagList and
        /// leave out ShortEventTypeName, Tag and FormattedData.
        /// </summary>
        public static readonly LoggerEventPropertyViewModel[] RootsForFilter = new[]
        {
            new LoggerEventPropertyViewModel(null, nameof(LoggerEvent.Timestamp), typeof(DateTime), Resources.EventPropName_Timestamp, Resources.EventPropDescr_Timestamp),
            new LoggerEventPropertyViewModel(null, nameof(LoggerEvent.LocalTimestamp), typeof(DateTime), Resources.EventPropName_LocalTimestamp, Resources.EventPropDescr_LocalTimestamp),
            new LoggerEventPropertyViewModel(null, nameof(LoggerEvent.Interface), typeof(string), Resources.EventPropName_Interface, Resources.EventPropDescr_Interface),
            new LoggerEventPropertyViewModel(null, nameof(LoggerEvent.EventType), typeof(EventType), Resources.EventPropName_EventType, Resources.EventPropDescr_EventType),
            new LoggerEventPropertyViewModel(null, nameof(LoggerEvent.TagList), typeof(IReadOnlyList<string>), Resources.EventPropName_TagList, Resources.EventPropDescr_TagList),
            new LoggerEventPropertyViewModel(null, "Frame", typeof(FrameEvent), Resources.EventPropName_Frame, Resources.EventPropDescr_Frame),
            new LoggerEventPropertyViewModel(null, "Meta", typeof(MetaEvent), Resources.EventPropName_MetaEvent, Resources.EventPropDescr_MetaEvent),
            new LoggerEventPropertyViewModel(null, "Busload", typeof(BusloadEvent), Resources.EventPropName_Busload, Resources.EventPropDescr_Busload),
        };

        /// <summary>
        /// Roots offered as columns, with explicit maximum lengths for the text columns; FromPath
        /// resolves paths only against this array.
        /// </summary>
        public static readonly LoggerEventPropertyViewModel[] RootsForColumns = new[]
        {
            new LoggerEventPropertyViewModel(null, nameof(LoggerEvent.Timestamp), typeof(DateTime), Resources.EventPropName_Timestamp, Resources.EventPropDescr_Timestamp),
            new LoggerEventPropertyViewModel(null, nameof(LoggerEvent.LocalTimestamp), typeof(DateTime), Resources.EventPropName_LocalTimestamp, Resources.EventPropDescr_LocalTimestamp),
            new LoggerEventPropertyViewModel(null, nameof(LoggerEvent.Interface), typeof(string), 50, Resources.EventPropName_Interface, Resources.EventPropDescr_Interface),
            new LoggerEventPropertyViewModel(null, nameof(LoggerEvent.EventType), typeof(EventType), 10, Resources.EventPropName_EventType, Resources.EventPropDescr_EventType),
            new LoggerEventPropertyViewModel(null, "ShortEventTypeName", typeof(string), 1, Resources.EventPropName_ShortEventTypeName, Resources.EventPropDescr_ShortEventTypeName),
            new LoggerEventPropertyViewModel(null, "Tag", typeof(string), Resources.EventPropName_Tags, Resources.EventPropDescr_Tags),
            new LoggerEventPropertyViewModel(null, "Frame", typeof(FrameEvent), Resources.EventPropName_Frame, Resources.EventPropDescr_Frame),
            new LoggerEventPropertyViewModel(null, "Meta", typeof(MetaEvent), Resources.EventPropName_MetaEvent, Resources.EventPropDescr_MetaEvent),
            new LoggerEventPropertyViewModel(null, "Busload", typeof(BusloadEvent), Resources.EventPropName_Busload, Resources.EventPropDescr_Busload),
            new LoggerEventPropertyViewModel(null, "FormattedData", typeof(string), 512, Resources.EventPropName_FormattedData, Resources.EventPropDescr_FormattedData),
        };


        /// <summary>
        /// Delegates with maxLength -1.
        /// </summary>
        public LoggerEventPropertyViewModel(string prefix, string name, Type type, string friendlyName, string description)
            : this(prefix, name, type, -1, friendlyName, description)
        {
        }

        public LoggerEventPropertyViewModel(string prefix, string name, Type type, int maxLength, string friendlyName, string description)
        {
            _prefix = prefix;
            _name = name;
            _friendlyName = friendlyName;
            _type = type;
            _dataType = MapTypeToDbType(type);
            _maxLength = maxLength;
            _description = description;

            // The closure reads this node's fields, so every child is built with this node's Type
            // as its owner type.
            _subProperties = new Lazy<LoggerEventPropertyViewModel[]>(() =>
            {
                // For example, the root "Frame" gives its children the prefix "Frame", and its
                // child "Message" gives its own children the prefix "Frame.Message".
                var subPropPrefix = _prefix == null ? name : _prefix + "." + _name;

                // expand properties
                var expandedProperties = _type.GetProperties(BindingFlags.Instance | BindingFlags.Public | BindingFlags.FlattenHierarchy)
                    .Where(p => IncludeProperty(_type, p, prefix))
                    .Select(p =>
                    {
                        // The length comes from the member's AdditionalTypeInfoAttribute, or -1
                        // when the member has none.
                        var aai = (AdditionalTypeInfoAttribute) Attribute.GetCustomAttribute(p, typeof (AdditionalTypeInfoAttribute));
                        return new LoggerEventPropertyViewModel(subPropPrefix, p.Name, p.PropertyType, aai?.MaxLength ?? -1, GetFriendlyName(_type, p.Name), GetDescription(_type, p.Name));
                    });
                
                // expand methods ("properties with context")
                var expandedMethods = _type.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.FlattenHierarchy)
                    .Select(m =>
                    {
                        // Methods without the attribute become null and are dropped below; marked
                        // methods are listed under the attribute's PropertyName, not under the
                        // method name.
                        var attr = (PropertyWithContextAttribute)Attribute.GetCustomAttribute(m, typeof (PropertyWithContextAttribute));
                        if (attr == null)
                            return null;

                        var aai = (AdditionalTypeInfoAttribute)Attribute.GetCustomAttribute(m, typeof(AdditionalTypeInfoAttribute));
                        return new LoggerEventPropertyViewModel(subPropPrefix, attr.PropertyName, m.ReturnType, aai?.MaxLength ?? -1, GetFriendlyName(_type, attr.PropertyName), GetDescription(_type, attr.PropertyName));
                    })
                    .Where(b => b != null);

                // Properties and marked methods are merged into one list sorted by Name.
                return expandedProperties
                    .Concat(expandedMethods)
                    .OrderBy(p => p.Name)
                    .ToArray();
            });

            // Nodes whose type is LoggerEvent or derives from it start expanded in the tree view.
            if (typeof(LoggerEvent).IsAssignableFrom(_type))
                _isExpanded = true;
        }

        /// <summary>
        /// Matches exact types only, so nullable types, enums and any other type fall through to
        /// String; for example byte? and EventType both give DbType.String.
        /// </summary>
        public static DbType MapTypeToDbType(Type type)
        {
            if (type == typeof (byte))
                return DbType.Byte;
            if (type == typeof (sbyte))
                return DbType.SByte;
            if (type == typeof (short))
                return DbType.Int16;
            if (type == typeof (ushort))
                return DbType.UInt16;
            if (type == typeof (int))
                return DbType.Int32;
            if (type == typeof (uint))
                return DbType.UInt32;
            if (type == typeof (long))
                return DbType.Int64;
            if (type == typeof (ulong))
                return DbType.UInt64;
            if (type == typeof (float))
                return DbType.Single;
            if (type == typeof (double))
                return DbType.Double;
            if (type == typeof (decimal))
                return DbType.Decimal;
            if (type == typeof (bool))
                return DbType.Boolean;
            if (type == typeof (string))
                return DbType.String;
            if (type == typeof (char))
                return DbType.StringFixedLength;
            if (type == typeof (Guid))
                return DbType.Guid;
            if (type == typeof (DateTime))
                return DbType.DateTime;
            if (type == typeof (DateTimeOffset))
                return DbType.DateTimeOffset;
            if (type == typeof (byte[]))
                return DbType.Binary;
            return DbType.String;
        }

        /// <summary>
        /// Returns null when any segment has no match. For example, "Timestamp.Hour" resolves,
        /// because a root DateTime still expands. "Timestamp.Date.Hour" gives null, because the
        /// Date node has a prefix and IncludeProperty then hides the sub-properties of DateTime. An
        /// empty path splits to one empty segment and matches no root.
        /// </summary>
        public static LoggerEventPropertyViewModel FromPath(string path)
        {
            var parts = path.Split('.');

            var current = RootsForColumns.FirstOrDefault(b => b.Name == parts[0]);
            if (current == null)
                return null;

            for (var i = 1; i < parts.Length; ++i)
            {
                // Reading Properties runs the lazy reflection for this node if it has not run yet.
                current = current.Properties.FirstOrDefault(b => b.Name == parts[i]);
                if (current == null)
                    return null;
            }

            return current;
        }

        /// <summary>
        /// The type argument is the owner type being expanded, not the member's type. Returning
        /// false for string, tag lists, TimeSpan and arrays therefore makes nodes of those types
        /// leaves.
        /// </summary>
        private static bool IncludeProperty(Type type, PropertyInfo prop, string prefix)
        {
            // remove properties which have a [Browsable(false)]
            var browsableAttribute = (BrowsableAttribute) Attribute.GetCustomAttribute(prop, typeof (BrowsableAttribute));
            // Members marked [Browsable(false)] are hidden whatever their owner type.
            if (browsableAttribute != null && !browsableAttribute.Browsable)
                return false;

            // always exclude string, timespans etc
            if (type == typeof(string))
                return false;

            // always exclude tag lists
            if (type == typeof(IReadOnlyList<string>))
                return false;

            if (type == typeof (TimeSpan))
                return false;

            // DateTime is expanded one level only, and only when it is a root; Kind and Ticks are
            // hidden even then.
            if (type == typeof (DateTime))
            {
                // exclude sub-properties of DateTime
                if (prefix != null)
                    return false;

                switch (prop.Name)
                {
                    case "Kind":
                    case "Ticks":
                        return false;
                }
            }

            if (type.IsArray)
                return false;

            // For event types, members declared on LoggerEvent itself are hidden. The name check
            // below also catches EventType and ShortEventTypeName when they are declared on a
            // derived type.
            if (typeof (LoggerEvent).IsAssignableFrom(type))
            {
                // exclude certain properties from the root LoggerEvent
                if (prop.DeclaringType == typeof (LoggerEvent))
                    return false;

                switch (prop.Name)
                {
                    case "EventType":
                    case "ShortEventTypeName":
                        return false;
                }
            }


            return true;
        }

        /// <summary>
        /// Tries the type-specific key first, for example "EventPropDescr_FrameEvent_Apci", then
        /// the general "EventPropDescr_Apci". The result is null if neither key exists.
        /// </summary>
        private static string GetDescription(Type type, string propName)
        {
            return Resources.ResourceManager.GetString("EventPropDescr_" + type.Name + "_" + propName)
                ?? Resources.ResourceManager.GetString("EventPropDescr_" + propName);
        }

        /// <summary>
        /// Uses the same two-step lookup as GetDescription, but falls back to the raw member name,
        /// so a friendly name is always produced for a reflected member.
        /// </summary>
        private static string GetFriendlyName(Type type, string propName)
        {
            return Resources.ResourceManager.GetString("EventPropName_" + type.Name + "_" + propName)
                ?? Resources.ResourceManager.GetString("EventPropName_" + propName)
                ?? propName;
        }

        public string Prefix => _prefix;

        public string Name => _name;

        public string FriendlyName => _friendlyName;

        /// <summary>
        /// Gives the dotted form that FromPath accepts, for example prefix "Frame" and name "Apci"
        /// give "Frame.Apci".
        /// </summary>
        public string Path
        {
            get
            {
                if (Prefix != null)
                    return Prefix + "." + Name;
                return Name;
            }
        }

        public string Description => _description;

        public Type Type => _type;

        public DbType DataType => _dataType;

        public int MaxLength => _maxLength;

        public bool IsExpanded
        {
            get { return _isExpanded; }
            // Set raises PropertyChanged only when the value actually changes.
            set { Set(() => IsExpanded, ref _isExpanded, value); }
        }

        /// <summary>
        /// The first read triggers the reflection scan; later reads return the same cached array.
        /// </summary>
        public LoggerEventPropertyViewModel[] Properties => _subProperties.Value;

        /// <summary>
        /// Shows "Time stamp (Timestamp)" when the friendly name differs from Name, and only the
        /// friendly name when the two match ignoring case.
        /// </summary>
        public override string ToString()
        {
            var sb = new StringBuilder(FriendlyName);
            if (!Name.Equals(FriendlyName, StringComparison.CurrentCultureIgnoreCase))
            {
                sb.Append(" (");
                sb.Append(Name);
                sb.Append(")");
            }
            return sb.ToString();
        }
    }
}
