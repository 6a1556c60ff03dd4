/*
 * Gives file-naming strategies a shared base that holds their configuration and service provider,
 * and exposes blocking versions of the async delete and sync calls through the interface.
 */
using System;
using System.Threading.Tasks;
using Lorvinor.Recorder.Core.Events;

namespace Lorvinor.Recorder.Engine.Sinks;

/// <summary>
/// Empty base type, so the sink can hold any strategy configuration and select the matching
/// strategy by its concrete type.
/// </summary>
public abstract class RollingFileStrategyConfiguration
{

}

public abstract class RollingFileStrategy : IRollingFileStrategy
{
	private readonly RollingFileStrategyConfiguration _configuration;
	private readonly IServiceProvider _serviceProvider;

	public abstract string GetFileName(string? currentFileName, LoggerEvent loggerEvent);
	public abstract Task DeleteOutdatedFilesAsync(string baseDir, int deleteAfterDays);
	public abstract Task SynchronizeFilesAsync(string baseDir, string? lastFileName, Uri target);

	/// <summary>
	/// GetAwaiter().GetResult() blocks the calling thread until the async work ends and rethrows
	/// its exception directly rather than wrapped in an AggregateException.
	/// </summary>
	void IRollingFileStrategy.DeleteOutdatedFiles(string baseDir, int deleteAfterDays) => DeleteOutdatedFilesAsync(baseDir, deleteAfterDays).GetAwaiter().GetResult();
	void IRollingFileStrategy.SynchronizeFiles(string baseDir, string lastFileName, Uri target) => SynchronizeFilesAsync(baseDir, lastFileName, target).GetAwaiter().GetResult();

	protected RollingFileStrategy(RollingFileStrategyConfiguration configuration, IServiceProvider serviceProvider)
	{
		_configuration = configuration;
		_serviceProvider = serviceProvider;
	}

	public RollingFileStrategyConfiguration Configuration => _configuration;

	protected IServiceProvider ServiceProvider => _serviceProvider;
}
