/*
 * Decides, from syntax and the semantic model, whether an expression might contain a type name
 * that a namespace move could need to rewrite. The static entry point visits the expression once
 * with a fresh evaluator and accepts only PotentialCandidate. Each override judges its own node
 * kind and recurses where a type could hide. Node kinds without an override fall to the visitor's
 * default, which yields the enum's default value NoPossibleTypeReference.
 */
using System;
using System.Linq;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;

namespace CSharpUpdater.Steps
{
    class CandidateExpressionEvaluator: CSharpSyntaxVisitor<CandidateExpressionEvaluator.ValidationResult>
    {
        readonly SemanticModel _semanticModel;

        public static bool HasPotentialTypeReferenceToUpdate (ExpressionSyntax expression, SemanticModel semanticModel)
        {
            var evaluator = new CandidateExpressionEvaluator (semanticModel);

            // A bare generic name yields PotentialReferenceAsGenericArgument, which this
            // comparison rejects.
            return expression.Accept (evaluator) == ValidationResult.PotentialCandidate;
        }

        CandidateExpressionEvaluator (SemanticModel semanticModel)
        {
            _semanticModel = semanticModel;
        }

        public override ValidationResult VisitIdentifierName (IdentifierNameSyntax node)
        {
            var symbolInfo = _semanticModel.GetSymbolInfo (node);
            var symbol = symbolInfo.Symbol ?? symbolInfo.CandidateSymbols.FirstOrDefault ();

            // A name that binds to nothing may be a type whose namespace changed, so it stays a
            // candidate.
            if (symbol == null)
                return ValidationResult.PotentialCandidate;

            if (symbol.Kind == SymbolKind.ErrorType ||
                symbol.Kind == SymbolKind.Namespace ||
                symbol.Kind == SymbolKind.NamedType)
            {
                return ValidationResult.PotentialCandidate;
            }

            return ValidationResult.NoPossibleTypeReference;
        }

        public override ValidationResult VisitGenericName (GenericNameSyntax node)
        {
            // Lets a member access tell that only its type arguments might need updating.
            return ValidationResult.PotentialReferenceAsGenericArgument;
        }

        public override ValidationResult VisitTypeOfExpression (TypeOfExpressionSyntax node)
        {
            return ValidationResult.PotentialCandidate;
        }

        public override ValidationResult VisitBinaryExpression (BinaryExpressionSyntax node)
        {
            // Only is and as carry a type on their right side; every other binary operator is
            // ruled out without looking at its operands.
            if (node.IsKind (SyntaxKind.IsExpression) || node.IsKind (SyntaxKind.AsExpression))
            {
                return ValidationResult.PotentialCandidate;
            }

            return ValidationResult.NoPossibleTypeReference;
        }

        public override ValidationResult VisitDefaultExpression (DefaultExpressionSyntax node)
        {
            return ValidationResult.PotentialCandidate;
        }

        public override ValidationResult VisitParenthesizedExpression (ParenthesizedExpressionSyntax node)
        {
            return node.Expression.Accept (this);
        }

        public override ValidationResult VisitCastExpression (CastExpressionSyntax node)
        {
            return node.Type.Accept (this);
        }

        public override ValidationResult VisitMemberAccessExpression (MemberAccessExpressionSyntax node)
        {
            var evalResult = node.Expression.Accept (this);

            // For obj.Method<Foo>() the receiver obj, a local, gives NoPossibleTypeReference, but
            // the generic name makes the result PotentialCandidate because Foo may need a
            // namespace; obj.ToString() stays rejected.
            if (evalResult == ValidationResult.NoPossibleTypeReference)
                return node.Name.Accept (this) == ValidationResult.PotentialReferenceAsGenericArgument ? ValidationResult.PotentialCandidate : ValidationResult.NoPossibleTypeReference;

            return ValidationResult.PotentialCandidate;
        }

        public override ValidationResult VisitInvocationExpression (InvocationExpressionSyntax node)
        {
            return node.Expression.Accept (this);
        }

        public override ValidationResult VisitPostfixUnaryExpression (PostfixUnaryExpressionSyntax node)
        {
            // Only the null-forgiving operator passes through to its operand; x++ and x-- are
            // ruled out.
            return node.Kind () == SyntaxKind.SuppressNullableWarningExpression ? node.Operand.Accept (this) : ValidationResult.NoPossibleTypeReference;
        }

        internal enum ValidationResult
        {
            NoPossibleTypeReference,
            PotentialCandidate,
            PotentialReferenceAsGenericArgument
        }
    }
}
