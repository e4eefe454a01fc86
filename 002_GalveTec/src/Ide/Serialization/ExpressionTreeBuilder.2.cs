/*
 * Turns Roslyn C# syntax nodes into XElement trees that describe System.Linq.Expressions nodes,
 * with one handler per kind of expression or declaration. Each handler asks the SemanticModel held
 * in the ConversionContext for symbols, types or operations. It converts child nodes by calling
 * Convert recursively and builds the result through the Expr and Serialize helpers. Some handlers
 * branch into narrower ones: object creation splits off delegates, collection, indexer and member
 * initializers, and += and -= split off events and string concatenation. The only state passed
 * between calls is the ConversionContext.
 */
using GalveTec.Ide.Infrastructure;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using Microsoft.CodeAnalysis.Operations;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace GalveTec.Ide.Serialization
{
    public partial class ExpressionTreeBuilder
    {
        /// <summary>
        /// Emits an indexer access or an array access. When the bracket expression binds to a
        /// property, which is an indexer, it emits a Property element from the receiver, the
        /// receiver's type, the indexer's metadata name and the converted arguments. Otherwise, as
        /// for arrays, where no property symbol is found, it emits ArrayAccess with an
        /// Expression-typed array of indices.
        /// </summary>
        XElement ElementAccessExpression(ElementAccessExpressionSyntax elementAccessExpressionSyntax, ConversionContext conversionContext)
        {
            var symbol = conversionContext.SemanticModel.GetSymbolInfo(elementAccessExpressionSyntax).Symbol;
            var expression = elementAccessExpressionSyntax.Expression;
            var lexp = Convert(expression, conversionContext);

            var p = symbol as IPropertySymbol;
            if (p is not null) {
                // Falls back to an empty argument sequence when no argument list is present, so
                // the Select below always has something to enumerate.
                var args = (IReadOnlyList<ArgumentSyntax>?)((BaseArgumentListSyntax?)elementAccessExpressionSyntax.ArgumentList)?.Arguments ?? new ArgumentSyntax[0];
                // Uses the receiver's converted type rather than its natural type, so an implicit
                // conversion applied to the receiver is what gets serialized.
                var typeInfo = conversionContext.SemanticModel.GetTypeInfo(expression).ConvertedType!;
                return Expr.Property(lexp,  Serialize.Type(typeInfo), p.MetadataName, args.Select(a => Convert(a, conversionContext)));
            } else {
                // Each index becomes one element of the array, so arr[i, j] yields two converted
                // index expressions.
                var args = Serialize.Array(((BaseArgumentListSyntax)elementAccessExpressionSyntax.ArgumentList).Arguments.Select(a => Convert(a, conversionContext)), Serialize.Type(typeof(System.Linq.Expressions.Expression)));
                return new XElement("ArrayAccess", lexp, args);
            }
        }
        
        /// <summary>
        /// Handles x =&gt; body. The return type comes from the method symbol the lambda binds to.
        /// The body and the single parameter are converted separately, and async is detected from
        /// the presence of the async keyword.
        /// </summary>
        XElement SimpleLambdaExpression(SimpleLambdaExpressionSyntax simpleLambdaExpressionSyntax, ConversionContext conversionContext)
        {
            var returnTypeSymbol = (conversionContext.SemanticModel.GetSymbolInfo(simpleLambdaExpressionSyntax).Symbol as IMethodSymbol)!.ReturnType;
            var returnType = returnTypeSymbol != null ? Serialize.Type(returnTypeSymbol) : Serialize.Type(typeof(void));
            var body = Convert(simpleLambdaExpressionSyntax.Body, conversionContext);
            // Wraps the lone parameter in a ParameterExpression-typed array so that it has the
            // same shape as the parameter list produced for parenthesized lambdas.
            var args = Serialize.Array(Convert(simpleLambdaExpressionSyntax.Parameter, conversionContext), typeof(System.Linq.Expressions.ParameterExpression));
            var isAsync = simpleLambdaExpressionSyntax.AsyncKeyword.Kind() == SyntaxKind.AsyncKeyword;

            return Expr.Lambda(args, body, returnType, Serialize.Value(isAsync));
        }

        /// <summary>
        /// Same as the simple lambda form, except that the whole parameter list is converted by a
        /// single Convert call, which yields the parameters element directly.
        /// </summary>
        XElement ParenthesizedLambdaExpression(ParenthesizedLambdaExpressionSyntax parenthesizedLambdaExpressionSyntax, ConversionContext conversionContext)
        {
            var returnTypeSymbol = (conversionContext.SemanticModel.GetSymbolInfo(parenthesizedLambdaExpressionSyntax).Symbol as IMethodSymbol)!.ReturnType;
            var returnType = returnTypeSymbol != null ? Serialize.Type(returnTypeSymbol) : Serialize.Type(typeof(void));
            var body = Convert(parenthesizedLambdaExpressionSyntax.Body, conversionContext);
            var parameterList = Convert(parenthesizedLambdaExpressionSyntax.ParameterList, conversionContext);
            var isAsync = parenthesizedLambdaExpressionSyntax.AsyncKeyword.Kind() == SyntaxKind.AsyncKeyword;

            return Expr.Lambda(parameterList, body, returnType, Serialize.Value(isAsync));
        }

        /// <summary>
        /// Builds the New element, then layers any initializer on top of it. The initializer kind
        /// picks the wrapper: ListInit for collection initializers, IndexerInitializer for entries
        /// such as ["a"] = 1, and MemberInit for property or field assignments.
        /// </summary>
        XElement ObjectCreationExpression(ObjectCreationExpressionSyntax objectCreationExpressionSyntax, ConversionContext conversionContext)
        {
            // GetNodeType returns two types, but only the natural type is used to choose the
            // branch here.
            var (naturalType, type) = GetNodeType(objectCreationExpressionSyntax.Type, conversionContext);
            // Delegate creation such as new Action(M) is not a constructor call in the expression
            // model, so it is handled separately.
            if (naturalType.TypeKind == TypeKind.Delegate)
                return ObjectCreationExpression_Delegate(objectCreationExpressionSyntax, conversionContext);
            
            XElement newExp;
            // A value type created with an empty or no argument list, such as new Point() or
            // new Point { X = 1 }, is emitted as a parameterless New that carries only the type.
            if ((objectCreationExpressionSyntax.ArgumentList?.Arguments.Count ?? 0) == 0 && naturalType.IsValueType) {
                newExp = new XElement("New", Serialize.Type(naturalType));
            } else {
                var operation = conversionContext.SemanticModel.GetOperation(objectCreationExpressionSyntax);
                // GetOperation may return something other than an object creation, for example
                // when the node does not bind. Such a case stops the conversion with an exception
                // rather than producing a partial tree.
                if (operation is not IObjectCreationOperation exp)
                    throw new Exception($"{objectCreationExpressionSyntax} is not {nameof(IObjectCreationOperation)}");
                
                var ctor = exp.Constructor;
                // Passes the constructor's parameters together with the syntax arguments, plus a
                // callback that converts each argument node through this builder.
                var args = Serialize.ArgumentArray(ctor.Parameters, objectCreationExpressionSyntax.ArgumentList, ctor, node => Convert(node, conversionContext));
                
                // nameof(Expr.New) yields "New", the same element name the value-type branch
                // writes by hand. Only the constructor description and the arguments are added
                // here.
                newExp = new XElement(nameof(Expr.New), SerializeConstructorInfo(ctor), args); 
            }

            var initializer = objectCreationExpressionSyntax.Initializer;

            // An empty initializer, as in new Foo { }, falls through to returning the bare New
            // element.
            if (initializer is not null && initializer.Expressions.Count > 0) {
                var initializerExpressions = initializer.Expressions;
                if (initializer.Kind() == SyntaxKind.CollectionInitializerExpression) {
                    var elementInits = new XElement[initializer.Expressions.Count];

                    for (int i = 0; i < initializerExpressions.Count; i++) {
                        var e = initializerExpressions[i];
                        
                        // The Add method is resolved separately for each entry, so different
                        // entries may bind to different Add overloads. For a dictionary entry {
                        // "a", 1 }, this resolves Add(string, int).
                        if (conversionContext.SemanticModel.GetCollectionInitializerSymbolInfo(e).Symbol is not IMethodSymbol addMethod)
                            throw new InvalidOperationException("Couldn't resolve Add method for collection initializer");

                        var methodInfo = Serialize.MethodInfo(addMethod);
                        if (e.Kind() == SyntaxKind.ComplexElementInitializerExpression && e is InitializerExpressionSyntax cie) // e is for example: { 1, 2} in var list = new List<int []> { {1, 2}, { 3, 4} }
                            elementInits[i] = Expr.ElementInit(methodInfo, Serialize.Array(cie.Expressions.Select(e => Convert(e, conversionContext)), typeof(System.Linq.Expressions.Expression)));
                        else {
                            // A plain entry becomes a one-argument ElementInit, so new List<int> {
                            // 1, 2 } yields two ElementInits, each with a single argument.
                            var convert = Convert(e, conversionContext);
                            elementInits[i] = Expr.ElementInit(methodInfo, Serialize.Array(convert, typeof(System.Linq.Expressions.Expression)));
                        }
                    }

                    // The ElementInits go into one array typed as ElementInit, which sits beside
                    // the New element inside ListInit.
                    return Expr.ListInit(newExp, [Serialize.Array(elementInits, typeof(System.Linq.Expressions.ElementInit))]); 
                } else if (initializerExpressions.Any(e => e is AssignmentExpressionSyntax { Left: ImplicitElementAccessSyntax })) {
                    // An indexer entry such as ["a"] = 1 can't be a member binding.
                    return IndexerInitializer(newExp, naturalType, initializer, conversionContext);
                } else {
                    // What remains is an object initializer such as new Foo { A = 1 }. Its
                    // assignments become member bindings wrapped in a MemberInit around the New
                    // element.
                    var elementInits = SerializeInitializerExpression(initializer, conversionContext);
                    return new XElement("MemberInit", newExp, Serialize.Array(elementInits, Serialize.Type(typeof(System.Linq.Expressions.MemberBinding))));
                }
            } else {
                return newExp;
            }
        }

        /// <summary>
        /// Emits a delegate construction from the single target argument. A missing argument list,
        /// or more than one argument, throws NotSupportedException. The delegate type is taken from
        /// the delegate-creation operation when the model produces one, and otherwise from the
        /// expression's converted type.
        /// </summary>
        XElement ObjectCreationExpression_Delegate(ObjectCreationExpressionSyntax objectCreationExpressionSyntax, ConversionContext conversionContext)
        {
            var args = objectCreationExpressionSyntax?.ArgumentList?.Arguments;
            if (!args.HasValue || args.Value.Count > 1)
                throw new NotSupportedException();
            
            var arg = Convert(args.Value[0], conversionContext);
            
            if (conversionContext.SemanticModel.GetOperation(objectCreationExpressionSyntax) is IDelegateCreationOperation delCreationOp) {
                return Serialize.NewDelegate(delCreationOp.Type, arg);
            } else {
                var type = conversionContext.SemanticModel.GetTypeInfo(objectCreationExpressionSyntax).ConvertedType!;
                return Serialize.NewDelegate(type, arg);
            }
        }

        /// <summary>
        /// For new[] { 1, 2 }, the semantic model infers int[], so the element type is int and the
        /// two converted elements fill the NewArrayInit array.
        /// </summary>
        XElement ImplicitArrayCreationExpression(ImplicitArrayCreationExpressionSyntax implicitArrayCreationExpressionSyntax, ConversionContext conversionContext)
        {
            var type = (IArrayTypeSymbol)conversionContext.SemanticModel.GetTypeInfo(implicitArrayCreationExpressionSyntax).Type!;

            var elementType = Serialize.Type(type.ElementType);
            var expressions = implicitArrayCreationExpressionSyntax.Initializer.Expressions.Select(e => Convert(e, conversionContext));
            var expressionArray = Serialize.Array(expressions, typeof(System.Linq.Expressions.Expression));

            return new XElement("NewArrayInit", elementType, expressionArray);
        }
        
        /// <summary>
        /// If either operand is a string, + is emitted as a call to string.Concat(object, object),
        /// so "a" + 1 becomes Concat("a", 1). Any other + goes to BinaryOperator along with
        /// op_Addition, the metadata name of a user-defined + operator.
        /// </summary>
        XElement AddExpression(BinaryExpressionSyntax binaryExpressionSyntax, ConversionContext conversionContext)
        {
            var type1 = conversionContext.SemanticModel.GetTypeInfo(binaryExpressionSyntax.Left).Type!;
            var type2 = conversionContext.SemanticModel.GetTypeInfo(binaryExpressionSyntax.Right).Type!;

            if (type1.Is(typeof(string)) || type2.Is(typeof(string))) {
                var types = new[] { Serialize.Type(typeof(object)), Serialize.Type(typeof(object)) };
                // Both of the first two type arguments are string, and the two object parameter
                // types select the Concat(object, object) overload.
                var concatMethod = Serialize.MethodInfo(Serialize.Type(typeof(string)), Serialize.Type(typeof(string)), nameof(string.Concat), types);
                
                var leftOperand = Serialize.Array([
                    Convert(binaryExpressionSyntax.Left, conversionContext),
                    Convert(binaryExpressionSyntax.Right, conversionContext)
                    ], Serialize.Type(typeof(System.Linq.Expressions.Expression)));

                return new XElement("Call", concatMethod, leftOperand);
            } else {
                return BinaryOperator(nameof(Expr.Add), binaryExpressionSyntax, conversionContext, "op_Addition");
            }
        }

        /// <summary>
        /// Subtraction, multiplication and division all follow the same pattern: the Expr node name
        /// plus the metadata name of the matching user-defined operator, both handed to
        /// BinaryOperator.
        /// </summary>
        XElement SubtractExpression(BinaryExpressionSyntax binaryExpressionSyntax, ConversionContext conversionContext)
        {
            return BinaryOperator(nameof(Expr.Subtract), binaryExpressionSyntax, conversionContext, "op_Subtraction");
        }
        
        XElement MultiplyExpression(BinaryExpressionSyntax binaryExpressionSyntax, ConversionContext conversionContext)
        {
            return BinaryOperator(nameof(Expr.Multiply), binaryExpressionSyntax, conversionContext, "op_Multiply");
        }

        XElement DivideExpression(BinaryExpressionSyntax binaryExpressionSyntax, ConversionContext conversionContext)
        {
            return BinaryOperator(nameof(Expr.Divide), binaryExpressionSyntax, conversionContext, "op_Division");
        }

        /// <summary>
        /// Compound assignments are emitted as the node named after the Expr method, holding the
        /// converted left side and a right operand that GetRightOperandForAssignExpression builds
        /// with the left side also in view.
        /// </summary>
        XElement ModuloAssignmentExpression(AssignmentExpressionSyntax assignmentExpressionSyntax, ConversionContext conversionContext)
        {
            return new XElement(nameof(Expr.ModuloAssign), Convert(assignmentExpressionSyntax.Left, conversionContext), GetRightOperandForAssignExpression(assignmentExpressionSyntax.Left, assignmentExpressionSyntax.Right, conversionContext));
        }

        XElement DivideAssignmentExpression(AssignmentExpressionSyntax assignmentExpressionSyntax, ConversionContext conversionContext)
        {
            return new XElement(nameof(Expr.DivideAssign), Convert(assignmentExpressionSyntax.Left, conversionContext), GetRightOperandForAssignExpression(assignmentExpressionSyntax.Left, assignmentExpressionSyntax.Right, conversionContext));
        }

        XElement MultiplyAssignmentExpression(AssignmentExpressionSyntax assignmentExpressionSyntax, ConversionContext conversionContext)
        {
            return new XElement(nameof(Expr.MultiplyAssign), Convert(assignmentExpressionSyntax.Left, conversionContext), GetRightOperandForAssignExpression(assignmentExpressionSyntax.Left, assignmentExpressionSyntax.Right, conversionContext));
        }

        /// <summary>
        /// When the part before the dot binds to a type, as in Math.PI, the access is static and a
        /// null instance element is emitted. Otherwise the instance expression is converted and
        /// becomes the receiver. In both branches MemberInfo serializes the member, and its out
        /// type is not read.
        /// </summary>
        XElement SimpleMemberAccessExpression(MemberAccessExpressionSyntax memberAccessExpressionSyntax, ConversionContext conversionContext)
        {
            var expressionSymbol = conversionContext.SemanticModel.GetSymbolInfo(memberAccessExpressionSyntax.Expression).Symbol;
            var identifierSymbol = conversionContext.SemanticModel.GetSymbolInfo(memberAccessExpressionSyntax.Name).Symbol;

            if (expressionSymbol is ITypeSymbol) // Static call
            {
                var memberTypeSymbol = MemberInfo(identifierSymbol!, out var type, conversionContext);
                return new XElement(nameof(Expr.MakeMemberAccess), Serialize.Null(), memberTypeSymbol);
            } else {
                var propertySymbol = MemberInfo(identifierSymbol!, out var type, conversionContext);
                return new XElement(nameof(Expr.MakeMemberAccess), Convert(memberAccessExpressionSyntax.Expression, conversionContext), propertySymbol);
            }
        }

        /// <summary>
        /// Routes += three ways. An event on the left becomes a subscription. A string on the left
        /// becomes Assign(left, Concat(left, right)), so s += 1 turns into s = string.Concat(s, 1).
        /// Anything else becomes AddAssign.
        /// </summary>
        XElement AddAssignmentExpression(AssignmentExpressionSyntax assignmentExpressionSyntax, ConversionContext conversionContext)
        {
            var symbol = conversionContext.SemanticModel.GetSymbolInfo(assignmentExpressionSyntax.Left).Symbol;
            var leftOperand = Convert(assignmentExpressionSyntax.Left, conversionContext);

            var type1 = conversionContext.SemanticModel.GetTypeInfo(assignmentExpressionSyntax.Left).Type!;
            var type2 = conversionContext.SemanticModel.GetTypeInfo(assignmentExpressionSyntax.Right).Type!;

            // The event check comes before the string check, so an event is never treated as
            // concatenation.
            if (symbol is IEventSymbol ev) {
                return EventSubscriptionAdd(assignmentExpressionSyntax, conversionContext, leftOperand);
            }else if (type1.Is(typeof(string))) {
                var types = new[] { Serialize.Type(typeof(object)), Serialize.Type(typeof(object)) };
                var concatMethod = Serialize.MethodInfo(Serialize.Type(typeof(string)), Serialize.Type(typeof(string)), nameof(string.Concat), types);
                
                var rightOperand = Convert(assignmentExpressionSyntax.Right, conversionContext);
                var operands = Serialize.Array([ leftOperand, rightOperand ], Serialize.Type(typeof(System.Linq.Expressions.Expression)));
                
                var rightOperandConcat = new XElement("Call", concatMethod, operands);
                return new XElement(nameof(Expr.Assign), leftOperand, rightOperandConcat);
            } else {
                var rightOperand = GetRightOperandForAssignExpression(assignmentExpressionSyntax.Left, assignmentExpressionSyntax.Right, conversionContext);
                return new XElement(nameof(Expr.AddAssign), leftOperand, rightOperand);
            }
        }

        /// <summary>
        /// An event on the left becomes an unsubscription. Anything else becomes SubtractAssign
        /// with the right operand prepared as for the other compound assignments.
        /// </summary>
        XElement SubtractAssignmentExpression(AssignmentExpressionSyntax assignmentExpressionSyntax, ConversionContext conversionContext)
        {
            var symbol = conversionContext.SemanticModel.GetSymbolInfo(assignmentExpressionSyntax.Left).Symbol;
            var leftOperand = Convert(assignmentExpressionSyntax.Left, conversionContext);

            if (symbol is IEventSymbol ev) {
                return EventSubscriptionRemove(assignmentExpressionSyntax, conversionContext, leftOperand);
            } else {
                return new XElement(nameof(Expr.SubtractAssign), Convert(assignmentExpressionSyntax.Left, conversionContext), GetRightOperandForAssignExpression(assignmentExpressionSyntax.Left, assignmentExpressionSyntax.Right, conversionContext));
            }
        }

        /// <summary>
        /// A bare default literal has no type in its syntax, so the type is read from the bound
        /// operation. In int x = default, that type is int.
        /// </summary>
        XElement DefaultLiteralExpression(LiteralExpressionSyntax defaultExpressionSyntax, ConversionContext conversionContext)
        {
            var operation = conversionContext.SemanticModel.GetOperation(defaultExpressionSyntax);
            var type = Serialize.Type(operation.Type!);
            return new XElement(nameof(Expr.Default), type);
        }

        XElement TypeOfExpression(TypeOfExpressionSyntax typeOfExpressionSyntax, ConversionContext conversionContext)
        {
            // typeof(T) is emitted as a constant whose value is the serialized type element of T.
            var type = Convert(typeOfExpressionSyntax.Type, conversionContext);
            return Expr.Constant(type);
        }
        
        /// <summary>
        /// Resolves the array type syntax, for example int[], to its type symbol and serializes it.
        /// </summary>
        XElement ArrayType(ArrayTypeSyntax arrayTypeSyntax, ConversionContext conversionContext)
        {
            var type = (conversionContext.SemanticModel.GetTypeInfo(arrayTypeSyntax).Type!);
            return Serialize.Type(type);
        }

        /// <summary>
        /// Each declarator is converted on its own, and all of them are wrapped in one Block. int a
        /// = 1, b = 2; becomes a block of two assignments.
        /// </summary>
        XElement VariableDeclaration(VariableDeclarationSyntax variableDeclaration, ConversionContext conversionContext)
        {
            var declarations = variableDeclaration.Variables.Select(v => Convert(v, conversionContext.SemanticModel)).ToArray();
            return Expr.Block([..declarations]);
        }

        /// <summary>
        /// Only declarators that bind to locals are accepted, and each must have an initializer.
        /// The local is emitted as a parameter carrying its type and name, and is assigned the
        /// converted initializer value.
        /// </summary>
        XElement VariableDeclarator(VariableDeclaratorSyntax variableDeclarator, ConversionContext conversionContext)
        {
            var symbol = conversionContext.SemanticModel.GetDeclaredSymbol(variableDeclarator);
            if (symbol is not ILocalSymbol localSymbol)
                throw new Exception("Unknown variable declarator type " + variableDeclarator);

            var expressionValue = Convert(variableDeclarator.Initializer!.Value, conversionContext);
            var name = Serialize.Parameter(localSymbol.Type, localSymbol.Name);
            return Expr.Assign(name, expressionValue);
        }
    }
}
