using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using PrilaRo.DeviceFramework.CommonTypes;
using PrilaRo.DeviceFramework.Data;

namespace PrilaRo.DeviceFramework.BinaryParser
{
    /// <summary>
    /// A list part of a template: optional tag and length prefixes, then its child nodes repeated
    /// one or more times. Parse and Build both replace TemplateNodes with the nodes actually read
    /// or written, so run them on a clone when the template must stay intact.
    /// </summary>
    public class ListNode : TemplateNode
    {
        /// <summary>
        /// Tag variable for the node in binary format, can span multiple bytes.
        /// </summary>
        public VariableItem Tag { get; set; }

        /// <summary>
        /// Length of the list content, depends on WhatToCount parameter.
        /// Optional, if not provided a single repetition of the child nodes is expected
        /// </summary>
        public VariableItem Length { get; set; }

        /// <summary>
        /// What does the Length variable count. Used when the Length field is used.
        /// </summary>
        public CountType WhatToCount { get; set; }

        /// <summary>
        /// If specified, the Length variable would not be counted in parsing, but would be able to count the the node by 'TargetId'.
        /// </summary>
        public string TargetId { get; set; }

        /// <summary>
        /// the number of times the child node content is expected if Length variable is not specified.
        /// Used for DeviceFramework array parameters where cardinality 0-5 would be represented with RepeatContent="5" and optional attribute.
        /// If RepeatContent value is -1 or nothing is specified the result lenght is calculated using command parameters count as the max value -- 'cmdParams'
        /// The Length variable take precedence over RepeatContent value.
        /// </summary>
        public int? RepeatContent { get; set; }

        /// <summary>
        /// Bytes that mark the end of the list. If a Length is not provided, when the list is parsed the stop bytes would be compared and when matched the parsing would exist the list even if there are
        /// more data to parse in the response. Also works when 'Length' node is used, i.e. parsing would be stopped if the stop bytes are found even if the length value indicates that there are more bytes to parse in the response.
        /// </summary>
        public byte[] StopBytes { get; set; }

        /// <summary>
        /// A concatenated byte array of all the list child nodes
        /// </summary>
        public byte[] Built { get; private set; }

        /// <summary>
        /// Sum of the child sizes that are known; children with a null size are skipped. Null only
        /// when no child reports a size, so a list of children sized 2, null and 3 reports 5.
        /// </summary>
        public override int? Size
        {
            get
            {
                int? listSize = null;
                foreach (var node in this.TemplateNodes)
                {
                    var nodeSize = node.Size;

                    if (nodeSize != null)
                    {
                        listSize = listSize.GetValueOrDefault() + nodeSize;
                    }
                }

                return listSize;
            }
        }

        /// <summary>
        /// A list always counts as set, so Build in a parent list never skips it for lacking a
        /// command parameter.
        /// </summary>
        public override bool IsValueSet
        {
            get
            {
                return true;
            }
        }

        /// <summary>
        /// Reads tag, then length, then the children from data at offset, and returns the total
        /// bytes consumed. The length value is registered in lengths before the children are
        /// parsed, so child nodes can look it up.
        /// </summary>
        public override ParsingResults Parse(byte[] data, int offset, LengthCounters lengths)
        {
            if (!this.HasChildNodes)
            {
                // This is a failure on the template side, it should always contain child nodes. Either a failure or an exception is required.
                return ParsingResults.Invalid(string.Format($"List node does not contain any child nodes, node Id: '{(this.Id ?? "null")}'."));
            }

            int size = 0;

            // Tag
            if (Tag != null)
            {
                // Parsing tag
                var tagResult = Tag.ParseAndSet(data, offset, lengths);
                // The tag error gets a prefix and is returned.
                if (tagResult.IsError)
                {
                    return tagResult.PrependMessage($"Tag of the list, node Id '{this.Id}'.");
                }

                // Size holds the bytes consumed so far, so the length and the children are read
                // after the tag.
                size += (int)tagResult.Data;
            }

            // Stays 0 when there is no Length, which the byte-count stop test relies on only when
            // a Length exists.
            var lengthValue = 0;
            if (Length != null)
            {
                // Parsing Length
                var lenResult = Length.ParseAndSet(data, offset + size, lengths);
                if (lenResult.IsError)
                {
                    return lenResult.PrependMessage($"Length of the list, node Id '{this.Id}'.");
                }

                size += (int)lenResult.Data;

                // The total value of what has to be counted, be it bytes or elements
                if (!DataConverters.TryObjectToInt(Length.Value, out lengthValue))
                {
                    return ParsingResults.Failed(
                        string.Format(
                            $"Length of the list, node Id '{this.Id}', the response value '{DataConverters.ObjectToString(this.Length.Value)}' of the parameter 'Length.Value' for the template id '{this.Id ?? "null"}' cannot be parsed to an integer."));
                }

                // Adding calculation sequence for 'lengthValue'
                lengths.Add(this.Id, this.TargetId, this.WhatToCount, lengthValue);
            }

            int timesToRepeat;

            // A zero length means an empty list, so the children are not read at all.
            if (Length != null && lengthValue == 0)
            {
                // If length is used we iterate over the number of times specified by Length.Value
                // but if the Length.Value is 0, then there is nothing to parse and the node is complete
                // Therefore the value cannot be 0 in this case.
                timesToRepeat = 0;
            }
            else if (RepeatContent == null || RepeatContent == 0)
            {
                // Without a repeat count the children are read exactly once.
                timesToRepeat = 1;
            }
            else
            {
                // -1 means repeat until the data, the length count or the stop bytes end the list.
                timesToRepeat = RepeatContent == -1
                    ? int.MaxValue
                    : (int)RepeatContent;
            }

            // Check if node may be stopped at this time.
            if (Optional != null)
            {
                // If the list itself is optional
                // and the current data offset is at the end of the array OR
                // the item is not null (!= null) and 
                //     the next N bytes are equal to the stop bytes, stop the node.
                if (offset == data.Length ||
                   (StopBytes != null && data.Skip(offset + size).Take(StopBytes.Length).SequenceEqual(StopBytes)))
                {
                    // Clearing all nodes in the list and exiting.
                    TemplateNodes.Clear();
                    // An optional list that is absent is emptied and skipped; the size returned
                    // then covers only the tag and length.
                    timesToRepeat = 0;
                }
            }

            // The node is repeated multiple times only when RepeatContent != null
            // the nodes are repeated a fixed number of times

            // Store the nodes that will be added after the loop (not to affect the loop iterator)
            // only when cloning a needed.
            var newAddNodes = new List<TemplateNode>(); 
            // Holds untouched clones of the first set of children, used as the pattern for every
            // later repetition.
            var loops = new List<TemplateNode>();
            // Counting by this list's own content applies only when there is a Length and no
            // TargetId; with a TargetId the count is kept against other nodes.
            var isByteLengthCounting = TargetId == null && Length != null;
            int byteLengthValue = 0;

            // We repeat the whole node to account for the repetitions of the list
            for (int i = 0; i < timesToRepeat && offset + size < data.Length; i++)
            {
                // We go through all of the child nodes of the list
                // Note, when repetition is needed, the child nodes are added to the TemplateNodes list
                // Since we do not know how many times the child nodes must repeat until we parse Length
                for (int j = 0; j < TemplateNodes.Count; j++)
                {
                    TemplateNode repNode;

                    // Explanation of the cloning below:
                    // We use a template node list in the loop and also update it.
                    // After this method is complete the node will contain multiple nodes if list repetition is required 
                    // The parsing and therefore the loop is done over the main template nodes, the real response node (which might be cloned node), and not the list of TemplateNodes
                    // The 'loop' var keeps the very first nodes that need repetition, whereas all other nodes are the clones
                    //
                    //   For example:
                    //   j = list with child nodes A B C -- | A1 B1 C1 | A2 B2 C2 | for j, repeating top node 3 times
                    //                                      |          |
                    // i>0 repetition of node elements -----------------  
                    //
                    //  Explanation: the iterator j repeats only the first set with the original node objects, the parsing is done on the set pointed to by 'i'. The node set after that in the list repeats itself
                    //  to avoid cloning every time.
                    if (timesToRepeat > 1)
                    {
                        // The first repetition parses the original children in place, so they
                        // become the first parsed set, and a clone is kept before they change.
                        if (i == 0)
                        {
                            // First iteration the nodes are used 'as is' since they have not been parsed yet
                            repNode = TemplateNodes[j];
                            loops.Add((TemplateNode)repNode.Clone());
                        }
                        else
                        {
                            // Loop nodes can be cloned, because we might not have enough nodes to Add multiple times
                            repNode = (TemplateNode)loops[j].Clone();
                        }
                    }
                    else
                    {
                        // Parse node 'as is'
                        repNode = TemplateNodes[j];
                    }

                    // Out of data before a child: a required child makes the result Incomplete, an
                    // optional one is skipped.
                    if (offset + size >= data.Length)
                    {
                        // If current loop's nodes are not optional
                        if (repNode.Optional == null)
                        {
                            // There is data to parse, but the message ended and the node is required.
                            return ParsingResults.Incomplete(string.Format(
                                $"List node Id '{this.Id}', the last template node was parsed successfully and the response data, but there is still a child node Id '{repNode.Id ?? "null"}' that is required to be present in the response."));
                        }
                    }
                    else
                    {
                        // Children are parsed on the running offset, so their order in
                        // TemplateNodes is the wire order.
                        var parsingResult = repNode.Parse(data, offset + size, lengths);

                        if (parsingResult.IsError)
                        {
                            // Prepend the message from the failed parsing
                            return parsingResult.PrependMessage(!string.IsNullOrEmpty(Id)
                                ? string.Format(
                                    $"List node Id '{Id}'.")
                                : "List node.");
                        }

                        // Compound size, since there are multiple data fragments
                        size += (int)parsingResult.Data;

                        // Increment byte count value
                        if (isByteLengthCounting)
                        {
                            switch (WhatToCount)
                            {
                                case CountType.Bytes:
                                    byteLengthValue += (int)parsingResult.Data;
                                    break;
                                case CountType.HexBytes:
                                    // Hex content uses two characters per byte, so 10 characters
                                    // read count as 5 bytes.
                                    byteLengthValue += (int)parsingResult.Data / 2; // Divide by 2 because each byte would be 2 chars
                                    break;
                                case CountType.Elements:
                                    // Count each full parse of the child nodes as 1 element
                                    byteLengthValue++;
                                    break;
                                default:
                                    // This should be unreachable.
                                    return ParsingResults.Invalid(string.Format(
                                        $"List node Id '{Id}', Child node Id '{repNode.Id}', the counting to the end of the list for the type '{WhatToCount}' is not implemented."));
                            }
                        }

                        // Later repetitions are collected and appended after the loop, so the j
                        // loop sees only the first set of children.
                        if (timesToRepeat > 1 && i > 0)
                        {
                            // When cloning repeat nodes in a list (i > 0) we store the repNode in a list 
                            // that must to be added after the enumeration
                            // because we cannot modify TemplateNodes in the middle of the enumeration
                            newAddNodes.Add(repNode);
                        }
                    }    
                }

                // Either length based on the number of bytes read or stop bytes to indicate the end of the list
                if ((isByteLengthCounting && byteLengthValue >= lengthValue) ||
                    (StopBytes != null && data.Skip(offset + size).Take(StopBytes.Length).SequenceEqual(StopBytes)))
                {
                    // Stops once the counted content reaches the Length value or the next bytes
                    // equal StopBytes; the stop bytes themselves are not consumed.
                    break;
                }
            }

            // Add all the nodes to the list
            if(newAddNodes.Count > 0)
            {
                this.TemplateNodes.AddRange(newAddNodes);
            }

            // Checking the required length only in the 'Length' was provided because otherwise the Length itself is already is calculated using cmdParams and all tags that are provided are included.
            if (Length != null)
            {
                // The parsed nodes whose LengthId equals this list's Id are checked against the
                // Length value; if none carry it the check is skipped.
                var countedNodes = GetCountedNodes(this, Id);

                // Bytes sums the node sizes, unknown sizes counting as 0; every other count type
                // compares the number of matching nodes.
                var countResult = this.WhatToCount == CountType.Bytes
                    ? countedNodes.Aggregate(0, (totalSize, node) => totalSize + (node.Size ?? 0))
                    : countedNodes.Count;

                if (countedNodes.Count > 0 && lengthValue != countResult)
                {
                    return ParsingResults.Failed(string.Format($"List node Id '{this.Id ?? "null"}', the Length value does not match the response data count '{countResult}'."));
                }
            }

            return ParsingResults.Complete(size);
        }

        /// <summary>
        /// This is basically a recursive method that collects the node and child templateNodes that have LengthId property set to 'lengthId'.
        /// </summary>
        /// <param name="node"></param>
        /// <param name="lengthId"></param>
        /// <returns></returns>
        private List<TemplateNode> GetCountedNodes(TemplateNode node, string lengthId)
        {
            // A node whose LengthId matches is taken whole and its children are not searched.
            // Children without child nodes of their own are never checked.
            var countedNodes = new List<TemplateNode>();

            if (node.LengthId == lengthId)
            {
                countedNodes.Add(node);
                return countedNodes;
            }

            if (!node.HasChildNodes)
            {
                return countedNodes;
            }

            foreach (var childNode in node.TemplateNodes)
            {
                if (childNode.HasChildNodes)
                {
                    countedNodes.AddRange(GetCountedNodes(childNode, lengthId));
                }
            }

            return countedNodes;
        }

        /// <summary>
        /// Writes tag, length and the repeated children for the command parameters and stores the
        /// result in Built. TemplateNodes is replaced with clones of the children that were built.
        /// </summary>
        public override ParsingResults Build(CommandParams cmdParams, int valueIndex = 0)
        {
            if (!this.HasChildNodes)
            {
                return ParsingResults.Invalid(string.Format($"The list node that doesn't contain any child nodes, Node id: '{(this.Id ?? "null")}'."));
            }

            int size = 0;

            if (Tag != null)
            {
                // Building Tag value
                var tagResult = Tag.BuildAndSet(null);
                if (tagResult.IsError)
                {
                    // Tag.BuildAndSet gets no value, so the tag bytes come from the template
                    // itself.
                    return tagResult.PrependMessage(string.Format("Building Tag of the node Id '{0}'.", Id));
                }

                // A tag that builds to zero bytes is later left out of the output, because the
                // concat test is on size.
                size = (int)tagResult.Data;
            }

            // @@#: Get all the names of the child nodes.
            var childNodesIds = TemplateNodes.Select(tempNode => tempNode.Id).ToArray();

            // @@#: Repeat count calculated or provided by node attributes
            // RepeatContent = explicit, note that 'List' node repeat count can be calculated too.
            // cmdParams.GetMaxParamsCount(childNodesIds) = implicit, not specified, get the total count of the parameters of the same type provided in the build call
            int repeatCount = this.RepeatContent != null && this.RepeatContent != 0
                ? this.RepeatContent == -1
                    ? cmdParams.GetMaxParamsCount(childNodesIds)
                    : (int)this.RepeatContent
                : 1;

            // Buffer for all the data -- concanated with values
            byte[] built = new byte[0];

            // Child templates of the node
            var builtTemplateNodes = TemplateNodes;

            // @@#: Data from the source template mustn't be modified.
            TemplateNodes = new List<TemplateNode>();
            
            // Counts every child built across all repetitions, which becomes the Length value for
            // CountType.Elements.
            int elementsCount = 0;

            for (int i = 0; i < repeatCount; i++)
            {
                bool hasSomethingToAdd = false;

                foreach (TemplateNode node in builtTemplateNodes)
                {
                    // Each repetition builds from a fresh clone, so a value set for one index does
                    // not carry into the next.
                    TemplateNode realNode = (TemplateNode)node.Clone(); // Explanation: a template node parsed as parameter can have its value overriden during multiple repeat count iterations.

                    // A child with no template value and no parameter at index i is skipped when
                    // optional, otherwise the build fails.
                    if (!realNode.IsValueSet && !cmdParams.IsParamExists(realNode.Id, i))
                    {
                        // The node's value was not parsed from templates and was not provided as a command parameter
                        if (realNode.Optional != null)
                        {
                            // Skipping optional node
                            continue;
                        }

                        return ParsingResults.Failed(string.Format(
                            $"Building List node Id '{this.Id}', the required child parameter '{realNode.Id}' is missing in the build call. Add it or make it optional."));
                    }

                    var outcome = realNode.Build(cmdParams, i);
                    if (outcome.IsError)
                    {
                        return outcome.PrependMessage(string.Format($"Building List node Id '{Id}'."));
                    }

                    byte[] nodeBuild = (byte[])outcome.Data;

                    // This node was not built
                    if (nodeBuild.Length == 0)
                    {
                        if (realNode.Optional != null)
                        {
                            // Child node is optional, skip it without failure.
                            continue;
                        }

                        // Required node was not built -- Failure
                        return ParsingResults.Failed(string.Format(
                            $"Building child nodes for the List node Id '{this.Id}', the required child parameter '{realNode.Id}' is missing in the build call. Add it or make it optional."));
                    }

                    elementsCount++;

                    // If this node was built, it means it has something to add.
                    hasSomethingToAdd = true;

                    built = built.Concat((byte[]) nodeBuild).ToArray();
                    TemplateNodes.Add(realNode);
                }

                // A repetition that builds nothing ends the loop, so a -1 repeat count stops at
                // the first index where parameters run out.
                if (!hasSomethingToAdd)
                {
                    // All child nodes wern't added
                    break;
                }
            }

            // The length of the list content
            int lengthSize = 0;
            if (Length != null)
            {
                int lengthVal;

                // We are using the data after it was built to count the length instead
                if (TargetId == null)
                {
                    switch (this.WhatToCount)
                    {
                        case CountType.Bytes:
                            lengthVal = built.Length;
                            break;
                        case CountType.HexBytes:
                            // Hex content is halved, so 8 characters give a length of 4.
                            lengthVal = built.Length / 2;
                            break;
                        case CountType.Elements:
                            lengthVal = elementsCount;
                            break;
                        default:
                            return ParsingResults.Invalid(string.Format(
                                $"Building Length of the List node Id '{this.Id}', counting for the count type '{this.WhatToCount}' is not implemented."));
                    }
                }
                else
                {
                    // With a TargetId the Length counts other nodes that must already be built; -1
                    // is returned when one is not.
                    lengthVal = this.CountBuiltSizeById(TargetId, WhatToCount);
                }

                var lengthResult = Length.BuildAndSet(lengthVal);

                if(lengthResult.IsError)
                {
                    return lengthResult.PrependMessage(string.Format($"Building Length of the List node Id '{this.Id}'."));
                }
                
                lengthSize = (int)lengthResult.Data;

                // Compares the length value with -1, the value CountBuiltSizeById returns for
                // an unbuilt target node.
                if (lengthVal == -1)
                {
                    return ParsingResults.Invalid(string.Format("Building Length of the List node Id '{0}'. Encountered a node that wasn't built while trying to determine the list length value with the TargetId specified.", this.Id));
                }
            }

            var returnBytes = new byte[] {};
            
            // An optional list with no content is dropped entirely, tag and length included.
            if (built.Length == 0 && Optional != null)
            {
                Built = returnBytes;

                return ParsingResults.Complete(returnBytes);
            }

            // Simply add all the buffers, when done.
            if (size != 0)
            {
                returnBytes = returnBytes.Concat((byte[])Tag.Value).ToArray();
            }

            if (lengthSize != 0)
            {
                returnBytes = returnBytes.Concat((byte[])Length.Value).ToArray();
            }
            returnBytes = returnBytes.Concat((byte[]) built).ToArray();

            Built = returnBytes;

            return ParsingResults.Complete(returnBytes);
        }

        /// <summary>
        /// Deep copy of Tag, Length and the children; StopBytes is the same array, shared with the
        /// source.
        /// </summary>
        public override object Clone()
        {
            return new ListNode
            {
                Id = this.Id,
                Description = this.Description,
                Optional = this.Optional,
                LengthId = this.LengthId,
                WhatToCount = this.WhatToCount,
                TargetId = this.TargetId,
                RepeatContent = this.RepeatContent,
                StopBytes = this.StopBytes,
                Tag = this.Tag != null ? (VariableItem) this.Tag.Clone() : null,
                Length = this.Length != null ? (VariableItem) this.Length.Clone() : null,
                TemplateNodes = this.CloneChildNodes()
            };
        }

        public override string ToString()
        {
            // Main object's header line of the tree
            string headerString = !string.IsNullOrWhiteSpace(Id) ? Id : "*";

            // Adding infromation about the amount of child nodes
            if (this.HasChildNodes)
            {
                headerString += $": {this.TemplateNodes.Count:N0} node(s).";
            }
            
            // EMV tags specifics, displaying tag description if it's possible to retrieve it
            string descriptionString;
            // For EMV tags given as a string, the name and description from EmvTags replace the
            // template description when one is found.
            if (Tag is TlvTagVariable && Tag.Value is string)
            {
                var tagInfo = EmvTags.GetTagInfo((string)Tag.Value);
                descriptionString = tagInfo != null ? tagInfo.Name + ". " + tagInfo.Description : this.Description;
            }
            else
            {
                descriptionString = this.Description;
            }

            headerString += " " + descriptionString + Environment.NewLine;

            var stringBuilder = new StringBuilder(headerString);
            var childNodes = new List<string>();

            // Reference to the leafs of the tree, which are data elements that describe this node --- Tag, Length and other child nodes
            if (Tag != null)
            {
                childNodes.Add("Tag: " + Tag?.ToString());
            }

            if (Length != null)
            {
                childNodes.Add("Len: " + Length?.ToString() + ". Counting: " + WhatToCount.ToString() );
            }

            if (HasChildNodes)
            {
                foreach (var node in this.TemplateNodes)
                {
                    childNodes.Add(node.ToString());
                }
            }

            // Draws the children as a tree; lines after the first in a child are indented under
            // its branch.
            for (var i = 0; i < childNodes.Count; i++)
            {
                // Checking if it's the last leaf with drawing specific symbols
                var isLast = i + 1 == childNodes.Count;

                // Indenting one leaf's lines
                // Splitting string, just in case if leaf's toString returns multiple lines
                string[] subStringLines = Regex.Split(childNodes[i], "\r\n|\r|\n");
                string lastPrefix;
                string newlinePrefix;

                if (isLast)
                {
                    lastPrefix = "└──";
                    newlinePrefix = "   ";
                }
                else
                {
                    lastPrefix = "├──";
                    newlinePrefix = "│  ";
                }

                for (int j = 0; j < subStringLines.Length; j++)
                {
                    // @@# To not add an extra line break at the end if the subNode is the last one on output
                    var isLastInternalNode = j + 1 < subStringLines.Length;

                    if (!isLast || isLastInternalNode)
                    {
                        stringBuilder.AppendLine((j == 0 ? lastPrefix : newlinePrefix) + subStringLines[j]);
                    }
                    else
                    {
                        stringBuilder.Append((j == 0 ? lastPrefix : newlinePrefix) + subStringLines[j]);
                    }
                }
            }

            return stringBuilder.ToString();
        }
    }
}
