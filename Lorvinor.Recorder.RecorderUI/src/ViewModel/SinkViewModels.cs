/*
 * View models that expose console and syslog sink configurations to the property grid, writing
 * each edit straight into the wrapped configuration object and raising PropertyChanged only when
 * the value actually changes. The format properties read from the sink's own Config, or from the
 * type's shared DefaultConfig while the sink has none. Before the first edit they swap in
 * DefaultConfig.Clone(), so the write goes to that object and not to the shared default. Console
 * formats pass through the base class's Escape on read and Unescape on write. Syslog formats are
 * stored verbatim. Enum properties use the localized converter and items source.
 */
namespace Lorvinor.Recorder.RecorderUI.ViewModel
{
	using System.ComponentModel;
	using Lorvinor.Recorder.Engine.Sinks;
	using Lorvinor.Recorder.RecorderUI.Properties;
	using Xceed.Wpf.Toolkit.PropertyGrid.Attributes;

	public class ConsoleSinkViewModel : SinkViewModel
	{
		public ConsoleSinkViewModel(ConsoleSinkConfiguration sink)
			: base(sink)
		{
		}

		/// <summary>
		/// Narrows the base Sink to the console configuration type so the properties below can
		/// reach its Config without casting each time.
		/// </summary>
		protected new ConsoleSinkConfiguration Sink
		{
			get { return (ConsoleSinkConfiguration) base.Sink; }
		}

		public override string Type
		{
			get { return Resources.SinkType_Console; }
		}

		/// <summary>
		/// The Localized attributes resolve resource keys for the grid's label, tooltip and
		/// "Format" category; DefaultValue gives the grid the format text to compare against for
		/// its default state.
		/// </summary>
		[LocalizedDisplayName("PropName_Sink_FrameEventFormat")]
		[LocalizedDescription("PropDesc_Sink_FrameEventFormat")]
		[LocalizedCategory("Category_Format")]
		[DefaultValue("T {L:HH\\:mm\\:ss\\.fff} {D} {I}")]
		public string FrameEventFormat
		{
			// With no Config of its own the sink reports DefaultConfig's format; the grid sees the
			// Escape form of the stored text.
			get { return Escape((Sink.Config ?? ConsoleSinkConfiguration.DefaultConfig).FrameEventFormat); }
			set
			{
				// The check compares the typed text against the escaped getter value, so both
				// sides are in the grid's form.
				if (value != FrameEventFormat)
				{
					// Both a missing Config and one that still equals the shared DefaultConfig are
					// replaced before writing; otherwise the assignment below would change
					// DefaultConfig for every sink that falls back to it.
					if (Sink.Config == null || Sink.Config == ConsoleSinkConfiguration.DefaultConfig)
					{
						Sink.Config = ConsoleSinkConfiguration.DefaultConfig.Clone();
					}
					// Only the Unescape of the typed text is stored, which is the inverse of what
					// the getter displays.
					Sink.Config.FrameEventFormat = Unescape(value);
					RaisePropertyChanged(() => FrameEventFormat);
				}
			}
		}

		[LocalizedDisplayName("PropName_Sink_MetaEventFormat")]
		[LocalizedDescription("PropDesc_Sink_MetaEventFormat")]
		[LocalizedCategory("Category_Format")]
		[DefaultValue("M {L:HH\\:mm\\:ss\\.fff} {D} {I}")]
		public string MetaEventFormat
		{
			// Same fallback, clone-before-write and escaping rules as FrameEventFormat, applied to
			// the meta-event format.
			get { return Escape((Sink.Config ?? ConsoleSinkConfiguration.DefaultConfig).MetaEventFormat); }
			set
			{
				if (value != MetaEventFormat)
				{
					if (Sink.Config == null || Sink.Config == ConsoleSinkConfiguration.DefaultConfig)
					{
						Sink.Config = ConsoleSinkConfiguration.DefaultConfig.Clone();
					}
					Sink.Config.MetaEventFormat = Unescape(value);
					RaisePropertyChanged(() => MetaEventFormat);
				}
			}
		}

		[LocalizedDisplayName("PropName_Sink_BusloadEventFormat")]
		[LocalizedDescription("PropDesc_Sink_BusloadEventFormat")]
		[LocalizedCategory("Category_Format")]
		[DefaultValue("L {L:HH\\:mm\\:ss\\.fff} {D} {I}")]
		public string BusloadEventFormat
		{
			// Same fallback, clone-before-write and escaping rules as FrameEventFormat, applied to
			// the busload format.
			get { return Escape((Sink.Config ?? ConsoleSinkConfiguration.DefaultConfig).BusloadEventFormat); }
			set
			{
				if (value != BusloadEventFormat)
				{
					if (Sink.Config == null || Sink.Config == ConsoleSinkConfiguration.DefaultConfig)
					{
						Sink.Config = ConsoleSinkConfiguration.DefaultConfig.Clone();
					}
					Sink.Config.BusloadEventFormat = Unescape(value);
					RaisePropertyChanged(() => BusloadEventFormat);
				}
			}
		}
	}

	public class SyslogSinkViewModel : SinkViewModel
	{
		public SyslogSinkViewModel(SyslogSinkConfiguration sink)
			: base(sink)
		{
		}

		/// <summary>
		/// Narrows the base Sink to the syslog configuration type used by every property here.
		/// </summary>
		protected new SyslogSinkConfiguration Sink
		{
			get { return (SyslogSinkConfiguration) base.Sink; }
		}

		public override string Type
		{
			get { return Resources.SinkType_Syslog; }
		}

		/// <summary>
		/// The converter turns enum values into resource text for display and back, and the items
		/// source fills the drop-down with the same localized text.
		/// </summary>
		[LocalizedDisplayName("PropName_Sink_SyslogTransport")]
		[LocalizedDescription("PropDesc_Sink_SyslogTransport")]
		[TypeConverter(typeof(LocalizedEnumConverter))]
		[ItemsSource(typeof(LocalizedEnumItemsSource<SyslogTransport>))]
		public SyslogTransport Transport
		{
			get { return Sink.Transport; }
			set
			{
				// Equal values are ignored, so no PropertyChanged fires for a no-op edit.
				if (value != Transport)
				{
					Sink.Transport = value;
					RaisePropertyChanged(() => Transport);
				}
			}
		}

		[LocalizedDisplayName("PropName_Sink_SyslogServer")]
		[LocalizedDescription("PropDesc_Sink_SyslogServer")]
		public string SyslogServer
		{
			get { return Sink.SyslogServer; }
			set
			{
				if (value != SyslogServer)
				{
					Sink.SyslogServer = value;
					RaisePropertyChanged(() => SyslogServer);
				}
			}
		}

		[LocalizedDisplayName("PropName_Sink_SyslogPort")]
		[LocalizedDescription("PropDesc_Sink_SyslogPort")]
		[DefaultValue(SyslogSinkConfiguration.DefaultPort)]
		public int SyslogPort
		{
			get { return Sink.SyslogPort; }
			set
			{
				if (value != SyslogPort)
				{
					Sink.SyslogPort = value;
					RaisePropertyChanged(() => SyslogPort);
				}
			}
		}

		[LocalizedDisplayName("PropName_Sink_SyslogSerializer")]
		[LocalizedDescription("PropDesc_Sink_SyslogSerializer")]
		[TypeConverter(typeof(LocalizedEnumConverter))]
		[ItemsSource(typeof(LocalizedEnumItemsSource<SyslogSerializer>))]
		public SyslogSerializer Serializer
		{
			get { return Sink.Serializer; }
			set
			{
				if (value != Serializer)
				{
					Sink.Serializer = value;
					RaisePropertyChanged(() => Serializer);
				}
			}
		}

		[LocalizedDisplayName("PropName_Sink_SyslogAppName")]
		[LocalizedDescription("PropDesc_Sink_SyslogAppName")]
		[DefaultValue(SyslogSinkConfiguration.DefaultAppName)]
		public string AppName
		{
			get { return Sink.AppName; }
			set
			{
				if (value != AppName)
				{
					// Entering the default app name stores null on the sink rather than the name
					// itself.
					Sink.AppName = value == SyslogSinkConfiguration.DefaultAppName ? null : value;
					RaisePropertyChanged(() => AppName);
				}
			}
		}

		[LocalizedDisplayName("PropName_Sink_FrameEventFormat")]
		[LocalizedDescription("PropDesc_Sink_FrameEventFormat")]
		[LocalizedCategory("Category_Format")]
		[DefaultValue(@"{D}")]
		public string FrameEventFormat
		{
			// Unlike the console sink, syslog formats are shown and stored without Escape or
			// Unescape.
			get { return (Sink.Config ?? SyslogSinkConfiguration.DefaultConfig).FrameEventFormat; }
			set
			{
				if (value != FrameEventFormat)
				{
					// Same clone-before-write rule as the console sink: the shared
					// SyslogSinkConfiguration.DefaultConfig is never the object assigned to.
					if (Sink.Config == null || Sink.Config == SyslogSinkConfiguration.DefaultConfig)
					{
						Sink.Config = SyslogSinkConfiguration.DefaultConfig.Clone();
					}
					Sink.Config.FrameEventFormat = value;
					RaisePropertyChanged(() => FrameEventFormat);
				}
			}
		}

		[LocalizedDisplayName("PropName_Sink_MetaEventFormat")]
		[LocalizedDescription("PropDesc_Sink_MetaEventFormat")]
		[LocalizedCategory("Category_Format")]
		[DefaultValue(@"{D}")]
		public string MetaEventFormat
		{
			// Same fallback and clone-before-write path as FrameEventFormat, for the meta-event
			// format.
			get { return (Sink.Config ?? SyslogSinkConfiguration.DefaultConfig).MetaEventFormat; }
			set
			{
				if (value != MetaEventFormat)
				{
					if (Sink.Config == null || Sink.Config == SyslogSinkConfiguration.DefaultConfig)
					{
						Sink.Config = SyslogSinkConfiguration.DefaultConfig.Clone();
					}
					Sink.Config.MetaEventFormat = value;
					RaisePropertyChanged(() => MetaEventFormat);
				}
			}
		}

		[LocalizedDisplayName("PropName_Sink_BusloadEventFormat")]
		[LocalizedDescription("PropDesc_Sink_BusloadEventFormat")]
		[LocalizedCategory("Category_Format")]
		[DefaultValue(@"{D}")]
		public string BusloadEventFormat
		{
			// Same fallback and clone-before-write path as FrameEventFormat, for the busload
			// format.
			get { return (Sink.Config ?? SyslogSinkConfiguration.DefaultConfig).BusloadEventFormat; }
			set
			{
				if (value != BusloadEventFormat)
				{
					if (Sink.Config == null || Sink.Config == SyslogSinkConfiguration.DefaultConfig)
					{
						Sink.Config = SyslogSinkConfiguration.DefaultConfig.Clone();
					}
					Sink.Config.BusloadEventFormat = value;
					RaisePropertyChanged(() => BusloadEventFormat);
				}
			}
		}
	}
}
