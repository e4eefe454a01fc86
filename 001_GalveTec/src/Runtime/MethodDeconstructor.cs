/*
 * Builds the expression-tree steps for a positional pattern whose parts come from calling a
 * deconstruct method. Each sub pattern gets a parameter that is passed as an argument to that
 * method, and a bool flag records whether the call was made. A reference-typed input is tested for
 * null first, so a null input leaves the flag false and the method is never called.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;

namespace GalveTec.Runtime
{
    internal class MethodDeconstructor : DeconstructorBase
    {
        public MethodInfo Method { get; }

        public MethodDeconstructor(MethodInfo method) => Method = method;

        /// <summary>
        /// Static methods take the input as their first argument, ahead of the sub pattern
        /// parameters, while instance methods are called on the input itself. The parameters must
        /// exist before the call is built because they are its arguments.
        /// </summary>
        public override (ParameterExpression, IReadOnlyList<ParameterExpression>, IReadOnlyList<Expression>) Deconstruct(Expression from, IReadOnlyList<Pattern> into)
        {
            var expressions = new List<Expression>();
            var newParameters = new List<ParameterExpression>();

            // Create flag variable
            var flagVariable = Expression.Parameter(typeof(bool), "flag");

            // Create parameters for sub patterns
            var subPatternParams = into.Select(p => GetPatternParameter(p, newParameters)).ToArray();

            // Do method call
            var methodCall = Method.IsStatic ? Expression.Call(Method, new[] { from }.Concat(subPatternParams).ToArray()) : Expression.Call(from, Method, subPatternParams);

            if (!from.Type.IsValueType)
            {
                // Create null check
                var nullCheck = Expression.IfThenElse(
                    Expression.Equal(from, Expression.Constant(null)),
                    Expression.Assign(flagVariable, Expression.Constant(false)),
                    Expression.Block(
                        methodCall,
                        Expression.Assign(flagVariable, Expression.Constant(true))
                    )
                );

                expressions.Add(nullCheck);
            }
            else
            {
                // A value type can't be null, so the method is always called and the match holds.
                expressions.Add(Expression.Block(methodCall, Expression.Assign(flagVariable, Expression.Constant(true))));
            }

            // The flag is the match result, and the parameters collected by GetPatternParameter
            // are returned alongside it.
            return (flagVariable, newParameters, expressions);
        }
    }
}
