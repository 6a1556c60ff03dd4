// A column separator of text output and its display text.
namespace Lorvinor.Recorder.RecorderUI.ViewModel
{
    public class SeparatorViewModel(char separator, string text)
    {
        public char Separator { get; } = separator;

        public string Text { get; } = text;
    }
}
