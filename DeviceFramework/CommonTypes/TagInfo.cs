using DeviceFramework.Data;

namespace DeviceFramework.CommonTypes
{
    /// <summary>
    /// Contains the definition of a device ‘tag.’
    /// </summary>
    /// <remarks>
    /// A ‘tag’ is a read/write variable on the device.
    /// </remarks>
    public class TagInfo
    {
        private string _Tag;

        private string _Name;

        private string _Description;

        private string _Source;

        private string[] _Template;

        private int _Size;

        /// <summary>
        /// Stays null until a value is assigned, so a null reads as no maximum having been given
        /// rather than as zero.
        /// </summary>
        private int? _MaxSize;

        /// <summary>
        /// Until set, holds the zero value of DataEncodingType, whichever member that is.
        /// </summary>
        private DataEncodingType _Encoding;

        private string _Format;

        /// <summary>
        /// Tag name, used for referencing.
        /// </summary>
        public string Tag
        {
            get
            {
                return this._Tag;
            }

            set
            {
                // Every setter stores its value unchanged, including null; none here validates or
                // normalises input.
                this._Tag = value;
            }
        }

        /// <summary>
        /// Tag name, used for displaying.
        /// </summary>
        public string Name
        {
            get
            {
                return this._Name;
            }

            set
            {
                this._Name = value;
            }
        }

        /// <summary>
        /// Tag description.
        /// </summary>
        public string Description
        {
            get
            {
                return this._Description;
            }

            set
            {
                this._Description = value;
            }
        }

        /// <summary>
        /// Reference to the source expression.
        /// </summary>
        public string Source
        {
            get
            {
                return this._Source;
            }

            set
            {
                this._Source = value;
            }
        }

        /// <summary>
        /// Reference to a list of multiple source expression keys.
        /// </summary>
        public string[] Template
        {
            get
            {
                // Hands back the stored array itself, so changing its elements through this getter
                // changes the keys this tag holds.
                return this._Template;
            }

            set
            {
                // Keeps the caller's array without copying it; later edits the caller makes to
                // that array show up here.
                this._Template = value;
            }
        }

        /// <summary>
        /// Size of typical data needing to be returned from the device.
        /// </summary>
        public int Size
        {
            get
            {
                return this._Size;
            }

            set
            {
                // Stored as given; nothing here rejects zero or negative sizes or checks them
                // against MaxSize.
                this._Size = value;
            }
        }

        /// <summary>
        /// Maximum size of data needing to be returned from the device.
        /// </summary>
        public int? MaxSize
        {
            get
            {
                return this._MaxSize;
            }

            set
            {
                this._MaxSize = value;
            }
        }

        /// <summary>
        /// Encoding of data going into the device at this tag.
        /// </summary>
        public DataEncodingType Encoding
        {
            get
            {
                return this._Encoding;
            }

            set
            {
                this._Encoding = value;
            }
        }

        /// <summary>
        /// Format for encoding data going into the device at this tag.
        /// </summary>
        public string Format
        {
            get
            {
                return this._Format;
            }

            set
            {
                this._Format = value;
            }
        }
    }
}
