/*
 * Describes each message exchanged with the terminal as a tree of parser nodes, so one description
 * serves both building outgoing bytes and reading incoming ones. The private helpers each return
 * one kind of node: a fixed header, a text field framed by FS or a prefix, a BER-TLV item, a
 * repeating TLV list, or an EMV body counted by a 2-byte length. Command, Response and Unsolicited
 * wrap a root list of those nodes in a MessageTemplate. Their factory clones the prototypes on
 * every call, so parses never share filled-in state. Templates gathers every message, and
 * responses name the command ids they may answer.
 */
using System.Collections.Generic;
using System.Linq;
using DeviceFramework.BinaryParser;
using DeviceFramework.CommonTypes;
using DeviceFramework.Data;

namespace PrilaRo.DeviceApi
{
    /// <summary>
    /// The Ixdara (XPI) messages PrilaRoApi sends and reads, by the command names it uses. Text
    /// commands carry their fields separated by FS (0x1C); the EMV C- and F-series carry a 2-byte
    /// length and BER-TLV; a form batch carries its commands separated by RS (0x1E).
    /// </summary>
    public static class ProtocolMessages
    {
        /// <summary>
        /// FS separates text fields, and Field's default stop set is FS plus RS. An unsized field
        /// therefore ends where the next field's FS tag begins. For example, in "S09" FS "Hello" FS
        /// "World", Line1 reads "Hello" and Line2 starts at the second FS. A field given its own
        /// stop array replaces this set entirely.
        /// </summary>
        private static readonly byte[] Fs = { 0x1C };
        /// <summary>
        /// RS is in the default stop set so that the last unsized field of one batched form command
        /// does not run into the next command. The XBATCH responses pass stop: Rs alone. A batched
        /// answer can then keep its own FS separators inside one FirstResponse or Response value,
        /// ending only at the next RS or the message end.
        /// </summary>
        private static readonly byte[] Rs = { 0x1E };

        /// <summary>
        /// A constant text at the start of a message (its id).
        /// </summary>
        private static VariableNode Head(string text) => new VariableNode { Id = "Header", Variable = new VariableItem { Size = text.Length, Value = text } };

        /// <summary>
        /// A text field: after an FS when separated, ending at the next FS (or the message end)
        /// unless it has a fixed size.
        /// </summary>
        private static VariableNode Field(string id, bool separated = true, int? size = null, bool optional = false, string format = null, byte? padding = null, string prefix = null, byte[] stop = null) => new VariableNode
        {
            Id = id,
            Optional = optional ? "" : null,
            Tag = separated || prefix != null ? new VariableItem { Size = (prefix ?? "\x1C").Length, Value = prefix ?? "\x1C" } : null,
            Variable = new VariableItem { Size = size, StopBytes = size == null ? (stop != null ? new[] { stop } : new[] { Fs, Rs }) : null, Format = format, PaddingByte = padding }
        };

        /// <summary>
        /// A BER-TLV item under a fixed tag whose value is the parameter of the node's id.
        /// </summary>
        private static VariableNode TlvItem(string id, string hexTag, DataEncodingType encoding = DataEncodingType.Ascii, bool optional = false, string format = null, int? size = null, byte? padding = null)
        {
            // The tag text is hex, so "9F02" gives the two bytes 0x9F 0x02 and "C1" gives one
            // byte. The Tag's Size is then the byte count. The tag is written in Binary encoding,
            // followed by a BER length from TlvLengthVariable, and then the value. Size and
            // padding, when given, fix the value's width. For example, Amount under 9F02 is always
            // 12 characters padded with '0'.
            hexTag.TryParseHex(out var tag);
            // Optional is "" to mark the item as optional and null otherwise, the same convention
            // the other helpers use. The value defaults to Ascii text. The C34 response passes
            // Binary for items such as CID, AC and TVR, so their raw bytes are kept rather than
            // read as text.
            return new VariableNode
            {
                Id = id,
                Optional = optional ? "" : null,
                Tag = new VariableItem { Size = tag.Length, Value = tag, Encoding = DataEncodingType.Binary },
                Length = new TlvLengthVariable(),
                Variable = new VariableItem { Encoding = encoding, Format = format, Size = size, PaddingByte = padding }
            };
        }

        /// <summary>
        /// Any BER-TLV items, repeated to the end of the message.
        /// </summary>
        private static ListNode TlvList(string id, bool optional = true) => new ListNode
        {
            Id = id + "s",
            Optional = optional ? "" : null,
            RepeatContent = -1,
            TemplateNodes = new List<TemplateNode> { new VariableNode { Id = id, Tag = new TlvTagVariable(), Length = new TlvLengthVariable(), Variable = new VariableItem { Encoding = DataEncodingType.Binary } } }
        };

        /// <summary>
        /// The 2-byte big-endian length of what follows it in an EMV message.
        /// </summary>
        private static ListNode EmvBody(params TemplateNode[] nodes) => new ListNode
        {
            Id = "Body",
            Length = new VariableItem { Size = 2, Encoding = DataEncodingType.IntegerBigEnd },
            WhatToCount = CountType.Bytes,
            TemplateNodes = nodes.ToList()
        };

        /// <summary>
        /// Each message read or built gets fresh nodes: parsing writes sizes and values into them.
        /// </summary>
        private static List<TemplateNode> Copies(TemplateNode[] nodes) => nodes.Select(node => (TemplateNode)node.Clone()).ToList();

        /// <summary>
        /// Builds an outgoing message whose root list carries the template id and holds fresh
        /// clones of the given nodes. Commands have no parents. The id, not the header text, tells
        /// templates apart: "72" and "72_WITH_RESPONSE" send the same three bytes, as do "S00" and
        /// "S00_GET_SIGNATURE". Only ids that some response lists as a parent get an answer
        /// template. PASSTHROUGH has no header at all, and its single Binary node is the whole
        /// message.
        /// </summary>
        private static MessageTemplate Command(string id, params TemplateNode[] nodes) =>
            new MessageTemplate(TemplateType.Command, id, null, () => new ListNode { Id = id, TemplateNodes = Copies(nodes) });

        /// <summary>
        /// The parents array lists every command id this response can answer. C31 answers both C30
        /// and U00, and S01 answers a plain signature request or the signature form batch. A
        /// response id need not match its header: "Z62" expects "73.", and "F32" expects "F33".
        /// S95, S13, S20, S16 and S21_AMOUNT_ENTRY have no Head. They begin with a fixed-size field
        /// that has no FS tag, for example a 2-character ResponseCode. C33_PIN and C33 share header
        /// and parent and differ only in the PIN items.
        /// </summary>
        private static MessageTemplate Response(string id, string[] parents, params TemplateNode[] nodes) =>
            new MessageTemplate(TemplateType.Response, id, parents, () => new ListNode { Id = id, TemplateNodes = Copies(nodes) });

        /// <summary>
        /// Builds a template for messages the terminal sends without a command, so it has no
        /// parents. S02 is a signature data packet: a 1-character More flag, a 4-character
        /// PacketLength, and then Binary data to the message end. XEVT reports a touch on a form
        /// control. Its fields after ControlId are optional, so shorter events still parse.
        /// </summary>
        private static MessageTemplate Unsolicited(string id, params TemplateNode[] nodes) =>
            new MessageTemplate(TemplateType.Unsolicited, id, null, () => new ListNode { Id = id, TemplateNodes = Copies(nodes) });

        /// <summary>
        /// A form command's properties, one command each (XSPV, XATT or XCTT), after RS.
        /// </summary>
        private static ListNode FormProperties() => new ListNode
        {
            Id = "Properties",
            Optional = "",
            RepeatContent = -1,
            TemplateNodes = new List<TemplateNode>
            {
                Field("PropertyCommand", prefix: "\x1E"),
                Field("PropertyControlId"),
                Field("PropertyName"),
                Field("PropertyType"),
                Field("PropertyValue")
            }
        };

        /// <summary>
        /// Every prototype here is built once, when the type is initialised; the factories copy
        /// them per message. A form batch is laid out as "XBATCH" FS "XIFM" FS name, then each
        /// property as RS command FS id FS name FS type FS value. It ends with the 7-character Show
        /// value: RS, "XSFM", FS, "1". The signature batch embeds S03 and S04 by using "\x1ES03"
        /// and "\x1ES04" as the tag of their first field. Z62 is unseparated after "Z62.", so the
        /// account number follows the dot directly.
        /// </summary>
        public static readonly List<MessageTemplate> Templates = new List<MessageTemplate>
        {
            // Session, encryption and terminal identity.
            Command("72", Head("72")),
            Command("72_WITH_RESPONSE", Head("72")),
            Command("E00", Head("E00")),
            Response("E01", new[] { "E00" }, Head("E01"), Field("ResponseCode", false)),
            Command("XGPV", Head("XGPV"), Field("Name")),
            Response("XGPV", new[] { "XGPV" }, Head("XGPV"), Field("RetVal"), new ListNode
            {
                Id = "Parameters", Optional = "", RepeatContent = -1,
                TemplateNodes = new List<TemplateNode> { Field("Parameter", format: "parameter:=") }
            }),
            Command("S95", Head("S95"), Field("ExtendedCode", optional: true)),
            Response("S95", new[] { "S95" }, Field("ResponseCode", false, 2), Field("TerminalName", false), Field("AppVersion"),
                Field("CoreLibVersion", size: 9), Field("EmvKernelVersion", false, 9), Field("PinPadSerialNumber", false, 16),
                Field("RomOsVersion", size: 9), Field("CtlsFirmwareVersion", false, 20), Field("PinPadPartNumber", false),
                Field("PinPadSerialNumberReadable", optional: true)),
            Command("INIT_SEQUENCE", Head("XVER")),
            Response("INIT_SEQUENCE", new[] { "INIT_SEQUENCE" }, Head("XVER"), new ListNode
            {
                Id = "Parameters", RepeatContent = -1,
                TemplateNodes = new List<TemplateNode> { Field("Parameter", format: "parameter:=") }
            }),
            Command("XSDT", Head("XSDT"), Field("DateTime", format: "datetime:yyyyMMddHHmmss")),
            Command("SFL", Head("SFL"), Field("FileName"), Field("Overwrite"), Field("Offset"), Field("TotalSize"),
                new VariableNode { Id = "Data", Tag = new VariableItem { Size = 1, Value = "\x1C" }, Variable = new VariableItem { Encoding = DataEncodingType.Base64 } }),
            Response("SFL", new[] { "SFL" }, Head("SFL"), Field("RetVal"), Field("RetValString", optional: true)),
            Command("XRST", Head("XRST")),
            Command("M42", Head("M42")),
            Command("XRSTAPP", Head("XRSTAPP")),
            // The application answers only when it does not restart; a restart drops the link.
            Response("XRSTAPP", new[] { "XRSTAPP" }, Head("XRSTAPP"), Field("RetVal")),

            // Screens, prompts and sounds.
            Command("S00", Head("S00"), Field("ScreenDirective", false, 1), Field("EmvFallbackMode", false, 1), Field("KeyboardStatus", false, 1, true)),
            Command("S09", Head("S09"), Field("Line1"), Field("Line2", optional: true)),
            Command("S14", Head("S14"), Field("Timeout", optional: true), Field("Line1"), Field("Line2"), Field("Line3", optional: true), Field("Line4", optional: true)),
            Command("S13", Head("S13"), Field("Line1"), Field("Line2"), Field("Choice1"), Field("Choice2"), Field("Choice3"), Field("Choice4"), Field("DoNotReturnToIdle", optional: true)),
            Response("S13", new[] { "S13" }, Field("ResponseCode", false, 2)),
            Command("S21_AMOUNT_ENTRY", Head("S210"), Field("Mode", size: 3), Field("PromptText")),
            Response("S21_AMOUNT_ENTRY", new[] { "S21_AMOUNT_ENTRY" }, Field("Status", false, 2), Field("ResponseCode")),
            Command("S11", Head("S11"), Field("Line1"), Field("Line2"), Field("Line3"), Field("Line4")),
            Response("S11", new[] { "S11" }, Field("ResponseCode", false)),
            Command("D30", Head("D30"), Field("IncludeAmountLine1", size: 1), Field("IncludeAmountLine2", false, 1), Field("IncludeAmountLine3", false, 1),
                Field("IncludeAmountLine4", false, 1), Field("TextLine1"), Field("TextLine2"), Field("TextLine3"), Field("TextLine4"), Field("DisplayCommand")),
            Response("D30", new[] { "D30" }, Head("D30"), Field("ResponseCode", false, 2)),
            Command("XBEL", Head("XBEL"), Field("Tone"), Field("Interval"), Field("Repetitions")),
            Command("XCLS", Head("XCLS")),
            Response("XCLS", new[] { "XCLS" }, Head("XCLS"), Field("RetVal"), Field("RetValString", optional: true)),

            // Card entry: swipe, keyed (XPI and forms), PIN and encrypted data.
            Command("S20", Head("S20"), Field("Timeout"), Field("Amount", optional: true)),
            Response("S20", new[] { "S20" }, Field("ResponseCode", false, 2), Field("Track2", false), Field("Track1"), Field("Track3"),
                Field("SwipedIndicator"), Field("End", optional: true)),
            Command("S16", Head("S16"), Field("DisplayIdleScreen", size: 1), Field("ExpirationDateOptions", false, 1), Field("LuhnCheck", false, 1),
                new VariableNode { Id = "Keyed", Variable = new VariableItem { Size = 1, Value = "1" } },
                Field("CvvOptions"), Field("Masking"), Field("Timeout")),
            Response("S16", new[] { "S16" }, Field("ResponseCode", false, 2), Field("PAN", false), Field("ExpirationDate"), Field("CVV", prefix: "\x1Cx")),
            Command("XGCD", Head("XGCD"), Field("PanPrompt"), Field("PanMinSize"), Field("PanMaxSize"), Field("PanOptions"),
                Field("ExpDatePrompt"), Field("ExpDateOptions"), Field("CvvPrompt"), Field("CvvOptions")),
            Response("XGCD", new[] { "XGCD" }, Head("XGCD"), Field("RetVal"), Field("PAN", optional: true), Field("ExpirationDate", optional: true), Field("CVV", optional: true)),
            Command("Z62", Head("Z62."), Field("AccountNumber", false), Field("MinPinLength", size: 2, padding: (byte)'0'), Field("MaxPinLength", false, 2, padding: (byte)'0'),
                Field("NullPin", false, 1), Field("Line1", false), Field("Line2"), Field("ProcessingMessage")),
            Response("Z62", new[] { "Z62" }, Head("73."), Field("ResponseCode", false, 5), Field("PinKsn", false, 20), Field("PinBlock", false)),
            Command("E06", Head("E06")),
            Response("E07", new[] { "E06" }, Head("E07"), Field("ResponseCode", false, 2), Field("KeyId", false), Field("DataType"), Field("Blob1"), Field("End", optional: true)),

            // EMV, XPI C-series: id, 2-byte length, TLV.
            Command("C30", Head("C30"), EmvBody(TlvItem("Timeout", "C1"), TlvItem("LanguageCode", "C2"), TlvItem("Date", "9A", format: "datetime:yyMMdd"),
                TlvItem("Time", "9F21", format: "datetime:HHmmss"), TlvItem("TransactionType", "9C"), TlvItem("Amount", "9F02", format: "floattruncate:2", size: 12, padding: (byte)'0'),
                TlvItem("AmountOther", "9F03", format: "floattruncate:2", size: 12, padding: (byte)'0'), TlvItem("CtlsTransType", "C4"),
                new ListNode { Id = "TagIds", Optional = "", Tag = new VariableItem { Size = 1, Value = new byte[] { 0xC5 }, Encoding = DataEncodingType.Binary }, Length = new TlvLengthVariable(), WhatToCount = CountType.Bytes, RepeatContent = -1,
                    TemplateNodes = new List<TemplateNode> { new VariableNode { Id = "TagId", Variable = new VariableItem { Encoding = DataEncodingType.IntegerBigEnd } } } })),
            Command("U00", Head("U00"), EmvBody(TlvItem("TransactionType", "9C"), TlvItem("Amount", "9F02", format: "floattruncate:2", size: 12, padding: (byte)'0'),
                TlvItem("AmountOther", "9F03", format: "floattruncate:2", size: 12, padding: (byte)'0'))),
            Response("C31", new[] { "C30", "U00" }, Head("C31"), Field("ResponseCode", false, 2), EmvBody(TlvList("TlvTag"))),
            Command("C32", Head("C32"), EmvBody(TlvItem("Amount", "9F02", format: "floattruncate:2", size: 12, padding: (byte)'0'),
                TlvItem("AmountOther", "9F03", format: "floattruncate:2", size: 12, padding: (byte)'0'), TlvItem("MerchantDecision", "C1"),
                new ListNode { Id = "Display", Tag = new VariableItem { Size = 1, Value = new byte[] { 0xC2 }, Encoding = DataEncodingType.Binary }, Length = new TlvLengthVariable(), WhatToCount = CountType.Bytes,
                    TemplateNodes = new List<TemplateNode> { Field("DisplayCardDecision", false, 1), Field("DisplayPinTryExceeded", false, 1), Field("DisplayAmount", false, 1), Field("DisplayAppExpired", false, 1) } },
                TlvItem("IssuerRecord", "C6"), TlvItem("AcquirerRecord", "C7"),
                new ListNode { Id = "TagIds", Optional = "", Tag = new VariableItem { Size = 1, Value = new byte[] { 0xC3 }, Encoding = DataEncodingType.Binary }, Length = new TlvLengthVariable(), WhatToCount = CountType.Bytes, RepeatContent = -1,
                    TemplateNodes = new List<TemplateNode> { new VariableNode { Id = "TagId", Variable = new VariableItem { Encoding = DataEncodingType.IntegerBigEnd } } } })),
            Response("C33_PIN", new[] { "C32" }, Head("C33"), Field("ResponseCode", false, 2), EmvBody(TlvItem("SignatureFlag", "C1", format: "float:0"), TlvItem("LanguageCode", "C2"),
                TlvItem("PinResult", "C3"), TlvItem("PinKsn", "C4"), TlvItem("PinBlock", "C5"), TlvList("TlvTag"))),
            Response("C33", new[] { "C32" }, Head("C33"), Field("ResponseCode", false, 2), EmvBody(TlvItem("SignatureFlag", "C1", format: "float:0"), TlvItem("LanguageCode", "C2"),
                TlvItem("PinResult", "C3"), TlvList("TlvTag"))),
            Command("C34", Head("C34"), EmvBody(TlvItem("HostDecision", "C1", size: 2, padding: (byte)'0'), TlvItem("DisplayResultsStatus", "C2"),
                TlvItem("CardRemovalRequestLine1", "C3", optional: true), TlvItem("CardRemovalRequestLine2", "C4", optional: true),
                new VariableNode { Id = "TlvFromHost", Optional = "", Variable = new VariableItem { Encoding = DataEncodingType.Binary } })),
            Response("C34", new[] { "C34" }, Head("C34"), Field("ResponseCode", false, 2), EmvBody(TlvItem("CID", "9F27", DataEncodingType.Binary), TlvItem("AC", "9F26", DataEncodingType.Binary),
                TlvItem("TVR", "95", DataEncodingType.Binary), TlvItem("TSI", "9B", DataEncodingType.Binary), TlvItem("ATC", "9F36", DataEncodingType.Binary),
                TlvItem("ARC", "8A", DataEncodingType.Binary), TlvItem("IAD", "9F10", DataEncodingType.Binary), TlvList("Script"))),
            Command("C36", Head("C36"), EmvBody(new ListNode { Id = "TagIds", RepeatContent = -1,
                TemplateNodes = new List<TemplateNode> { new VariableNode { Id = "TagId", Variable = new VariableItem { Encoding = DataEncodingType.IntegerBigEnd } } } })),
            Response("C36", new[] { "C36" }, Head("C36"), Field("ResponseCode", false, 2), EmvBody(TlvList("TlvTag"))),
            Command("C21", Head("C21"), EmvBody(new ListNode { Id = "Items", RepeatContent = -1, TemplateNodes = new List<TemplateNode>
            {
                new VariableNode { Id = "Tag", Variable = new VariableItem { Encoding = DataEncodingType.Hex } },
                new VariableNode { Id = "Value", Length = new TlvLengthVariable(), Variable = new VariableItem { Encoding = DataEncodingType.Binary } }
            } })),
            Response("C21", new[] { "C21" }, Head("C21"), Field("ResponseCode", false, 2)),
            Command("C25", Head("C25"), Field("ScriptId"), Field("ClearFlag"), Field("ScriptData")),
            Response("C25", new[] { "C25" }, Head("C25"), Field("ResponseCode", false, 2)),

            // EMV, F-series: id, 2-byte length, the TLV the caller built.
            Command("F30", Head("F30"), EmvBody(new VariableNode { Id = "Tags", Variable = new VariableItem { Encoding = DataEncodingType.Binary } })),
            Response("F31", new[] { "F30" }, Head("F31"), Field("ResponseCode", false, 2), EmvBody(new VariableNode { Id = "Tags", Optional = "", Variable = new VariableItem { Encoding = DataEncodingType.Binary } })),
            Command("F32", Head("F32"), EmvBody(new VariableNode { Id = "Tags", Variable = new VariableItem { Encoding = DataEncodingType.Binary } })),
            Response("F32", new[] { "F32" }, Head("F33"), Field("ResponseCode", false, 2), EmvBody(new VariableNode { Id = "Tags", Optional = "", Variable = new VariableItem { Encoding = DataEncodingType.Binary } })),
            Command("I02", Head("I02"), Field("DisplayPleaseWaitFlag"), Field("Line1", optional: true)),

            // Signature capture.
            Command("S03", Head("S03"), Field("SigningBeginTimeout", false, 3, padding: (byte)'0'), Field("AfterSigningTimeout", false, 3, padding: (byte)'0'),
                Field("DisplayMode", false, 1), Field("Endianness", false, 1), Field("Resolution", false, 3, padding: (byte)'0'), Field("SaveMode", false, 1)),
            Command("S04", Head("S04"), Field("StartX", false, 3, padding: (byte)'0'), Field("StartY", false, 3, padding: (byte)'0'), Field("EndX", false, 3, padding: (byte)'0'),
                Field("EndY", false, 3, padding: (byte)'0'), Field("ClearAreaFlag", false, 1)),
            Command("S00_GET_SIGNATURE", Head("S00"), Field("DisclaimerText", false, optional: true)),
            Response("S01", new[] { "S00_GET_SIGNATURE", "UPDATE_PROPERTIES_CAPTURE_SIGNATURE" }, Head("S01"), Field("TotalBytes", false, 5), Field("BytesPerPacket", false, 4),
                Field("SignatureFormat", false, 1), Field("Endianness", false, 1), Field("Resolution", false, 3)),
            Unsolicited("S02", Head("S02"), Field("More", false, 1), Field("PacketLength", false, 4), new VariableNode { Id = "Data", Variable = new VariableItem { Encoding = DataEncodingType.Binary } }),

            // Forms: one batch initialises the form, sets its properties and shows it; the
            // customer's touches come back unsolicited, as XEVT.
            Command("XBATCH", Head("XBATCH"), Field("FormName", prefix: "\x1CXIFM\x1C"), FormProperties(),
                new VariableNode { Id = "Show", Variable = new VariableItem { Size = 7, Value = "\u001EXSFM\u001C1" } }),
            Command("UPDATE_PROPERTIES_CAPTURE_SIGNATURE", Head("XBATCH"), Field("FormName", prefix: "\x1CXIFM\x1C"), Field("DisableFormAfterOneEvent"), Field("PresentationMode"),
                FormProperties(),
                Field("SigningBeginTimeout", prefix: "\x1ES03"), Field("AfterSigningTimeout"), Field("DisplayMode"), Field("Endianness"), Field("Resolution"), Field("SaveMode"),
                Field("StartX", prefix: "\x1ES04"), Field("StartY"), Field("EndX"), Field("EndY"), Field("ClearAreaFlag"),
                new VariableNode { Id = "Show", Variable = new VariableItem { Size = 7, Value = "\u001EXSFM\u001C1" } }),
            Command("UPDATE_PROPERTIES", Head("XBATCH"), FormProperties()),
            // The answers after the first: a list the parser skips at the message's end keeps its
            // unread Response (null), so a batch of one command is answered by the template after.
            Response("XBATCH", new[] { "XBATCH", "UPDATE_PROPERTIES_CAPTURE_SIGNATURE", "UPDATE_PROPERTIES" }, Head("XBATCH"), Field("FirstResponse", stop: Rs), new ListNode
            {
                Id = "Responses", RepeatContent = -1,
                TemplateNodes = new List<TemplateNode> { Field("Response", prefix: "\x1E", stop: Rs) }
            }),
            Response("XBATCH", new[] { "XBATCH", "UPDATE_PROPERTIES_CAPTURE_SIGNATURE", "UPDATE_PROPERTIES" }, Head("XBATCH"), Field("FirstResponse", stop: Rs)),
            Unsolicited("XEVT", Head("XEVT"), Field("ControlType"), Field("ControlId"), Field("ControlData", optional: true), Field("FormName", optional: true), Field("LastParam", optional: true)),

            // Raw commands the host passes through.
            Command("PASSTHROUGH", new VariableNode { Id = "CommandData", Variable = new VariableItem { Encoding = DataEncodingType.Binary } }),
            Command("PASSTHROUGH_WITH_RESPONSE", new VariableNode { Id = "CommandData", Variable = new VariableItem { Encoding = DataEncodingType.Binary } }),
            Response("PASSTHROUGH_WITH_RESPONSE", new[] { "PASSTHROUGH_WITH_RESPONSE" }, new VariableNode { Id = "ResponseData", Variable = new VariableItem { Encoding = DataEncodingType.Binary } }),
        };
    }
}
