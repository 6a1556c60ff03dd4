/*
 * Multi-value converter that shows the second value, a path, relative to the first, a base folder;
 * with no base, or a path that is not absolute, the path is returned unchanged.
 */
using System;
using System.Globalization;
using System.IO;
using System.Windows.Data;

namespace Lorvinor.Recorder.RecorderUI.UI
{
    public class RelativePathConverter : IMultiValueConverter
    {
        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            string basePath = values[0] as String;
            string sourcePath = values[1] as String;
            if (basePath == null || !Uri.TryCreate(sourcePath, UriKind.Absolute, out Uri sourceUri)) {
                return sourcePath;
            }
            // A trailing separator makes the base URI a folder, so MakeRelativeUri keeps its last
            // segment: base C:\data and C:\data\a.rec give a.rec, not data\a.rec.
            if (!basePath.EndsWith(Path.DirectorySeparatorChar.ToString())) {
                basePath += Path.DirectorySeparatorChar.ToString();
            }
            Uri baseUri = new Uri(basePath);
            return Uri.UnescapeDataString(baseUri.MakeRelativeUri(sourceUri).ToString().Replace( '/', Path.DirectorySeparatorChar ));
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
