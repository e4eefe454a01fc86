using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.Operations;

namespace GalveTec.Ide.Infrastructure
{
    public static class SymbolExtensions
    {
        /// <summary>
        /// True when the symbol names the same type as the reflection type.
        /// </summary>
        public static bool Is(this ITypeSymbol type, Type reflectionType) =>
            type != null && type.GetFullyQualifedName(false) == reflectionType.FullName;

        public static bool IsNullable(this ITypeSymbol type) =>
            type.OriginalDefinition.SpecialType == SpecialType.System_Nullable_T;

        public static ITypeSymbol GetArrayElementType(this ITypeSymbol type) => ((IArrayTypeSymbol)type).ElementType;

        /// <summary>
        /// From the direct base type outwards.
        /// </summary>
        public static IEnumerable<ITypeSymbol> GetBaseTypes(this ITypeSymbol type)
        {
            for (var baseType = type.BaseType; baseType != null; baseType = baseType.BaseType)
                yield return baseType;
        }

        /// <summary>
        /// The reflection form of the name, as Cecil's GetFullName gives it: nested types after a
        /// "+", generic arity as "`N" and, with includeTypeArguments, the type arguments in square
        /// brackets: "System.Collections.Generic.List`1[System.Int32]".
        /// </summary>
        public static string GetFullyQualifedName(this ITypeSymbol type, bool includeTypeArguments)
        {
            switch (type)
            {
                case IArrayTypeSymbol array:
                    // Cecil writes the zero lower bounds of a multi-dimensional array: "[0...,0...]".
                    return array.ElementType.GetFullyQualifedName(includeTypeArguments) + (array.IsSZArray ? "[]" : "[" + string.Join(",", Enumerable.Repeat("0...", array.Rank)) + "]");
                case IPointerTypeSymbol pointer:
                    return pointer.PointedAtType.GetFullyQualifedName(includeTypeArguments) + "*";
                case ITypeParameterSymbol typeParameter:
                    return typeParameter.Name;
            }

            var name = type.ContainingType != null
                ? type.ContainingType.GetFullyQualifedName(false) + "+" + type.MetadataName
                : type.ContainingNamespace is { IsGlobalNamespace: false } ns ? ns.ToDisplayString() + "." + type.MetadataName : type.MetadataName;
            if (includeTypeArguments && type is INamedTypeSymbol { IsGenericType: true } named && !named.IsUnboundGenericType)
                name += "[" + string.Join(",", named.TypeArguments.Select(t => t.GetFullyQualifedName(true))) + "]";
            return name;
        }

        /// <summary>
        /// The same text CecilExtensions.GetMethodIdentifier gives for the compiled method.
        /// </summary>
        public static string GetMethodIdentifier(this IMethodSymbol method, bool includeTypeName)
        {
            var parameters = string.Join(" ", method.Parameters.Select(p => p.Type.GetFullyQualifedName(true) + (p.RefKind != RefKind.None ? "&" : "")));
            var identifier = method.MetadataName + " " + parameters;
            return includeTypeName ? method.ContainingType.GetFullyQualifedName(true) + " " + identifier : identifier;
        }

        /// <summary>
        /// true gives the getter's identifier, false the setter's.
        /// </summary>
        public static string GetPropertyAccessorIdentifier(this IPropertySymbol property, bool getter) =>
            (getter ? property.GetMethod : property.SetMethod).GetMethodIdentifier(false);

        public static ITypeSymbol GetInputType(this IPatternOperation pattern) => pattern.InputType;
    }
}
