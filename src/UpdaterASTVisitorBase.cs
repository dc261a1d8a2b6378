using APIUpdater.Framework.Configuration;
using APIUpdater.Framework.Core.Replacements;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;

namespace CSharpUpdater.Steps
{
    /// <summary>
    /// Base of the update steps: a walker over one file's tree that queues its edits on the context's
    /// UpdateCollector.
    /// </summary>
    abstract class UpdaterASTVisitorBase : CSharpSyntaxWalker
    {
        SemanticModel semanticModel;

        protected UpdaterASTVisitorBase(CSharpUpdaterContext context)
        {
            UpdaterContext = context;
        }

        public CSharpUpdaterContext UpdaterContext { get; }

        public UpdaterConfiguration Configuration => UpdaterContext.Configuration;

        public UpdateCollector UpdateCollector => UpdaterContext.UpdateCollector;

        /// <summary>
        /// True when the edits of this round must be compiled again and another round run.
        /// </summary>
        public bool RequiresAnotherPass { get; protected set; }

        protected SemanticModel GetSemanticModel(SyntaxTree tree)
        {
            if (semanticModel?.SyntaxTree != tree)
                semanticModel = UpdaterContext.Compilation.GetSemanticModel(tree);

            return semanticModel;
        }

        protected SymbolInfo SymbolInfoFor(ExpressionSyntax expression)
        {
            return GetSemanticModel(expression.SyntaxTree).GetSymbolInfo(expression);
        }

        protected SymbolInfo TypeSymbolInfoFor(ExpressionSyntax expression)
        {
            return SymbolInfoFor(expression);
        }
    }
}
