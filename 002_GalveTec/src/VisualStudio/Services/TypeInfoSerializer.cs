/*
 * Describes the members of a compiled type that differ from an optional earlier build of the same
 * type. The constructor walks the new definition's fields, properties and methods and keeps only
 * those with no matching counterpart in the old one. Kept fields and properties become XML
 * elements, and each kept method is wrapped in a MethodInfoSerializer that receives this instance
 * and the shared DocumentSerializer. Serialize then emits a TypeInfo element with the name, the
 * async state machine flag and the collected field and property elements.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using GalveTec.Infrastructure;
using Mono.Cecil;

namespace GalveTec.VisualStudio.Services
{
    public class TypeInfoSerializer
    {
        private readonly DocumentSerializer _documentSerializer;
        private readonly ILogger _logger;

        public string TypeName { get; }
        public bool IsAsyncStateMachine { get; }
        public List<XElement> Fields { get; } = new List<XElement>();
        public List<XElement> Properties { get; } = new List<XElement>();
        public List<MethodInfoSerializer> Methods { get; } = new List<MethodInfoSerializer>();

        public TypeInfoSerializer(
            string typeName,
            DocumentSerializer documentSerializer,
            TypeDefinition typeDefinition,
            TypeDefinition? oldTypeDefinition,
            ILogger logger)
        {
            _documentSerializer = documentSerializer;
            _logger = logger;
            TypeName = typeName;

            foreach (var newField in typeDefinition.Fields)
            {
                // A field counts as new when no old field shares both its name and its type full
                // name; with no old definition the null-conditional yields null, which is not
                // true, so every field is added.
                if (oldTypeDefinition?.Fields.Any(oldField => oldField.Name == newField.Name && oldField.FieldType.FullName == newField.FieldType.FullName) != true)
                    AddField(newField);
            }

            foreach (var newProperty in typeDefinition.Properties)
            {
                if (oldTypeDefinition?.Properties.Any(oldProp => oldProp.Name == newProperty.Name && oldProp.PropertyType.FullName == newProperty.PropertyType.FullName) != true)
                    AddProperty(newProperty);
            }


            foreach (var newMethod in typeDefinition.Methods)
            {
                // Methods without an IL body are not serialized, and generic methods are skipped
                // just below.
                if (!newMethod.HasBody)
                    continue;

                if (newMethod.HasGenericParameters)
                    continue;

                // A null old definition makes this false, so every bodied non-generic method is
                // added; the identifier omits the type name because this serializer already
                // carries the type.
                var isSame = oldTypeDefinition?.Methods?.Any(oldMethod => IsSameMethod(oldMethod, newMethod)) == true;
                if (!isSame)
                {
                    var identifier = newMethod.GetMethodIdentifier(includeTypeName: false);
                    AddMethod(newMethod, identifier);
                }
            }
            
            IsAsyncStateMachine = typeDefinition.Interfaces.Any(i => i.InterfaceType.FullName == typeof(System.Runtime.CompilerServices.IAsyncStateMachine).FullName);
        }
        
        public XElement Serialize()
        {
            return new XElement("TypeInfo",
                new XAttribute("Name", TypeName),
                new XAttribute("IsAsyncStateMachine", IsAsyncStateMachine),
                Fields,
                Properties
            );
        }

        private void AddProperty(PropertyDefinition property)
        {
            var propTypeToken = _documentSerializer.GetTypeToken(property.PropertyType, null, property.DeclaringType);
            Properties.Add(
                new XElement("P",
                    new XAttribute("Name", property.Name),
                    new XAttribute("Type", propTypeToken)));
        }

        private void AddField(FieldDefinition field)
        {
            var fieldTypeToken = _documentSerializer.GetTypeToken(field.FieldType, null, field.DeclaringType);
            // Fields with a non-empty initial data blob carry it base64-encoded, e.g. bytes 1,2,3
            // become "AQID"; otherwise only name and type are written.
            if (field.InitialValue?.Length > 0)
                Fields.Add(
                    new XElement("F",
                        new XAttribute("Name", field.Name),
                        new XAttribute("Type", fieldTypeToken),
                        new XAttribute("InitialValue", Convert.ToBase64String(field.InitialValue))));
            else
                Fields.Add(
                    new XElement("F",
                        new XAttribute("Name", field.Name),
                        new XAttribute("Type", fieldTypeToken)));
        }

        private void AddMethod(MethodDefinition methodDefinition, string identifierWithoutTypeName)
        {
            // Method serializers are collected in Methods, which Serialize does not include in the
            // TypeInfo element.
            var methodSerializer = new MethodInfoSerializer(methodDefinition, identifierWithoutTypeName, this, _documentSerializer, _logger);
            Methods.Add(methodSerializer);
        }

        /// <summary>
        /// Methods match when name, parameter count, return type, every parameter type and every
        /// body instruction's text agree; the cheap signature checks run first, so bodies are
        /// compared only for pairs with the same signature.
        /// </summary>
        private bool IsSameMethod(MethodDefinition oldMethod, MethodDefinition newMethod)
        {
            if (oldMethod.Name != newMethod.Name) return false;

            if (oldMethod.Parameters.Count != newMethod.Parameters.Count) return false;

            if (oldMethod.ReturnType.FullName != newMethod.ReturnType.FullName) return false;

            for (int i = 0; i < oldMethod.Parameters.Count; i++)
            {
                var oldParam = oldMethod.Parameters[i];
                var newParam = newMethod.Parameters[i];

                // A parameter that was a generic parameter and no longer is counts as a change
                // before the type names are compared.
                if (oldParam.ParameterType.IsGenericParameter && !newParam.ParameterType.IsGenericParameter)
                    return false;

                if (oldParam.ParameterType.FullName != newParam.ParameterType.FullName) return false;
            }

            var oldBody = oldMethod.Body;
            var newBody = newMethod.Body;

            if (oldBody is null && newBody != null) return false;
            if (newBody is null && oldBody != null) return false;

            // Reached with both bodies null or the very same object; either way nothing differs.
            if (oldBody == newBody) return true;

            // Both bodies are non-null here; bodies of different length differ, otherwise
            // instructions are compared pairwise by their ToString text, so a changed opcode or
            // operand shows up.
            if (oldBody.Instructions.Count != newBody.Instructions.Count) return false;

            for (int i = 0; i < oldBody.Instructions.Count; i++)
            {
                var oldInstruction = oldBody.Instructions[i];
                var newInstruction = newBody.Instructions[i];
                if (oldInstruction.ToString() != newInstruction.ToString()) return false;
            }

            return true;
        }
    }
}
