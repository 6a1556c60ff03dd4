/*
 * Holds the base for event writers over a stream they own, plus factories that pick a binary, text
 * or XML writer from an explicit format or from the file extension. Subclasses implement the batch
 * Write, and Dispose runs the OnClose hook while the stream is still open.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Lorvinor.Recorder.Core.Events;

namespace Lorvinor.Recorder.Core.Serialization;

public abstract class RecorderStreamWriter : IDisposable
{
    private readonly Stream _stream;

    protected RecorderStreamWriter(Stream stream, IServiceProvider serviceProvider)
    {
        _stream = stream;
        ServiceProvider = serviceProvider;
    }

    public IServiceProvider ServiceProvider { get; }

    protected Stream Stream => _stream;

    public void Dispose()
    {
        OnClose();
        _stream?.Dispose();
    }

    /// <summary>
    /// The comparison ignores case: .xml gives XML, .txt and .csv give text, and every other
    /// extension, or none at all, gives binary.
    /// </summary>
    public static FileFormat FileFormatFromFileName(string fileName)
    {
        var extension = Path.GetExtension(fileName);
        if (extension.Equals(".xml", StringComparison.OrdinalIgnoreCase))
        {
            return FileFormat.Xml;
        }

        if (extension.Equals(".txt", StringComparison.OrdinalIgnoreCase) ||
            extension.Equals(".csv", StringComparison.OrdinalIgnoreCase))
        {
            return FileFormat.Text;
        }

        return FileFormat.Binary;
    }

    /// <summary>
    /// Auto is resolved from the extension here, so the stream overload never receives Auto from
    /// this method. Missing parent directories are created first. The file is shared for reading
    /// only, so readers can follow it while it is written. If building the writer fails, the stream
    /// is closed and the exception rethrown.
    /// </summary>
    public static RecorderStreamWriter Create(string path, IServiceProvider serviceProvider,
        FileFormat fileFormat = FileFormat.Auto, FileMode fileMode = FileMode.Create)
    {
        if (fileFormat == FileFormat.Auto)
        {
            fileFormat = FileFormatFromFileName(path);
        }

        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
        // Append opens the file for reading and writing; the writers continue at its end.
        var fileStream = new FileStream(path, fileMode == FileMode.Append ? FileMode.OpenOrCreate : fileMode, FileAccess.ReadWrite, FileShare.Read);
        try
        {
            return Create(fileStream, serviceProvider, fileFormat);
        }
        catch (Exception)
        {
            fileStream.Dispose();
            throw;
        }
    }

    /// <summary>
    /// This overload defaults to text. Auto maps to binary, the same result that
    /// FileFormatFromFileName gives for unknown extensions.
    /// </summary>
    public static RecorderStreamWriter Create(Stream stream, IServiceProvider serviceProvider,
        FileFormat fileFormat = FileFormat.Text)
    {
        switch (fileFormat)
        {
            case FileFormat.Auto:
            case FileFormat.Binary:
                return new RecorderBinaryWriter(stream, serviceProvider, 2);
            case FileFormat.Text:
                return new RecorderTextWriter(stream, serviceProvider);
            case FileFormat.Xml:
                return new RecorderXmlWriter(stream, serviceProvider);
            default:
                throw new ArgumentOutOfRangeException(nameof(fileFormat));
        }
    }

    /// <summary>
    /// Single events go through the batch overload, so subclasses implement only one write path.
    /// </summary>
    public void Write(LoggerEvent loggerEvent)
    {
        Write(new[] { loggerEvent });
    }

    public abstract void Write(IEnumerable<LoggerEvent> loggerEvents);

    public virtual void OnOpen()
    {
    }

    public virtual void OnClose()
    {
    }

    public virtual void Flush()
    {
    }
}
