/*
 * Keeps string settings in a private dictionary that subclasses load and save themselves,
 * enumerating keys through AllKeys.
 */
using System.Collections.Generic;

namespace SynoVel.Configuration {
    public abstract class BaseConfiguration:EnableError, IConfiguration {
        public abstract Error Load(string source = null);
        public abstract Error Save(string destination = null);
        public string Query(string key) {
            if (!_dictionary.ContainsKey(key)) {
                return null;
            }
            return _dictionary[key];
        }

        /// <summary>
        /// Returns the previous value, or null if there was none. A null value removes the key, so
        /// a later Query returns null, just as for a key never set.
        /// </summary>
        public string Set(string key, string value) {
            string oldValue = Query(key);
            if (value == null) {
                _dictionary.Remove(key);
            } else {
                _dictionary[key] = value;
            }
            return oldValue;
        }

        protected IEnumerable<string> AllKeys() {
            return _dictionary.Keys;
        }

        private readonly Dictionary<string, string> _dictionary = new Dictionary<string, string>();
    }
}
