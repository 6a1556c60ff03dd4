/*
 * Supplies the menu title and icon text for a plugin; analysis plugins inherit it.
 */
namespace Lorvinor.Recorder.Evaluation.Analysis;

public interface IPlugin
{
    string MenuTitle { get; }

    string MenuIcon { get; }
}
