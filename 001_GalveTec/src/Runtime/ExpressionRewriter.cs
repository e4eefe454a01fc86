/*
 * Applies a caller-supplied function to the direct children of one expression node and rebuilds
 * the node from the results. It covers the standard LINQ node kinds and this runtime's own await,
 * foreach, for, is-pattern and async-return nodes. Traverse does not descend by itself: deeper
 * rewriting happens only when the callback calls Traverse for the nodes it keeps, as the
 * pattern-matching and loop rewriters do. A state value is passed unchanged to every callback
 * call, and node kinds not handled raise NotSupportedException.
 */
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.Linq;
using System.Linq.Expressions;
using GalveTec.Runtime.Expressions;

namespace GalveTec.Runtime
{
    public class ExpressionRewriter
    {
        /// <summary>
        /// Stateless form: the callback is wrapped to ignore the state argument, with TState set to
        /// object and null passed as the state.
        /// </summary>
        public static Expression Traverse(
            Expression expr,
            Func<Expression, Expression> rewrite)
        {
            return Traverse<object>(expr, (b, _) => rewrite(b), null);
        }

        public static Expression Traverse<TState>(
            Expression expr,
            Func<Expression, TState, Expression> rewrite,
            TState state)
        {
            // Missing children come back through the callback as null, such as a static call's
            // Object, an empty goto value or an absent finally block, so callbacks that forward to
            // Traverse pass them through unchanged.
            if (expr == null)
                return null;

            // Only the operands are rewritten; the conversion lambda of a compound assignment or
            // coalesce is kept as it is.
            if (expr is BinaryExpression binExpr)
                return binExpr.Update(
                    rewrite(binExpr.Left, state),
                    binExpr.Conversion,
                    rewrite(binExpr.Right, state));

            // The callback must return a ParameterExpression for each block variable, or the cast
            // throws InvalidCastException. The same holds for lambda parameters, catch variables,
            // runtime variables and the NewExpression of list and member initializers below.
            if (expr is BlockExpression block)
                return block.Update(
                    block.Variables.Select(v =>
                        (ParameterExpression)rewrite(v, state)),
                    block.Expressions.Select(e =>
                        (Expression)rewrite(e, state)));

            if (expr is ConditionalExpression cond)
                return cond.Update(
                    rewrite(cond.Test, state),
                    rewrite(cond.IfTrue, state),
                    rewrite(cond.IfFalse, state));

            if (expr is ConstantExpression @const)
                return @const;

            if (expr is DebugInfoExpression)
                return expr;

            if (expr is DefaultExpression default_)
                return default_;

            if (expr is DynamicExpression dyn)
                return dyn.Update(
                    RewriteAll(dyn.Arguments, state, rewrite));


            // Label targets of goto, label and loop nodes are kept, so jumps still refer to the
            // same LabelTarget objects; only values and bodies are rewritten.
            if (expr is GotoExpression _goto)
                return _goto.Update(_goto.Target, rewrite(_goto.Value, state));

            if (expr is IndexExpression idx)
                return idx.Update(
                    rewrite(idx.Object, state),
                    RewriteAll(idx.Arguments, state, rewrite));

            if (expr is InvocationExpression invoc)
                return invoc.Update(
                    rewrite(invoc.Expression, state),
                    RewriteAll(invoc.Arguments, state, rewrite));

            if (expr is LabelExpression label)
                return label.Update(
                    label.Target,
                    rewrite(label.DefaultValue, state));

            // The lambda is rebuilt with the same delegate type and tail-call flag, so the
            // rewritten body must still fit that delegate's return type.
            if (expr is LambdaExpression lambda)
                return Expression.Lambda(lambda.Type,
                    rewrite(lambda.Body, state),
                    lambda.TailCall,
                    RewriteAll(lambda.Parameters, state, rewrite).Cast<ParameterExpression>());

            if (expr is ListInitExpression listInit)
                return listInit.Update(
                    (NewExpression)rewrite(listInit.NewExpression, state),
                    listInit.Initializers.Select(i => i.Update(RewriteAll(i.Arguments, state, rewrite))));
            if (expr is LoopExpression loop)
                return loop.Update(
                    loop.BreakLabel,
                    loop.ContinueLabel,
                    rewrite(loop.Body, state)
                );

            if (expr is MemberExpression mExpr)
                return mExpr.Update(
                    rewrite(mExpr.Expression, state)
                );

            // Member bindings are passed on as they are, so expressions inside them never reach
            // the callback.
            if (expr is MemberInitExpression mInit)
                return mInit.Update(
                    (NewExpression)rewrite(mInit.NewExpression, state),
                    mInit.Bindings);

            if (expr is MethodCallExpression meth)
                return meth.Update(
                    rewrite(meth.Object, state),
                    RewriteAll(meth.Arguments, state, rewrite));

            if (expr is NewArrayExpression newArray)
                return newArray.Update(
                    RewriteAll(newArray.Expressions, state, rewrite)
                );

            if (expr is ParameterExpression)
                return expr;

            if (expr is RuntimeVariablesExpression runtimeVars)
                return runtimeVars.Update(
                    RewriteAll(runtimeVars.Variables, state, rewrite).Cast<ParameterExpression>());

            if (expr is SwitchExpression @switch)
                return @switch.Update(
                    rewrite(@switch.SwitchValue, state),
                    @switch.Cases.Select(c => c.Update(RewriteAll(c.TestValues, state, rewrite), rewrite(c.Body, state))),
                    rewrite(@switch.DefaultBody, state));

            // Each handler's variable, filter and body are rewritten; the variable and the filter
            // may be null and reach the callback as null.
            if (expr is TryExpression try_)
                return try_.Update(
                    rewrite(try_.Body, state),
                    try_.Handlers.Select(h => h.Update((ParameterExpression) rewrite(h.Variable, state), rewrite(h.Filter, state), rewrite(h.Body, state))),
                    rewrite(try_.Finally, state),
                    rewrite(try_.Fault, state));

            if (expr is TypeBinaryExpression typeBin)
                return typeBin.Update(
                    rewrite(typeBin.Expression, state));

            if (expr is UnaryExpression unary)
                return unary.Update(
                    rewrite(unary.Operand, state));

            // Only the awaited operand is rewritten; the debug form shown to the developer stays.
            if (expr is AwaitExpression awaitExpr)
                return awaitExpr.Update(rewrite(awaitExpr.Expression, state), awaitExpr.DebugExpression);

            if (expr is NewExpression newExpression)
                return newExpression.Update(
                    RewriteAll(newExpression.Arguments, state, rewrite));

            if (expr is IsPatternExpression isPattern)
            {
                return isPattern.Update(
                    rewrite(isPattern.Expression, state),
                    isPattern.Pattern);
            }

            if (expr is ForeachExpression foreachExpression)
            {
                return foreachExpression.Update(
                    rewrite(foreachExpression.Expression, state),
                    rewrite(foreachExpression.Statement, state));
            }

            if (expr is ForExpression forExpression)
            {
                // Declarations are collected into an array at once; the other sequences stay lazy
                // and run through the callback only when they are enumerated.
                var declarations = forExpression.Declarations.Select(d => rewrite(d, state)).ToArray();
                var condition = rewrite(forExpression.Condition, state);
                var initializers = forExpression.Initializers.Select(i => rewrite(i, state));
                var incrementors = forExpression.Incrementors.Select(i => rewrite(i, state));
                var statement = rewrite(forExpression.Statement, state);

                return forExpression.Update(declarations, condition, initializers, incrementors, statement);
            }
            if (expr is AsyncReturnExpression asyncReturnExpression)
            {
                return asyncReturnExpression.Update(asyncReturnExpression.LabelTarget, rewrite(asyncReturnExpression.Expression, state), asyncReturnExpression.Type);
            }

            // Any node kind not matched above ends here, so a new custom node type needs its own
            // branch before trees that contain it can be traversed.
            throw new NotSupportedException("ExpressionRewriter doesn't support expressions of type " + expr.GetType());
        }

        /// <summary>
        /// Lazy projection: the callback runs for each element, in element order, only when the
        /// resulting sequence is enumerated.
        /// </summary>
        private static IEnumerable<Expression> RewriteAll<TState>(IEnumerable<Expression> expressions, TState state, Func<Expression, TState, Expression> rewrite)
        {
            return expressions.Select(expr => rewrite(expr, state));
        }
    }
}
