namespace Megalith.Meta
{
    /// <summary>
    /// Receives the messages reported on meta text lines; the library's caller hands it in
    /// </summary>
    public interface IMetaTextLoggingStream
    {
        void RegisterMessage(Severity severity, MetaTextSelectionMode mode, MetaTextLine line, string message, params IQuickFixAction[] quickFix);
    }
}
