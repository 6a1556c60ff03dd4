/*
 * Main window that also serves as the active-panel service. The constructor sets the UI language
 * from the current culture and builds a service provider holding dialog and panel services. It
 * then creates the view model, selects the saved tab or the analyze tab, and starts a background
 * update check whose result lands on the view model. Each tab change is stored in settings, and
 * the two hyperlinks open addresses from the update result.
 */
using System;
using System.Windows;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Controls;
using System.Windows.Markup;
using Microsoft.Extensions.DependencyInjection;
using Lorvinor.Recorder.Core.Utilities;
using Lorvinor.Recorder.RecorderUI.Service;
using Lorvinor.Recorder.RecorderUI.ViewModel;
using IServiceProvider = System.IServiceProvider;

namespace Lorvinor.Recorder.RecorderUI.UI
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window, IActivePanelService
    {
        private readonly ServiceProviderImpl _serviceProvider;

        public MainWindow()
        {
            // Overriding the Language metadata makes bindings format numbers and dates with the
            // user's culture instead of en-US.
            FrameworkElement.LanguageProperty.OverrideMetadata(typeof(FrameworkElement), new FrameworkPropertyMetadata(XmlLanguage.GetLanguage(System.Globalization.CultureInfo.CurrentCulture.IetfLanguageTag)));
            InitializeComponent();

            // Built from the application's provider; the dialog and panel services are registered
            // on this window's instance.
            _serviceProvider = new ServiceProviderImpl(((App) Application.Current).ServiceProvider);
            _serviceProvider.RegisterService<IDialogService>(new DialogService(this));
            _serviceProvider.RegisterService<IActivePanelService>(this);

            // make sure the whole application has a viewmodel that has access to the mainwindow for showing messageboxes
            MainWindowViewModel vm = new MainWindowViewModel(_serviceProvider);
            DataContext = vm;

            // now restore the active tab that was used last time
            if (Properties.Settings.Default.ActivePanel != null) {
                TabItem tab = TabControl.Items.OfType<TabItem>().FirstOrDefault(b => b.Name == Properties.Settings.Default.ActivePanel);
                if (tab != null) {
                    tab.IsSelected = true;
                }
            }

            // analyze options were given: switch to the analyze panel
            Options options = _serviceProvider?.GetService<Options>();
            if (options != null && options is AnalyzeOptions) {
                AnalyzePanel.IsSelected = true;
            }

            // The continuation runs only when the check completed without fault, on the UI thread
            // through the captured synchronization context; a null result leaves UpdateInfo unset.
            Task.Factory.StartNew(() => CheckForUpdates.LookForUpdates()).ContinueWith(t => {
               if (t.IsCompleted && t.Result != null) {
                    vm.UpdateInfo = t.Result;
               };
            }, System.Threading.CancellationToken.None,
                TaskContinuationOptions.OnlyOnRanToCompletion, TaskScheduler.FromCurrentSynchronizationContext());
        }

        private void ReleaseNotesHyperlinkClicked(object sender, RoutedEventArgs e)
        {
            MainWindowViewModel vm = DataContext as MainWindowViewModel;
            if (vm?.UpdateInfo != null && !String.IsNullOrEmpty(vm.UpdateInfo.ReleaseNotesUrl)) {
                Process.Start(new ProcessStartInfo(vm.UpdateInfo.ReleaseNotesUrl) { UseShellExecute = true });
            }
        }

        private void DownloadHyperlinkClicked(object sender, RoutedEventArgs e)
        {
            MainWindowViewModel vm = DataContext as MainWindowViewModel;
            if (vm?.UpdateInfo != null && !String.IsNullOrEmpty(vm.UpdateInfo.Url)) {
                Process.Start(new ProcessStartInfo(vm.UpdateInfo.Url) { UseShellExecute = true });
            }
        }

        private void TabControl_OnSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // SelectionChanged bubbles up from selectors nested inside tabs, such as the data
            // grids; this check keeps only the tab control's own changes.
            if (e.Source == TabControl) {
                TabItem ti = e.AddedItems.OfType<TabItem>().FirstOrDefault();
                if (ti != null) {
                    Properties.Settings.Default.ActivePanel = ti.Name;
                }
            }
        }

        /// <summary>
        /// Setting an unknown name is ignored; getting returns null when no tab is selected.
        /// </summary>
        public String ActivePanelName
        {
            get
            {
                return TabControl.Items.OfType<TabItem>().FirstOrDefault(b => b.IsSelected)?.Name;
            }
            set
            {
                TabItem tab = TabControl.Items.OfType<TabItem>().FirstOrDefault(b => b.Name == value);
                if (tab != null) {
                    tab.IsSelected = true;
                }
            }
        }
    }
}
