namespace Megalith.Tools.Hncl
{

    /// <summary>
    /// Action entry in the action map
    /// </summary>
    public class XActionCell
    {
        /// <summary>
        /// code holds an action type (shift, reduce, accept, error); param is the next state for a
        /// shift or the rule index for a reduce.
        /// </summary>
        public int code;
        public int param;
    }

}
