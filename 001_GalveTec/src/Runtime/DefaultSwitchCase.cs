/*
 * Holds the array of statement expressions given to its constructor, unchanged.
 */
using System.Linq.Expressions;

namespace GalveTec.Runtime
{
	class DefaultSwitchCase
	{
		public Expression[] Statements { get;}

		public DefaultSwitchCase(Expression[] statements)
		{
			Statements = statements;
		}
	}
}
