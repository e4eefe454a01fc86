/*
 * Pattern subclass holding one expression, stored unchanged from its constructor.
 */
using System.Linq.Expressions;

namespace GalveTec.Runtime
{
	class ConstantPattern : Pattern
	{
		public Expression Expression { get; }

		public ConstantPattern(Expression expr) {
			Expression = expr;
		}
	}
}
