/*
 * Keeps named objects in nested lookup levels with the innermost at index 0. Each lookup searches
 * outward and the first match wins, so inner names shadow outer ones.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace GalveTec.Runtime
{
    class Scope
    {
        readonly Dictionary<string, object>[] _innerScopes;

        private Scope(Dictionary<string, object>[] innerScopes)
        {
            _innerScopes = innerScopes;
        }

        public static Scope Init => new Scope(new[] { new Dictionary<string, object>() });

        /// <summary>
        /// The new Scope gets a fresh innermost dictionary but shares the outer dictionaries with
        /// this one, so entries added to outer levels through either instance are seen by both.
        /// </summary>
        public Scope AppendScope()
        {
            return new Scope(new[] { new Dictionary<string, object>() }.Concat(_innerScopes).ToArray());
        }

        /// <summary>
        /// scopesToSkip counts levels from the innermost, where 0 is the innermost. A value past
        /// the outermost level throws IndexOutOfRangeException, and a name that already exists is
        /// overwritten.
        /// </summary>
        public void AddElement(string name, object element, int scopesToSkip = 0)
        {
            _innerScopes[scopesToSkip][name] = element;
        }

        public object GetObject(string name)
        {
            foreach (var scope in _innerScopes)
            {
                if (scope.TryGetValue(name, out var variable))
                    return variable;
            }

            throw new KeyNotFoundException(name);
        }

        /// <summary>
        /// Entries of another type are skipped and the search goes on outward, so an inner entry of
        /// the wrong type does not hide an outer match.
        /// </summary>
        public TObject GetObject<TObject>(string name)
        {
            foreach (var scope in _innerScopes)
            {
                if (scope.TryGetValue(name, out var variable) && variable is TObject typed)
                    return typed;
            }

            throw new KeyNotFoundException(name);
        }

        public bool TryGetObject<TObject>(string name, out TObject result)
        {
            result = default;

            foreach (var scope in _innerScopes)
            {
                if (scope.TryGetValue(name, out var variable) && variable is TObject typed)
                {
                    result = typed;
                    return true;
                }
            }

            return false;
        }


        public IReadOnlyList<TObject> GetObjectsFromTopScope<TObject>()
        {
            return _innerScopes[0].Values.OfType<TObject>().ToArray();
        }

        /// <summary>
        /// Uses the same search as the typed GetObject but scans every entry, and returns null
        /// instead of throwing when nothing matches.
        /// </summary>
        public TObject GetTopmostObject<TObject>(string name)
            where TObject : class
        {
            foreach (var scope in _innerScopes)
            {
                foreach (var element in scope)
                {
                    if (element.Value is TObject typed &&
                        element.Key == name)
                        return typed;
                }
            }

            return null;
        }

        public override string ToString()
        {
            var builder = new StringBuilder();
            foreach (var scope in _innerScopes)
            {
                builder.Append("{");
                foreach (var element in scope)
                    builder.Append("{" + element.Key + ": " + element.Value + "}");
                builder.AppendLine("}");
            }

            return builder.ToString();
        }
    }
}
