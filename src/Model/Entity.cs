namespace Megalith.Model
{
    /// <summary>
    /// Represents some entity from real world
    /// </summary>
    public class Entity : IEntity
    {
        /// <summary>
        /// Name of entity
        /// </summary>
        public string Name { get; set; }
    }
}
