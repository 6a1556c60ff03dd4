using System;
using System.ComponentModel;
using Lorvinor.Recorder.Engine.Sinks;
using Lorvinor.Recorder.RecorderUI.Properties;

namespace Lorvinor.Recorder.RecorderUI.ViewModel
{
	public class SinkViewModel : GalaSoft.MvvmLight.ViewModelBase
	{
		private bool _isSelected;

		[Browsable(false)]
		internal SinkConfiguration Sink { get; }

		protected SinkViewModel(SinkConfiguration sink)
		{
			Sink = sink;
		}

		public static SinkViewModel Create(SinkConfiguration sink)
		{
			if (sink is RollingFileSinkConfiguration)
			{
				return new RollingFileSinkViewModel((RollingFileSinkConfiguration)sink);
			}
			if (sink is ConsoleSinkConfiguration)
			{
				return new ConsoleSinkViewModel((ConsoleSinkConfiguration)sink);
			}
			if (sink is SyslogSinkConfiguration)
			{
				return new SyslogSinkViewModel((SyslogSinkConfiguration)sink);
			}
			if (sink is DatabaseSinkConfiguration)
			{
				return new DatabaseSinkViewModel((DatabaseSinkConfiguration)sink);
			}
			return new SinkViewModel(sink);
		}

		[Browsable(false)]
		public bool IsSelected
		{
			get { return _isSelected; }
			set { Set(() => IsSelected, ref _isSelected, value); }
		}

		[Browsable(false)]
		public bool IsInDesignMode
		{
			get
			{
				return base.IsInDesignMode;
			}
		}

		[LocalizedDisplayName("PropName_Sink_IsEnabled")]
		[LocalizedDescription("PropDesc_Sink_IsEnabled")]
		[LocalizedCategory("Category_General")]
		public bool IsEnabled
		{
			get { return Sink.IsEnabled; }
			set
			{
				if (value != IsEnabled)
				{
					Sink.IsEnabled = value;
					RaisePropertyChanged(() => IsEnabled);
				}
			}
		}

		[LocalizedDisplayName("PropName_Sink_Type")]
		[LocalizedDescription("PropDesc_Sink_Type")]
		[LocalizedCategory("Category_General")]
		public virtual string Type
		{
			get
			{
				var name = Sink.GetType().Name;
				if (name.EndsWith("Sink"))
				{
					name = name.Substring(0, name.Length - "Sink".Length);
				}
				return (Resources.ResourceManager.GetString("SinkType_" + name) ?? name);
			}
		}

		[LocalizedDisplayName("PropName_Sink_Interfaces")]
		[LocalizedDescription("PropDesc_Sink_Interfaces")]
		[LocalizedCategory("Category_General")]
		public string Interfaces
		{
			get { return Sink.Sources; }
			set
			{
				if (value != Interfaces)
				{
					Sink.Sources = value;
					RaisePropertyChanged(() => Interfaces);
				}
			}
		}

		protected static string Escape(string str)
		{
			return str.Replace("\t", "$t");
		}

		protected static string Unescape(string str)
		{
			return str.Replace("$t", "\t");
		}
	}
}
