namespace Megalith.Meta
{
    /// <summary>
    /// Makes the quick fix for a line
    /// </summary>
    public interface IQuickFixActionFactory
    {
        IQuickFixAction Create(MetaTextLine line);
    }
}
