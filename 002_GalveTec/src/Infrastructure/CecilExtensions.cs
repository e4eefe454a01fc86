/*
 * Helpers over Mono.Cecil metadata that build text keys for methods and types in a reflection-like
 * form and detect members marked with CompilerGeneratedAttribute.
 */
using System;
using System.Linq;
using Mono.Cecil;

namespace GalveTec.Infrastructure
{
    public static class CecilExtensions
    {
        public static string GetMethodIdentifier(this MethodDefinition methodDefinition, bool includeTypeName)
        {
            // Cecil writes nested types as Outer/Inner, so the key uses Outer+Inner; a method
            // Run(int, string) there gives "Outer+Inner Run System.Int32 System.String".
            var methodTypeFullName = methodDefinition.DeclaringType.FullName.Replace("/", "+");
            var methodParameterNames = methodDefinition.Parameters.Select(p => GetFullName(p.ParameterType)).ToArray();
            var methodParametersFullNames = string.Join(" ", methodParameterNames);

            if (includeTypeName)
                return methodTypeFullName + " " + methodDefinition.Name + " " + methodParametersFullNames;
            else
                return methodDefinition.Name + " " + methodParametersFullNames;
        }

        public static string GetFullName(this TypeReference type)
        {
            // Generic instances swap angle brackets for square ones: List`1<System.Int32> becomes
            // List`1[System.Int32].
            return type.FullName.Replace("/", "+").Replace("<", "[").Replace(">", "]");
        }
        
        public static bool IsCompilerGenerated(this ICustomAttributeProvider attributeProvider)
        {
            var attributes = attributeProvider.CustomAttributes;
            // Matched by full name string, so any attribute type carrying that exact name counts.
            return attributes.Any(ca => ca.AttributeType.FullName == typeof(System.Runtime.CompilerServices.CompilerGeneratedAttribute).FullName);
        }
    }
}
