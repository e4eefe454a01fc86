/*
 * Turns C# syntax for deconstructing foreach loops, await, switch statements, patterns, base
 * access, generic names, interpolated strings and local declarations into XElement nodes, using
 * the semantic model in ConversionContext to attach types, methods and conversions. Each method
 * calls Convert recursively on child nodes and passes along a context that may carry break or
 * continue labels or a declaration-expression context. Labels and discard variables are named
 * through GetUniqueName, which advances the shared _uniqueCounter, so every name generated by one
 * builder instance is distinct.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using GalveTec.Ide.Infrastructure;
using GalveTec.Shared;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using Microsoft.CodeAnalysis.Editing;
using Microsoft.CodeAnalysis.FindSymbols;
using Microsoft.CodeAnalysis.Text;

namespace GalveTec.Ide.Serialization
{
    public partial class ExpressionTreeBuilder
    {
        /// <summary>
        /// Builds a Foreach node from the loop's semantic info (GetEnumerator, MoveNext, Current,
        /// Dispose, element type and both conversions) plus the converted collection,
        /// deconstruction variable and body.
        /// </summary>
        XElement ForEachVariableStatement(ForEachVariableStatementSyntax foreachStatement, ConversionContext conversionContext)
        {
            var info = conversionContext.SemanticModel.GetForEachStatementInfo(foreachStatement);

            // The labels are created before the body is converted, because the body needs them in
            // its context to resolve break and continue.
            var breakLabel = Expr.Label(GetUniqueName("break"));
            var continueLabel = Expr.Label(GetUniqueName("continue"));

            // The collection expression and variable are converted with the outer context, so only
            // the body sees this loop's labels.
            var expression = Convert(foreachStatement.Expression, conversionContext);
            var variable = Convert(foreachStatement.Variable, conversionContext);
            // A break or continue inside the body targets this loop, not an enclosing one.
            var block = Convert(foreachStatement.Statement, conversionContext.WithBreakLabel(breakLabel).WithContinueLabel(continueLabel));
            var getEnumeratorMethod = Serialize.MethodInfo(info.GetEnumeratorMethod);
            var moveNextMethod = Serialize.MethodInfo(info.MoveNextMethod);
            var current = MemberInfo(info.CurrentProperty, out _, conversionContext);
            var elementType = Serialize.Type(info.ElementType);
            var disposedMethod = Serialize.MethodInfo(info.DisposeMethod);
            // Both conversions are serialized as their ToString text rather than as structured
            // nodes.
            var currentConversion = Serialize.S(info.CurrentConversion.ToString());
            var elementConversion = Serialize.S(info.ElementConversion.ToString());
            return Expr.Foreach(breakLabel, continueLabel, expression, variable, block, getEnumeratorMethod, moveNextMethod, current, elementType, disposedMethod, currentConversion, elementConversion);
        }

        /// <summary>
        /// For an await expression GetTypeInfo gives the awaited result type, so awaiting a
        /// Task&lt;int&gt; records int.
        /// </summary>
        XElement AwaitExpression(AwaitExpressionSyntax awaitExpression, ConversionContext conversionContext)
        {
            var type = conversionContext.SemanticModel.GetTypeInfo(awaitExpression).Type;
            return Expr.Await(Convert(awaitExpression.Expression, conversionContext), type);
        }

        XElement SwitchStatement(SwitchStatementSyntax switchStatement, ConversionContext conversionContext)
        {
            // Each switch gets its own numbered break label, as loops do, so a nested switch
            // breaks out of itself.
            var breakLabel = Expr.Label(GetUniqueName("switchBreak"));
            // The switched-on expression is converted with the outer context; only the sections
            // get the switch's break label.
            var switchExpression = Convert(switchStatement.Expression, conversionContext);
            var newContext = conversionContext.WithBreakLabel(breakLabel);

            var ss = switchStatement.Sections;
            // The default section is passed separately; FirstOrDefault yields null when the switch
            // has no default, and C# allows at most one default label per switch.
            var defaultSection = Enumerable.FirstOrDefault(
                    ss.Where(s => s.Labels.Any(l => l.Kind() == SyntaxKind.DefaultSwitchLabel))
                        .Select(s => Convert(s, newContext)));
            // A section that mixes case and default labels, such as "case 1: default:", goes only
            // to the default slot, so its case labels are not emitted among these sections.
            var sections = ss.Where(s => s.Labels.All(l => l.Kind() != SyntaxKind.DefaultSwitchLabel))
                .Select(ss => Convert(ss, newContext))
                .ToArray();
            var s1 = Expr.Switch(switchExpression, sections, defaultSection, breakLabel);
            return s1;
        }

        /// <summary>
        /// Each label is dispatched through Convert to CaseSwitchLabel or CasePatternSwitchLabel;
        /// the statements are converted in order with the context carrying the switch's break
        /// label.
        /// </summary>
        XElement SwitchSection(SwitchSectionSyntax switchSection, ConversionContext converstionContext)
        {
            var statements = switchSection.Statements;
            var xStatements = statements.Select(s => Convert(s, converstionContext)).ToArray();
            var labels = switchSection.Labels;
            if (labels.Any(l => l.Kind() == SyntaxKind.DefaultSwitchLabel))
                return Expr.DefaultSwitchCase(xStatements); // default case is handled by SwitchStatement, so we just return the statments;

            var xLabels = labels.Select(l => Convert(l, converstionContext)).ToArray();
            return Expr.SwitchCase(xLabels, xStatements);
        }

        /// <summary>
        /// A plain case label contributes just its value expression.
        /// </summary>
        XElement CaseSwitchLabel(CaseSwitchLabelSyntax switchLabelSyntax, ConversionContext conversionContext)
        {
            return Convert(switchLabelSyntax.Value, conversionContext);
        }

        /// <summary>
        /// A pattern case label contributes the converted pattern.
        /// </summary>
        XElement CasePatternSwitchLabel(CasePatternSwitchLabelSyntax switchLabelSyntax, ConversionContext conversionContext)
        {
            var pattern = Convert(switchLabelSyntax.Pattern, conversionContext);
            return pattern;
        }

        /// <summary>
        /// The tested expression is always converted with the plain context; only the pattern side
        /// may get a different one.
        /// </summary>
        XElement IsPatternExpression(IsPatternExpressionSyntax isPattern, ConversionContext conversionContext)
        {
            // For a constant tuple pattern such as "x is (1, 2)", the pattern is converted under a
            // SimpleAssign declaration context whose Right is the tested expression.
            if (isPattern.Pattern is ConstantPatternSyntax cp && cp.Expression is TupleExpressionSyntax tuppleExpressionSyntax)
            {
                var patternContext = new DeclarationExpressionContext.SimpleAssign()
                {
                    Right = isPattern.Expression
                };

                var declarationContext = conversionContext.WithDeclarationExpressionContext(patternContext);
                return Expr.IsPattern(Convert(isPattern.Expression, conversionContext), Convert(isPattern.Pattern, declarationContext));
            }
            return Expr.IsPattern(Convert(isPattern.Expression, conversionContext), Convert(isPattern.Pattern, conversionContext));
        }

        /// <summary>
        /// Uses the declared local's type and name, so "is int n" gives a parameter n of type int.
        /// </summary>
        XElement SingleVariableDesignation(SingleVariableDesignationSyntax singleVariableDesignationSyntax, ConversionContext conversionContext)
        {
            var symbol = conversionContext.SemanticModel.GetDeclaredSymbol(singleVariableDesignationSyntax);
            var local = symbol as ILocalSymbol;
            return Serialize.Parameter(local.Type, singleVariableDesignationSyntax.Identifier.ValueText);
        }
        XElement DiscardDesignation(DiscardDesignationSyntax discardDesignationSyntax, ConversionContext conversionContext)
        {
            // Under a declaration pattern such as "is string _", the type comes from the pattern's
            // type syntax; elsewhere it comes from the parent node's converted type. Either way
            // the name is freshly generated, so several discards never share a parameter.
            if (discardDesignationSyntax.Parent is DeclarationPatternSyntax dp)
            {
                var pattern = conversionContext.SemanticModel.GetTypeInfo(dp.Type).ConvertedType;
                return Serialize.Parameter(pattern, GetUniqueName("discard"));
            }

            var type = conversionContext.SemanticModel.GetTypeInfo(discardDesignationSyntax.Parent).ConvertedType;
            return Serialize.Parameter(type, GetUniqueName("discard"));
        }

        /// <summary>
        /// Wraps the converted designation, a named variable or a discard, in a var pattern.
        /// </summary>
        XElement VarPattern(VarPatternSyntax varPatternSyntax, ConversionContext conversionContext)
        {
            return Serialize.VarPattern(Convert(varPatternSyntax.Designation, conversionContext));
        }

        /// <summary>
        /// Each optional part (designation, positional clause, property clause) becomes a Null
        /// element when absent, so the resulting node always has the same shape.
        /// </summary>
        XElement RecursivePattern(RecursivePatternSyntax recursivePatternSyntax, ConversionContext conversionContext)
        {
            var designation = recursivePatternSyntax.Designation != null
                ? Convert(recursivePatternSyntax.Designation, conversionContext)
                : Serialize.Null();

            var positionalPatternClauseSyntax = recursivePatternSyntax.PositionalPatternClause != null
                ? Convert(recursivePatternSyntax.PositionalPatternClause, conversionContext)
                : Serialize.Null();

            var propertyPatternSyntax = recursivePatternSyntax.PropertyPatternClause != null
                ? Convert(recursivePatternSyntax.PropertyPatternClause, conversionContext)
                : Serialize.Null();


            // The pattern operation is required; without it the deconstruct target and input type
            // cannot be found, so the method throws.
            var iRecursivePatternOperation = conversionContext.SemanticModel.GetOperation(recursivePatternSyntax) as Microsoft.CodeAnalysis.Operations.IPatternOperation;
            if (iRecursivePatternOperation == null)
            {
                throw new InvalidOperationException("iRecursivePatternOperation cannot be null for: " + recursivePatternSyntax);
            }

            // DeconstructSymbol is read by reflection as a public instance property of the runtime
            // operation object.
            var symbol = iRecursivePatternOperation.GetType().GetProperty("DeconstructSymbol", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public).GetValue(iRecursivePatternOperation);

            XElement deconstructMethodInfo = null;

            // The symbol is serialized as method info when it is a method, as a type when it is a
            // type symbol, and as Null otherwise.
            var methodSymbols = symbol as IMethodSymbol;
            if (methodSymbols != null)
                deconstructMethodInfo = Serialize.MethodInfo(methodSymbols);
            else
            {
                var typeSymbol = symbol as ITypeSymbol;
                if (typeSymbol != null)
                    deconstructMethodInfo = Serialize.Type(typeSymbol);
                else
                    deconstructMethodInfo = Serialize.Null();
            }

            // The pattern's input type is recorded as the out type of the recursive pattern.
            var outType = Serialize.Type(iRecursivePatternOperation.GetInputType());

            return Serialize.RecursivePattern(designation, positionalPatternClauseSyntax, propertyPatternSyntax, deconstructMethodInfo, outType);
        }

        XElement PropertyPatternClause(PropertyPatternClauseSyntax propertyPatternClauseSyntax, ConversionContext conversionContext)
        {
            // Each subpattern contributes only its converted pattern, in source order.
            var items = propertyPatternClauseSyntax.Subpatterns.Select(s => Convert(s.Pattern, conversionContext)).ToArray();
            return Serialize.PropertyPatternClause(items);
        }

        XElement PositionalPatternClause(PositionalPatternClauseSyntax positionalPatternClauseSyntax, ConversionContext conversionContext)
        {
            // As with property clauses, only the subpatterns' patterns are kept, in positional
            // order.
            var patterns = positionalPatternClauseSyntax.Subpatterns.Select(s => Convert(s.Pattern, conversionContext)).ToArray();
            var typeInfo = conversionContext.SemanticModel.GetTypeInfo(positionalPatternClauseSyntax);
            return Serialize.PositionalPatternClause(patterns);
        }

        XElement DiscardPattern(DiscardPatternSyntax discardPatternSyntax, ConversionContext conversionContext)
        {
            // A discard pattern carries only its converted type.
            var discardPatternSyntaxtype = conversionContext.SemanticModel.GetTypeInfo(discardPatternSyntax).ConvertedType;
            return Serialize.DiscardPattern(discardPatternSyntaxtype);
        }

        XElement DeclarationPattern(DeclarationPatternSyntax declarationPatternSyntax, ConversionContext conversionContext)
        {
            // The designation conversion supplies the type: SingleVariableDesignation uses the
            // local's type, and DiscardDesignation uses the pattern's type syntax.
            return Serialize.DeclarationPattern(Convert(declarationPatternSyntax.Designation, conversionContext));
        }
        /// <summary>
        /// A constant pattern wraps its converted constant expression.
        /// </summary>
        XElement ConstantPattern(ConstantPatternSyntax constantPatternSyntax, ConversionContext conversionContext)
        {
            var expression = Convert(constantPatternSyntax.Expression, conversionContext);
            return Serialize.ConstantPattern(expression);
        }

        // https://documentation.help/C-Sharp-7.0/BaseExpression.html
        // base expression
        XElement BaseExpression(BaseExpressionSyntax baseExpression, ConversionContext conversionContext)
        {
            // Base access needs no semantic information and becomes a bare Base node.
            return Serialize.Base();
        }

        // https://docs.microsoft.com/en-us/dotnet/csharp/programming-guide/generics/introduction-to-generics
        XElement GenericName(GenericNameSyntax genericName, ConversionContext conversionContext)
        {
            // Resolves the generic name to its converted type, so List<int> becomes the closed
            // type List<int>.
            var genericNameSyntaxType = conversionContext.SemanticModel.GetTypeInfo(genericName).ConvertedType;
            return Serialize.Type(genericNameSyntaxType);
        }

        /// <summary>
        /// Lowers the interpolated string to a call to string.Format(string, object[]) with a
        /// composite format string and an object array of the interpolated values.
        /// </summary>
        XElement InterpolatedStringExpression(InterpolatedStringExpressionSyntax interpolatedString, ConversionContext conversionContext)
        {
            var formatstring = "";
            var contents = interpolatedString.Contents;
            var expressions = new List<XElement>();
            foreach (var content in contents)
            {
                if (content is InterpolatedStringTextSyntax text)
                {
                    // Literal text is appended as its value, so an escape such as \n becomes the
                    // character; braces stay doubled, as the composite format string wants them.
                    formatstring += text.TextToken.ValueText;
                }
                else if (content is InterpolationSyntax interpolation)
                {
                    // Each interpolation becomes a positional placeholder whose index is its
                    // position in the argument list, so "a{x,5}b{y:F2}" yields "a{0,5}b{1:F2}" with
                    // x and y boxed to object in that order.
                    var alignment = interpolation.AlignmentClause != null ? "," + conversionContext.SemanticModel.GetConstantValue(interpolation.AlignmentClause.Value).Value : "";
                    // The format clause text is copied verbatim after a colon, while the alignment
                    // is the constant value of its expression, so "{x,-5}" gives ",-5".
                    var format = interpolation.FormatClause != null ? ":" + interpolation.FormatClause.FormatStringToken.ValueText : "";
                    formatstring += "{" + expressions.Count + alignment + format + "}";
                    expressions.Add(Expr.Convert(Convert(interpolation.Expression, conversionContext), Serialize.Type(typeof(object))));
                }
            }

            var stringType = Serialize.Type(typeof(string));
            var objectArrayType = Serialize.Type(typeof(object[]));
            // Describes the static string.Format overload taking a string and an object array,
            // declared on and returning string.
            var formatMethodInfo = Serialize.MethodInfo(stringType, stringType, "Format", new[] { stringType, objectArrayType });
            var array = Expr.NewArrayInit(Serialize.Type(typeof(object)), expressions);
            var formatStringConstant = Expr.Constant(formatstring);
            // The format constant and the boxed-argument array are passed as an object-typed
            // argument array.
            return Expr.CallStatic(formatMethodInfo, Serialize.Array(new[] { formatStringConstant, array }, Serialize.Type(typeof(object))));
        }

        /// <summary>
        /// Returns the raw token text, so escapes stay unprocessed, unlike the ValueText used in
        /// InterpolatedStringExpression.
        /// </summary>
        XElement InterpolatedStringText(InterpolatedStringTextSyntax textSyntax, ConversionContext conversionContext)
        {
            return Serialize.Value(textSyntax.TextToken.Text);
        }
        /// <summary>
        /// Only the interpolated expression is converted; any alignment or format clause is not
        /// part of this result.
        /// </summary>
        XElement Interpolation(InterpolationSyntax interpolation, ConversionContext conversionContext)
        {
            return Convert(interpolation.Expression, conversionContext);
        }

        /// <summary>
        /// Post-increment returns the current counter value and then advances it, so consecutive
        /// calls give consecutive ids.
        /// </summary>
        int GetUniqueId() => _uniqueCounter++;
        /// <summary>
        /// With the counter at 3, GetUniqueName("break") gives "$__break$3"; a '$' cannot occur in
        /// a C# identifier, so these names cannot clash with user variables.
        /// </summary>
        string GetUniqueName(string nameBase) => $"$__{nameBase}${GetUniqueId()}";

        /// <summary>
        /// Every declarator becomes a parameter of the single declared type, returned through
        /// parameters, and only declarators with an initializer add an Assign statement. For "int a
        /// = 1, b;" both a and b become parameters, and one Assign to a is returned.
        /// </summary>
        IReadOnlyList<XElement> SerializeVariableDeclarationSyntax(VariableDeclarationSyntax vd, out List<XElement> parameters, ConversionContext conversionContext)
        {
            parameters = new List<XElement>();
            var statements = new List<XElement>();

            var (lhsType, _) = GetNodeType(vd.Type, conversionContext);
            foreach (var v in vd.Variables)
            {
                var n = v.Identifier.ValueText;
                var parm = Serialize.Parameter(lhsType, n);
                parameters.Add(parm);

                if (v.Initializer != null)
                {
                    var nodeLhs = parm;
                    // The whole initializer clause is passed to Convert, not just its value
                    // expression.
                    var nodeRhs = Convert(v.Initializer, conversionContext);
                    // The same parameter element serves as the declaration and as the assignment
                    // target.
                    var node = new XElement("Assign", nodeLhs, nodeRhs);
                    statements.Add(node);
                }
            }

            return statements;
        }
    }
}
