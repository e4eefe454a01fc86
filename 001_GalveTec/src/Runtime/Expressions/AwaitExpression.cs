using System;
using System.Linq.Expressions;

namespace GalveTec.Runtime.Expressions
{
	/// <summary>
	/// Custom await node; DebugExpression is the form shown to the developer in place of the
	/// awaited operand.
	/// </summary>
	class AwaitExpression : Expression
	{
		public Expression Expression { get; }
		public Expression DebugExpression { get; }
		public override ExpressionType NodeType => ExpressionType.Extension;
		public override Type Type { get; }

		public AwaitExpression(Expression expression, Expression debugExpression, Type type) {
			Expression = expression;
			DebugExpression = debugExpression;
			Type = type;
		}

		public AwaitExpression Update(Expression expression, Expression debugExpression) {
			return new AwaitExpression(expression, debugExpression, Type);
		}
	}
}
