/*
 * Converts Roslyn syntax for arrays, loops, try/catch/finally, throw, using, lock, declaration and
 * tuple expressions into XElement trees built with the Expr and Serialize helpers. Every method
 * resolves types and symbols through the SemanticModel carried in ConversionContext and hands
 * child nodes back to Convert, so nested code recurses through these converters. Loop converters
 * create labels with unique names and pass them down through the context, where break and continue
 * statements read them. The using and lock converters lower their statements into blocks of
 * uniquely named temporaries wrapped in try/finally, so nested uses never share a variable name.
 */
using GalveTec.Ide.Infrastructure;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using Microsoft.CodeAnalysis.Operations;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Threading;
using System.Xml.Linq;
using static Microsoft.CodeAnalysis.CSharp.SyntaxKind;
using Type = System.Type;

namespace GalveTec.Ide.Serialization {
    public partial class ExpressionTreeBuilder {
        /// <summary>
        /// A bare initializer such as `int[] a = {1, 2}` has no type of its own, so the element
        /// type comes from the converted target type, here int[] giving int, and each of the two
        /// elements is converted in order.
        /// </summary>
        private XElement ArrayInitializerExpression(InitializerExpressionSyntax initializerExpressionSyntax, ConversionContext conversionContext) {
            var type = conversionContext.SemanticModel.GetTypeInfo(initializerExpressionSyntax).ConvertedType;
            var arrayElementType = type.GetArrayElementType();
            var xExpressions = initializerExpressionSyntax.Expressions.Select(p => Convert(p, conversionContext));

            return Expr.NewArrayInit(arrayElementType, xExpressions);
        }

        /// <summary>
        /// When an initializer is present, any sizes written in the brackets are not used; the
        /// elements come from the initializer alone, and the rank sizes only matter for the bounds
        /// form further down.
        /// </summary>
        private XElement ArrayCreationExpression(ArrayCreationExpressionSyntax arrayCreationExpression, ConversionContext conversionContext) {
            var semanticModel = conversionContext.SemanticModel;
            var arrayType = semanticModel.GetTypeInfo(arrayCreationExpression.Type).Type;

            var elementType = arrayType.GetArrayElementType();
            // `new [] {a, b, c},` style expression
            if (arrayCreationExpression.Initializer != null) {
                var expressions = arrayCreationExpression.Initializer.Expressions;
                var xExpressions = expressions.Select(p => Convert(p, conversionContext));
            
                return Expr.NewArrayInit(elementType, xExpressions);
            }
            // `new multi[dimmensional, array]` style expression
            if (arrayCreationExpression.Type is { } type) {
                // For `new int[2, 3]` there is one rank specifier carrying two sizes; each
                // specifier is handed to ConvertRank and the results become the bounds of
                // NewArrayBounds.
                var xExpressions = type.RankSpecifiers.Select(ConvertRank).ToArray();
                return Expr.NewArrayBounds(elementType, xExpressions);
            }
            
            throw new Exception($"Unsupported array expression: {arrayCreationExpression}") ;
        }

        /// <summary>
        /// Only the argument's expression is converted; its name and any ref, out or in modifier
        /// are dropped.
        /// </summary>
        private XElement Argument(ArgumentSyntax argumentSyntax, ConversionContext conversionContext) {
            return Convert(argumentSyntax.Expression, conversionContext);
        }

        /// <summary>
        /// Parentheses carry no meaning in the tree, so `(a + b)` produces the same element as `a +
        /// b`.
        /// </summary>
        private XElement ParenthesizedExpression(ParenthesizedExpressionSyntax parenthesizedExpressionSyntax, ConversionContext conversionContext) {
            return Convert(parenthesizedExpressionSyntax.Expression, conversionContext);
        }

        /// <summary>
        /// Both parameters are ignored; every `this` becomes the same fixed element.
        /// </summary>
        private XElement This(ThisExpressionSyntax arg1, ConversionContext arg2) {
            return Serialize.This();
        }

        /// <summary>
        /// This is the `.Name` part of `a?.Name`; it has no receiver of its own and relies on the
        /// ConditionalReceiver already placed in the context, while the resolved member type is
        /// discarded.
        /// </summary>
        private XElement MemberBindingExpression(MemberBindingExpressionSyntax node, ConversionContext conversionContext) {
            var symbol = conversionContext.SemanticModel.GetSymbolInfo(node).Symbol;
            ITypeSymbol type;
            return Expr.MakeMemberAccess(
                conversionContext.ConditionalReceiver, 
                MemberInfo(symbol, out type, conversionContext)
            );
        }
        
        
        // Template
        //
        // Expression.For(
        //   LoopContinueLabel,
        //   LoopBreakLabel,
        //   LoopStartLabel,
        //
        //   New[] {
        //     Variable declaration expressions, default: null
        //   },
        //
        //   Condition expression, default: Constant(true)
        //
        //   New[] {
        //     Initializers, default: {}
        //   },
        //
        //   New[] {
        //     Incrementors, default: {}
        //   },
        //
        //   Body
        // )
        
        private XElement ForStatementSyntax(ForStatementSyntax syntax, ConversionContext context) {
            // Unique label names keep nested loops from sharing jump targets; the start label is
            // only handed to Expr.For, while the continue and break labels also go into the body's
            // context.
            var continueLabel = Expr.Label(GetUniqueName("__continue"));
            var breakLabel = Expr.Label(GetUniqueName("__break"));
            var startLabel = Expr.Label(GetUniqueName("__loopStart"));
            
            // For `for (int i = 0, j = 1; ...)` each declarator yields an element; the temporaries
            // reported through out are not needed here and are discarded.
            var variables = syntax.Declaration != null 
                ? SerializeVariableDeclarationSyntax(syntax.Declaration, out var _, context).ToList()
                : new List<XElement>();
            
            // A missing condition, as in `for (;;)`, becomes constant true, so the loop ends only
            // through break or a throw.
            var condition = syntax.Condition != null 
                ? Convert(syntax.Condition, context) 
                : Expr.Constant(true);

            // Select is deferred, so these incrementor and initializer conversions run only when
            // Expr.For enumerates them, which is after the body below has been converted.
            var incrementors = syntax.Incrementors.Select(i => Convert(i, context));
            var initializers = syntax.Initializers.Select(i => Convert(i, context));
            // Only the body gets the loop labels; the condition and incrementors above keep the
            // outer context.
            var body = Convert(syntax.Statement, context.WithContinueLabel(continueLabel).WithBreakLabel(breakLabel));
            
            return Expr.For(continueLabel, breakLabel, startLabel, variables, condition, initializers, incrementors, body);
        }
        
        /// <summary>
        /// Each loop passes its own labels into its body's context, so this picks up the innermost
        /// enclosing loop; outside any loop the label is absent and conversion fails.
        /// </summary>
        private XElement ContinueStatementSyntax(ContinueStatementSyntax continueStatement, ConversionContext conversionContext) {
            if (conversionContext.ContinueLabel == null)
                throw new Exception("Continue label missing from context");
            
            return Expr.Continue(conversionContext.ContinueLabel);
        }
        
        /// <summary>
        /// Same rule as continue: the innermost loop's break label, or an exception when none was
        /// set.
        /// </summary>
        private XElement BreakStatementSyntax(BreakStatementSyntax breakStatement, ConversionContext conversionContext) {
            if (conversionContext.BreakLabel == null)
                throw new Exception("Break label missing from context");
            
            return Expr.Break(conversionContext.BreakLabel);
        }
        
        /// <summary>
        /// Three shapes are handled: try/catch, try/catch/finally and try/finally; note that
        /// TryCatchFinally takes the finally block before the catches.
        /// </summary>
        private XElement TryStatement(TryStatementSyntax tryStatement, ConversionContext conversionContext) {
            var tryBlock = Convert(tryStatement.Block, conversionContext);
            
            if (tryStatement.Catches.Any()) {
                var catches = tryStatement.Catches.Select(c => Convert(c, conversionContext));
                if (tryStatement.Finally != null) {
                    var finallyBlock = Convert(tryStatement.Finally, conversionContext);
                    return Expr.TryCatchFinally(tryBlock, finallyBlock, catches);
                } else {
                    return Expr.TryCatch(tryBlock, catches);
                }
            } else if (tryStatement.Finally != null) {
                var finallyBlock = Convert(tryStatement.Finally, conversionContext);
                return Expr.TryFinally(tryBlock, finallyBlock);
            } else {
                throw new NotImplementedException();
            }
        }
        
        /// <summary>
        /// For `catch (IOException e) when (f)` this yields the exception type, a parameter named
        /// e, the filter and the body; `catch (IOException)` has no identifier and gets a null
        /// parameter.
        /// </summary>
        private XElement CatchClause(CatchClauseSyntax catchClause, ConversionContext conversionContext) {
            var declaration = catchClause.Declaration;
            if (declaration != null) {
                var catchType = conversionContext.SemanticModel.GetTypeInfo(declaration.Type).Type;
                
                // If the declared type cannot be resolved, Exception is used as the caught type.
                var xCatchType = catchType != null ? Serialize.Type(catchType) : Serialize.Type(typeof(Exception));
                
                var hasIdentifier = declaration.Identifier.Kind() != SyntaxKind.None;
                var xNameIdentifier = hasIdentifier ? Serialize.Parameter(catchType, declaration.Identifier.Text) : Serialize.Null();

                var xFilter = catchClause.Filter != null ? Convert(catchClause.Filter, conversionContext) : Serialize.Null();
                var xBody = Convert(catchClause.Block, conversionContext);

                return Expr.MakeCatchBlock(xCatchType, xNameIdentifier, xBody, xFilter);
            } else {
                // A bare `catch { }` catches Exception with no parameter and no filter, and is
                // built directly rather than through MakeCatchBlock.
                var xBody = Convert(catchClause.Block, conversionContext);
                return new XElement("Catch", Serialize.Type(typeof(Exception)), xBody);
            }
        }
        
        /// <summary>
        /// The `when (...)` wrapper is reduced to its condition expression.
        /// </summary>
        private XElement CatchFilterClause(CatchFilterClauseSyntax catchFilterClause, ConversionContext conversionContext) =>
            Convert(catchFilterClause.FilterExpression, conversionContext);

        
        private XElement FinallyClause(FinallyClauseSyntax finallyClause, ConversionContext conversionContext)  =>
            Convert(finallyClause.Block, conversionContext);

        private XElement ThrowStatement(ThrowStatementSyntax throwStatement, ConversionContext conversionContext) {
            // A bare `throw;` inside a catch has no expression, so the Throw element gets a null
            // child, which marks a rethrow.
            var xExpression = throwStatement.Expression != null ? Convert(throwStatement.Expression, conversionContext) : Serialize.Null();
            return new XElement("Throw", xExpression);
        }

        /// <summary>
        /// A throw expression, as in `x ?? throw new E()`, always carries an expression.
        /// </summary>
        private XElement ThrowExpression(ThrowExpressionSyntax throwExpression, ConversionContext conversionContext) =>
            new XElement("Throw", Convert(throwExpression.Expression, conversionContext));


        /// <summary>
        /// Lowers `using` into a block: evaluate the resource into a temporary, copy it into a
        /// separate disposable variable, then run the body in try with a guarded Dispose in
        /// finally.
        /// </summary>
        private XElement UsingStatement(UsingStatementSyntax usingStatement, ConversionContext conversionContext) {
            List<XElement> variables = new List<XElement>();
            
            XElement usingDeclaration;
            XElement usingAssign;
            
            ITypeSymbol type;
            XElement disposable;
            
            if (usingStatement.Declaration != null) {
                var declarations = SerializeVariableDeclarationSyntax(usingStatement.Declaration, out var usingDeclarationTemps, conversionContext).ToArray();
                // `using (A a = x, b = y)` declares two resources and is rejected; exactly one
                // declarator and one temporary are required.
                if (declarations.Length != 1 || usingDeclarationTemps.Count != 1)
                    throw new NotImplementedException("Multiple or zero `using` declarations not supported");

                // The resource type is taken from the initializer's value, not from the declared
                // type, so Dispose is looked up on the type actually produced.
                type = conversionContext.SemanticModel.GetTypeInfo(usingStatement.Declaration.Variables[0].Initializer.Value).Type;
                disposable = Serialize.Parameter(type, "__disposableValue" + GetUniqueId());
                
                variables.AddRange(usingDeclarationTemps);
                variables.Add(disposable);

                usingDeclaration = declarations[0];
                // Dispose is called on this copy, so it targets the value captured when the block
                // was entered.
                usingAssign = Expr.Assign(disposable, usingDeclarationTemps[0]);
            } else if (usingStatement.Expression != null) {
                type = conversionContext.SemanticModel.GetTypeInfo(usingStatement.Expression).Type;
                disposable = Serialize.Parameter(type, "__disposableValue" + GetUniqueId());
                // For `using (expr)` the expression is evaluated once into its own temporary
                // before being copied into the disposable variable.
                var expression = Serialize.Parameter(type, "__usingDeclarationTemp" + GetUniqueId());
                var initExpression = Convert(usingStatement.Expression, conversionContext);
                variables.Add(disposable);
                variables.Add(expression);
                
                usingDeclaration = Expr.Assign(expression, initExpression);
                usingAssign = Expr.Assign(disposable, expression);
            } else {
                throw new NotImplementedException("Using can't have both Declaration and Expression empty");
            }
            
            // The body becomes the try part, so Dispose in finally still runs when the body
            // throws.
            var statement = Convert(usingStatement.Statement, conversionContext);
            
            var callDispose = DisposeCall(type, disposable);

            var block = Expr.TryFinally(statement, callDispose);
            
            return Expr.Block(variables, usingDeclaration, usingAssign, block);
        }
        
        /// <summary>
        /// The Dispose call of a `using`, guarded as the language requires; `using` statements and
        /// using declarations share it.
        /// </summary>
        private XElement DisposeCall(ITypeSymbol type, XElement disposable) {
            XElement checkExpression;
            // Types not known to be value types get a null check before Dispose.
            var isReferenceType = !type.IsValueType;
            var isNullableValueType = type.IsNullable();

            // For a nullable struct such as `S?`, the guard is HasValue, Dispose is called on
            // .Value, and the method search below runs on S instead of Nullable<S>.
            if (isNullableValueType && type is INamedTypeSymbol namedType) {
                var typeArgument = namedType.TypeArguments[0];
                checkExpression = Expr.Property(disposable, type, "HasValue");
                disposable = Expr.Property(disposable, type, "Value");
                type = typeArgument;
            } else {
                // This check is built for every other type but only applied further down when the
                // type is a reference type; a plain struct is disposed without any guard.
                checkExpression = Expr.NotEqual(disposable, Expr.Constant(Serialize.Null()));
            }
            
            // Base types come before the type itself, so an inherited parameterless Dispose is
            // found first. Only zero-parameter overloads qualify, which excludes Dispose(bool).
            // The interfaces come last, so an interface deriving IDisposable or an explicit
            // implementation is disposed through IDisposable.Dispose.
            var disposeMethod = type.GetBaseTypes().Concat(new[]{type}).Concat(type.AllInterfaces).SelectMany(ts => ts.GetMembers("Dispose").OfType<IMethodSymbol>()).FirstOrDefault(m => m.Parameters.Length == 0);
            // A type with no parameterless Dispose anywhere in its bases or interfaces cannot be
            // lowered.
            if (disposeMethod == null)
                throw new InvalidOperationException($"Couldn't find a Dispose method on {type}");
            
            var callDispose = Expr.Call(disposable, disposeMethod);

            if (isReferenceType || isNullableValueType) {
                callDispose = Expr.IfThen(checkExpression, callDispose);
            }

            return callDispose;
        }
        
        private XElement DeclarationExpression(DeclarationExpressionSyntax declarationExpression, ConversionContext conversionContext) {
            // `out var x` arrives as a declaration whose expression is a local reference, `out _`
            // as a discard, and `var (a, b)` as a declaration wrapping a tuple, which falls
            // through to the tuple handling below.
            var operation = conversionContext.SemanticModel.GetOperation(declarationExpression);
            
            if (operation is IDeclarationExpressionOperation declOp) {
                if (declOp.Expression is ILocalReferenceOperation localRef) {
                    return Serialize.Parameter(localRef.Local.Type, localRef.Local.Name);
                }

                if (declOp.Expression is not ITupleOperation) {
                    throw new Exception($"Unknown IDeclarationExpressionOperation {operation}");
                }
            } else if (operation is IDiscardOperation discardOp) {
                // Each discard gets a fresh name, so several `_` in one call do not collide.
                return Serialize.Parameter(discardOp.DiscardSymbol.Type, GetUniqueName("discard"));
            }

            var declarationContext = conversionContext.DeclarationExpressionContext;

            if (declarationContext is DeclarationExpressionContext.SimpleAssign simpleAssign) {
                ITypeSymbol declarationType;
                
                // if a declaration is being resolved within a simple assignment, we can use its type from the `Right` (suitable for local declarations)
                declarationType = conversionContext.SemanticModel.GetTypeInfo(simpleAssign.Right).ConvertedType;
                if (declarationType is not INamedTypeSymbol designationContextType) {
                    throw new NotImplementedException($"designationContextType is {declarationType?.GetType().FullName}");
                }

                var valueTupleType = designationContextType;
                
                var parameter = Serialize.Parameter(valueTupleType, "__designation$" + GetUniqueId(), 1);
                
                var designationContext = new DesignationContext { simpleAssign = simpleAssign };
                // The designation parts are bound against that parameter, and the parameter itself
                // is returned as the assignment target.
                ConvertDesignationDeclaration(declarationExpression.Designation, valueTupleType, parameter, ref designationContext);

                return parameter;
            }
            
            // designation being processed outside of a Simple Assignment (probably a Deconstruction Declaration?)
            var type = conversionContext.SemanticModel.GetTypeInfo(declarationExpression.Designation).ConvertedType as INamedTypeSymbol;
            if (type == null) {
                throw new NotImplementedException("DeclarationExpression with type that is not INamedTypeSymbol is not supported");
            }

            return null;
        }
        
        private XElement TupleExpression(TupleExpressionSyntax tupleExpression, ConversionContext conversionContext) {
            var operation = conversionContext.SemanticModel.GetOperation(tupleExpression);
            
            List<XElement> argumentExpressions = new();
            var valueTuplerTypes = new List<ITypeSymbol>();
            
            foreach (var argument in tupleExpression.Arguments) {
                argumentExpressions.Add(Convert(argument, conversionContext));
                // The converted type is recorded rather than the natural type, so an element that
                // is implicitly converted is typed as its target.
                valueTuplerTypes.Add(conversionContext.SemanticModel.GetTypeInfo(argument.Expression).ConvertedType);
            }

            var tupleType = Serialize.Type(typeof(ValueTuple), valueTuplerTypes.ToArray());


            // When the operation reports a tuple type, its underlying type replaces the one built
            // above; this drops element names, so `(x: 1, y: "a")` becomes ValueTuple<int,
            // string>.
            if (operation is ITupleOperation { Type: INamedTypeSymbol { TupleUnderlyingType: not null } tupleType2 }) {
                tupleType = Serialize.Type(tupleType2.TupleUnderlyingType);
            }

            // The constructor is looked up with the element types as its parameter types, one per
            // argument.
            var constructor = Serialize.ConstructorInfo(tupleType, valueTuplerTypes.Select(Serialize.Type));
            return Expr.New(constructor, argumentExpressions);
        }
        
        /// <summary>
        /// Lowers `lock (e) body` to: evaluate e once into an object temporary, set the taken flag
        /// to false, then try { Monitor.Enter(obj, taken); body } finally { if taken,
        /// Monitor.Exit(obj) }.
        /// </summary>
        private XElement LockStatement(LockStatementSyntax lockStatement, ConversionContext conversionContext) {
            var lockExpression = lockStatement.Expression;
            var bodyStatement = lockStatement.Statement;
            
            var lockObj = Serialize.Parameter(typeof(object), "__lockObj$" + GetUniqueId());
            var lockWasTaken = Serialize.Parameter(typeof(bool), "__lockWasTaken$" + GetUniqueId());
            
            var monitorType = Serialize.Type(typeof(Monitor));
            var returnType = Serialize.Type(typeof(void));
    
            var monitorEnter = Serialize.MethodInfo(monitorType, returnType, "Enter", new[] { Serialize.Type(typeof(object)), Serialize.Type(typeof(bool)) });
            var monitorExit = Serialize.MethodInfo(monitorType, returnType, "Exit", new[] { Serialize.Type(typeof(object)) });
            
            return Expr.Block(
                new[] { lockObj, lockWasTaken },
                Expr.Assign(lockObj, Convert(lockExpression, conversionContext)),
                Expr.Assign(lockWasTaken, Expr.Constant(false)),
                Expr.TryFinally(
                    Expr.Block(
                        Expr.Call(Serialize.Null(), monitorEnter, Serialize.Array(new[] { lockObj, lockWasTaken }, typeof(object))),
                        Convert(bodyStatement, conversionContext)
                    ), 
                    Expr.IfThen(
                        Expr.Equal(lockWasTaken, Expr.Constant(true)), 
                        Expr.Call(Serialize.Null(), monitorExit, Serialize.Array(lockObj, typeof(object)))
                    )
                )
            );
        }
        
        private XElement WhileStatement(WhileStatementSyntax whileStatement, ConversionContext conversionContext) {
            // Condition and body share one context holding both labels.
            var continueLabel = Expr.Label(GetUniqueName("continue"));
            var breakLabel = Expr.Label(GetUniqueName("break"));

            var loopContext = conversionContext.WithBreakLabel(breakLabel).WithContinueLabel(continueLabel);
            return Expr.While(
                Convert(whileStatement.Condition, loopContext),
                Convert(whileStatement.Statement, loopContext),
                breakLabel,
                continueLabel
            );
        }

        private XElement DoStatement(DoStatementSyntax doStatement, ConversionContext conversionContext) {
            // Same label scheme as the while loop; the condition and the body are both converted
            // with the loop's labels.
            var continueLabel = Expr.Label(GetUniqueName("continue"));
            var breakLabel = Expr.Label(GetUniqueName("break"));

            var loopContext = conversionContext.WithBreakLabel(breakLabel).WithContinueLabel(continueLabel);
            return Expr.Do(
                Convert(doStatement.Condition, loopContext),
                Convert(doStatement.Statement, loopContext),
                breakLabel,
                continueLabel
            );
        }
        
        private XElement ForEachStatement(ForEachStatementSyntax foreachStatement, ConversionContext conversionContext) {
            // All enumeration members come from Roslyn's ForEachStatementInfo, so pattern-based
            // GetEnumerator and MoveNext are handled the same way as IEnumerable.
            var info = conversionContext.SemanticModel.GetForEachStatementInfo(foreachStatement);
            
            // With `var` the type syntax resolves to the inferred element type, and the loop
            // variable becomes a parameter with the identifier's name.
            var iteratorType = conversionContext.SemanticModel.GetTypeInfo(foreachStatement.Type).Type;
            var breakLabel = Expr.Label(GetUniqueName("break"));
            var continueLabel = Expr.Label(GetUniqueName("continue"));
            
            var enumerable = Convert(foreachStatement.Expression, conversionContext);
            var parameter = Serialize.Parameter(iteratorType, foreachStatement.Identifier.ValueText);
            var body = Convert(foreachStatement.Statement, conversionContext.WithBreakLabel(breakLabel).WithContinueLabel(continueLabel));

            var getEnumeratorMethod = Serialize.MethodInfo(info.GetEnumeratorMethod);
            var moveNextMethod = Serialize.MethodInfo(info.MoveNextMethod);

            // The type reported through out is not used; the declared iterator type is passed
            // instead.
            var currentGetter = MemberInfo(info.CurrentProperty, out var currentType, conversionContext);
            var currentType2 = Serialize.Type(iteratorType);
            
            // An enumerator with no Dispose method gets a null value here instead of a MethodInfo.
            var disposeMethod = info.DisposeMethod != null ? Serialize.MethodInfo(info.DisposeMethod) : Serialize.Value(null);

            // Both conversions are passed in their string form rather than as structured data.
            var currentConversion = Serialize.S(info.CurrentConversion.ToString());
            var elementConversion = Serialize.S(info.ElementConversion.ToString());
            
            return Expr.Foreach(breakLabel, continueLabel, enumerable, parameter, body, getEnumeratorMethod,
                moveNextMethod, currentGetter, currentType2, disposeMethod, currentConversion, elementConversion);
        }
    }
}
