using System.Collections.Generic;
using DeviceFramework.BinaryParser;
using DeviceFramework.Data;

namespace RalteRen
{
	/// <summary>
	/// The messages RalteRenApi sends to the terminal and reads from it, as parser templates. Each
	/// message is its id ("NN." or "33.NN.") followed by its fields, the fields separated by the File
	/// Separator (0x1C); the Bisync protocol puts the STX/ETX/LRC frame around it. A response template
	/// carries the id of its command; an unsolicited one is a message the terminal sends on its own.
	/// Repeated fields (EMV tags, form elements) close the message, each after its own separator.
	/// </summary>
	public static class ProtocolMessages
	{
		public static readonly List<MessageTemplate> Templates;

		private static readonly byte[][] Fs = { new byte[] { 0x1C } };

		/// <summary>
		/// The message id, written on build and matched on parse, in parts of three ("33." "09."), so a
		/// shorter message of another id fails to match instead of being taken as incomplete.
		/// </summary>
		private static IEnumerable<TemplateNode> Header(string messageId)
		{
			for (var i = 0; i < messageId.Length; i += 3)
				yield return new VariableNode { Id = "MessageId", Variable = new VariableItem { Size = 3, Value = messageId.Substring(i, 3) } };
		}

		/// <summary>A field up to the next separator; all but the first field after the id are led by one.</summary>
		private static VariableNode Field(string id, bool isFirst = false, bool isOptional = false)
		{
			return new VariableNode
			{
				Id = id,
				Optional = isOptional ? id : null,
				Tag = isFirst ? null : new VariableItem { Size = 1, Value = "\u001C" },
				Variable = new VariableItem { StopBytes = Fs }
			};
		}

		/// <summary>A field repeated up to the end of the message, as many times as it is given.</summary>
		private static ListNode Repeated(string id)
		{
			return new ListNode
			{
				Id = id + "_LIST",
				Optional = id,
				RepeatContent = -1,
				TemplateNodes = new List<TemplateNode> { Field(id) }
			};
		}

		private static MessageTemplate Message(TemplateType type, string id, string messageId, params TemplateNode[] fields)
		{
			var nodes = new List<TemplateNode>(Header(messageId));
			nodes.AddRange(fields);
			return new MessageTemplate(type, id, type == TemplateType.Response ? new[] { id } : null, () => new ListNode
			{
				Id = id,
				TemplateNodes = CloneAll(nodes)
			});
		}

		private static List<TemplateNode> CloneAll(List<TemplateNode> nodes)
		{
			// Every parse works on its own nodes: the builder runs once per template instance.
			return nodes.ConvertAll(node => (TemplateNode)node.Clone());
		}

		static ProtocolMessages()
		{
			var command = TemplateType.Command;
			var response = TemplateType.Response;
			var unsolicited = TemplateType.Unsolicited;

			Templates = new List<MessageTemplate>
			{
				// 00 Offline: the terminal leaves any transaction; it answers with its reason code.
				Message(command, "M00_OFFLINE", "00.", Field("P00_REQ_REASON_CODE", true)),
				Message(response, "M00_OFFLINE", "00.", Field("P00_RES_REASON_CODE", true)),

				// 04 Set payment type
				Message(command, "M04_SET_PAYMENT_TYPE", "04.", Field("P04_REQ_FORCE_PAYMENT_TYPE", true), Field("P04_REQ_PAYMENT_TYPE")),
				Message(response, "M04_SET_PAYMENT_TYPE", "04.", Field("P04_RES_FORCE_PAYMENT_TYPE", true), Field("P04_RES_PAYMENT_TYPE")),

				// 07 Unit data
				Message(command, "M07_UNIT_DATA", "07."),
				Message(response, "M07_UNIT_DATA", "07.",
					Field("P07_RES_MANUFACTURE", true), Field("P07_RES_DEVICE"), Field("P07_RES_UNIT_SERIAL_NUMBER"),
					Field("P07_RES_MANUFACTURING_SERIAL_NUMBER"), Field("P07_RES_APPLICATION_VERSION"), Field("P07_RES_OS_VERSION"),
					Field("P07_RES_EMV_DC_KERNEL_TYPE"), Field("P07_RES_CLESS_VISA_PAYWAVE_KERNEL_TYPE"), Field("P07_RES_CLESS_PAYPASS_V3_KERNEL_TYPE"),
					Field("P07_RES_CLESS_DPAS_KERNEL_TYPE"), Field("P07_RES_CLESS_EXPRESSPAY_V3_KERNEL_TYPE"), Field("P07_RES_CLESS_JSPEEDY_KERNEL_TYPE"),
					Field("P07_RES_CLESS_UPI_KERNEL_TYPE"), Field("P07_RES_CLESS_INTERAC_KERNEL_TYPE")),

				// 08 Health statistics
				Message(command, "M08_HEALTH_STAT", "08."),
				Message(response, "M08_HEALTH_STAT", "08.", Field("P08_RES_MANUFACTURE_DATE", true), Field("P08_RES_SWIPE_COUNT"), Field("P08_RES_CHIP_INSERT_COUNT")),

				// 09 Card status, sent by the terminal when a card is inserted or removed.
				Message(unsolicited, "M09_CARD_STATUS", "09.", Field("P09_RES_CARD_STATUS", true)),

				// 13 Amount, 14 Transaction type, 15 Soft reset: acknowledged only.
				Message(command, "M13_AMOUNT", "13.", Field("P13_REQ_AMOUNT", true), Field("P13_REQ_CASHBACK", isOptional: true)),
				Message(command, "M14_SET_TXN_TYPE", "14.", Field("P14_REQ_TXN_TYPE", true)),
				Message(command, "M15_SOFT_RESET", "15.", Field("P15_REQ_RESET_TYPE", true)),

				// 20 Signature: the terminal answers when the customer has signed, with the count of
				// signature blocks to read through 29 (variables 700 and on).
				Message(command, "M20_SIGNATURE", "20.", Field("P20_REQ_PROMPT", true), Field("P20_REQ_FORM_NAME")),
				Message(response, "M20_SIGNATURE", "20.", Field("P20_RES_STATUS", true), Field("P20_RES_BLOCKS_COUNT")),

				// 21 Numeric input
				Message(command, "M21_NUMERIC_INPUT", "21.", Field("P21_REQ_FORM_NAME", true), Field("P21_REQ_PROMPT"),
					Field("P21_REQ_MIN_LENGTH"), Field("P21_REQ_MAX_LENGTH"), Field("P21_REQ_FORMAT")),
				Message(response, "M21_NUMERIC_INPUT", "21.", Field("P21_RES_EXIT_TYPE", true), Field("P21_RES_INPUT")),

				// 23 Card read request
				Message(command, "M23_CARD_READ_REQUEST_ON_DEMAND", "23.", Field("P23_REQ_PROMPT_INDEX", true), Field("P23_REQ_FORM_NAME"), Field("P23_REQ_ENABLE_DEVICES")),
				Message(response, "M23_CARD_READ_REQUEST_ON_DEMAND", "23.", Field("P23_RES_EXIT_TYPE", true), Field("P23_RES_CARD_SOURCE"),
					Field("P23_RES_TRACK1"), Field("P23_RES_TRACK2"), Field("P23_RES_TRACK3")),

				// 24 Form entry: the form is acknowledged; the key or button the customer presses
				// comes later, as its own message, with the values of the form's inputs.
				Message(command, "M24_FORM_ENTRY", "24.", Field("P24_REQ_FORM_NAME", true), Field("P24_REQ_WAIT_RESPONSE"), Field("P24_REQ_HIDE_CANCEL"),
					Repeated("P24_REQ_ELEMENT")),
				Message(unsolicited, "M24_FORM_ENTRY", "24.", Field("P24_RES_KEY", true), Repeated("P24_RES_VALUE")),

				// 28 Set variable, 29 Get variable
				Message(command, "M28_SET_VARIABLE", "28.", Field("P28_REQ_VARIABLE_ID", true), Field("P28_REQ_VALUE")),
				Message(response, "M28_SET_VARIABLE", "28.", Field("P28_RES_STATUS", true)),
				Message(command, "M29_GET_VARIABLE", "29.", Field("P29_REQ_VARIABLE_ID", true)),
				Message(response, "M29_GET_VARIABLE", "29.", Field("P29_RES_STATUS", true), Field("P29_RES_VARIABLE_ID"), Field("P29_RES_VALUE")),

				// 31 PIN entry: the PIN block and its KSN.
				Message(command, "M31_PIN_ENTRY", "31.", Field("P31_REQ_ACCOUNT", true), Field("P31_REQ_PROMPT_INDEX")),
				Message(response, "M31_PIN_ENTRY", "31.", Field("P31_RES_STATUS", true), Field("P31_RES_PIN_BLOCK"), Field("P31_RES_KSN")),

				// 33.00 EMV transaction initiation
				Message(command, "M33_00_EMV_TRANSACTION_INITIATION", "33.00.", Field("P33_00_REQ_UPDATE_STEP_LIST", true), Field("P33_00_REQ_SUSPEND_STEP_LIST"),
					Field("P33_00_REQ_RESEND_TIMER"), Field("P33_00_REQ_EMV_TAG")),
				Message(response, "M33_00_EMV_TRANSACTION_INITIATION", "33.00.", Field("P33_00_RES_STATUS", true)),

				// 33.01 EMV status: the card status and the step of the terminal's EMV flow.
				Message(command, "M33_01_EMV_STATUS", "33.01."),
				Message(response, "M33_01_EMV_STATUS", "33.01.", Field("P33_01_RES_CARD_STATUS", true), Field("P33_01_RES_TRANSACTION_STEP")),

				// 33.02 Transaction preparation (card data read), 33.03 Authorization request,
				// 33.05 Authorization confirmation: sent by the terminal during the EMV flow.
				Message(unsolicited, "M33_02_EMV_TRANSACTION_PREPARATION", "33.02.", Field("P33_02_RES_STATUS", true), Repeated("P33_02_RES_EMV_TAG")),
				Message(unsolicited, "M33_03_EMV_AUTHORIZATION_REQUEST", "33.03.", Field("P33_03_RES_STATUS", true), Repeated("P33_03_RES_EMV_TAG")),
				Message(unsolicited, "M33_05_EMV_AUTHORIZATION_CONFIRMATION", "33.05.", Field("P33_05_RES_STATUS", true), Repeated("P33_05_RES_EMV_TAG")),

				// 33.04 Authorization response: the host's reply tags; acknowledged only.
				Message(command, "M33_04_EMV_AUTHORIZATION_RESPONSE", "33.04.", Repeated("P33_04_RES_EMV_TAG")),

				// 33.09 Set EMV data, 33.10 Get EMV data
				Message(command, "M33_09_EMV_SET_DATA", "33.09.", Field("P33_09_REQ_COMMAND_TYPE", true), Field("P33_09_REQ_EMV_TAG_FIRST", isOptional: true),
					Repeated("P33_09_REQ_EMV_TAG")),
				Message(response, "M33_09_EMV_SET_DATA", "33.09.", Field("P33_09_RES_STATUS", true)),
				Message(command, "M33_10_EMV_GET_DATA", "33.10.", Field("P33_10_REQ_COMMAND_TYPE", true), Field("P33_10_REQ_EMV_TAG_LIST_FIRST", isOptional: true),
					Repeated("P33_10_REQ_EMV_TAG_LIST")),
				Message(response, "M33_10_EMV_GET_DATA", "33.10.", Field("P33_10_RES_STATUS", true), Repeated("P33_10_RES_EMV_TAG")),

				// 51 Beep: acknowledged only.
				Message(command, "M51_BEEP", "51.", Field("P51_REQ_FREQUENCY", true), Field("P51_REQ_DURATION")),

				// 60 Configuration write, 61 Configuration read
				Message(command, "M60_CONFIGURATION_WRITE", "60.", Field("P60_REQ_GROUP", true), Field("P60_REQ_INDEX"), Field("P60_REQ_VALUE")),
				Message(response, "M60_CONFIGURATION_WRITE", "60.", Field("P60_RES_STATUS", true)),
				Message(command, "M61_CONFIGURATION_READ", "61.", Field("P61_REQ_GROUP", true), Field("P61_REQ_INDEX")),
				Message(response, "M61_CONFIGURATION_READ", "61.", Field("P61_RES_STATUS", true), Field("P61_RES_GROUP"), Field("P61_RES_INDEX"), Field("P61_RES_VALUE")),

				// 62 File write: a file in packets, the data hex encoded.
				Message(command, "M62_FILE_WRITE", "62.", Field("P62_REQ_PACKET_TYPE", true), Field("P62_REQ_OVERWRITE"), Field("P62_REQ_FILE_NAME"), Field("P62_REQ_DATA")),
				Message(response, "M62_FILE_WRITE", "62.", Field("P62_RES_STATUS", true)),

				// 70 Update form elements of the form on display
				Message(command, "M70_UPDATE_FORM_ELEMENT", "70.", Field("P70_REQ_COUNT", true), Repeated("P70_REQ_ELEMENT")),
				Message(response, "M70_UPDATE_FORM_ELEMENT", "70.", Field("P70_RES_STATUS", true)),

				// 96 Print: the receipt lines on the terminal's printer.
				Message(command, "M96_PRINT", "96.", Field("P96_REQ_COUNT", true), Repeated("P96_REQ_LINE")),
				Message(response, "M96_PRINT", "96.", Field("P96_RES_STATUS", true)),

				// 97 Reboot: acknowledged only.
				Message(command, "M97_REBOOT", "97."),

				// Pass-through: raw bytes, with or without a response.
				new MessageTemplate(command, "PASSTHROUGH", null, () => new VariableNode
				{
					Id = "PASSTHROUGH_DATA",
					Variable = new VariableItem { Encoding = DataEncodingType.Binary }
				}),
				new MessageTemplate(command, "PASSTHROUGH_WITH_RESPONSE", null, () => new VariableNode
				{
					Id = "PASSTHROUGH_DATA",
					Variable = new VariableItem { Encoding = DataEncodingType.Binary }
				}),
				new MessageTemplate(response, "PASSTHROUGH_WITH_RESPONSE", new[] { "PASSTHROUGH_WITH_RESPONSE" }, () => new VariableNode
				{
					Id = "PASSTHROUGH_DATA",
					Variable = new VariableItem { Encoding = DataEncodingType.Binary }
				}),
			};
		}
	}
}
