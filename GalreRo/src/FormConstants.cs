/*
 * Holds shared constants: names of control properties, each paired with a constant naming its
 * value type, plus the ASCII control bytes and fixed lengths that frame a response.
 */
namespace GalreRo
{
    internal static class FormConstants
    {
        // búsqueda de controles Forms #########################################
        internal const string PROPERTY_VISIBLE = "VISIBLE";
        /// <summary>
        /// Each property name has a companion constant naming its value type, so VISIBLE is read as
        /// a boolean.
        /// </summary>
        internal const string PROPERTY_VISIBLE_TYPE = "BOOL";

        internal const string PROPERTY_CAPTION = "CAPTION";
        internal const string PROPERTY_CAPTION_TYPE = "STRING";

        internal const string PROPERTY_SELECTED = "SELECTED";
        internal const string PROPERTY_SELECTED_TYPE = "BOOL";
        // #####################################################################

        // Response constants ##################################################
        internal const byte STX = 0x02;
        internal const byte ETX = 0x03;
        internal const byte EOT = 0x04;

        /// <summary>
        /// FS and RS are the ASCII file separator and record separator bytes.
        /// </summary>
        internal const byte FS = 0x1C;
        internal const byte RS = 0x1E;

        internal const int RESPONSE_HEADER_LENGTH = 1; // [STX]
        internal const int RESPONSE_TAIL_LENGTH = 2; // [DC3][ETX]
        internal const int RESPONSE_MIN_LENGTH = 2; //[EOT][ETX]
        // #####################################################################
    }
}
