/*
 * Keeps a most-recently-used list of strings in a StringCollection stored in application Settings,
 * reached through a getter and setter pair or, given a property name, through reflection. Every
 * read goes back to Settings.Default, and Add saves the settings after each change.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Collections.Specialized;
using Lorvinor.Recorder.RecorderUI.Properties;

namespace Lorvinor.Recorder.RecorderUI.ViewModel
{
    public class MruList : IEnumerable<string>
    {
        private readonly Func<Settings, StringCollection> _get;
        private readonly Action<Settings, StringCollection> _set;
        private const int MaxMru = 10;

        internal MruList(Func<Settings, StringCollection> get, Action<Settings, StringCollection> set)
        {
            _get = get;
            _set = set;
        }

        internal MruList(string propertyName)
        {
            var prop = typeof(Settings).GetProperty(propertyName);
            _get = s => (StringCollection) prop.GetValue(s, null);
            _set = (s, v) => prop.SetValue(s, v);
        }

        public IEnumerator<string> GetEnumerator()
        {
            var value = _get(Settings.Default);
            if (value == null)
                return Enumerable.Empty<string>().GetEnumerator();
            return value.Cast<string>().GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        public int Count
        {
            get
            {
                var value = _get(Settings.Default);
                return value?.Count ?? 0;
            }
        }

        public bool Add(string value)
        {
            var values = _get(Settings.Default);
            if (values == null)
            {
                values = new StringCollection();
                _set(Settings.Default, values);
            }
            // Re-adding the entry already at the top changes nothing and returns false without
            // saving. Otherwise any earlier copy is removed first, then the list is cut below ten
            // before the new value goes in front. With ten entries and a new value, index 9 is
            // dropped and the count stays ten; if the value was already present, removing it
            // leaves nine and nothing else is dropped.
            if (values.Count == 0 || values[0] != value)
            {
                values.Remove(value);
                while (values.Count >= MaxMru)
                {
                    values.RemoveAt(MaxMru - 1);
                }
                values.Insert(0, value);
                Settings.Default.Save();
                return true;
            }
            return false;
        }
    }
}
