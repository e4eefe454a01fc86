/*
 * Every builder here is a pure function with no shared state: it makes one XElement named through
 * nameof after itself and passes its arguments as content. Overloads that take Roslyn symbols
 * serialize them through Serialize first and then delegate to the XElement form. Arrays and
 * sequences given directly as XElement content are flattened into sibling children, while those
 * wrapped by Expressions or Serialize.Array stay a single child. That difference decides where a
 * reader of the XML finds each list.
 */
using System.Collections.Generic;
using System.Xml.Linq;
using Microsoft.CodeAnalysis;
using LinqExpression = System.Linq.Expressions.Expression;

namespace GalveTec.Ide.Serialization
{
    /// <summary>
    /// XML element builders named after the System.Linq.Expressions.Expression factories (and the
    /// runtime's custom nodes); the children follow the argument order.
    /// </summary>
    public static class Expr
    {
        /// <summary>
        /// Wraps a sequence of converted expressions in one Serialize.Array element tagged with
        /// Expression as its element type. The list then takes a single child slot instead of being
        /// spread among its siblings.
        /// </summary>
        static XElement Expressions(IEnumerable<XElement> expressions) => Serialize.Array(expressions, typeof(LinqExpression));

        /// <summary>
        /// An XElement value is nested as it stands. Any other value goes through Serialize.Value
        /// with its run-time type, so a boxed 5 is recorded as Int32 whatever its declared type
        /// was.
        /// </summary>
        public static XElement Constant(object value) => value is XElement element
            ? new XElement(nameof(Constant), element)
            : new XElement(nameof(Constant), Serialize.Value(value, value.GetType()));
        public static XElement Default(XElement type) => new XElement(nameof(Default), type);
        public static XElement Empty() => new XElement(nameof(Empty));
        /// <summary>
        /// The name goes through Serialize.S. Break, Continue and Return below take an already
        /// built label element rather than a string.
        /// </summary>
        public static XElement Label(string name) => new XElement(nameof(Label), Serialize.S(name));
        public static XElement Break(XElement label) => new XElement(nameof(Break), label);
        public static XElement Continue(XElement label) => new XElement(nameof(Continue), label);
        public static XElement Return(XElement value) => new XElement(nameof(Return), value);

        /// <summary>
        /// XElement flattens the params array, so each statement becomes a direct child of Block.
        /// </summary>
        public static XElement Block(params XElement[] expressions) => new XElement(nameof(Block), expressions);
        /// <summary>
        /// The variables are wrapped in one array tagged ParameterExpression and come first,
        /// followed by the statements as flattened siblings. ExpressionTreeBuilder uses this form
        /// to scope its temporaries.
        /// </summary>
        public static XElement Block(IEnumerable<XElement> variables, params XElement[] expressions) =>
            new XElement(nameof(Block), Serialize.Array(variables, typeof(System.Linq.Expressions.ParameterExpression)), expressions);
        /// <summary>
        /// There are always four children in this order: parameters, body, return type and the
        /// serialized async flag. Accessor lambdas pass false for the flag.
        /// </summary>
        public static XElement Lambda(XElement parameters, XElement body, XElement returnType, XElement isAsync) =>
            new XElement(nameof(Lambda), parameters, body, returnType, isAsync);

        /// <summary>
        /// The compound assignments hold the left target first and the right value second. The
        /// right side has already been converted to the left side's type by the builder's caller.
        /// </summary>
        public static XElement Assign(XElement left, XElement right) => new XElement(nameof(Assign), left, right);
        public static XElement AddAssign(XElement left, XElement right) => new XElement(nameof(AddAssign), left, right);
        public static XElement SubtractAssign(XElement left, XElement right) => new XElement(nameof(SubtractAssign), left, right);
        public static XElement MultiplyAssign(XElement left, XElement right) => new XElement(nameof(MultiplyAssign), left, right);
        public static XElement DivideAssign(XElement left, XElement right) => new XElement(nameof(DivideAssign), left, right);
        public static XElement ModuloAssign(XElement left, XElement right) => new XElement(nameof(ModuloAssign), left, right);
        public static XElement AndAssign(XElement left, XElement right) => new XElement(nameof(AndAssign), left, right);
        public static XElement OrAssign(XElement left, XElement right) => new XElement(nameof(OrAssign), left, right);
        public static XElement ExclusiveOrAssign(XElement left, XElement right) => new XElement(nameof(ExclusiveOrAssign), left, right);
        public static XElement LeftShiftAssign(XElement left, XElement right) => new XElement(nameof(LeftShiftAssign), left, right);
        public static XElement RightShiftAssign(XElement left, XElement right) => new XElement(nameof(RightShiftAssign), left, right);

        /// <summary>
        /// The binary builders share the left, right shape. Any operand conversion or enum handling
        /// is already in the child elements, because BinaryOperator applies it before calling here.
        /// </summary>
        public static XElement Add(XElement left, XElement right) => new XElement(nameof(Add), left, right);
        public static XElement Subtract(XElement left, XElement right) => new XElement(nameof(Subtract), left, right);
        public static XElement Multiply(XElement left, XElement right) => new XElement(nameof(Multiply), left, right);
        public static XElement Divide(XElement left, XElement right) => new XElement(nameof(Divide), left, right);
        public static XElement Modulo(XElement left, XElement right) => new XElement(nameof(Modulo), left, right);
        public static XElement And(XElement left, XElement right) => new XElement(nameof(And), left, right);
        public static XElement Or(XElement left, XElement right) => new XElement(nameof(Or), left, right);
        public static XElement ExclusiveOr(XElement left, XElement right) => new XElement(nameof(ExclusiveOr), left, right);
        public static XElement LeftShift(XElement left, XElement right) => new XElement(nameof(LeftShift), left, right);
        public static XElement RightShift(XElement left, XElement right) => new XElement(nameof(RightShift), left, right);
        public static XElement AndAlso(XElement left, XElement right) => new XElement(nameof(AndAlso), left, right);
        public static XElement OrElse(XElement left, XElement right) => new XElement(nameof(OrElse), left, right);
        public static XElement Equal(XElement left, XElement right) => new XElement(nameof(Equal), left, right);
        public static XElement NotEqual(XElement left, XElement right) => new XElement(nameof(NotEqual), left, right);
        public static XElement LessThan(XElement left, XElement right) => new XElement(nameof(LessThan), left, right);
        public static XElement LessThanOrEqual(XElement left, XElement right) => new XElement(nameof(LessThanOrEqual), left, right);
        public static XElement GreaterThan(XElement left, XElement right) => new XElement(nameof(GreaterThan), left, right);
        public static XElement GreaterThanOrEqual(XElement left, XElement right) => new XElement(nameof(GreaterThanOrEqual), left, right);
        public static XElement Coalesce(XElement left, XElement right) => new XElement(nameof(Coalesce), left, right);

        /// <summary>
        /// The unary builders hold a single operand. The increment and decrement forms are
        /// assignments, so their operand must be assignable.
        /// </summary>
        public static XElement UnaryPlus(XElement operand) => new XElement(nameof(UnaryPlus), operand);
        public static XElement Negate(XElement operand) => new XElement(nameof(Negate), operand);
        public static XElement Not(XElement operand) => new XElement(nameof(Not), operand);
        public static XElement PreIncrementAssign(XElement operand) => new XElement(nameof(PreIncrementAssign), operand);
        public static XElement PreDecrementAssign(XElement operand) => new XElement(nameof(PreDecrementAssign), operand);
        public static XElement PostIncrementAssign(XElement operand) => new XElement(nameof(PostIncrementAssign), operand);
        public static XElement PostDecrementAssign(XElement operand) => new XElement(nameof(PostDecrementAssign), operand);
        /// <summary>
        /// Convert, TypeIs and TypeAs take the target type as an already serialized element, in the
        /// second position.
        /// </summary>
        public static XElement Convert(XElement expression, XElement type) => new XElement(nameof(Convert), expression, type);
        public static XElement TypeIs(XElement expression, XElement type) => new XElement(nameof(TypeIs), expression, type);
        public static XElement TypeAs(XElement expression, XElement type) => new XElement(nameof(TypeAs), expression, type);

        /// <summary>
        /// Condition carries an explicit result type as its fourth child, which IfThen and
        /// IfThenElse do not have.
        /// </summary>
        public static XElement Condition(XElement test, XElement ifTrue, XElement ifFalse, XElement type) => new XElement(nameof(Condition), test, ifTrue, ifFalse, type);
        public static XElement IfThen(XElement test, XElement ifTrue) => new XElement(nameof(IfThen), test, ifTrue);
        public static XElement IfThenElse(XElement test, XElement ifTrue, XElement ifFalse) => new XElement(nameof(IfThenElse), test, ifTrue, ifFalse);

        /// <summary>
        /// The instance comes first and may be Serialize.Null() for a static method, as Receiver
        /// produces. The arguments follow as flattened siblings.
        /// </summary>
        public static XElement Call(XElement instance, XElement method, params XElement[] arguments) => new XElement(nameof(Call), instance, method, arguments);
        public static XElement Call(XElement instance, IMethodSymbol method, params XElement[] arguments) => Call(instance, Serialize.MethodInfo(method), arguments);
        /// <summary>
        /// This form shares the element name Call but has no instance child. It holds only the
        /// method and a single arguments element, so it has two children where the instance form
        /// has at least two plus its arguments.
        /// </summary>
        public static XElement CallStatic(XElement method, XElement arguments) => new XElement(nameof(Call), method, arguments);
        public static XElement Invoke(XElement expression, XElement arguments) => new XElement(nameof(Invoke), expression, arguments);
        public static XElement MakeMemberAccess(XElement expression, XElement member) => new XElement(nameof(MakeMemberAccess), expression, member);
        /// <summary>
        /// The field name is stored as a serialized string value between the declaring type and the
        /// field's type.
        /// </summary>
        public static XElement Field(XElement expression, XElement type, string fieldName, XElement fieldType) =>
            new XElement(nameof(Field), expression, type, Serialize.Value(fieldName), fieldType);
        /// <summary>
        /// A null arguments list adds no child, because XElement drops null content. Indexer keys,
        /// as IndexerInitializer passes them for `["a"] = 1`, are wrapped into one expression
        /// array.
        /// </summary>
        public static XElement Property(XElement expression, XElement type, string propertyName, IEnumerable<XElement> arguments = null) =>
            new XElement(nameof(Property), expression, type, Serialize.Value(propertyName), arguments == null ? null : Expressions(arguments));
        public static XElement Property(XElement expression, ITypeSymbol type, string propertyName) => Property(expression, Serialize.Type(type), propertyName);

        /// <summary>
        /// The constructor comes first, and the argument elements are flattened after it rather
        /// than wrapped.
        /// </summary>
        public static XElement New(XElement constructor, IEnumerable<XElement> arguments) => new XElement(nameof(New), constructor, arguments);
        /// <summary>
        /// The initializer values are wrapped into one array. Compare NewArrayBounds below, whose
        /// bounds sequence is flattened.
        /// </summary>
        public static XElement NewArrayInit(XElement elementType, IEnumerable<XElement> expressions) => new XElement(nameof(NewArrayInit), elementType, Expressions(expressions));
        public static XElement NewArrayInit(ITypeSymbol elementType, IEnumerable<XElement> expressions) => NewArrayInit(Serialize.Type(elementType), expressions);
        public static XElement NewArrayBounds(ITypeSymbol elementType, IEnumerable<XElement> bounds) => new XElement(nameof(NewArrayBounds), Serialize.Type(elementType), bounds);
        public static XElement ElementInit(XElement addMethod, XElement arguments) => new XElement(nameof(ElementInit), addMethod, arguments);
        /// <summary>
        /// The params initializers become sibling children after the new expression.
        /// </summary>
        public static XElement ListInit(XElement newExpression, params XElement[] initializers) => new XElement(nameof(ListInit), newExpression, initializers);
        public static XElement Bind(XElement member, XElement expression) => new XElement(nameof(Bind), member, expression);

        /// <summary>
        /// Each catch block is built by MakeCatchBlock below. TryCatchFinally keeps the argument
        /// order body, finally, handlers.
        /// </summary>
        public static XElement TryFinally(XElement body, XElement @finally) => new XElement(nameof(TryFinally), body, @finally);
        public static XElement TryCatch(XElement body, IEnumerable<XElement> handlers) => new XElement(nameof(TryCatch), body, handlers);
        public static XElement TryCatchFinally(XElement body, XElement @finally, IEnumerable<XElement> handlers) => new XElement(nameof(TryCatchFinally), body, @finally, handlers);
        /// <summary>
        /// All four children are passed in this order. A null filter or variable is dropped by
        /// XElement, which shortens the element.
        /// </summary>
        public static XElement MakeCatchBlock(XElement type, XElement variable, XElement body, XElement filter) => new XElement(nameof(MakeCatchBlock), type, variable, body, filter);

        /// <summary>
        /// A missing default case is written as Serialize.Null() instead of null. Otherwise
        /// XElement would drop it and the break label would move from the fourth child to the
        /// third.
        /// </summary>
        public static XElement Switch(XElement switchValue, XElement[] cases, XElement defaultCase, XElement breakLabel) =>
            new XElement(nameof(Switch), switchValue, Serialize.Array(cases, typeof(object)), defaultCase ?? Serialize.Null(), breakLabel);
        /// <summary>
        /// Test values and statements are each wrapped, so a SwitchCase always has exactly two
        /// children.
        /// </summary>
        public static XElement SwitchCase(XElement[] testValues, XElement[] statements) => new XElement(nameof(SwitchCase), Expressions(testValues), Expressions(statements));
        public static XElement DefaultSwitchCase(XElement[] statements) => new XElement(nameof(DefaultSwitchCase), Expressions(statements));

        // The runtime's custom nodes.
        public static XElement While(XElement test, XElement body, XElement breakLabel, XElement continueLabel) => new XElement(nameof(While), test, body, breakLabel, continueLabel);
        /// <summary>
        /// Do keeps the same child order as While, test then body then the two labels.
        /// </summary>
        public static XElement Do(XElement test, XElement body, XElement breakLabel, XElement continueLabel) => new XElement(nameof(Do), test, body, breakLabel, continueLabel);
        /// <summary>
        /// The labels come first, followed by the wrapped declarations, the condition, the wrapped
        /// initializers, the wrapped incrementors and finally the body.
        /// </summary>
        public static XElement For(XElement continueLabel, XElement breakLabel, XElement loopStartLabel, IEnumerable<XElement> declarations, XElement condition, IEnumerable<XElement> initializers, IEnumerable<XElement> incrementors, XElement body) =>
            new XElement(nameof(For), continueLabel, breakLabel, loopStartLabel, Expressions(declarations), condition, Expressions(initializers), Expressions(incrementors), body);
        /// <summary>
        /// The children are taken exactly as the caller orders them, so the caller alone fixes
        /// their layout.
        /// </summary>
        public static XElement Foreach(params XElement[] children) => new XElement(nameof(Foreach), children);
        /// <summary>
        /// The result type is that of the awaited value, serialized from the symbol.
        /// </summary>
        public static XElement Await(XElement expression, ITypeSymbol resultType) => new XElement(nameof(Await), expression, Serialize.Type(resultType));
        public static XElement IsPattern(XElement expression, XElement pattern) => new XElement(nameof(IsPattern), expression, pattern);
    }
}
