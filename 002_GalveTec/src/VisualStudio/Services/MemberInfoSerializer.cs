/*
 * Abstract base for a serializer of one type member: it keeps the member's name and the serializer
 * of its containing type, and subclasses build and assign the XML element.
 */
using System.Diagnostics;
using System.Xml.Linq;

namespace GalveTec.VisualStudio.Services
{
    [DebuggerDisplay ("{MemberName}")]
    public abstract class MemberInfoSerializer
    {
        public string MemberName { get; }

        public XElement Element { get; protected set; }

        public TypeInfoSerializer ContainingType { get; }

        public MemberInfoSerializer (string memberName, TypeInfoSerializer containingType)
        {
            MemberName = memberName;
            ContainingType = containingType;
        }
    }
}
