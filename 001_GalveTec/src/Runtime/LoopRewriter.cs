/*
 * Lowers foreach and for nodes by calling each node's own Rewrite after its body has been
 * processed, so inner loops are lowered before the loop that contains them. Other nodes are
 * traversed so that loops anywhere in the tree are found.
 */
using System.Linq.Expressions;
using GalveTec.Runtime.Expressions;

namespace GalveTec.Runtime
{
    internal class LoopRewriter
    {
        public static Expression Rewrite(Expression expression)
        {
            if (expression is ForeachExpression foreachExpression)
            {
                var expr = ExpressionRewriter.Traverse(foreachExpression.Expression, Rewrite);
                var statement = Rewrite(foreachExpression.Statement);

                return foreachExpression
                    .Update(expr, statement)
                    .Rewrite();
            }

            // Only the body is processed; loops inside the declarations, condition, initializers
            // or incrementors are left as they are.
            if (expression is ForExpression forExpression)
            {
                Expression statements = Rewrite(forExpression.Statement);

                return forExpression.Update(
                        forExpression.Declarations,
                        forExpression.Condition,
                        forExpression.Initializers,
                        forExpression.Incrementors,
                        statements)
                    .Rewrite();
            }

            return ExpressionRewriter.Traverse(expression, Rewrite);
        }
    }
}
