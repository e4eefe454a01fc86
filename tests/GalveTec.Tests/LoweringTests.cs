/*
 * Lowers the custom for and foreach nodes with LoopRewriter, compiles them, and checks the int
 * total they build. It also checks that ExpressionRewriter.Traverse rebuilds custom nodes with
 * replaced children. Every loop test shares the static Sum variable: RunSum declares it, zeroes
 * it, runs the rewritten loop inside a block that declares the loop's own variables, and returns
 * it. A foreach whose body must name the loop's own continue or break label is first built with an
 * empty body. Its real statement is then attached through Update, because those labels are read
 * from the node.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using GalveTec.Runtime;
using GalveTec.Runtime.Expressions;
using Xunit;
using static System.Linq.Expressions.Expression;

namespace GalveTec.Tests
{
    public class LoweringTests
    {
        /// <summary>
        /// Shared by all tests as the accumulator. It is only a parameter node, so each compiled
        /// lambda gets its own storage from the Block in RunSum.
        /// </summary>
        static readonly ParameterExpression Sum = Variable(typeof(int), "sum");

        static int RunSum(Expression loop, params ParameterExpression[] variables)
        {
            // The outer block owns Sum, so Sum's final value is the block's result. The inner
            // block scopes the caller's loop variables so the rewritten loop can assign them.
            var body = Block(new[] { Sum }, Assign(Sum, Constant(0)), Block(variables, LoopRewriter.Rewrite(loop)), Sum);
            return Lambda<Func<int>>(body).Compile()();
        }

        [Fact]
        public void ForLoopHonoursContinueAndBreak()
        {
            var i = Variable(typeof(int), "i");
            var continueLabel = Label("continue");
            var breakLabel = Label("break");
            // At i = 3 the jump to the continue label skips the add but still reaches the
            // incrementor, since the loop goes on at 4. At i = 7 the jump to the break label
            // leaves the loop.
            var statement = Block(
                IfThen(Equal(i, Constant(3)), Continue(continueLabel)),
                IfThen(Equal(i, Constant(7)), Break(breakLabel)),
                AddAssign(Sum, i));
            // Arguments in order: declarations (none), condition, initializers, incrementors,
            // body, then the caller's continue and break labels, so the body's jumps target this
            // loop.
            var loop = new ForExpression(new Expression[0], LessThan(i, Constant(10)),
                new[] { Assign(i, Constant(0)) }, new[] { PreIncrementAssign(i) }, statement, continueLabel, breakLabel);

            // 0+1+2+4+5+6 = 18: 3 is skipped, and 7 ends the loop before 7, 8 and 9 are added.
            Assert.Equal(0 + 1 + 2 + 4 + 5 + 6, RunSum(loop, i));
        }

        /// <summary>
        /// Yields 1 to 5 and sets Disposed in its finally block. The test breaks out before the
        /// end, so Disposed only becomes true if the lowered foreach disposes the enumerator.
        /// </summary>
        class TrackedList : IEnumerable<int>
        {
            public bool Disposed;
            public IEnumerator<int> GetEnumerator() => Items();
            IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

            IEnumerator<int> Items()
            {
                try {
                    for (var i = 1; i <= 5; i++)
                        yield return i;
                } finally {
                    Disposed = true;
                }
            }
        }

        [Fact]
        public void ForeachWithInnerForHonoursContinueBreakAndDisposes()
        {
            var list = new TrackedList();
            var x = Variable(typeof(int), "x");
            var j = Variable(typeof(int), "j");
            // Built with an empty body so that ContinueLabel and BreakLabel exist before the
            // statement that uses them is attached through Update.
            var foreachLoop = new ForeachExpression(x, Constant(list, typeof(IEnumerable<int>)), Empty());
            // The body adds x one by one through a nested for loop, so both are lowered.
            var inner = new ForExpression(new Expression[0], LessThan(j, x), new[] { Assign(j, Constant(0)) },
                new[] { PreIncrementAssign(j) }, AddAssign(Sum, Constant(1)));
            // j is declared per body run. The inner for adds 1 x times, so each visited x adds x
            // to Sum.
            var statement = Block(new[] { j },
                IfThen(Equal(x, Constant(2)), Continue(foreachLoop.ContinueLabel)),
                IfThen(Equal(x, Constant(4)), Break(foreachLoop.BreakLabel)),
                inner);

            // x = 1 adds 1, x = 2 continues, x = 3 adds 3, and x = 4 breaks before adding, so 5 is
            // never reached: 1+3 = 4.
            Assert.Equal(1 + 3, RunSum(foreachLoop.Update(foreachLoop.Expression, statement)));
            Assert.True(list.Disposed);
        }

        [Fact]
        public void ForeachConvertsCurrentOfANonGenericEnumerator()
        {
            var x = Variable(typeof(int), "x");
            // An int[] constant's GetEnumerator returns the non-generic IEnumerator, whose Current
            // is object. Each element must therefore be converted to int before it is assigned to
            // x: 2+5+9 = 16.
            var loop = new ForeachExpression(x, Constant(new[] { 2, 5, 9 }), AddAssign(Sum, x));

            Assert.Equal(16, RunSum(loop));
        }

        /// <summary>
        /// Counts how many times the finally block of NonGenericItems runs.
        /// </summary>
        static int NonGenericDisposes;

        /// <summary>
        /// The enumerator of a non-generic iterator also implements IDisposable, so a foreach over
        /// plain IEnumerable has to detect that and dispose it.
        /// </summary>
        static IEnumerable NonGenericItems()
        {
            try {
                yield return 1;
                yield return 2;
                yield return 3;
            } finally {
                NonGenericDisposes++;
            }
        }

        [Fact]
        public void ForeachDirectlyInsideForeachIsLoweredAndANonGenericEnumeratorDisposed()
        {
            var x = Variable(typeof(int), "x");
            var y = Variable(typeof(int), "y");
            // Typed as IEnumerable so the lowered loop sees only the non-generic interface. The
            // sequence is created and enumerated once, which the count check depends on.
            var outer = new ForeachExpression(x, Constant(NonGenericItems(), typeof(IEnumerable)), Empty());
            var inner = new ForeachExpression(y, Constant(new[] { 10, 20 }),
                Block(IfThen(Equal(x, Constant(2)), Break(outer.BreakLabel)), AddAssign(Sum, Add(x, y))));

            // The inner loop is the outer loop's statement, with no block between; x = 2 breaks out early.
            Assert.Equal(11 + 21, RunSum(outer.Update(outer.Expression, inner)));
            // x = 2 breaks out before the iterator yields 3, so the single finally run comes from
            // Dispose, not from reaching the end.
            Assert.Equal(1, NonGenericDisposes);
        }

        /// <summary>
        /// An extension node that does not override CanReduce, so it cannot be reduced. It shows
        /// that node kinds Traverse does not know are rejected.
        /// </summary>
        class UnknownNode : Expression
        {
            public override ExpressionType NodeType => ExpressionType.Extension;
            public override Type Type => typeof(void);
        }

        [Fact]
        public void TraverseRebuildsCustomNodesWithRewrittenChildren()
        {
            Expression a = Constant(1), b = Constant(2);
            // Replaces only the node a, compared by reference. Every other node, including x,
            // passes through unchanged.
            Func<Expression, Expression> swap = e => e == a ? b : e;
            var x = Variable(typeof(int), "x");

            // Using a for both the enumerable and the body shows that each child is visited, while
            // the loop variable is kept as it is.
            var forEach = (ForeachExpression)ExpressionRewriter.Traverse(new ForeachExpression(x, a, a), swap);
            Assert.Same(b, forEach.Expression);
            Assert.Same(b, forEach.Statement);
            Assert.Same(x, forEach.Variable);

            var loop = (ForExpression)ExpressionRewriter.Traverse(new ForExpression(new[] { a }, a, new[] { a }, new[] { a }, a), swap);
            // The same a fills all five child slots, so each slot must come back as b.
            Assert.Equal(new[] { b, b, b, b, b }, new[] { loop.Declarations[0], loop.Condition, loop.Initializers.Single(), loop.Incrementors.Single(), loop.Statement });

            var isPattern = (IsPatternExpression)ExpressionRewriter.Traverse(new IsPatternExpression(a, new VarPattern(x)), swap);
            Assert.Same(b, isPattern.Expression);

            var asyncReturn = (AsyncReturnExpression)ExpressionRewriter.Traverse(new AsyncReturnExpression(Label(), a, typeof(int)), swap);
            Assert.Same(b, asyncReturn.Expression);

            // The awaited operand is rewritten; its debug form is left as it is.
            var await = (AwaitExpression)ExpressionRewriter.Traverse(new AwaitExpression(a, a, typeof(int)), swap);
            Assert.Same(b, await.Expression);
            Assert.Same(a, await.DebugExpression);

            // Built-in nodes are rebuilt too: Right shows the second operand was rewritten.
            Assert.Same(b, ((BinaryExpression)ExpressionRewriter.Traverse(Add(a, a), swap)).Right);
            // UnknownNode makes Traverse throw NotSupportedException instead of returning the node
            // unchanged.
            Assert.Throws<NotSupportedException>(() => ExpressionRewriter.Traverse(new UnknownNode(), swap));
        }
    }
}
