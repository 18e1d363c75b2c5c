/*
 * A template node made of an optional tag, an optional length and a required value item, read and
 * written in tag, length, value order. Parse walks the three items from the given offset, lets a
 * parsed length fix the value's size, and reports how many bytes it consumed. Build produces the
 * bytes from command parameters, building the length after the value. ToString renders the node
 * for logs, with EMV lookups where it can.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using PrilaRo.DeviceFramework.Data;
using PrilaRo.DeviceFramework.CommonTypes;


namespace PrilaRo.DeviceFramework.BinaryParser
{
	public class VariableNode : TemplateNode
	{
		public VariableItem Tag      { get; set; }
		public VariableItem Length   { get; set; }
		public VariableItem Variable { get; set; }
		public byte[] Built { get; private set; }
		/// <summary>
		/// Null sizes count as zero once any size is known: Variable.Size 4 with a 1-byte tag and a
		/// 1-byte length gives 6, Variable.Size null with the same tag and length gives 2, and with
		/// no tag or length it stays null.
		/// </summary>
		public override int? Size
		{
			get
			{
				int? size = Variable.Size;
				if (Tag != null)
				{
					if (Tag.Size != null)
					{
						size = size.GetValueOrDefault() + Tag.Size.Value;
					}
				}
				if (Length != null)
				{
					if (Length.Size != null)
					{
						size = size.GetValueOrDefault() + Length.Size.Value;
					}
				}
				return size;
			}
		}


		public override ParsingResults Parse(byte[] data, int offset, LengthCounters lengths)
		{
			if (Variable == null)
				return ParsingResults.Invalid(string.Format("The the required node parameter 'Variable' is not specified in the template for the template id '{0}'.", Id ?? "null"));

			int parsedDataLength = 0;
			if (Tag != null)
			{
				ParsingResults ret = Tag.ParseAndSet(data, offset, lengths);
				if (ret.IsError)
					return ret.PrependMessage(string.Format("Parsing of the tag variable, node Id '{0}'.", Id));

				parsedDataLength += (int)ret.Data;
			}

			if (Length != null)
			{
				ParsingResults ret = Length.ParseAndSet(data, offset + parsedDataLength, lengths);
				if (ret.IsError)
					return ret.PrependMessage(string.Format("Parsing of the length variable, node Id '{0}'.", Id));

				parsedDataLength += (int)ret.Data;

				int length;
				// A length value that converts to an int sets the value's size when the template
				// left it open, and a fixed size that disagrees fails the parse. Because
				// Variable.Size is set on the item itself, it stays for later parses. With a
				// 1-byte tag and a 1-byte length holding 3, the value is read at offset+2; if it
				// reports 3 bytes, the node returns 5.
				if (DataConverters.TryObjectToInt(Length.Value, out length))
				{
					if (Variable.Size != null && Variable.Size != length)
						return ParsingResults.Failed(string.Format(
							"Data size mismatch. The data size specified in the template '{0}' doesn't match the size received in " +
							"the response or specified in the length variable of the template '{1}'", Variable.Size.Value, Length.Value));

					if (Variable.Size == null)
						Variable.Size = length;
				}
			}

			// A zero size ends the node after the tag and length, without reading the value item.
			if (Variable.Size == 0)
				return ParsingResults.Complete(parsedDataLength);
			
			// If the size is still open, it falls back to a byte counter recorded under this
			// node's LengthId for this node's Id, and stays null if no counter was recorded.
			if (Variable.Size == null)
				Variable.Size = lengths.GetByteCounter(LengthId, Id);

			ParsingResults res = Variable.ParseAndSet(data, offset + parsedDataLength, lengths);
			if (res.IsError)
				return res.PrependMessage(string.Format("Parsing of the variable, node Id '{0}'.", Id));

			parsedDataLength += (int)res.Data;

			return ParsingResults.Complete(parsedDataLength);
		}


		public override ParsingResults Build(CommandParams cmdParams, int valueIndex = 0)
		{
			// Each item's BuildAndSet returns its byte count as Data and leaves its bytes in
			// Value, which the concatenation below reads.
			int tagSize = 0;

			if (Tag != null)
			{
				var tagRes = Tag.BuildAndSet(null);
				if (tagRes.IsError)
					return tagRes.PrependMessage(string.Format("Building Tag of the node Id '{0}'.", Id));

				tagSize = (int)tagRes.Data;
			}

			int dataSize = 0;

			if (Variable != null)
			{
				// The value is looked up in the command parameters by this node's Id and
				// valueIndex.
				var varRes = Variable.BuildAndSet(cmdParams.GetParamValue(Id, valueIndex));
				if (varRes.IsError)
					return varRes.PrependMessage(string.Format("Building Variable of the node Id '{0}'.", Id));

				dataSize = (int)varRes.Data;
			}

			int lengthSize = 0;

			// The length is built from dataSize, so it has to come after the value is built.
			if (Length != null)
			{
				var lenRes = Length.BuildAndSet(dataSize);
				if (lenRes.IsError)
					return lenRes.PrependMessage(string.Format("Building Length of the node Id '{0}'.", Id));

				lengthSize = (int)lenRes.Data;
			}

			// Bytes are joined in wire order tag, length, value, and an item that built to zero
			// bytes is left out; a 1-byte tag, 1-byte length and 3-byte value give 5 bytes.
			byte[] built = new byte[0];

			if (tagSize != 0)
				built = built.Concat((byte[])Tag.Value).ToArray();

			if (lengthSize != 0)
				built = built.Concat((byte[])Length.Value).ToArray();

			if (dataSize != 0)
				built = built.Concat((byte[])Variable.Value).ToArray();

			Built = built;	// For logging purposes
			
			return ParsingResults.Complete(built);
		}


		public override bool IsValueSet
		{
			get
			{
				return (Variable != null && Variable.Value != null);
			}
		}

		
		public override object Clone()
		{
			return new VariableNode()
			{
				Id            = Id,
				Description   = Description,
				Optional      = Optional,
				LengthId      =	LengthId,	
				Tag           = Tag      == null ? null : (VariableItem)Tag.Clone(),
				Length        = Length   == null ? null : (VariableItem)Length.Clone(),
				Variable      = Variable == null ? null : (VariableItem)Variable.Clone(),
			};
		}


		public override string ToString()
		{
			List<string> lines = new List<string>();
			StringBuilder badge = new StringBuilder();

			#region Add Metadata Badge
			if (!string.IsNullOrWhiteSpace(Id))
				badge.Append(Id);
			else
				badge.Append('*');
			#endregion
			
			#region Add Description Badge
			string desc;
			// Only a TLV tag with a string value is looked up in EmvTags, and an unknown tag falls
			// back to the node's Description.
			if (Tag is TlvTagVariable && Tag.Value is string)
			{
				var info = EmvTags.GetTagInfo((string)Tag.Value);
				desc = info != null ? info.Name + ". " + info.Description : Description;
			}
			else
				desc = Description;
			#endregion

			#region Add Built/Payload Badge
			string payload;
			// After Build, the built bytes are shown; otherwise the parsed source bytes of tag,
			// length and value are joined and shown as hex pairs separated by spaces.
			if (Built != null)
				payload = BitConverter.ToString(Built).Replace('-', ' ');
			else
			{
				IEnumerable<byte> src = new byte[0];
				if (Tag    != null && Tag.Source    != null) src = src.Concat(Tag.Source);
				if (Length != null && Length.Source != null) src = src.Concat(Length.Source);
				if (Variable != null && Variable.Source != null) src = src.Concat(Variable.Source);
				payload = BitConverter.ToString(src.ToArray()).Replace('-', ' ');
			}
			#endregion

			if (Tag == null && Length == null)
				return badge + ": " + Variable?.ToString() + ". " + desc;

			#region Add Tag: Badge
			if (Tag != null)
				lines.Add("Tag: " + Tag?.ToString());
			#endregion
			
			#region Add Len: Badge
			if (Length != null)
				lines.Add("Len: " + Length?.ToString());
			#endregion

			#region Add Var: Badge
			if (Variable != null && Variable.Value != null)
			{
				string strVar = Variable.ToString();
				if (strVar != string.Empty)
				{
					StringBuilder badgeVar = new StringBuilder("Var: " + strVar);
					if (Variable.Source != null)
					{
						// The value's source bytes are parsed as EMV data keyed by the tag in hex,
						// or by the node Id when there is no tag value. Several results become an
						// indented sub-tree, and a single result is appended inline.
						if ((Tag != null && Tag.Value != null) || !string.IsNullOrWhiteSpace(Id))
						{
							string tagOrId;
							if (Tag != null && Tag.Value != null)
							{
								var res = DataConverters.ObjectToHexString(Tag.Value);
								if (res.IsError)
									return "ToString Error. " + res;

								tagOrId = (string)res.Data;
							}
							else
								tagOrId = Id;

							List<string> emvTLVs = Emv.ParseByTagOrId(tagOrId, Variable.Source);
							if (emvTLVs.Count > 1)
							{
								for (int cnt = 0; cnt < emvTLVs.Count; cnt++)
								{
									if (cnt == 0)
										badgeVar.Append(Environment.NewLine);

									if (cnt + 1 < emvTLVs.Count)
										badgeVar.AppendLine($"   ├──{emvTLVs[cnt]}");
									else
										badgeVar.Append($"   └──{emvTLVs[cnt]}");
								}
							}
							else if (emvTLVs.Count == 1)
								badgeVar.Append(" - " + emvTLVs[0]);
						}
					}
				
					lines.Add(badgeVar.ToString());
				}
			}
			#endregion

			// An empty payload gives a one-line summary, and the Tag, Len and Var lines are
			// dropped.
			if (payload.Length == 0)
				return badge + ": [No Data]. " + desc;

			var sb = new StringBuilder(badge + ": [" + payload + "]. " + desc + Environment.NewLine);
			// Each collected line becomes a branch under the header, and the last one is drawn
			// with the closing corner and no trailing newline.
			for (int cnt = 0; cnt < lines.Count; cnt++)
			{
				bool isNotLast = cnt + 1 < lines.Count;
				if (isNotLast)
					sb.AppendLine((isNotLast ? "├──" : "└──") + lines[cnt]);
				else
					sb.Append((isNotLast ? "├──" : "└──") + lines[cnt]);
			}
			
			return sb.ToString();
		}
	}
}
