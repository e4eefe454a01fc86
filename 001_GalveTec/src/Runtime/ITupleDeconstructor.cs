using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Text;

namespace GalveTec.Runtime
{
    /// <summary>
    /// Matches a value against a type exposing Length and an int-indexed Item, such as ITuple. The
    /// match holds only if the value converts to that type, the length equals the sub-pattern count
    /// and every element has its sub-pattern's type.
    /// </summary>
    internal class ITupleDeconstructor : DeconstructorBase
    {
        public Type Type { get; }

        public ITupleDeconstructor(Type type) => Type = type;

        public override (ParameterExpression, IReadOnlyList<ParameterExpression>, IReadOnlyList<Expression>) Deconstruct(Expression from, IReadOnlyList<Pattern> into)
        {
            var expressions = new List<Expression>();
            var newParameters = new List<ParameterExpression>();

            // Create flag variable
            var flagVariable = Expression.Parameter(typeof(bool), "flag");

            // Create tuple variable
            var tupleVar = Expression.Parameter(Type, "tuple");

            // Create assignment of tuple variable
            var assignTupleVar = Expression.Assign(tupleVar, Expression.TypeAs(from, Type));

            // Create null check
            var nullCheck = Expression.NotEqual(assignTupleVar, Expression.Constant(null));

            // Create length check
            var lengthCheck = Expression.Equal(Expression.Property(tupleVar, "Length"), Expression.Constant(into.Count));

            // Get sub patterns parameters
            var subPatternParams = into.Select(p => GetPatternParameter(p, newParameters)).ToArray();

            // Get and test for sub patterns combined type checks
            var typeChecks = subPatternParams.Select((p, i) => Expression.TypeIs(Expression.Property(tupleVar, "Item", Expression.Constant(i)), p.Type)).ToArray();
            // Throws on an empty array, since checks[0] is read unconditionally, so at least one
            // sub-pattern is expected.
            var combinedTypeChecks = GetCombinedChecks(typeChecks);

            // Assign sub patterns with tuple elements
            var tupleElements = subPatternParams.Select((p, i) => Expression.Assign(p, Expression.Convert(Expression.Property(tupleVar, "Item", Expression.Constant(i)), p.Type))).ToArray();
            
            // Assigns the flag variable true if everything checks
            var flagTrueAssign = Expression.Assign(flagVariable, Expression.Constant(true));

            // Make the combined expression
            var matchTest = Expression.IfThen(nullCheck, Expression.IfThen(lengthCheck, Expression.IfThen(combinedTypeChecks, Expression.Block(tupleElements.Concat(new[] { flagTrueAssign })))));

            // Assigns the flag variable false if else
            var flagFalseAssign = Expression.Assign(flagVariable, Expression.Constant(false));

            // The tuple variable is returned with the sub-pattern variables so the caller can
            // declare them all in the enclosing block.
            newParameters.Add(tupleVar);

            // The flag starts false and is set true only inside the innermost branch, so any
            // failed check leaves it false.
            expressions.Add(flagFalseAssign);
            expressions.Add(matchTest);

            return (flagVariable, newParameters, expressions);
        }

        /// <summary>
        /// Folds checks right to left into nested AndAlso nodes. For example, [a, b, c] becomes a
        /// &amp;&amp; (b &amp;&amp; c), so later element reads are skipped after the first failure.
        /// </summary>
        Expression GetCombinedChecks(Expression[] checks, int index = 0)
        {
            var nextIndex = index + 1;
            return (nextIndex < checks.Length) ? Expression.AndAlso(checks[index], GetCombinedChecks(checks, nextIndex)) : checks[index];
        }
    }
}
