/*
 * Holds the current project information behind IRecorderOptions. MainWindowViewModel registers one
 * instance under that interface, so every consumer of the shared provider reads the same object,
 * and assigning a different value raises PropertyChanged.
 */
using GalaSoft.MvvmLight;
using Lorvinor.Recorder.Core.MetaData;
using System;

namespace Lorvinor.Recorder.RecorderUI.ViewModel
{
    public class RecorderOptionsViewModel : ViewModelBase, IRecorderOptions
    {
        private readonly IServiceProvider _serviceProvider;
        private IProjectInformation _projectInformation;

        public RecorderOptionsViewModel()
            : this(null)
        {
        }

        public RecorderOptionsViewModel(IServiceProvider serviceProvider)
        {
            _serviceProvider = serviceProvider;
        }

        public IProjectInformation ProjectInformation
        {
            get { return _projectInformation; }
            set { Set(() => ProjectInformation, ref _projectInformation, value); }
        }
    }
}
