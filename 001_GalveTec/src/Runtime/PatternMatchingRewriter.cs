/*
 * Expands is-pattern tests in every conditional into a block that declares the pattern variables
 * and runs their setup statements before the conditional, so variables bound in the test are in
 * scope in both branches.
 */
using System.Linq;
using System.Linq.Expressions;

namespace GalveTec.Runtime
{
    internal class PatternMatchingRewriter
    {
        public static Expression Rewrite(Expression expression)
        {
            if (expression is ConditionalExpression conditional)
            {
                var pmRewriter = new IsPatternRewriter();
                var test = pmRewriter.Rewrite(conditional.Test);

                // When the test holds no expandable pattern, the conditional is traversed as usual
                // and not wrapped in a block.
                if (pmRewriter.NewParameters.Count <= 0 &&
                    pmRewriter.NewStatements.Count <= 0)
                    return ExpressionRewriter.Traverse(expression, Rewrite);

                var body = Rewrite(conditional.IfTrue);
                var elseBody = Rewrite(conditional.IfFalse);
                var newConditional = conditional.Update(test, body, elseBody);

                return Expression.Block(
                    pmRewriter.NewParameters,
                    pmRewriter.NewStatements
                        .Concat(new[] {newConditional})
                        .ToArray());
            }

            return ExpressionRewriter.Traverse(expression, Rewrite);
        }
    }
}
