/*
 * Builds, for each builder instance, a table that routes a Roslyn syntax node to the method that
 * turns it into an XElement, with the node's SyntaxKind as the key. The table covers names and
 * types, literals, operators, assignments, statements, clauses, patterns, lambdas, local
 * functions, method declarations and interpolated strings. Each entry comes from MakeHandler given
 * the matching syntax class and a handler method. The result has the single delegate shape the
 * table stores, a SyntaxNode plus a ConversionContext in and an XElement out. The constructor also
 * stores the SemanticModel it is given.
 */
using System;
using System.Collections.Generic;
using System.Xml.Linq;


using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using Microsoft.CodeAnalysis.Formatting;

namespace GalveTec.Ide.Serialization
{
    public partial class ExpressionTreeBuilder
    {
        /// <summary>
        /// The constructor is private, so only code inside this partial class can create a builder.
        /// It stores the semantic model first and then fills the handler table, so both are set
        /// once the constructor returns. Nothing here checks the argument or limits the table to
        /// the tree the model came from. The table is rebuilt for every instance rather than
        /// shared, so two builders never share entries.
        /// </summary>
        private ExpressionTreeBuilder(SemanticModel semanticModel)
        {
            // A Roslyn SemanticModel answers symbol and type questions only for nodes of the
            // syntax tree it was created from. The constructor keeps the argument exactly as
            // passed and does not check it for null. A null model would be stored as it is.
            _initialSemanticModel = semanticModel;
            #region Handlers - Generated
            // The table is keyed by SyntaxKind rather than by syntax class because one class
            // covers many kinds. For example, `a + b` and `a - b` are both BinaryExpressionSyntax,
            // but their kinds are AddExpression and SubtractExpression, so they reach
            // AddExpression and SubtractExpression respectively. Likewise,
            // InitializerExpressionSyntax is registered only under ArrayInitializerExpression, so
            // object and collection initializers have no entry. The collection initializer calls
            // Dictionary.Add for each pair, so listing a kind twice would throw ArgumentException
            // while the builder is being constructed. Each kind must therefore appear once.
            _handlers = new Dictionary<SyntaxKind, Func<SyntaxNode, ExpressionTreeBuilder.ConversionContext, XElement>>
            {
                { SyntaxKind.Block, MakeHandler<BlockSyntax>(Block) },
                { SyntaxKind.IdentifierName, MakeHandler<IdentifierNameSyntax>(IdentifierName) },
                { SyntaxKind.QualifiedName, MakeHandler<QualifiedNameSyntax>(QualifiedName) },
                { SyntaxKind.PredefinedType, MakeHandler<PredefinedTypeSyntax>(PredefinedType) },
                { SyntaxKind.ArrayType, MakeHandler<ArrayTypeSyntax>(ArrayType) },
                { SyntaxKind.NullableType, MakeHandler<NullableTypeSyntax>(NullableType) },
                { SyntaxKind.ParenthesizedExpression, MakeHandler<ParenthesizedExpressionSyntax>(ParenthesizedExpression) },
                { SyntaxKind.ConditionalExpression, MakeHandler<ConditionalExpressionSyntax>(ConditionExpression) },
                { SyntaxKind.InvocationExpression, MakeHandler<InvocationExpressionSyntax>(InvocationExpression) },
                { SyntaxKind.ElementAccessExpression, MakeHandler<ElementAccessExpressionSyntax>(ElementAccessExpression) },
                { SyntaxKind.Argument, MakeHandler<ArgumentSyntax>(Argument) },
                { SyntaxKind.CastExpression, MakeHandler<CastExpressionSyntax>(CastExpression) },
                { SyntaxKind.SimpleLambdaExpression, MakeHandler<SimpleLambdaExpressionSyntax>(SimpleLambdaExpression) },
                { SyntaxKind.ParenthesizedLambdaExpression, MakeHandler<ParenthesizedLambdaExpressionSyntax>(ParenthesizedLambdaExpression) },
                { SyntaxKind.ArrayInitializerExpression, MakeHandler<InitializerExpressionSyntax>(ArrayInitializerExpression) },
                { SyntaxKind.ArrayCreationExpression, MakeHandler<ArrayCreationExpressionSyntax>(ArrayCreationExpression) },
                { SyntaxKind.ObjectCreationExpression, MakeHandler<ObjectCreationExpressionSyntax>(ObjectCreationExpression) },
                { SyntaxKind.ImplicitArrayCreationExpression, MakeHandler<ImplicitArrayCreationExpressionSyntax>(ImplicitArrayCreationExpression) },
                { SyntaxKind.LeftShiftExpression, MakeHandler<BinaryExpressionSyntax>(LeftShiftExpression) },
                { SyntaxKind.RightShiftExpression, MakeHandler<BinaryExpressionSyntax>(RightShiftExpression) },
                { SyntaxKind.LogicalOrExpression, MakeHandler<BinaryExpressionSyntax>(LogicalOrExpression) },
                { SyntaxKind.LogicalAndExpression, MakeHandler<BinaryExpressionSyntax>(LogicalAndExpression) },
                { SyntaxKind.EqualsExpression, MakeHandler<BinaryExpressionSyntax>(EqualsExpression) },
                { SyntaxKind.NotEqualsExpression, MakeHandler<BinaryExpressionSyntax>(NotEqualsExpression) },
                { SyntaxKind.LessThanOrEqualExpression, MakeHandler<BinaryExpressionSyntax>(LessThanOrEqualExpression) },
                { SyntaxKind.LessThanExpression, MakeHandler<BinaryExpressionSyntax>(LessThanExpression) },
                { SyntaxKind.GreaterThanExpression, MakeHandler<BinaryExpressionSyntax>(GreaterThanExpression) },
                { SyntaxKind.GreaterThanOrEqualExpression, MakeHandler<BinaryExpressionSyntax>(GreaterThanOrEqualExpression) },
                { SyntaxKind.IsExpression, MakeHandler<BinaryExpressionSyntax>(IsExpression) },
                { SyntaxKind.AsExpression, MakeHandler<BinaryExpressionSyntax>(AsExpression) },
                { SyntaxKind.CoalesceExpression, MakeHandler<BinaryExpressionSyntax>(CoalesceExpression) },
                { SyntaxKind.SimpleMemberAccessExpression, MakeHandler<MemberAccessExpressionSyntax>(SimpleMemberAccessExpression) },
                { SyntaxKind.ConditionalAccessExpression, MakeHandler<ConditionalAccessExpressionSyntax>(ConditionalAccessExpression) },
                { SyntaxKind.SimpleAssignmentExpression, MakeHandler<AssignmentExpressionSyntax>(SimpleAssignmentExpression) },
                { SyntaxKind.BitwiseOrExpression, MakeHandler<BinaryExpressionSyntax>(BitwiseOrExpression) },
                { SyntaxKind.BitwiseAndExpression, MakeHandler<BinaryExpressionSyntax>(BitwiseAndExpression) },
                { SyntaxKind.ExclusiveOrExpression, MakeHandler<BinaryExpressionSyntax>(ExclusiveOr) },
                { SyntaxKind.VariableDeclaration, MakeHandler<VariableDeclarationSyntax>(VariableDeclaration) },
                { SyntaxKind.VariableDeclarator, MakeHandler<VariableDeclaratorSyntax>(VariableDeclarator) },
                { SyntaxKind.AddAssignmentExpression, MakeHandler<AssignmentExpressionSyntax>(AddAssignmentExpression) },
                { SyntaxKind.SubtractAssignmentExpression, MakeHandler<AssignmentExpressionSyntax>(SubtractAssignmentExpression) },
                { SyntaxKind.MultiplyAssignmentExpression, MakeHandler<AssignmentExpressionSyntax>(MultiplyAssignmentExpression) },
                { SyntaxKind.DivideAssignmentExpression, MakeHandler<AssignmentExpressionSyntax>(DivideAssignmentExpression) },
                { SyntaxKind.ModuloAssignmentExpression, MakeHandler<AssignmentExpressionSyntax>(ModuloAssignmentExpression) },
                { SyntaxKind.AddExpression, MakeHandler<BinaryExpressionSyntax>(AddExpression) },
                { SyntaxKind.SubtractExpression, MakeHandler<BinaryExpressionSyntax>(SubtractExpression) },
                { SyntaxKind.MultiplyExpression, MakeHandler<BinaryExpressionSyntax>(MultiplyExpression) },
                { SyntaxKind.DivideExpression, MakeHandler<BinaryExpressionSyntax>(DivideExpression) },
                { SyntaxKind.ModuloExpression, MakeHandler<BinaryExpressionSyntax>(ModuloExpression) },
                { SyntaxKind.AndAssignmentExpression, MakeHandler<AssignmentExpressionSyntax>(AndAssignmentExpression) },
                { SyntaxKind.ExclusiveOrAssignmentExpression, MakeHandler<AssignmentExpressionSyntax>(ExclusiveOrAssignmentExpression) },
                { SyntaxKind.OrAssignmentExpression, MakeHandler<AssignmentExpressionSyntax>(OrAssignmentExpression) },
                { SyntaxKind.LeftShiftAssignmentExpression, MakeHandler<AssignmentExpressionSyntax>(LeftShiftAssignmentExpression) },
                { SyntaxKind.RightShiftAssignmentExpression, MakeHandler<AssignmentExpressionSyntax>(RightShiftAssignmentExpression) },
                { SyntaxKind.UnaryPlusExpression, MakeHandler<PrefixUnaryExpressionSyntax>(UnaryPlusExpression) },
                { SyntaxKind.UnaryMinusExpression, MakeHandler<PrefixUnaryExpressionSyntax>(UnaryMinusExpression) },
                { SyntaxKind.LogicalNotExpression, MakeHandler<PrefixUnaryExpressionSyntax>(LogicalNotExpression) },
                { SyntaxKind.PreIncrementExpression, MakeHandler<PrefixUnaryExpressionSyntax>(PreIncrementExpression) },
                { SyntaxKind.PreDecrementExpression, MakeHandler<PrefixUnaryExpressionSyntax>(PreDecrementExpression) },
                { SyntaxKind.PostIncrementExpression, MakeHandler<PostfixUnaryExpressionSyntax>(PostIncrementExpression) },
                { SyntaxKind.PostDecrementExpression, MakeHandler<PostfixUnaryExpressionSyntax>(PostDecrementExpression) },
                { SyntaxKind.NumericLiteralExpression, MakeHandler<LiteralExpressionSyntax>(NumericLiteralExpression) },
                { SyntaxKind.StringLiteralExpression, MakeHandler<LiteralExpressionSyntax>(StringLiteralExpression) },
                { SyntaxKind.CharacterLiteralExpression, MakeHandler<LiteralExpressionSyntax>(CharacterLiteralExpression) },
                { SyntaxKind.TrueLiteralExpression, MakeHandler<LiteralExpressionSyntax>(TrueLiteralExpression) },
                { SyntaxKind.FalseLiteralExpression, MakeHandler<LiteralExpressionSyntax>(FalseLiteralExpression) },
                { SyntaxKind.NullLiteralExpression, MakeHandler<LiteralExpressionSyntax>(NullLiteralExpression) },
                { SyntaxKind.DefaultLiteralExpression, MakeHandler<LiteralExpressionSyntax>(DefaultLiteralExpression) },
                { SyntaxKind.TypeOfExpression, MakeHandler<TypeOfExpressionSyntax>(TypeOfExpression) },
                { SyntaxKind.DefaultExpression, MakeHandler<DefaultExpressionSyntax>(DefaultExpression) },
                { SyntaxKind.LocalDeclarationStatement, MakeHandler<LocalDeclarationStatementSyntax>(LocalDeclarationStatement) },
                { SyntaxKind.EqualsValueClause, MakeHandler<EqualsValueClauseSyntax>(EqualsValueClause) },
                { SyntaxKind.ExpressionStatement, MakeHandler<ExpressionStatementSyntax>(ExpressionStatement) },
                { SyntaxKind.EmptyStatement, MakeHandler<EmptyStatementSyntax>(EmptyStatement) },
                { SyntaxKind.ReturnStatement, MakeHandler<ReturnStatementSyntax>(ReturnStatement) },
                { SyntaxKind.IfStatement, MakeHandler<IfStatementSyntax>(IfStatement) },
                { SyntaxKind.ElseClause, MakeHandler<ElseClauseSyntax>(ElseClause) },
                { SyntaxKind.LocalFunctionStatement, MakeHandler<LocalFunctionStatementSyntax>(LocalFunctionStatement) },
                { SyntaxKind.CompilationUnit, MakeHandler<CompilationUnitSyntax>(CompilationUnit) },
                { SyntaxKind.MethodDeclaration, MakeHandler<MethodDeclarationSyntax>(MethodDeclaration) },
                { SyntaxKind.ParameterList, MakeHandler<ParameterListSyntax>(ParameterList) },
                { SyntaxKind.Parameter, MakeHandler<ParameterSyntax>(Parameter) },
                { SyntaxKind.ArrowExpressionClause, MakeHandler<ArrowExpressionClauseSyntax>(ArrowExpressionClause) },
                { SyntaxKind.ThisExpression, MakeHandler<ThisExpressionSyntax>(This) },
                { SyntaxKind.MemberBindingExpression, MakeHandler<MemberBindingExpressionSyntax>(MemberBindingExpression) },
                { SyntaxKind.ForStatement, MakeHandler<ForStatementSyntax>(ForStatementSyntax) },
                { SyntaxKind.WhileStatement, MakeHandler<WhileStatementSyntax>(WhileStatement) },
                { SyntaxKind.DoStatement, MakeHandler<DoStatementSyntax>(DoStatement) },
                { SyntaxKind.ForEachStatement, MakeHandler<ForEachStatementSyntax>(ForEachStatement) },
                { SyntaxKind.ForEachVariableStatement, MakeHandler<ForEachVariableStatementSyntax>(ForEachVariableStatement) },
                { SyntaxKind.ContinueStatement, MakeHandler<ContinueStatementSyntax>(ContinueStatementSyntax) },
                { SyntaxKind.BreakStatement, MakeHandler<BreakStatementSyntax>(BreakStatementSyntax) },
                { SyntaxKind.TryStatement, MakeHandler<TryStatementSyntax>(TryStatement) },
                { SyntaxKind.CatchClause, MakeHandler<CatchClauseSyntax>(CatchClause) },
                { SyntaxKind.CatchFilterClause, MakeHandler<CatchFilterClauseSyntax>(CatchFilterClause) },
                { SyntaxKind.FinallyClause, MakeHandler<FinallyClauseSyntax>(FinallyClause) },
                { SyntaxKind.ThrowStatement, MakeHandler<ThrowStatementSyntax>(ThrowStatement) },
                { SyntaxKind.ThrowExpression, MakeHandler<ThrowExpressionSyntax>(ThrowExpression) },
                { SyntaxKind.UsingStatement, MakeHandler<UsingStatementSyntax>(UsingStatement) },
                { SyntaxKind.DeclarationExpression, MakeHandler<DeclarationExpressionSyntax>(DeclarationExpression) },
                { SyntaxKind.TupleExpression, MakeHandler<TupleExpressionSyntax>(TupleExpression) },
                { SyntaxKind.LockStatement, MakeHandler<LockStatementSyntax>(LockStatement) },
                { SyntaxKind.AwaitExpression, MakeHandler<AwaitExpressionSyntax>(AwaitExpression) },
                { SyntaxKind.SwitchStatement, MakeHandler<SwitchStatementSyntax>(SwitchStatement) },
                { SyntaxKind.SwitchSection, MakeHandler<SwitchSectionSyntax>(SwitchSection) },
                { SyntaxKind.CaseSwitchLabel, MakeHandler<CaseSwitchLabelSyntax>(CaseSwitchLabel) },
                { SyntaxKind.CasePatternSwitchLabel, MakeHandler<CasePatternSwitchLabelSyntax>(CasePatternSwitchLabel) },
                { SyntaxKind.IsPatternExpression, MakeHandler<IsPatternExpressionSyntax>(IsPatternExpression) },
                { SyntaxKind.ConstantPattern, MakeHandler<ConstantPatternSyntax>(ConstantPattern) },
                { SyntaxKind.DeclarationPattern, MakeHandler<DeclarationPatternSyntax>(DeclarationPattern) },
                { SyntaxKind.SingleVariableDesignation, MakeHandler<SingleVariableDesignationSyntax>(SingleVariableDesignation) },
                { SyntaxKind.ParenthesizedVariableDesignation, MakeHandler<ParenthesizedVariableDesignationSyntax>(ParenthesizedVariableDesignation) },
                { SyntaxKind.DiscardDesignation, MakeHandler<DiscardDesignationSyntax>(DiscardDesignation) },
                { SyntaxKind.BaseExpression, MakeHandler<BaseExpressionSyntax>(BaseExpression) },
                { SyntaxKind.GenericName, MakeHandler<GenericNameSyntax>(GenericName) },
                { SyntaxKind.DiscardPattern, MakeHandler<DiscardPatternSyntax>(DiscardPattern) },
                { SyntaxKind.PositionalPatternClause, MakeHandler<PositionalPatternClauseSyntax>(PositionalPatternClause) },
                { SyntaxKind.PropertyPatternClause, MakeHandler<PropertyPatternClauseSyntax>(PropertyPatternClause) },
                { SyntaxKind.RecursivePattern, MakeHandler<RecursivePatternSyntax>(RecursivePattern) },
                { SyntaxKind.VarPattern, MakeHandler<VarPatternSyntax>(VarPattern) },
                { SyntaxKind.InterpolatedStringExpression, MakeHandler<InterpolatedStringExpressionSyntax>(InterpolatedStringExpression) },
                { SyntaxKind.InterpolatedStringText, MakeHandler<InterpolatedStringTextSyntax>(InterpolatedStringText) },
                { SyntaxKind.Interpolation, MakeHandler<InterpolationSyntax>(Interpolation) },
            };
            #endregion
        }
    }
}
