namespace Megalith.Tools.Hncl
{

    /// <summary>
    /// Current token of the lexer
    /// </summary>
    public class Lexeme
    {
        /// <summary>
        /// typecode holds the lexeme type; param is the terminal code.
        /// </summary>
        public int typecode;
        public int param;
    }

}
