namespace Lorvinor.Recorder.Engine.Sinks
{
    using System;

    using Lorvinor.Recorder.Core.Events;
    
    /// <summary>Represents the rolling file strategy.</summary>
    public interface IRollingFileStrategy
    {
        /// <summary>Gets the file name according to the current settings.</summary>
        /// <param name="currentFileName">The current file name.</param>
        /// <param name="loggerEvent">The <see cref="LoggerEvent"/> containing a timestamp that triggered the call.</param>
        string GetFileName(string currentFileName, LoggerEvent loggerEvent);

        /// <summary>Deletes the files older than the configured time.</summary>
        /// <param name="baseDir">The base directory of the media where the files are stored.</param>
        /// <param name="deleteAfterDays">The age of the files in days.</param>
        void DeleteOutdatedFiles(string baseDir, int deleteAfterDays);

        /// <summary>Synchronizes the logger files to the defined local or remote target.</summary>
        /// <param name="baseDir">The base directory of the media where the files are stored.</param>
        /// <param name="lastFileName">The name of last file which can actively written and, therefore, must not be synchronized.</param>
        /// <param name="target">The URI of the local or remote target.</param>
        void SynchronizeFiles(string baseDir, string lastFileName, Uri target);
    }
}
