namespace Lorvinor.Recorder.Core;

/// <summary>
/// Helpers for asynchronous sequences.
/// </summary>
public static class Async
{
    public static async Task<T[]> ToArray<T>(IAsyncEnumerable<T> source, CancellationToken cancellationToken)
    {
        return await source.ToArrayAsync(cancellationToken);
    }
}
