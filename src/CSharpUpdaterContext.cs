/*
 * Carries the logger, the parsed configuration and the compilation of every input file in this
 * round to each update step that walks the file. The steps share one UpdateCollector, so their
 * edits are applied together afterwards.
 */
using APIUpdater.Framework.Configuration;
using APIUpdater.Framework.Core;
using APIUpdater.Framework.Core.Replacements;
using APIUpdater.Framework.Log;
using Microsoft.CodeAnalysis;

namespace CSharpUpdater
{
    /// <summary>
    /// What the steps share while they update one file in one round.
    /// </summary>
    class CSharpUpdaterContext
    {
        public CSharpUpdaterContext(LogListener listener, UpdaterConfiguration configuration, Compilation compilation)
        {
            Listener = listener;
            Configuration = configuration;
            Compilation = compilation;
        }

        public LogListener Listener { get; }

        public UpdaterConfiguration Configuration { get; }

        public Compilation Compilation { get; }

        /// <summary>
        /// Created with the context, and Program makes a new context for each file in each round,
        /// so the collector starts empty and holds positions in that round's text only.
        /// </summary>
        public UpdateCollector UpdateCollector { get; } = new UpdateCollector();

        public APIUpdaterState State { get; set; }
    }
}
