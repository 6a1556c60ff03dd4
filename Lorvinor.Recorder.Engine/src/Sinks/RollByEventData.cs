/*
 * Copies, mails and deletes recorder files whose names come from formatting each event with the
 * configured FilePattern. DeleteOutdatedFilesAsync and the FTP and folder sync methods scan every
 * file under the base directory and match its slash-separated relative path against a regex built
 * from the same pattern. The sync methods first collect the files to send, then copy each one. On
 * Windows they clear the archive attribute before a copy and set it again if the copy fails, so
 * that the file is picked up next time. The mail path sends only the last closed file, using the
 * SMTP settings in the static property that all instances share.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using FluentFTP;
using Lorvinor.Recorder.Core.Events;
using Lorvinor.Recorder.Core.Utilities;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using MimeKit;
using MailKit.Net.Smtp;

namespace Lorvinor.Recorder.Engine.Sinks;

public class RollByEventData : RollingFileStrategy<RollByEventDataConfiguration>
{
	// fields
	private readonly ILogger<RollingFileSink> _logger;

	// properties
	public static SmtpConfiguration SmtpConfiguration { get; set; } = new();

	// constructor
	public RollByEventData(RollByEventDataConfiguration configuration, IServiceProvider serviceProvider)
		: base(configuration, serviceProvider)
	{
		// Falls back to a NullLogger, so the logging calls below need no null checks.
		_logger = ServiceProvider.GetService<ILogger<RollingFileSink>>() ?? new NullLogger<RollingFileSink>();
	}

	// RollingFileStrategy implementation

	public override string GetFileName(string? currentFileName, LoggerEvent loggerEvent)
	{
		// The current file name is not used: the file name comes only from the event, and the sink
		// opens a new file whenever the result differs.
		return loggerEvent.Format(Configuration.FilePattern, null, ServiceProvider);
	}

	public override async Task DeleteOutdatedFilesAsync(string baseDir, int deleteAfterDays)
	{
		// Turns FilePattern into a regex over the whole relative path: each escaped {placeholder}
		// becomes "(.*)", which may span folders, so files in nested subdirectories also match.
		var pattern = new Regex("^" + Regex.Replace((Regex.Escape(Configuration.FilePattern.Replace('\\', '/'))), @"\\\{.*?\}", "(.*)") + "$");
		var filesToBeDeleted = new List<string>();
		// Relative paths are taken by cutting baseDir plus one separator, so baseDir is expected
		// without a trailing separator.
		foreach (var file in Directory.EnumerateFiles(baseDir, "*.*", SearchOption.AllDirectories))
		{
			try
			{
				// Age is measured from the last write time and must be strictly greater: with
				// deleteAfterDays 30, a file 31.5 days old is deleted, but one exactly 30 days old
				// is kept.
				if ((DateTime.UtcNow - File.GetLastWriteTimeUtc(file)).TotalDays > deleteAfterDays)
				{
					var pathFromBase = file.Substring(baseDir.Length + 1).Replace('\\', '/');
					if (pattern.IsMatch(pathFromBase))
					{
						filesToBeDeleted.Add(file);
					}
				}
			}
			catch (Exception ex)
			{
				_logger.LogWarning("Could not check {0}: {1}", file, ex.Message);
			}
		}
		// Deletes run in parallel on the thread pool, and each failure is logged on its own, so
		// one locked file does not stop the rest.
		await Task.WhenAll(filesToBeDeleted.Select(file => Task.Run(() =>
		{
			try
			{
				File.Delete(file);
				_logger.LogWarning("Deleted {0}", file);
			}
			catch (Exception ex)
			{
				_logger.LogWarning("Could not delete {0}: {1}", file, ex.Message);
			}
		}))).ConfigureAwait(false);
	}

	public override async Task SynchronizeFilesAsync(string baseDir, string? lastFileName, Uri target)
	{
		// FTP errors are logged rather than rethrown, so a failing server does not fault the
		// caller's task; mail is handled the same way, and mail is only attempted on Windows.
		if (target.Scheme == Uri.UriSchemeFtp || target.Scheme == "ftps")
		{
			try
			{
				await SynchronizeFilesFtpAsync(baseDir, target).ConfigureAwait(false);
			}
			catch (Exception ex)
			{
				_logger.LogWarning("Could not sync with FTP server {0}: {1}", target.Host, ex.Message);
			}
		}
		else if (target.Scheme == Uri.UriSchemeFile)
		{
			await SynchronizeFilesFileAsync(baseDir, target).ConfigureAwait(false);
		}
		else if (target.Scheme == Uri.UriSchemeMailto && OperatingSystem.IsWindows())
		{
			try
			{
				await SynchronizeFilesMailAsync(baseDir, lastFileName, target).ConfigureAwait(false);
			}
			catch (Exception ex)
			{
				_logger.LogWarning("Could not send {0}: {1}", lastFileName, ex.Message);
			}
		}
		else
		{
			_logger.LogError("Synchronize does not support {0} on platform {1}", target.Scheme,
				Environment.OSVersion.Platform);
		}
	}

	private static Regex GetRegexFromFilePattern(string filePattern)
	{
		// Unlike the delete pattern, placeholders here match "[^/]+", so one placeholder never
		// spans a folder boundary; the whole relative path must match.
		return new Regex("^" + Regex.Replace((Regex.Escape(filePattern.Replace('\\', '/'))), @"\\\{.*?\}", "([^/]+)") + "$");
	}

	/// <summary>
	/// Connects once, decides per matching file whether the server copy is missing, older or
	/// shorter, then uploads the selected files over the same connection.
	/// </summary>
	public async Task SynchronizeFilesFtpAsync(string baseDir, Uri target)
	{
		// AsyncFtpClient must be disposed after usage
		using var ftpClient = new AsyncFtpClient();


		var pattern = GetRegexFromFilePattern(Configuration.FilePattern);

		// build list of candidate files
		var filesToBeSynchronized = new List<string>();


		ftpClient.Host = target.Host;
		ftpClient.Port = target.Port;
		if (!string.IsNullOrEmpty(target.UserInfo))
		{
			// For user info "user:pa%40ss" this yields user "user" and password "pa@ss"; without a
			// colon the whole user info, not unescaped, becomes the user name and the password
			// stays empty.
			var userName = target.UserInfo;
			var password = "";
			var colonIndex = target.UserInfo.IndexOf(':');
			if (colonIndex != -1)
			{
				userName = Uri.UnescapeDataString(target.UserInfo.Substring(0, colonIndex));
				password = Uri.UnescapeDataString(target.UserInfo.Substring(colonIndex + 1));
			}
			ftpClient.Credentials = new System.Net.NetworkCredential(userName, password);
		}
		ftpClient.Config.SocketKeepAlive = true;
		await ftpClient.AutoConnect().ConfigureAwait(false);

		// AutoConnect() does not detect SIZE support on ftpdmin servers
		if (ftpClient.SystemType.Contains("ftpdmin"))
		{
			ftpClient.Capabilities.Add(FtpCapability.SIZE);
		}

		foreach (var candidate in Directory.EnumerateFiles(baseDir, "*.*", SearchOption.AllDirectories))
		{
			try
			{
				var relativePath = candidate.Substring(baseDir.Length + 1).Replace('\\', '/');
				if (pattern.IsMatch(relativePath))
				{
					// In archive-attribute mode the server is not queried at all; only files whose
					// archive bit is set are sent.
					if (OperatingSystem.IsWindows() && Configuration.SyncByArchiveAttribute)
					{
						if ((File.GetAttributes(candidate) & FileAttributes.Archive) == 0)
						{
							continue;
						}
						filesToBeSynchronized.Add(relativePath);
					}
					else
					{
						var lastWriteTimeUtc = await ftpClient.GetModifiedTime(relativePath).ConfigureAwait(false);
						// A DateTime.MinValue result counts as no time, so the check falls
						// through; otherwise the file is sent only when the local copy is more
						// than one minute newer, e.g. remote 10:00 and local 10:00:45 is not
						// enough.
						if (lastWriteTimeUtc != DateTime.MinValue && File.GetLastWriteTime(candidate) > lastWriteTimeUtc + TimeSpan.FromMinutes(1))
						{
							filesToBeSynchronized.Add(relativePath);
							continue;
						}
						// file does not exist at server
						if (ftpClient.LastReply.Code == "550")
						{
							filesToBeSynchronized.Add(relativePath);
							continue;
						}
						// -1 means the remote size is unknown, and then no upload is made on size;
						// with remote 1000 bytes and local 1200 the file is sent, but with equal
						// sizes it is not.
						var size = -1L;
						if (ftpClient.HasFeature(FtpCapability.SIZE))
						{
							size = await ftpClient.GetFileSize(relativePath).ConfigureAwait(false);
						}
						else
						{
							var info = await ftpClient.GetObjectInfo(relativePath);
							if (info != null)
							{
								size = info.Size;
							}
						}
						if (size >= 0 && new FileInfo(candidate).Length > size)
						{
							filesToBeSynchronized.Add(relativePath);
						}
					}
				}
			}
			catch (Exception ex)
			{
				_logger.LogWarning("Could not check {0}: {1}", candidate, ex.Message);
			}
		}

		foreach (var relativePath in filesToBeSynchronized)
		{
			var localFilePath = Path.Combine(baseDir, relativePath);
			// Used only for the log message below.
			var targetFilePath = new Uri(target, relativePath);
			try
			{
				if (OperatingSystem.IsWindows())
				{
					// The bit is cleared before the upload, so a write during the upload sets it
					// again and the file is sent on the next run.
					File.SetAttributes(localFilePath, File.GetAttributes(localFilePath) & ~FileAttributes.Archive);
				}
				var extension = Path.GetExtension(relativePath);
				// Only .txt and .xml files go in ASCII mode; every other extension is sent as
				// binary.
				ftpClient.Config.UploadDataType = extension.Equals(".txt", StringComparison.OrdinalIgnoreCase) || extension.Equals(".xml", StringComparison.OrdinalIgnoreCase) ? FtpDataType.ASCII : FtpDataType.Binary;
				using (var fileStream = File.OpenRead(localFilePath))
				{
					await ftpClient.UploadStream(
						fileStream,
						relativePath,
						FtpRemoteExists.Overwrite,
						true).ConfigureAwait(false);
				}
				// Copying the local write time to the server lets the next timestamp comparison
				// see the files as equal.
				await ftpClient.SetModifiedTime(relativePath, File.GetLastWriteTime(localFilePath)).ConfigureAwait(false);
				_logger.LogInformation("Copied {0} to {1}", localFilePath,
					targetFilePath.GetComponents(UriComponents.AbsoluteUri & ~UriComponents.UserInfo, UriFormat.UriEscaped));
			}
			catch (Exception ex)
			{
				if (OperatingSystem.IsWindows())
				{
					try
					{
						// Restoring the bit makes the failed file a candidate again in
						// archive-attribute mode.
						File.SetAttributes(localFilePath, File.GetAttributes(localFilePath) | FileAttributes.Archive);
					}
					catch (Exception)
					{
						//ignore
					}
				}
				_logger.LogWarning("Could not synchronize {0}: {1}", localFilePath, ex.Message);
			}
		}
	}

	/// <summary>
	/// Works like the FTP sync, but reads the target's size and time straight from the file system
	/// through the URI's local path.
	/// </summary>
	public async Task SynchronizeFilesFileAsync(string baseDir, Uri target)
	{
		var targetDir = target.LocalPath;
		var pattern = GetRegexFromFilePattern(Configuration.FilePattern);
		// build list of candidate files
		var filesToBeSynchronized = new List<string>();
		foreach (var candidate in Directory.EnumerateFiles(baseDir, "*.*", SearchOption.AllDirectories))
		{
			try
			{
				var relativePath = candidate.Substring(baseDir.Length + 1).Replace('\\', '/');
				if (pattern.IsMatch(relativePath))
				{
					if (OperatingSystem.IsWindows() && Configuration.SyncByArchiveAttribute)
					{
						if ((File.GetAttributes(candidate) & FileAttributes.Archive) == 0)
						{
							continue;
						}
						filesToBeSynchronized.Add(relativePath);
					}
					else
					{
						var targetFilePath = Path.Combine(targetDir, relativePath);
						var fileInfo = new FileInfo(targetFilePath);
						// Any one condition is enough: the target is missing, the local file is
						// more than one minute newer, or the local file is longer.
						if (!fileInfo.Exists || File.GetLastWriteTime(candidate) > fileInfo.LastWriteTime + TimeSpan.FromMinutes(1) || new FileInfo(candidate).Length > fileInfo.Length)
						{
							filesToBeSynchronized.Add(relativePath);
						}
					}
				}
			}
			catch (Exception ex)
			{
				_logger.LogWarning("Could not check {0}: {1}", candidate, ex.Message);
			}
		}

		foreach (var relativePath in filesToBeSynchronized)
		{
			var localFilePath = Path.Combine(baseDir, relativePath);
			var targetFilePath = Path.Combine(targetDir, relativePath);

			try
			{
				if (OperatingSystem.IsWindows())
				{
					File.SetAttributes(localFilePath, File.GetAttributes(localFilePath) & ~FileAttributes.Archive);
				}
				await FileUtilities.CopyFileAsync(localFilePath, targetFilePath, overwrite: true);
				_logger.LogInformation("Copied {0} to {1}", localFilePath, targetFilePath);
			}
			catch (Exception ex)
			{
				if (OperatingSystem.IsWindows())
				{
					try
					{
						File.SetAttributes(localFilePath, File.GetAttributes(localFilePath) | FileAttributes.Archive);
					}
					catch (Exception)
					{
						//ignore
					}
				}
				_logger.LogWarning("Could not synchronize {0}: {1}", localFilePath, ex.Message);
			}
		}
	}

	/// <summary>
	/// Attaches only the file that was just closed, not every matching file, and sends it in one
	/// SMTP session.
	/// </summary>
	public async Task SynchronizeFilesMailAsync(string baseDir, string? lastFileName, Uri target)
	{
		if (lastFileName == null)
		{
			// A null name means no file has been written yet, so nothing is sent.
			return;
		}
		if (SmtpConfiguration == null)
		{
			throw new ArgumentNullException(nameof(SmtpConfiguration));
		}
		var message = new MimeMessage
		{
			Subject = "Recorder: " + lastFileName
		};
		// The recipient is put together from the mailto URI's user info and host.
		message.To.Add(MailboxAddress.Parse(target.UserInfo + "@" + target.Host));
		message.From.Add(MailboxAddress.Parse(SmtpConfiguration.FromAddress));
		var builder = new BodyBuilder();
		await builder.Attachments.AddAsync(Path.Combine(baseDir, lastFileName));
		message.Body = builder.ToMessageBody();

		using (var client = new SmtpClient())
		{
			await client.ConnectAsync(SmtpConfiguration.Host, SmtpConfiguration.Port, SmtpConfiguration.UseSsl);
			// Authentication is skipped when no user name is set.
			if (!String.IsNullOrEmpty(SmtpConfiguration.UserName))
			{
				await client.AuthenticateAsync(SmtpConfiguration.UserName, SmtpConfiguration.Password);
			}
			await client.SendAsync(message);
			await client.DisconnectAsync(true);
			_logger.LogInformation("Sent {0} to {1}", lastFileName, message.To[0]);
		}
	}

}
