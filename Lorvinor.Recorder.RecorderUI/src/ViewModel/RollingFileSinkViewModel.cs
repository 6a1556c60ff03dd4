/*
 * Property-grid view model for a rolling file sink. Each property reads from and writes to the
 * wrapped RollingFileSinkConfiguration and raises a notification only when the value differs. The
 * file pattern lives inside a RollByEventDataConfiguration rolling strategy, and choosing a file
 * format rewrites that pattern's extension. The four format strings live in a separate Config
 * object that starts out as the shared default and is cloned on first edit. Escape is applied on
 * read and Unescape on write.
 */
using System;
using System.ComponentModel;
using System.IO;
using GalaSoft.MvvmLight.CommandWpf;
using Lorvinor.Recorder.Core.Serialization;
using Lorvinor.Recorder.Engine.Sinks;
using Lorvinor.Recorder.RecorderUI.Properties;
using Microsoft.Win32;
using Xceed.Wpf.Toolkit.PropertyGrid.Attributes;

namespace Lorvinor.Recorder.RecorderUI.ViewModel
{
	public class RollingFileSinkViewModel : SinkViewModel
	{
		public RollingFileSinkViewModel(RollingFileSinkConfiguration sink)
		: base(sink)
		{
		}

		protected RollingFileSinkConfiguration Sink
		{
			get { return (RollingFileSinkConfiguration)base.Sink; }
		}

		public override string Type
		{
			get { return Resources.SinkType_File; }
		}

		[LocalizedDisplayName("PropName_Sink_BaseDir")]
		[LocalizedDescription("PropDesc_Sink_BaseDir")]
		[LocalizedCategory("Category_Sink")]
		public string BaseDir
		{
			get
			{
				return Sink.BaseDir;
			}
			set
			{
				if (value != BaseDir)
				{
					Sink.BaseDir = value;
					RaisePropertyChanged(() => BaseDir);
				}
			}
		}

		[LocalizedDisplayName("PropName_Sink_FileFormat")]
		[LocalizedDescription("PropDesc_Sink_FileFormat")]
		[LocalizedCategory("Category_Sink")]
		[ItemsSource(typeof(LocalizedEnumItemsSource<FileFormat>))]
		public FileFormat FileFormat
		{
			get
			{
				return Sink.FileFormat;
			}
			set
			{
				// The comparison goes through the getter, so assigning the current format triggers
				// no pattern rewrite.
				if (value != FileFormat)
				{
					Sink.FileFormat = value;
					RaisePropertyChanged(() => FileFormat);
					// The extension is adjusted only when a pattern exists. Auto leaves the
					// pattern untouched, and any format other than Binary, Text or Xml leaves
					// extension null, so nothing changes.
					if (!string.IsNullOrEmpty(FilePattern))
					{
						if (FileFormat != FileFormat.Auto)
						{
							// Update file pattern (file extension may need adjustment).
							string extension = null;
							switch (FileFormat)
							{
							case FileFormat.Binary:
								extension = ".bin";
								break;
							case FileFormat.Text:
								extension = ".txt";
								break;
							case FileFormat.Xml:
								extension = ".xml";
								break;
							}
							if (extension != null)
							{
								// Path.ChangeExtension replaces or appends the extension; for
								// example, "events.txt" becomes "events.xml" for Xml. Assigning
								// FilePattern runs its setter, which builds a new strategy and
								// raises its own notification.
								FilePattern = Path.ChangeExtension(FilePattern, extension);
							}
						}
					}
				}
			}
		}

		[LocalizedDisplayName("PropName_Sink_FilePattern")]
		[LocalizedDescription("PropDesc_Sink_FilePattern")]
		[LocalizedCategory("Category_Sink")]
		public string FilePattern
		{
			get
			{
				// Returns null when no rolling strategy is set or when it is of another type; the
				// FileFormat setter treats that as having no pattern.
				var strategy = Sink.RollingStrategy as RollByEventDataConfiguration;
				return strategy?.FilePattern;
			}
			set
			{
				if (value != FilePattern)
				{
					// Null or empty input removes the rolling strategy altogether.
					if (string.IsNullOrEmpty(value))
					{
						Sink.RollingStrategy = null;
					}
					else
					{
						// A fresh strategy object replaces the old one on every change, so only
						// FilePattern is carried over from a previous
						// RollByEventDataConfiguration.
						Sink.RollingStrategy = new RollByEventDataConfiguration
						{
							FilePattern = value
						};
					}
					RaisePropertyChanged(() => FilePattern);
				}
			}
		}

		[LocalizedDisplayName("PropName_Sink_FlushPeriod")]
		[LocalizedDescription("PropDesc_Sink_FlushPeriod")]
		[LocalizedCategory("Category_Sink")]
		public TimeSpan FlushPeriod
		{
			get
			{
				return Sink.FlushPeriod;
			}
			set
			{
				if (value != FlushPeriod)
				{
					Sink.FlushPeriod = value;
					RaisePropertyChanged(() => FlushPeriod);
				}
			}
		}

		[LocalizedDisplayName("PropName_Sink_IsRemovableDrive")]
		[LocalizedDescription("PropDesc_Sink_IsRemovableDrive")]
		[LocalizedCategory("Category_Sink")]
		public bool IsRemovableDrive
		{
			get
			{
				return Sink.IsRemovableDrive;
			}
			set
			{
				if (value != IsRemovableDrive)
				{
					Sink.IsRemovableDrive = value;
					RaisePropertyChanged(() => IsRemovableDrive);
				}
			}
		}

		[LocalizedDisplayName("PropName_Sink_DeleteAfterDays")]
		[LocalizedDescription("PropDesc_Sink_DeleteAfterDays")]
		[LocalizedCategory("Category_Tasks")]
		public int DeleteAfterDays
		{
			get
			{
				return Sink.DeleteAfterDays;
			}
			set
			{
				if (value != DeleteAfterDays)
				{
					Sink.DeleteAfterDays = value;
					RaisePropertyChanged(() => DeleteAfterDays);
				}
			}
		}

		[LocalizedDisplayName("PropName_Sink_SynchronizeTo")]
		[LocalizedDescription("PropDesc_Sink_SynchronizeTo")]
		[LocalizedCategory("Category_Tasks")]
		public string SynchronizeTo
		{
			get
			{
				return Sink.SynchronizeTo;
			}
			set
			{
				if (value != SynchronizeTo)
				{
					Sink.SynchronizeTo = value;
					RaisePropertyChanged(() => SynchronizeTo);
				}
			}
		}

		[LocalizedDisplayName("PropName_Sink_Prolog")]
		[LocalizedDescription("PropDesc_Sink_Prolog")]
		[LocalizedCategory("Category_Format")]
		[DefaultValue("")]
		public string Prolog
		{
			// Falls back to the static default when the sink has no Config of its own, so an
			// unedited sink shows the default text.
			get { return Escape((Sink.Config ?? RollingFileSinkConfiguration.DefaultConfig).Prolog); }
			set
			{
				// The getter returns the escaped form, so the incoming grid value is compared in
				// that same form.
				if (value != Prolog)
				{
					// Copy on write: while Config is null or equals the static DefaultConfig, it
					// is first replaced by DefaultConfig.Clone(). The edit then lands on the
					// sink's own object rather than on the default that other unedited sinks read
					// through the getter.
					if (Sink.Config == null || Sink.Config == RollingFileSinkConfiguration.DefaultConfig)
					{
						Sink.Config = RollingFileSinkConfiguration.DefaultConfig.Clone();
					}
					Sink.Config.Prolog = Unescape(value);
					RaisePropertyChanged(() => Prolog);
				}
			}
		}

		[LocalizedDisplayName("PropName_Sink_FrameEventFormat")]
		[LocalizedDescription("PropDesc_Sink_FrameEventFormat")]
		[LocalizedCategory("Category_Format")]
		[DefaultValue("T$t{L:yyyy\\-MM\\-dd\\THH\\:mm\\:ss\\.fffK}$t{D}$t{I}")]
		public string FrameEventFormat
		{
			// FrameEventFormat, MetaEventFormat and BusloadEventFormat repeat Prolog's fallback
			// read, copy-on-write and Unescape steps, each for its own field of Config.
			get { return Escape((Sink.Config ?? RollingFileSinkConfiguration.DefaultConfig).FrameEventFormat); }
			set
			{
				if (value != FrameEventFormat)
				{
					if (Sink.Config == null || Sink.Config == RollingFileSinkConfiguration.DefaultConfig)
					{
						Sink.Config = RollingFileSinkConfiguration.DefaultConfig.Clone();
					}
					Sink.Config.FrameEventFormat = Unescape(value);
					RaisePropertyChanged(() => FrameEventFormat);
				}
			}
		}

		[LocalizedDisplayName("PropName_Sink_MetaEventFormat")]
		[LocalizedDescription("PropDesc_Sink_MetaEventFormat")]
		[LocalizedCategory("Category_Format")]
		[DefaultValue("M$t{L:yyyy\\-MM\\-dd\\THH\\:mm\\:ss\\.fffK}$t{D}$t{I}")]
		public string MetaEventFormat
		{
			get { return Escape((Sink.Config ?? RollingFileSinkConfiguration.DefaultConfig).MetaEventFormat); }
			set
			{
				if (value != MetaEventFormat)
				{
					if (Sink.Config == null || Sink.Config == RollingFileSinkConfiguration.DefaultConfig)
					{
						Sink.Config = RollingFileSinkConfiguration.DefaultConfig.Clone();
					}
					Sink.Config.MetaEventFormat = Unescape(value);
					RaisePropertyChanged(() => MetaEventFormat);
				}
			}
		}

		[LocalizedDisplayName("PropName_Sink_BusloadEventFormat")]
		[LocalizedDescription("PropDesc_Sink_BusloadEventFormat")]
		[LocalizedCategory("Category_Format")]
		[DefaultValue("L$t{L:yyyy\\-MM\\-dd\\THH\\:mm\\:ss\\.fffK}$t{D}$t{I}")]
		public string BusloadEventFormat
		{
			get { return Escape((Sink.Config ?? RollingFileSinkConfiguration.DefaultConfig).BusloadEventFormat); }
			set
			{
				if (value != BusloadEventFormat)
				{
					if (Sink.Config == null || Sink.Config == RollingFileSinkConfiguration.DefaultConfig)
					{
						Sink.Config = RollingFileSinkConfiguration.DefaultConfig.Clone();
					}
					Sink.Config.BusloadEventFormat = Unescape(value);
					RaisePropertyChanged(() => BusloadEventFormat);
				}
			}
		}
	}
}
