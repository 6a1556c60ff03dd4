/*
 * Turns a UI plugin into a menu entry whose title and icon come from the plugin. Its command asks
 * the plugin for a control built from the current displayed and selected events, then hands that
 * control to the host's showControl callback. The icon and the command are each created lazily on
 * first access and then reused.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.CommandWpf;
using Microsoft.Extensions.DependencyInjection;
using Lorvinor.Recorder.Core.Events;
using Lorvinor.Recorder.Core.Utilities;
using Lorvinor.Recorder.UIPlugin;
using Lorvinor.Recorder.RecorderUI.Properties;
using Lorvinor.Recorder.RecorderUI.Service;
using System.Collections.Generic;

namespace Lorvinor.Recorder.RecorderUI.ViewModel
{
	public class UIPluginViewModel : ViewModelBase
	{
		private readonly IUIPlugin _uiPlugin;
		private readonly Func<IEnumerable<LoggerEvent>> _displayedEvents;
		private readonly Func<IEnumerable<LoggerEvent>> _selectedEvents;
		private readonly Action<Control> _showControl;
		private readonly IServiceProvider _serviceProvider;
		private Image _image;
		private ICommand _command;

		public UIPluginViewModel(IUIPlugin uiPlugin, Func<IEnumerable<LoggerEvent>> displayedEvents, Func<IEnumerable<LoggerEvent>> selectedEvents, Action<Control> showControl, IServiceProvider serviceProvider)
		{
			_uiPlugin = uiPlugin;
			_displayedEvents = displayedEvents;
			_selectedEvents = selectedEvents;
			_showControl = showControl;
			_serviceProvider = serviceProvider;
		}

		public string MenuTitle
		{
			get
			{
				return _uiPlugin.MenuTitle;
			}
		}

		public Image MenuIcon
		{
			get
			{
				// When the plugin has no icon, this check runs again on every read and null is
				// returned. Freezing makes the bitmap read-only and shareable across threads.
				if (_image == null && _uiPlugin.MenuIcon != null)
				{
					var bitmap = new BitmapImage(new Uri(_uiPlugin.MenuIcon, UriKind.RelativeOrAbsolute));
					bitmap.Freeze();
					_image = new Image { Source = bitmap };
				}
				return _image;
			}
		}

		public ICommand Command
		{
			get
			{
				if (_command == null)
				{
					_command = new RelayCommand(() =>
					{
						// Without a showControl callback, the command does nothing. The event
						// delegates run at execution time, so the plugin gets the current lists;
						// their own exceptions fall outside the try.
						if (_showControl != null)
						{
							var displayedEvents = _displayedEvents.Invoke();
							var selectedEvents = _selectedEvents.Invoke();
							try
							{
								var control = _uiPlugin.CreateControl(displayedEvents, selectedEvents, _serviceProvider);
								if (control != null)
								{
									_showControl(control);
								}
							}
							catch (Exception exception)
							{
								// Errors from CreateControl reach the user only if an
								// IDialogService is registered; otherwise GetService returns null
								// and the message is dropped.
								var dialogService = _serviceProvider.GetService<IDialogService>();
								dialogService?.ShowMessageBox(exception.Message, MessageBoxButton.OK, MessageBoxImage.Error, MessageBoxResult.OK);
							}
						}
					});
				}
				return _command;
			}
		}
	}
}
