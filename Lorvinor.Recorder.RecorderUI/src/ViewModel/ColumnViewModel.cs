/*
 * Presents one column definition to the view by pairing a logger event property with the
 * ColumnSpecification that describes its column. Format, Caption and DatabaseType read from and
 * write straight to that specification, so edits made here change the shared specification object.
 * The choices offered in FormatOptions and DatabaseTypeOptions are derived from the property's
 * runtime Type, which lets the view fill its selection lists without knowing the property kinds
 * itself.
 */
using System;
using System.Data;
using Lorvinor.Recorder.Core.Dissector;
using Lorvinor.Recorder.Evaluation.Serialization;
using GalaSoft.MvvmLight;

namespace Lorvinor.Recorder.RecorderUI.ViewModel
{
    public class ColumnViewModel : ViewModelBase
    {
        private readonly LoggerEventPropertyViewModel _property;
        private readonly ColumnSpecification _column;
        private bool _isSelected;

        public ColumnViewModel()
            : this(null, null, false)
        {
        }

        public ColumnViewModel(LoggerEventPropertyViewModel property, ColumnSpecification column, bool isSelected)
        {
            _property = property;
            _column = column;
            _isSelected = isSelected;
        }

        public LoggerEventPropertyViewModel Property
        {
            get { return _property; }
        }

        public ColumnSpecification Column
        {
            get { return _column; }
        }

        public string Format
        {
            get { return _column.Format; }
            set
            {
                // Set needs a ref to a field, but the value lives in the column specification, so
                // the current value is copied into a local first. The new value is written back
                // only when Set reports a change and has raised PropertyChanged; the same pattern
                // is used by Caption and DatabaseType.
                var format = _column.Format;
                if (Set(() => Format, ref format, value))
                {
                    _column.Format = format;
                }
            }
        }

        public string[] FormatOptions
        {
            get
            {
                // Types are matched by exact equality, so a subclass of a listed type gets no
                // options. Any type not listed yields an empty array, never null.
                if (_property.Type == typeof(DateTime))
                {
                    return new[] { "yyyy-MM-dd HH:mm:ss.fff", "yyyy-MM-dd HH:mm:ss.fffK", "HH:mm:ss.fff" };
                }
                if (_property.Type == typeof(IndividualAddress))
                {
                    return new[] { "D", "Z" };
                }
                if (_property.Type == typeof(KnxAddress))
                {
                    return new[] { "D", "Z" };
                }
                if (_property.Type == typeof(ushort))
                {
                    return new[] { "D", "X04" };
                }
                return new string[] { };
            }
        }

        public string Caption
        {
            get { return _column.Caption; }
            set
            {
                var caption = _column.Caption;
                if (Set(() => Caption, ref caption, value))
                {
                    _column.Caption = caption;
                }
            }
        }

        public DbType DatabaseType
        {
            get { return _column.DataType; }
            set
            {
                var dataType = _column.DataType;
                if (Set(() => DatabaseType, ref dataType, value))
                {
                    _column.DataType = dataType;
                }
            }
        }

        public DbType[] DatabaseTypeOptions
        {
            get
            {
                // Checks run in order and the first match wins: exact DateTime, then anything
                // assignable to KnxAddress (subclasses included), then any enum, then ushort. For
                // example, an enum property gets String and Int32, while a string or int property
                // falls through to String alone.
                if (_property.Type == typeof(DateTime))
                {
                    return new[] { DbType.DateTime, DbType.DateTime2, DbType.DateTimeOffset };
                }
                if (typeof(KnxAddress).IsAssignableFrom(_property.Type))
                {
                    return new[] { DbType.String, DbType.Int32 };
                }
                if (_property.Type.IsEnum)
                {
                    return new[] { DbType.String, DbType.Int32 };
                }
                if (_property.Type == typeof(ushort))
                {
                    return new[] { DbType.Int32 };
                }
                return new[] { DbType.String };
            }
        }

        /// <summary>
        /// Unlike the other editable properties, this one keeps its state in the view model itself
        /// rather than in the column specification.
        /// </summary>
        public bool IsSelected
        {
            get { return _isSelected; }
            set { Set(() => IsSelected, ref _isSelected, value); }
        }
    }
}
