/*
 * Two kinds of switch case share a body: one is compared against a value expression and the other
 * is matched against a pattern. Body can be set only from the subclasses.
 */
using System.Linq.Expressions;

namespace GalveTec.Runtime
{
    internal abstract class SwitchCaseBase
    {
        public Expression Body { get; protected set; }
    }

    internal class SwitchCaseExpression : SwitchCaseBase
    {
        public Expression Expr { get; }

        public SwitchCaseExpression(Expression expr, Expression body)
        {
            Expr = expr;
            Body = body;
        }
    }

    internal class SwitchCasePattern : SwitchCaseBase
    {
        public Pattern Pattern { get; set; }

        public SwitchCasePattern(Pattern pattern, Expression body)
        {
            Pattern = pattern;
            Body = body;
        }
    }
}
