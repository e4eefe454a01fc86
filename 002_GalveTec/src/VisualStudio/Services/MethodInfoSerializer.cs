/*
 * Turns one compiled method body, read through Cecil, into an XML element that the constructor
 * builds once and exposes as Element. The constructor writes the return type, max stack size,
 * locals, instructions and exception handlers, mapping one instruction or handler at a time. Every
 * type they meet goes through Token, which gets an index into the shared DocumentSerializer's type
 * table, so a type used in many places gets one token.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;
using Mono.Cecil;
using Mono.Cecil.Cil;

namespace GalveTec.VisualStudio.Services
{
    /// <summary>
    /// Serializes a changed method's compiled body: its locals, its instructions with their
    /// operands and its exception handlers; types are written as tokens of the DocumentSerializer.
    /// </summary>
    public class MethodInfoSerializer : MemberInfoSerializer
    {
        private readonly MethodDefinition _method;
        private readonly DocumentSerializer _documentSerializer;

        public MethodInfoSerializer(MethodDefinition method, string identifierWithoutTypeName, TypeInfoSerializer containingType, DocumentSerializer documentSerializer, ILogger logger)
            : base(identifierWithoutTypeName, containingType)
        {
            // Both fields must be set before Element is built, because Token reads them while the
            // locals and instructions are serialized.
            _method = method;
            _documentSerializer = documentSerializer;

            var body = method.Body;
            Element = new XElement("M",
                new XAttribute("Name", identifierWithoutTypeName),
                new XAttribute("ReturnType", Token(method.ReturnType)),
                new XAttribute("MaxStack", body.MaxStackSize),
                new XElement("Locals", body.Variables.Select(v => new XElement("L", new XAttribute("Type", Token(v.VariableType))))),
                new XElement("Instructions", body.Instructions.Select(Instruction)),
                new XElement("Handlers", body.ExceptionHandlers.Select(Handler)));
        }

        /// <summary>
        /// Passing the declaring type lets a type from the method's own module take that module's
        /// assembly name in the type table.
        /// </summary>
        private int Token(TypeReference type) => _documentSerializer.GetTypeToken(type, _method, _method.DeclaringType);

        private XElement Instruction(Instruction instruction)
        {
            var element = new XElement("I", new XAttribute("Offset", instruction.Offset), new XAttribute("OpCode", instruction.OpCode.Name));
            switch (instruction.Operand)
            {
                case null:
                    break;
                // Case order matters: a single branch target is tested before a switch table, and
                // a generic method instance is also a MethodReference, so it lands in that case.
                // For example, br.s to offset 16 gives Target="16", and a switch to 12, 20 and 31
                // gives Targets="12 20 31".
                case Instruction target:
                    element.Add(new XAttribute("Target", target.Offset));
                    break;
                case Instruction[] targets:
                    element.Add(new XAttribute("Targets", string.Join(" ", targets.Select(t => t.Offset))));
                    break;
                case TypeReference type:
                    element.Add(new XAttribute("Type", Token(type)));
                    break;
                case FieldReference field:
                    element.Add(new XAttribute("DeclaringType", Token(field.DeclaringType)), new XAttribute("Field", field.Name), new XAttribute("Type", Token(field.FieldType)));
                    break;
                case MethodReference method:
                    element.Add(new XAttribute("DeclaringType", Token(method.DeclaringType)), new XAttribute("Method", method.Name),
                        new XAttribute("Parameters", string.Join(" ", method.Parameters.Select(p => Token(p.ParameterType)))),
                        new XAttribute("ReturnType", Token(method.ReturnType)));
                    if (method is GenericInstanceMethod generic)
                        element.Add(new XAttribute("TypeArguments", string.Join(" ", generic.GenericArguments.Select(Token))));
                    break;
                case VariableDefinition variable:
                    element.Add(new XAttribute("Local", variable.Index));
                    break;
                case ParameterDefinition parameter:
                    element.Add(new XAttribute("Parameter", parameter.Index));
                    break;
                // Numeric constants use the invariant culture, so 4.5 is written as "4.5" on any
                // machine.
                case IFormattable value:
                    element.Add(new XAttribute("Value", value.ToString(null, CultureInfo.InvariantCulture)));
                    break;
                // Anything else, such as a string literal for ldstr, is handed to XAttribute as it
                // is.
                default:
                    element.Add(new XAttribute("Value", instruction.Operand));
                    break;
            }

            return element;
        }

        private XElement Handler(ExceptionHandler handler)
        {
            // A missing end instruction is written as -1; the catch type and filter start are
            // added only when present, since XElement skips null content.
            return new XElement("H",
                new XAttribute("Kind", handler.HandlerType),
                new XAttribute("TryStart", handler.TryStart.Offset),
                new XAttribute("TryEnd", handler.TryEnd?.Offset ?? -1),
                new XAttribute("HandlerStart", handler.HandlerStart.Offset),
                new XAttribute("HandlerEnd", handler.HandlerEnd?.Offset ?? -1),
                handler.CatchType != null ? new XAttribute("CatchType", Token(handler.CatchType)) : null,
                handler.FilterStart != null ? new XAttribute("FilterStart", handler.FilterStart.Offset) : null);
        }
    }
}
