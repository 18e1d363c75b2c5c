/*
 * Holds four groups of device configuration values as plain strings, one group per class: card
 * slots, user variables, EMV flags and EMV application entries. Each class derives from
 * DeviceConfiguration and passes its base constructor a fixed number of its own together with the
 * caller's RBA version string. Every value is an internal string property backed by a private
 * field and tagged with a DFS attribute carrying an index, a description and a minimum RBA
 * version. None of these classes reads that metadata itself. Only the EMV flag setters check
 * input; they throw ArgumentException before the field changes, accept null everywhere, and all
 * fields start as null.
 */
using System;
using System.ComponentModel;

namespace RaldaRio.Configuration
{
    /// <summary>
    /// Sixteen card slots, DFS indices 1 to 16. Each slot stores whatever string it is given with
    /// no checks. The first eight descriptions name a card type, and the rest carry only a letter.
    /// </summary>
    public class DFS_Cards : DeviceConfiguration
    {
        /// <summary>
        /// Hands 11 and the version string to DeviceConfiguration. The empty body sets no fields,
        /// so every card slot reads null until something assigns it.
        /// </summary>
        public DFS_Cards(string rbaVersion) : base(11, rbaVersion)
        {

        }

        /// <summary>
        /// Backing field for slot 1. The property getter and setter pass straight through, so null,
        /// an empty string or any other text is kept exactly as assigned.
        /// </summary>
        string _card_0001;
        /// <summary>
        /// Index is written by hand on every property. In this class it runs from 1 to 16 with no
        /// gaps or repeats, and each slot carries the same MinRBA of "22.02".
        /// </summary>
        [DFS(Index = 1, Description = "(A) Debit", MinRBA = "22.02")]
		internal string Card_0001
		{
			// Returns the stored field directly, including null when the slot was never set.
			get { return this._card_0001; }
			set { this._card_0001 = value; }
		}

		string _card_0002;
        /// <summary>
        /// Same pass-through storage as slot 1; only the attribute's index and description differ.
        /// </summary>
        [DFS(Index = 2, Description = "(B) Credit", MinRBA = "22.02")]
        internal string Card_0002
		{
			get { return this._card_0002; }
			set { this._card_0002 = value; }
		}

		string _card_0003;
        [DFS(Index = 3, Description = "(C) EBT Cash", MinRBA = "22.02")]
        internal string Card_0003
		{
			get { return this._card_0003; }
			set { this._card_0003 = value; }
		}

		string _card_0004;
        [DFS(Index = 4, Description = "(D) EBT Food Stamps", MinRBA = "22.02")]
        internal string Card_0004
		{
			get { return this._card_0004; }
			set { this._card_0004 = value; }
		}

		string _card_0005;
        /// <summary>
        /// Slot 5 behaves like the other slots: no validation, and a later assignment simply
        /// overwrites the earlier one.
        /// </summary>
        [DFS(Index = 5, Description = "(E) Store Charge", MinRBA = "22.02")]
        internal string Card_0005
		{
			get { return this._card_0005; }
			set { this._card_0005 = value; }
		}

		string _card_0006;
        [DFS(Index = 6, Description = "(F) Loyalty", MinRBA = "22.02")]
        internal string Card_0006
		{
			get { return this._card_0006; }
			set { this._card_0006 = value; }
		}

		string _card_0007;
        [DFS(Index = 7, Description = "(G) PayPal", MinRBA = "22.02")]
        internal string Card_0007
		{
			get { return this._card_0007; }
			set { this._card_0007 = value; }
		}

		string _card_0008;
        [DFS(Index = 8, Description = "(H) Gift", MinRBA = "22.02")]
        internal string Card_0008
		{
			get { return this._card_0008; }
			set { this._card_0008 = value; }
		}

		string _card_0009;
        /// <summary>
        /// From index 9 onward the descriptions hold only a letter in parentheses, but storage is
        /// identical to the named slots above.
        /// </summary>
        [DFS(Index = 9, Description = "(I)", MinRBA = "22.02")]
        internal string Card_0009
		{
			get { return this._card_0009; }
			set { this._card_0009 = value; }
		}

        string _card_0010;
        [DFS(Index = 10, Description = "(J)", MinRBA = "22.02")]
        internal string Card_0010
        {
            get { return this._card_0010; }
            set { this._card_0010 = value; }
        }


        string _card_0011;
        [DFS(Index = 11, Description = "(K)", MinRBA = "22.02")]
        internal string Card_0011
        {
            get { return this._card_0011; }
            set { this._card_0011 = value; }
        }

        string _card_0012;
        [DFS(Index = 12, Description = "(L)", MinRBA = "22.02")]
        internal string Card_0012
        {
            get { return this._card_0012; }
            set { this._card_0012 = value; }
        }

        string _card_0013;
        [DFS(Index = 13, Description = "(M)", MinRBA = "22.02")]
        internal string Card_0013
        {
            get { return this._card_0013; }
            set { this._card_0013 = value; }
        }

        string _card_0014;
        [DFS(Index = 14, Description = "(N)", MinRBA = "22.02")]
        internal string Card_0014
        {
            get { return this._card_0014; }
            set { this._card_0014 = value; }
        }

        string _card_0015;
        [DFS(Index = 15, Description = "(O)", MinRBA = "22.02")]
        internal string Card_0015
        {
            get { return this._card_0015; }
            set { this._card_0015 = value; }
        }

        string _card_0016;
        /// <summary>
        /// Last card slot. Index 16 is the highest in this class, so any new slot would follow on
        /// from it.
        /// </summary>
        [DFS(Index = 16, Description = "(P)", MinRBA = "22.02")]
        internal string Card_0016
        {
            get { return this._card_0016; }
            set { this._card_0016 = value; }
        }

    }

    /// <summary>
    /// Twenty-five free-form user variable slots, DFS indices 1 to 25, with no validation on any
    /// setter. A nested enum gives names to a few of the positions.
    /// </summary>
    public class DFS_UserVariables : DeviceConfiguration
    {
        /// <summary>
        /// Hands 14 and the version string to DeviceConfiguration. As with the other classes, all
        /// slots start as null.
        /// </summary>
        public DFS_UserVariables(string rbaVersion) : base(14, rbaVersion)
        {

        }

		string _userVariable_0001;
        /// <summary>
        /// Only indices 1 to 3 have descriptive text; indices 4 to 25 are described by their number
        /// alone.
        /// </summary>
        [DFS(Index = 1, Description = "Tip configuration", MinRBA = "22.02")]
        internal string User_Variable_0001
		{
			get { return this._userVariable_0001; }
			// The setter stores the value unchecked, so the caller must supply whatever format the
			// tip setting expects.
			set { this._userVariable_0001 = value; }
		}

		string _userVariable_0002;
        [DFS(Index = 2, Description = "CLESS CVM Limit", MinRBA = "22.02")]
        internal string User_Variable_0002
		{
			get { return this._userVariable_0002; }
			set { this._userVariable_0002 = value; }
		}

		string _userVariable_0003;
        /// <summary>
        /// Index 3 is the last slot with a specific description. Its setter is the same unchecked
        /// pass-through as the rest.
        /// </summary>
        [DFS(Index = 3, Description = "Device Type", MinRBA = "22.02")]
        internal string User_Variable_0003
		{
			get { return this._userVariable_0003; }
			set { this._userVariable_0003 = value; }
		}

		string _userVariable_0004;
        /// <summary>
        /// Generic slot: the description is just the slot number, and any string, including null,
        /// is stored.
        /// </summary>
        [DFS(Index = 4, Description = "User Variable 4", MinRBA = "22.02")]
        internal string User_Variable_0004
		{
			get { return this._userVariable_0004; }
			set { this._userVariable_0004 = value; }
		}

		string _userVariable_0005;
        [DFS(Index = 5, Description = "User Variable 5", MinRBA = "22.02")]
        internal string User_Variable_0005
		{
			get { return this._userVariable_0005; }
			set { this._userVariable_0005 = value; }
		}

		string _userVariable_0006;
        [DFS(Index = 6, Description = "User Variable 6", MinRBA = "22.02")]
        internal string User_Variable_0006
		{
			get { return this._userVariable_0006; }
			set { this._userVariable_0006 = value; }
		}

		string _userVariable_0007;
        [DFS(Index = 7, Description = "User Variable 7", MinRBA = "22.02")]
        internal string User_Variable_0007
		{
			get { return this._userVariable_0007; }
			set { this._userVariable_0007 = value; }
		}

		string _userVariable_0008;
        [DFS(Index = 8, Description = "User Variable 8", MinRBA = "22.02")]
        internal string User_Variable_0008
		{
			get { return this._userVariable_0008; }
			set { this._userVariable_0008 = value; }
		}

		string _userVariable_0009;
        [DFS(Index = 9, Description = "User Variable 9", MinRBA = "22.02")]
        internal string User_Variable_0009
		{
			get { return this._userVariable_0009; }
			set { this._userVariable_0009 = value; }
		}

        string _userVariable_0010;
        [DFS(Index = 10, Description = "User Variable 10", MinRBA = "22.02")]
        internal string User_Variable_0010
        {
            get { return this._userVariable_0010; }
            set { this._userVariable_0010 = value; }
        }

        string _userVariable_0011;
        [DFS(Index = 11, Description = "User Variable 11", MinRBA = "22.02")]
        internal string User_Variable_0011
        {
            get { return this._userVariable_0011; }
            set { this._userVariable_0011 = value; }
        }

        string _userVariable_0012;
        [DFS(Index = 12, Description = "User Variable 12", MinRBA = "22.02")]
        internal string User_Variable_0012
        {
            get { return this._userVariable_0012; }
            set { this._userVariable_0012 = value; }
        }

        string _userVariable_0013;
        [DFS(Index = 13, Description = "User Variable 13", MinRBA = "22.02")]
        internal string User_Variable_0013
        {
            get { return this._userVariable_0013; }
            set { this._userVariable_0013 = value; }
        }

        string _userVariable_0014;
        /// <summary>
        /// Like every user variable, this has a private backing field and an internal property, so
        /// only code in the same assembly can read or write it.
        /// </summary>
        [DFS(Index = 14, Description = "User Variable 14", MinRBA = "22.02")]
        internal string User_Variable_0014
        {
            get { return this._userVariable_0014; }
            set { this._userVariable_0014 = value; }
        }

        string _userVariable_0015;
        [DFS(Index = 15, Description = "User Variable 15", MinRBA = "22.02")]
        internal string User_Variable_0015
        {
            get { return this._userVariable_0015; }
            set { this._userVariable_0015 = value; }
        }

        string _userVariable_0016;
        [DFS(Index = 16, Description = "User Variable 16", MinRBA = "22.02")]
        internal string User_Variable_0016
        {
            get { return this._userVariable_0016; }
            set { this._userVariable_0016 = value; }
        }

        string _userVariable_0017;
        [DFS(Index = 17, Description = "User Variable 17", MinRBA = "22.02")]
        internal string User_Variable_0017
        {
            get { return this._userVariable_0017; }
            set { this._userVariable_0017 = value; }
        }

        string _userVariable_0018;
        [DFS(Index = 18, Description = "User Variable 18", MinRBA = "22.02")]
        internal string User_Variable_0018
        {
            get { return this._userVariable_0018; }
            set { this._userVariable_0018 = value; }
        }

        string _userVariable_0019;
        [DFS(Index = 19, Description = "User Variable 19", MinRBA = "22.02")]
        internal string User_Variable_0019
        {
            get { return this._userVariable_0019; }
            set { this._userVariable_0019 = value; }
        }

        string _userVariable_0020;
        /// <summary>
        /// Slot 20 follows the same pattern as the other generic variables, with no checks and the
        /// same MinRBA.
        /// </summary>
        [DFS(Index = 20, Description = "User Variable 20", MinRBA = "22.02")]
        internal string User_Variable_0020
        {
            get { return this._userVariable_0020; }
            set { this._userVariable_0020 = value; }
        }

        string _userVariable_0021;
        [DFS(Index = 21, Description = "User Variable 21", MinRBA = "22.02")]
        internal string User_Variable_0021
        {
            get { return this._userVariable_0021; }
            set { this._userVariable_0021 = value; }
        }

        string _userVariable_0022;
        [DFS(Index = 22, Description = "User Variable 22", MinRBA = "22.02")]
        internal string User_Variable_0022
        {
            get { return this._userVariable_0022; }
            set { this._userVariable_0022 = value; }
        }

        string _userVariable_0023;
        [DFS(Index = 23, Description = "User Variable 23", MinRBA = "22.02")]
        internal string User_Variable_0023
        {
            get { return this._userVariable_0023; }
            set { this._userVariable_0023 = value; }
        }

        string _userVariable_0024;
        [DFS(Index = 24, Description = "User Variable 24", MinRBA = "22.02")]
        internal string User_Variable_0024
        {
            get { return this._userVariable_0024; }
            set { this._userVariable_0024 = value; }
        }

        string _userVariable_0025;
        /// <summary>
        /// Slot 25 is the highest index in this class.
        /// </summary>
        [DFS(Index = 25, Description = "User Variable 25", MinRBA = "22.02")]
        internal string User_Variable_0025
        {
            get { return this._userVariable_0025; }
            set { this._userVariable_0025 = value; }
        }

        /// <summary>
        /// Names some user variable positions. Tip, CLESS_CVMLimit and DeviceType hold 0, 1 and 2.
        /// These are one below the DFS Index of the properties with matching descriptions: "Tip
        /// configuration" has Index 1, and Tip is 0.
        /// </summary>
        public enum Index
        {
            Tip = 0,
            CLESS_CVMLimit = 1,
            DeviceType = 2,
            /// <summary>
            /// Var25 is set explicitly to 25 rather than following on from DeviceType.
            /// </summary>
            Var25 = 25
        }
    }

    /// <summary>
    /// Twenty-one EMV flag slots, DFS indices 1 to 21. Most setters restrict the value: many accept
    /// only "0" or "1", index 3 accepts "0" to "3", and several defer to
    /// DeviceConfiguration.IsAllDigits. Indices 10 and 11 accept any string.
    /// </summary>
    public class DFS_EMVFlags : DeviceConfiguration
    {
        /// <summary>
        /// Hands 19 and the version string to DeviceConfiguration. The flags start as null, which
        /// the setters also accept later to clear a value.
        /// </summary>
        public DFS_EMVFlags(string rbaVersion) : base(19, rbaVersion)
        {

        }

		string _emvFlags_0001;
        [DFS(Index = 1, Description = "EMV Transactions Supported", MinRBA = "22.02")]
        internal string EMVFlags_0001
		{
			get { return this._emvFlags_0001; }
			// Validation runs only for non-null input, so assigning null always succeeds and
			// clears the flag.
			set { 
				if(value != null)
				{
					bool failValidation = false;

					// string.Equals here is ordinal and case-sensitive. For example, "1" passes,
					// while "01", " 1" and "true" all set failValidation and cause the throw
					// below.
					failValidation = !(value.Equals("0") || value.Equals("1"));

					if(failValidation)
					{
						// Throwing before the assignment means _emvFlags_0001 keeps its previous
						// value. The second argument names the property so the caller can tell
						// which flag was rejected.
						throw new ArgumentException("Must be either '0' or '1'.", "EMVFlags_0001");
					}
				}

				// Reached only for null or an accepted "0"/"1". An accepted value replaces any
				// earlier one.
				this._emvFlags_0001 = value; 
			}
		}

		string _emvFlags_0002;
        [DFS(Index = 2, Description = "Language Auto Select", MinRBA = "22.02")]
        internal string EMVFlags_0002
		{
			get { return this._emvFlags_0002; }
			set { 
				if(value != null)
				{
					bool failValidation = false;

					// Same two-value check as index 1. Anything other than the exact strings "0"
					// or "1" throws, and the field is left unchanged.
					failValidation = !(value.Equals("0") || value.Equals("1"));

					if(failValidation)
					{
						throw new ArgumentException("Must be either '0' or '1'.", "EMVFlags_0002");
					}
				}

				this._emvFlags_0002 = value; 
			}
		}

		string _emvFlags_0003;
        [DFS(Index = 3, Description = "Application Auto Select", MinRBA = "22.02")]
        internal string EMVFlags_0003
		{
			get { return this._emvFlags_0003; }
			set { 
				if(value != null)
				{
					bool failValidation = false;

					// This flag allows four values instead of two. For example, "2" and "3" are
					// stored, while "4" or "" fail all four comparisons and throw.
					failValidation = !(value.Equals("0") || value.Equals("1") || value.Equals("2") || value.Equals("3"));

					if(failValidation)
					{
						// The message lists all four accepted values, matching the comparison
						// above.
						throw new ArgumentException("Must be either '0', '1', '2' or '3'.", "EMVFlags_0003");
					}
				}

				this._emvFlags_0003 = value; 
			}
		}

		string _emvFlags_0004;
        [DFS(Index = 4, Description = "Asynchronous Transmission of Status Message", MinRBA = "22.02")]
        internal string EMVFlags_0004
		{
			get { return this._emvFlags_0004; }
			set { 
				if(value != null)
				{
					bool failValidation = false;

					// Same two-value check as index 1; the field is left unchanged on failure.
					failValidation = !(value.Equals("0") || value.Equals("1"));

					if(failValidation)
					{
						throw new ArgumentException("Must be either '0' or '1'.", "EMVFlags_0004");
					}
				}

				this._emvFlags_0004 = value; 
			}
		}

		string _emvFlags_0005;
        [DFS(Index = 5, Description = "Load EMV Test Environment", MinRBA = "22.02")]
        internal string EMVFlags_0005
		{
			get { return this._emvFlags_0005; }
			set { 
				if(value != null)
				{
					bool failValidation = false;

					// Same two-value check as index 1; the field is left unchanged on failure.
					failValidation = !(value.Equals("0") || value.Equals("1"));

					if(failValidation)
					{
						throw new ArgumentException("Must be either '0' or '1'.", "EMVFlags_0005");
					}
				}

				this._emvFlags_0005 = value; 
			}
		}

		string _emvFlags_0006;
        [DFS(Index = 6, Description = "Wait After Auth. Confirmation", MinRBA = "22.02")]
        internal string EMVFlags_0006
		{
			get { return this._emvFlags_0006; }
			set { 
				if(value != null)
				{
					bool failValidation = false;

					// Same two-value check as index 1; the field is left unchanged on failure.
					failValidation = !(value.Equals("0") || value.Equals("1"));

					if(failValidation)
					{
						throw new ArgumentException("Must be either '0' or '1'.", "EMVFlags_0006");
					}
				}

				this._emvFlags_0006 = value; 
			}
		}

		string _emvFlags_0007;
        [DFS(Index = 7, Description = "Interac Application Selection", MinRBA = "22.02")]
        internal string EMVFlags_0007
		{
			get { return this._emvFlags_0007; }
			set { 
				if(value != null)
				{
					bool failValidation = false;

					// Same two-value check as index 1; the field is left unchanged on failure.
					failValidation = !(value.Equals("0") || value.Equals("1"));

					if(failValidation)
					{
						throw new ArgumentException("Must be either '0' or '1'.", "EMVFlags_0007");
					}
				}

				this._emvFlags_0007 = value; 
			}
		}

		string _emvFlags_0008;
        [DFS(Index = 8, Description = "Domestic VISA Debit Application Selection", MinRBA = "22.02")]
        internal string EMVFlags_0008
		{
			get { return this._emvFlags_0008; }
			set { 
				if(value != null)
				{
					bool failValidation = false;

					// Same two-value check as index 1; the field is left unchanged on failure.
					failValidation = !(value.Equals("0") || value.Equals("1"));

					if(failValidation)
					{
						throw new ArgumentException("Must be either '0' or '1'.", "EMVFlags_0008");
					}
				}

				this._emvFlags_0008 = value; 
			}
		}

		string _emvFlags_0009;
        [DFS(Index = 9, Description = "Allow CVM Modification by POS", MinRBA = "22.02")]
        internal string EMVFlags_0009
		{
			get { return this._emvFlags_0009; }
			set { 
				if(value != null)
				{
					bool failValidation = false;

					// Same two-value check as index 1; the field is left unchanged on failure.
					failValidation = !(value.Equals("0") || value.Equals("1"));

					if(failValidation)
					{
						throw new ArgumentException("Must be either '0' or '1'.", "EMVFlags_0009");
					}
				}

				this._emvFlags_0009 = value; 
			}
		}

		string _emvFlags_0010;
        [DFS(Index = 10, Description = "Configuration File for Contact EMV", MinRBA = "22.02")]
        internal string EMVFlags_0010
		{
			get { return this._emvFlags_0010; }
			// Unlike its neighbours, this setter has no check, so any string, empty or null is
			// stored for the contact EMV configuration file entry.
			set { 
				this._emvFlags_0010 = value; 
			}
		}

		string _emvFlags_0011;
        [DFS(Index = 11, Description = "Configuration File for Contactless EMV", MinRBA = "22.02")]
        internal string EMVFlags_0011
		{
			get { return this._emvFlags_0011; }
			// Also unchecked, like index 10.
			set { 
				this._emvFlags_0011 = value; 
			}
		}

		string _emvFlags_0012;
        [DFS(Index = 12, Description = "EMV Error Response Message Enabled", MinRBA = "22.02")]
        internal string EMVFlags_0012
		{
			get { return this._emvFlags_0012; }
			set { 
				if(value != null)
				{
					bool failValidation = false;

					// Same two-value check as index 1; the field is left unchanged on failure.
					failValidation = !(value.Equals("0") || value.Equals("1"));

					if(failValidation)
					{
						throw new ArgumentException("Must be either '0' or '1'.", "EMVFlags_0012");
					}
				}

				this._emvFlags_0012 = value; 
			}
		}

		string _emvFlags_0013;
        [DFS(Index = 13, Description = "Authorization Response Timeout", MinRBA = "22.02")]
        internal string EMVFlags_0013
		{
			get { return this._emvFlags_0013; }
			// A null value skips the check here too.
			set { 
				if(value != null)
				{
					// The test is delegated to DeviceConfiguration.IsAllDigits rather than a fixed
					// list, so the value is not limited to "0" or "1". Whatever that helper
					// accepts is stored, and a false result throws with a message naming this
					// property.
					if(!DeviceConfiguration.IsAllDigits(value))
					{
						throw new ArgumentException("Must contain only digits.", "EMVFlags_0013");
					}
				}

				this._emvFlags_0013 = value; 
			}
		}

		string _emvFlags_0014;
        [DFS(Index = 14, Description = "Unattended MSR Fallback on Power-On Failure", MinRBA = "22.02")]
        internal string EMVFlags_0014
		{
			get { return this._emvFlags_0014; }
			set { 
				if(value != null)
				{
					bool failValidation = false;

					// Back to the two-value check for the two unattended fallback flags, indices
					// 14 and 15.
					failValidation = !(value.Equals("0") || value.Equals("1"));

					if(failValidation)
					{
						throw new ArgumentException("Must be either '0' or '1'.", "EMVFlags_0014");
					}
				}

				this._emvFlags_0014 = value; 
			}
		}

		string _emvFlags_0015;
        [DFS(Index = 15, Description = "Unattended MSR Fallback on No Candidate Match", MinRBA = "22.02")]
        internal string EMVFlags_0015
		{
			get { return this._emvFlags_0015; }
			set { 
				if(value != null)
				{
					bool failValidation = false;

					// Same two-value check as index 1; the field is left unchanged on failure.
					failValidation = !(value.Equals("0") || value.Equals("1"));

					if(failValidation)
					{
						throw new ArgumentException("Must be either '0' or '1'.", "EMVFlags_0015");
					}
				}

				this._emvFlags_0015 = value; 
			}
		}

		string _emvFlags_0016;
        [DFS(Index = 16, Description = "Debit Contact Void Sale Transaction Type", MinRBA = "22.02")]
        internal string EMVFlags_0016
		{
			get { return this._emvFlags_0016; }
			set { 
				// Indices 16 to 21 all use the IsAllDigits check in the same way as index 13: null
				// passes, and a rejected value throws before assignment.
				if(value != null)
				{
					if(!DeviceConfiguration.IsAllDigits(value))
					{
						throw new ArgumentException("Must contain only digits.", "EMVFlags_0016");
					}
				}

				this._emvFlags_0016 = value; 
			}
		}

		string _emvFlags_0017;
        [DFS(Index = 17, Description = "Debit Contact Void Return Transaction Type", MinRBA = "22.02")]
        internal string EMVFlags_0017
		{
			get { return this._emvFlags_0017; }
			set { 
				if(value != null)
				{
					// The IsAllDigits check is the same as index 16's; only the property name in
					// the exception differs.
					if(!DeviceConfiguration.IsAllDigits(value))
					{
						throw new ArgumentException("Must contain only digits.", "EMVFlags_0017");
					}
				}

				this._emvFlags_0017 = value; 
			}
		}

		string _emvFlags_0018;
        [DFS(Index = 18, Description = "Credit Contact Void Sale Transaction Type", MinRBA = "22.02")]
        internal string EMVFlags_0018
		{
			get { return this._emvFlags_0018; }
			set { 
				if(value != null)
				{
					// The IsAllDigits check is the same as index 16's; only the property name in
					// the exception differs.
					if(!DeviceConfiguration.IsAllDigits(value))
					{
						throw new ArgumentException("Must contain only digits.", "EMVFlags_0018");
					}
				}

				this._emvFlags_0018 = value; 
			}
		}

		string _emvFlags_0019;
        [DFS(Index = 19, Description = "Credit Contact Void Return Transaction Type", MinRBA = "22.02")]
        internal string EMVFlags_0019
		{
			get { return this._emvFlags_0019; }
			set { 
				if(value != null)
				{
					// The IsAllDigits check is the same as index 16's; only the property name in
					// the exception differs.
					if(!DeviceConfiguration.IsAllDigits(value))
					{
						throw new ArgumentException("Must contain only digits.", "EMVFlags_0019");
					}
				}

				this._emvFlags_0019 = value; 
			}
		}

		string _emvFlags_0020;
        [DFS(Index = 20, Description = "External AID Selection by POS", MinRBA = "22.02")]
        internal string EMVFlags_0020
		{
			get { return this._emvFlags_0020; }
			set { 
				if(value != null)
				{
					// This selection flag is checked with IsAllDigits rather than the "0"/"1"
					// comparison used for the other on/off style flags.
					if(!DeviceConfiguration.IsAllDigits(value))
					{
						throw new ArgumentException("Must contain only digits.", "EMVFlags_0020");
					}
				}

				this._emvFlags_0020 = value; 
			}
		}

		string _emvFlags_0021;
        /// <summary>
        /// This is the only flag whose MinRBA is "23.0C" rather than "22.02"; the attribute records
        /// the higher minimum for this entry alone.
        /// </summary>
        [DFS(Index = 21, Description = "Disable FAST QUICK CHIP", MinRBA = "23.0C")]
        internal string EMVFlags_0021
		{
			get { return this._emvFlags_0021; }
			set { 
				if(value != null)
				{
					// The IsAllDigits check is the same as index 16's; a rejected value leaves
					// _emvFlags_0021 unchanged.
					if(!DeviceConfiguration.IsAllDigits(value))
					{
						throw new ArgumentException("Must contain only digits.", "EMVFlags_0021");
					}
				}

				this._emvFlags_0021 = value; 
			}
		}

    }

    /// <summary>
    /// Sixteen EMV application entries, DFS indices 1 to 16. Each setter stores its value with no
    /// validation, and the first fifteen descriptions name a card scheme or network.
    /// </summary>
    public class DFS_EMVAid : DeviceConfiguration
    {
        /// <summary>
        /// Hands 21 and the version string to DeviceConfiguration. Every entry is null until
        /// assigned.
        /// </summary>
        public DFS_EMVAid(string rbaVersion) : base(21, rbaVersion)
        {

        }

		string _aid_0001;
        [DFS(Index = 1, Description = "VSDC", MinRBA = "22.02")]
        internal string AID_0001
		{
			get { return this._aid_0001; }
			// The setter body has no checks, so any string, including null or empty, replaces the
			// stored entry.
			set { 

				this._aid_0001 = value; 
			}
		}

		string _aid_0002;
        [DFS(Index = 2, Description = "Mastercard", MinRBA = "22.02")]
        internal string AID_0002
		{
			get { return this._aid_0002; }
			set { 

				// Same unchecked storage as entry 1; the attribute alone distinguishes this entry.
				this._aid_0002 = value; 
			}
		}

		string _aid_0003;
        [DFS(Index = 3, Description = "Interac", MinRBA = "22.02")]
        internal string AID_0003
		{
			get { return this._aid_0003; }
			set { 

				this._aid_0003 = value; 
			}
		}

		string _aid_0004;
        [DFS(Index = 4, Description = "Visa Electron", MinRBA = "22.02")]
        internal string AID_0004
		{
			get { return this._aid_0004; }
			set { 

				this._aid_0004 = value; 
			}
		}

		string _aid_0005;
        [DFS(Index = 5, Description = "American Express", MinRBA = "22.02")]
        internal string AID_0005
		{
			get { return this._aid_0005; }
			set { 

				this._aid_0005 = value; 
			}
		}

		string _aid_0006;
        [DFS(Index = 6, Description = "Discover", MinRBA = "22.02")]
        internal string AID_0006
		{
			get { return this._aid_0006; }
			set { 

				this._aid_0006 = value; 
			}
		}

		string _aid_0007;
        /// <summary>
        /// Entries 7 to 10 are described as common debit variants and are stored the same way as
        /// the main scheme entries.
        /// </summary>
        [DFS(Index = 7, Description = "Visa - US Common Debit", MinRBA = "22.02")]
        internal string AID_0007
		{
			get { return this._aid_0007; }
			set { 

				this._aid_0007 = value; 
			}
		}

		string _aid_0008;
        [DFS(Index = 8, Description = "Mastercard - US Common Debit", MinRBA = "22.02")]
        internal string AID_0008
		{
			get { return this._aid_0008; }
			set { 

				this._aid_0008 = value; 
			}
		}

		string _aid_0009;
        [DFS(Index = 9, Description = "Discover - US Common Debit", MinRBA = "22.02")]
        internal string AID_0009
		{
			get { return this._aid_0009; }
			set { 

				this._aid_0009 = value; 
			}
		}

		string _aid_0010;
        [DFS(Index = 10, Description = "DNA - US Common Debit", MinRBA = "22.02")]
        internal string AID_0010
		{
			get { return this._aid_0010; }
			set { 

				this._aid_0010 = value; 
			}
		}

		string _aid_0011;
        [DFS(Index = 11, Description = "Interlink", MinRBA = "22.02")]
        internal string AID_0011
		{
			get { return this._aid_0011; }
			set { 

				this._aid_0011 = value; 
			}
		}

		string _aid_0012;
        [DFS(Index = 12, Description = "Maestro International", MinRBA = "22.02")]
        internal string AID_0012
		{
			get { return this._aid_0012; }
			set { 

				this._aid_0012 = value; 
			}
		}

		string _aid_0013;
        /// <summary>
        /// The storage pattern is unchanged for every remaining entry.
        /// </summary>
        [DFS(Index = 13, Description = "Union Pay", MinRBA = "22.02")]
        internal string AID_0013
		{
			get { return this._aid_0013; }
			set { 

				this._aid_0013 = value; 
			}
		}

		string _aid_0014;
        [DFS(Index = 14, Description = "JCB", MinRBA = "22.02")]
        internal string AID_0014
		{
			get { return this._aid_0014; }
			set { 

				this._aid_0014 = value; 
			}
		}

		string _aid_0015;
        [DFS(Index = 15, Description = "Discover Zip", MinRBA = "22.02")]
        internal string AID_0015
		{
			get { return this._aid_0015; }
			set { 

				this._aid_0015 = value; 
			}
		}

		string _aid_0016;
        /// <summary>
        /// The last entry has a generic description. Like the rest, it shares MinRBA "22.02" and
        /// stores whatever is assigned.
        /// </summary>
        [DFS(Index = 16, Description = "AID 16", MinRBA = "22.02")]
        internal string AID_0016
		{
			get { return this._aid_0016; }
			set { 

				this._aid_0016 = value; 
			}
		}

    }
}
