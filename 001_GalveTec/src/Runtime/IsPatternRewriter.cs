/*
 * Turns is-pattern tests into plain boolean expressions plus setup work. Each pattern is replaced
 * by a flag, a constant or a null check, the variables it needs go to NewParameters, and the
 * assignments that must run before the test go to NewStatements. A caller uses one instance per
 * test and then emits a block that declares NewParameters and runs NewStatements before the
 * rewritten expression.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using GalveTec.Runtime.Expressions;

namespace GalveTec.Runtime
{
    internal class IsPatternRewriter
    {
        public List<ParameterExpression> NewParameters = new List<ParameterExpression>();
        public List<Expression> NewStatements = new List<Expression>();

        /// <summary>
        /// Other nodes are handed to Traverse with this method as the callback, so patterns nested
        /// anywhere in the expression are reached.
        /// </summary>
        public Expression Rewrite(Expression expression)
        {
            // The var pattern also matches a null Pattern, which then falls to the default branch
            // and throws NotImplementedException.
            if (expression is IsPatternExpression ipe &&
                ipe.Pattern is var pattern)
            {
                return ExpandPattern(ipe, pattern);
            }

            return ExpressionRewriter.Traverse(expression, Rewrite);
        }

        private Expression ExpandPattern(IsPatternExpression ipe, Pattern pattern)
        {
            switch (pattern)
            {
                case DeclarationPattern pmVarPattern:
                    return ExpandVariableDeclaration(ipe, pmVarPattern.VariableDesignation);

                case VarPattern pmVarPattern:
                    return ExpandVariableDeclaration(ipe, pmVarPattern.VariableDesignation);

                // A discard has no variable of its own, so an unnamed temporary of the discard
                // type is declared to receive the value. Declared and var designations are not
                // added to NewParameters here.
                case DiscardPattern discardPattern:
                    var temporaryVariable = Expression.Parameter(discardPattern.Type);
                    NewParameters.Add(temporaryVariable);
                    return ExpandVariableDeclaration(ipe, temporaryVariable);

                case ConstantPattern constantPattern:
                    return ipe;

                case RecursivePattern recursivePattern:
                    return ExpandRecursivePattern(ipe.Expression, recursivePattern);

                default:
                    throw new NotImplementedException(pattern?.ToString());
            }
        }

        private ParameterExpression ExpandRecursivePattern(Expression expr, RecursivePattern recursive)
        {
            if (recursive.PositionalClause != null)
            {
                var subPatterns = recursive.PositionalClause.SubPatterns;
                var checkExpressions = new List<ParameterExpression>();

                // The deconstructor yields the success flag, the variables for the parts and the
                // statements that fill them. All of these are queued before any nested patterns,
                // so a parent's statements run ahead of its children's.
                var deconstructionResult = recursive.Deconstructor.Deconstruct(expr, subPatterns);
                var flagParameter = deconstructionResult.Item1;
                var variables = deconstructionResult.Item2;
                var statements = deconstructionResult.Item3;

                NewStatements.AddRange(statements);
                NewParameters.AddRange(variables);
                NewParameters.Add(flagParameter);
                NewParameters.Add(recursive.ContainerParameter);


                // Nested recursive sub-patterns are matched against their own container parameter;
                // with nested flags f1 and f2, the parent flag becomes flag && (f1 && f2).
                foreach (var subSubPattern in subPatterns.OfType<RecursivePattern>())
                    checkExpressions.Add(ExpandRecursivePattern(subSubPattern.ContainerParameter, subSubPattern));

                if (checkExpressions.Count > 0)
                {
                    var compareToZero = Check(checkExpressions, 0);
                    NewStatements.Add(Expression.Assign(flagParameter, Expression.AndAlso(flagParameter, compareToZero)));
                }

                return flagParameter;
            }

            if (recursive.PropertyClause != null)
                throw new NotImplementedException(recursive.PropertyClause.ToString());
            if (recursive.Designation != null)
                throw new NotImplementedException(recursive.Designation.ToString());

            throw new NotImplementedException(recursive.ToString());
        }

        private Expression ExpandVariableDeclaration(IsPatternExpression ipe, Expression parameter)
        {
            // For object o tested against string s, this emits pmFlag = o is string; if (pmFlag) s
            // = (string)o; and returns pmFlag. The tested expression sits in both the type test
            // and the conversion, so it is evaluated twice when the test passes.
            if (parameter.Type != ipe.Expression.Type)
            {
                var patternMatching = Expression.Parameter(typeof(bool), "pmFlag");
                var isTest = Expression.Assign(patternMatching, Expression.TypeIs(ipe.Expression, parameter.Type));
                var assignment = Expression.Assign(parameter, Expression.Convert(ipe.Expression, parameter.Type));
                var ifThen = Expression.IfThen(patternMatching, assignment);

                NewParameters.Add(patternMatching);
                NewStatements.Add(isTest);
                NewStatements.Add(ifThen);
                return patternMatching;
            }
            else
            {
                // The types match, so the value is assigned directly. A declaration pattern still
                // fails on null; var and discard patterns always hold.
                var assignment = Expression.Assign(parameter, ipe.Expression);
                NewStatements.Add(assignment);

                if (ipe.Pattern is DeclarationPattern && !parameter.Type.IsValueType)
                    return Expression.NotEqual(parameter, Expression.Constant(null));

                return Expression.Constant(true);
            }
        }

        /// <summary>
        /// Builds a right-nested chain, so [a, b, c] gives a &amp;&amp; (b &amp;&amp; c). The list
        /// must hold at least one entry or the indexing throws; the call in this class checks Count
        /// &gt; 0 first.
        /// </summary>
        internal static Expression Check(IReadOnlyList<ParameterExpression> checks, int index)
        {
            var next = index + 1;
            if (next < checks.Count)
                return Expression.AndAlso(checks[index], Check(checks, next));

            return checks[index];
        }
    }
}
