/*
 * Describes one template field made of an optional tag, an optional length and a required
 * variable, and converts it both ways. Parse reads tag, length and variable one after another from
 * the given offset. The decoded length, or else the shared length counters, fixes the variable's
 * size. Build fills tag, variable and then length, because the length value is the variable's byte
 * count, and stores the concatenated bytes in Built. ToString shows Built if it is set, otherwise
 * the parsed source bytes, and adds a tree of the parts with EMV tag details where they can be
 * found.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using DeviceFramework.CommonTypes;
using DeviceFramework.Data;
using DeviceFramework.Data;

namespace DeviceFramework.BinaryParser
{
    public class VariableNode : TemplateNode
    {
        public VariableItem Tag { get; set; }
        public VariableItem Length { get; set; }
        public VariableItem Variable { get; set; }

        // Built Output Data
        public byte[] Built { get; private set; }

        /// <summary>
        /// Data Size can be determined by the size of Tag, Length and Variable
        /// </summary>
        public override int? Size
        {
            get
            {
                // Starts from the variable's size; tag and length sizes are added only when known,
                // and an unknown variable then counts as 0. Example: tag 1, length 1, variable
                // null gives 2; all three null gives null.
                int? result = Variable.Size;

                // Add size of tag
                if (null != Tag?.Size)
                    result = (result ?? 0) + Tag.Size;
                
                // Add size of length
                if(null != Length?.Size)
                    result = (result ?? 0) + Length.Size;

                return result;
            }
        }
        
        /// <summary>
        /// Parses opaque data into the node's Tag, Length and Variable,
        /// according to the data template
        /// </summary>
        /// <param name="data">Opaque data to parse</param>
        /// <param name="offset">Offset in the data to parse from</param>
        /// <param name="lengths">Length counters collection</param>
        /// <returns>Parsing result holding the number of bytes parsed</returns>
        public override ParsingResults Parse(byte[] data, int offset, LengthCounters lengths)
        {
            // Only Variable is required; Tag and Length are each skipped when null.
            if (Variable is null) // Minimal content to parse
                return ParsingResults.Invalid($"The the required node parameter 'Variable' is not specified in the template for the template id '{Id ?? "null"}'.");

            // Counts bytes consumed past offset; each ParseAndSet returns its consumed byte count
            // in Data, so later parts start after earlier ones.
            int parsingOffset = 0;
            
            // Process Tag
            if (null != Tag)
            {
                // The tag is read exactly at offset, so any length and variable bytes follow it.
                ParsingResults resultTag = Tag.ParseAndSet(data, offset, lengths);

                if(resultTag.IsError)
                    return resultTag.PrependMessage($"Parsing of the tag variable, node Id '{Id}'.");
                
                parsingOffset += (int) resultTag.Data;
            }

            // Process Length
            if (null != Length)
            {
                // The length is read right after the tag bytes, or at offset when there is no tag.
                ParsingResults resultLength = Length.ParseAndSet(data, offset + parsingOffset, lengths);

                if (resultLength.IsError)
                    return resultLength.PrependMessage($"Parsing of the length variable, node Id '{Id}'.");

                // Increase parsing offset
                parsingOffset += (int)resultLength.Data;

                // Check length is consistent if Variable size and Length Variable are known
                if (DataConverters.TryObjectToInt(Length.Value, out int variableSize))
                {
                    // A decoded length must agree with a size fixed in the template; if the
                    // template leaves the size open, the length value becomes it. Example: Size
                    // null, length value 5, so Variable.Size is set to 5 and the next parse reads
                    // 5 bytes.
                    if (Variable.Size != null && Variable.Size != variableSize)
                        return ParsingResults.Failed($"Data size mismatch. The data size specified in the template '{Variable.Size}' doesn't match the size received in the response or specified in the length variable of the template '{Length.Value}'");
                    else if (Variable.Size is null)
                        Variable.Size = variableSize;
                }
            }
            
            // A zero-size variable reads nothing, and only the tag and length bytes count as
            // consumed.
            if (Variable.Size == 0 && Variable.Size != null)
                return ParsingResults.Complete(parsingOffset);

            // Set the Variable size to the corresponding logger counters if 'Size' is not specified
            if (Variable.Size is null)
                Variable.Size = lengths.GetByteCounter(LengthId, Id);

            // Parse variable data
            ParsingResults resultData = Variable.ParseAndSet(data, offset + parsingOffset, lengths);
                
            // Errors are passed up with the node id prepended, so the failing part can be traced
            // in nested templates.
            if (resultData.IsError)
                return resultData.PrependMessage($"Parsing of the variable, node Id '{Id}'.");

            parsingOffset += (int)resultData.Data;

            // The total consumed is tag plus length plus variable, e.g. 1 + 1 + 5 = 7, so the
            // caller can move to the next node.
            return ParsingResults.Complete(parsingOffset);
        }

        /// <summary>
        /// Builds command data from the given command parameters
        /// </summary>
        /// <param name="cmdParams">Command parameters for command construction</param>
        /// <param name="valueIndex">Value index for non-aggregated parameters</param>
        /// <returns>Built command data</returns>
        public override ParsingResults Build(CommandParams cmdParams, int valueIndex = 0)
        {
            int tagSize = 0;
            
            // Build tag
            if (Tag != null)
            {
                // The tag's value is preset in the item, so no parameter is passed to it.
                ParsingResults resultTag = Tag.BuildAndSet(null); // Value is taken from the constructor

                if (resultTag.IsError)
                    return resultTag.PrependMessage($"Building Tag of the node Id '{Id}'.");

                tagSize = (int)resultTag.Data;
            }
            
            // Build variable
            int variableSize = 0;
            
            if (Variable != null)
            {
                // The value is looked up in the command parameters by this node's Id, and
                // valueIndex selects the entry for repeated fields.
                ParsingResults resultVariable = Variable.BuildAndSet(cmdParams.GetParamValue(Id, valueIndex));

                if (resultVariable.IsError)
                    return resultVariable.PrependMessage($"Building Variable of the node Id '{Id}'.");
                
                variableSize = (int)resultVariable.Data;
            }

            int lengthSize = 0;

            if (Length != null)
            {
                // Length is built last because its value is the byte count just produced for the
                // variable, e.g. 3 variable bytes give a length value of 3.
                ParsingResults resultLength = Length.BuildAndSet(variableSize);

                if (resultLength.IsError)
                    return resultLength.PrependMessage($"Building Length of the node Id '{Id}'.");

                lengthSize = (int)resultLength.Data;
            }

            // Output is assembled in wire order, tag then length then variable, whatever order the
            // parts were built in. A part with a zero byte count adds nothing.
            var tempBuild = new byte[] { };

            // Append Tag data
            if (tagSize != 0)
                tempBuild = tempBuild.Concat((byte[])Tag.Value).ToArray();

            // Append Length data
            if (lengthSize != 0)
                tempBuild = tempBuild.Concat((byte[])Length.Value).ToArray();

            // Append variable data
            if (variableSize != 0)
                tempBuild = tempBuild.Concat((byte[])Variable.Value).ToArray();

            // Built is kept so ToString can show the sent bytes instead of parsed source.
            Built = tempBuild;
            return ParsingResults.Complete(tempBuild);
        }

        /// <summary>
        /// Return true if the Variable has a value set
        /// </summary>
        public override bool IsValueSet => Variable != null && Variable.Value != null;

        /// <summary>
        /// Each item is cloned through its own Clone, so the copy can be parsed or built without
        /// touching this node. Built is not carried over, so the clone starts unbuilt.
        /// </summary>
        public override object Clone()
        {
            return new VariableNode
            {
                Id = Id,
                Description = Description,
                Optional = Optional,
                LengthId = LengthId,
                Tag = Tag != null ? (VariableItem)Tag.Clone() : null,
                Length = Length != null ? (VariableItem)Length.Clone() : null,
                Variable = Variable != null ? (VariableItem)Variable.Clone() : null
            };
        }

        /// <summary>
        /// Translates data into a human readable form
        /// </summary>
        /// <returns></returns>
        public override string ToString()
        {
            var strings = new List<string>();
            // An asterisk stands in for an empty or blank id in the output.
            string id = !string.IsNullOrWhiteSpace(Id) ? Id : "*";
            string description;

            // For a TLV tag given as a string, the description comes from the EMV tag table when
            // the tag is known, and from Description otherwise.
            if (Tag is TlvTagVariable && Tag.Value is string stringTagValue)
            {
                var tagInfo = EmvTags.GetTagInfo(stringTagValue);
                description = tagInfo != null ? $"{tagInfo.Name}. {tagInfo.Description}" : Description;
            }
            else 
                description = Description;

            string data;
            
            // If data is built, append it to the list
            if (Built != null)
                data = Built.ToHex(' ');
            else
            {
                // Calculate collective source
                IEnumerable<byte> source = new byte[] { };

                // Without built data, the shown bytes are the source slices of each parsed part
                // joined in wire order.
                if (Tag?.Source != null)
                    source = source.Concat(Tag.Source);
                
                if (Length?.Source != null)
                    source = source.Concat(Length.Source);
                
                if (Variable?.Source != null)
                    source = source.Concat(Variable.Source);
                
                data = source.ToArray().ToHex(' ');
            }

            // A bare variable with no tag or length prints on one line, without the hex data.
            if (Tag == null && Length == null)
                return id + ": " + Variable +
                       ". " + description;

            // Add TAG to output
            if (Tag != null)
                strings.Add("Tag: " + Tag);

            // Add LENGTH to output
            if (null != Length)
                strings.Add("Len: " + Length);
            
            // Add VARIABLE to output
            if (Variable != null && !ReferenceEquals(null, Variable.Value))
            {
                // The Var line is added only when the variable has a value and its text form is
                // not empty.
                var var = Variable.ToString();

                if (var != String.Empty)
                {
                    var varString = new StringBuilder("Var: " + var);

                    // Nested TLV decoding needs the variable's source bytes and an identifier,
                    // taken from the tag value if there is one and from Id otherwise.
                    if (Variable.Source != null && (Tag != null && !ReferenceEquals(null, Tag.Value) || !string.IsNullOrWhiteSpace(Id)))
                    {
                        string tlvIdentifier;

                        if (Tag != null && !ReferenceEquals(null, Tag.Value))
                        {
                            // The tag value is turned into a hex string to serve as the
                            // identifier. If that fails, the whole output becomes the error text.
                            var tagParse = DataConverters.ObjectToHexString(Tag.Value);

                            if (tagParse.IsError)
                                return "ToString Error. " + tagParse;

                            tlvIdentifier = (string)tagParse.Data;
                        }
                        else
                            tlvIdentifier = Id;

                        var tlvs = Emv.ParseByTagOrId(tlvIdentifier, Variable.Source);

                        // Several decoded entries are drawn as a subtree under the Var line, the
                        // last one with a closing corner. A single entry is appended inline after
                        // a dash.
                        if (tlvs.Count > 1)
                        {
                            for (int i = 0; i < tlvs.Count; i++)
                            {
                                if (i == 0)
                                    varString.Append(Environment.NewLine);

                                if ((i + 1) < tlvs.Count)
                                    varString.AppendLine("   ├──" + tlvs[i]);
                                else
                                    varString.Append(          "   └──" + tlvs[i]);
                            }
                        }
                        else if (tlvs.Count == 1)
                            varString.Append(" - " + tlvs[0]);
                    }

                    strings.Add(varString.ToString());
                }
            }
            
            // Print Source in the output
            if (data.Length == 0)
                return $"{id}: " +
                       "[No Data]. " + description;

            // The header holds the id, the hex bytes in brackets and the description. Each part
            // line follows on its own branch, and the last one has no trailing newline.
            var tempString = new StringBuilder(id + ": [" + data + "]. " + description + Environment.NewLine);

            for (int i = 0; i < strings.Count; i++)
            {
                bool notLast = (i + 1) < strings.Count;

                if (notLast)
                    tempString.AppendLine((notLast ? "├──" : "└──") + strings[i]);
                else
                    tempString.Append((notLast ? "├──" : "└──") + strings[i]);
            }

            return tempString.ToString();
        }
    }
}
