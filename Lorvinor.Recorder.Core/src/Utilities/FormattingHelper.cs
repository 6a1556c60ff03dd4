namespace Lorvinor.Recorder.Core.Utilities;

public static class FormattingHelper
{
    /// <summary>
    /// Returns the runs of consecutive true values as (first, last) index pairs.
    /// </summary>
    public static IEnumerable<(int first, int last)> GetTrueRanges(IEnumerable<bool> values)
    {
        int index = 0, first = -1;
        foreach (var value in values)
        {
            if (value && first < 0)
                first = index;
            else if (!value && first >= 0)
            {
                yield return (first, index - 1);
                first = -1;
            }

            index++;
        }

        if (first >= 0)
            yield return (first, index - 1);
    }
}
