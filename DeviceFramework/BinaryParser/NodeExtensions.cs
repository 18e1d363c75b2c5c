using System;
using System.Collections.Generic;
using System.Linq;
using DeviceFramework.CommonTypes;
using DeviceFramework.Data;

namespace DeviceFramework.BinaryParser {
    public static class NodeExtensions {

        /// <summary>
        /// Returns a reference-typed value by node id. isRequired governs a missing node or
        /// variable and isNotNull governs a null value; a value of the wrong type always throws,
        /// whichever flags are set.
        /// </summary>
        public static T GetVariableNodeValueRef<T>(this TemplateNode baseNode, string nodeId, bool isRequired = true, bool isNotNull = false)
            where T : class {
            var node = baseNode.SelectSingleNode(nodeId) as VariableNode;
            if (node == null) {
                if (isRequired)
                    throw new ArgumentException(
                        string.Format("The variable node with the id '{0}' cannot be found.", nodeId), nodeId);
                return null;
            }

            if (node.Variable == null) {
                if (isRequired)
                    throw new ArgumentException(
                        string.Format("The variable node with the id '{0}' is found but doesn't contain a variable.", nodeId), nodeId);
                return null;
            }

            if (ReferenceEquals(null, node.Variable.Value)) {
                if (isNotNull)
                    throw new ArgumentException(
                        string.Format("The value of the variable node with the id '{0}' is null when it is required to contain value.", nodeId), nodeId);
                return null;
            }

            var value = node.Variable.Value as T;

            if (value == null)
                throw new ArgumentException(
                    string.Format("The value of the variable node id '{0}' has the type '{1}' that cannot be converted to the target type '{2}'.",
                        nodeId, node.Variable.Value != null ? node.Variable.Value.GetType().Name : "null", typeof(T).Name), nodeId);

            return value;
        }

        /// <summary>
        /// Value-type variant: decimal, int and byte values convert among each other, for example a
        /// stored int 5 read as byte gives 5. A value outside the target range makes Convert throw
        /// an OverflowException. A null value throws only when the value is required.
        /// </summary>
        public static Nullable<T> GetVariableNodeValue<T>(this TemplateNode baseNode, string nodeId, bool isRequired = true)
            where T : struct {
            var node = baseNode.SelectSingleNode(nodeId) as VariableNode;
            if (node == null) {
                if (isRequired)
                    throw new ArgumentException(
                        string.Format("The variable node with the id '{0}' cannot be found.", nodeId), nodeId);
                return null;
            }

            if (node.Variable == null) {
                if (isRequired)
                    throw new ArgumentException(
                        string.Format("The variable node with the id '{0}' is found but doesn't contain a variable.", nodeId), nodeId);
                return null;
            }

            if (ReferenceEquals(null, node.Variable.Value)) {
                if (isRequired)
                    throw new ArgumentException(
                        string.Format("The value of the variable node id '{0}' is null for the value type.", nodeId), nodeId);
                return null;
            }

            if ((typeof(T) == typeof(decimal) || typeof(T) == typeof(int) || typeof(T) == typeof(byte))
                && (node.Variable.Value is decimal || node.Variable.Value is int || node.Variable.Value is byte))
                return (T)Convert.ChangeType(node.Variable.Value, typeof(T));

            var value = node.Variable.Value as T?;

            if (!value.HasValue) {
                if (isRequired)
                    throw new ArgumentException(
                        string.Format("The value of the variable node id '{0}' has the type '{1}' that cannot be converted to the target type '{2}'.",
                            nodeId, node.Variable.Value != null ? node.Variable.Value.GetType().Name : "null", typeof(T).Name), nodeId);
                return null;
            }

            return value;
        }

        /// <summary>
        /// Yields null for nodes with no variable or with a value of another type, so the result
        /// keeps one entry per matching node.
        /// </summary>
        public static IEnumerable<T> GetValueList<T>(this TemplateNode baseNode, string nodeId) where T : class {
            return baseNode.SelectNodes(nodeId)
                .OfType<VariableNode>()
                .Select(node => node.Variable == null ? null : node.Variable.Value as T);
        }

        public static List<Parameter> GetParamsList(this TemplateNode baseNode, string nodeId) {
            var variables = baseNode.SelectNodes(nodeId)
                .OfType<VariableNode>();

            var result = new List<Parameter>();
            foreach (var variable in variables) {
                if (variable.Variable == null)
                    continue;

                // A nameless variable becomes a parameter named after its value, carrying no
                // value. It is skipped when that text is blank.
                if (string.IsNullOrEmpty(variable.Variable.Name) || variable.Variable.Name.Trim() == string.Empty) {
                    // the node doesn't have a name, so we use the VALUE as its name, since the name is required for 'Parameter'
                    var valueAsName = DataConverters.ObjectToString(variable.Variable.Value).Trim();
                    if (valueAsName == string.Empty)
                        continue;
                    result.Add(new Parameter(valueAsName));
                }
                else {
                    result.Add(new Parameter(variable.Variable.Name, variable.Variable.Value));
                }
            }

            return result;
        }

        /// <summary>
        /// Uses the tag text as the parameter name. Nodes that lack a tag or value, or whose tag
        /// converts to empty text, are left out.
        /// </summary>
        public static List<Parameter> GetTlvParamsList(this TemplateNode baseNode, string nodeId) {
            var vars = baseNode.SelectNodes(nodeId)
                .OfType<VariableNode>();

            var result = new List<Parameter>();
            foreach (var variable in vars) {
                if (variable.Tag == null || variable.Variable == null)
                    continue;
                if (ReferenceEquals(null, variable.Tag.Value) || ReferenceEquals(null, variable.Variable.Value))
                    continue;

                var tagAsStr = DataConverters.ObjectToString(variable.Tag.Value);
                if (tagAsStr == string.Empty)
                    continue;
                result.Add(new Parameter(tagAsStr, variable.Variable.Value));
            }
            return result;
        }

        /// <summary>
        /// Calculates the count of the nodes with the specified id. Use this count when the length value
        /// doesn't exist in any variable, node, and must be counted by the parameters nodes.
        ///
        /// When the ' whatToCount' = CountType.Elements, then returns the count of nodes with the specified id.
        /// Otherwise, counts nodes depending on the returned length of the built value for each node.
        /// </summary>
        /// <param name="baseNode"></param>
        /// <param name="nodeId"></param>
        /// <param name="whatToCount">To know what to return, whether the nodes count or nodes length count</param>
        /// <returns>Count of the nodes with the specified id or the length of their built data or -1 when some data
        /// has not been built yet or undefined CountType has specified as 'whatToCount' parameter</returns>
        public static int CountBuiltSizeById(this TemplateNode baseNode, string nodeId, CountType whatToCount) {
            var size = 0;
            var nodes = baseNode.SelectNodes(nodeId)
                .OfType<VariableNode>();
            // Elements counts the matching variable nodes, whether built or not.
            if (whatToCount == CountType.Elements)
                // count of items
                return nodes.Count(); 
            
            // length of items
            foreach (var node in nodes) {
                // One unbuilt node makes the whole count -1, so callers must check for it before
                // using the size.
                if (node.Built == null)
                    return -1;
                size += node.Built.Length;
            }
            
            // adjust the size for hex bytes aw each nodes contains more then one byte
            // of the length count bytes means a count of 't-l-v' and not a count of 'v'
            return whatToCount == CountType.HexBytes ? size / 2 : size;
        }

        /// <summary>
        /// Concatenates the raw source bytes of tag, length and value, depth first, in template
        /// order. The result is lazy and is only enumerated by the caller.
        /// </summary>
        public static IEnumerable<byte> GetTemplateNodesSource(this TemplateNode node, IEnumerable<byte> data = null) {
            if (data == null)
                data = new byte[0];

            var varNode = node as VariableNode;
            if (varNode != null) {
                // node is VarItemNode
                if (varNode.Tag != null && varNode.Tag.Source != null)
                    data = data.Concat(varNode.Tag.Source);
                // Length
                if (varNode.Length != null && varNode.Length.Source != null)
                    data = data.Concat(varNode.Length.Source);
                // Variable
                if (varNode.Variable != null && varNode.Variable.Source != null)
                    data = data.Concat(varNode.Variable.Source);
                return data;
            }

            var listNode = node as ListNode;
            if (listNode != null) {
                // node is ListNode
                if (listNode.Tag != null && listNode.Tag.Source != null)
                    data = data.Concat(listNode.Tag.Source);
                // Length
                if (listNode.Length != null && listNode.Length.Source != null)
                    data = data.Concat(listNode.Length.Source);
                // child Nodes
                if (!listNode.HasChildNodes) return data;

                foreach (var child in listNode.TemplateNodes)
                    // child is VarItemNode or ListNode - get recursively
                    data = GetTemplateNodesSource(child, data);

                return data;
            }

            return data;
        }

    }
}
