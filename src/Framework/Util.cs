using System.Collections.Generic;
using System.Linq;

namespace APIUpdater.Framework.Util
{
    public static class Utils
    {
        /// <summary>
        /// The smallest index from which every argument up to the last one is removed; the argument count when the
        /// last one stays.
        /// </summary>
        public static int StartIndexForSequentialArgumentsRemoval(int argumentCount, IEnumerable<int> removals)
        {
            var start = argumentCount;
            while (start > 0 && removals.Contains(start - 1))
                start--;

            return start;
        }
    }

    /// <summary>
    /// Makes names for the variables that hold moved-out arguments: the method name and the argument's position
    /// make it unique in the file.
    /// </summary>
    public class UniqueNameProvider
    {
        public static readonly UniqueNameProvider Instance = new UniqueNameProvider();

        public string MakeName(string name, int line, int column)
        {
            return char.ToLowerInvariant(name[0]) + name.Substring(1) + "_" + line + "_" + column;
        }
    }
}
