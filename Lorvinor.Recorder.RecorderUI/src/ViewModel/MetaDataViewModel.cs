/*
 * Pairs a file with a ProjectInformation for display, exposing the file's full path and bare name.
 * Both names are read from the FileInfo on each access. The parameterless constructor leaves both
 * fields null.
 */
using GalaSoft.MvvmLight;
using System.IO;
using Lorvinor.Recorder.Engine.MetaData;

namespace Lorvinor.Recorder.RecorderUI.ViewModel
{
    public class MetaDataViewModel : ViewModelBase
    {
        private readonly FileInfo _file;
        private readonly ProjectInformation _projectInformation;

        public MetaDataViewModel()
            : this(null, null)
        {
        }

        public MetaDataViewModel(FileInfo file, ProjectInformation projectInformation)
        {
            _file = file;
            _projectInformation = projectInformation;
        }

        public string FullName { get { return _file.FullName; } }

        public string FileName { get { return _file.Name; } }

        public ProjectInformation ProjectInformation { get { return _projectInformation; } }
    }
}
