/*
 * Describes the outcome of serializing one member. The abstract base has no members, and each of
 * its four nested subclasses holds one kind of result. Field and Property hold their type and
 * initializer as XElements in settable properties, while MethodOrConstructor receives all its
 * values once through its constructor.
 */
using System.Xml.Linq;

namespace GalveTec.Shared
{
    /// <summary>
    /// What MemberSerializer made of one member.
    /// </summary>
    public abstract class SerializationResult
    {
        /// <summary>
        /// A member that isn't serialized: generated, generic, abstract or of another kind.
        /// </summary>
        public class EmptyOrIgnored : SerializationResult
        {
        }

        public class Field : SerializationResult
        {
            public XElement FieldType { get; set; }
            public string FieldName { get; set; }
            public XElement Initializer { get; set; }
        }

        public class Property : SerializationResult
        {
            public string PropertyName { get; set; }
            public XElement PropertyType { get; set; }
            /// <summary>
            /// Each accessor is a MethodOrConstructor, so it carries a body, names and a containing
            /// type just as a method does.
            /// </summary>
            public MethodOrConstructor Get { get; set; }
            public MethodOrConstructor Set { get; set; }
            public XElement Initializer { get; set; }
        }

        public class MethodOrConstructor : SerializationResult
        {
            public XElement MethodBody { get; }
            public string MethodName { get; }
            public string MethodIdentifier { get; }
            public string ContainingTypeName { get; }

            /// <summary>
            /// Every value is set here; the properties have no setters.
            /// </summary>
            public MethodOrConstructor(XElement methodBody, string methodName, string methodIdentifier, string containingTypeName)
            {
                MethodBody = methodBody;
                MethodName = methodName;
                MethodIdentifier = methodIdentifier;
                ContainingTypeName = containingTypeName;
            }
        }
    }
}
