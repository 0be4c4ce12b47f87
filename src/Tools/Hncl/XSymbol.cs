namespace Megalith.Tools.Hncl
{

    /// <summary>
    /// List of terminals/nonterminals
    /// </summary>
    public class XSymbol
    {
        /// <summary>
        /// Code is 1-based: the first symbol read from the file gets 1.
        /// </summary>
        public int Code
        { get; set; }
        public string Value
        { get; set; }
    }

}
