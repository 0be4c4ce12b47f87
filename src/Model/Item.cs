namespace Megalith.Model
{
    /// <summary>
    /// Represents a named item with a description and a value
    /// </summary>
    public class Item<T> : Entity
    {
        /// <summary>
        /// Item's title
        /// </summary>
        public string Description { get; set; }
        /// <summary>
        /// Value
        /// </summary>
        public T Value { get; set; }
    }
}
