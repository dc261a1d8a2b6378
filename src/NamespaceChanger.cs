/*
 * Rewrites references to types whose namespace moved by walking a compilation unit and queuing
 * edits in UpdateCollector. Identifiers, qualified names, member accesses and generic names each
 * hand a candidate name to MoveToNamespaceIfNeeded. That method looks up a move configuration,
 * skips names that resolve to a clashing type, and then either routes the change through a using
 * alias or inserts or replaces text at the reference. Plain using directives are recorded per
 * namespace during the walk and dropped once a symbol from that namespace is referenced. After the
 * walk, VisitCompilationUnit removes unused usings of namespaces that types moved out of, and
 * applies the alias removals and rewrites collected on the way.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using APIUpdater.Framework.Configuration;
using APIUpdater.Framework.Core;
using APIUpdater.Framework.Core.Replacements;
using APIUpdater.Framework.Log;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using Microsoft.CodeAnalysis;
using CSharpUpdater.Extensions;

namespace CSharpUpdater.Steps
{
    class NamespaceChanger: UpdaterASTVisitorBase
    {
        /// <summary>
        /// Maps the namespace text of each plain using directive to its directives; an entry is
        /// erased as soon as a referenced symbol lives in that namespace, so what remains after the
        /// walk are usings nothing referenced.
        /// </summary>
        IDictionary<string, IList<UsingDirectiveSyntax>> unusedNamespace = new Dictionary<string, IList<UsingDirectiveSyntax>>();
        /// <summary>
        /// Holds the source namespaces of applied moves, plus those of references that already
        /// resolve into the target.
        /// </summary>
        ISet<string> movedFromNamespaces = new HashSet<string>();
		IDictionary<string, UsingDirectiveSyntax> aliasedTypes = new Dictionary<string, UsingDirectiveSyntax>();
		ISet<UsingDirectiveSyntax> aliasToBeRemoved = new HashSet<UsingDirectiveSyntax>();
		IDictionary<UsingDirectiveSyntax, string> aliasToUpdate = new Dictionary<UsingDirectiveSyntax, string>();

        public NamespaceChanger (CSharpUpdaterContext updateContext)
            : base (updateContext)
        {
        }

        public override void VisitUsingDirective (UsingDirectiveSyntax node)
        {
			if (node.Alias != null)
			{
				aliasedTypes.Add(node.Alias.Name.Identifier.Text, node);
				// Only the aliased target is visited, so a moved type or namespace named by the
				// alias can itself be rewritten.
				node.Name.Accept(this);
			}
			else
			{
				var ns = node.Name.ToString();
				IList<UsingDirectiveSyntax> usingList;

				if (!unusedNamespace.TryGetValue(ns, out usingList))
				{
					usingList = new List<UsingDirectiveSyntax>();
					unusedNamespace.Add(ns, usingList);
				}
				usingList.Add(node);
				// The using's own names are still visited, but CollectNamespaceUsage ignores nodes
				// inside using directives, so a using never marks its own namespace as used.
				base.VisitUsingDirective(node);
			}
        }

        public override void VisitCompilationUnit (CompilationUnitSyntax node)
        {
            base.VisitCompilationUnit (node);

            var usingsToBeRemoved = from nsPair in unusedNamespace
                                    where movedFromNamespaces.Contains (nsPair.Key)
									from directive in nsPair.Value
									select directive;
			foreach (var us in usingsToBeRemoved)
				UpdateCollector.Remove(us.AsSourceRange());

			foreach (var us in aliasToBeRemoved)
				UpdateCollector.Remove(us.AsSourceRange());

			foreach (var pair in aliasToUpdate)
			{
				UpdateCollector.Replace(pair.Key.Name.AsSourceRange(), pair.Value);
			}


		}

		public override void VisitIdentifierName (IdentifierNameSyntax node)
        {
            CollectNamespaceUsage (node);

            MoveToNamespaceIfNeeded (node, node.Identifier.Text, isSimpleTypeName: true);
        }


        public override void VisitQualifiedName (QualifiedNameSyntax node)
        {
            CollectNamespaceUsage (node);

			SourceRange range = node.AsSourceRange();
            var genericParameterCount = 0;

            var rightSide = node.Right as GenericNameSyntax;

            // For A.B<T> the range ends at B, so only A.B is replaced and the type argument list
            // is kept; the lookup name is A.B with arity 1.
            if (rightSide != null)
            {
                genericParameterCount = rightSide.TypeArgumentList.Arguments.Count;
                range = node.AsSourceRangeWithExplicitEndLocation(rightSide.Identifier);
            }

            if (!MoveToNamespaceIfNeeded(node, node.Left?.ToString() + "." + node.Right.Identifier.ValueText, genericParameterCount: genericParameterCount, rangeToReplace: range))
                base.VisitQualifiedName (node);
        }

        public override void VisitMemberAccessExpression (MemberAccessExpressionSyntax node)
        {
            CollectNamespaceUsage (node);

            // An expression that cannot contain a type reference, such as a call on a local, is
            // skipped together with its whole subtree.
            if (!CandidateExpressionEvaluator.HasPotentialTypeReferenceToUpdate (node, GetSemanticModel (node.SyntaxTree)))
                return;

            // The receiver text, such as Foo.Bar in Foo.Bar.Baz(), is tried as one type name; on
            // success nothing inside it is visited, so no second overlapping edit is made.
            if (MoveToNamespaceIfNeeded (node.Expression, node.Expression.ToString ()))
                return;

            node.Expression.Accept (this);

            if (node.Name is GenericNameSyntax)
                node.Name.Accept (this);
        }

        public override void VisitGenericName (GenericNameSyntax node)
        {
            // Type arguments are handled first; the outer name is then matched by identifier and
            // arity, and only the identifier is replaced so the edits to the arguments don't
            // overlap it.
            foreach (var typeArg in node.TypeArgumentList.Arguments)
                typeArg.Accept (this);

            MoveToNamespaceIfNeeded (
                node,
                node.Identifier.Text, 
                genericParameterCount: node.TypeArgumentList.Arguments.Count,
				rangeToReplace: node.Identifier.AsSourceRange());
        }

        bool MoveToNamespaceIfNeeded (
            ExpressionSyntax candidateNode, 
            string candidateName, 
            bool isSimpleTypeName = false, 
            int  genericParameterCount = 0,
            SourceRange? rangeToReplace = null)
        {
            var updateToBeApplied = LookupUpdaterConfigFor(candidateNode, candidateName, genericParameterCount);

            if (updateToBeApplied?.Config == null)
                return false;

            if (HasTypeNameClash (candidateNode, updateToBeApplied.Config))
                return false;

			// When the reference goes through a using alias that can be retargeted, the alias
			// rewrite takes the place of any edit here.
			if (HandleAlias(candidateNode, updateToBeApplied))
				return true;

            if (isSimpleTypeName)
            {
                UpdateCollector.Insert (candidateNode.AsSourceRange ().Start, updateToBeApplied.Config.Target + ".");
            }
            else
            {
                var replaceRange = rangeToReplace ?? candidateNode.AsSourceRange ();

                UpdateCollector.Replace (replaceRange, updateToBeApplied.Replacement);
            }

            movedFromNamespaces.Add (updateToBeApplied.Config.Source.Namespace);

            // An applied config that asks for another pass keeps the request for the rest of the file.
            RequiresAnotherPass |= updateToBeApplied.Config.ForceUpdateRound;

            UpdaterContext.State |= APIUpdaterState.UpdatesMade;

            return true;
        }

        NamespaceChangeMixin LookupUpdaterConfigFor (ExpressionSyntax candidateNode, string candidateName, int genericParameterCount)
        {
            if (IsAliasedTypeSimpleReference (candidateNode))
                return null;

            // An attribute may be written without its suffix, so [Foo] is looked up as
            // FooAttribute, while [FooAttribute] is left as is.
            if (candidateNode.Parent.IsKind(SyntaxKind.Attribute) && !candidateName.EndsWith("Attribute"))
                candidateName += "Attribute";

            return new NamespaceChangeMixin(candidateName, aliasedTypes, Configuration.MoveToNamespace, genericParameterCount);
        }

		bool HandleAlias(ExpressionSyntax typeNode, NamespaceChangeMixin updateToBeApplied)
		{
			if(updateToBeApplied.RootAlias == null)
				return false;

			// Collects every outermost qualified name whose leftmost identifier is the alias, such
			// as U.Foo, deduplicated by the right-most identifier.
			var qualifiedNamesOfInterest = typeNode
				.SyntaxTree
				.GetRoot()
				.DescendantNodes().OfType<IdentifierNameSyntax>()
				.Where(i => i.Identifier.Text == updateToBeApplied.RootAlias.Alias.Name.Identifier.Text)
				.Where(id => (id.Parent as QualifiedNameSyntax)?.Left == id)
				.Select(id => id.Ancestors().OfType<QualifiedNameSyntax>().Last())
				.Distinct(IdentifierComparer.Instance);


			var targetNamespaces = from name in qualifiedNamesOfInterest
								  let target = new NamespaceChangeMixin(name.Right, aliasedTypes, Configuration.MoveToNamespace).Config?.Target
								  where target != null
									select target;
			
				
			// Each distinct alias usage must map to some target; otherwise the alias is left alone
			// and false lets the caller edit this reference directly.
			var allNamespacesCanBeChanged = targetNamespaces.Count() == qualifiedNamesOfInterest.Count();

			if (allNamespacesCanBeChanged)
			{
				var distinctNamespaces = targetNamespaces.Distinct();
				var singleTargetNamespace = distinctNamespaces.Count() == 1;

				// If U.Foo and U.Bar both move to New.Ns, the alias is rewritten to New.Ns and
				// true is returned; if the targets are New.A and New.B, the alias is scheduled for
				// removal and false lets each reference be rewritten in place.
				if (singleTargetNamespace)
				{
					aliasToUpdate[updateToBeApplied.RootAlias] = distinctNamespaces.First();
				}
				else
				{
					aliasToBeRemoved.Add(updateToBeApplied.RootAlias);
				}

				return singleTargetNamespace;
			}
			else
				return false;
		}

        bool IsAliasedTypeSimpleReference(ExpressionSyntax typeNode)
        {
			var typeName = typeNode as IdentifierNameSyntax;

            return
                typeName != null && aliasedTypes.ContainsKey(typeName.Identifier.Text);
        }

        void CollectNamespaceUsage (ExpressionSyntax typeNode)
        {
            if (typeNode.FirstAncestorOrSelf<UsingDirectiveSyntax> () != null)
                return;

            var symbolInfo = TypeSymbolInfoFor (typeNode);

            if (symbolInfo.Symbol?.ContainingNamespace == null)
                return;

            var ns = symbolInfo.Symbol.ContainingNamespace.ToDisplayString (null);

            if (unusedNamespace.ContainsKey (ns))
                unusedNamespace.Remove (ns);
        }

        bool HasTypeNameClash (ExpressionSyntax toBeResolved, MoveToNamespaceConfig config)
        {
            var symbolInfo = TypeSymbolInfoFor (toBeResolved);

            if (symbolInfo.Symbol == null && symbolInfo.CandidateSymbols.Length == 0)
                return false;

            var symbol = symbolInfo.Symbol ?? symbolInfo.CandidateSymbols.FirstOrDefault ();

            var arrayInfo = symbolInfo.Symbol as IArrayTypeSymbol;

            if (arrayInfo != null)
            {
                if (arrayInfo.ElementType.TypeKind == TypeKind.Unknown)
                    return false;

                symbol = arrayInfo.ElementType;
            }

            var type = symbol as INamedTypeSymbol;

            if (type == null)
                return true;

            var generic = toBeResolved as GenericNameSyntax;

            // A different arity means the resolved type is not the configured one, so it does not
            // block the update.
            if (generic != null && generic.Arity != type.Arity)
                return false;

            // The name already resolves into the target namespace, so no edit is needed, but the
            // source namespace is still recorded so that its stale using can be removed.
            if (symbol.ContainingNamespace.ToDisplayString (null) == config.Target)
            {
                movedFromNamespaces.Add (config.Source.Namespace);
                return true;
            }

            var fullTypeName = (symbol.ContainingNamespace == null || symbol.ContainingNamespace.IsGlobalNamespace) ? symbol.Name : symbol.ContainingNamespace.ToDisplayString (null) + "." + symbol.Name;

            // Any other resolved named type, including one still in the source namespace, blocks
            // the move, and the move is only logged.
            UpdaterContext.Listener.Log (
                LogLevel.Warning,
                "Skipping update because type '{0}' (configured to be moved to '{1}.{0}') clashes with '{2}' in '{3}'.",
                symbol.Name,
                config.Target,
                fullTypeName,
                toBeResolved.PathAndLocation ());

            return true;
        }
	}

	class IdentifierComparer : IEqualityComparer<QualifiedNameSyntax>
	{

		private IdentifierComparer()
		{

		}

		public bool Equals(QualifiedNameSyntax x, QualifiedNameSyntax y)
		{
			// Equality uses only the right-most identifier text, so U.Foo and U.Sub.Foo count as
			// the same usage.
			return x.Right.Identifier.Text == y.Right.Identifier.Text;
		}

		public int GetHashCode(QualifiedNameSyntax obj)
		{
			return obj.Right.Identifier.Text.GetHashCode();
		}

		public static IdentifierComparer Instance = new IdentifierComparer();


	}
}
