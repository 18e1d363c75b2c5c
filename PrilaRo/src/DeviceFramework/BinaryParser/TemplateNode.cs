using System;
using System.Collections.Generic;
using System.Linq;
using PrilaRo.DeviceFramework.CommonTypes;

namespace PrilaRo.DeviceFramework.BinaryParser
{
    /// <summary>
    /// Base of every template part. A parsed or built tree replaces its child lists, so templates
    /// that are reused should be cloned first.
    /// </summary>
    public abstract class TemplateNode : ICloneable
    {
        /// <summary>
        /// Represents an item's position inside a template
        /// Must be unique within a template.
        /// </summary>
        public string Id { get; set; }

        /// <summary>
        /// The template description of the node.
        /// </summary>
        public string Description { get; set; }

        /// <summary>
        /// If 'Optional' tag is added to the template then this property is not null during analysis
        /// </summary>
        public string Optional { get; set; }

        /// <summary>
        /// The 'id' of a list used in analysis
        /// </summary>
        public string LengthId { get; set; }

        public List<TemplateNode> TemplateNodes { get; set; }

        /// <summary>
        /// True only when there is at least one child; an empty list counts the same as null.
        /// </summary>
        public bool HasChildNodes => TemplateNodes != null && TemplateNodes.Count != 0;

        /// <summary>
        /// Only nodes that can contain a 'value' should implement this parameter.
        /// I.e. not all of the container nodes have a value.
        /// </summary>
        public virtual bool IsValueSet => false;

        public abstract int? Size { get; }

        public abstract ParsingResults Parse(byte[] data, int offset, LengthCounters lengths);

        public abstract ParsingResults Build(CommandParams cmdParams, int valueIndex = 0);

        protected List<TemplateNode> CloneChildNodes()
        {
            if (TemplateNodes == null)
            {
                return null;
            }

            // Each child is deep-cloned; a null list stays null instead of becoming empty.
            var newTemplateNodes = new List<TemplateNode>(TemplateNodes.Capacity);

            TemplateNodes.ForEach(childNode => newTemplateNodes.Add((TemplateNode)childNode.Clone()));

            return newTemplateNodes;
        }

        /// <summary>
        /// Used to implement custom clone functionality. Needed for manipulating a copy of original template nodes.
        /// </summary>
        /// <returns></returns>
        public abstract object Clone();

        /// <summary>
        /// Gets a node with the specified id. Unlike in XmlDocument, this method performs a multi-level search.
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        public TemplateNode SelectSingleNode(string id)
        {
            // Depth first, in child order; the first match wins, this node included.
            if (this.Id == id)
            {
                return this;
            }

            if(!HasChildNodes)
            {
                return null;
            }

            foreach(var node in this.TemplateNodes)
            {
                var foundNode = node.SelectSingleNode(id);
                if(foundNode != null)
                {
                    return foundNode;
                }
            }

            return null;
        }

        public List<TemplateNode> SelectNodes(string id, string[] targetIds = null)
        {
            var nodes = new List<TemplateNode>();

            // If null, initialize with the splitted value.
            if(targetIds == null)
            {
                // The id may list several ids separated by commas, for example "A, B"; they are
                // split and trimmed once and passed down the recursion.
                targetIds = id.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(nid => nid.Trim()).ToArray();
            }

            // If exists in the id list to search.
            if (targetIds.Contains(Id))
            {
                // A matching node is added and its children are still searched, so nested matches
                // come after their parent.
                nodes.Add(this);
            }

            //  It's possible to return a node only, or both the node and any found nested nodes. Might be a problem if the caller expects it, so a check is done.
            if (!HasChildNodes)
            {
                return nodes;
            }

            foreach (var templateNode in this.TemplateNodes)
            {
                var nestedNodes = templateNode.SelectNodes(id, targetIds);

                if (nestedNodes.Count != 0)
                {
                    nodes.AddRange(nestedNodes);
                }    
            }

            return nodes;
        }
    }
}
