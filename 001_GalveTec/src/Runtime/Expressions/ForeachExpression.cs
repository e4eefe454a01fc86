using System;
using System.Linq;
using System.Linq.Expressions;

namespace GalveTec.Runtime.Expressions
{
	/// <summary>
	/// Custom foreach node that is lowered by Rewrite, the way ForExpression lowers a for loop.
	/// </summary>
	class ForeachExpression : Expression
	{
		public ParameterExpression Variable { get; }
		public Expression Expression { get; }
		public Expression Statement { get; }
		public LabelTarget BreakLabel { get; }
		public LabelTarget ContinueLabel { get; }
		public override ExpressionType NodeType => ExpressionType.Extension;
		public override Type Type { get; } = typeof(void);

		public ForeachExpression(
			ParameterExpression variable,
			Expression expression,
			Expression statement,
			LabelTarget breakLabel = null,
			LabelTarget continueLabel = null) {
			Variable = variable;
			Expression = expression;
			Statement = statement;
			BreakLabel = breakLabel ?? Label("__break");
			ContinueLabel = continueLabel ?? Label("__continue");
		}

		public ForeachExpression Update(Expression expression, Expression statement) {
			// Reuses this node's variable and labels so the statement still refers to them.
			return new ForeachExpression(Variable, expression, statement, BreakLabel, ContinueLabel);
		}

		/// <summary>
		/// enumerator = expression.GetEnumerator();
		/// try { while (enumerator.MoveNext()) { variable = (T)enumerator.Current; statement } }
		/// finally { ((IDisposable)enumerator).Dispose(); } where the enumerator is, or at run time
		/// may be, disposable.
		/// </summary>
		public Expression Rewrite() {
			var getEnumerator = FindMethod(Expression.Type, "GetEnumerator");
			var enumerator = Parameter(getEnumerator.ReturnType, "__enumerator");
			var current = Property(enumerator, FindMember(enumerator.Type, t => t.GetProperty("Current")));

			Expression loop = Loop(
				IfThenElse(
					Call(enumerator, FindMethod(enumerator.Type, "MoveNext")),
					Block(new[] { Variable }, Assign(Variable, Convert(current, Variable.Type)), Statement),
					Break(BreakLabel)),
				BreakLabel,
				ContinueLabel);

			var dispose = Call(Convert(enumerator, typeof(IDisposable)), typeof(IDisposable).GetMethod("Dispose"));
			if (typeof(IDisposable).IsAssignableFrom(enumerator.Type))
				loop = TryFinally(loop, dispose);
			// A non-generic enumerator may still be disposable, which C# checks at run time.
			else if (!enumerator.Type.IsSealed)
				loop = TryFinally(loop, IfThen(TypeIs(enumerator, typeof(IDisposable)), dispose));

			return Block(new[] { enumerator },
				Assign(enumerator, Call(Expression, getEnumerator)),
				loop);
		}

		/// <summary>
		/// Interfaces don't show the members of the interfaces they extend, so those are searched
		/// too: MoveNext of IEnumerator&lt;T&gt; is declared on IEnumerator.
		/// </summary>
		static TMember FindMember<TMember>(Type type, Func<Type, TMember> find) where TMember : class {
			return new[] { type }.Concat(type.GetInterfaces()).Select(find).FirstOrDefault(m => m != null)
				?? throw new InvalidOperationException($"{type} has no member for foreach");
		}

		static System.Reflection.MethodInfo FindMethod(Type type, string name) =>
			FindMember(type, t => t.GetMethod(name, Type.EmptyTypes));
	}
}
