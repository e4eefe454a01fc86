/*
 * Emits the matching steps for a value tuple by reading its ItemN fields straight into the sub
 * pattern parameters. No null, length or type test is built, so the returned flag is set to true
 * unconditionally.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;

namespace GalveTec.Runtime
{
    internal class ValueTupleDeconstructor : DeconstructorBase
    {
        Type InputType { get; }

        public ValueTupleDeconstructor(Type inputType) => InputType = inputType;

        public override (ParameterExpression, IReadOnlyList<ParameterExpression>, IReadOnlyList<Expression>) Deconstruct(Expression from, IReadOnlyList<Pattern> into)
        {
            var expressions = new List<Expression>();
            var newParameters = new List<ParameterExpression>();

            // Create flag variable
            var flagVariable = Expression.Parameter(typeof(bool), "flag");

            // Assign the flag variable to true
            expressions.Add(Expression.Assign(flagVariable, Expression.Constant(true)));

            // Pattern index i maps to field Item(i+1), so index 0 reads Item1. Discards get no
            // parameter and no assignment, so their fields are never read.
            for (int i = 0; i < into.Count; i++)
            {
                if (into[i] is DiscardPattern)
                    continue; // discard variables don't have the needed value set

                var subParameter = GetPatternParameter(into[i], newParameters);

                // subParameter = from.ItemX
                expressions.Add(Expression.Assign(subParameter, GetFieldExp(i)));
            }

            // Only the parameters that GetPatternParameter created for non-discard patterns are
            // returned.
            return (flagVariable, newParameters, expressions);

            Expression GetFieldExp(int index) => Expression.Field(from, "Item" + (index + 1));
        }
    }
}
