/*
 * Property-grid view model for a KNX source. The connection string is parsed into key/value pairs,
 * and its "Type" entry picks which connection view model edits those pairs. Every change in that
 * model is written back to the configuration as a rebuilt string. Interface mode and busload
 * interval are edited directly on the configuration.
 */
using System;
using System.Data.Common;
using System.Windows;
using System.Windows.Controls;
using Lorvinor.Recorder.Engine.Sources;
using Lorvinor.Recorder.RecorderUI.UI;
using Microsoft.Win32;

namespace Lorvinor.Recorder.RecorderUI.ViewModel
{
	public class KnxSourceViewModel : SourceViewModel
	{
		private readonly KnxConnectionViewModel _connection;

		internal KnxSourceViewModel(KnxSourceConfiguration source)
		: base(source)
		{
			var connectionStringBuilder = new DbConnectionStringBuilder { ConnectionString = source.ConnectionString };
			// DbConnectionStringBuilder finds keys case-insensitively, but the switch below
			// matches the value exactly, so "usb" falls through to the generic connection model.
			var type = connectionStringBuilder.ContainsKey("Type") ? connectionStringBuilder["Type"] as string : null;
			if (type != null)
			{
				switch (type)
				{
				case "USB":
					_connection = new KnxUsbConnectionViewModel(connectionStringBuilder);
					break;

				case "KnxIpTunneling":
					_connection = new KnxTunnelingConnectionViewModel(connectionStringBuilder);
					break;

				case "KnxIpRouting":
					_connection = new KnxRoutingConnectionViewModel(connectionStringBuilder);
					break;
				}
			}
			// Covers both a missing Type key and any value not listed in the switch.
			if (_connection == null)
			{
				_connection = new KnxConnectionViewModel(connectionStringBuilder);
			}

			// When any connection property changes, the configuration's connection string is
			// regenerated from the connection's builder. Connection is also raised so bound views
			// refresh.
			_connection.PropertyChanged += (sender, args) =>
			{
				Source.ConnectionString = _connection.ConnectionStringBuilder.ToString();
				RaisePropertyChanged(() => Connection);
			};
		}

		/// <summary>
		/// ExpandableObjectConverter lets the property grid show the connection's own properties as
		/// nested rows.
		/// </summary>
		[System.ComponentModel.Browsable(true)]
		[LocalizedDisplayName("PropName_Source_ConnectionString")]
		[LocalizedDescription("PropDesc_Source_ConnectionString")]
		[System.ComponentModel.TypeConverter(typeof(System.ComponentModel.ExpandableObjectConverter))]
		public KnxConnectionViewModel Connection
		{
			get { return _connection; }
		}

		[System.ComponentModel.Browsable(false)]
		protected KnxSourceConfiguration Source => (KnxSourceConfiguration)base.Source;

		[LocalizedDisplayName("PropName_Source_InterfaceMode")]
		[LocalizedDescription("PropDesc_Source_InterfaceMode")]
		[System.ComponentModel.TypeConverter(typeof(LocalizedEnumConverter))]
		[Xceed.Wpf.Toolkit.PropertyGrid.Attributes.ItemsSourceAttribute(typeof(LocalizedEnumItemsSource<KnxInterfaceMode>))]
		public KnxInterfaceMode InterfaceMode
		{
			get
			{
				return Source.InterfaceMode;
			}
			set
			{
				// Setters write to the configuration and raise a notification only on a real
				// change; ReportBusload follows the same pattern.
				if (value != Source.InterfaceMode)
				{
					Source.InterfaceMode = value;
					RaisePropertyChanged(() => InterfaceMode);
				}
			}
		}

		[LocalizedDisplayName("PropName_Source_ReportBusload")]
		[LocalizedDescription("PropDesc_Source_ReportBusload")]
		public TimeSpan ReportBusload
		{
			get
			{
				return Source.ReportBusload;
			}
			set
			{
				if (value != Source.ReportBusload)
				{
					Source.ReportBusload = value;
					RaisePropertyChanged(() => ReportBusload);
				}
			}
		}

		[System.ComponentModel.Browsable(false)]
		public override string ShortConnectionString => _connection?.ShortConnectionString;
	}
}
