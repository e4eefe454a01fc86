using System.Collections.Generic;
using System.Xml.Linq;
using Microsoft.CodeAnalysis.CSharp.Syntax;

namespace GalveTec.Ide.Serialization
{
    /// <summary>
    /// Where a declaration expression such as `var (a, b)` is being converted.
    /// </summary>
    public abstract class DeclarationExpressionContext
    {
        /// <summary>
        /// The left side of `var (a, b) = Right`: each declared variable gets an assignment from
        /// its part of the right side, collected in ReturnedAssignments.
        /// </summary>
        public class SimpleAssign : DeclarationExpressionContext
        {
            public ExpressionSyntax Right { get; set; }
            public List<XElement> ReturnedAssignments { get; } = new List<XElement>();
        }
    }
}
