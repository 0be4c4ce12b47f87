namespace Megalith.Tools.Hncl
{
    /// <summary>
    /// Cell of compiler
    /// </summary>
    public class XCoder
    {
        /// <summary>
        /// Typecode is 0 for a terminal and 1 for a nonterminal, matching cd_term and the value the
        /// parser sets on a reduce.
        /// </summary>
        public int Typecode
        { get; set; }
        public int Code
        { get; set; }
    }

}
