/*
 * Converts C# syntax into XML elements that describe an expression tree, with one method for each
 * kind of syntax node. Each method takes the node and a ConversionContext, converts its sub-nodes
 * through Convert or ConvertTo, and builds its result with Expr and Serialize. The context's
 * SemanticModel resolves symbols, types and constants. Locals, discards and conditional receivers
 * become parameter elements, named after the variable or by GetUniqueName. A block declares its
 * locals and local function variables and assigns the local functions before its other statements
 * run. The context also carries state for a single expression: the receiver of a `?.` and a
 * collector for deconstruction assignments.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using GalveTec.Ide.Infrastructure;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using Microsoft.CodeAnalysis.Operations;

namespace GalveTec.Ide.Serialization
{
    public partial class ExpressionTreeBuilder
    {
        /// <summary>
        /// Declares the locals of this block, outside nested blocks, lambdas and local functions,
        /// and the block's local functions, which are assigned first so that they can be called
        /// before their declaration, as in C#.
        /// </summary>
        XElement Block(BlockSyntax block, ConversionContext conversionContext)
        {
            var semanticModel = conversionContext.SemanticModel;
            // The predicate lets the walk enter the block itself but not a nested block, lambda or
            // local function. Statements without a block of their own, such as a for initializer
            // or an if condition, are still entered. VariableDeclaratorSyntax covers `int x = 1`.
            // SingleVariableDesignationSyntax covers `out var x`, `is int y` and each name in `var
            // (a, b)`. OfType drops null symbols and anything that isn't a local.
            var locals = block.DescendantNodes(n => n == block || !(n is BlockSyntax || n is AnonymousFunctionExpressionSyntax || n is LocalFunctionStatementSyntax))
                .Where(n => n is VariableDeclaratorSyntax || n is SingleVariableDesignationSyntax)
                .Select(n => semanticModel.GetDeclaredSymbol(n)).OfType<ILocalSymbol>()
                .Select(l => Serialize.Parameter(l.Type, l.Name));
            // Only local functions that are direct statements of this block; one inside a nested
            // block is declared when that block is converted.
            var localFunctions = block.Statements.OfType<LocalFunctionStatementSyntax>()
                .Select(f => LocalFunctionVariable((IMethodSymbol)semanticModel.GetDeclaredSymbol(f)));
            // OrderBy is a stable sort, so local functions move to the front in their own order
            // and the rest keep theirs: statements a, `void F() {...}`, b, `void G() {...}` are
            // converted as F, G, a, b.
            var statements = Statements(block.Statements.OrderBy(s => s is LocalFunctionStatementSyntax ? 0 : 1).ToList(), conversionContext);

            // The variables are the locals first, then the local function variables; the
            // statements may end in the try/finally that Statements builds for a using
            // declaration.
            return Expr.Block(locals.Concat(localFunctions).ToArray(), statements);
        }

        /// <summary>
        /// The statements after a using declaration, `using var s = ...;`, run in a try whose
        /// finally disposes its variables, latest first.
        /// </summary>
        XElement[] Statements(IReadOnlyList<StatementSyntax> statements, ConversionContext conversionContext)
        {
            var converted = new List<XElement>();
            for (var i = 0; i < statements.Count; i++)
            {
                converted.Add(Convert(statements[i], conversionContext));
                // A declaration without `using` has a None token with RawKind 0, so only `using
                // var x = ...;` matches. The declaration was already added above, before the try,
                // so its variables are assigned before the guarded statements run.
                if (statements[i] is LocalDeclarationStatementSyntax { UsingKeyword.RawKind: not 0 } usingDeclaration)
                {
                    // Reversed so later declarators are disposed first: `using var a = A(), b =
                    // B();` disposes b, then a.
                    var dispose = usingDeclaration.Declaration.Variables.Reverse()
                        .Select(v => (ILocalSymbol)conversionContext.SemanticModel.GetDeclaredSymbol(v))
                        .Select(local => DisposeCall(local.Type, Serialize.Parameter(local.Type, local.Name)));
                    // The rest is converted recursively, so a second using declaration nests its
                    // own try inside this one. `using var a = ...; using var b = ...; Work();`
                    // becomes try { b's declaration; try { Work } finally { dispose b } } finally
                    // { dispose a }, so b is disposed before a.
                    var rest = Statements(statements.Skip(i + 1).ToList(), conversionContext);
                    // When the using declaration is the last statement, rest is empty and the try
                    // body gets one empty expression instead of no expressions.
                    converted.Add(Expr.TryFinally(Expr.Block(rest.DefaultIfEmpty(Expr.Empty()).ToArray()), Expr.Block(dispose.ToArray())));
                    // The remaining statements now sit inside the try, so the loop stops rather
                    // than convert them twice.
                    break;
                }
            }
            // Without a using declaration this holds one element per statement; with one, it ends
            // at the try/finally.
            return converted.ToArray();
        }

        /// <summary>
        /// The conversion is chosen by the symbol the identifier binds to, not by its syntax.
        /// </summary>
        XElement IdentifierName(IdentifierNameSyntax identifierName, ConversionContext conversionContext)
        {
            // A failed or ambiguous binding leaves Symbol null, which falls to the default case
            // and is reported as binding to "nothing".
            var symbol = conversionContext.SemanticModel.GetSymbolInfo(identifierName).Symbol;
            switch (symbol)
            {
                case ILocalSymbol local:
                    // Same type and name as the declaration Block makes, so each use refers to
                    // that declaration.
                    return Serialize.Parameter(local.Type, local.Name);
                case IParameterSymbol parameter:
                    // Parameters are built from their symbol rather than from a type and a name.
                    return Serialize.Parameter(parameter);
                case IMethodSymbol { MethodKind: MethodKind.LocalFunction } localFunction:
                    // Every local function reference, whether a call target or a method group,
                    // gives its variable; this case comes before the method group cases so that
                    // local functions never reach them.
                    return LocalFunctionVariable(localFunction);
                // A method group converted to a delegate, `Func<int, int> f = Twice`, comes out as
                // `new Func<int, int>(Twice)` does.
                case IMethodSymbol methodGroup when conversionContext.SemanticModel.GetOperation(identifierName)?.Parent is IDelegateCreationOperation { IsImplicit: true } creation:
                    return Serialize.NewDelegate(creation.Type, Serialize.MethodInfo(methodGroup));
                // An explicit `new Func<int, int>(Twice)` is a delegate creation that isn't
                // implicit, so its Twice falls through to here and gives only the MethodInfo.
                case IMethodSymbol methodGroup:
                    return Serialize.MethodInfo(methodGroup);
                // Each discard, `_ = F()` or `F(out _)`, gets a fresh temporary.
                case IDiscardSymbol discard:
                    return Serialize.Parameter(discard.Type, GetUniqueName("discard"));
                case ITypeSymbol type:
                    // An identifier that names a type becomes that type's element.
                    return Serialize.Type(type);
                case IFieldSymbol or IPropertySymbol or IEventSymbol:
                    // A field, property or event named without a receiver, such as `count` inside
                    // an instance member; Receiver supplies the receiver the syntax leaves out,
                    // and MemberInfo's out value isn't needed.
                    return Expr.MakeMemberAccess(Receiver(identifierName, symbol, conversionContext), MemberInfo(symbol, out _, conversionContext));
                default:
                    // Anything else, such as a namespace, a label or no symbol at all, is
                    // unsupported; the message names the symbol kind, or "nothing".
                    throw new NotSupportedException($"Identifier {identifierName} binds to {symbol?.Kind.ToString() ?? "nothing"}");
            }
        }

        /// <summary>
        /// These three type syntaxes are all converted through TypeName, which keeps only the
        /// second item of GetNodeType's result.
        /// </summary>
        XElement QualifiedName(QualifiedNameSyntax qualifiedName, ConversionContext conversionContext) => TypeName(qualifiedName, conversionContext);

        XElement PredefinedType(PredefinedTypeSyntax predefinedType, ConversionContext conversionContext) => TypeName(predefinedType, conversionContext);

        XElement NullableType(NullableTypeSyntax nullableType, ConversionContext conversionContext) => TypeName(nullableType, conversionContext);

        XElement TypeName(TypeSyntax typeSyntax, ConversionContext conversionContext) => GetNodeType(typeSyntax, conversionContext).Item2;

        XElement ConditionExpression(ConditionalExpressionSyntax conditional, ConversionContext conversionContext)
        {
            // Both branches are converted to the type of the whole conditional: `flag ? 1 : 2.5`
            // has type double, so the int 1 is converted to double.
            var type = conversionContext.SemanticModel.GetTypeInfo(conditional).Type;
            return Expr.Condition(
                Convert(conditional.Condition, conversionContext),
                ConvertTo(conditional.WhenTrue, type, conversionContext),
                ConvertTo(conditional.WhenFalse, type, conversionContext),
                Serialize.Type(type));
        }

        /// <summary>
        /// A delegate or local function is invoked; an extension method is called statically with
        /// its receiver as the first argument; any other method is called on its receiver.
        /// </summary>
        XElement InvocationExpression(InvocationExpressionSyntax invocation, ConversionContext conversionContext)
        {
            var semanticModel = conversionContext.SemanticModel;
            // nameof(...) is a constant.
            var constant = semanticModel.GetConstantValue(invocation);
            // Any invocation with a constant value returns here, before the call's method is
            // looked up.
            if (constant.HasValue)
                return Expr.Constant(constant.Value);

            var method = (IMethodSymbol)semanticModel.GetSymbolInfo(invocation).Symbol;
            // Every case below shares this array, built by ArgumentArray from the target's
            // parameters and the arguments converted in the current context.
            var arguments = Serialize.ArgumentArray(method.Parameters, invocation.ArgumentList, method, node => Convert(node, conversionContext));
            switch (method.MethodKind)
            {
                case MethodKind.DelegateInvoke:
                    // `d(x)` converts d itself, `d.Invoke(x)` and `d?.Invoke(x)` reach d as the receiver.
                    var target = semanticModel.GetSymbolInfo(invocation.Expression).Symbol is IMethodSymbol
                        ? Receiver(invocation.Expression, method, conversionContext)
                        : Convert(invocation.Expression, conversionContext);
                    return Expr.Invoke(target, arguments);
                case MethodKind.LocalFunction:
                    // A local function is invoked through the variable that Block declares and
                    // LocalFunctionStatement assigns, not called as a method.
                    return Expr.Invoke(LocalFunctionVariable(method), arguments);
                case MethodKind.ReducedExtension:
                    // In `xs.Select(f)` the receiver xs becomes the static method's first
                    // argument.
                    var receiver = Receiver(invocation.Expression, method, conversionContext);
                    // The array starts with the receiver and continues with the elements of
                    // arguments from the second one on; it is typed as an object array.
                    var allArguments = Serialize.Array(new[] { receiver }.Concat(arguments.Elements().Skip(1)), typeof(object));
                    // GetConstructedReducedFrom gives the static method with the same type
                    // arguments, so `xs.Select(f)` calls Enumerable.Select<T, R>(xs, f); the
                    // instance is null because that method is static.
                    return Expr.Call(Serialize.Null(), method.GetConstructedReducedFrom(), allArguments);
                default:
                    // Ordinary instance and static calls take their receiver from Receiver.
                    return Expr.Call(Receiver(invocation.Expression, method, conversionContext), method, arguments);
            }
        }

        XElement CastExpression(CastExpressionSyntax cast, ConversionContext conversionContext) =>
            Expr.Convert(Convert(cast.Expression, conversionContext), TypeName(cast.Type, conversionContext));

        /// <summary>
        /// Each binary operator passes the name of its Expr method, taken with nameof, and the CLR
        /// name of the matching user-defined operator method.
        /// </summary>
        XElement LeftShiftExpression(BinaryExpressionSyntax syntax, ConversionContext conversionContext) => BinaryOperator(nameof(Expr.LeftShift), syntax, conversionContext, "op_LeftShift");
        XElement RightShiftExpression(BinaryExpressionSyntax syntax, ConversionContext conversionContext) => BinaryOperator(nameof(Expr.RightShift), syntax, conversionContext, "op_RightShift");
        /// <summary>
        /// `||` and `&amp;&amp;` name op_BitwiseOr and op_BitwiseAnd because C# can't overload the
        /// short-circuit operators. A user-defined `||` or `&amp;&amp;` goes through the type's `|`
        /// or `&amp;` together with its true or false operator.
        /// </summary>
        XElement LogicalOrExpression(BinaryExpressionSyntax syntax, ConversionContext conversionContext) => BinaryOperator(nameof(Expr.OrElse), syntax, conversionContext, "op_BitwiseOr");
        XElement LogicalAndExpression(BinaryExpressionSyntax syntax, ConversionContext conversionContext) => BinaryOperator(nameof(Expr.AndAlso), syntax, conversionContext, "op_BitwiseAnd");
        XElement EqualsExpression(BinaryExpressionSyntax syntax, ConversionContext conversionContext) => BinaryOperator(nameof(Expr.Equal), syntax, conversionContext, "op_Equality");
        XElement NotEqualsExpression(BinaryExpressionSyntax syntax, ConversionContext conversionContext) => BinaryOperator(nameof(Expr.NotEqual), syntax, conversionContext, "op_Inequality");
        XElement LessThanOrEqualExpression(BinaryExpressionSyntax syntax, ConversionContext conversionContext) => BinaryOperator(nameof(Expr.LessThanOrEqual), syntax, conversionContext, "op_LessThanOrEqual");
        XElement LessThanExpression(BinaryExpressionSyntax syntax, ConversionContext conversionContext) => BinaryOperator(nameof(Expr.LessThan), syntax, conversionContext, "op_LessThan");
        XElement GreaterThanExpression(BinaryExpressionSyntax syntax, ConversionContext conversionContext) => BinaryOperator(nameof(Expr.GreaterThan), syntax, conversionContext, "op_GreaterThan");
        XElement GreaterThanOrEqualExpression(BinaryExpressionSyntax syntax, ConversionContext conversionContext) => BinaryOperator(nameof(Expr.GreaterThanOrEqual), syntax, conversionContext, "op_GreaterThanOrEqual");
        XElement BitwiseOrExpression(BinaryExpressionSyntax syntax, ConversionContext conversionContext) => BinaryOperator(nameof(Expr.Or), syntax, conversionContext, "op_BitwiseOr");
        XElement BitwiseAndExpression(BinaryExpressionSyntax syntax, ConversionContext conversionContext) => BinaryOperator(nameof(Expr.And), syntax, conversionContext, "op_BitwiseAnd");
        XElement ExclusiveOr(BinaryExpressionSyntax syntax, ConversionContext conversionContext) => BinaryOperator(nameof(Expr.ExclusiveOr), syntax, conversionContext, "op_ExclusiveOr");
        XElement ModuloExpression(BinaryExpressionSyntax syntax, ConversionContext conversionContext) => BinaryOperator(nameof(Expr.Modulo), syntax, conversionContext, "op_Modulus");

        /// <summary>
        /// Only the plain `x is T` form is a BinaryExpressionSyntax, with a type on its right; `x
        /// is T t` and other patterns use different syntax, so the cast holds here.
        /// </summary>
        XElement IsExpression(BinaryExpressionSyntax syntax, ConversionContext conversionContext) =>
            Expr.TypeIs(Convert(syntax.Left, conversionContext), TypeName((TypeSyntax)syntax.Right, conversionContext));

        /// <summary>
        /// `x as T` also has a type on its right, and the result is null when x isn't a T.
        /// </summary>
        XElement AsExpression(BinaryExpressionSyntax syntax, ConversionContext conversionContext) =>
            Expr.TypeAs(Convert(syntax.Left, conversionContext), TypeName((TypeSyntax)syntax.Right, conversionContext));

        /// <summary>
        /// The right side is converted to the type of the whole `??`: with `long? a`, `a ?? 1` has
        /// type long, so the int literal 1 is converted to long.
        /// </summary>
        XElement CoalesceExpression(BinaryExpressionSyntax syntax, ConversionContext conversionContext) =>
            Expr.Coalesce(Convert(syntax.Left, conversionContext), ConvertTo(syntax.Right, conversionContext.SemanticModel.GetTypeInfo(syntax).Type, conversionContext));

        /// <summary>
        /// `a?.B`: a is evaluated once into a temporary, which MemberBindingExpression reads as the
        /// context's conditional receiver; a null a gives the default of the result type.
        /// </summary>
        XElement ConditionalAccessExpression(ConditionalAccessExpressionSyntax conditionalAccess, ConversionContext conversionContext)
        {
            var semanticModel = conversionContext.SemanticModel;
            var receiverType = semanticModel.GetTypeInfo(conditionalAccess.Expression).Type;
            // GetUniqueName keeps nested accesses apart, so in `a?.b?.c` the outer and inner
            // accesses each get their own temporary.
            var receiver = Serialize.Parameter(receiverType, GetUniqueName("conditionalReceiver"));
            // A nullable value type is tested on HasValue and its member is reached on Value.
            var isNullable = receiverType.IsNullable();
            // WhenNotNull is converted with the receiver placed in the context; for `int? n`,
            // `n?.ToString()` reads the member on n.Value.
            var whenNotNull = Convert(conditionalAccess.WhenNotNull, conversionContext.WithConditionalReceiver(isNullable ? Expr.Property(receiver, receiverType, "Value") : receiver));
            var notNull = isNullable ? Expr.Property(receiver, receiverType, "HasValue") : Expr.NotEqual(receiver, Expr.Constant(Serialize.Null()));
            // The type of the whole access can differ from WhenNotNull's: with `string s`,
            // `s.Length` is int but `s?.Length` is int?.
            var type = semanticModel.GetTypeInfo(conditionalAccess).Type;

            // A void result, such as `handler?.Invoke()`, has no value to default to, so it
            // becomes a plain if-then.
            var access = type.SpecialType == SpecialType.System_Void
                ? Expr.IfThen(notNull, whenNotNull)
                : Expr.Condition(notNull, Cast(whenNotNull, semanticModel.GetTypeInfo(conditionalAccess.WhenNotNull).Type, type), Expr.Default(Serialize.Type(type)), Serialize.Type(type));
            // The receiver is assigned before the access runs, so a is evaluated once even though
            // both the test and the member read it.
            return Expr.Block(new[] { receiver }, Expr.Assign(receiver, Convert(conditionalAccess.Expression, conversionContext)), access);
        }

        /// <summary>
        /// `var (a, b) = right` assigns right to a temporary and each variable from its part of it.
        /// </summary>
        XElement SimpleAssignmentExpression(AssignmentExpressionSyntax assignment, ConversionContext conversionContext)
        {
            if (assignment.Left is DeclarationExpressionSyntax)
            {
                // The left side's conversion receives simpleAssign through the context, and its
                // ReturnedAssignments are read only afterwards, so the left side must be converted
                // first.
                var simpleAssign = new DeclarationExpressionContext.SimpleAssign { Right = assignment.Right };
                var temporary = Convert(assignment.Left, conversionContext.WithDeclarationExpressionContext(simpleAssign));
                // For `var (a, b) = (1, 2)` the temporary gets (1, 2) first, then the assignments
                // for a and b follow in the order they were returned.
                var statements = new[] { Expr.Assign(temporary, Convert(assignment.Right, conversionContext)) }.Concat(simpleAssign.ReturnedAssignments);
                // Only the temporary is declared here; a and b are single variable designations,
                // which Block already declares.
                return Expr.Block(new[] { temporary }, statements.ToArray());
            }

            // Any other left side is converted as the target, and the right side comes from
            // GetRightOperandForAssignExpression, which the and, or and xor assignments below also
            // use.
            return Expr.Assign(Convert(assignment.Left, conversionContext), GetRightOperandForAssignExpression(assignment.Left, assignment.Right, conversionContext));
        }

        XElement AndAssignmentExpression(AssignmentExpressionSyntax syntax, ConversionContext conversionContext) =>
            Expr.AndAssign(Convert(syntax.Left, conversionContext), GetRightOperandForAssignExpression(syntax.Left, syntax.Right, conversionContext));
        XElement ExclusiveOrAssignmentExpression(AssignmentExpressionSyntax syntax, ConversionContext conversionContext) =>
            Expr.ExclusiveOrAssign(Convert(syntax.Left, conversionContext), GetRightOperandForAssignExpression(syntax.Left, syntax.Right, conversionContext));
        XElement OrAssignmentExpression(AssignmentExpressionSyntax syntax, ConversionContext conversionContext) =>
            Expr.OrAssign(Convert(syntax.Left, conversionContext), GetRightOperandForAssignExpression(syntax.Left, syntax.Right, conversionContext));
        // A shift count stays an int.
        XElement LeftShiftAssignmentExpression(AssignmentExpressionSyntax syntax, ConversionContext conversionContext) =>
            Expr.LeftShiftAssign(Convert(syntax.Left, conversionContext), Convert(syntax.Right, conversionContext));
        XElement RightShiftAssignmentExpression(AssignmentExpressionSyntax syntax, ConversionContext conversionContext) =>
            Expr.RightShiftAssign(Convert(syntax.Left, conversionContext), Convert(syntax.Right, conversionContext));

        XElement UnaryPlusExpression(PrefixUnaryExpressionSyntax syntax, ConversionContext conversionContext) => Expr.UnaryPlus(Convert(syntax.Operand, conversionContext));
        XElement UnaryMinusExpression(PrefixUnaryExpressionSyntax syntax, ConversionContext conversionContext) => Expr.Negate(Convert(syntax.Operand, conversionContext));
        XElement LogicalNotExpression(PrefixUnaryExpressionSyntax syntax, ConversionContext conversionContext) => Expr.Not(Convert(syntax.Operand, conversionContext));
        /// <summary>
        /// Increments and decrements assign back to their operand; in C# `++x` yields the new value
        /// and `x++` the old one.
        /// </summary>
        XElement PreIncrementExpression(PrefixUnaryExpressionSyntax syntax, ConversionContext conversionContext) => Expr.PreIncrementAssign(Convert(syntax.Operand, conversionContext));
        XElement PreDecrementExpression(PrefixUnaryExpressionSyntax syntax, ConversionContext conversionContext) => Expr.PreDecrementAssign(Convert(syntax.Operand, conversionContext));
        XElement PostIncrementExpression(PostfixUnaryExpressionSyntax syntax, ConversionContext conversionContext) => Expr.PostIncrementAssign(Convert(syntax.Operand, conversionContext));
        XElement PostDecrementExpression(PostfixUnaryExpressionSyntax syntax, ConversionContext conversionContext) => Expr.PostDecrementAssign(Convert(syntax.Operand, conversionContext));

        /// <summary>
        /// Token.Value already has the literal's type (`1L` is a long, `1.5f` a float, `'a'` a
        /// char), so no conversion is added.
        /// </summary>
        XElement NumericLiteralExpression(LiteralExpressionSyntax literal, ConversionContext conversionContext) => Expr.Constant(literal.Token.Value);
        XElement StringLiteralExpression(LiteralExpressionSyntax literal, ConversionContext conversionContext) => Expr.Constant(literal.Token.Value);
        XElement CharacterLiteralExpression(LiteralExpressionSyntax literal, ConversionContext conversionContext) => Expr.Constant(literal.Token.Value);
        XElement TrueLiteralExpression(LiteralExpressionSyntax literal, ConversionContext conversionContext) => Expr.Constant(true);
        XElement FalseLiteralExpression(LiteralExpressionSyntax literal, ConversionContext conversionContext) => Expr.Constant(false);
        /// <summary>
        /// null has no type of its own, so Serialize.Null() is passed as the constant.
        /// </summary>
        XElement NullLiteralExpression(LiteralExpressionSyntax literal, ConversionContext conversionContext) => Expr.Constant(Serialize.Null());

        XElement DefaultExpression(DefaultExpressionSyntax defaultExpression, ConversionContext conversionContext) =>
            Expr.Default(TypeName(defaultExpression.Type, conversionContext));

        /// <summary>
        /// Inside a block, the variables themselves are declared by Block, which collects their
        /// declarators.
        /// </summary>
        XElement LocalDeclarationStatement(LocalDeclarationStatementSyntax declaration, ConversionContext conversionContext) =>
            Expr.Block(SerializeVariableDeclarationSyntax(declaration.Declaration, out _, conversionContext).ToArray());

        XElement EqualsValueClause(EqualsValueClauseSyntax clause, ConversionContext conversionContext) =>
            ConvertTo(clause.Value, conversionContext.SemanticModel.GetTypeInfo(clause.Value).ConvertedType, conversionContext);

        XElement ExpressionStatement(ExpressionStatementSyntax statement, ConversionContext conversionContext) => Convert(statement.Expression, conversionContext);

        XElement EmptyStatement(EmptyStatementSyntax statement, ConversionContext conversionContext) => Expr.Empty();

        XElement ReturnStatement(ReturnStatementSyntax statement, ConversionContext conversionContext) =>
            Expr.Return(statement.Expression != null ? Convert(statement.Expression, conversionContext) : null);

        XElement IfStatement(IfStatementSyntax statement, ConversionContext conversionContext)
        {
            var condition = Convert(statement.Condition, conversionContext);
            var then = Convert(statement.Statement, conversionContext);
            // An else-if chain converts recursively, since the else clause holds another if
            // statement.
            return statement.Else != null
                ? Expr.IfThenElse(condition, then, Convert(statement.Else, conversionContext))
                : Expr.IfThen(condition, then);
        }

        XElement ElseClause(ElseClauseSyntax elseClause, ConversionContext conversionContext) => Convert(elseClause.Statement, conversionContext);

        /// <summary>
        /// Assigns the function, as a lambda, to its variable, which the enclosing block declares.
        /// </summary>
        XElement LocalFunctionStatement(LocalFunctionStatementSyntax localFunction, ConversionContext conversionContext)
        {
            var function = (IMethodSymbol)conversionContext.SemanticModel.GetDeclaredSymbol(localFunction);
            // An expression-bodied function such as `int Twice(int x) => x * 2;` has no Body and
            // is converted from its arrow clause.
            var body = localFunction.Body != null ? Convert(localFunction.Body, conversionContext) : Convert(localFunction.ExpressionBody, conversionContext);
            // The lambda carries the parameter array, the body, the declared return type and
            // whether the function is async.
            var lambda = Expr.Lambda(Convert(localFunction.ParameterList, conversionContext), body, Serialize.Type(function.ReturnType), Serialize.Value(function.IsAsync));
            // The function is assigned, not declared: its variable comes from Block, which also
            // moves this statement ahead of the others.
            return Expr.Assign(LocalFunctionVariable(function), lambda);
        }

        /// <summary>
        /// Only top-level statements are converted; type and namespace declarations in the
        /// compilation unit are left out.
        /// </summary>
        XElement CompilationUnit(CompilationUnitSyntax compilationUnit, ConversionContext conversionContext) =>
            Expr.Block(compilationUnit.Members.OfType<GlobalStatementSyntax>().Select(g => Convert(g.Statement, conversionContext)).ToArray());

        XElement MethodDeclaration(MethodDeclarationSyntax method, ConversionContext conversionContext) => MethodLambda(method, conversionContext);

        /// <summary>
        /// The converted parameters are collected into an array typed as ParameterExpression.
        /// </summary>
        XElement ParameterList(ParameterListSyntax parameterList, ConversionContext conversionContext) =>
            Serialize.Array(parameterList.Parameters.Select(p => Convert(p, conversionContext)), typeof(System.Linq.Expressions.ParameterExpression));

        /// <summary>
        /// A declared parameter goes through the same Serialize.Parameter overload that
        /// IdentifierName uses for a reference to it.
        /// </summary>
        XElement Parameter(ParameterSyntax parameter, ConversionContext conversionContext) =>
            Serialize.Parameter(conversionContext.SemanticModel.GetDeclaredSymbol(parameter));

        XElement ArrowExpressionClause(ArrowExpressionClauseSyntax arrow, ConversionContext conversionContext) => Convert(arrow.Expression, conversionContext);

        /// <summary>
        /// Each name in `var (a, b)` is converted in order into an array typed as
        /// ParameterExpression.
        /// </summary>
        XElement ParenthesizedVariableDesignation(ParenthesizedVariableDesignationSyntax designation, ConversionContext conversionContext) =>
            Serialize.Array(designation.Variables.Select(v => Convert(v, conversionContext)), typeof(System.Linq.Expressions.ParameterExpression));
    }
}
