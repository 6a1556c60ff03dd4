/*
 * Holds text export settings, a separator character and a list of column settings, and round-trips
 * them as JSON with Newtonsoft.Json default settings. Load reads the whole reader before
 * deserializing, and Save writes the serialized object in one call.
 */
using System.Collections.Generic;
using System.IO;
using System.Windows.Threading;
using log4net;
using Newtonsoft.Json;

namespace Lorvinor.Recorder.RecorderUI.Model
{
    public class TextOutputConfig
    {
        /// <summary>
        /// The tab default stays when the JSON omits Separator.
        /// </summary>
        public char Separator { get; set; } = '\t';
        /// <summary>
        /// No initializer, so this stays null unless the JSON supplies it.
        /// </summary>
        public List<TextOutputColumnConfig> Columns { get; set; }

        public static TextOutputConfig Load(TextReader reader)
        {
            string content = reader.ReadToEnd();
            JsonSerializerSettings settings = new JsonSerializerSettings();
            return JsonConvert.DeserializeObject<TextOutputConfig>(content, settings);
        }

        public void Save(TextWriter writer)
        {
            JsonSerializerSettings settings = new JsonSerializerSettings();
            string json = JsonConvert.SerializeObject(this, settings);
            writer.Write(json);
        }
    }
}
