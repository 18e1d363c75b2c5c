/*
 * Holds the cashback settings of configuration group 2 as string properties that the base class
 * finds by reflection and moves to and from the device. Each property carries a DFS attribute. Its
 * Index becomes the property's four-digit key, so Index 1 becomes "0001". Its MinRBA decides,
 * against the version passed in, whether the property takes part at all. Setters check the text
 * before storing it, and values read back from the device in group form go through the same
 * setters. A null value is always accepted, and Write leaves it out of the request.
 */
using System;

using RBA_SDK;

using RaldaRio.Commands;

namespace RaldaRio.Configuration
{
    /// <summary>
    /// Every non-public instance property added here must carry the DFS attribute, because the base
    /// constructor reads MinRBA from each one it finds.
    /// </summary>
    public class DFS_Cashback : DeviceConfiguration
    {
        /// <summary>
        /// Passes group 2, which the base formats as "0002". Only properties whose MinRBA does not
        /// sort after rbaVersion are kept: with "21.10" every property here is skipped and the
        /// object registers no settings.
        /// </summary>
        public DFS_Cashback(string rbaVersion) : base(2, rbaVersion) { }

        #region DSF 2 properties

        /// <remarks>
        /// Valid from RBA version 22.02
        /// </remarks>
        [DFS(Index = 1, Description = "Cashback Limit", MinRBA = "22.02")]
        internal string Cashback_0001
        {
            get { return _cashback_0001; }
            // Null skips all checks and clears the stored value, which Write then treats as "not
            // set" and does not send.
            set
            {
                if (value != null)
                {
                    // IsAllDigits returns true for an empty string, so "" passes both checks and
                    // is stored as a valid value.
                    if (false == DeviceConfiguration.IsAllDigits(value))
                    {
                        throw new ArgumentException("Must contain only digits.", "Cashback_0001");
                    }

                    // Length counts characters, so "00500" is accepted with its leading zeros kept
                    // as typed, while "123456" throws.
                    if (value.Length > 5)
                    {
                        throw new ArgumentException("Must have 5 or less digits.", "Cashback_0001");
                    }
                }

                // Assigned only after both checks pass, so a rejected value leaves the previous
                // one in place.
                _cashback_0001 = value;
            }
        }
        /// <summary>
        /// Null until a caller assigns it or a group read pushes a device value through the setter.
        /// </summary>
        private String _cashback_0001;


        /// <remarks>
        /// Valid from RBA version 22.02
        /// </remarks>
        [DFS(Index = 2, Description = "Initial Cashback Screen", MinRBA = "22.02")]
        internal string Cashback_0002
        {
            get { return _cashback_0002; }
            set
            {
                if (value != null)
                {
                    // String.Equals is ordinal, so only the exact one-character strings pass; "
                    // 1", "01" and "" all throw.
                    if (false == value.Equals("0") && false == value.Equals("1"))
                    {
                        throw new ArgumentException("Must be either '0' or '1'.", "Cashback_0002");
                    }
                }

                _cashback_0002 = value;
            }
        }
        private String _cashback_0002;


        /// <remarks>
        /// Valid from RBA version 22.02
        /// </remarks>
        [DFS(Index = 4, Description = "Amount Key 1", MinRBA = "22.02")]
        internal string Cashback_0004
        {
            // No property uses Index 3, so Read never requests "0003", and the base callback would
            // fail its key lookup if a response carried that index.
            get { return _cashback_0004; }
            set
            {
                if (value != null)
                {
                    // The amount keys at indexes 4 to 7 share the limit's rules: digits only, at
                    // most five characters.
                    if (false == DeviceConfiguration.IsAllDigits(value))
                    {
                        throw new ArgumentException("Must contain only digits.", "Cashback_0004");
                    }

                    if (value.Length > 5)
                    {
                        throw new ArgumentException("Must have 5 or less digits.", "Cashback_0004");
                    }
                }

                _cashback_0004 = value;
            }
        }
        private String _cashback_0004;

        /// <remarks>
        /// Valid from RBA version 22.02
        /// </remarks>
        [DFS(Index = 5, Description = "Amount Key 2", MinRBA = "22.02")]
        internal string Cashback_0005
        {
            get { return _cashback_0005; }
            set
            {
                if (value != null)
                {
                    if (false == DeviceConfiguration.IsAllDigits(value))
                    {
                        throw new ArgumentException("Must contain only digits.", "Cashback_0005");
                    }

                    if (value.Length > 5)
                    {
                        throw new ArgumentException("Must have 5 or less digits.", "Cashback_0005");
                    }
                }

                // The value stays a string, so no numeric range is checked beyond its length;
                // "99999" and "00000" both pass.
                _cashback_0005 = value;
            }
        }
        private String _cashback_0005;

        /// <remarks>
        /// Valid from RBA version 22.02
        /// </remarks>
        [DFS(Index = 6, Description = "Amount Key 3", MinRBA = "22.02")]
        internal string Cashback_0006
        {
            get { return _cashback_0006; }
            set
            {
                if (value != null)
                {
                    // Char.IsDigit accepts any Unicode decimal digit, not only 0-9, so such
                    // characters pass this check.
                    if (false == DeviceConfiguration.IsAllDigits(value))
                    {
                        throw new ArgumentException("Must contain only digits.", "Cashback_0006");
                    }

                    if (value.Length > 5)
                    {
                        throw new ArgumentException("Must have 5 or less digits.", "Cashback_0006");
                    }
                }

                _cashback_0006 = value;
            }
        }
        private String _cashback_0006;

        /// <remarks>
        /// Valid from RBA version 22.02
        /// </remarks>
        [DFS(Index = 7, Description = "Amount Key 4", MinRBA = "22.02")]
        internal string Cashback_0007
        {
            get { return _cashback_0007; }
            set
            {
                if (value != null)
                {
                    if (false == DeviceConfiguration.IsAllDigits(value))
                    {
                        throw new ArgumentException("Must contain only digits.", "Cashback_0007");
                    }

                    if (value.Length > 5)
                    {
                        throw new ArgumentException("Must have 5 or less digits.", "Cashback_0007");
                    }
                }

                _cashback_0007 = value;
            }
        }
        private String _cashback_0007;


        /// <remarks>
        /// Valid from RBA version 22.02
        /// </remarks>
        [DFS(Index = 8, Description = "Use Cashback Increment", MinRBA = "22.02")]
        internal string Cashback_0008
        {
            get { return _cashback_0008; }
            set
            {
                if (value != null)
                {
                    // Each setter checks only its own value; nothing here ties this flag to the
                    // increment amount at index 9.
                    if (false == value.Equals("0") && false == value.Equals("1"))
                    {
                        throw new ArgumentException("Must be either '0' or '1'.", "Cashback_0008");
                    }
                }

                _cashback_0008 = value;
            }
        }
        private String _cashback_0008;


        /// <remarks>
        /// Valid from RBA version 22.02
        /// </remarks>
        [DFS(Index = 9, Description = "Cashback Increment Amount", MinRBA = "22.02")]
        internal string Cashback_0009
        {
            get { return _cashback_0009; }
            set
            {
                if (value != null)
                {
                    // Same digit and five-character rule as the amount keys; "" is accepted here
                    // too.
                    if (false == DeviceConfiguration.IsAllDigits(value))
                    {
                        throw new ArgumentException("Must contain only digits.", "Cashback_0009");
                    }

                    if (value.Length > 5)
                    {
                        throw new ArgumentException("Must have 5 or less digits.", "Cashback_0009");
                    }
                }

                _cashback_0009 = value;
            }
        }
        private String _cashback_0009;


        /// <remarks>
        /// Valid from RBA version 22.02
        /// </remarks>
        [DFS(Index = 10, Description = "Cashback Flow", MinRBA = "22.02")]
        internal string Cashback_0010
        {
            get { return _cashback_0010; }
            set
            {
                if (value != null)
                {
                    // Three allowed codes: "0", "1" or "2"; "3" or any other text throws.
                    if (false == value.Equals("0") && false == value.Equals("1") && false == value.Equals("2"))
                    {
                        throw new ArgumentException("Must be either '0', '1', or '2'.", "Cashback_0010");
                    }
                }

                _cashback_0010 = value;
            }
        }
        private String _cashback_0010;


        /// <remarks>
        /// Valid from RBA version 22.02
        /// </remarks>
        [DFS(Index = 11, Description = "Cancel Destination", MinRBA = "22.02")]
        internal string Cashback_0011
        {
            get { return _cashback_0011; }
            set
            {
                if (value != null)
                {
                    // Same three-code rule as the cashback flow at index 10, checked
                    // independently.
                    if (false == value.Equals("0") && false == value.Equals("1") && false == value.Equals("2"))
                    {
                        throw new ArgumentException("Must be either '0', '1', or '2'.", "Cashback_0011");
                    }
                }

                _cashback_0011 = value;
            }
        }
        private String _cashback_0011;


        /// <remarks>
        /// Valid from RBA version 22.02
        /// </remarks>
        [DFS(Index = 12, Description = "On Cashback Incorrect Amount", MinRBA = "22.02")]
        internal string Cashback_0012
        {
            get { return _cashback_0012; }
            set
            {
                if (value != null)
                {
                    // Four allowed codes, "0" through "3"; "4" or "" throws.
                    if (false == value.Equals("0") && false == value.Equals("1") && false == value.Equals("2") && false == value.Equals("3"))
                    {
                        throw new ArgumentException("Must be either '0', '1', '2', or '3'.", "Cashback_0012");
                    }
                }

                _cashback_0012 = value;
            }
        }
        private String _cashback_0012;


        /// <remarks>
        /// Valid from RBA version 22.02
        /// </remarks>
        [DFS(Index = 13, Description = "Cashback Other Amount", MinRBA = "22.02")]
        internal string Cashback_0013
        {
            get { return _cashback_0013; }
            set
            {
                if (value != null)
                {
                    // Key "0013" is the highest in the group. Write sends entries in the base
                    // dictionary's enumeration order, not sorted by key.
                    if (false == value.Equals("0") && false == value.Equals("1"))
                    {
                        throw new ArgumentException("Must be either '0' or '1'.", "Cashback_0013");
                    }
                }

                _cashback_0013 = value;
            }
        }
        private String _cashback_0013;

        #endregion // DSF 2 properties
    }
}
