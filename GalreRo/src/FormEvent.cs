/*
 * Parses a raw form event message into text fields. The bytes are decoded as UTF-8 and split on
 * the file separator character. The first field must be "XEVT", and the second, read as a number,
 * picks how the following fields map to the control type, ID, data and form name.
 */
using System;
using System.Text;

namespace GalreRo
{
    public class FormEvent
    {
        /// <summary>
        /// Only the values 0, 2, 6, 7 and 14 are parsed; other listed values are rejected as
        /// unsupported, and unlisted ones as unknown.
        /// </summary>
        public enum ControlType
        {
            KeyPad = 0,
            Button = 2,
            Image = 3,
            CheckBox = 6,
            ListBox = 7,
            Animation = 8,
            RadioButton = 14,
            Video = 17,

            SmartCard = 50,
            NFC = 60,
            WICCard = 70
        }

        public string EventAsHexString { get; protected set; }
        public string CtrlType { get; private set; }
        public string CtrlID { get; private set; }
        public string CtrlData { get; private set; }
        public string FormName { get; private set; }

        public FormEvent(byte[] formEvent)
        {
            if (formEvent == null) { throw new ArgumentNullException("formEvent"); }
            if (formEvent.Length == 0) { throw new ArgumentException("Empty form event."); }

            // The last two bytes are dropped before splitting. Empty fields are kept so that
            // later fields stay in their positions.
            string[] arrStrFormEventParts = Encoding.UTF8.GetString(formEvent, 0, formEvent.Length - 2).Split(new char[] { '\u001C' }, StringSplitOptions.None);

            if (arrStrFormEventParts.Length == 0 || !(arrStrFormEventParts[0].Equals("XEVT"))) { throw new ArgumentException("Missing or invalid 'XEVT' identifier.", "formEvent"); }
            if (arrStrFormEventParts.Length == 1) { throw new ArgumentException("Missing control type.", "formEvent"); }

            int i;
            // A non-numeric control type leaves i at 0, so it is parsed by the KeyPad branch while
            // CtrlType keeps the raw text.
            int.TryParse(arrStrFormEventParts[1], out i);
            switch (i)
            {
                // Single-value layout: e.g. fields XEVT, 2, 5, 1, MAIN give CtrlID "5", CtrlData
                // "1" and FormName "MAIN". Fewer than four fields throw IndexOutOfRangeException,
                // and a missing fifth field leaves FormName null.
                case 2:
                    CtrlType = arrStrFormEventParts[1];
                    CtrlID = arrStrFormEventParts[2];
                    CtrlData = arrStrFormEventParts[3];
                    FormName = (arrStrFormEventParts.Length > 4) ? arrStrFormEventParts[4] : null;
                    break;
                case 6:
                    CtrlType = arrStrFormEventParts[1];
                    CtrlID = arrStrFormEventParts[2];
                    CtrlData = arrStrFormEventParts[3];
                    FormName = (arrStrFormEventParts.Length > 4) ? arrStrFormEventParts[4] : null;
                    break;
                // Two-value layout: fields 3 and 4 are joined with "|" into CtrlData, so the form
                // name moves to field 5; e.g. 3 and 1 give "3|1". Fewer than five fields throw
                // IndexOutOfRangeException.
                case 14:
                    CtrlType = arrStrFormEventParts[1];
                    CtrlID = arrStrFormEventParts[2];
                    CtrlData = arrStrFormEventParts[3] + "|" + arrStrFormEventParts[4];
                    FormName = (arrStrFormEventParts.Length > 5) ? arrStrFormEventParts[5] : null;
                    break;
                case 0:
                    CtrlType = arrStrFormEventParts[1];
                    CtrlID = arrStrFormEventParts[2];
                    CtrlData = arrStrFormEventParts[3] + "|" + arrStrFormEventParts[4];
                    FormName = (arrStrFormEventParts.Length > 5) ? arrStrFormEventParts[5] : null;
                    break;
                case 7:
                    CtrlType = arrStrFormEventParts[1];
                    CtrlID = arrStrFormEventParts[2];
                    CtrlData = arrStrFormEventParts[3] + "|" + arrStrFormEventParts[4];
                    FormName = (arrStrFormEventParts.Length > 5) ? arrStrFormEventParts[5] : null;
                    break;
                default:
                    if (Enum.IsDefined(typeof(ControlType), i))
                    {
                        throw new ArgumentException("Unsupported control type:" + i.ToString() + ".", "formEvent");
                    }
                    throw new ArgumentException("Unknown control type:" + i.ToString() + ".", "formEvent");
            }

            // The first four bytes, the length of "XEVT", stay as text, and the rest goes through
            // Helper.ToHexString.
            EventAsHexString =
                Encoding.UTF8.GetString(formEvent, 0, 4)
                + Helper.ToHexString(formEvent, 4, formEvent.Length - 2);
        }
    }
}
