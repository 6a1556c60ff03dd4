/*
 * Base view model for a configured data source in the property grid. Create chooses the
 * KNX-specific subclass for KNX configurations and this plain class for any other. Browsable
 * properties write straight through to the wrapped SourceConfiguration, and members marked
 * Browsable(false) stay out of the grid.
 */
using System;
using System.ComponentModel;
using GalaSoft.MvvmLight.CommandWpf;
using Lorvinor.Recorder.Engine.Sources;
using Lorvinor.Recorder.RecorderUI.UI;
using Microsoft.Win32;

namespace Lorvinor.Recorder.RecorderUI.ViewModel
{
	public class SourceViewModel : GalaSoft.MvvmLight.ViewModelBase
	{
		private bool _isSelected;
		private readonly SourceConfiguration _source;

		protected SourceViewModel(SourceConfiguration source)
		{
			_source = source;
		}

		/// <summary>
		/// The constructor is protected, so code outside the class hierarchy obtains instances only
		/// through this factory.
		/// </summary>
		public static SourceViewModel Create(SourceConfiguration source)
		{
			if (source is KnxSourceConfiguration)
			{
				return new KnxSourceViewModel((KnxSourceConfiguration)source);
			}
			return new SourceViewModel(source);
		}

		[Browsable(false)]
		internal SourceConfiguration Source => _source;

		[Browsable(false)]
		public bool IsSelected
		{
			get { return _isSelected; }
			set { Set(() => IsSelected, ref _isSelected, value); }
		}

		[Browsable(false)]
		public bool IsInDesignMode
		{
			get { return base.IsInDesignMode; }
		}

		[LocalizedDisplayName("PropName_Source_Id")]
		[LocalizedDescription("PropDesc_Source_Id")]
		[LocalizedCategory("Category_General")]
		public string Id
		{
			get { return _source.Id; }
			set
			{
				// A notification is raised only when the value actually changes; IsEnabled uses
				// the same check.
				if (value != Id)
				{
					_source.Id = value;
					RaisePropertyChanged(() => Id);
				}
			}
		}

		[LocalizedDisplayName("PropName_Source_IsEnabled")]
		[LocalizedDescription("PropDesc_Source_IsEnabled")]
		[LocalizedCategory("Category_General")]
		public bool IsEnabled
		{
			get { return _source.IsEnabled; }
			set
			{
				if (value != IsEnabled)
				{
					_source.IsEnabled = value;
					RaisePropertyChanged(() => IsEnabled);
				}
			}
		}

		[LocalizedDisplayName("PropName_Source_Type")]
		[LocalizedDescription("PropDesc_Source_Type")]
		[LocalizedCategory("Category_General")]
		public string Type
		{
			get
			{
				// Shows the runtime class name of the configuration, e.g. "KnxSourceConfiguration"
				// for a KNX source, rather than a localized label.
				return _source.GetType().Name;
			}
		}

		[Browsable(false)]
		public virtual string ShortConnectionString => null;
	}
}
