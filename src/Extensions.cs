/*
 * Extension helpers that convert Roslyn locations into the collector's SourcePosition and
 * SourceRange, format a node's file and position for log messages, and describe a symbol as a
 * MemberReferenceSpec so it can be matched against the configuration.
 */
using System.Linq;
using APIUpdater.Framework.Configuration;
using APIUpdater.Framework.Core.Replacements;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.Text;

namespace CSharpUpdater.Extensions
{
    /// <summary>
    /// Turns Roslyn's 0-based line spans into the 1-based positions and ranges of the update collector.
    /// </summary>
    public static class SyntaxExtensions
    {
        public static SourceRange AsSourceRange(this FileLinePositionSpan span)
        {
            // Roslyn's end character is 0-based and exclusive, so it is the 1-based column of the last character.
            return new SourceRange(
                new SourcePosition(span.StartLinePosition.Line + 1, span.StartLinePosition.Character + 1),
                new SourcePosition(span.EndLinePosition.Line + 1, span.EndLinePosition.Character));
        }

        public static SourceRange AsSourceRange(this SyntaxNode node)
        {
            return node.GetLocation().GetLineSpan().AsSourceRange();
        }

        public static SourceRange AsSourceRange(this SyntaxToken token)
        {
            return token.GetLocation().GetLineSpan().AsSourceRange();
        }

        public static SourcePosition AsSourcePosition(this SyntaxNode node)
        {
            return node.AsSourceRange().Start;
        }

        /// <summary>
        /// Only the line is shifted: the 0-based character is read as the 1-based column of the
        /// character before it, as with the end of a span.
        /// </summary>
        public static SourcePosition AsSourcePositionOffsetedByOne(this LinePosition position)
        {
            return new SourcePosition(position.Line + 1, position.Character);
        }

        /// <summary>
        /// The range runs from the node's first character to endToken's last character inclusive,
        /// so it can stop at a token other than the node's own last one.
        /// </summary>
        public static SourceRange AsSourceRangeWithExplicitEndLocation(this SyntaxNode node, SyntaxToken endToken)
        {
            return new SourceRange(node.AsSourcePosition(), endToken.AsSourceRange().End);
        }

        /// <summary>
        /// Gives "path(line,column)" with 1-based numbers, as the tests expect in messages such as
        /// File0.cs(6,44).
        /// </summary>
        public static string PathAndLocation(this SyntaxNode node)
        {
            var position = node.AsSourcePosition();
            return node.SyntaxTree.FilePath + "(" + position.Line + "," + position.Column + ")";
        }

        public static MemberReferenceSpec AsMemberReferenceSpec(this ISymbol symbol)
        {
            // Non-method symbols get no parameters, and the types use Roslyn's display form, such
            // as "int", because Matches compares these strings in order against the configured
            // ones.
            var parameters = (symbol as IMethodSymbol)?.Parameters.Select(p => p.Type.ToDisplayString()) ?? Enumerable.Empty<string>();
            return new MemberReferenceSpec
            {
                DeclaringType = symbol.ContainingType?.ToDisplayString(),
                MemberName = symbol.Name,
                Parameters = parameters.ToList()
            };
        }
    }
}
