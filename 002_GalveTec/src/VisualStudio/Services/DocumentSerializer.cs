using System.Collections.Generic;
using System.Xml.Linq;
using GalveTec.Infrastructure;
using Mono.Cecil;

namespace GalveTec.VisualStudio.Services
{
    /// <summary>
    /// Hands out one token per distinct type of a document's type deltas and writes the table those
    /// tokens index.
    /// </summary>
    public class DocumentSerializer
    {
        private readonly Dictionary<string, int> _tokens = new Dictionary<string, int>();
        private readonly List<XElement> _types = new List<XElement>();

        /// <summary>
        /// method is the method whose body uses the type, or null for a field or property;
        /// declaringType is the type being serialized, whose assembly a type of the same module
        /// belongs to.
        /// </summary>
        public int GetTypeToken(TypeReference type, MethodReference method, TypeReference declaringType)
        {
            var assembly = type.Scope is AssemblyNameReference reference ? reference.Name : declaringType.Module.Assembly.Name.Name;
            var name = type.GetFullName();
            var key = assembly + ":" + name;
            if (!_tokens.TryGetValue(key, out var token))
            {
                token = _types.Count;
                _tokens.Add(key, token);
                _types.Add(new XElement("T", new XAttribute("Token", token), new XAttribute("Name", name), new XAttribute("Assembly", assembly)));
            }

            return token;
        }

        public XElement SerializeTypeTable() => new XElement("Types", _types);
    }
}
