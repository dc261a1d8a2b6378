/*
 * Rewrites calls to methods whose configured signature has changed by removing the configured
 * arguments. It does this as a syntax walker that records text edits in UpdateCollector at
 * positions in the unchanged source, without altering the tree. Each invocation is matched to a
 * MethodSignatureChangeConfig by a text filter and then the semantic model. ProcessInvocation
 * stores the call in Invocation and RemovingAllArgsStartingAt, adds braces around a lone statement
 * body, finds the enclosing statement or member, and passes each configured index to
 * RemoveArgument. An argument with no side effect is deleted; otherwise it is commented out where
 * no statement can precede it, or moved into a variable declared before the statement.
 */
using APIUpdater.Framework.Configuration;
using APIUpdater.Framework.Core.Replacements;
using APIUpdater.Framework.Log;
using APIUpdater.Framework.Util;
using CSharpUpdater.Extensions;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using System.Collections.Generic;
using System.Linq;

namespace CSharpUpdater.Steps
{
    internal class MethodSignatureChanger : UpdaterASTVisitorBase
    {
        /// <summary>
        /// Set for each matched call by ProcessInvocation from the argument count and removal
        /// indices, read by HasNoSeparatorLeftToRemove, and overwritten by the next matched call.
        /// </summary>
        public int RemovingAllArgsStartingAt { get; private set; }
        /// <summary>
        /// The call being rewritten, set before any argument is removed; the comma cleanup reads
        /// argument and token positions from it rather than from the argument's own parent.
        /// </summary>
        public InvocationExpressionSyntax Invocation { get; set; }

        public MethodSignatureChanger(CSharpUpdaterContext context)
            : base(context)
        {
        }

        public override void VisitInvocationExpression(InvocationExpressionSyntax node)
        {
            // Visiting children first means calls nested in this one, such as calls in its
            // arguments, are handled before the outer call.
            base.VisitInvocationExpression(node);
            IMethodSymbol method;
            // Only the callee expression (e.g. obj.Method) is matched, so text in the arguments
            // cannot pass the name filter.
            var updateConfig = ConfiguredUpdateFor(node.Expression, out method);
            if (updateConfig == null) return;
            ProcessInvocation(node, method.Name, updateConfig.Removals);
            // A matched call that asks for another round keeps the request for the rest of the file.
            RequiresAnotherPass |= updateConfig.ForceUpdateRound;
        }

        public override void VisitMemberAccessExpression(MemberAccessExpressionSyntax node)
        {
            base.VisitMemberAccessExpression(node);
            // A member access whose parent is an invocation is the callee and is handled by
            // VisitInvocationExpression; any other use of a configured method has no argument list
            // to edit, so it is only reported.
            if (node.Parent.IsKind(SyntaxKind.InvocationExpression)) return;
            IMethodSymbol method;
            if (ConfiguredUpdateFor(node, out method) == null) return;
            UpdaterContext.Listener.Log(LogLevel.Error, "{0}: delegates to method '{1}' cannot be automatically updated (signature change). Please, fix this manually.",
                node.PathAndLocation(), method);
        }

        /// <summary>
        /// Returns the single config whose source spec matches the resolved symbol, or null. A
        /// substring test on the expression text narrows the candidates before the semantic model
        /// is asked. With two matching configs SingleOrDefault throws.
        /// </summary>
        private MethodSignatureChangeConfig ConfiguredUpdateFor(ExpressionSyntax expression, out IMethodSymbol resolvedMethod)
        {
            var expressionAsString = expression.ToString();
			var candidateConfigs = Configuration.MethodSignatureChanges.Where(msc => expressionAsString.Contains(msc.Source.MemberName));
            resolvedMethod = null;
			if (!candidateConfigs.Any()) return null;
            var symbol = SymbolInfoFor(expression);
            resolvedMethod = symbol.Symbol as IMethodSymbol;
            // An expression that binds to no single symbol, e.g. ambiguous overloads or a binding
            // error, gets no update.
            if (symbol.Symbol == null) return null;
            var candidate = symbol.Symbol.AsMemberReferenceSpec();
			return candidateConfigs.SingleOrDefault(signatureChange => signatureChange.Source.Matches(candidate));
        }

        private void ProcessInvocation(InvocationExpressionSyntax invocation, string methodName, IEnumerable<int> removals)
        {
            RemovingAllArgsStartingAt = Utils.StartIndexForSequentialArgumentsRemoval(invocation.ArgumentList.Arguments.Count, removals);
            // Must be set before RemoveArgument runs, because the separator cleanup reads
            // positions from Invocation.
            Invocation = invocation;
            // Braces are added before insertion points are taken, so a single-statement if or
            // foreach body can receive a hoisted declaration and keep it under its parent.
            WrapStatementsInBlockIfNeeded(invocation.Expression);
            // The nearest enclosing statement or member; its start is where hoisted argument
            // declarations are placed.
            var placeWhereStatementIsNecessary = invocation.FirstAncestorOrSelf<SyntaxNode>(ancestor =>
                                                                                           ancestor.Kind() == SyntaxKind.ReturnStatement ||
                                                                                           ancestor.Kind() == SyntaxKind.ExpressionStatement ||
                                                                                           ancestor.Kind() == SyntaxKind.IfStatement ||
                                                                                           ancestor.Kind() == SyntaxKind.YieldReturnStatement ||
                                                                                           ancestor.Kind() == SyntaxKind.ForEachStatement ||
                                                                                           ancestor.Kind() == SyntaxKind.SwitchStatement ||
                                                                                           ancestor.Kind() == SyntaxKind.ConditionalExpression ||
                                                                                           ancestor.Kind() == SyntaxKind.CoalesceExpression ||
                                                                                           ancestor.Kind() == SyntaxKind.LocalDeclarationStatement ||
                                                                                           ancestor.Kind() == SyntaxKind.PropertyDeclaration ||
                                                                                           ancestor.Kind() == SyntaxKind.MethodDeclaration ||
                                                                                           ancestor.Kind() == SyntaxKind.ConstructorDeclaration ||
                                                                                           ancestor.Kind() == SyntaxKind.FieldDeclaration ||
                                                                                           ancestor.Kind() == SyntaxKind.EventFieldDeclaration ||
                                                                                           ancestor.Kind() == SyntaxKind.IndexerDeclaration ||
                                                                                           ancestor.Kind() == SyntaxKind.OperatorDeclaration ||
                                                                                           ancestor.Kind() == SyntaxKind.ConversionOperatorDeclaration ||
                                                                                           ancestor.Kind() == SyntaxKind.PrimaryConstructorBaseType ||
                                                                                           ancestor.Kind() == SyntaxKind.DestructorDeclaration);
            // True where no statement can go just before that node: in a member outside any
            // statement, such as a field initializer, or in a ?: or ?? operand, where moving the
            // argument out would run it even when that operand is not evaluated.
            var noStatementBefore = placeWhereStatementIsNecessary.Kind() == SyntaxKind.PropertyDeclaration ||
                                    placeWhereStatementIsNecessary.Kind() == SyntaxKind.MethodDeclaration ||
                                    placeWhereStatementIsNecessary.Kind() == SyntaxKind.ConstructorDeclaration ||
                                    placeWhereStatementIsNecessary.Kind() == SyntaxKind.DestructorDeclaration ||
                                    placeWhereStatementIsNecessary.Kind() == SyntaxKind.FieldDeclaration ||
                                    placeWhereStatementIsNecessary.Kind() == SyntaxKind.EventFieldDeclaration ||
                                    placeWhereStatementIsNecessary.Kind() == SyntaxKind.IndexerDeclaration ||
                                    placeWhereStatementIsNecessary.Kind() == SyntaxKind.OperatorDeclaration ||
                                    placeWhereStatementIsNecessary.Kind() == SyntaxKind.ConversionOperatorDeclaration ||
                                    placeWhereStatementIsNecessary.Kind() == SyntaxKind.PrimaryConstructorBaseType ||
                                    placeWhereStatementIsNecessary.Kind() == SyntaxKind.CoalesceExpression ||
                                    placeWhereStatementIsNecessary.Kind() == SyntaxKind.ConditionalExpression;

            var placeInvocationStarts = placeWhereStatementIsNecessary.AsSourceRange().Start;
            // Indices refer to the original argument list, since edits are only recorded and the
            // tree does not change during the loop.
            foreach (var argIndexToRemove in removals)
            {
                RemoveArgument(placeInvocationStarts, invocation.ArgumentList, argIndexToRemove, methodName, noStatementBefore);
            }

        }

        /// <summary>
        /// Wraps the statement holding the invocation in braces when its parent is neither a block nor a switch section,
        /// so that new statements can be inserted before it.
        /// </summary>
        /// <param name="statementToWrap"></param>
        private void WrapStatementsInBlockIfNeeded(SyntaxNode statementToWrap)
        {
            // Climbs to the nearest statement of a kind that can hold the call; a call inside none
            // of them, such as in a field initializer, gets no braces.
            while (    statementToWrap != null
                   && !statementToWrap.IsKind(SyntaxKind.ExpressionStatement)
                   && !statementToWrap.IsKind(SyntaxKind.LocalDeclarationStatement)
                   && !statementToWrap.IsKind(SyntaxKind.IfStatement)
                   && !statementToWrap.IsKind(SyntaxKind.ReturnStatement)
                   && !statementToWrap.IsKind(SyntaxKind.ForEachStatement)
                   && !statementToWrap.IsKind(SyntaxKind.SwitchStatement)
                   && !statementToWrap.IsKind(SyntaxKind.YieldReturnStatement))
            {
                statementToWrap = statementToWrap.Parent;
            }

            if (statementToWrap == null)
                return;

            // Statements in a block or switch section can already have others inserted before
            // them.
            if (statementToWrap.Parent.IsKind(SyntaxKind.Block) || statementToWrap.Parent.IsKind(SyntaxKind.SwitchSection))
                return;

            var range = statementToWrap.AsSourceRange();
            // These apply to (multi-)single-statement parents.
            UpdateCollector.Insert(new SourcePosition(range.Start.Line, range.Start.Column - 1), " {");
            UpdateCollector.Insert(new SourcePosition(range.End.Line, range.End.Column + 1), " }");
        }

        /// <summary>
        /// Chooses one of three paths: delete a side-effect-free argument; comment it out where no
        /// statement may precede the call; otherwise hoist it into a local declared at
        /// insertLocation, so its evaluation is kept.
        /// </summary>
        private void RemoveArgument(SourcePosition insertLocation, ArgumentListSyntax arguments, int argIndexToRemove, string baseName, bool commentOutParamsWithPossibleSideEffect)
        {
            var toBeRemoved = arguments.Arguments.ElementAt(argIndexToRemove);
            if (HasNoSideEffect(toBeRemoved))
            {
                RemoveSideEffectFreeArgument(argIndexToRemove, toBeRemoved, arguments);
            }
            else if (commentOutParamsWithPossibleSideEffect)
                CommentOutArgument(toBeRemoved, arguments, argIndexToRemove);
            else
                RemoveArgumentKeepingPossibleSideEffects(toBeRemoved, arguments.Arguments.Count, argIndexToRemove, baseName, insertLocation);
        }

        private void CommentOutArgument(ArgumentSyntax toBeRemoved, ArgumentListSyntax arguments, int toBeRemovedIndex)
        {
            // An argument list's child tokens are the open parenthesis and then the commas, so
            // token k (k ≥ 1) is the comma before argument k.
            var removalStart = toBeRemoved == arguments.Arguments.First() ? toBeRemoved.AsSourceRange().Start : arguments.ChildTokens().ElementAt(toBeRemovedIndex).AsSourceRange().Start;
            var removalEnd = toBeRemoved.AsSourceRange().End;
            if (toBeRemoved == arguments.Arguments.First() && toBeRemoved != arguments.Arguments.Last()) // we are removing the first (possibly only) argument, in this case we don't remove the comma (that stays after the comment we introduce)
            {
                var sourcePosition = arguments.Arguments.ElementAt(toBeRemovedIndex+1).AsSourcePosition();
                removalEnd = new SourcePosition(sourcePosition.Line, sourcePosition.Column - 1);
            }
            else
            {
                removalEnd = new SourcePosition(removalEnd.Line, removalEnd.Column + 1);
            }
            UpdateCollector.Insert(removalStart, "/*APIUpdater: ");
            UpdateCollector.Insert(removalEnd, "*/");
        }

        /// <summary>
        /// Example: in f(a, b, c), removing b deletes ", b"; removing a deletes from a up to just
        /// before b; an only argument deletes itself.
        /// </summary>
        private void RemoveSideEffectFreeArgument(int toBeRemovedIndex, ArgumentSyntax toBeRemoved, ArgumentListSyntax arguments)
        {
            var removalStart = toBeRemoved == arguments.Arguments.First() ? toBeRemoved.AsSourceRange().Start : arguments.ChildTokens().ElementAt(toBeRemovedIndex).AsSourceRange().Start;
            var removalEnd = toBeRemoved.AsSourceRange().End;
            if (toBeRemoved == arguments.Arguments.First() && toBeRemoved != arguments.Arguments.Last())
            {
                var sourcePosition = arguments.Arguments.ElementAt(toBeRemovedIndex+1).AsSourcePosition();
                removalEnd = new SourcePosition(sourcePosition.Line, sourcePosition.Column - 1);
            }
            UpdateCollector.Remove(new SourceRange(removalStart, removalEnd));
        }

        /// <summary>
        /// Example: Foo(a, Bar()) becomes a declaration of a generated local set to Bar(), placed
        /// before the statement, and the call keeps a with the comma removed.
        /// </summary>
        private void RemoveArgumentKeepingPossibleSideEffects(ArgumentSyntax argToRemove, int argumentCount, int argIndexToRemove, string name, SourcePosition position)
        {
            var source = argToRemove.GetLocation().GetLineSpan().AsSourceRange();
            // Extends the range one column, to the separator that follows the argument; the move below, with
            // InclusiveRange false, takes the argument alone and the inserts at its two ends.
            source = new SourceRange(source.Start, new SourcePosition(source.End.Line, source.End.Column +1));
            // The name is built from the method name and the argument's position, so two hoisted
            // arguments get different names.
            var varName = UniqueNameProvider.Instance.MakeName(name, source.Start.Line, source.Start.Column);
            var update = UpdateCollector.Move(source, position);
            update.InclusiveRange = false;
            UpdateCollector.Insert(source.Start, "var " + varName + " = ");
            UpdateCollector.Insert(source.End, "; ");
            // The move takes only the argument text, so the comma beside it is removed separately.
            RemoveArgumentSeparator(argToRemove, argumentCount, argIndexToRemove);
        }

        /// <summary>
        /// When we remove an argument, a comma most be removed separating other parameters. I.e: f(a, b, c) -> f(a, b), f(a,b,c) -> f(b,c), f(a,b,c) -> f(c)
        /// </summary>
        /// <param name="argIndexToRemove"></param>
        /// <param name="arguments"></param>
        /// <param name="argumentCount"></param>
        /// <param name="argToRemove"></param>
        private void RemoveArgumentSeparator(ArgumentSyntax argToRemove, int argumentCount, int argIndexToRemove)
        {
            if (HasNoSeparatorLeftToRemove(argumentCount, argIndexToRemove))
                return;
            var rangeToCleanUp = ExtraSourceCodeRangeToCleanup(argToRemove, argumentCount, argIndexToRemove);
            UpdateCollector.Remove(rangeToCleanUp);
        }

        private bool HasNoSeparatorLeftToRemove(int argumentCount, int index)
        {
            // An argument after index 0 removes the comma before it, and index 0 removes the comma
            // after it. When index 0 equals RemovingAllArgsStartingAt, index 0 skips its cleanup
            // so that the comma between index 0 and the next removed argument is not covered
            // twice.
            return argumentCount == 1 || index == RemovingAllArgsStartingAt && index == 0;
        }

        private SourceRange ExtraSourceCodeRangeToCleanup(ArgumentSyntax argToRemove, int argumentCount, int argIndexToRemove)
        {
            if (argIndexToRemove > 0) // if the argument has a previous parameter it's enough to remove itself + the comma before it.
            {
                return RangeFromPreviousParameterTo(argToRemove, argIndexToRemove);
            }
            else // if it has no parameters before it, we're removing itself + next comma.
            {
                var end = (argIndexToRemove + 1 < argumentCount) ? Invocation.ArgumentList.Arguments.ElementAt(argIndexToRemove + 1).GetLocation().GetLineSpan().StartLinePosition.AsSourcePositionOffsetedByOne() :
                                                                   Invocation.ArgumentList.Arguments.ElementAt(argIndexToRemove).GetLocation().GetLineSpan().EndLinePosition.AsSourcePositionOffsetedByOne();

                // At least two arguments exist here, since a single argument returns early, so
                // token 1, the first comma, exists.
                var start = Invocation.ArgumentList.ChildTokens().ElementAt(argIndexToRemove + 1).AsSourceRange().Start;
                return new SourceRange(start, end);
            }
        }

        /// <summary>
        /// Covers the comma before the argument up to just before the argument's start; the move
        /// takes the argument text itself.
        /// </summary>
        private SourceRange RangeFromPreviousParameterTo(ArgumentSyntax argToRemove, int index)
        {
            var start = Invocation.ArgumentList.ChildTokens().ElementAt(index).AsSourceRange().Start;
            var end = argToRemove.AsSourcePosition();
            return new SourceRange(start, new SourcePosition(end.Line, end.Column - 1));
        }

        /// <summary>
        /// True for literals and for plain names resolving to a local, parameter or field, such as
        /// x or this.count. A property such as obj.Prop or any call is treated as possibly having
        /// effects. A bare identifier has no descendant nodes, so All is true for it.
        /// </summary>
        private bool HasNoSideEffect(ArgumentSyntax argument)
        {
            if (argument.Expression is LiteralExpressionSyntax) return true;
            var symbol = SymbolInfoFor(argument.Expression);
            return symbol.Symbol != null && 
                argument.Expression.DescendantNodes().All(node => node is IdentifierNameSyntax || node is MemberAccessExpressionSyntax || node is ThisExpressionSyntax) &&
                (symbol.Symbol.Kind == SymbolKind.Local || 
                 symbol.Symbol.Kind == SymbolKind.Parameter || 
                 symbol.Symbol.Kind == SymbolKind.Field);
        }
    }
}
