/*
 * Turns Roslyn member declarations into SerializationResult values with help from the semantic
 * model. SerializeMember is the entry point: it picks a handler by syntax kind and returns an
 * EmptyOrIgnored result for any other kind. Methods and constructors share one path that skips
 * generated, generic and abstract members before an ExpressionTreeBuilder serializes the body.
 * Properties apply similar filters and split into getter and setter results. Fields record their
 * type, their name and an optional initializer converted by ExpressionTreeBuilder.
 */
using System;
using System.Linq;
using GalveTec.Ide.Serialization;
using GalveTec.Ide.Infrastructure;
using GalveTec.Shared;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp.Syntax;

namespace GalveTec.VisualStudio.Services
{
    public class MemberSerializer
    {
        /// <summary>
        /// The tested syntax classes are distinct, so at most one branch matches. Events, indexers,
        /// operators, nested types and other declarations reach the EmptyOrIgnored result.
        /// </summary>
        public static SerializationResult SerializeMember (
            MemberDeclarationSyntax member,
            SemanticModel semanticModel)
        {
            if (member is MethodDeclarationSyntax method)
                return SerializeMethod (method, semanticModel);

            if (member is ConstructorDeclarationSyntax constructor)
                return SerializeConstructor (constructor, semanticModel);

            if (member is PropertyDeclarationSyntax property)
                return SerializeProperty (property, semanticModel);

            if (member is FieldDeclarationSyntax field)
                return SerializeField (field, semanticModel);

            return new SerializationResult.EmptyOrIgnored();
        }

        static SerializationResult SerializeField (FieldDeclarationSyntax field, SemanticModel semanticModel)
        {
            // A field declaration can declare several variables, as in int a = 1, b; only the type
            // and the first variable's name are kept.
            var result      = new SerializationResult.Field();
            var type        = semanticModel.GetTypeInfo (field.Declaration.Type).Type;
            var name        = field.Declaration.Variables.First().Identifier.Text;

            result.FieldType = Serialize.Type (type);
            result.FieldName = name;

            // Each variable is mapped to its initializer and the first of those is taken. For int
            // a, b = 2 this gives null (a has none), so no initializer is recorded even though b
            // has one.
            var initializer = field.Declaration.Variables
                .Select (v => v.Initializer)
                .FirstOrDefault();

            if (initializer != null)
            {
                var index = ExpressionTreeBuilder.Convert (
                    initializer.Value, semanticModel);

                result.Initializer = index;
            }

            return result;
        }

        /// <summary>
        /// The parameter is typed as MemberDeclarationSyntax so that constructors can reuse this
        /// path.
        /// </summary>
        static SerializationResult SerializeMethod (MemberDeclarationSyntax method, SemanticModel semanticModel)
        {
            var builder = new ExpressionTreeBuilder (method, semanticModel);

            // The pattern test turns a null or non-method symbol into an ignored result.
            if (!(semanticModel.GetDeclaredSymbol (method) is IMethodSymbol methodSymbol))
                return new SerializationResult.EmptyOrIgnored();

            var attrs = methodSymbol.GetAttributes();
            // Only the attribute class's simple name is compared, so an attribute class named
            // GeneratedCodeAttribute in any namespace causes the method to be skipped.
            if (attrs.Any (a => a.AttributeClass.Name == "GeneratedCodeAttribute"))
                return new SerializationResult.EmptyOrIgnored();

            // A method with its own type parameters is skipped, and so is any method declared
            // inside a generic type.
            if (methodSymbol.IsGenericMethod || methodSymbol.ContainingType.IsGenericType)
                return new SerializationResult.EmptyOrIgnored();

            if (methodSymbol.IsAbstract)
                return new SerializationResult.EmptyOrIgnored();

            var containingTypeName = methodSymbol.ContainingType.GetFullyQualifedName (true);
            var methodName = methodSymbol.Name;
            var methodIdentifier = methodSymbol.GetMethodIdentifier (false);

            // The builder is created before the filters run, but the body is serialized only after
            // every filter has passed.
            var methodDescriptor = builder.GetSerializedMethodBody();

            return new SerializationResult.MethodOrConstructor (
                methodDescriptor, methodName, methodIdentifier, containingTypeName);
        }

        static SerializationResult SerializeConstructor (
            ConstructorDeclarationSyntax constructor,
            SemanticModel semanticModel)
        {
            // Constructors pass through the same filters. They are never generic methods, but a
            // constructor of a generic type is still ignored.
            return SerializeMethod (constructor, semanticModel);
        }

        static SerializationResult SerializeProperty (PropertyDeclarationSyntax property, SemanticModel semanticModel)
        {
            var builder     = new ExpressionTreeBuilder (property, semanticModel);
            var propSymbol  = (IPropertySymbol) semanticModel.GetDeclaredSymbol (property);

            // These filters mirror the method path, except that there is no generic-method test,
            // since properties take no type parameters.
            if (propSymbol.ContainingType.IsGenericType)
                return new SerializationResult.EmptyOrIgnored();

            if (propSymbol.IsAbstract)
                return new SerializationResult.EmptyOrIgnored();

            var attrs = propSymbol.GetAttributes();
            if (attrs.Any (a => a.AttributeClass.Name == "GeneratedCodeAttribute"))
                return new SerializationResult.EmptyOrIgnored();

            var serializedProperty = builder.GetSerializedProperty();

            var result = new SerializationResult.Property
            {
                PropertyName    = propSymbol.Name,
                PropertyType    = Serialize.Type (propSymbol.Type),
            };

            var containingTypeName = propSymbol.ContainingType.GetFullyQualifedName (true);

            // An accessor result is built only when the builder produced a body for it. For a
            // property Count, the getter is named get_Count and its identifier is requested with
            // true; the setter is named set_Count and requested with false.
            if (serializedProperty.GetMethod != null)
            {
                var getMethodIdentifier = propSymbol.GetPropertyAccessorIdentifier (true);

                result.Get = new SerializationResult.MethodOrConstructor (
                    serializedProperty.GetMethod, "get_" + propSymbol.Name, getMethodIdentifier, containingTypeName);
            }

            if (serializedProperty.SetMethod != null)
            {
                var setMethodIdentifier = propSymbol.GetPropertyAccessorIdentifier (false);

                result.Set = new SerializationResult.MethodOrConstructor (
                    serializedProperty.SetMethod, "set_" + propSymbol.Name, setMethodIdentifier, containingTypeName);
            }

            // The initializer is copied only when the builder produced one.
            if (serializedProperty.Initializer != null)
                result.Initializer = serializedProperty.Initializer;

            return result;
        }
    }
}
