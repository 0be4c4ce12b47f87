namespace Megalith.Model
{
    /// <summary>
    /// Marks a model entity
    /// </summary>
    public interface IEntity
    {
    }
}
