using System;
using System.Collections.Generic;
using System.Linq;
using PrilaRo.DeviceFramework.CommonTypes;
using PrilaRo.DeviceFramework.Data;

namespace PrilaRo.DeviceFramework.BinaryParser
{
    /// <summary>
    /// Reads values out of parsed templates by node id, searching all levels below the given node.
    /// </summary>
    public static class NodeExtensions
    {
        /// <summary>
        /// Gets the value of a variable node in a template. T must be a reference type.
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="baseNode"></param>
        /// <param name="nodeId"></param>
        /// <param name="isRequired">An exception is thrown if a node is missing or the node value is null.</param>
        /// <param name="isNotNull">An exception is thrown if the node value is null.</param>
        /// <returns></returns>
        public static T GetVariableNodeValueRef<T>(this TemplateNode baseNode, string nodeId, bool isRequired = true, bool isNotNull=false) where T : class
        {
            // Using strict type casting to forbid null Variables. When parsed, Variable cannot be null.
            var varNode = baseNode.SelectSingleNode(nodeId) as VariableNode;

            // A missing node throws only when isRequired; otherwise null is returned.
            if (varNode == null)
            {
                if (isRequired)
                {
                    throw new ArgumentException(string.Format($"The variable node with the id '{nodeId}' cannot be found."), nodeId);
                }
                return null;
            }

            if (varNode.Variable == null)
            {
                if (isRequired)
                {
                    throw new ArgumentException(string.Format($"The variable node with the id '{nodeId}' is found but doesn't contain a variable."), nodeId);
                }
                return null;
            }

            // A null value throws only when isNotNull; isRequired does not cover it here.
            if (varNode.Variable.Value == null)
            {
                if (isNotNull)
                {
                    throw new ArgumentException(string.Format($"The value of the variable node with the id '{nodeId}' is null when it is required to contain value."), nodeId);
                }
                return null;
            }

            // A value of another type always throws, whatever isRequired and isNotNull say.
            var val = varNode.Variable.Value as T;

            // The value was not null but was not in the requested format.
            if (val == null)
            {
                throw new ArgumentException(string.Format($"The value of the variable node id '{nodeId}' has the type '{(varNode.Variable.Value != null ? varNode.Variable.Value.GetType().Name : "null")}' that cannot be converted to the target type '{typeof(T).Name}'."), nodeId);
            }

            return val;
        }

        /// <summary>
        /// Gets the value of a variable node in a template. T must NOT be not a reference type such as int, decimal, bool, enums.
        /// Null are allowed for Nullable types
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="baseNode"></param>
        /// <param name="nodeId"></param>
        /// <param name="isRequired">An exception is thrown if a node is missing or the node value is null.</param>
        /// <returns></returns>
        public static T? GetVariableNodeValue<T>(this TemplateNode baseNode, string nodeId, bool isRequired = true) where T : struct
        {
            // Using strict type casting to forbid null Variables. When parsed, Variable cannot be null.
            var varNode = baseNode.SelectSingleNode(nodeId) as VariableNode;

            if (varNode == null)
            {
                if (isRequired)
                {
                    throw new ArgumentException(string.Format($"The variable node with the id '{nodeId}' cannot be found."), nodeId);
                }
                return null;
            }

            if (varNode.Variable == null)
            {
                if (isRequired)
                {
                    throw new ArgumentException(string.Format($"The variable node with the id '{nodeId}' is found but doesn't contain a variable."), nodeId);
                }
                return null;
            }

            if (varNode.Variable.Value == null)
            {
                if (isRequired)
                {
                    throw new ArgumentException(string.Format($"The value of the variable node id '{nodeId}' is null for the value type."), nodeId);
                }
                return null;
            }

            // decimal, int and byte are converted into one another, so an int value can be read as
            // decimal. A value out of the target range makes Convert.ChangeType throw.
            if ((typeof(T) == typeof(decimal) ||
                    typeof(T) == typeof(int) ||
                    typeof(T) == typeof(byte)) &&
               (varNode.Variable.Value is decimal ||
                varNode.Variable.Value is int ||
                varNode.Variable.Value is byte))
            {
                return (T)Convert.ChangeType(varNode.Variable.Value, typeof(T));
            }

            // A type mismatch returns null instead of throwing when the value is not required.
            if (!(varNode.Variable.Value is T))
            {
                if (isRequired)
                {
                    throw new ArgumentException(string.Format($"The value of the variable node id '{nodeId}' has the type '{(varNode.Variable.Value != null ? varNode.Variable.Value.GetType().Name : "null")}' that cannot be converted to the target type '{typeof(T).Name}'."), nodeId);
                }
                return null;
            }

            return (T)varNode.Variable.Value;
        }

        /// <summary>
        /// Gets the list of variables in a template.
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="baseNode"></param>
        /// <param name="nodeId"></param>
        /// <returns></returns>
        public static IEnumerable<T> GetValueList<T> (this TemplateNode baseNode, string nodeId) where T : class
        {
            // A node with no variable, or a value of another type, yields null in the sequence, so
            // the count equals the number of matching variable nodes.
            return baseNode.SelectNodes(nodeId).OfType<VariableNode>().Select(node => node.Variable?.Value as T);
        }

        public static List<Parameter> GetParamsList(this TemplateNode baseNode, string nodeId)
        {
            var nodes = baseNode.SelectNodes(nodeId).OfType<VariableNode>();
            List<Parameter> parameters = new List<Parameter>();

            foreach (VariableNode node in nodes)
            {
                if (node.Variable != null)
                {
                    // An unnamed variable becomes a parameter named by its trimmed value with a
                    // null value; an empty or blank value is dropped.
                    if (string.IsNullOrEmpty(node.Variable.Name) || node.Variable.Name.Trim() == string.Empty)
                    {
                        string varVal = DataConverters.ObjectToString(node.Variable.Value).Trim();
                        if (varVal != string.Empty)
                        {
                            parameters.Add(new Parameter(varVal, null));
                        }
                    }
                    else
                    {
                        parameters.Add(new Parameter(node.Variable.Name, node.Variable.Value));
                    }
                }
            }

            return parameters;
        }

        public static List<Parameter> GetTlvParamsList(this TemplateNode baseNode, string nodeId)
        {
            var nodes = baseNode.SelectNodes(nodeId).OfType<VariableNode>();
            List<Parameter> parameters = new List<Parameter>();

            foreach (VariableNode node in nodes)
            {
                // Only nodes with both tag and value present become parameters, named by the tag's
                // string form.
                if (node.Tag != null && node.Variable != null && node.Tag.Value != null && node.Variable.Value != null)
                {
                    string varVal = DataConverters.ObjectToString(node.Tag.Value);
                    if (varVal != string.Empty)
                    {
                        parameters.Add(new Parameter(varVal, node.Variable.Value));
                    }
                }
            }

            return parameters;
        }

        /// <summary>
        /// Searches for the child nodes by the provided id.
        /// </summary>
        /// <param name="baseNode"></param>
        /// <param name="nodeId"></param>
        /// <param name="whatToCount"></param>
        /// <returns></returns>
        public static int CountBuiltSizeById(this TemplateNode baseNode, string nodeId, CountType whatToCount)
        {
            // nodeId may hold several ids separated by commas, as in SelectNodes.
            int size = 0;
            var nodes = baseNode.SelectNodes(nodeId).OfType<VariableNode>();

            // If the count type is Elements return the number of nodes regardless if they were built or not
            if (whatToCount == CountType.Elements)
            {
                // Elements counts the matched nodes even when they were never built.
                return nodes.Count();
            }

            // If the node counting type in in Bytes, we need the node to be built to return the data size.
            foreach (var uninitialized in nodes)
            {
                // Any unbuilt node makes the whole count -1, which callers treat as failure.
                if (uninitialized.Built == null)
                {
                    // The node wasn't built. Can't determine size by using it information.
                    return -1;
                }

                size += uninitialized.Built.Length;
            }
            
            return whatToCount == CountType.HexBytes
                ? size/2
                : size;
        }

        /// <summary>
        /// Gets the builtData source, works similar to the Serialize() method but doesn't parse any data.
        /// </summary>
        /// <param name="node"></param>
        /// <param name="data"></param>
        /// <returns></returns>
        public static IEnumerable<byte> GetTemplateNodesSource(this TemplateNode node, IEnumerable<byte> data = null)
        {
            // Concatenates the source bytes of tags, lengths and values in tree order without
            // reading anything again. The result is a lazy sequence over the current Source
            // arrays.
            data = data ?? new byte[] {};
            var varNode = node as VariableNode;
            if (varNode != null)
            {
                if (varNode.Tag != null && varNode.Tag.Source != null)
                {
                    data = data.Concat(varNode.Tag.Source);
                }
                if (varNode.Length != null && varNode.Length.Source != null)
                {
                    data = data.Concat(varNode.Length.Source);
                }
                if (varNode.Variable != null && varNode.Variable.Source != null)
                {
                    data = data.Concat(varNode.Variable.Source);
                }
                return data;
            }

            var listNode = node as ListNode;
            if (listNode != null)
            {
                if (listNode.Tag != null && listNode.Tag.Source != null)
                {
                    data = data.Concat(listNode.Tag.Source);
                }
                if (listNode.Length != null && listNode.Length.Source != null)
                {
                    data = data.Concat(listNode.Length.Source);
                }

                if (!listNode.HasChildNodes)
                {
                    return data;
                }
                foreach (var t in listNode.TemplateNodes)
                {
                    data = GetTemplateNodesSource(t, data);
                }

                return data;
            }

            return data;
        }
    }
}
