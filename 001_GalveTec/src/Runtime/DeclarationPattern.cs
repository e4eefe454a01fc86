/*
 * Pattern subclass holding one parameter expression, which DeconstructorBase.GetPatternParameter
 * returns as the pattern's variable.
 */
using System.Linq.Expressions;

namespace GalveTec.Runtime
{
	class DeclarationPattern : Pattern
	{
		public ParameterExpression VariableDesignation { get; }

		public DeclarationPattern(ParameterExpression variableDesignation) {
			VariableDesignation = variableDesignation;
		}
	}
}
