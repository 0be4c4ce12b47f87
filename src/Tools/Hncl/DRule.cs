using System.Collections.Generic;

namespace Megalith.Tools.Hncl
{

    /// <summary>
    /// A single rule
    /// </summary>
    public class DRule
    {
        /// <summary>
        /// Non terminal on the left side
        /// </summary>
        public int Left;

        /// <summary>
        /// Number of items in the body of the rule
        /// </summary>
        public int Count;

        /// <summary>
        /// Body of rule. Sequence of terminals and nonterminals
        /// </summary>
        public readonly List<XCoder> Right = new List<XCoder>();
    }

}
