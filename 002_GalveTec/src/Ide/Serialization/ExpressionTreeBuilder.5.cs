using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;

namespace GalveTec.Ide.Serialization
{
    public partial class ExpressionTreeBuilder
    {
        private readonly Dictionary<SyntaxKind, Func<SyntaxNode, ConversionContext, XElement>> _handlers;
        private readonly SemanticModel _initialSemanticModel;
        private readonly MemberDeclarationSyntax _member;
        private int _uniqueCounter;

        public ExpressionTreeBuilder(MemberDeclarationSyntax member, SemanticModel semanticModel) : this(semanticModel)
        {
            _member = member;
        }

        /// <summary>
        /// Converts one node, such as a field's initializer, with a builder of its own.
        /// </summary>
        public static XElement Convert(SyntaxNode node, SemanticModel semanticModel) =>
            new ExpressionTreeBuilder(semanticModel).Convert(node, ConversionContext.Empty(semanticModel));

        /// <summary>
        /// Converts through the handler registered for the node's kind; any failure comes out as an
        /// ETSerializationException naming the innermost node that failed.
        /// </summary>
        public XElement Convert(SyntaxNode node, ConversionContext conversionContext)
        {
            if (!_handlers.TryGetValue(node.Kind(), out var handler))
                throw new ETSerializationException(node, $"Unsupported syntax {node.Kind()}: {node}", null);

            try
            {
                return handler(node, conversionContext);
            }
            catch (ETSerializationException)
            {
                throw;
            }
            catch (Exception e)
            {
                throw new ETSerializationException(node, $"Couldn't serialize {node.Kind()} `{node}`: {e.Message}", e);
            }
        }

        private static Func<SyntaxNode, ConversionContext, XElement> MakeHandler<TNode>(Func<TNode, ConversionContext, XElement> handler)
            where TNode : SyntaxNode =>
            (node, conversionContext) => handler((TNode)node, conversionContext);

        /// <summary>
        /// The method or constructor as a lambda: parameters, body, return type and whether it is
        /// async.
        /// </summary>
        public XElement GetSerializedMethodBody() =>
            MethodLambda((BaseMethodDeclarationSyntax)_member, ConversionContext.Empty(_initialSemanticModel));

        /// <summary>
        /// Each accessor as a lambda; an auto accessor has no body and gives null, as does a
        /// property without an initializer.
        /// </summary>
        public (XElement GetMethod, XElement SetMethod, XElement Initializer) GetSerializedProperty()
        {
            var property = (PropertyDeclarationSyntax)_member;
            var conversionContext = ConversionContext.Empty(_initialSemanticModel);
            var symbol = _initialSemanticModel.GetDeclaredSymbol(property);
            var initializer = property.Initializer != null ? Convert(property.Initializer, conversionContext) : null;

            if (property.ExpressionBody != null)
                return (AccessorLambda(symbol.GetMethod, property.ExpressionBody, conversionContext), null, initializer);

            var accessors = property.AccessorList.Accessors;
            var getter = accessors.FirstOrDefault(a => a.IsKind(SyntaxKind.GetAccessorDeclaration));
            var setter = accessors.FirstOrDefault(a => a.IsKind(SyntaxKind.SetAccessorDeclaration) || a.IsKind(SyntaxKind.InitAccessorDeclaration));
            return (
                AccessorLambda(symbol.GetMethod, (SyntaxNode)getter?.Body ?? getter?.ExpressionBody, conversionContext),
                AccessorLambda(symbol.SetMethod, (SyntaxNode)setter?.Body ?? setter?.ExpressionBody, conversionContext),
                initializer);
        }

        private XElement AccessorLambda(IMethodSymbol accessor, SyntaxNode body, ConversionContext conversionContext)
        {
            if (body == null)
                return null;

            var parameters = Serialize.Array(accessor.Parameters.Select(p => Serialize.Parameter(p)), typeof(System.Linq.Expressions.ParameterExpression));
            return Expr.Lambda(parameters, Convert(body, conversionContext), Serialize.Type(accessor.ReturnType), Serialize.Value(false));
        }

        private XElement MethodLambda(BaseMethodDeclarationSyntax method, ConversionContext conversionContext)
        {
            var symbol = (IMethodSymbol)conversionContext.SemanticModel.GetDeclaredSymbol(method);
            var body = method.Body != null ? Convert(method.Body, conversionContext) : Convert(method.ExpressionBody, conversionContext);
            return Expr.Lambda(Convert(method.ParameterList, conversionContext), body, Serialize.Type(symbol.ReturnType), Serialize.Value(symbol.IsAsync));
        }

        /// <summary>
        /// Field, property, event or method info; type is the member's value or return type.
        /// </summary>
        private XElement MemberInfo(ISymbol symbol, out ITypeSymbol type, ConversionContext conversionContext)
        {
            switch (symbol)
            {
                case IFieldSymbol field:
                    type = field.Type;
                    // A named tuple element is read through its ItemN field.
                    return Serialize.FieldInfo(field.ContainingType, (field.CorrespondingTupleField ?? field).Name, field.Type);
                case IPropertySymbol property:
                    type = property.Type;
                    return Serialize.PropertyInfo(property.ContainingType, property.MetadataName, property.Type);
                case IEventSymbol @event:
                    type = @event.Type;
                    return Serialize.Event(@event);
                case IMethodSymbol method:
                    type = method.ReturnType;
                    return Serialize.MethodInfo(method);
                default:
                    throw new NotSupportedException($"Member {symbol} of kind {symbol?.Kind}");
            }
        }

        /// <summary>
        /// The instance a member is reached on: null for a static member, the conditional receiver
        /// inside `a?.B`, the written expression for `x.B`, else this.
        /// </summary>
        private XElement Receiver(ExpressionSyntax memberSyntax, ISymbol member, ConversionContext conversionContext)
        {
            if (member.IsStatic)
                return Serialize.Null();
            if (memberSyntax is MemberAccessExpressionSyntax memberAccess)
                return Convert(memberAccess.Expression, conversionContext);
            if (memberSyntax is MemberBindingExpressionSyntax)
                return conversionContext.ConditionalReceiver;
            return Serialize.This();
        }

        private (ITypeSymbol, XElement) GetNodeType(TypeSyntax typeSyntax, ConversionContext conversionContext)
        {
            var type = conversionContext.SemanticModel.GetTypeInfo(typeSyntax).Type;
            return (type, Serialize.Type(type));
        }

        /// <summary>
        /// Wraps the expression in a Convert when the types differ; an expression without a type of
        /// its own, such as a lambda, is left as it is.
        /// </summary>
        private static XElement Cast(XElement expression, ITypeSymbol from, ITypeSymbol to) =>
            from == null || to == null || SymbolEqualityComparer.Default.Equals(from, to) ? expression : Expr.Convert(expression, Serialize.Type(to));

        private XElement ConvertTo(ExpressionSyntax node, ITypeSymbol type, ConversionContext conversionContext) =>
            Cast(Convert(node, conversionContext), conversionContext.SemanticModel.GetTypeInfo(node).Type, type);

        /// <summary>
        /// A user-defined operator becomes a node that carries its method. A built-in one gets its
        /// operands converted to the operator's parameter types, enums to their underlying type,
        /// and an enum result converted back.
        /// </summary>
        private XElement BinaryOperator(string name, BinaryExpressionSyntax syntax, ConversionContext conversionContext, string operatorMethodName)
        {
            var method = conversionContext.SemanticModel.GetSymbolInfo(syntax).Symbol as IMethodSymbol;
            if (method?.MethodKind == MethodKind.UserDefinedOperator && method.Name == operatorMethodName)
            {
                var operands = new OperatorOperands { operatorName = name, left = Convert(syntax.Left, conversionContext), right = Convert(syntax.Right, conversionContext) };
                return AddBinaryOperator(method, ref operands);
            }

            if (method == null)
                return new XElement(name, Convert(syntax.Left, conversionContext), Convert(syntax.Right, conversionContext));

            var result = new XElement(name,
                ConvertTo(syntax.Left, TryGetEnumBase(method.Parameters[0].Type), conversionContext),
                ConvertTo(syntax.Right, TryGetEnumBase(method.Parameters[1].Type), conversionContext));
            return method.ReturnType.TypeKind == TypeKind.Enum ? Expr.Convert(result, Serialize.Type(method.ReturnType)) : result;
        }

        /// <summary>
        /// The right side converted to the left side's type.
        /// </summary>
        private XElement GetRightOperandForAssignExpression(ExpressionSyntax left, ExpressionSyntax right, ConversionContext conversionContext) =>
            ConvertTo(right, conversionContext.SemanticModel.GetTypeInfo(left).Type, conversionContext);

        private XElement EventSubscriptionAdd(AssignmentExpressionSyntax syntax, ConversionContext conversionContext, XElement leftOperand) =>
            EventSubscription(syntax, conversionContext, leftOperand, Serialize.EventSubscribe, Serialize.EventSubscribe);

        private XElement EventSubscriptionRemove(AssignmentExpressionSyntax syntax, ConversionContext conversionContext, XElement leftOperand) =>
            EventSubscription(syntax, conversionContext, leftOperand, Serialize.EventUnsubscribe, Serialize.EventUnsubscribe);

        /// <summary>
        /// A method group handler is written as its target and method next to the event's target
        /// and info; any other handler, such as a lambda, as the event access and the handler.
        /// </summary>
        private XElement EventSubscription(AssignmentExpressionSyntax syntax, ConversionContext conversionContext, XElement leftOperand,
            Func<XElement, XElement, XElement> withHandler, Func<XElement, XElement, XElement, XElement, XElement> withMethod)
        {
            var semanticModel = conversionContext.SemanticModel;
            if (semanticModel.GetSymbolInfo(syntax.Right).Symbol is IMethodSymbol { MethodKind: MethodKind.Ordinary } handler)
            {
                var @event = (IEventSymbol)semanticModel.GetSymbolInfo(syntax.Left).Symbol;
                return withMethod(Receiver(syntax.Left, @event, conversionContext), Serialize.Event(@event),
                    Receiver(syntax.Right, handler, conversionContext), Serialize.MethodInfo(handler));
            }

            return withHandler(leftOperand, Convert(syntax.Right, conversionContext));
        }

        private static XElement SerializeConstructorInfo(IMethodSymbol constructor) =>
            Serialize.ConstructorInfo(Serialize.Type(constructor.ContainingType), constructor.Parameters.Select(p => Serialize.Type(p.Type)));

        /// <summary>
        /// The member bindings of an object initializer, `new A { X = 1 }`.
        /// </summary>
        private IEnumerable<XElement> SerializeInitializerExpression(InitializerExpressionSyntax initializer, ConversionContext conversionContext) =>
            initializer.Expressions.OfType<AssignmentExpressionSyntax>().Select(assignment => Expr.Bind(
                MemberInfo(conversionContext.SemanticModel.GetSymbolInfo(assignment.Left).Symbol, out _, conversionContext),
                GetRightOperandForAssignExpression(assignment.Left, assignment.Right, conversionContext))).ToArray();

        /// <summary>
        /// `new D { ["a"] = 1, X = 2 }`, as C# does it: the object is created into a temporary, each
        /// entry is assigned on it in order, an indexer entry with its key, and the temporary is the
        /// result.
        /// </summary>
        private XElement IndexerInitializer(XElement newExpression, ITypeSymbol type, InitializerExpressionSyntax initializer, ConversionContext conversionContext)
        {
            var instance = Serialize.Parameter(type, GetUniqueName("initialized"));
            var assignments = initializer.Expressions.OfType<AssignmentExpressionSyntax>().Select(assignment =>
            {
                var member = conversionContext.SemanticModel.GetSymbolInfo(assignment.Left).Symbol;
                var target = assignment.Left is ImplicitElementAccessSyntax index
                    ? Expr.Property(instance, Serialize.Type(type), member.MetadataName, index.ArgumentList.Arguments.Select(a => Convert(a, conversionContext)))
                    : Expr.MakeMemberAccess(instance, MemberInfo(member, out _, conversionContext));
                return Expr.Assign(target, GetRightOperandForAssignExpression(assignment.Left, assignment.Right, conversionContext));
            });
            return Expr.Block(new[] { instance }, new[] { Expr.Assign(instance, newExpression) }.Concat(assignments).Append(instance).ToArray());
        }

        /// <summary>
        /// The sizes written in one rank specifier, `[3, 4]`; an omitted size, as in `new int[3][]`,
        /// gives none.
        /// </summary>
        private XElement ConvertRank(ArrayRankSpecifierSyntax rank) =>
            Serialize.Array(rank.Sizes.Where(s => !s.IsKind(SyntaxKind.OmittedArraySizeExpression))
                .Select(s => Convert(s, ConversionContext.Empty(_initialSemanticModel))), typeof(System.Linq.Expressions.Expression));

        /// <summary>
        /// A local function is held in a variable of the matching Action or Func type.
        /// </summary>
        private static XElement LocalFunctionVariable(IMethodSymbol function)
        {
            var types = function.Parameters.Select(p => p.Type).ToList();
            if (!function.ReturnsVoid)
                types.Add(function.ReturnType);

            var delegateType = types.Count == 0
                ? Serialize.Type(typeof(Action))
                : Serialize.Type(typeof(Action).Assembly.GetType((function.ReturnsVoid ? "System.Action`" : "System.Func`") + types.Count), types.ToArray());
            return new XElement("Parameter", delegateType, Serialize.S(function.Name));
        }
    }
}
