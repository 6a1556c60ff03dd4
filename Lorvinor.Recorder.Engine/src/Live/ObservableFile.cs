/*
 * Follows a file that may not exist yet and passes each newly written recorded event to
 * subscribers. Start opens and drains the file if it is present. A FileSystemWatcher on its
 * directory, filtered to its name, then opens and reads on creation, reads on change, and closes
 * the stream on deletion. Stop detaches and disposes the watcher before closing the stream.
 */
using System;
using System.IO;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace Lorvinor.Recorder.Engine.Live;

public class ObservableFile : ObservableStream
{
    private readonly string _path;
    private readonly ILogger<ObservableFile> _logger;
    private FileSystemWatcher _watcher;

    public ObservableFile(string path, IServiceProvider serviceProvider) : base(serviceProvider)
    {
        _path = path;
        _logger = serviceProvider.GetService<ILogger<ObservableFile>>() ?? new NullLogger<ObservableFile>();
    }

    public void Start()
    {
        // The watcher is created before the existing file is read, but it raises no events until
        // EnableRaisingEvents is set below.
        _watcher = new FileSystemWatcher(Path.GetDirectoryName(Path.GetFullPath(_path)), Path.GetFileName(_path));
        if (File.Exists(_path))
        {
            _logger.LogInformation("File {0} exists", _path);
            OpenStream();
            ReadLines();
        }

        // Adding Size makes appends raise Changed even when only the length grows.
        _watcher.NotifyFilter |= NotifyFilters.Size;
        _watcher.Created += FileCreated;
        _watcher.Deleted += FileDeleted;
        _watcher.Changed += FileChanged;
        _watcher.EnableRaisingEvents = true;
    }

    public void Stop()
    {
        if (_watcher != null)
        {
            _watcher.EnableRaisingEvents = false;
            _watcher.Created -= FileCreated;
            _watcher.Deleted -= FileDeleted;
            _watcher.Changed -= FileChanged;
            _watcher.Dispose();
            _watcher = null;
        }

        CloseStream();
    }

    public override void Dispose()
    {
        Stop();
    }

    /// <summary>
    /// Runs on a watcher thread whenever one of the watched attributes of the file changes.
    /// </summary>
    private void FileChanged(object sender, FileSystemEventArgs e)
    {
        _logger.LogInformation("File {0} has been modified", e.FullPath);

        // read 
        ReadLines();
    }

    /// <summary>
    /// OpenStream does nothing when a stream is already open, so a repeated Created event only
    /// reads again.
    /// </summary>
    private void FileCreated(object sender, FileSystemEventArgs e)
    {
        _logger.LogInformation("File {0} has been created", e.FullPath);
        OpenStream();
        ReadLines();
    }

    private void FileDeleted(object sender, FileSystemEventArgs e)
    {
        _logger.LogInformation("File {0} has been deleted", e.FullPath);
        CloseStream();
    }

    protected override Stream CreateStream()
    {
        // force shared write as well, so cat (and others) can react to file lock and retry the write
        return new FileStream(_path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
    }
}
