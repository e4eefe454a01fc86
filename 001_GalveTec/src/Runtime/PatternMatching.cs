/*
 * Defines the pattern objects that the expression-tree builders read. A discard carries only a
 * type, a var pattern carries its variable, and a recursive pattern holds positional and property
 * clauses, each with an array of sub patterns. RecursivePattern turns the deconstructor it is
 * given into one of the three DeconstructorBase kinds, and that object's Deconstruct emits the
 * matching steps.
 */
using System;
using System.Linq.Expressions;
using System.Reflection;

namespace GalveTec.Runtime
{
    internal class DiscardPattern : Pattern
    {
        public Type Type { get; }

        public DiscardPattern(Type type)
        {
            Type = type;
        }
    }

    internal abstract class Pattern
    {
        protected Pattern() { }
    }

    internal class RecursivePattern : Pattern
    {
        public object Designation { get; }
        public PositionalPatternClause PositionalClause { get; }
        public PropertyPatternClause PropertyClause { get; }
        public DeconstructorBase Deconstructor { get; }
        public Type InputType { get; }
        public ParameterExpression ContainerParameter { get; }

        public RecursivePattern(object designation, PositionalPatternClause positionalClause, PropertyPatternClause propertyClause, object deconstructor, Type inputType)
        {
            Designation = designation;
            PositionalClause = positionalClause;
            PropertyClause = propertyClause;

            // A Type selects ITupleDeconstructor and a MethodInfo selects MethodDeconstructor.
            // With no deconstructor and a value tuple input, such as a type named ValueTuple`2 for
            // a pair, ValueTupleDeconstructor is used. Any other combination leaves Deconstructor
            // null.
            if (deconstructor is Type ituple)
                Deconstructor = new ITupleDeconstructor(ituple);
            else if (deconstructor is MethodInfo deconstructMethod)
                Deconstructor = new MethodDeconstructor(deconstructMethod);
            else if (deconstructor == null && inputType?.Name.StartsWith("ValueTuple`") == true)
                Deconstructor = new ValueTupleDeconstructor(inputType);
            
            InputType = inputType;
            // Each pattern gets its own unnamed parameter of the input type.
            ContainerParameter = Expression.Parameter(InputType);
        }
    }

    internal class VarPattern : Pattern
    {
        public ParameterExpression VariableDesignation { get; }

        public VarPattern(ParameterExpression variableDesignation)
        {
            VariableDesignation = variableDesignation;
        }
    }

    internal class PositionalPatternClause
    {
        public Pattern[] SubPatterns { get; }

        public PositionalPatternClause(Pattern[] subPatterns)
        {
            SubPatterns = subPatterns;
        }
    }

    internal class PropertyPatternClause
    {
        public Pattern[] SubPatterns { get; }

        public PropertyPatternClause(Pattern[] subPatterns)
        {
            SubPatterns = subPatterns;
        }
    }
}
