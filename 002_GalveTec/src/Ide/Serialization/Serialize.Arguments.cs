using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp.Syntax;

namespace GalveTec.Ide.Serialization
{
  public partial class Serialize
  {
    /// <summary>
    /// A converted call argument with the parameter name it was passed to, or null when it was
    /// passed by position.
    /// </summary>
    public class ArgumentWrapper
    {
      public XElement Value { get; }
      public string Name { get; }

      public ArgumentWrapper(XElement value, NameColonSyntax nameColon)
      {
        Value = value;
        Name = nameColon?.Name.Identifier.ValueText;
      }
    }

    /// <summary>
    /// A generic type's own definition, such as the parent of its type parameter T, is written
    /// open (Box`1), so writing T ends there.
    /// </summary>
    private static IReadOnlyList<XElement> GetTypeArguments(ITypeSymbol ts)
    {
      return ts is INamedTypeSymbol { IsDefinition: false } named ? named.TypeArguments.Select(Type).ToArray() : new XElement[0];
    }
  }
}
