/*
 * Converts Roslyn syntax into XML expression-tree elements for ExpressionTreeBuilder. An
 * immutable-style ConversionContext carries the conditional receiver, loop labels, external block
 * parameters, declaration-expression state and semantic model; each With* method returns a copy
 * with one value replaced. The helpers resolve a symbol's named type, expand deconstruction
 * designations into tuple field reads plus assignments, map enums to their underlying type, and
 * build binary operator elements for user-defined operator methods. ETSerializationException
 * carries the syntax node at which conversion failed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using GalveTec.Ide.Infrastructure;
using GalveTec.ServerClient;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using Microsoft.CodeAnalysis.Operations;

namespace GalveTec.Ide.Serialization
{
    public partial class ExpressionTreeBuilder
    {
        // ============================== CONVERSION LOGIC ==============================

        public class ConversionContext
        {
            public XElement ConditionalReceiver { get; }
            
            public XElement BreakLabel { get; }
            
            public XElement ContinueLabel { get; }
            
            public XElement[] ExternalBlockParameters { get; }
            
            public DeclarationExpressionContext DeclarationExpressionContext { get; }

            /// <summary>
            /// The initializer runs once per instance, so Empty and every With* copy each start
            /// with a new empty stack rather than sharing the one in the context they were copied
            /// from.
            /// </summary>
            public Stack<string> ConversionStack { get; } = new Stack<string>();

            public SemanticModel SemanticModel { get; }

            public ConversionContext(
                XElement conditionalReceiver,
                XElement breakLabel,
                XElement continueLabel,
                XElement[] externalBlockParameters,
                DeclarationExpressionContext declarationExpressionContext,
                SemanticModel semanticModel)
            {
                ConditionalReceiver = conditionalReceiver;
                BreakLabel = breakLabel;
                ContinueLabel = continueLabel;
                ExternalBlockParameters = externalBlockParameters;
                DeclarationExpressionContext = declarationExpressionContext;
                SemanticModel = semanticModel;
            }

            /// <summary>
            /// Starting context for a conversion: every value is null except the semantic model.
            /// </summary>
            public static ConversionContext Empty(SemanticModel semanticModel) => 
                new ConversionContext(null, null, null, null, null, semanticModel);

            public ConversionContext WithConditionalReceiver(XElement conditionalReceiver) => 
                new ConversionContext(conditionalReceiver, BreakLabel, ContinueLabel, ExternalBlockParameters, DeclarationExpressionContext, SemanticModel);

            public ConversionContext WithBreakLabel(XElement breakLabel) => 
                new ConversionContext(ConditionalReceiver, breakLabel, ContinueLabel, ExternalBlockParameters, DeclarationExpressionContext, SemanticModel);

            public ConversionContext WithContinueLabel(XElement continueLabel) => 
                new ConversionContext(ConditionalReceiver, BreakLabel, continueLabel, ExternalBlockParameters, DeclarationExpressionContext, SemanticModel);
            
            public ConversionContext WithExternalBlockParameters(params XElement[] externalBlockParameters) => 
                new ConversionContext(ConditionalReceiver, BreakLabel, ContinueLabel, externalBlockParameters, DeclarationExpressionContext, SemanticModel);

            public ConversionContext WithDeclarationExpressionContext(DeclarationExpressionContext declarationExpressionContext) => 
                new ConversionContext(ConditionalReceiver, BreakLabel, ContinueLabel, ExternalBlockParameters, declarationExpressionContext, SemanticModel);

            public ConversionContext WithSemanticModel(SemanticModel semanticModel) => 
                new ConversionContext(ConditionalReceiver, BreakLabel, ContinueLabel, ExternalBlockParameters, DeclarationExpressionContext, semanticModel);
        }
        
        /// <summary>
        /// Handles only locals, fields and properties; any other symbol kind throws
        /// NotImplementedException. The declared type must be an INamedTypeSymbol, so an
        /// array-typed field, for example, throws InvalidOperationException.
        /// </summary>
        internal static INamedTypeSymbol GetTypeSymbol(ISymbol symbol)
        {
            ITypeSymbol result;
            if (symbol is ILocalSymbol local) result = local.Type;
            else if (symbol is IFieldSymbol field) result = field.Type;
            else if (symbol is IPropertySymbol prop) result = prop.Type;
            else throw new NotImplementedException("Can't get Type of symbol " + symbol);

            if (result is INamedTypeSymbol t)
                return t;

            throw new InvalidOperationException(result + " is not INamedTypeSymbol");
        }

        /// <summary>
        /// Recurses through nested tuple designations, building the access path as it goes. For var
        /// (a, (b, c)) over (int, (string, bool)), a is assigned parent.Item1, and the inner call
        /// receives parent.Item2, giving b = parent.Item2.Item1 and c = parent.Item2.Item2.
        /// Designations of any other kind add nothing.
        /// </summary>
        private static void ConvertDesignationDeclaration(VariableDesignationSyntax vds, INamedTypeSymbol type, XElement parentValue, ref DesignationContext context)
        {
            if (vds is ParenthesizedVariableDesignationSyntax pvds)
            {
                var tupleTypes = type.TupleElements.Select(te => te.Type).ToArray();
                // Tuple elements and designated variables are paired by position, so their counts
                // must match exactly.
                if (tupleTypes.Length != pvds.Variables.Count)
                    throw new NotImplementedException("tupleTypes.Length != pvds.Variables.Count");

                for (int i = 0; i < tupleTypes.Length; i++)
                {
                    // Each element type must itself be a named type so that it can be passed to
                    // the recursive call.
                    if (!(tupleTypes[i] is INamedTypeSymbol tupleType))
                        throw new NotImplementedException("tupleItemType is " + tupleTypes[i].GetType().FullName);
                    var v = pvds.Variables[i];
                    // The loop index is zero-based but tuple field names start at one: i = 0 reads
                    // Item1.
                    var value = Expr.Field(parentValue, Serialize.Type(type), "Item" + (i + 1), Serialize.Type(tupleType));
                    ConvertDesignationDeclaration(v, tupleType, value, ref context);
                }
            }
            else if (vds is SingleVariableDesignationSyntax svds)
            {
                // Leaf case: a parameter named after the identifier is assigned the value reached
                // so far, and the assignment is collected rather than emitted here.
                var param = Serialize.Parameter(type, svds.Identifier.ValueText);
                context.simpleAssign.ReturnedAssignments.Add(Expr.Assign(param, parentValue));
            }
        }

        /// <summary>
        /// Holds the collector that receives the assignments produced by
        /// ConvertDesignationDeclaration, passed down the recursion by ref.
        /// </summary>
        private struct DesignationContext
        {
            public DeclarationExpressionContext.SimpleAssign simpleAssign;
        }

        /// <summary>
        /// For an enum with a byte base this returns byte; any other type is returned unchanged.
        /// </summary>
        internal static ITypeSymbol TryGetEnumBase(ITypeSymbol ts)
        {
            if (ts is INamedTypeSymbol nts && nts.EnumUnderlyingType is { } enumBase)
                return enumBase;
            return ts;
        }

        private static XElement AddBinaryOperator(IMethodSymbol operatorOverloadMethod, ref OperatorOperands operands)
        {
            // When the operator method's return type passes the bool check, the element gets an
            // extra boolean value between the operands and the method info: true if that return
            // type is nullable, false otherwise.
            if (operatorOverloadMethod.ReturnType.Is(typeof(bool)))
            {
                if (operatorOverloadMethod.ReturnType.IsNullable())
                    return new XElement(operands.operatorName, operands.left, operands.right, Serialize.Value(true), Serialize.MethodInfo(operatorOverloadMethod));
                else
                    return new XElement(operands.operatorName, operands.left, operands.right, Serialize.Value(false), Serialize.MethodInfo(operatorOverloadMethod));
            }

            // Operators with any other return type carry only the two operands and the method
            // info.
            return new XElement(operands.operatorName, operands.left, operands.right, Serialize.MethodInfo(operatorOverloadMethod));
        }

        /// <summary>
        /// Element name plus the two already-serialized operands, passed by ref into
        /// AddBinaryOperator.
        /// </summary>
        private struct OperatorOperands
        {
            public string operatorName;
            public XElement left;
            public XElement right;
        }
    }

    public class ETSerializationException : Exception
    {
        /// <summary>
        /// The node being converted when the failure occurred, kept alongside the message and inner
        /// exception.
        /// </summary>
        public SyntaxNode SyntaxNode { get; }

        public ETSerializationException(SyntaxNode node, string message, Exception innerException) : base(message, innerException)
        {
            SyntaxNode = node;
        }
    }
}
