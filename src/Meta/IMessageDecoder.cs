namespace Megalith.Meta
{
    /// <summary>
    /// Turns a message key and text into the text that is reported
    /// </summary>
    public interface IMessageDecoder
    {
        string FormatMessage(string key, string text);
    }
}
