/*
 * Finds which configured namespace move, if any, applies to a type name that may be qualified and
 * nested, and builds the name to write instead. A leading using alias is expanded first. The
 * dot-separated parts are then tried from last to first: the part must equal a config's entity
 * name, the parts before it must equal that config's namespace, and generic argument counts must
 * agree. The matched part index lets Replacement append nested type parts after a matched outer
 * type.
 */
using System.Collections.Generic;
using System.Linq;
using APIUpdater.Framework.Configuration;
using Microsoft.CodeAnalysis.CSharp.Syntax;

namespace CSharpUpdater.Steps
{
	public class NamespaceChangeMixin
	{
		/// <summary>
		/// The candidate split on dots, after alias expansion.
		/// </summary>
		private string[] nameParts;
		/// <summary>
		/// Index of the last part tried; -1 until a search runs.
		/// </summary>
		private int matchedPartNameIndex;
        private readonly IDictionary<string, UsingDirectiveSyntax> aliasedTypes;
	    private readonly int genericParamCount;

        public NamespaceChangeMixin(string candidateName, IDictionary<string, UsingDirectiveSyntax> aliasedTypes,
                                    IList<MoveToNamespaceConfig> configs, int genericParamCount)
            : this(aliasedTypes)
        {
            this.genericParamCount = genericParamCount;
            Config = SearchConfigInAllTypeNameParts(candidateName, configs);
        }

        /// <summary>
        /// Reads the generic count from the syntax before searching, because the search compares
        /// it; a non-generic name leaves it 0.
        /// </summary>
        public NamespaceChangeMixin(SimpleNameSyntax nameToCheck, IDictionary<string, UsingDirectiveSyntax> aliasedTypes, IList<MoveToNamespaceConfig> configs)
            : this(aliasedTypes)
        {
            var genericName = nameToCheck as GenericNameSyntax;
            if (genericName != null)
            {
                genericParamCount = genericName.TypeArgumentList.Arguments.Count;
            }

            Config = SearchConfigInAllTypeNameParts(nameToCheck.Identifier.Text, configs);
        }

        private NamespaceChangeMixin(IDictionary<string, UsingDirectiveSyntax> aliasedTypes)
        {
            this.aliasedTypes = aliasedTypes;
			matchedPartNameIndex = -1;
        }

		public MoveToNamespaceConfig Config { get; }
        
		public UsingDirectiveSyntax RootAlias { get; private set; }

		/// <summary>
		/// Requires a non-null Config. Example: "A.B.Outer.Inner" matched by Outer in namespace A.B
		/// with Target X gives "X.Outer.Inner".
		/// </summary>
		public string Replacement
		{
			get 
			{
				var replacement = Config.Target + "." + Config.Source.EntityName;
				if (!ConfigurationAppliesToOuterType) return replacement;
				return replacement + "." + NamePartsStartingAt(matchedPartNameIndex + 1);
			}
		}

		private MoveToNamespaceConfig SearchConfigInAllTypeNameParts(string candidateName, IList<MoveToNamespaceConfig> configs)
        {
            MoveToNamespaceConfig ret = null;
            string partialNames = candidateName;
			nameParts = candidateName.Split('.');
            UsingDirectiveSyntax root;
            // If the first part (namespace) is an alias, use it instead of the original name.
            if (aliasedTypes.TryGetValue(nameParts[0], out root))
            {
                // Example: with an alias Foo for A.B, "Foo.C" becomes parts A, B, C.
                nameParts = root.Name.ToString().Split('.').Concat(nameParts.Skip(1)).ToArray();
                partialNames = string.Join(".", nameParts);
                RootAlias = root;
            }
			var partialNamesLength = partialNames.Length;
            // The loop keeps going while there is no match or the match's generic arity differs
            // from genericParamCount, trying shorter prefixes.
            for (int i = nameParts.Length - 1; (ret == null || (
                       // If it's a generic config, it should have generic arguments
                       (ret.Source.HasGenericArguments || genericParamCount != 0) &&
                       (!ret.Source.HasGenericArguments || ret.Source.GenericArguments.Count != genericParamCount))) &&
                   i >= 0; i--)
            {
				// Leaves the length of the prefix before part i, e.g. "A.B.C" at i = 2 leaves 3
				// for "A.B"; the config namespace must be that whole prefix.
				partialNamesLength = partialNamesLength - (nameParts[i].Length + 1);
                // At i = 0 the length drops to -1, but the i == 0 test skips the namespace check,
                // so a first part matches on entity name alone.
                ret = configs.FirstOrDefault(
                    u => u.Source.EntityName == nameParts[i] &&
					(i == 0 || (u.Source.Namespace ?? string.Empty).Length == partialNamesLength && string.Compare(u.Source.Namespace ?? string.Empty, 0, partialNames, 0, partialNamesLength) == 0));
                matchedPartNameIndex = i;
            }
            // A match still differing in generic arity after the loop yields no config.
            return ret != null && (ret.Source.HasGenericArguments || genericParamCount != 0) &&
                   (!ret.Source.HasGenericArguments ||
                    ret.Source.GenericArguments.Count != genericParamCount)
                       ? null
                       : ret;
        }

        private string NamePartsStartingAt(int startIndex)
        {
            return string.Join(".", nameParts, startIndex, nameParts.Length - startIndex);
        }

        private bool ConfigurationAppliesToOuterType
        {
            // True when an outer type matched, leaving nested parts after it.
            get { return matchedPartNameIndex != (nameParts.Length - 1); }
        }
    }
}
