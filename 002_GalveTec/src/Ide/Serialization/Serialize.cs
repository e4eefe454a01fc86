/*
 * Builds XML trees that describe values, types, parameters, arrays, members, events and patterns,
 * with each node an XElement whose name gives its kind. A type can come from a reflection Type or
 * a Roslyn ITypeSymbol, and both give the same shape: a Type element with an Assembly attribute, a
 * parent element, an S holding the name, and nested Type elements for any generic arguments. Most
 * methods are thin wrappers, so Type and Value are the pieces the others are built from.
 * ArgumentArray matches a call's syntax arguments to the method's parameters and uses a converter
 * from the caller for each argument expression.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Xml.Linq;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using Microsoft.CodeAnalysis.Operations;

namespace GalveTec.Ide.Serialization
{
  public partial class Serialize
  {
    public static XElement Value(object value, Type type) => Value(value, Type(type));
    public static XElement Value(object value, ITypeSymbol type) => Value(value, Type(type));
    public static XElement Value(string value, ITypeSymbol typeSymbol) => Value(value, Type(typeSymbol));
    /// <summary>
    /// Uses the static type T, not the runtime type, so Value(2) records Int32 from typeof(int);
    /// MakeArrayType relies on this overload for its rank.
    /// </summary>
    public static XElement Value<T>(T value) => Value(value, Type(typeof(T)));
    /// <summary>
    /// Returns a bare S with no Value wrapper and no type, so string names passed here carry no
    /// type information.
    /// </summary>
    public static XElement Value(string value) => S(value);

    /// <summary>
    /// A null value keeps only the type, an XElement value is embedded unchanged, and any other
    /// object becomes the text content of an S element.
    /// </summary>
    public static XElement Value(object value, XElement serializedType)
    {
      if (value == null) return new XElement("Value", serializedType);
      if (value is XElement) return new XElement("Value", serializedType, value);

      return new XElement("Value", serializedType, new XElement("S", value));
    }

    public static XElement S(string value) => new XElement("S", value);

    public static XElement Type(Type type)
    {
      // The reflection name already carries the arity suffix. For List<int> that gives "List`1"
      // with one nested Type element for int.
      var typeArgs = type.GenericTypeArguments.Select(Type).ToArray();

      return GetTypeElement(GetTypeParent(type), type.Name, type.Assembly.FullName, typeArgs);
    }

    /// <summary>
    /// Adds the backtick arity suffix only when the reflection name has none; for example, a name
    /// without a backtick plus two symbol arguments gets "`2", while "Func`2" is left as it is.
    /// </summary>
    public static XElement Type(Type type, params ITypeSymbol[] typeArgs)
    {
      var typeArgsXElements = typeArgs.Select(Type).ToArray();
      var arityString = typeArgs.Length > 0
        ? "`" + typeArgsXElements.Length
        : String.Empty;

      var typeName = type.Name.Contains('`')
        ? type.Name
        : type.Name + arityString;

      return GetTypeElement(GetTypeParent(type), typeName, type.Assembly.FullName, typeArgsXElements);
    }

    /// <summary>
    /// Arrays are unwrapped into MakeArrayType around the element type plus the rank, so int[,]
    /// becomes MakeArrayType(Type Int32, Value 2). Other types use MetadataName, which already
    /// includes the arity suffix.
    /// </summary>
    public static XElement Type(ITypeSymbol ts)
    {
      if (ts == null) throw new ArgumentNullException(nameof(ts));

      if (ts is IArrayTypeSymbol arrayType)
        return MakeArrayType(Type(arrayType.ElementType), arrayType.Rank);

      return GetTypeElement(
        GetTypeParent(ts),
        ts.MetadataName,
        ts.ContainingAssembly.ToString(),
        GetTypeArguments(ts));
    }

    private static XElement MakeArrayType(XElement type, int rank)
    {
      return new XElement("MakeArrayType", type, Value(rank));
    }

    /// <summary>
    /// Turns an empty argument list into null, so a non-generic type gets no trailing argument
    /// content.
    /// </summary>
    private static XElement GetTypeElement(XElement parent, string typeName, string assemblyName, IReadOnlyList<XElement> typeArgs, bool isArrayType = false)
    {
      if (typeArgs.Count > 0)
        return Type(parent, typeName, assemblyName, typeArgs, isArrayType);
      else
        return Type(parent, typeName, assemblyName, null, isArrayType);
    }

    private static XElement Type(XElement serializedParent, string typeName, string assemblyName, IReadOnlyList<XElement> typeArgs = null, bool isArrayType = false)
    {
      // The "[]" sigil is appended to the name text itself, not written as a separate element.
      var arrayTypeSigil = isArrayType ? "[]" : String.Empty;
      if (typeArgs != null && typeArgs.Count > 0)
        return new XElement("Type", new XAttribute("Assembly", assemblyName), serializedParent, S(typeName + arrayTypeSigil), typeArgs);
      else
        return new XElement("Type", new XAttribute("Assembly", assemblyName), serializedParent, S(typeName + arrayTypeSigil));
    }

    /// <summary>
    /// A nested type gets its declaring type as its parent, serialized recursively, so Outer.Inner
    /// holds Outer's full Type element. A top-level type gets its namespace string instead.
    /// </summary>
    private static XElement GetTypeParent(Type type)
    {
      return type.DeclaringType != null
        ? Type(type.DeclaringType)
        : S(type.Namespace);
    }

    /// <summary>
    /// A type contained in another type recurses, and one in a namespace gets the namespace display
    /// string. Any other container, such as a method that owns a type parameter, gives a Null
    /// element.
    /// </summary>
    private static XElement GetTypeParent(ITypeSymbol type)
    {
      if (type.ContainingSymbol is ITypeSymbol containingType)
        return Type(containingType);
      if (type.ContainingSymbol is INamespaceSymbol ns)
        return S(ns.ToDisplayString());
      return Null();
    }

    /// <summary>
    /// This is wrapped in Constant, so consumers treat it as a constant node.
    /// </summary>
    public static XElement This() => new XElement("Constant", new XElement("This"));

    public static XElement Parameter(IParameterSymbol prs) => Parameter(prs.Type, prs.Name);
    public static XElement Parameter(ITypeSymbol type, string parameterName) => new XElement("Parameter", Type(type), S(parameterName));
    /// <summary>
    /// Adds the scope depth as a typed Value after the name, unlike the other Parameter overloads.
    /// </summary>
    public static XElement Parameter(INamedTypeSymbol type, string parameterName, int scopeDepth) => new XElement("Parameter", Type(type), S(parameterName), Value(scopeDepth));
    public static XElement Parameter(Type type, string parameterName) => new XElement("Parameter", Type(type), S(parameterName));

    public static XElement Array(IEnumerable<XElement> arguments, ITypeSymbol type) => new XElement("Array", Type(type), arguments);
    public static XElement Array(IEnumerable<XElement> arguments, Type type) => new XElement("Array", Type(type), arguments);
    public static XElement Array(IEnumerable<XElement> arguments, XElement serializedType) => new XElement("Array", serializedType, arguments);

    public static XElement Array(XElement argument, ITypeSymbol type) => new XElement("Array", Type(type), argument);
    public static XElement Array(XElement argument, Type type) => new XElement("Array", Type(type), argument);
    public static XElement Array(XElement argument, XElement serializedType) => new XElement("Array", serializedType, argument);

    /// <summary>
    /// The event name goes in as bare text after the type, not inside an S element.
    /// </summary>
    public static XElement Event(string eventName, XElement type) => new XElement("EventInfo", type, eventName);
    public static XElement Event(IEventSymbol es) => Event(es.Name, Type(es.ContainingType));

    /// <summary>
    /// Returns an object-typed Array with exactly one entry per parameter. For each parameter, a
    /// params parameter takes every remaining argument. Otherwise an unnamed argument in the same
    /// position is used, then an argument whose Name matches the parameter, then the explicit
    /// default value, and failing all of these it throws. For example, with M(int a, int b = 3),
    /// the call M(1) gives [converted 1, Constant(Value(3, Int32))]. With a null argument list,
    /// every parameter must be params or have a default value.
    /// </summary>
    public static XElement ArgumentArray(ImmutableArray<IParameterSymbol> parameters, ArgumentListSyntax argumentList, IMethodSymbol methodSymbol, Func<SyntaxNode, XElement> convert)
    {
      var arguments = argumentList != null
        ? argumentList.Arguments.Select(arg => arg.Expression is DeclarationExpressionSyntax des
            ? new ArgumentWrapper(convert(des.Designation), arg.NameColon)
            : new ArgumentWrapper(convert(arg.Expression), arg.NameColon)).ToArray()
        : new ArgumentWrapper[0];
      var argumentXElements = new XElement[parameters.Length];
      for (var i = 0; i < argumentXElements.Length; i++)
      {
        if (parameters[i].IsParams)
        {
          // For M(string f, params int[] xs) called as M("a", 1, 2), i is 1 and this collects the
          // two converted values; with no extra arguments it collects an empty set.
          var paramsArguments = arguments.Skip(i).Select(w => w.Value).ToArray();
          var parameterType = parameters[i].Type;
          if (parameterType is IArrayTypeSymbol parameter)
          {
            // The element type comes before an Array of Expression holding the collected items.
            argumentXElements[i] = new XElement("NewArrayInit",
              new object[] { Type(parameter.ElementType), Array(paramsArguments, typeof(System.Linq.Expressions.Expression)) });
          }
          else
          {
            throw new InvalidOperationException($"'params' parameter type should implement {nameof(IArrayTypeSymbol)}");
          }
        }
        else if (i < arguments.Length && arguments[i].Name == null)
        {
          argumentXElements[i] = arguments[i].Value;
        }
        else
        {
          // This is reached for named arguments and for positions past the end of the argument
          // list.
          var arg = arguments.FirstOrDefault(a => a.Name == parameters[i].Name);
          if (arg != null)
          {
            argumentXElements[i] = arg.Value;
          }
          else if (parameters[i].HasExplicitDefaultValue)
          {
            var value = parameters[i].ExplicitDefaultValue;
            // The default value is stored as a Constant typed with the parameter's declared type.
            argumentXElements[i] = new XElement("Constant", Value(value, parameters[i].Type));
          }
          else
          {
            throw new NotImplementedException("Missing method argument at " + i + " for " + methodSymbol.Name);
          }
        }
      }
      return Array(argumentXElements, typeof(object));
    }

    /// <summary>
    /// For a generic method, an Array of System.Type holding the serialized type arguments goes
    /// between the return type and the name. The name is bare text, followed by one Type for each
    /// parameter.
    /// </summary>
    public static XElement MethodInfo(IMethodSymbol ms)
    {
      var parameterTypes = ms.Parameters.Select(p => p.Type);
      var serializedParameterTypes = parameterTypes.Select(Type);

      if (ms.TypeArguments.Length == 0)
      {
        return MethodInfo(Type(ms.ContainingType), Type(ms.ReturnType), ms.Name, serializedParameterTypes);
      }
      else
      {
        var serializedTypeArguments = ms.TypeArguments.Select(Type);
        return new XElement("MethodInfo", Type(ms.ContainingType), Type(ms.ReturnType), Array(serializedTypeArguments, Type(typeof(System.Type))), ms.Name, serializedParameterTypes);
      }
    }
    public static XElement MethodInfo(XElement serializedOwnerType, XElement serializedReturnType, string name, IEnumerable<XElement> parameterTypes) => new XElement("MethodInfo", serializedOwnerType, serializedReturnType, name, parameterTypes);
    public static XElement Null() => new XElement("Null");
    public static XElement NewDelegate(ITypeSymbol delegateType, XElement arguments)
    {
      return new XElement("NewDelegate", Type(delegateType), arguments);
    }
    /// <summary>
    /// The labels are placed before the block they scope.
    /// </summary>
    public static XElement CustomLabelScope(XElement block, params XElement[] labels)
    {
      return new XElement("CustomLabelScope", labels, block);
    }
    public static XElement ConstructorInfo(XElement serializedType, IEnumerable<XElement> argumentTypes)
    {
      return new XElement("ConstructorInfo", serializedType, argumentTypes);
    }
    public static XElement FieldInfo(ITypeSymbol containingType, string fieldName, ITypeSymbol fieldType)
    {
      // Value(string) resolves to the non-generic overload, so the field name becomes a plain S.
      return new XElement("FieldInfo", Type(containingType), Value(fieldName), Type(fieldType));
    }
    public static XElement PropertyInfo(ITypeSymbol containingType, string propertyName, ITypeSymbol propertyType)
    {
      return new XElement("PropertyInfo", Type(containingType), Value(propertyName), Type(propertyType));
    }
    public static XElement EventSubscribe(XElement left, XElement right)
    {
      return new XElement("SubscribeEvent", left, right);
    }
    public static XElement EventSubscribe(XElement eventTarget, XElement eventInfo, XElement handlerTarget, XElement handlerMethodInfo)
    {
      return new XElement("SubscribeEvent", eventTarget, eventInfo, handlerTarget, handlerMethodInfo);
    }
    public static XElement EventUnsubscribe(XElement left, XElement right)
    {
      return new XElement("UnsubscribeEvent", left, right);
    }
    public static XElement EventUnsubscribe(XElement eventTarget, XElement eventInfo, XElement handlerTarget, XElement handlerMethodInfo)
    {
      return new XElement("UnsubscribeEvent", eventTarget, eventInfo, handlerTarget, handlerMethodInfo);
    }

    internal static XElement DeclarationPattern(XElement variableDesignation)
    {
      return new XElement("DeclarationPattern", variableDesignation);
    }
    internal static XElement VarPattern(XElement varPattern)
    {
      return new XElement("VarPattern", varPattern);
    }
    internal static XElement DiscardPattern(ITypeSymbol type)
    {
      return new XElement("DiscardPattern", Type(type));
    }
    /// <summary>
    /// LINQ to XML ignores null content, so any clause passed as null is simply left out of the
    /// element.
    /// </summary>
    internal static XElement RecursivePattern(XElement designation, XElement positionalPatternClause, XElement propertyPatternClause, XElement deconstructSymbol, XElement inputType)
    {
      return new XElement("RecursivePattern", designation, positionalPatternClause, propertyPatternClause, deconstructSymbol, inputType);
    }
    internal static XElement PositionalPatternClause(XElement[] subPatterns)
    {
      // The sub-patterns are kept in an object-typed Array in the order given.
      return new XElement("PositionalPatternClause", Array(subPatterns, typeof(object)));
    }
    internal static XElement PropertyPatternClause(XElement[] subPatterns)
    {
      return new XElement("PropertyPatternClause", Array(subPatterns, typeof(object)));
    }

    /// <summary>
    /// Only the pattern is serialized; the operand being tested is not part of the result.
    /// </summary>
    internal static XElement Operation(IIsPatternOperation isOperation)
    {
      var pattern = Operation(isOperation.Pattern);
      return pattern;
    }
    internal static XElement Operation(IPatternOperation patternOperation)
    {
      // Dispatches to the overload for the concrete pattern kind. A null pattern matches no case
      // and falls to the default, which throws with the text "null".
      switch (patternOperation)
      {
        case IConstantPatternOperation cp:
          return Operation(cp);
        case IDeclarationPatternOperation dp:
          return Operation(dp);
        case IDiscardPatternOperation dp:
          return Operation(dp);
        default:
          throw new NotImplementedException(patternOperation?.ToString() ?? "null");
      }
    }

    internal static XElement Base()
    {
      return new XElement("Base");
    }

    internal static XElement ConstantPattern(XElement expression)
    {
      return new XElement("ConstantPattern", expression);
    }
    public static XElement PropertyChangedWrapper(string propertyName, XElement content, params string[] changedPropertyNames)
    {
      // The changed property names each become an S through Value, while propertyName is bare
      // text.
      return new XElement("PropertyChangedWrapper", propertyName, content, changedPropertyNames.Select(Value));
    }
  }
}
