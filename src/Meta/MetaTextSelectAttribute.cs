using System;

namespace Megalith.Meta
{
    /// <summary>
    /// Carries the selector that fills a property from a meta text line
    /// </summary>
    public class MetaTextSelectAttribute : Attribute
    {
        public MetaTextSelectAttribute(IMetaTextSelector selector)
        {
            Selector = selector;
        }

        public IMetaTextSelector Selector { get; }
    }
}
