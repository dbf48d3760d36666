/*
 * Wraps a case-insensitive dictionary so header and field lookups work with any casing. It turns
 * duplicates into replacements and misses into null instead of exceptions.
 */
using System;
using System.Collections;
using System.Collections.Generic;

namespace TorreRel.Net.Web
{
    /// <summary>
    /// Names and values of headers or fields. Names ignore case, a missing name gives null, and
    /// adding a name again replaces its value.
    /// </summary>
    public class WebPropertyList : IEnumerable<KeyValuePair<string, string>>
    {
        private readonly Dictionary<string, string> properties = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        public string this[string name]
        {
            get
            {
                string value;
                // A missing name returns null instead of throwing KeyNotFoundException. A null
                // name still throws, because the dictionary rejects null keys.
                return properties.TryGetValue(name, out value) ? value : null;
            }
            set { properties[name] = value; }
        }

        public int Count
        {
            get { return properties.Count; }
        }

        public void Add(string name, string value)
        {
            // Assigns rather than calling Dictionary.Add, so adding "a" and then "A" leaves one
            // entry holding the second value under the first casing.
            properties[name] = value;
        }

        public void Add(KeyValuePair<string, string> pair)
        {
            properties[pair.Key] = pair.Value;
        }

        public bool Remove(string name)
        {
            return properties.Remove(name);
        }

        public void Clear()
        {
            properties.Clear();
        }

        public bool ContainsKey(string name)
        {
            return properties.ContainsKey(name);
        }

        public IEnumerator<KeyValuePair<string, string>> GetEnumerator()
        {
            // Enumerates in the dictionary's own order, which is not guaranteed to match insertion
            // order.
            return properties.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
