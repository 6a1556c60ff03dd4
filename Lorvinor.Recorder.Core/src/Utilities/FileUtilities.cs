/*
 * Streams one file into another asynchronously through 64 KB buffers opened for sequential reads
 * and writes.
 */
namespace Lorvinor.Recorder.Core.Utilities;

public static class FileUtilities
{
    public static async Task CopyFileAsync(string sourceFile, string destinationFile, bool overwrite)
    {
        await using var sourceStream = new FileStream(sourceFile, FileMode.Open, FileAccess.Read, FileShare.Read, 65_536, FileOptions.SequentialScan | FileOptions.Asynchronous);
        // With overwrite false, CreateNew makes an existing destination throw; Create truncates it
        // instead.
        await using var destinationStream = new FileStream(destinationFile, overwrite ? FileMode.Create : FileMode.CreateNew, FileAccess.Write, FileShare.None, 65_536, FileOptions.SequentialScan | FileOptions.Asynchronous);

        await sourceStream.CopyToAsync(destinationStream).ConfigureAwait(false);
    }
}
