using System.Collections.Generic;

namespace Megalith.Meta
{
    /// <summary>
    /// A line of meta text: its key and its child lines
    /// </summary>
    public class MetaTextLine
    {
        public string Key { get; set; }
        public List<MetaTextLine> Nodes { get; } = new List<MetaTextLine>();
    }
}
