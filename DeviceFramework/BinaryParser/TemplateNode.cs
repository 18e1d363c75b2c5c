using System;
using System.Collections.Generic;
using System.Linq;
using DeviceFramework.CommonTypes;

namespace DeviceFramework.BinaryParser
{
    /// <summary>
    /// This Abstract base class for all the template node classes.
    /// </summary>
    /// <seealso cref="System.ICloneable" />
    public abstract class TemplateNode : ICloneable
    {
        /// <summary>
        /// Gets or sets the identifier for query purposes
        /// </summary>
        public string Id { get; set; }

        /// <summary>
        /// Gets or sets the description.
        /// </summary>
        public string Description { get; set; }

        /// <summary>
        /// Gets or sets whether this node is optional.
        /// </summary>
        public string Optional { get; set; }

        /// <summary>
        /// Gets or sets the length identifier.
        /// </summary>
        public string LengthId { get; set; }

        /// <summary>
        /// Gets the nodes.  Actually a TemplateNode's value may be stored in a child node.
        /// </summary>
        public List<TemplateNode> TemplateNodes { get; set; }

        /// <summary>
        /// Gets a value indicating whether this instance has child nodes.
        /// </summary>
        /// <value>
        ///   <c>true</c> if this instance has child nodes; otherwise, <c>false</c>.
        /// </value>
        public bool HasChildNodes
        { 
            // A null list and an empty list are treated alike, so callers need not initialise
            // TemplateNodes.
            get { return (TemplateNodes != null && TemplateNodes.Count != 0); }
        }

        /// <summary>
        /// Gets the optional size.
        /// </summary>
        public abstract int? Size { get; }

        /// <summary>
        /// Gets a value indicating whether the value is set or not.
        /// For nodes that does not have a value and have child nodes, this property returns false.
        /// Once all child nodes are parsed, value is set in the property.  It is using this property that it is determined 
        /// whether the node is ready to build.
        /// </summary>
        /// <value>
        ///   <c>true</c> if [is value set]; otherwise, <c>false</c>.
        /// </value>
        public virtual bool IsValueSet
        {
            get
            {
                // Base nodes report no value; derived nodes override this once their value or all
                // child values are in place, which gates building.
                return false;
            }
        }

        /// <summary>
        /// Parses the specified data to extract the contained information and populates the derived objects
        /// properties with that information. This method returns a ParsingResults object which could be used
        /// to determine whether the method has succeeded or the new length to shift the current parsing buffer start point to.
        /// </summary>
        /// <param name="data">The data.</param>
        /// <param name="offset">The current position of the parsing buffer.  The parsing operation ought to use
        /// the buffer starting at that position.</param>
        /// <param name="lengths">The length counters are mainly useful in Buffer templates, to access lengths that have been parsed earlier.  </param>
        /// <returns></returns>
        public abstract ParsingResults Parse(byte[] data, int offset, LengthCounters lengths);

        /// <summary>
        /// Build the byte array using the specified CommandParams. 
        /// </summary>
        /// <param name="cmdParams">The command parameters that will be used to construct the bytes of the derived object.</param>
        /// <returns></returns>
        public abstract ParsingResults Build(CommandParams cmdParams, int valueIndex = 0);

        /// <summary>
        /// Clone the current TemplateNode.
        /// </summary>
        /// <returns></returns>
        public abstract object Clone();

        /// <summary>
        /// Deep copy: each child is cloned through its own Clone, so the new tree shares no nodes
        /// with the original. A null child list stays null rather than becoming empty.
        /// </summary>
        protected List<TemplateNode> CloneChildNodes()
        {
            if (TemplateNodes == null) return null;
            var newTemplateNodes = new List<TemplateNode>(TemplateNodes.Capacity);
            TemplateNodes.ForEach((childNode) => newTemplateNodes.Add((TemplateNode)childNode.Clone()));

            return newTemplateNodes;
        }

        /// <summary>
        /// Select a single node from the TemplateNodeList (and child nodes).  Given a particular node's id attribute,
        /// this method returns the node with that same id attribute.
        /// </summary>
        /// <param name="id">The identifier.</param>
        /// <returns></returns>
        public TemplateNode SelectSingleNode(string id)
        {
            // Depth-first, pre-order search: this node wins over any descendant, and earlier
            // children win over later ones, so only the first match is returned when ids repeat. A
            // null id matches the first node whose Id is also null.
            if (Id == id)
                return this;

            if (!HasChildNodes) return null;

            TemplateNode foundNode;
            foreach (var childNode in TemplateNodes)
            {
                foundNode = childNode.SelectSingleNode(id);
                if (foundNode != null) return foundNode;
            }

            return null;
        }

        /// <summary>
        /// Select multiple nodes given a node id, or multiples ids seperated by comma.
        /// </summary>
        /// <param name="id">A single or multiple ids seperated by comma.  
        /// If multiple ids are supplied, it is assumed that they are separated by a comma
        /// with no spaces between.  If you need to retrieve multiple node ids, use 
        /// targetIds paramter instead.</param>
        /// <param name="targetIds">If specified, this is an array of node ids, in which case the first parameter is ignored.</param>
        /// <returns>A list of nodes that belong to the specified node id, or empty list otherwise.</returns>
        public List<TemplateNode> SelectNodes(string id, string[] targetIds = null)
        {
            // Returns every match in pre-order, never null; with no match the list is empty.
            var foundNodes = new List<TemplateNode>();
            // The comma list is split only at the top call and the resulting array is passed down,
            // so children never re-split. Entries are trimmed and empty ones dropped, so "a, b,,"
            // yields ["a","b"]. A null id with no targetIds throws.
            if (targetIds == null)
            {
                var nodeIds = id.Split(new[] {','}, StringSplitOptions.RemoveEmptyEntries);
                targetIds = nodeIds.Select((nid) => nid.Trim()).ToArray();
            }

            // A node whose Id is null is added only if targetIds itself contains null, which
            // cannot come from the split path.
            if (targetIds.Contains(Id))
                foundNodes.Add(this);
            if (!HasChildNodes)
                return foundNodes;

            List<TemplateNode> foundChildNodes;
            foreach (var childNode in TemplateNodes)
            {
                // Recursion passes targetIds explicitly, so the id string is ignored below the top
                // level.
                foundChildNodes = childNode.SelectNodes(id, targetIds);
                if (foundChildNodes.Count != 0)
                    foundNodes.AddRange(foundChildNodes);
            }

            return foundNodes;
        }
    }
}
