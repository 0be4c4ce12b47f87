namespace Megalith.Meta
{
    /// <summary>
    /// Which part of a line a message selects: its key or all of its text
    /// </summary>
    public enum MetaTextSelectionMode
    {
        Key,
        AllText
    }
}
