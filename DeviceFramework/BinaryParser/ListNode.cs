using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using DeviceFramework.CommonTypes;
using DeviceFramework.Data;
using System.Text.RegularExpressions;

namespace DeviceFramework.BinaryParser {
    /// <summary>
    /// Nodes list.
    /// </summary>
    public class ListNode : TemplateNode {
        private VariableItem tag; // tag
        private VariableItem len; // length
        private CountType whatToCount;
        private string sTargetId;
        private int? repeatContent;
        private byte[] stopBytes;
        private byte[] elementsSeparator;

        private byte[] built;

        #region Properties

        /// <summary>
        /// Tag variable. For example, for TLV nodes lists.
        /// </summary>
        public VariableItem Tag {
            get { return this.tag; }
            set { this.tag = value; }
        }

        /// <summary>
        /// Length of an encoded data. For example, for TLV nodes lists.
        /// </summary>
        public VariableItem Length {
            get { return this.len; }
            set { this.len = value; }
        }

        public CountType WhatToCount {
            get { return this.whatToCount; }
            set { this.whatToCount = value; }
        }

        /// <summary>
        /// When the content contains this Id list length is calculated until it ends, for example;
        /// when a length of raw content is encoded with TLV type, and the content itself with BER or DGI
        /// or other TLV types, use this Id to refer to the length encoding node.
        /// </summary>
        public string TargetId {
            get { return this.sTargetId; }
            set { this.sTargetId = value; }
        }

        /// <summary>
        /// Case of predefined length, that's a count of nodes list repetition.
        /// For example, there could be a list of some values, when one or more values
        /// could exist or not but an exact count of these values is known.
        /// To specify that this list contains one value to zero or an exact count of values
        /// that override node 'Length' property.
        /// 
        /// When this value is not set, zero or is 1 it means that the list contains only 1 item.
        /// When this value is -1 it means that the list items are repeated until the end of available raw data.
        /// </summary>
        public int? RepeatContent {
            get { return this.repeatContent; }
            set { this.repeatContent = value; }
        }
        
        /// <summary>
        /// Usually used with the <b>repeatContent</b> when that's the way we know when the list is ended.
        /// </summary>
        public byte[] StopBytes {
            get { return this.stopBytes; }
            set { this.stopBytes = value; }
        }

        /// <summary>
        /// When the list is counted and is not <b>CountType.Bytes</b> there might be
        /// special symbols to split the list items. Since then count up cannot
        /// be calculated correctly because their length is unknown.
        /// For example, a list of integers could be counted by 'CountType.Elements'
        /// and separated by ';'.
        /// </summary>
        public byte[] ElementsSeparator {
            get { return this.elementsSeparator; }
            set { this.elementsSeparator = value; }
        }

        /// <summary>
        /// Gets the built bytes to keep it, in case it is again needed.
        /// </summary>
        public byte[] Built {
            get { return this.built; }
            private set { this.built = value; }
        }

        /// <summary>
        /// Gets size with Tag and Length encoding. Nullable so could be empty.
        /// </summary>
        public override int? Size {
            get {
                int? size = null;
                int? nodeSize;
                // iterate and get size of each node
                foreach (TemplateNode node in this.TemplateNodes) {
                    nodeSize = node.Size;
                    if (nodeSize == null) continue;
                    size = (size ?? 0) + nodeSize.Value;
                }
                return size;
            }
        }

        /// <summary>
        /// Overriden with return value of true, because there cannot be any value assigned to list,
        /// but child nodes.
        /// </summary>
        public override bool IsValueSet {
            get {
                return true;
            }
        }

        #endregion // end Properties

        #region Methods

        /// <summary>
        /// Parses the specified data.
        /// </summary>
        /// <param name="data">The data.</param>
        /// <param name="offset">The offset.</param>
        /// <param name="lengths">The lengths.</param>
        /// <returns></returns>
        public override ParsingResults Parse(byte[] data, int offset, LengthCounters lengths) {
            if (!this.HasChildNodes)
                return ParsingResults.Invalid(string.Format("List node does not contain any child nodes, node Id: '{0:s}'.", Id ?? "null"));

            var parsedLength = 0;

            if (this.Tag != null) {
                var result = this.Tag.ParseAndSet(data, offset, lengths);
                if (result.IsError)
                    return result.PrependMessage(string.Format("Tag of the list, node Id '{0:s}'.", this.Id));
                parsedLength += (int)result.Data;
            }

            var listLen = 0;

            if (this.Length != null) {
                var result = this.Length.ParseAndSet(data, offset + parsedLength, lengths);
                if (result.IsError)
                    return result.PrependMessage(string.Format("Length of the list, node Id '{0:s}'.", this.Id));
                parsedLength += (int)result.Data;
                if (!DataConverters.TryObjectToInt(this.Length.Value, out listLen))
                    return ParsingResults.Failed(string.Format(
                        "Length of the list, node Id '{2:s}', the response value '{0}' of the parameter 'Length.Value' for the template id '{1}' cannot be parsed to an integer.",
                        DataConverters.ObjectToString(this.Length.Value), Id ?? "null", Id));

                lengths.Add(this.Id, this.TargetId, this.WhatToCount, listLen);
            }

            var repeat = 0;
            // A parsed length of zero wins over RepeatContent, so a zero-length list parses no
            // children even when a repeat count is set.
            if (this.Length != null && listLen == 0)
                repeat = 0; // do not repeat when length == 0
            else if (this.RepeatContent != null && this.RepeatContent.Value != 0)
                repeat = this.RepeatContent.Value != -1 ? this.RepeatContent.Value : int.MaxValue;
            else
                repeat = 1;

            // An optional list whose data is exhausted, or which starts at its stop marker, drops
            // all its template children and parses nothing, so later lookups find no child nodes
            // under it. The end check uses offset alone, not offset plus the tag and length just
            // parsed.
            if (this.Optional != null && (offset == data.Length ||
                (this.StopBytes != null && data.Skip(offset + parsedLength).Take(this.StopBytes.Length).SequenceEqual(this.StopBytes)))) {
                this.TemplateNodes.Clear(); // removes the rest of the child nodes since optional and no rest of the data
                repeat = 0;
            }

            var itemNodes = new List<TemplateNode>(); // first list node is template, second list nodes are item by item content
            var lateItemNodes = new List<TemplateNode>(); // some items are added after so we'll need add them later
            var hasConstantLength = this.Length != null && this.TargetId == null;
            int constLen = 0;
            int repeated = 0; // number of times
            // The loop stops when repeat is reached or the data runs out, so a repeat of -1,
            // mapped to int.MaxValue, never overflows in practice; each pass consumes at least the
            // bytes its children parsed.
            for (; repeated < repeat && offset + parsedLength < data.Length; repeated++) {
                for (var i = 0; i < this.TemplateNodes.Count; i++) {
                    TemplateNode node;
                    // With more than one repetition the original template children are parsed in
                    // the first pass and a pristine clone of each is kept; later passes parse
                    // fresh clones of those, so every item gets its own node rather than
                    // overwriting the first.
                    if (repeat > 1) {
                        if (repeated == 0) {
                            // we need to create childs content afterwards cause we'll need to repeat them
                            node = this.TemplateNodes[i];
                            itemNodes.Add((TemplateNode)node.Clone());
                        }
                        else {
                            node = (TemplateNode)itemNodes[i].Clone();
                        }
                    }
                    else {
                        node = this.TemplateNodes[i];
                    }

                    // parse all data
                    if (!(offset + parsedLength < data.Length)) {
                        if (node.Optional == null)
                            return ParsingResults.Incomplete(string.Format(
                                "List node Id '{1:s}', the last template node was parsed successfully and the response data, but there is still a child node Id '{0:s}' that is required to be present in the response.",
                                node.Id ?? "null", Id));
                        continue;
                    }

                    var result = node.Parse(data, offset + parsedLength, lengths);
                    if (result.IsError)
                        return result.PrependMessage(string.IsNullOrEmpty(this.Id) ?
                            "List node." : string.Format("List node Id '{0:s}'.", this.Id));
                    parsedLength += (int)result.Data;

                    // Counting only applies when the length is stored in this list itself, without
                    // a TargetId. For example, with HexBytes a child that consumed 6 characters
                    // adds 3 to the count.
                    if (hasConstantLength) {
                        switch (this.WhatToCount) {
                            case CountType.Bytes:
                                constLen += (int)result.Data;
                                break;
                            case CountType.HexBytes:
                                constLen += (int)result.Data / 2;
                                break;
                            case CountType.Elements:
                                ++constLen;
                                break;
                            default:
                                return ParsingResults.Invalid(string.Format(
                                    "List node Id '{1:s}', Child node Id '{2:s}', the counting to the end of the list for the type '{0}' is not implemented.",
                                    this.WhatToCount, this.Id, node.Id));
                        }
                    }

                    // Nodes from the second pass onward are collected and appended only after the
                    // loop, because adding to TemplateNodes inside the loop would change the count
                    // the inner loop iterates over.
                    if (repeat > 1 && repeated > 0) {
                        lateItemNodes.Add(node); // add to the list to insert after
                    }
                }

                // A list with its own length stops repeating once the counted amount reaches the
                // parsed length, even if repeat allows more.
                if (hasConstantLength && constLen >= listLen) {
                    // the list with fixed length is already parsed
                    break;
                }

                // The stop marker is only checked, not consumed, so the bytes are left for the
                // following node to parse.
                if (this.StopBytes != null && data.Skip(offset + parsedLength).Take(this.StopBytes.Length).SequenceEqual(this.StopBytes)) {
                    break; // exit by stop marker
                }
            }

            // add to list nodes added in repeated iterations
            if (lateItemNodes.Count > 0)
                this.TemplateNodes.AddRange(lateItemNodes);

            if (this.Length != null) {
                // The length is verified against descendants whose LengthId equals this list's Id.
                // When no such node is found the check is skipped, so a mismatch passes silently.
                var countedNodes = this.GetCountedNodes(this, this.Id);
                var checkCount = this.WhatToCount == CountType.Bytes ?
                    countedNodes.Aggregate(0, (totalSize, node) => totalSize + (node.Size ?? 0)) // bytes
                    : countedNodes.Count; // items

                if (countedNodes.Count != 0 && listLen != checkCount)
                    return ParsingResults.Failed(string.Format(
                        "List node Id '{0:s}', the Length value does not match the response data count '{1}'.",
                        this.Id ?? "null", checkCount));
            }

            return ParsingResults.Complete(parsedLength);
        }

        /// <summary>
        /// Builds the nodes list according to the child nodes structure and then validates the build has been done
        /// according to the 'Length' definition.
        /// Once built, the tag, length and built data are kept in properties.
        /// </summary>
        /// <param name="cmdParams"></param>
        /// <param name="valueIndex"></param>
        /// <returns></returns>
        public override ParsingResults Build(CommandParams cmdParams, int valueIndex = 0) {
            if (!this.HasChildNodes)
                return ParsingResults.Invalid(string.Format(
                    "The list node that doesn't contain any child nodes, Node id: '{0:s}'.", Id ?? "null"));

            var tagLen = 0;

            if (this.Tag != null) {
                var result = this.Tag.BuildAndSet(null);
                if (result.IsError)
                    return result.PrependMessage(string.Format("Building Tag of the node Id '{0:s}'.", this.Id));
                tagLen = (int)result.Data;
            }

            var childIds = this.TemplateNodes.Select(tempNode => tempNode.Id).ToArray();
            int repeat;
            // When building, -1 repeats as many times as the largest parameter count among the
            // child ids, instead of until the data ends.
            if (this.RepeatContent == null || this.RepeatContent.Value == 0)
                repeat = 1;
            else
                repeat = this.RepeatContent.Value != -1 ? this.RepeatContent.Value : cmdParams.GetMaxParamsCount(childIds);

            // The template children are kept aside and TemplateNodes is rebuilt with only the
            // clones that produced data, so after Build the tree holds the built items and not the
            // template.
            var buildNodes = TemplateNodes;
            TemplateNodes = new List<TemplateNode>();

            var itemsCount = 0;
            var data = new byte[0];
            for (var indx = 0; indx < repeat; indx++) {
                // An iteration in which no child produced data ends the repetition early, so
                // missing optional parameters at a given index stop the list there.
                var isBreakNow = true;
                var lastIter = indx + 1 == repeat;
                foreach (var tempNode in buildNodes) { // iterate and process the template fields
                    var node = (TemplateNode)tempNode.Clone();
                    if (!node.IsValueSet && !cmdParams.IsParamExists(node.Id, indx)) {
                        if (node.Optional == null)
                            return ParsingResults.Failed(string.Format(
                                "Building List node Id '{1:s}', the required child parameter '{0}' is missing in the build call. Add it or make it optional.",
                                node.Id, this.Id));
                        continue;
                    }

                    var result = node.Build(cmdParams, indx);
                    if (result.IsError)
                        return result.PrependMessage(string.Format(
                            "Building List node Id '{0:s}'.", this.Id));
                    var nodeData = (byte[])result.Data;
                    if (nodeData.Length == 0) {
                        if (node.Optional == null)
                            return ParsingResults.Failed(string.Format(
                                "Building child nodes for the List node Id '{1:s}', the required child parameter '{0}' is missing in the build call. Add it or make it optional.",
                                node.Id, this.Id));
                        continue;
                    }

                    // add node content to the output
                    data = data.Concat(nodeData).ToArray();
                    TemplateNodes.Add(node);

                    isBreakNow = false;
                    ++itemsCount;
                }

                if (isBreakNow) {
                    if (indx > 0 && this.ElementsSeparator != null && this.ElementsSeparator.Length > 0)
                        data = data.Take(data.Length - this.ElementsSeparator.Length).ToArray();
                    break;
                }

                // add elements separator
                if (this.ElementsSeparator != null && this.ElementsSeparator.Length > 0 && !lastIter)
                    data = data.Concat(this.ElementsSeparator).ToArray();
            }

            var lengthLen = 0;

            if (this.Length != null) {
                int contentLen;
                // With a TargetId the length counts the built size of the referenced nodes, so
                // those nodes must already be built; an unbuilt one yields -1, which is rejected
                // below.
                if (this.TargetId == null) {
                    switch (this.WhatToCount) {
                        case CountType.Bytes:
                            contentLen = data.Length;
                            break;
                        case CountType.HexBytes:
                            contentLen = data.Length / 2;
                            break;
                        case CountType.Elements:
                            contentLen = itemsCount;
                            break;
                        default:
                            return ParsingResults.Invalid(string.Format(
                                "Building Length of the List node Id '{1:s}', counting for the count type '{0}' is not implemented.",
                                this.WhatToCount, this.Id));
                    }
                }
                else {
                    // counting is defined by other node link
                    // this.TargetId contains Id of the node that leads the length count
                    contentLen = this.CountBuiltSizeById(this.TargetId, this.WhatToCount);
                }

                if (contentLen == -1)
                    return ParsingResults.Invalid(string.Format(
                        "Building Length of the List node Id '{0:s}'. Encountered a node that wasn't built while trying to determine the list length value with the TargetId specified.",
                        this.Id));
                var result = this.Length.BuildAndSet(contentLen);
                if (result.IsError)
                    return result.PrependMessage(string.Format("Building Length of the List node Id '{0:s}'.", this.Id));
                lengthLen = (int)result.Data;
            }

            var listData = new byte[0];
            // An optional list with no content builds to empty bytes, omitting the tag and length
            // even though both were already built and set.
            if (data.Length == 0 && this.Optional != null) {
                this.Built = listData;
                return ParsingResults.Complete(listData);
            }

            // concat tag, length if required
            if (tagLen != 0)
                listData = listData.Concat((byte[])this.Tag.Value).ToArray();

            if (lengthLen != 0)
                listData = listData.Concat((byte[])this.Length.Value).ToArray();

            // concat data
            listData = listData.Concat(data).ToArray();
            this.Built = listData;

            return ParsingResults.Complete(listData);
        }

        private List<TemplateNode> GetCountedNodes(TemplateNode node, string lengthId) {
            // The search stops at the first match on each branch, and it only descends into
            // children that have children themselves, so a leaf child is matched only when it is
            // the node passed in.
            var nodesList = new List<TemplateNode>();
            if (node.LengthId == lengthId) {
                // found
                nodesList.Add(node);
                return nodesList;
            }

            if (!node.HasChildNodes) return nodesList;

            foreach (var child in node.TemplateNodes) {
                if (child.HasChildNodes)
                    nodesList.AddRange(this.GetCountedNodes(child, lengthId));
            }
            return nodesList;
        }

        /// <summary>
        /// Tag, Length and children are deep-cloned, but StopBytes and ElementsSeparator arrays are
        /// shared with the clone.
        /// </summary>
        public override object Clone() {
            return new ListNode {
                Id = this.Id,
                Description = this.Description,
                Optional = this.Optional,
                LengthId = this.LengthId,
                WhatToCount = this.WhatToCount,
                TargetId = this.TargetId,
                RepeatContent = this.RepeatContent,
                StopBytes = this.StopBytes,
                ElementsSeparator = this.ElementsSeparator,
                Tag = this.Tag == null ? null : (VariableItem)this.Tag.Clone(),
                Length = this.Length == null ? null : (VariableItem)this.Length.Clone(),
                TemplateNodes = this.CloneChildNodes()
            };
        }

        public override string ToString() {
            string parent = string.IsNullOrWhiteSpace(this.Id) ? "*" : this.Id;
            if (HasChildNodes)
                parent += ": " + this.TemplateNodes.Count.ToString("N0") + " node(s).";

            string id;
            // A TLV tag stored as a string is looked up among the known EMV tags to show its name;
            // otherwise the Description is used.
            if (this.Tag is TlvTagVariable && this.Tag.Value is string) {
                var tagInfo = EmvTags.GetTagInfo((string)this.Tag.Value);
                id = tagInfo != null ? tagInfo.Name + ". " + tagInfo.Description : Description;
            }
            else
                id = Description;

            parent = parent + " " + id + Environment.NewLine;
            var result = new StringBuilder(parent);
            var childs = new List<string>();

            if (this.Tag != null)
                childs.Add("Tag: " + this.Tag);
            if (this.Length != null)
                childs.Add("Len: " + this.Length + ". Counting: " + this.WhatToCount);

            if (this.HasChildNodes) {
                foreach (var node in this.TemplateNodes)
                    childs.Add(node.ToString());
            }

            for (var i = 0; i < childs.Count; i++) {
                // add childs lines
                var last = i + 1 == childs.Count;
                // Each child's text may span several lines. Continuation lines are indented under
                // its branch so the tree lines up, and the very last line gets no trailing
                // newline.
                var lines = Regex.Split(childs[i], "\r\n|\r|\n");
                string line;
                string li;
                if (last) {
                    line = "└──";
                    li = "   ";
                }
                else {
                    line = "├──";
                    li = "│  ";
                }
                for (var l = 0; l < lines.Length; l++) {
                    var more = l + 1 < lines.Length;
                    if (last && !more)
                        result.Append((l == 0 ? line : li) + lines[l]);
                    else
                        result.AppendLine((l == 0 ? line : li) + lines[l]);
                }
            }

            return result.ToString();
        }

        #endregion // end Methods
    }
}
