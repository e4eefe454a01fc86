using System;
using System.Linq.Expressions;

namespace GalveTec.Runtime.Expressions
{
	/// <summary>
	/// Custom return node of an async body: jumps to LabelTarget with Expression as the result.
	/// </summary>
	class AsyncReturnExpression : Expression
	{
		public LabelTarget LabelTarget { get; }
		public Expression Expression { get; }
		public override ExpressionType NodeType => ExpressionType.Extension;
		public override Type Type { get; }

		public AsyncReturnExpression(LabelTarget labelTarget, Expression expression, Type type) {
			LabelTarget = labelTarget;
			Expression = expression;
			Type = type;
		}

		public AsyncReturnExpression Update(LabelTarget labelTarget, Expression expression, Type type) {
			return new AsyncReturnExpression(labelTarget, expression, type);
		}
	}
}
