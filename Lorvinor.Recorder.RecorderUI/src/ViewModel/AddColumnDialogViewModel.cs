/*
 * Lets the user pick one column-capable event property and, once one is chosen, builds the
 * ColumnViewModel for the new grid column from that property's path, friendly name and data type.
 */
using System;
using System.Data;
using GalaSoft.MvvmLight;
using Lorvinor.Recorder.Evaluation.Serialization;
using Lorvinor.Recorder.RecorderUI.Service;

namespace Lorvinor.Recorder.RecorderUI.ViewModel
{
    /// <summary>
    /// ViewModel for the AddColumnDialog to select a <see cref="LoggerEventProperty"/>.
    /// This ViewModel cannot be used in a binding but rather has to be sent to the <see cref="IDialogService"/>
    /// to be displayed in a AddColumnDialog.
    /// </summary>
    public class AddColumnDialogViewModel : ViewModelBase
    {
        /// <summary>
        /// The list comes from LoggerEventPropertyViewModel.RootsForColumns on every read, so the
        /// dialog always shows the column-capable root properties.
        /// </summary>
        public LoggerEventPropertyViewModel[] Properties => LoggerEventPropertyViewModel.RootsForColumns;

        private LoggerEventPropertyViewModel _selectedProperty;

        public LoggerEventPropertyViewModel SelectedProperty
        {
            get => _selectedProperty;
            set => Set(() => SelectedProperty, ref _selectedProperty, value);
        }

        public ColumnViewModel NewColumn
        {
            get
            {
                // Stays null until a property is picked, so callers must check it before adding a
                // column.
                if (SelectedProperty == null)
                    return null;

                var columnSpec = new ColumnSpecification(SelectedProperty.Path, null, SelectedProperty.FriendlyName, SelectedProperty.DataType);

                // Only string columns copy the property's MaxLength into the specification.
                if (columnSpec.DataType == DbType.String)
                    columnSpec.MaxLength = SelectedProperty.MaxLength;
                
                // Each read of NewColumn builds a fresh ColumnViewModel, so two reads give two
                // distinct objects.
                return new ColumnViewModel(SelectedProperty, columnSpec, true);
            }
        }
    }
}
