using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using DeviceFramework.BinaryParser;
using DeviceFramework.CommandProcessing;
using DeviceFramework.Data;
// ReSharper disable CheckNamespace

namespace DeviceFramework.CommonTypes
{
	/// <summary>
	/// Allows for dealing with BER-TLV objects
	/// </summary>
	public static class Tlv
	{
		private static readonly List<MessageTemplate> TlvTemplate;

		private static readonly BinaryProtocolParser Parser;
		private static readonly ParserTemplateBuilder Templates;

		/// <summary>
		/// Parses a sequence of TLV tags with their length and values into a plain list of
		/// Parameter objects.
		/// </summary>
		/// <param name="source">The TLV data as a hex string</param>
		public static List<Parameter> Parse(string source)
		{
			// Null means the input was not hex or did not parse as a complete TLV list; parse
			// errors are swallowed, not thrown.
			List<Parameter> result = null;
			try
			{
				byte[] bytes;
				if (source.TryParseHex(out bytes))
					result = Parse(bytes);
			}
			catch
			{
				// ignore
			}
			return result;
		}

		/// <summary>
		/// Parses the bytes of a TLV structure into Parameter objects.
		/// </summary>
		public static List<Parameter> Parse(byte[] tlvData)
		{
			List<Parameter> result = null;

			try
			{
				var parse = Parser.TryParse(new Command("TlvList"), tlvData);
				// An incomplete parse, such as data cut off inside a value, also yields null,
				// never a partial list.
				if (parse.IsComplete)
					// ReSharper disable once PossibleNullReferenceException
					result = (parse.Data as MessageTemplate).RootNode.GetTlvParamsList("TlvTag");
			}
			catch
			{
				// ignore
			}
			return result;
		}

		public enum SourceFormat
		{
			Hex,
			Ingenico
		}

		private static object GetIngenicoTagValue(string valueStr)
		{
			// A value with no 'a' or 'h' prefix, or 'h' followed by invalid hex, is returned
			// unchanged as the original string.
			if (string.IsNullOrEmpty(valueStr) || valueStr.Length == 0)
				return valueStr;
			if (valueStr[0] == 'a')
				return valueStr.Substring(1);

			if (valueStr[0] == 'h')
			{
				byte[] result;
				return !valueStr.Substring(1).TryParseHex(out result)
					? valueStr
					: (object)result;
			}
			return valueStr;
		}

		/// <summary>
		/// Returns TLV representation of the parameters string.
		/// </summary>
		/// <exception cref="Exception"/>
		public static string ToTlvString(this IEnumerable<Parameter> tlvParams)
		{
			if (tlvParams == null)
				return null;

			var result = new StringBuilder();
			foreach (var tlvParameter in tlvParams)
			{
				// The id is written as given, so it must already be hex text for the result to be
				// valid TLV hex.
				result.Append(tlvParameter.Id);
				// String values are written as their ASCII bytes; any other value type that is not
				// byte[] falls through to the empty branch and is written with length "00".
				var strVal = tlvParameter.Value as string;
				var binVal = strVal != null
					? Encoding.ASCII.GetBytes(strVal)
					: tlvParameter.Value as byte[];

				if (binVal == null || binVal.Length == 0)
				{
					// An empty or unsupported value still emits the tag id followed by a zero
					// length, so the tag is kept in the output.
					result.Append("00");
				}
				else
				{
					var lenVar = new TlvLengthVariable();
					lenVar.BuildAndSet(binVal.Length);
					result.Append(((byte[])lenVar.Value).ToHex());
					result.Append(binVal.ToHex());
				}
			}
			return result.ToString();
		}

		/// <summary>
		/// Returns a byte representation of the TLV
		/// </summary>
		/// <exception cref="Exception"/>
		public static byte[] ToTlvBytes(this IEnumerable<Parameter> tlvParams)
		{
			var result = new List<byte>();
			foreach (var tlvParameter in tlvParams)
			{
				byte[] tagIdBytes;
				// A single id that is not valid hex makes the whole result null rather than
				// skipping that tag.
				if (!tlvParameter.Id.TryParseHex(out tagIdBytes))
					return null;
				result.AddRange(tagIdBytes);
				// Values must be byte[]; a string value fails this cast with an exception instead
				// of being converted as in ToTlvString.
				var tagValueBytes = (byte[])tlvParameter.Value;
				var lenVar = new TlvLengthVariable();
				lenVar.BuildAndSet(tagValueBytes.Length);
				result.AddRange((byte[])lenVar.Value);
				result.AddRange(tagValueBytes);
			}
			return result.ToArray();
		}

		/// <summary>
		/// Parses Ingenico TLV tags, a sequence of strings in the format:
		/// <example>[TD](hex tag id:4 or 6 latters):(string length in hex):[ah:1](string or hex)</example>
		/// Each tag is separated with a field separator
		/// </summary>
		/// <param name="tags">A sequence of tags, separated by the File Separator (0x1C)</param>
		/// <returns>An sequence of tags parsed into a collection of Parameters</returns>
		public static IEnumerable<Parameter> ParseIngenico(this IEnumerable<string> tags)
		{
			// Parsing is deferred; a malformed tag throws only when the sequence is enumerated.
			return tags.Select(ParseIngenicoTag);
		}

		private static Parameter ParseIngenicoTag(string tagAsStr)
		{
			if (string.IsNullOrEmpty(tagAsStr))
				throw new ArgumentException("The provided tag data is invalid, it cannot be null or empty");
			var idxColon1 = tagAsStr.IndexOf(':');
			if (idxColon1 == -1)
				throw new ApplicationException("The tag does not consist of 3 parts");
			var idxColon2 = tagAsStr.IndexOf(':', idxColon1 + 1);
			if (idxColon2 == -1)
				throw new ApplicationException("The tag does not consist of 3 parts");

			var tagIdStr = tagAsStr.Substring(0, idxColon1);
			// The first character is the 'T' or 'D' prefix and is dropped below, so the id must
			// keep at least two characters after it.
			if (tagIdStr.Length < 3 || (tagIdStr[0] != 'T' && tagIdStr[0] != 'D'))
				throw new ApplicationException("The tag value does not start from 'T' or the tag is less than 3 bytes");
			tagIdStr = tagIdStr.Substring(1);
			byte[] tagIdBytes;
			if (!tagIdStr.TryParseHex(out tagIdBytes))
				throw new ApplicationException("The tag id is not a hexadecimal value");

			// Everything after the second colon is the value, so further colons inside an ASCII
			// value are kept as content.
			var tagValStr = tagAsStr.Substring(idxColon2 + 1);
			var valueEncoding = tagValStr.Length > 0 ? tagValStr[0] : '\0';
			if (tagValStr.Length < 1 || (valueEncoding!= 'a' && valueEncoding != 'h'))
				throw new ApplicationException("The value of the tag does not start from the encoding specifier");
			tagValStr = tagValStr.Substring(1);

			// The length field lies between the two colons and is read as hex, so "0A" means ten.
			var tagLength = tagAsStr.Substring(idxColon1 + 1, idxColon2 - idxColon1 - 1);
			uint tagLenAsInt;
			try
			{
				tagLenAsInt = System.Convert.ToUInt32(tagLength, 16);
			}
			catch (Exception e)
			{
				throw new ApplicationException("The value of the tag length cannot be parsed", e);
			}
			if (valueEncoding == 'a')
			{
				// this is an ascii string encoded tag
				if (tagValStr.Length != tagLenAsInt)
					throw new ApplicationException("The specified tag length does not match the actual tag value length");
				// ASCII values are stored as bytes, not as a string, so ToIngenicoTlv on a parsed
				// tag writes it back as 'h' hex rather than 'a'.
				return new Parameter(tagIdStr, Encoding.ASCII.GetBytes(tagValStr));
			}
			byte[] tagContents;
			if (!tagValStr.TryParseHex(out tagContents))
				throw new ApplicationException("The tag value encoding is hex, but converting it to bytes fails");
			if (tagContents.Length != tagLenAsInt)
				throw new ApplicationException("The specified tag length does not match the actual tag value length");
			return new Parameter(tagIdStr, tagContents);
		}

		/// <summary>
		/// Builds an Ingenico TLV tag as a string using the tag id and value provided
		/// in the in the tag parameter.
		/// </summary>
		/// <param name="tagParameter">The tag id and value to parse into an Ingenico TLV tag</param>
		/// <param name="minTagSize">(optional) minimum character size of the tag id</param>
		/// <param name="minLenSize">(optional) minimum character size of the length field</param>
		public static string ToIngenicoTlv(this Parameter tagParameter, int minTagSize = 0, int minLenSize = 0)
		{
			return string.Concat(
				GetTagIdString(tagParameter.Id, minTagSize),
				':',
				GetTagValueLength(tagParameter.Value).ToString("X2").PadLeft(minLenSize, '0'),
				':',
				GetTagValueString(tagParameter.Value));
		}

		private static string GetTagIdString(string tagId, int minTagSize)
		{
            // Four-character ids starting "10", "90" or "FF" get the 'D' prefix, all others 'T';
            // padding applies to the id only, so "9F02" with minTagSize 6 becomes "T009F02".
            return (tagId.Length == 4 && (tagId.StartsWith("10") || tagId.StartsWith("90") || tagId.StartsWith("FF")) ? 'D' : 'T') + tagId.PadLeft(minTagSize, '0');
		}

		private static int GetTagValueLength(object tagValue)
		{
			var strVal = tagValue as string;
			if (strVal != null)
				return strVal.Length;
			var binVal = tagValue as byte[];
			if (binVal != null)
				return binVal.Length;
			throw new ApplicationException("The value type is not supported, the only supported types is String and Byte[]");
		}

		private static string GetTagValueString(object tagValue)
		{
			var strVal = tagValue as string;
			if (strVal != null)
				return 'a' + strVal;
			var binVal = tagValue as byte[];
			if (binVal != null)
				return 'h' + binVal.ToHex();
			throw new ApplicationException("The value type is not supported, the only supported types is String and Byte[]");
		}

		static Tlv()
		{
			var pt = new List<MessageTemplate>();
			// Templates are built once here, before any member runs; "TlvList" is the name
			// Parse(byte[]) looks up.
			pt.AddRange(
				new[]
				{
					new MessageTemplate(TemplateType.Response, "TlvList", new[] { "TlvList" }, () => new ListNode
					{
						Id = "TLV Tags",
						RepeatContent = -1,
						TemplateNodes = new List<TemplateNode>
							{
								new VariableNode
									{
										// Parse(byte[]) collects values by this id, so the two
										// names must stay in step.
										Id = "TlvTag", 
										Tag = new TlvTagVariable(), 
										Length = new TlvLengthVariable(), 
										Variable = new VariableItem { Encoding = Data.DataEncodingType.Binary }
									}
							}
					}),
					new MessageTemplate(TemplateType.Response, "IngenicoTlvList", new[] { "IngenicoTlvList" }, () => new ListNode
					{
						Id = "TLV Tags",
						RepeatContent = -1,
						TemplateNodes = new List<TemplateNode>
						{
							new VariableNode
							{
								Id = "Tag",
								Tag = new VariableItem { Size = 1, Value = "T" },
								Variable = new VariableItem { StopBytes = new byte[][] { new [] { (byte)58 } }}
							},
							new VariableNode
							{
								Id = "Length",
								Tag = new VariableItem { Size = 1, Value = ":" },
								Variable = new VariableItem { StopBytes = new byte[][] { new [] { (byte)58 } }}
							},
							new VariableNode
							{
								Id = "Value",
								Tag = new VariableItem { Size = 1, Value = ":" },
								Variable = new VariableItem { StopBytes = new byte[][] { new [] { (byte)28 } }}
							},
							new VariableNode { Id = "FS", Variable = new VariableItem { Size = 1, Value = 0x1C, Encoding = Data.DataEncodingType.Integer } }
						}
					})
				});
			TlvTemplate = pt;
			Templates = new ParserTemplateBuilder(TlvTemplate);
			Parser = new BinaryProtocolParser(Templates, null);
		}
	}
}
