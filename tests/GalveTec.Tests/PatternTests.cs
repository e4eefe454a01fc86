/*
 * Checks how PatternMatchingRewriter lowers IsPatternExpression nodes. Each test wraps a pattern
 * in a conditional, rewrites and compiles it, and reads back the values the pattern bound. The
 * point types and their extension methods give two Deconstruct sources with opposite signs, so a
 * result shows which one the rewritten code called. The cases cover declaration, var and discard
 * patterns, and positional patterns resolved through ITuple, a Deconstruct method or a value
 * tuple. In the nested positional cases, a failing inner part must fail the whole match.
 */
using System;
using System.Linq;
using System.Linq.Expressions;
using System.Runtime.CompilerServices;
using GalveTec.Runtime;
using Xunit;
using static System.Linq.Expressions.Expression;

namespace GalveTec.Tests
{
    public class PointClass
    {
        public int X, Y;
        public void Deconstruct(out int x, out int y) { x = X; y = Y; }
    }

    public struct PointStruct
    {
        public int X, Y;
        public void Deconstruct(out int x, out int y) { x = X; y = Y; }
    }

    public static class PointExtensions
    {
        /// <summary>
        /// Both overloads negate the fields, so extension results such as -3,-4 can be told apart
        /// from the instance results 3,4.
        /// </summary>
        public static void Deconstruct(this PointClass p, out int x, out int y) { x = -p.X; y = -p.Y; }
        public static void Deconstruct(this PointStruct p, out int x, out int y) { x = -p.X; y = -p.Y; }
    }

    public class PatternTests
    {
        /// <summary>
        /// Runs `input is pattern ? string.Join(",", bound) : "no"` through the pattern rewriter.
        /// </summary>
        static string Match(object input, Type inputType, Pattern pattern, params ParameterExpression[] bound)
        {
            // Picks Join(string, object[]) so that bound values of any type can be joined
            // together.
            var join = typeof(string).GetMethod(nameof(string.Join), new[] { typeof(string), typeof(object[]) });
            // Each bound variable is boxed to object. A null variable joins as an empty string,
            // and no variables at all give "", which is what a successful discard match returns.
            var ifTrue = Call(join, Constant(","), NewArrayInit(typeof(object), bound.Select(b => Convert(b, typeof(object)))));
            // inputType sets the static type the pattern sees, apart from the runtime value, so
            // the same input can be tested as object or as its own type.
            var conditional = Condition(new IsPatternExpression(Constant(input, inputType), pattern), ifTrue, Constant("no"));
            // The bound variables are declared in the enclosing block so the rewritten pattern can
            // assign them and ifTrue can read them.
            var body = Block(bound, PatternMatchingRewriter.Rewrite(conditional));
            return Lambda<Func<string>>(body).Compile()();
        }

        /// <summary>
        /// Builds a RecursivePattern with only a positional clause. The deconstructor is
        /// typeof(ITuple), a Deconstruct MethodInfo, or null as the tests pass for value tuples.
        /// </summary>
        static RecursivePattern Positional(object deconstructor, Type inputType, params Pattern[] subPatterns) =>
            new RecursivePattern(null, new PositionalPatternClause(subPatterns), null, deconstructor, inputType);

        [Fact]
        public void DeclarationVarAndDiscardPatterns()
        {
            var s = Variable(typeof(string), "s");
            Assert.Equal("abc", Match("abc", typeof(object), new DeclarationPattern(s), s));
            Assert.Equal("no", Match(5, typeof(object), new DeclarationPattern(s), s));
            Assert.Equal("abc", Match("abc", typeof(string), new DeclarationPattern(s), s));
            // A declaration pattern fails on null even when the static type already matches.
            Assert.Equal("no", Match(null, typeof(string), new DeclarationPattern(s), s));

            var v = Variable(typeof(object), "v");
            Assert.Equal("5", Match(5, typeof(object), new VarPattern(v), v));
            // var matches null as well, binding it; Join prints the null as an empty string.
            Assert.Equal("", Match(null, typeof(object), new VarPattern(v), v));

            Assert.Equal("", Match("abc", typeof(object), new DiscardPattern(typeof(string))));
            // The typed discard still checks the type, and 5 is not a string.
            Assert.Equal("no", Match(5, typeof(object), new DiscardPattern(typeof(string))));
        }

        [Fact]
        public void PositionalPatternThroughITupleChecksLengthAndTypes()
        {
            var a = Variable(typeof(int), "a");
            var b = Variable(typeof(string), "b");
            // A local function, so each assert gets a fresh pattern object.
            Pattern Pattern() => Positional(typeof(ITuple), typeof(object), new DeclarationPattern(a), new DeclarationPattern(b));

            // Matches only when the value implements ITuple, has exactly two items, and each item
            // fits its sub-pattern. (1, 2) fails on b's string type, three items fail the length
            // check, and a string is not an ITuple.
            Assert.Equal("1,x", Match(Tuple.Create(1, "x"), typeof(object), Pattern(), a, b));
            Assert.Equal("no", Match(Tuple.Create(1, 2), typeof(object), Pattern(), a, b));
            Assert.Equal("no", Match(Tuple.Create(1, "x", 3), typeof(object), Pattern(), a, b));
            Assert.Equal("no", Match("not a tuple", typeof(object), Pattern(), a, b));
        }

        [Theory]
        [InlineData(typeof(PointClass), false, "3,4")]
        [InlineData(typeof(PointClass), true, "-3,-4")]
        [InlineData(typeof(PointStruct), false, "3,4")]
        [InlineData(typeof(PointStruct), true, "-3,-4")]
        public void PositionalPatternThroughDeconstructMethod(Type type, bool useStatic, string expected)
        {
            var x = Variable(typeof(int), "x");
            var y = Variable(typeof(int), "y");
            // The explicit parameter list picks the extension overload for this exact point type,
            // since PointExtensions holds one for each type, both with out int parameters.
            var method = useStatic
                ? typeof(PointExtensions).GetMethod("Deconstruct", new[] { type, typeof(int).MakeByRefType(), typeof(int).MakeByRefType() })
                : type.GetMethod("Deconstruct");
            // The point is boxed as object so Match can take either a class or a struct.
            var point = type == typeof(PointClass) ? (object)new PointClass { X = 3, Y = 4 } : new PointStruct { X = 3, Y = 4 };

            // The static type equals the runtime type here, so the chosen method alone decides the
            // signs.
            Assert.Equal(expected, Match(point, type, Positional(method, type, new VarPattern(x), new VarPattern(y)), x, y));
        }

        [Fact]
        public void DeconstructMethodOnNullDoesNotMatch()
        {
            var x = Variable(typeof(int), "x");
            var pattern = Positional(typeof(PointClass).GetMethod("Deconstruct"), typeof(PointClass), new VarPattern(x), new DiscardPattern(typeof(int)));
            // A null PointClass must give "no" rather than the Deconstruct call being made on it.
            Assert.Equal("no", Match(null, typeof(PointClass), pattern, x));
        }

        [Fact]
        public void NestedPositionalPatternsCombineTheirFlags()
        {
            var a = Variable(typeof(int), "a");
            var b = Variable(typeof(int), "b");
            var c = Variable(typeof(int), "c");
            var tupleType = typeof(ValueTuple<int, ValueTuple<int, int>>);
            // No deconstructor is passed for value tuples. (1, (2, 3)) binds a = 1, then the inner
            // pattern binds b = 2 and c = 3.
            var inner = Positional(null, typeof(ValueTuple<int, int>), new VarPattern(b), new VarPattern(c));
            Assert.Equal("1,2,3", Match((1, (2, 3)), tupleType, Positional(null, tupleType, new VarPattern(a), inner), a, b, c));

            // A null class inside the tuple makes the inner Deconstruct fail, and with it the whole match.
            var pointTupleType = typeof(ValueTuple<int, PointClass>);
            var innerPoint = Positional(typeof(PointClass).GetMethod("Deconstruct"), typeof(PointClass), new VarPattern(b), new VarPattern(c));
            var outer = Positional(null, pointTupleType, new DiscardPattern(typeof(int)), innerPoint);
            Assert.Equal("no", Match((1, (PointClass)null), pointTupleType, outer, b, c));
            // A non-null point lets the inner Deconstruct run, so b and c get 5 and 6.
            Assert.Equal("5,6", Match((1, new PointClass { X = 5, Y = 6 }), pointTupleType, Positional(null, pointTupleType, new DiscardPattern(typeof(int)), innerPoint), b, c));
        }
    }
}
