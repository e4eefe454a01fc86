/*
 * Holds a target until a type is known; ApplyType binds a MethodInfo into a delegate of that type
 * as a typed constant, and throws for any other target.
 */
using System;
using System.Linq.Expressions;
using System.Reflection;

namespace GalveTec.Runtime
{
	class DelayedTyping
	{
		private readonly object _target;

		public DelayedTyping(object target) {
			_target = target;
		}

		public Expression ApplyType(Type type) {
			if (_target is MethodInfo mi)
				return CreateDelegate(mi, type);

			throw new NotImplementedException();
		}

		Expression CreateDelegate(MethodInfo mi, Type type) {
			var del = mi.CreateDelegate(type);
			return Expression.Constant(del, type);
		}
	}
}
