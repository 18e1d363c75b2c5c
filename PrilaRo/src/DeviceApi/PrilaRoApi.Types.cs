/*
 * Defines the value sets used with PrilaRoApi as enums nested in the partial class, so callers
 * write them as PrilaRoApi.FormShowMode and so on. It also defines three plain result holders
 * outside the class. Each enum sets its underlying type, byte or int, and fixes its numbers either
 * explicitly or by position. FormEventData, SignatureResponse and SignatureData each pair a
 * ResultType with string or integer properties, and only FormEventData adds any logic.
 */
using System;
using DeviceFramework.CommonTypes;

namespace PrilaRo.DeviceApi
{
    public partial class PrilaRoApi : IDisposable
    {
        #region FallbackMode
        /// <summary>
        /// Backed by a byte, so a value takes one byte, and only 0 and 1 are named.
        /// </summary>
        public enum FallbackMode : byte
        {
            SetFlagOff = 0,
            SetFlagOn = 1,
        }
        #endregion

        #region FormControlAction
        public enum FormControlAction : int
        {
            SetPropValue = 0,
            ClearTextboxText = 1,
            AddTextboxText = 2,
        }
        #endregion

        #region FormPropertyName
        /// <summary>
        /// Values run without gaps from 0 to 44. A new name should take 45 rather than reuse or
        /// renumber an existing value, since that would change which property an existing number
        /// maps to.
        /// </summary>
        public enum FormPropertyName : int
        {
            VISIBLE = 0,
            BORDER_VISIBLE = 1,
            BEEP_ON_PRESS = 2,
            STAY_PRESSED = 3,
            SELECTED = 4,
            NO_SCROLL = 5,
            RUN = 6,
            TRANSPARENT = 7,
            AUTO_SIZE = 8,
            VISUAL_EFFECT = 9,
            ENABLE = 10,
            VIDEO_REPEAT = 11,
            OPTIONS = 12,
            TEXT_JUSTIFICATION = 13,
            FONT_ATTRIBUTES = 14,
            STYLE = 15,
            ITEMS_TO_SCROLL = 16,
            MIN_ENTRIES = 17,
            KEYPAD_TYPE = 18,
            KEYPAD_IMAGE_POS_LEFT = 19,
            KEYPAD_IMAGE_POS_TOP = 20,
            BUTTON_STATE = 21,
            BUTTON_RESET_STATE = 22,
            DELAY_INTERVAL = 23,
            LOOP_COUNT = 24,
            PRES_EFFECT = 25,
            VIDEO_MODE = 26,
            FONT_SIZE = 27,
            BG_COLOR = 28,
            FG_COLOR = 29,
            TIMEOUT = 30,
            CAPTION = 31,
            UP_IMAGE_FILE_NAME = 32,
            DOWN_IMAGE_FILE_NAME = 33,
            IMAGE_FILE_NAME = 34,
            UNCHECKED_FILE_NAME = 35,
            CHECKED_FILE_NAME = 36,
            DISPLAY_STRING = 37,
            FORMAT_STRING = 38,
            CUSTOM_IMAGE_FILE_NAME = 39,
            ANIM_FILE_NAME = 40,
            INPUT_STRING = 41,
            FORM_BG = 42,
            VIDEO_FILE_NAME = 43,
            FONT_NAME = 44,
        }
        #endregion

        #region FormPropertyType
        public enum FormPropertyType : int
        {
            STRING = 0,
            BOOL = 1,
            SHORT = 2,
            LONG = 3,
        }
        #endregion

        #region FormShowMode
        /// <summary>
        /// No member has the value 0, so default(FormShowMode) or an unassigned field holds an
        /// unnamed value. The first named mode, Overlay, is 1.
        /// </summary>
        public enum FormShowMode : int
        {
            Overlay = 1,
            LeftToRight = 2,
            RightToLeft = 3,
            TopDown = 4,
            BottomUp = 5,
            Fade = 6,
        }
        #endregion

        #region KeyboardStatus
        public enum KeyboardStatus : byte
        {
            Unchanged = 0,
            Disable = 1
        }
        #endregion

        #region ScreenDirective
        public enum ScreenDirective : byte
        {
            NoScreenChange = 0,
            DisplayWelcomeVx = 1,
            ClearScreen = 2,
            DisplayAdsScreenDesktop = 3,
            CustomScreen = 4
        }
        #endregion

        #region SignatureFormat
        /// <summary>
        /// The first seven members get 0 through 6 by position, so inserting or reordering one
        /// shifts every later value. For example, BmpWindowsBitmap is 6 only because six members
        /// come before it. RealTimeSigCap is set apart at 0x52, which is 82 decimal.
        /// </summary>
        public enum SignatureFormat : int
        {
            VfiRaw,
            Tif100Dpi,
            Tif200Dpi,
            Tif300Dpi,
            Tif400Dpi,
            Ascii3Ba,
            BmpWindowsBitmap,
            RealTimeSigCap = 0x52
        }
        #endregion

        #region ToneType
        public enum ToneType : int
        {
            Error = 0,
            Success = 1,
        }
        #endregion
    }

    public class FormEventData
    {
        public ResultType Result { get; set; }
        public string ControlType { get; set; }
        public string ControlId { get; set; }
        public string ControlData { get; set; }
        public string FormName { get; set; }

        /// <summary>
        /// When Result is not completed, only the result's own text is returned and the form fields
        /// are ignored. Otherwise the four fields are quoted in a fixed order, and a null field
        /// prints as empty quotes.
        /// </summary>
        public override string ToString()
        {
            if(!Result.IsCompleted)
                return Result.ToString();
            return string.Format("FormName: '{0}', ControlId: '{1}', ControlType: '{2}', ControlData: '{3}'",
                FormName, ControlId, ControlType, ControlData);
        }
    }

    /// <summary>
    /// SignatureFormat here is a string property, not the nested SignatureFormat enum, so no
    /// conversion or range check happens on assignment.
    /// </summary>
    public class SignatureResponse
    {
        public ResultType Result { get; set; }
        public int TotalBytes { get; set; }
        public int BytesPerPacket { get; set; }
        public string SignatureFormat { get; set; }
        public string Endianness { get; set; }
        public string Resolution { get; set; }
    }

    /// <summary>
    /// All properties are independently settable, and nothing here checks that the length of Data
    /// agrees with PacketSize.
    /// </summary>
    public class SignatureData
    {
        public ResultType Result { get; set; }
        public int PacketSize { get; set; }
        public bool IsFinal { get; set; }
        public string Data { get; set; }
    }
}
