namespace Megalith.Model
{
    /// <summary>
    /// Represents all purpose model descriptor
    /// </summary>
    public class Descriptor : Entity
    {
        /// <summary>
        /// Goal of the descriptor
        /// </summary>
        public string Goal { get; set; }

        /// <summary>
        /// Generation flag
        /// </summary>
        public int Generation { get; set; }
    }
}
