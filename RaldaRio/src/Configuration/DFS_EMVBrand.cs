namespace RaldaRio.Configuration
{
    /// <summary> Represents EMV brand configuration. </summary>
    public class DFS_EMVBrand : DeviceConfiguration
    {
        private string _brand_0001;
        private string _brand_0002;
        private string _brand_0003;
        private string _brand_0004;
        private string _brand_0005;
        private string _brand_0006;
        private string _brand_0007;
        private string _brand_0008;
        private string _brand_0009;
        private string _brand_0010;

        /// <summary>
        /// Initializes a new instance of the DFS_EMVBrand class.
        /// </summary>
        /// <param name="rbaVersion">RBA version of the device.</param>
        public DFS_EMVBrand(string rbaVersion) : base(22, rbaVersion) { }

        /// <summary> Gets or sets MC EMV brand configuration.
        /// (Must be either '0', '1' or '2’.)</summary>
        /// <exception cref="System.ArgumentException">
        ///  Thrown when this string is not either '0', '1' or '2’.
        /// </exception>
        [DFS(Index = 1, Description = "Mastercard", MinRBA = "22.02")]
        internal string Brand_0001
        {
            get
            {
                return _brand_0001;
            }
            set
            {
                // Null skips validation and is stored as-is, so every brand setting in this class
                // can be cleared by assigning null. Any non-null value is checked before the field
                // changes, so a rejected value leaves the previous one in place.
                if (value != null)
                { if (!value.Equals("0") && !value.Equals("1") && !value.Equals("2")) throw new System.ArgumentException("Must be either '0', '1' or '2'.", "Brand_0001"); }
                // The field is assigned only after the check passes, so a throw never leaves a
                // partly updated value. Unlike Brand_0009 and Brand_0010, a blank space is not
                // special here and throws like any other value outside '0', '1' and '2'.
                _brand_0001 = value;
            }
        }

        /// <summary> Gets or sets VISA EMV brand configuration.
        /// (Must be either '0', '1' or '2’.)</summary>
        /// <exception cref="System.ArgumentException">
        ///  Thrown when this string is not either '0', '1' or '2’.
        /// </exception>
        [DFS(Index = 2, Description = "Visa", MinRBA = "22.02")]
        internal string Brand_0002
        {
            get
            {
                return _brand_0002;
            }
            set
            {
                if (value != null)
                { if (!value.Equals("0") && !value.Equals("1") && !value.Equals("2")) throw new System.ArgumentException("Must be either '0', '1' or '2'.", "Brand_0002"); }
                _brand_0002 = value;
            }
        }

        /// <summary> Gets or sets Interac EMV brand configuration.
        /// (Must be either '0', '1' or '2’.)</summary>
        /// <exception cref="System.ArgumentException">
        ///  Thrown when this string is not either '0', '1' or '2’.
        /// </exception>
        [DFS(Index = 3, Description = "Interac", MinRBA = "22.02")]
        internal string Brand_0003
        {
            get
            {
                return _brand_0003;
            }
            set
            {
                if (value != null)
                { if (!value.Equals("0") && !value.Equals("1") && !value.Equals("2")) throw new System.ArgumentException("Must be either '0', '1' or '2'.", "Brand_0003"); }
                _brand_0003 = value;
            }
        }

        /// <summary> Gets or sets Amex EMV brand configuration.
        /// (Must be either '0', '1', '2’.)</summary>
        /// <exception cref="System.ArgumentException">
        ///  Thrown when this string is not either '0', '1', '2’
        /// </exception>
        [DFS(Index = 4, Description = "Amex", MinRBA = "22.02")]
        internal string Brand_0004
        {
            get
            {
                return _brand_0004;
            }
            set
            {
                if (value != null)
                { if (!value.Equals("0") && !value.Equals("1") && !value.Equals("2")) throw new System.ArgumentException("Must be either '0', '1' or '2'.", "Brand_0004"); }
                _brand_0004 = value;
            }
        }

        /// <summary> Gets or sets Discover EMV brand configuration.
        /// (Must be either '0', '1' or '2’.)</summary>
        /// <exception cref="System.ArgumentException">
        ///  Thrown when this string is not either '0', '1' or '2’.
        /// </exception>
        [DFS(Index = 5, Description = "Discover", MinRBA = "22.02")]
        internal string Brand_0005
        {
            get
            {
                return _brand_0005;
            }
            set
            {
                if (value != null)
                { if (!value.Equals("0") && !value.Equals("1") && !value.Equals("2")) throw new System.ArgumentException("Must be either '0', '1' or '2'.", "Brand_0005"); }
                _brand_0005 = value;
            }
        }

        /// <summary> Gets or sets DNA (US Debit) EMV brand configuration.
        /// (Must be either '0', '1' or '2’.)</summary>
        /// <exception cref="System.ArgumentException">
        ///  Thrown when this string is not either '0', '1' or '2’.
        /// </exception>
        [DFS(Index = 6, Description = "DNA (US Debit)", MinRBA = "22.02")]
        internal string Brand_0006
        {
            get
            {
                return _brand_0006;
            }
            set
            {
                if (value != null)
                { if (!value.Equals("0") && !value.Equals("1") && !value.Equals("2")) throw new System.ArgumentException("Must be either '0', '1' or '2'.", "Brand_0006"); }
                _brand_0006 = value;
            }
        }

        /// <summary> Gets or sets Union Pay EMV brand configuration.
        /// (Must be either '0', '1' or '2’.)</summary>
        /// <exception cref="System.ArgumentException">
        ///  Thrown when this string is not either '0', '1' or '2’.
        /// </exception>
        [DFS(Index = 7, Description = "Union Pay", MinRBA = "22.02")]
        internal string Brand_0007
        {
            get
            {
                return _brand_0007;
            }
            set
            {
                if (value != null)
                { if (!value.Equals("0") && !value.Equals("1") && !value.Equals("2")) throw new System.ArgumentException("Must be either '0', '1' or '2'.", "Brand_0007"); }
                _brand_0007 = value;
            }
        }

        /// <summary> Gets or sets JCB EMV brand configuration.
        /// (Must be either '0', '1' or '2’.)</summary>
        /// <exception cref="System.ArgumentException">
        ///  Thrown when this string is not either '0', '1' or '2’.
        /// </exception>
        [DFS(Index = 8, Description = "JCB", MinRBA = "22.02")]
        internal string Brand_0008
        {
            get
            {
                return _brand_0008;
            }
            set
            {
                if (value != null)
                { if (!value.Equals("0") && !value.Equals("1") && !value.Equals("2")) throw new System.ArgumentException("Must be either '0', '1' or '2'.", "Brand_0008"); }
                _brand_0008 = value;
            }
        }

        /// <summary> Gets or sets EMV brand configuration at index 9.
        /// (Must be either ' ' (i.e. blank space), '0', '1' or '2’.)</summary>
        /// <exception cref="System.ArgumentException">
        ///  Thrown when this string is not either ' ' (i.e. blank space), '0', '1' or '2’.
        /// </exception>
        [DFS(Index = 9, Description = "BRAND 9", MinRBA = "22.02")]
        internal string Brand_0009
        {
            get
            {
                return _brand_0009;
            }
            set
            {
                if (value != null)
                {
                    // A single blank space returns before the assignment, so the field keeps
                    // whatever value it held before; setting " " never clears a stored value and
                    // never replaces it with a blank. A value held earlier, say "2", stays "2"
                    // after this call, and the getter will never return " ". To clear the setting,
                    // assign null instead.
                    if (value == " ") return; // For optional settings.
                    // The check runs only after the blank has been filtered out, so " " is
                    // accepted here and nowhere else in this class. Equals compares exact
                    // characters, so "00", " 1", "1 " and the empty string all throw, just as they
                    // do for Brand_0001 through Brand_0008.
                    if (!value.Equals("0") && !value.Equals("1") && !value.Equals("2")) throw new System.ArgumentException("Must be either '0', '1' or '2'.", "Brand_0009");
                }
                // Null reaches this line unchecked, so null always clears the field. Only " " is
                // accepted without being stored.
                _brand_0009 = value;
            }
        }

        /// <summary> Gets or sets EMV brand configuration at index 10.
        /// (Must be either ' ' (i.e. blank space), '0', '1' or '2’.)
        /// </summary>
        /// <exception cref="System.ArgumentException">
        ///  Thrown when this string is not either ' ' (i.e. blank space), '0', '1' or '2’.
        /// </exception>
        [DFS(Index = 10, Description = "BRAND 10", MinRBA = "22.02")]
        internal string Brand_0010
        {
            get
            {
                return _brand_0010;
            }
            set
            {
                if (value != null)
                {
                    // The same rule as Brand_0009: a blank space leaves the current value
                    // untouched instead of storing or clearing it. Callers that read the property
                    // back after assigning " " get the previous value, which may be null.
                    if (value == " ") return; // For optional settings.
                    // The check is reached only for non-null values other than a single space.
                    // Anything longer than one character is rejected, including a blank padded
                    // next to a digit.
                    if (!value.Equals("0") && !value.Equals("1") && !value.Equals("2")) throw new System.ArgumentException("Must be either '0', '1' or '2'.", "Brand_0010");
                }
                // Null bypasses both checks and is stored, which is how this optional setting is
                // reset.
                _brand_0010 = value;
            }
        }
    }
}
