using System;
using System.Collections.Concurrent;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using Dahomey.Json.Attributes;
using Lorvinor.Recorder.Core.Events;
using Lorvinor.Recorder.Core.Serialization;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace Lorvinor.Recorder.Engine.Sinks;

[JsonDiscriminator("RollingFileSink")]
public class RollingFileSinkConfiguration : SinkConfiguration
{

	public RollingFileSinkConfiguration()
	{
		// Events are buffered and written every 5 seconds by default; a zero period writes each
		// event at once.
		FlushPeriod = TimeSpan.FromSeconds(5);
		RollingStrategy = new RollByEventDataConfiguration();
	}

	public string? BaseDir { get; set; }

	public bool IsRemovableDrive { get; set; }

	[JsonConverter(typeof(JsonStringEnumConverter))]
	public FileFormat FileFormat { get; set; }

	public RecorderTextWriterConfig Config { get; set; }

    /// <summary>
    /// Config is serialized only when it differs from DefaultConfig in some format, keeping saved
    /// settings short.
    /// </summary>
    public bool ShouldSerializeConfig()
    {
		if (Config == null || Config == DefaultConfig)
		{
			return false;
		}
		return Config.Prolog != DefaultConfig.Prolog
		       || Config.FrameEventFormat != DefaultConfig.FrameEventFormat
		       || Config.MetaEventFormat != DefaultConfig.MetaEventFormat
		       || Config.BusloadEventFormat != DefaultConfig.BusloadEventFormat;
    }

    public RollingFileStrategyConfiguration RollingStrategy { get; set; }

	[JsonConverter(typeof(JsonTimeSpanConverter))]
	public TimeSpan FlushPeriod { get; set; }

	public int DeleteAfterDays { get; set; }

	public string? SynchronizeTo { get; set; }

	[JsonIgnore]
	public RecorderTextWriterConfig EvaluatedConfig => Config ?? DefaultConfig;

	[JsonIgnore]
	public static readonly RecorderTextWriterConfig DefaultConfig = new ()
	{
		FrameEventFormat = "T\t{L:yyyy\\-MM\\-dd\\THH\\:mm\\:ss\\.fffK}\t{D}\t{I}",
		MetaEventFormat = "M\t{L:yyyy\\-MM\\-dd\\THH\\:mm\\:ss\\.fffK}\t{D}\t{I}",
		BusloadEventFormat = "L\t{L:yyyy\\-MM\\-dd\\THH\\:mm\\:ss\\.fffK}\t{D}\t{I}"
	};

}

public class RollingFileSink : Sink<RollingFileSinkConfiguration>
{

	// fields
	private readonly ILogger<RollingFileSink> _logger;
	private readonly ConcurrentQueue<LoggerEvent> _buffer = new ();
	private string? _evaluatedBaseDir;
	private RollingFileStrategy? _rollingFileStrategy;
	private string? _currentFileName;
	private FileStream? _currentStream;
	private RecorderStreamWriter? _currentWriter;
	/// <summary>
	/// Beyond this many queued events the whole queue is dropped and replaced by one overflow
	/// marker.
	/// </summary>
	const int MaxQueueSize = 100000;
	/// <summary>
	/// Event that could not be written because its file failed to open; it is written first on the
	/// next flush so order is kept.
	/// </summary>
	private LoggerEvent? _pendingFromLastFlush;
	private Timer? _timer;
	private Task _synchronization = Task.CompletedTask;

	public RollingFileSink(RollingFileSinkConfiguration configuration, IServiceProvider serviceProvider)
		: base(configuration, serviceProvider)
	{
		_logger = ServiceProvider.GetService<ILogger<RollingFileSink>>() ?? new NullLogger<RollingFileSink>();
	}

	[MemberNotNull(nameof(_evaluatedBaseDir))]
	public override void Open()
	{
		var baseDir = Configuration.BaseDir;
		if (baseDir != null)
		{
			baseDir = Environment.ExpandEnvironmentVariables(baseDir);
		}
		else
		{
			// Without BaseDir, files go to a "Recorder" folder under the user's documents.
			baseDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "Recorder");
		}
		_evaluatedBaseDir = baseDir;
		_logger.LogInformation("RollingFileSink base directory: " + _evaluatedBaseDir);

		// select the strategy that names, synchronizes and deletes the files
		if (Configuration.RollingStrategy != null)
		{
			if (Configuration.RollingStrategy is RollByEventDataConfiguration rollByEventDataConfiguration)
			{
				_rollingFileStrategy = new RollByEventData(rollByEventDataConfiguration, ServiceProvider);
			}
			else
			{
				throw new NotSupportedException("RollingStrategy " + Configuration.RollingStrategy.GetType().Name +
				                                " not supported");
			}
		}
		else
		{
			_rollingFileStrategy = new RollByEventData(new RollByEventDataConfiguration(), ServiceProvider);
		}

		// Damit der Windows-Explorer den "Datenträger" als "entfernbar" erkennt,
		// darf er nicht länger als 10 Sekunden lang geöffnet sein. Am besten man öffnet
		// die Datei nur bei Bedarf, zum Beispiel alle 10 Sekunden.
		if (Configuration.IsRemovableDrive && Configuration.FlushPeriod == default)
		{
			// A removable drive needs a flush period so the file is only opened briefly; 10
			// seconds is the default used here.
			Configuration.FlushPeriod = TimeSpan.FromSeconds(10);
		}
		if (Configuration.FlushPeriod != default)
		{
			// Runs once; Flush re-arms it at the end, so flushes never overlap from the timer.
			_timer = new Timer(Flush, null, Configuration.FlushPeriod, TimeSpan.Zero);
		}
	}

	private void Flush(object? unused)
	{
		Flush();
	}

	private void Flush()
	{
		var written = 0;
		try
		{
			// do an actual roll only when there is really something to write
			if (_pendingFromLastFlush != null)
			{
				// roll to new file if required
				Roll(_pendingFromLastFlush);
				// On a removable drive OpenFile does not open a stream, so it is opened here on
				// demand.
				if (_currentWriter == null && _currentFileName != null)
				{
					OpenStream(_currentFileName);
				}

				if (_currentWriter == null)
				{
					return;
				}
				_currentWriter.Write(_pendingFromLastFlush);
				_pendingFromLastFlush = null;
				written++;
			}
			// write all outstanding events
			while (_buffer.TryDequeue(out var loggerEvent))
			{
				// roll to new file if required
				Roll(loggerEvent);
				if (_currentWriter == null && _currentFileName != null)
				{
					try
					{
						OpenStream(_currentFileName);
					}
					catch (Exception)
					{
						// Kept so it is not lost: the next flush retries it before the rest of the
						// queue.
						_pendingFromLastFlush = loggerEvent;
						throw;
					}
				}

				if (_currentWriter == null)
				{
					break;
				}
				_currentWriter.Write(loggerEvent);
				written++;
			}
		}
		catch (IOException ex)
		{
			// IO errors on a removable drive are expected when it is unplugged, so they are not
			// logged.
			if (!Configuration.IsRemovableDrive)
			{
				_logger.LogError($"Write {Configuration.BaseDir} {_currentFileName} failed: {ex.Message}");
			}
			CloseStream();
		}
		catch (Exception ex)
		{
			_logger.LogError($"Write {Configuration.BaseDir} {_currentFileName} failed: {ex}");
			CloseStream();
		}

		if (written > 0)
		{
			try
			{
				_currentWriter?.Flush();
				_currentStream?.Flush();
				_logger.LogInformation($"Flush wrote {written} events");
			}
			catch (IOException ex)
			{
				if (!Configuration.IsRemovableDrive)
				{
					_logger.LogError($"Flush {Configuration.BaseDir} {_currentFileName} failed: {ex.Message}");
				}
				CloseStream();
			}
			catch (Exception ex)
			{
				_logger.LogError($"Flush {Configuration.BaseDir} {_currentFileName} failed: {ex}");
				CloseStream();

			}
		}

		// close file to allow explorer / onedrive to handle as removable media
		if (Configuration.IsRemovableDrive)
		{
			// Closing after each flush lets other programs treat the file as not in use.
			CloseStream();
		}

		// restart timer, and make sure that it is not restarted if Flush is called form OnCompleted
		if (Configuration.FlushPeriod != default)
		{
			// After OnCompleted disposed the timer it is null, so it is not restarted.
			_timer?.Change(Configuration.FlushPeriod, TimeSpan.Zero);
		}
	}

	public override void OnCompleted()
	{
		// stop timer here first, to avoid race with Flush()
		if (_timer != null)
		{
			_timer.DisposeAsync().AsTask().Wait(); // also waits for a flush already running on the timer
			_timer = null;
		}
		// Writes what is left, then closes the file and starts sync and cleanup.
		Flush();
		CloseCurrentFile();
	}

	protected override void WriteEvent(FrameEvent value)
	{
		WriteEvent((LoggerEvent)value);
	}

	protected override void WriteEvent(MetaEvent value)
	{
		WriteEvent((LoggerEvent)value);
	}

	protected override void WriteEvent(BusloadEvent value)
	{
		WriteEvent((LoggerEvent)value);
	}

	private void WriteEvent(LoggerEvent value)
	{
		// prevent "out of memory" situation if Flush cannot proceed for long time
		if (_buffer.Count > MaxQueueSize)
		{
			// skip complete queue and add indicator event
			while (_buffer.TryDequeue(out _))
			{
				// drop it!
			}
			// Placed before the new event so readers see where data was lost.
			_buffer.Enqueue(new MetaEvent(PreciseTime.UtcNow, "", MetaEventType.SerializationFrameLoss));
		}
		_buffer.Enqueue(value);

		// if we cannot afford buffering, write it out immediately
		if (Configuration.FlushPeriod == default)
		{
			Flush();
		}
	}

	private void Roll(LoggerEvent loggerEvent)
	{
		if (_rollingFileStrategy == null)
		{
			return;
		}
		var fileName = _rollingFileStrategy!.GetFileName(_currentFileName, loggerEvent);
		if (_currentFileName == null || fileName != _currentFileName)
		{
			// A new name closes and hands off the old file before the next one is opened.
			OpenFile(fileName);
		}
	}

	private void CloseCurrentFile()
	{
		// The stream must be closed before syncing so the copied file is complete.
		CloseStream();

		// SynchronizeFiles should be a separate method because we like to thunk the file copy process to another thread
		var rollingFileSyncStrategy = _rollingFileStrategy;
		var baseDir = _evaluatedBaseDir;
		var lastFileName = _currentFileName;
		if (rollingFileSyncStrategy != null && baseDir != null)
		{
			if (!string.IsNullOrEmpty(Configuration.SynchronizeTo))
			{
				var synchronizeTo = Configuration.SynchronizeTo;
				if (!synchronizeTo.EndsWith("/") && !synchronizeTo.EndsWith("\\"))
				{
					synchronizeTo += "/";
				}

				// fire and forget, don't await; each sync starts after the previous one, so an older copy cannot overwrite a newer one
				_synchronization = _synchronization.ContinueWith(_ => rollingFileSyncStrategy.SynchronizeFilesAsync(baseDir, lastFileName, new Uri(synchronizeTo, UriKind.Absolute))).Unwrap();
			}

			// if files to delete in background
			if (Configuration.DeleteAfterDays > 0)
			{
				// fire and forget, don't await
				Task.Run(() => rollingFileSyncStrategy?.DeleteOutdatedFilesAsync(baseDir, Configuration.DeleteAfterDays));
			}
		}
	}

	[MemberNotNull(nameof(_currentFileName))]
	private void OpenFile(string fileName)
	{
		CloseCurrentFile();

		if (!Configuration.IsRemovableDrive)
		{
			OpenStream(fileName);
		}

		_logger.LogInformation("Open file: " + fileName);
		_currentFileName = fileName;
	}

	[MemberNotNull(nameof(_currentStream))]
	[MemberNotNull(nameof(_currentWriter))]
	private void OpenStream(string fileName)
	{
		var fullFileName = Path.Combine(_evaluatedBaseDir!, fileName);
		var fullDirName = Path.GetDirectoryName(fullFileName)!;
		if (!Directory.Exists(fullDirName))
		{
			try
			{
				Directory.CreateDirectory(fullDirName);
			}
			catch (Exception ex)
			{
				_logger.LogError("Failed to create directory \"{0}\": {1}", fullDirName, ex.Message);
				throw;
			}
		}

		try
		{
			// OpenOrCreate keeps any existing content; the writer decides where to continue.
			// Others may read while it is open.
			_currentStream = new FileStream(fullFileName, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.Read);
		}
		catch (Exception ex)
		{
			_logger.LogError("Failed to open file \"{0}\": {1}", fullFileName, ex.Message);
			throw;
		}

		// With Auto format the format is taken from the file name.
		_currentWriter = RecorderStreamWriter.Create(_currentStream, ServiceProvider, Configuration.FileFormat == FileFormat.Auto ? RecorderStreamWriter.FileFormatFromFileName(fullFileName) : Configuration.FileFormat);
		if (_currentWriter is RecorderTextWriter recorderTextWriter)
		{
			recorderTextWriter.Config = Configuration.EvaluatedConfig;
		}
		_currentWriter.OnOpen();
	}

	private void CloseStream()
	{
		if (_currentWriter != null)
		{
			try
			{
				_currentWriter.OnClose();
			}
			catch (IOException ex)
			{
				if (!Configuration.IsRemovableDrive)
				{
					_logger.LogError($"Close {_evaluatedBaseDir} {_currentFileName} failed: {ex.Message}");
				}
			}
			catch (Exception ex)
			{
				_logger.LogError(ex.Message);
			}
			// Disposing the writer also disposes the stream, so only the stream is cleared below
			// if no writer was made.
			_currentWriter.Dispose(); // also disposes _currentStream
			_currentWriter = null;
		}

		// in case the writer has not been created yet
		if (_currentStream != null)
		{
			_currentStream.Dispose();
			_currentStream = null;
		}
	}

	public override string ToString()
	{
		return "RollingFileSink " + Configuration.BaseDir;
	}
}
