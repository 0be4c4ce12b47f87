namespace Megalith.Meta
{
    /// <summary>
    /// A quick fix offered with a message
    /// </summary>
    public interface IQuickFixAction
    {
    }
}
