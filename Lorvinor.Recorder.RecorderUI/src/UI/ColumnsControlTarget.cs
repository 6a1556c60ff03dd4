/*
 * Selects whether ColumnsControl shows its format column (Text) or its database-type column
 * (Database).
 */
namespace Lorvinor.Recorder.RecorderUI.UI
{
  public enum ColumnsControlTarget
  {
    Text,
    Database
  }
}
