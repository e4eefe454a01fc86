/*
 * Pairs a target expression with an EventInfo; both properties stay settable after construction.
 */
using System.Linq.Expressions;
using System.Reflection;

namespace GalveTec.Runtime
{
	class EventRefAccess
	{
		public Expression Target { get; set; }
		public EventInfo Event { get; set; }

		public EventRefAccess(Expression target, EventInfo evt) {
			Target = target;
			Event = evt;
		}
	}
}
