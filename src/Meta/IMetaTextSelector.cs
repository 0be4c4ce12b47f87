using System;

namespace Megalith.Meta
{
    /// <summary>
    /// Selects a value of the given type from a meta text line
    /// </summary>
    public interface IMetaTextSelector
    {
        object Select(Type t, MetaTextLine root, IMetaTextLoggingStream reporter);
    }
}
