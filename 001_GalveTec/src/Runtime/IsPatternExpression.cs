/*
 * Boolean-typed node pairing an expression with a Pattern; NodeType is a cast value outside
 * ExpressionType's defined members, and Update always returns a new node.
 */
using System;
using System.Linq.Expressions;

namespace GalveTec.Runtime
{
	class IsPatternExpression : Expression
	{
		public Expression Expression { get; private set; }
		public Pattern Pattern { get; private set; }
		public override Type Type => typeof(Boolean);
		public override ExpressionType NodeType => (ExpressionType)10000;

		public IsPatternExpression(Expression expression, Pattern pattern) {
			Expression = expression;
			Pattern = pattern;
		}

		public IsPatternExpression Update(Expression expression, Pattern pattern) {
			return new IsPatternExpression(expression, pattern);
		}
	}
}
