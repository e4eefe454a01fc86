/*
 * Abstract base for binding an expression to a list of patterns: Deconstruct yields the source
 * parameter, the scoped variables and the declarations, and GetPatternParameter finds each
 * pattern's variable.
 */
using System.Collections.Generic;
using System.Linq.Expressions;

namespace GalveTec.Runtime
{
	abstract class DeconstructorBase
	{
		public abstract (ParameterExpression original, IReadOnlyList<ParameterExpression> scopedVariables, IReadOnlyList<Expression> declarations)
			Deconstruct(Expression from, IReadOnlyList<Pattern> into);

		protected ParameterExpression GetPatternParameter(Pattern pattern, List<ParameterExpression> scope) {
			switch (pattern) {
				case VarPattern vp:
					return vp.VariableDesignation;
				case DeclarationPattern dp:
					return dp.VariableDesignation;
				// A discard names nothing, so a fresh unnamed parameter of its type is created and
				// appended to the caller's scope list.
				case DiscardPattern dp:
					// Declare an empty variable
					return AddToScope(scope, Expression.Parameter(dp.Type));
				case RecursivePattern recursive:
					return recursive.ContainerParameter;
			}

			// A null pattern, or any other kind such as ConstantPattern, reaches this throw.
			throw new System.NotImplementedException("Pattern: " + pattern);
		}

		private ParameterExpression AddToScope(List<ParameterExpression> scope, ParameterExpression containerParameter) {
			scope.Add(containerParameter);
			return containerParameter;
		}
	}
}
