using System.Collections.Generic;
using System.Linq;

namespace APIUpdater.Framework.Configuration
{
    /// <summary>
    /// The configuration file: the API changes that the update steps apply.
    /// </summary>
    public class UpdaterConfiguration
    {
        public IList<MoveToNamespaceConfig> MoveToNamespace { get; set; } = new List<MoveToNamespaceConfig>();

        public IList<MethodSignatureChangeConfig> MethodSignatureChanges { get; set; } = new List<MethodSignatureChangeConfig>();
    }

    /// <summary>
    /// A type (Source) that moved to the namespace Target.
    /// </summary>
    public class MoveToNamespaceConfig
    {
        public TypeReferenceSpec Source { get; set; }

        public string Target { get; set; }

        public bool ForceUpdateRound { get; set; }
    }

    public class TypeReferenceSpec
    {
        public string Namespace { get; set; }

        public string EntityName { get; set; }

        public IList<string> GenericArguments { get; set; }

        public bool HasGenericArguments => GenericArguments?.Count > 0;
    }

    /// <summary>
    /// A method (Source) whose new signature no longer takes the arguments at the indexes in Removals.
    /// </summary>
    public class MethodSignatureChangeConfig
    {
        public MemberReferenceSpec Source { get; set; }

        public IList<int> Removals { get; set; } = new List<int>();

        public bool ForceUpdateRound { get; set; }
    }

    /// <summary>
    /// A member by its declaring type's full name, its name and its parameter types as Roslyn displays them.
    /// </summary>
    public class MemberReferenceSpec
    {
        public string DeclaringType { get; set; }

        public string MemberName { get; set; }

        public IList<string> Parameters { get; set; } = new List<string>();

        public bool Matches(MemberReferenceSpec other)
        {
            return DeclaringType == other.DeclaringType && MemberName == other.MemberName && Parameters.SequenceEqual(other.Parameters);
        }
    }
}
