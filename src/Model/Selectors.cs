using Megalith.Meta;
using System;

// this file holds adhoc selectors implementing for utility purposes

namespace Megalith.Model
{

    /// <summary>
    /// Selects key name by its index
    /// </summary>
    public class KeyNameByIndexSelector : IMetaTextSelector
    {
        /// <summary>
        /// Get key name by index
        /// </summary>
        public object Select(Type t, MetaTextLine root, IMetaTextLoggingStream reporter)
        {
            // A negative Index is not checked and throws from the list index.
            if (Index < root.Nodes.Count)
            {
                return root.Nodes[Index].Key;
            }
            else
            {
                // Reports a missing key only when an inspection was given; the result is null
                // either way.
                if (IsMandatory != null)
                    reporter.RegisterMessage(MetaTextSelectionMode.Key, root, IsMandatory);
                return null;
            }
        }
        /// <summary>
        /// Default constructor
        /// </summary>
        public KeyNameByIndexSelector(int index, Inspection ismandatory)
        {
            Index = index;
            IsMandatory = ismandatory;
        }
        /// <summary>
        /// Default constructor
        /// </summary>
        public KeyNameByIndexSelector(int index)
        {
            // This constructor leaves IsMandatory null, so a missing key is never reported.
            Index = index;
        }
        /// <summary>
        /// Index of key on current line
        /// </summary>
        public int Index { get; set; }
        /// <summary>
        /// Error to show if the key is missing
        /// </summary>
        public Inspection IsMandatory { get; set; }
    }

    /// <summary>
    /// After parsing of text node this attribute select properties from it
    /// </summary>
    public class KeyNameByIndexSelectorAttribute : MetaTextSelectAttribute
    {
        /// <summary>
        /// Built with no mandatory inspection, so a missing key silently gives null.
        /// </summary>
        public KeyNameByIndexSelectorAttribute(int index) : base(new KeyNameByIndexSelector(index))
        {

        }
    }

}
